/*
 * Declares the SDK's contracts: connection states, extensions that name a package and add
 * observations, commands and events through a registrar, a game adapter that fills a capability
 * registry, and a transport that sends GameToRuntime and receives RuntimeToGame messages once
 * connected to a bridge endpoint.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Actor.Protocol.Core.V1;
using Actor.Protocol.Standard.Communication.V1;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.WellKnownTypes;

namespace Actor.Sdk;

public enum ActorConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Error
}

public interface IActorExtension
{
    ExtensionPackage Package { get; }

    void Register(IActorExtensionRegistrar registry);
}

public interface IActorExtensionRegistrar
{
    /// <summary>
    /// The constraints make T a protobuf message that can be created with new; capture builds one
    /// from an ObservationContext.
    /// </summary>
    void RegisterObservation<T>(string capabilityId, string description, Func<ObservationContext, T> capture)
        where T : IMessage<T>, new();

    /// <summary>
    /// Delivery is Ordered when the caller leaves it out.
    /// </summary>
    void RegisterCommand<T>(string capabilityId, string description, Func<CommandContext, T, CommandOutcome> handle, CommandDelivery delivery = CommandDelivery.Ordered)
        where T : IMessage<T>, new();

    ActorEventPublisher<T> RegisterEvent<T>(string capabilityId, string description)
        where T : IMessage<T>, new();
}

public interface IActorGameAdapter
{
    GameIdentity Identity { get; }

    string SelfActorId { get; }

    void Register(ActorCapabilityRegistry registry);

    void OnDisconnected();
}

public interface IActorTransport : IDisposable
{
    Task ConnectAsync(BridgeEndpoint endpoint, CancellationToken cancellation);

    Task SendAsync(GameToRuntime message, CancellationToken cancellation);

    Task<RuntimeToGame> ReceiveAsync(CancellationToken cancellation);

    Task DisconnectAsync(CancellationToken cancellation);

    /// <summary>
    /// Synchronous and without a token, unlike DisconnectAsync.
    /// </summary>
    void Abort();
}
