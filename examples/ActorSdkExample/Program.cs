// A caller's part of the ACTOR SDK until the game uses it: connects an ActorBridgeClient through GrpcActorTransport to
// the runtime (token from env ACTOR_BRIDGE_TOKEN, address from --actor-endpoint, as the game reads them), registers
// one command capability, example.say (a google.protobuf.StringValue), and pumps the bridge as the game's frame loop does;
// each command prints its text here and reports it back in its result.
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using Actor.Sdk;
using Actor.Transport.Grpc;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using Google.Protobuf.WellKnownTypes;

namespace ActorSdkExample
{
    public sealed class SayExtension : IActorExtension
    {
        static readonly byte[] Schema = new FileDescriptorSet { File = { WrappersReflection.Descriptor.ToProto() } }.ToByteArray();

        public ExtensionPackage Package { get; } =
            new ExtensionPackage("example", "1.0.0", Convert.ToHexString(SHA256.HashData(Schema)).ToLowerInvariant(), Schema);

        public void Register(IActorExtensionRegistrar registry)
        {
            registry.RegisterCommand<StringValue>("example.say", "Say a line of text.", (context, text) =>
            {
                Console.WriteLine("command " + context.CommandId + " says: " + text.Value);
                return CommandOutcome.Accepted(new StringValue { Value = "said: " + text.Value });
            });
        }
    }

    public sealed class ExampleAdapter : IActorGameAdapter
    {
        public GameIdentity Identity { get; } = new GameIdentity("example", "1.0.0");
        public string SelfActorId => "player-1";
        public void Register(ActorCapabilityRegistry registry) => registry.RegisterExtension(new SayExtension());
        public void OnDisconnected() { }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            int index = Array.IndexOf(args, "--actor-endpoint");
            var endpoint = new BridgeEndpoint(index >= 0 && index + 1 < args.Length ? args[index + 1] : "http://127.0.0.1:50051",
                Environment.GetEnvironmentVariable("ACTOR_BRIDGE_TOKEN"));
            using var bridge = new ActorBridgeClient(new ExampleAdapter(), () => new GrpcActorTransport(),
                new ActorBridgeOptions { ObservationRateHz = 1 });
            bridge.StartAsync(endpoint);
            var state = bridge.State;
            Console.WriteLine(state);
            for (var clock = Stopwatch.StartNew(); ; Thread.Sleep(20))
            {
                bridge.Pump(clock.Elapsed.TotalSeconds);
                if (bridge.State == state) continue;
                state = bridge.State;
                Console.WriteLine(state == ActorConnectionState.Error ? "Error " + bridge.LastErrorCode + ": " + bridge.LastErrorMessage : state.ToString());
                if (state == ActorConnectionState.Error) return 1;
            }
        }
    }
}
