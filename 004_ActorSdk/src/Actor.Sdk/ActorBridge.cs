/*
 * Checks a host-local bridge endpoint and timing options, and keeps an ordinal-sorted registry of
 * extension capabilities: observations, commands and events. Each extension registers through a
 * scoped registrar. The registrar checks every message type against the extension package's
 * hash-verified descriptor set, and the extension's capabilities are committed only after none of
 * them clash with existing ones. The registry then builds manifests, captures observation frames
 * by calling capture delegates in capability-id order, and validates command envelopes before
 * running their handlers. Every command failure becomes a CommandResult with a code. Events leave
 * through typed publishers that raise the registry's EventPublished event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using Actor.Protocol.Core.V1;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;

namespace Actor.Sdk {
/// <summary>Host-local bridge endpoint on a loopback HTTP address.</summary>
public sealed class BridgeEndpoint {
    public Uri Address { get; } public string Token { get; }
    public BridgeEndpoint(string address, string token) : this(new Uri(address, UriKind.Absolute), token) { }
    public BridgeEndpoint(Uri address, string token) {
        if (address == null || !address.IsAbsoluteUri || address.Scheme != "http" || !address.IsLoopback ||
            (address.Host != "127.0.0.1" && address.Host != "localhost" && address.Host != "[::1]" && address.Host != "::1") ||
            !string.IsNullOrEmpty(address.UserInfo) || address.AbsolutePath != "/" || !string.IsNullOrEmpty(address.Query) || !string.IsNullOrEmpty(address.Fragment))
            throw new ArgumentException("ACTOR bridge requires a loopback HTTP endpoint without path or credentials.", nameof(address));
        // Length is counted in chars, so the token must have 32 to 1024 of them.
        if (token == null || token.Length < 32 || token.Length > 1024) throw new ArgumentException("Bridge token must contain 32–1024 ASCII characters.", nameof(token));
        // Allows only '!' through '~', which rules out space, control characters and anything
        // outside ASCII.
        foreach (char c in token) if (c < '!' || c > '~') throw new ArgumentException("Bridge token must contain printable ASCII without whitespace.", nameof(token));
        Address = address; Token = token;
    }
    /// <summary>
    /// Formats only the address, so the token never appears in the string form.
    /// </summary>
    public override string ToString() => Address.ToString();
}

/// <summary>Structured bridge failure with a code and a retry hint.</summary>
public sealed class ActorTransportException : Exception {
    public string Code { get; } public bool Retryable { get; }
    /// <summary>
    /// A null or blank code throws ArgumentException through Require.Text; callers that omit the
    /// flag get a retryable failure.
    /// </summary>
    public ActorTransportException(string code, string message, bool retryable = true, Exception innerException = null)
        : base(message, innerException) { Code = Require.Text(code, nameof(code)); Retryable = retryable; }
}

/// <summary>Bounded bridge timing and buffer options.</summary>
public sealed class ActorBridgeOptions {
    public double ObservationRateHz { get; set; } = 15.0; // 1–60.
    public double HeartbeatIntervalSeconds { get; set; } = 1.0;
    public double PeerTimeoutSeconds { get; set; } = 3.0;
    public double HandshakeTimeoutSeconds { get; set; } = 5.0;
    public int QueueCapacity { get; set; } = 128;          // 2–4096.
    public int MaxCommandsPerPump { get; set; } = 128;     // 1–4096.
    /// <summary>
    /// Returns a fresh instance, so later edits to the caller's options object do not reach the
    /// copy. NaN passes every ordered comparison as false, which is why each value also has an
    /// explicit NaN and infinity check. The peer timeout must be strictly greater than the
    /// heartbeat, so heartbeat 1.0 with timeout 1.0 is rejected.
    /// </summary>
    internal ActorBridgeOptions ValidatedCopy() {
        if (double.IsNaN(ObservationRateHz) || double.IsInfinity(ObservationRateHz) || ObservationRateHz < 1 || ObservationRateHz > 60 ||
            HeartbeatIntervalSeconds <= 0 || double.IsNaN(HeartbeatIntervalSeconds) || double.IsInfinity(HeartbeatIntervalSeconds) ||
            PeerTimeoutSeconds <= HeartbeatIntervalSeconds || double.IsNaN(PeerTimeoutSeconds) || double.IsInfinity(PeerTimeoutSeconds) ||
            HandshakeTimeoutSeconds <= 0 || double.IsNaN(HandshakeTimeoutSeconds) || double.IsInfinity(HandshakeTimeoutSeconds) ||
            QueueCapacity < 2 || QueueCapacity > 4096 || MaxCommandsPerPump < 1 || MaxCommandsPerPump > 4096)
            throw new ArgumentException("Invalid bridge timing/buffer options.");
        return new ActorBridgeOptions { ObservationRateHz = ObservationRateHz, HeartbeatIntervalSeconds = HeartbeatIntervalSeconds,
            PeerTimeoutSeconds = PeerTimeoutSeconds, HandshakeTimeoutSeconds = HandshakeTimeoutSeconds,
            QueueCapacity = QueueCapacity, MaxCommandsPerPump = MaxCommandsPerPump };
    }
}

/// <summary>Transport counters.</summary>
public sealed class ActorBridgeDiagnostics {
    /// <summary>
    /// The setters are internal, so only the SDK updates these counters.
    /// </summary>
    public long ObservationsCaptured { get; internal set; }
    public long ObservationsSent { get; internal set; }
    public long ObservationsCoalesced { get; internal set; }
    public long CommandsReceived { get; internal set; }
    public long CommandsDispatched { get; internal set; }
    public long CommandsSuperseded { get; internal set; }
    public long CommandResultsSent { get; internal set; }
    public long MessagesSent { get; internal set; }
    public long MessagesReceived { get; internal set; }
    public long BytesSent { get; internal set; }
    public long BytesReceived { get; internal set; }
    public int PendingReliableMessages { get; internal set; }
    public int PendingCommands { get; internal set; }
    public int PendingObservations { get; internal set; }
    public double LastPumpMilliseconds { get; internal set; }
    public double MaxPumpMilliseconds { get; internal set; }
    /// <summary>
    /// Every member is a number, so the memberwise clone is an independent snapshot that later
    /// counter updates do not change.
    /// </summary>
    internal ActorBridgeDiagnostics Copy() => (ActorBridgeDiagnostics)MemberwiseClone();
}

/// <summary>Deterministic registry for one or more namespaced extensions.</summary>
public sealed class ActorCapabilityRegistry {
    /// <summary>
    /// Observation entries set only Capture and command entries set only Handle; event entries set
    /// neither, so they are skipped by both capture and dispatch.
    /// </summary>
    private sealed class Registration {
        public CapabilityDefinition Definition;
        public ExtensionPackage Package;
        public Func<ObservationContext, IMessage> Capture;
        public Func<CommandContext, Any, CommandOutcome> Handle;
    }

    /// <summary>
    /// Ordinal sorted maps give the manifest and observation frames a stable, culture-independent
    /// order.
    /// </summary>
    private readonly SortedDictionary<string, ExtensionPackage> packages = new SortedDictionary<string, ExtensionPackage>(StringComparer.Ordinal);
    private readonly SortedDictionary<string, Registration> capabilities = new SortedDictionary<string, Registration>(StringComparer.Ordinal);
    public event Action<GameEventEnvelope> EventPublished;

    /// <summary>
    /// The package id is checked before the extension runs. The extension registers into a private
    /// registrar dictionary, and only after every id there is checked against existing capabilities
    /// are the package and its capabilities committed. If Register throws or any id clashes, the
    /// registry stays unchanged.
    /// </summary>
    public void RegisterExtension(IActorExtension extension) {
        if (extension == null) throw new ArgumentNullException("extension");
        var package = extension.Package ?? throw new ArgumentException("Extension package is required.");
        if (packages.ContainsKey(package.Id)) throw new InvalidOperationException("Duplicate extension: " + package.Id);
        // The extension must target exactly the SDK's protocol major, which is currently 1.
        if (package.SupportedProtocolMajor != ActorProtocol.Major) throw new InvalidOperationException("Unsupported extension protocol major: " + package.Id);
        var registrar = new ScopedRegistrar(this, package);
        extension.Register(registrar);
        foreach (var id in registrar.Registrations.Keys) if (capabilities.ContainsKey(id)) throw new InvalidOperationException("Duplicate capability: " + id);
        packages.Add(package.Id, package);
        foreach (var item in registrar.Registrations) capabilities.Add(item.Key, item.Value);
    }

    /// <summary>
    /// Extensions and capabilities appear in ordinal id order. Definitions are protobuf clones, so
    /// changing the manifest does not alter the registry.
    /// </summary>
    public CapabilityManifest BuildManifest(GameIdentity identity, string selfActorId) {
        if (identity == null) throw new ArgumentNullException(nameof(identity));
        var manifest = new CapabilityManifest { GameId = identity.GameId, GameVersion = identity.GameVersion,
            SelfActorId = Require.Text(selfActorId, nameof(selfActorId)), ProtocolVersion = ActorProtocol.Version };
        foreach (var package in packages.Values) manifest.Extensions.Add(package.ToManifest());
        foreach (var registration in capabilities.Values) manifest.Capabilities.Add(registration.Definition.Clone());
        return manifest;
    }

    /// <summary>
    /// Capture delegates run in capability-id order, and one that returns null simply contributes
    /// nothing. An exception from a capture delegate is not caught here, so it escapes and no frame
    /// is returned.
    /// </summary>
    public ObservationFrame CaptureObservations(string selfActorId, string entityId, ulong revision) {
        var context = new ObservationContext(Require.Text(selfActorId, nameof(selfActorId)), Require.Text(entityId, nameof(entityId)), revision);
        var frame = new ObservationFrame { Revision = revision };
        foreach (var registration in capabilities.Values) {
            if (registration.Capture == null) continue;
            var payload = registration.Capture(context);
            if (payload == null) continue;
            frame.Observations.Add(new ObservationEnvelope {
                CapabilityId = registration.Definition.CapabilityId,
                ExtensionId = registration.Package.Id,
                ExtensionVersion = registration.Package.Version,
                EntityId = context.EntityId,
                Payload = Any.Pack(payload)
            });
        }
        return frame;
    }

    /// <summary>Look up a registered capability for dispatch or validation. The descriptor is detached.</summary>
    public bool TryGetCapability(string capabilityId, out CapabilityDefinition definition) {
        Registration registration;
        if (capabilityId != null && capabilities.TryGetValue(capabilityId, out registration)) { definition = registration.Definition.Clone(); return true; }
        definition = null; return false;
    }

    /// <summary>Validates a command and runs its registered handler. Malformed or unsupported commands are rejected.</summary>
    public CommandResult DispatchCommand(CommandEnvelope command, string selfActorId, long nowUnixMs) {
        if (command == null) throw new ArgumentNullException(nameof(command));
        ulong commandId = command.CommandId;
        if (commandId == 0) return Reject(commandId, "MalformedCommand", "Command ID must be nonzero.");
        // The limit is 1 MiB of serialized size, checked before any lookup.
        if (command.CalculateSize() > ActorProtocol.MaxMessageBytes) return Reject(commandId, "MessageTooLarge", "Command exceeds the message size limit.");
        Registration registration;
        if (!capabilities.TryGetValue(command.CapabilityId, out registration) || registration.Handle == null)
            return Reject(commandId, "UnknownCapability", "Command capability is not registered.");
        if (command.ExtensionId != registration.Package.Id || command.ExtensionVersion != registration.Package.Version)
            return Reject(commandId, "ExtensionVersionMismatch", "Command extension identity/version does not match the manifest.");
        // A null or empty selfActorId rejects every command, even one whose target is also empty.
        if (command.TargetActorId != selfActorId || string.IsNullOrEmpty(selfActorId))
            return Reject(commandId, "ActorNotControlled", "Only the locally controlled actor accepts commands.");
        if (command.Payload == null || command.Payload.TypeUrl != registration.Definition.InputTypeUrl)
            return Reject(commandId, "TypeUrlMismatch", "Command payload does not match its capability type.");
        // TtlMs must be 1 to 5000 and the issue time positive, with no more than 1000 ms of clock
        // lead allowed. The long.MaxValue guard keeps IssuedAt + Ttl from overflowing in the
        // expiry test below and in CommandContext.
        if (command.TtlMs == 0 || command.TtlMs > ActorProtocol.MaxCommandTtlMs || command.IssuedAtUnixMs <= 0 ||
            command.IssuedAtUnixMs > long.MaxValue - command.TtlMs || command.IssuedAtUnixMs > nowUnixMs + 1000)
            return Reject(commandId, "MalformedCommand", "Command timestamp/TTL is invalid.");
        // Expiry is inclusive. With issued = 10000 and ttl = 500, now = 10499 dispatches, while
        // now = 10500 returns TimedOut rather than Rejected.
        if (nowUnixMs >= command.IssuedAtUnixMs + command.TtlMs) return Reject(commandId, "CommandTimedOut", "Command expired before game-thread dispatch.", CommandStatus.TimedOut);
        try {
            // The wrapped handler unpacks the payload first, so a payload that fails to parse
            // lands in the InvalidProtocolBufferException branch and the game handler never runs.
            var outcome = registration.Handle(new CommandContext(command), command.Payload);
            if (outcome == null) return Reject(commandId, "CommandHandlerFailed", "Command handler returned no outcome.");
            var result = new CommandResult { CommandId = commandId, Status = outcome.Status };
            // Accepted results carry no Error. Every other status copies the handler's code and
            // message.
            if (outcome.Status != CommandStatus.Accepted) result.Error = new ProtocolError { Code = outcome.ErrorCode, Message = outcome.Message, CommandId = commandId };
            if (outcome.Payload != null) result.Payload = Any.Pack(outcome.Payload);
            return result;
        } catch (InvalidProtocolBufferException) {
            return Reject(commandId, "MalformedCommand", "Command payload is not valid Protobuf.");
        } catch (Exception) {
            // Any other exception becomes one generic result, so exception details do not leave
            // the game.
            return Reject(commandId, "CommandHandlerFailed", "Game command handler failed.");
        }
    }

    /// <summary>
    /// The error echoes the command id, including 0 for the nonzero-id rejection.
    /// </summary>
    private static CommandResult Reject(ulong id, string code, string message, CommandStatus status = CommandStatus.Rejected) =>
        new CommandResult { CommandId = id, Status = status, Error = new ProtocolError { Code = code, Message = message, CommandId = id } };

    /// <summary>
    /// Tied to one package, so every capability it records carries that package's id and version.
    /// </summary>
    private sealed class ScopedRegistrar : IActorExtensionRegistrar {
        private readonly ActorCapabilityRegistry owner; private readonly ExtensionPackage package;
        public readonly Dictionary<string, Registration> Registrations = new Dictionary<string, Registration>(StringComparer.Ordinal);
        public ScopedRegistrar(ActorCapabilityRegistry owner, ExtensionPackage package) { this.owner = owner; this.package = package; }
        /// <summary>
        /// The id must be non-blank and new within this extension, and T's descriptor must match
        /// the package's supplied schema. Command definitions fill InputTypeUrl, while observations
        /// and events fill OutputTypeUrl, and the other URL is left empty.
        /// </summary>
        private Registration Add<T>(string id, string description, CapabilityKind kind, CommandDelivery delivery = CommandDelivery.Unspecified)
            where T : IMessage<T>, new() {
            Require.Text(id, nameof(id));
            if (Registrations.ContainsKey(id)) throw new InvalidOperationException("Duplicate capability: " + id);
            if (!package.ContainsMessage<T>()) throw new InvalidOperationException("Registered message is absent from, or incompatible with, extension descriptors: " + ActorProtocol.TypeUrl<T>());
            string type = ActorProtocol.TypeUrl<T>();
            var registration = new Registration { Package = package, Definition = new CapabilityDefinition {
                CapabilityId = id, Description = description ?? "", Version = package.Version, Kind = kind, ExtensionId = package.Id,
                InputTypeUrl = kind == CapabilityKind.Command ? type : "", OutputTypeUrl = kind == CapabilityKind.Command ? "" : type, CommandDelivery = delivery } };
            Registrations.Add(id, registration);
            return registration;
        }
        public void RegisterObservation<T>(string capabilityId, string description, Func<ObservationContext, T> capture) where T : IMessage<T>, new() {
            if (capture == null) throw new ArgumentNullException(nameof(capture));
            // Wraps the typed delegate so the registry can call it through IMessage.
            Add<T>(capabilityId, description, CapabilityKind.Observation).Capture = context => capture(context);
        }
        public void RegisterCommand<T>(string capabilityId, string description, Func<CommandContext, T, CommandOutcome> handle,
            CommandDelivery delivery = CommandDelivery.Ordered) where T : IMessage<T>, new() {
            if (handle == null) throw new ArgumentNullException(nameof(handle));
            // Only Ordered or Latest may be chosen; Unspecified or any other value throws.
            if (delivery != CommandDelivery.Ordered && delivery != CommandDelivery.Latest) throw new ArgumentOutOfRangeException(nameof(delivery));
            // The payload's type URL has already been matched in DispatchCommand before this
            // unpack runs.
            Add<T>(capabilityId, description, CapabilityKind.Command, delivery).Handle = (context, payload) => handle(context, payload.Unpack<T>());
        }
        public ActorEventPublisher<T> RegisterEvent<T>(string capabilityId, string description) where T : IMessage<T>, new() {
            Add<T>(capabilityId, description, CapabilityKind.Event);
            // The lambda reads EventPublished when it runs, so subscribers added after
            // registration still receive events. With no subscribers the envelope is dropped.
            return new ActorEventPublisher<T>(capabilityId, package, envelope => { owner.EventPublished?.Invoke(envelope); });
        }
    }
}

/// <summary>Typed publisher returned by the scoped extension registrar.</summary>
public sealed class ActorEventPublisher<T> where T : IMessage<T>, new() {
    private readonly string capabilityId; private readonly ExtensionPackage package; private readonly Action<GameEventEnvelope> publish;
    internal ActorEventPublisher(string capabilityId, ExtensionPackage package, Action<GameEventEnvelope> publish) {
        this.capabilityId = capabilityId; this.package = package; this.publish = publish;
    }
    /// <summary>
    /// The entity id must be non-blank. The envelope is built with the capability, extension id and
    /// version bound at registration.
    /// </summary>
    public void Publish(T payload, string entityId, ulong revision) {
        if (payload == null) throw new ArgumentNullException(nameof(payload));
        publish(new GameEventEnvelope { Revision = revision, CapabilityId = capabilityId, ExtensionId = package.Id,
            ExtensionVersion = package.Version, EntityId = Require.Text(entityId, nameof(entityId)), Payload = Any.Pack(payload) });
    }
}

public sealed class GameIdentity {
    public string GameId { get; } public string GameVersion { get; }
    public GameIdentity(string gameId, string gameVersion) { GameId = Require.Text(gameId, nameof(gameId)); GameVersion = Require.Text(gameVersion, nameof(gameVersion)); }
}
public sealed class ObservationContext {
    public string SelfActorId { get; } public string EntityId { get; } public ulong Revision { get; }
    public ObservationContext(string selfActorId, string entityId, ulong revision) { SelfActorId = selfActorId; EntityId = entityId; Revision = revision; }
}
public sealed class CommandContext {
    public string ActorId { get; } public ulong CommandId { get; } public long IssuedAtUnixMs { get; } public long ExpiresAtUnixMs { get; }
    /// <summary>
    /// IssuedAt + TtlMs cannot overflow here, because DispatchCommand checks it before building the
    /// context.
    /// </summary>
    internal CommandContext(CommandEnvelope command) { ActorId = command.TargetActorId; CommandId = command.CommandId; IssuedAtUnixMs = command.IssuedAtUnixMs; ExpiresAtUnixMs = command.IssuedAtUnixMs + command.TtlMs; }
}
public sealed class CommandOutcome {
    public CommandStatus Status { get; } public string ErrorCode { get; } public string Message { get; } public IMessage Payload { get; }
    private CommandOutcome(CommandStatus status, string errorCode, string message, IMessage payload) { Status = status; ErrorCode = errorCode; Message = message; Payload = payload; }
    /// <summary>
    /// Success uses empty strings for the code and message, and the payload is optional.
    /// </summary>
    public static CommandOutcome Accepted(IMessage payload = null) => new CommandOutcome(CommandStatus.Accepted, "", "", payload);
    public static CommandOutcome Rejected(string code, string message) => new CommandOutcome(CommandStatus.Rejected, code, message, null);
}
public static class ActorProtocol {
    public const uint Major = 1, Minor = 0, MaxCommandTtlMs = 5000;
    public const int MaxMessageBytes = 1024 * 1024;
    public const string TypeUrlPrefix = "type.googleapis.com/";
    public static ProtocolVersion Version => new ProtocolVersion { Major = Major, Minor = Minor };
    /// <summary>
    /// Builds the Any type URL from T's full protobuf name; for a message "demo.Move" the result is
    /// "type.googleapis.com/demo.Move".
    /// </summary>
    public static string TypeUrl<T>() where T : IMessage<T>, new() => TypeUrlPrefix + new T().Descriptor.FullName;
}
internal static class Require {
    /// <summary>
    /// Null, empty and whitespace-only strings all throw; any other value is returned untouched,
    /// not trimmed.
    /// </summary>
    public static string Text(string value, string argument) { if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Value cannot be empty.", argument); return value; }
}
public sealed class ExtensionPackage {
    public string Id { get; } public string Version { get; } public string SchemaHash { get; }
    public uint SupportedProtocolMajor { get; } public bool Required { get; } public ByteString DescriptorSet { get; }
    private readonly Dictionary<string, Google.Protobuf.Reflection.FileDescriptorProto> descriptorFiles = new Dictionary<string, Google.Protobuf.Reflection.FileDescriptorProto>(StringComparer.Ordinal);
    private readonly HashSet<string> messageTypes = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// The checks run in order: non-blank id and version, a 64-character lowercase hex hash, a
    /// non-empty descriptor set, a SHA-256 match over the raw bytes, and then parsing. Because the
    /// hash covers the exact bytes, re-serialized but equivalent descriptors are rejected.
    /// </summary>
    public ExtensionPackage(string id, string version, string schemaHash, byte[] descriptorSet, uint supportedProtocolMajor = 1, bool required = true) {
        Id = Require.Text(id, nameof(id)); Version = Require.Text(version, nameof(version));
        if (schemaHash == null || schemaHash.Length != 64) throw new ArgumentException("Schema hash must be a lowercase SHA-256 hex digest.", nameof(schemaHash));
        foreach (char c in schemaHash) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) throw new ArgumentException("Schema hash must be a lowercase SHA-256 hex digest.", nameof(schemaHash));
        SchemaHash = schemaHash; SupportedProtocolMajor = supportedProtocolMajor; Required = required;
        if (descriptorSet == null || descriptorSet.Length == 0) throw new ArgumentException("Extension descriptor set is required.", nameof(descriptorSet));
        // The bytes are copied, so later changes to the caller's array do not alter DescriptorSet.
        DescriptorSet = ByteString.CopyFrom(descriptorSet);
        using (var sha = System.Security.Cryptography.SHA256.Create()) {
            // BitConverter writes uppercase pairs separated by dashes, so the dashes are removed
            // and the text lowercased to match the required form.
            string actual = BitConverter.ToString(sha.ComputeHash(descriptorSet)).Replace("-", "").ToLowerInvariant();
            if (actual != schemaHash) throw new ArgumentException("Descriptor schema hash mismatch.", nameof(descriptorSet));
        }
        var set = Google.Protobuf.Reflection.FileDescriptorSet.Parser.ParseFrom(descriptorSet);
        foreach (var file in set.File) {
            // File names key the lookup in ContainsMessage, so two files with the same name would
            // be ambiguous.
            if (descriptorFiles.ContainsKey(file.Name)) throw new ArgumentException("Duplicate descriptor filename.", nameof(descriptorSet));
            descriptorFiles.Add(file.Name, file);
            // Files without a package contribute bare names; otherwise the package and a dot come
            // first.
            foreach (var message in file.MessageType) AddMessageTypes(string.IsNullOrEmpty(file.Package) ? "" : file.Package + ".", message);
        }
        if (descriptorFiles.Count == 0) throw new ArgumentException("Descriptor set contains no files.", nameof(descriptorSet));
    }
    private void AddMessageTypes(string prefix, Google.Protobuf.Reflection.DescriptorProto message) {
        string full = prefix + message.Name;
        // Full names must be unique across every file; a nested type gets its parent's name, so
        // package "a.b", message "M" and nested "N" give "a.b.M.N".
        if (!messageTypes.Add(full)) throw new ArgumentException("Duplicate descriptor message: " + full);
        foreach (var nested in message.NestedType) AddMessageTypes(full + ".", nested);
    }
    /// <summary>
    /// The T type must be listed, and its file must have been supplied under the same file name.
    /// That whole file, not just the message, must then equal T's runtime descriptor file.
    /// </summary>
    public bool ContainsMessage<T>() where T : IMessage<T>, new() {
        var descriptor = new T().Descriptor;
        Google.Protobuf.Reflection.FileDescriptorProto supplied;
        if (!messageTypes.Contains(descriptor.FullName) || !descriptorFiles.TryGetValue(descriptor.File.Name, out supplied)) return false;
        // SourceCodeInfo is cleared on both sides so comments and source positions do not count.
        // The supplied file is cloned so the stored copy stays unchanged.
        var runtimeFile = descriptor.File.ToProto(); runtimeFile.SourceCodeInfo = null;
        var candidate = supplied.Clone(); candidate.SourceCodeInfo = null;
        // Both sides get the same default JSON names where none were set, so a file that lists
        // default names and one that leaves them out compare equal.
        NormalizeJsonNames(runtimeFile); NormalizeJsonNames(candidate);
        return runtimeFile.Equals(candidate);
    }
    private static void NormalizeJsonNames(Google.Protobuf.Reflection.FileDescriptorProto file) {
        foreach (var field in file.Extension) NormalizeJsonName(field);
        foreach (var message in file.MessageType) NormalizeJsonNames(message);
    }
    /// <summary>
    /// Recurses into nested messages and covers extension fields as well as regular fields.
    /// </summary>
    private static void NormalizeJsonNames(Google.Protobuf.Reflection.DescriptorProto message) {
        foreach (var field in message.Field) NormalizeJsonName(field);
        foreach (var field in message.Extension) NormalizeJsonName(field);
        foreach (var nested in message.NestedType) NormalizeJsonNames(nested);
    }
    /// <summary>
    /// Turns snake case into the default camel form: each underscore is dropped and the next
    /// character uppercased, and the first character is left as it is. "max_speed_x" gives
    /// "maxSpeedX", "foo__bar" gives "fooBar", and a trailing underscore is dropped.
    /// </summary>
    private static void NormalizeJsonName(Google.Protobuf.Reflection.FieldDescriptorProto field) {
        if (field.HasJsonName) return; // Explicit names originate from descriptors, so they are part of identity.
        var result = new StringBuilder();
        bool upper = false;
        foreach (char c in field.Name) {
            if (c == '_') upper = true;
            else { result.Append(upper ? char.ToUpperInvariant(c) : c); upper = false; }
        }
        field.JsonName = result.ToString();
    }
    /// <summary>
    /// The manifest carries the schema hash but not the descriptor bytes.
    /// </summary>
    public ExtensionManifest ToManifest() => new ExtensionManifest { ExtensionId = Id, ExtensionVersion = Version, SchemaHash = SchemaHash, SupportedProtocolMajor = SupportedProtocolMajor, Required = Required };
}
}
