using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Actor.Sdk;
using Actor.Transport.Grpc;
using ActorSdkExample;
using Xunit;

public class ActorSdkTests
{
    /// <summary>
    /// Runtime starts the process with this token. Connect sends it, except in the refusal test,
    /// which sends forty 'x' characters: the same length, so only the content differs.
    /// </summary>
    const string Token = "ford-tests-bridge-token-0123456789abcdef";
    /// <summary>
    /// A single clock for the class. Pump measures its deadlines against it and hands its elapsed
    /// seconds to the bridge as the current time.
    /// </summary>
    static readonly Stopwatch Clock = Stopwatch.StartNew();

    /// <summary>
    /// Owns the runtime process. The reader thread queues its output lines and Next consumes them
    /// on the test thread; Dispose kills the process.
    /// </summary>
    sealed class Runtime : IDisposable
    {
        readonly Process process;
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        public readonly string Address;

        public Runtime()
        {
            var output = new DirectoryInfo(AppContext.BaseDirectory);
            // The output directory is <root>/tests/Ford.Tests/bin/<configuration>/<framework>, so
            // five Parent steps reach the root. The runtime is taken from the same configuration
            // and framework folders under stubs/ActorRuntime/bin.
            var dll = Path.Combine(output.Parent.Parent.Parent.Parent.Parent.FullName, "stubs", "ActorRuntime", "bin",
                output.Parent.Name, output.Name, "ActorRuntime.dll");
            process = Process.Start(new ProcessStartInfo("dotnet")
            {
                ArgumentList = { dll, "--port", "0", "--token", Token },
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false
            });
            // Data is null when the output stream ends, so only real lines are queued.
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            // The constructor blocks until the runtime prints its listening line, and Address is
            // the rest of that line. No bridge exists yet, so Pump only waits.
            Address = Next("listening", null);
        }

        /// <summary>The rest of the next line the runtime prints that starts with this word, pumping the bridge meanwhile.</summary>
        public string Next(string word, ActorBridgeClient bridge)
        {
            string line = null;
            // Each attempt waits up to 20 ms for a line. Lines that don't start with the word are
            // taken and dropped, so no later Next can see them; the rule test's Next("manifest")
            // throws away the hello line the first test reads.
            Pump(bridge, () => lines.TryTake(out line, 20) && line.StartsWith(word + " "));
            // Strips the word and its space: "manifest {...}" gives "{...}".
            return line.Substring(word.Length + 1);
        }

        public JsonElement Command(string line, ActorBridgeClient bridge)
        {
            process.StandardInput.WriteLine(line);
            // The answer is the next command_result line, whose rest is JSON; anything the runtime
            // prints before it is discarded.
            return JsonDocument.Parse(Next("command_result", bridge)).RootElement;
        }

        public void Dispose()
        {
            // The kill is waited on, so the process has ended before its handle is released.
            process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
    }

    static void Pump(ActorBridgeClient bridge, Func<bool> done)
    {
        // The deadline is fixed on entry, so each wait gets its own fifteen seconds rather than
        // sharing one per test.
        var deadline = Clock.Elapsed + TimeSpan.FromSeconds(15);
        while (!done())
        {
            Assert.True(Clock.Elapsed < deadline, "timed out");
            // The bridge gets the shared clock's time on every loop. With a null bridge the loop
            // only re-checks done.
            bridge?.Pump(Clock.Elapsed.TotalSeconds);
        }
    }

    static ActorBridgeClient Connect(Runtime runtime, string token)
    {
        // The bridge gets the example adapter and a factory that builds a fresh gRPC transport,
        // and it observes once a second.
        var bridge = new ActorBridgeClient(new ExampleAdapter(), () => new GrpcActorTransport(), new ActorBridgeOptions { ObservationRateHz = 1 });
        // The start task is not awaited. Progress is seen through the runtime's printed lines and
        // bridge.State while the test pumps.
        bridge.StartAsync(new BridgeEndpoint(runtime.Address, token));
        return bridge;
    }

    [Fact]
    public void A_command_typed_into_the_runtime_reaches_the_game_and_its_result_comes_back()
    {
        using var runtime = new Runtime();
        using var bridge = Connect(runtime, Token);
        // player-1 is the actor this bridge controls; the rule test's command to player-2 is
        // refused for that reason.
        Assert.Contains("\"selfActorId\": \"player-1\"", runtime.Next("hello", bridge));
        Assert.Contains("\"inputTypeUrl\": \"type.googleapis.com/google.protobuf.StringValue\"", runtime.Next("manifest", bridge));
        // Commands are sent only after the bridge reports Connected.
        Pump(bridge, () => bridge.State == ActorConnectionState.Connected);

        var result = runtime.Command("""{"capabilityId": "example.say", "payload": "hello"}""", bridge);
        // The first command of a session gets commandId "1", which is why the rule test's explicit
        // commandId 1 arrives out of order.
        Assert.Equal("1", result.GetProperty("commandId").GetString());
        Assert.Equal("COMMAND_STATUS_ACCEPTED", result.GetProperty("status").GetString());
        Assert.Equal("said: hello", result.GetProperty("payload").GetProperty("value").GetString());
        // A heartbeat after the command shows the link stayed up.
        runtime.Next("heartbeat", bridge);
        Assert.Equal(ActorConnectionState.Connected, bridge.State);
    }

    [Fact]
    public void A_wrong_token_fails_the_bridge_for_good()
    {
        using var runtime = new Runtime();
        using var bridge = Connect(runtime, new string('x', 40));
        runtime.Next("refused", bridge);
        Pump(bridge, () => bridge.State == ActorConnectionState.Error);
        Assert.Equal("BridgeAuthenticationFailed", bridge.LastErrorCode);
        // After an authentication refusal the bridge stays in Error with no retry allowed.
        Assert.False(bridge.CanRetry);
    }

    [Fact]
    public void The_game_rejects_commands_that_break_the_bridge_rules()
    {
        using var runtime = new Runtime();
        using var bridge = Connect(runtime, Token);
        runtime.Next("manifest", bridge);
        // Sets issuedAtUnixMs ten seconds in the past and sixty seconds in the future for the two
        // timing cases.
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Each case runs in order against one session. The first takes commandId 1, so reusing it
        // is out of order. The final accepted case shows the rejections left the session able to
        // accept.
        var cases = new (string Line, string Status, string Code)[]
        {
            ("""{"capabilityId": "example.say", "payload": "one"}""", "ACCEPTED", null),
            ("""{"capabilityId": "example.say", "payload": "again", "commandId": 1}""", "REJECTED", "CommandOutOfOrder"),
            ("""{"capabilityId": "example.say", "payload": "long", "ttlMs": 6000}""", "REJECTED", "MalformedCommand"),
            ($$"""{"capabilityId": "example.say", "payload": "late", "issuedAtUnixMs": {{now - 10000}}}""", "TIMED_OUT", "CommandTimedOut"),
            ($$"""{"capabilityId": "example.say", "payload": "early", "issuedAtUnixMs": {{now + 60000}}}""", "REJECTED", "MalformedCommand"),
            ("""{"capabilityId": "example.say", "payload": "other", "targetActorId": "player-2"}""", "REJECTED", "ActorNotControlled"),
            ("""{"capabilityId": "example.say", "payload": "old", "extensionVersion": "0.9.0"}""", "REJECTED", "ExtensionVersionMismatch"),
            ("""{"capabilityId": "example.say", "payload": {"@type": "type.googleapis.com/google.protobuf.Int32Value", "value": 5}}""",
                "REJECTED", "TypeUrlMismatch"),
            ("""{"capabilityId": "example.say", "payload": "two"}""", "ACCEPTED", null),
        };
        foreach (var (line, status, code) in cases)
        {
            var result = runtime.Command(line, bridge);
            Assert.Equal("COMMAND_STATUS_" + status, result.GetProperty("status").GetString());
            // A result with no error property must be one whose expected code is null.
            Assert.Equal(code, result.TryGetProperty("error", out var error) ? error.GetProperty("code").GetString() : null);
        }
        // None of the rejected commands dropped the connection.
        Assert.Equal(ActorConnectionState.Connected, bridge.State);
    }
}
