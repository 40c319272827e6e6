/*
 * Defines two message classes that convert between objects and the protobuf binary wire format:
 * SecurityEvidenceEvent, which has eight fields including a nested SecurityEvidence, and
 * RepairCoolingCommand, which has four string fields. Each class keeps its values in private
 * backing fields, and its string fields default to empty. InternalWriteTo writes only the fields
 * that differ from their defaults, CalculateSize counts the same set, and InternalMergeFrom reads
 * the fields back by switching on the wire tag. Tags that are not recognized go into
 * _unknownFields and are written back out, so data this code does not know about survives a round
 * trip. Merging, cloning, equality and hashing all treat an empty string, false, zero or null as
 * unset.
 */
using System;
using Google.Protobuf;
using Google.Protobuf.Collections;
using pb = global::Google.Protobuf;

namespace QuabeTra.ActorProtocol.V1
{
    /// <summary>
    /// Carries eight fields, numbered 1 to 8. The strings default to empty, Evidence to null, and
    /// the numbers and the bool to zero and false. On the wire, each of those defaults means the
    /// field is absent.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
    public sealed class SecurityEvidenceEvent : global::Google.Protobuf.IMessage<global::QuabeTra.ActorProtocol.V1.SecurityEvidenceEvent>, global::Google.Protobuf.IMessage, global::System.IEquatable<global::QuabeTra.ActorProtocol.V1.SecurityEvidenceEvent>, global::Google.Protobuf.IDeepCloneable<global::QuabeTra.ActorProtocol.V1.SecurityEvidenceEvent>, global::Google.Protobuf.IBufferMessage
    {
        /// <summary>
        /// Holds fields read or merged in whose tags this class does not handle. It stays null
        /// until one appears, and the write, size and hash paths skip it while it is null.
        /// </summary>
        private global::Google.Protobuf.UnknownFieldSet _unknownFields;
        /// <summary>
        /// These are the schema field numbers. A field number n with wire type w forms the tag (n
        /// &lt;&lt; 3) | w that InternalWriteTo writes and InternalMergeFrom switches on.
        /// </summary>
        public const int CorrelationIdFieldNumber = 1;
        public const int AcceptedFieldNumber = 2;
        private bool accepted_;
        public const int ReasonCodeFieldNumber = 3;
        public const int EvidenceFieldNumber = 4;
        private global::QuabeTra.ActorProtocol.V1.SecurityEvidence evidence_;
        public const int MatchIdFieldNumber = 5;
        /// <summary>
        /// Field 6 is a varint, so its tag is (6 &lt;&lt; 3) | 0 = 48.
        /// </summary>
        public const int ExpiresAtUnixMsFieldNumber = 6;
        private long expiresAtUnixMs_;
        public const int RecipientActorIdFieldNumber = 7;
        /// <summary>
        /// Field 8 is a varint, so its tag is (8 &lt;&lt; 3) | 0 = 64.
        /// </summary>
        public const int ServerRevisionFieldNumber = 8;
        private ulong serverRevision_;

        /// <summary>
        /// Static entry point for parsing bytes into a new instance; it returns the _parser field
        /// declared at the end of the class.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static global::Google.Protobuf.MessageParser<SecurityEvidenceEvent> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static global::Google.Protobuf.Reflection.MessageDescriptor Descriptor {
            // Looks the message up by its position in the shared file descriptor. The index must
            // match this message's place there, or reflection-based code such as the JSON
            // formatter behind ToString would describe the wrong type.
            get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[17]; }
        }

        /// <summary>
        /// Returns the same static descriptor to code that holds the message only as an IMessage.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        global::Google.Protobuf.Reflection.MessageDescriptor global::Google.Protobuf.IMessage.Descriptor {
            get { return Descriptor; }
        }
        /// <summary>
        /// Strings start empty rather than null, so the Length checks in hashing, writing, sizing
        /// and merging never see null. The setters keep this rule by rejecting null.
        /// </summary>
        private string correlationId_ = "";
        private string reasonCode_ = "";
        private string matchId_ = "";
        private string recipientActorId_ = "";

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public SecurityEvidenceEvent() {
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public SecurityEvidenceEvent(SecurityEvidenceEvent other) : this() {
            correlationId_ = other.correlationId_;
            accepted_ = other.accepted_;
            reasonCode_ = other.reasonCode_;
            evidence_ = other.evidence_ != null ? other.evidence_.Clone() : null;
            matchId_ = other.matchId_;
            expiresAtUnixMs_ = other.expiresAtUnixMs_;
            recipientActorId_ = other.recipientActorId_;
            serverRevision_ = other.serverRevision_;
            // Unknown fields are cloned too, so the copy writes the same fields as the original.
            _unknownFields = global::Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public SecurityEvidenceEvent Clone() {
            return new SecurityEvidenceEvent(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string CorrelationId {
            get { return correlationId_; }
            set {
                // CheckNotNull throws ArgumentNullException for null. To clear the field, assign
                // an empty string, which also drops it from the wire.
                correlationId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Accepted {
            get { return accepted_; }
            set {
                accepted_ = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string ReasonCode {
            get { return reasonCode_; }
            set {
                reasonCode_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::QuabeTra.ActorProtocol.V1.SecurityEvidence Evidence {
            get { return evidence_; }
            set {
                // Unlike the string setters, this one accepts null. Null clears the nested
                // message, so it is not written, sized or hashed.
                evidence_ = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string MatchId {
            get { return matchId_; }
            set {
                matchId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public long ExpiresAtUnixMs {
            get { return expiresAtUnixMs_; }
            set {
                // Written as a plain int64 varint, so a negative value takes ten bytes on the
                // wire. Zero counts as unset and is not written.
                expiresAtUnixMs_ = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string RecipientActorId {
            get { return recipientActorId_; }
            set {
                recipientActorId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ulong ServerRevision {
            get { return serverRevision_; }
            set {
                // Written as an unsigned varint. Zero counts as unset, so after a round trip a
                // revision of zero looks the same as a missing one.
                serverRevision_ = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
            // An object of another type, or null, makes the as-cast yield null, and the typed
            // overload returns false for that.
            return Equals(other as SecurityEvidenceEvent);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(SecurityEvidenceEvent other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            // String == compares ordinally, so two identifiers that differ only in case are not
            // equal.
            if (CorrelationId != other.CorrelationId) return false;
            if (Accepted != other.Accepted) return false;
            if (ReasonCode != other.ReasonCode) return false;
            // object.Equals handles a null on either side: two nulls are equal, and one null is
            // not. Otherwise the nested message's own Equals decides.
            if (!object.Equals(Evidence, other.Evidence)) return false;
            if (MatchId != other.MatchId) return false;
            if (ExpiresAtUnixMs != other.ExpiresAtUnixMs) return false;
            if (RecipientActorId != other.RecipientActorId) return false;
            if (ServerRevision != other.ServerRevision) return false;
            // Unknown fields take part as well, so two messages with the same known fields but
            // different unrecognized data are not equal.
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            // Starts at 1 and XORs in the hash of each non-default field only. This matches
            // Equals: fields that compare equal are either both included or both skipped, so equal
            // messages hash alike.
            int hash = 1;
            if (CorrelationId.Length != 0) hash ^= CorrelationId.GetHashCode();
            if (Accepted != false) hash ^= Accepted.GetHashCode();
            if (ReasonCode.Length != 0) hash ^= ReasonCode.GetHashCode();
            if (evidence_ != null) hash ^= Evidence.GetHashCode();
            if (MatchId.Length != 0) hash ^= MatchId.GetHashCode();
            if (ExpiresAtUnixMs != 0L) hash ^= ExpiresAtUnixMs.GetHashCode();
            if (RecipientActorId.Length != 0) hash ^= RecipientActorId.GetHashCode();
            if (ServerRevision != 0UL) hash ^= ServerRevision.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() {
            // Renders the message as JSON for diagnostics. The class's DebuggerDisplay attribute
            // shows this string in the debugger.
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
            // Hands off to the buffer-based writer, which calls InternalWriteTo below through
            // IBufferMessage.
            output.WriteRawMessage(this);
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
            // Fields are written in field-number order, each only when it differs from its
            // default. Tag 10 is field 1 with wire type 2, length-delimited: (1 << 3) | 2 = 10.
            if (CorrelationId.Length != 0) {
                output.WriteRawTag(10);
                output.WriteString(CorrelationId);
            }
            if (Accepted != false) {
                // Tag 16 is (2 << 3) | 0, a varint. A true value writes the single byte 1 after
                // the tag.
                output.WriteRawTag(16);
                output.WriteBool(Accepted);
            }
            if (ReasonCode.Length != 0) {
                output.WriteRawTag(26);
                output.WriteString(ReasonCode);
            }
            if (evidence_ != null) {
                // Tag 34 is (4 << 3) | 2. The nested message is written with a length prefix
                // whenever it is non-null, even if it is empty, so its presence survives a round
                // trip.
                output.WriteRawTag(34);
                output.WriteMessage(Evidence);
            }
            if (MatchId.Length != 0) {
                output.WriteRawTag(42);
                output.WriteString(MatchId);
            }
            if (ExpiresAtUnixMs != 0L) {
                // Tag 48 is (6 << 3) | 0.
                output.WriteRawTag(48);
                output.WriteInt64(ExpiresAtUnixMs);
            }
            if (RecipientActorId.Length != 0) {
                output.WriteRawTag(58);
                output.WriteString(RecipientActorId);
            }
            if (ServerRevision != 0UL) {
                // Tag 64 is (8 << 3) | 0.
                output.WriteRawTag(64);
                output.WriteUInt64(ServerRevision);
            }
            if (_unknownFields != null) {
                // Unknown fields are written last, after all known fields, in the form they were
                // read.
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
            // Must count exactly the bytes InternalWriteTo writes, field by field, because an
            // enclosing message's length prefix is taken from this result. Each tag costs one byte
            // here because every field number is below 16.
            int size = 0;
            if (CorrelationId.Length != 0) {
                // Example: CorrelationId "abc" adds 1 tag byte plus ComputeStringSize, which is 1
                // length byte and 3 UTF-8 bytes, for a total of 5.
                size += 1 + pb::CodedOutputStream.ComputeStringSize(CorrelationId);
            }
            if (Accepted != false) {
                // One tag byte plus one varint byte for true.
                size += 1 + 1;
            }
            if (ReasonCode.Length != 0) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(ReasonCode);
            }
            if (evidence_ != null) {
                // ComputeMessageSize counts the nested message's length prefix as well as its
                // body.
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(Evidence);
            }
            if (MatchId.Length != 0) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(MatchId);
            }
            if (ExpiresAtUnixMs != 0L) {
                // An int64 varint takes 1 to 10 bytes. For example, 300 needs 2 bytes, so this
                // field adds 3 with its tag.
                size += 1 + pb::CodedOutputStream.ComputeInt64Size(ExpiresAtUnixMs);
            }
            if (RecipientActorId.Length != 0) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(RecipientActorId);
            }
            if (ServerRevision != 0UL) {
                size += 1 + pb::CodedOutputStream.ComputeUInt64Size(ServerRevision);
            }
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(SecurityEvidenceEvent other) {
            // A null source does nothing rather than throwing.
            if (other == null) {
                return;
            }
            if (other.CorrelationId.Length != 0) {
                CorrelationId = other.CorrelationId;
            }
            if (other.Accepted != false) {
                Accepted = other.Accepted;
            }
            if (other.ReasonCode.Length != 0) {
                ReasonCode = other.ReasonCode;
            }
            if (other.evidence_ != null) {
                // The nested evidence is merged into the existing instance field by field, not
                // replaced. If this side has none, an empty instance is created first so there is
                // something to merge into.
                if (evidence_ == null) {
                    Evidence = new global::QuabeTra.ActorProtocol.V1.SecurityEvidence();
                }
                Evidence.MergeFrom(other.Evidence);
            }
            if (other.MatchId.Length != 0) {
                MatchId = other.MatchId;
            }
            if (other.ExpiresAtUnixMs != 0L) {
                ExpiresAtUnixMs = other.ExpiresAtUnixMs;
            }
            if (other.RecipientActorId.Length != 0) {
                RecipientActorId = other.RecipientActorId;
            }
            if (other.ServerRevision != 0UL) {
                ServerRevision = other.ServerRevision;
            }
            // Unknown fields from both sides are combined rather than replaced.
            _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
            // Reads from the stream through the buffer-based path, which ends up in
            // InternalMergeFrom below.
            input.ReadRawMessage(this);
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
            uint tag;
            // Reads tags until ReadTag returns 0 at the end of input. Fields already set are kept
            // unless the input carries them again, so parsing into a non-empty message merges.
            // When a scalar field appears twice, the later value wins.
            while ((tag = input.ReadTag()) != 0) {
                // The low three bits of a tag hold the wire type, and 4 means end-group. For
                // example, tag 12 is (1 << 3) | 4.
                if ((tag & 7) == 4) {
                    // Abort on any end group tag.
                    return;
                }
                switch (tag) {
                    default:
                        // Any tag not matched below is stored in _unknownFields so it survives a
                        // round trip. This includes a known field number with an unexpected wire
                        // type, such as tag 8 for field 1.
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10: {
                        CorrelationId = input.ReadString();
                        break;
                    }
                    case 16: {
                        Accepted = input.ReadBool();
                        break;
                    }
                    case 26: {
                        ReasonCode = input.ReadString();
                        break;
                    }
                    case 34: {
                        // When field 4 appears more than once, each occurrence merges into the
                        // same Evidence instance instead of replacing it.
                        if (evidence_ == null) {
                            Evidence = new global::QuabeTra.ActorProtocol.V1.SecurityEvidence();
                        }
                        input.ReadMessage(Evidence);
                        break;
                    }
                    case 42: {
                        MatchId = input.ReadString();
                        break;
                    }
                    case 48: {
                        ExpiresAtUnixMs = input.ReadInt64();
                        break;
                    }
                    case 58: {
                        RecipientActorId = input.ReadString();
                        break;
                    }
                    case 64: {
                        ServerRevision = input.ReadUInt64();
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Shared parser. Its factory supplies a fresh empty message for each parse, so parsed
        /// instances never share state.
        /// </summary>
        private static readonly pb::MessageParser<SecurityEvidenceEvent> _parser = new pb::MessageParser<SecurityEvidenceEvent>(() => new SecurityEvidenceEvent());
    }
    /// <summary>
    /// Four string fields, numbered 1 to 4, all length-delimited. Each defaults to the empty
    /// string, which means unset.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
    public sealed class RepairCoolingCommand : global::Google.Protobuf.IMessage<global::QuabeTra.ActorProtocol.V1.RepairCoolingCommand>, global::Google.Protobuf.IMessage, global::System.IEquatable<global::QuabeTra.ActorProtocol.V1.RepairCoolingCommand>, global::Google.Protobuf.IDeepCloneable<global::QuabeTra.ActorProtocol.V1.RepairCoolingCommand>, global::Google.Protobuf.IBufferMessage
    {
        /// <summary>
        /// Holds fields from parsing or merging that match no case below; it is null until one
        /// appears.
        /// </summary>
        private global::Google.Protobuf.UnknownFieldSet _unknownFields;
        /// <summary>
        /// These string fields use the tag (n &lt;&lt; 3) | 2, which gives 10, 18, 26 and 34 for
        /// fields 1 to 4.
        /// </summary>
        public const int IncidentIdFieldNumber = 1;
        public const int DiagnosticEvidenceIdFieldNumber = 2;
        public const int CorrelationIdFieldNumber = 3;
        public const int MatchIdFieldNumber = 4;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static global::Google.Protobuf.MessageParser<RepairCoolingCommand> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static global::Google.Protobuf.Reflection.MessageDescriptor Descriptor {
            // Index into the same shared descriptor, one past SecurityEvidenceEvent's. It must
            // stay in step with that descriptor's message order.
            get { return global::QuabeTra.ActorProtocol.V1.IncidentsReflection.Descriptor.MessageTypes[18]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        global::Google.Protobuf.Reflection.MessageDescriptor global::Google.Protobuf.IMessage.Descriptor {
            get { return Descriptor; }
        }
        /// <summary>
        /// Empty-string defaults keep every Length check below free of null.
        /// </summary>
        private string incidentId_ = "";
        private string diagnosticEvidenceId_ = "";
        private string correlationId_ = "";
        private string matchId_ = "";

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public RepairCoolingCommand() {
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public RepairCoolingCommand(RepairCoolingCommand other) : this() {
            incidentId_ = other.incidentId_;
            diagnosticEvidenceId_ = other.diagnosticEvidenceId_;
            correlationId_ = other.correlationId_;
            matchId_ = other.matchId_;
            _unknownFields = global::Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public RepairCoolingCommand Clone() {
            return new RepairCoolingCommand(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string IncidentId {
            get { return incidentId_; }
            set {
                // Null throws ArgumentNullException; assigning an empty string clears the field
                // instead.
                incidentId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string DiagnosticEvidenceId {
            get { return diagnosticEvidenceId_; }
            set {
                diagnosticEvidenceId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string CorrelationId {
            get { return correlationId_; }
            set {
                correlationId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string MatchId {
            get { return matchId_; }
            set {
                matchId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
            return Equals(other as RepairCoolingCommand);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(RepairCoolingCommand other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            // Compares every field ordinally, then the unknown fields; all must match for the
            // messages to be equal.
            if (IncidentId != other.IncidentId) return false;
            if (DiagnosticEvidenceId != other.DiagnosticEvidenceId) return false;
            if (CorrelationId != other.CorrelationId) return false;
            if (MatchId != other.MatchId) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            // Starts at 1 and XORs in only the non-empty fields, so equal messages give equal
            // hashes. Two fields holding the same string cancel each other out, because x ^ x is
            // 0.
            int hash = 1;
            if (IncidentId.Length != 0) hash ^= IncidentId.GetHashCode();
            if (DiagnosticEvidenceId.Length != 0) hash ^= DiagnosticEvidenceId.GetHashCode();
            if (CorrelationId.Length != 0) hash ^= CorrelationId.GetHashCode();
            if (MatchId.Length != 0) hash ^= MatchId.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() {
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
            output.WriteRawMessage(this);
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
            // Writes non-empty fields in field-number order. The tag 18 below is (2 << 3) | 2.
            if (IncidentId.Length != 0) {
                output.WriteRawTag(10);
                output.WriteString(IncidentId);
            }
            if (DiagnosticEvidenceId.Length != 0) {
                output.WriteRawTag(18);
                output.WriteString(DiagnosticEvidenceId);
            }
            if (CorrelationId.Length != 0) {
                output.WriteRawTag(26);
                output.WriteString(CorrelationId);
            }
            if (MatchId.Length != 0) {
                output.WriteRawTag(34);
                output.WriteString(MatchId);
            }
            if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
            // Each non-empty field adds one tag byte plus its length-prefixed UTF-8 size. For
            // example, IncidentId "a1" and MatchId "m", with no unknown fields, give (1+1+2) +
            // (1+1+1) = 7.
            int size = 0;
            if (IncidentId.Length != 0) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(IncidentId);
            }
            if (DiagnosticEvidenceId.Length != 0) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(DiagnosticEvidenceId);
            }
            if (CorrelationId.Length != 0) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(CorrelationId);
            }
            if (MatchId.Length != 0) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(MatchId);
            }
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(RepairCoolingCommand other) {
            if (other == null) {
                return;
            }
            if (other.IncidentId.Length != 0) {
                IncidentId = other.IncidentId;
            }
            if (other.DiagnosticEvidenceId.Length != 0) {
                DiagnosticEvidenceId = other.DiagnosticEvidenceId;
            }
            if (other.CorrelationId.Length != 0) {
                CorrelationId = other.CorrelationId;
            }
            if (other.MatchId.Length != 0) {
                MatchId = other.MatchId;
            }
            _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
            input.ReadRawMessage(this);
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
            uint tag;
            // Loops until ReadTag returns 0 at the end of input. A field that appears twice keeps
            // its last value.
            while ((tag = input.ReadTag()) != 0) {
                if ((tag & 7) == 4) {
                    // Abort on any end group tag.
                    return;
                }
                switch (tag) {
                    default:
                        // Unmatched tags are kept as unknown fields rather than read into a
                        // property. For example, field 1 sent as a varint, tag 8, does not reach
                        // IncidentId.
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10: {
                        IncidentId = input.ReadString();
                        break;
                    }
                    case 18: {
                        DiagnosticEvidenceId = input.ReadString();
                        break;
                    }
                    case 26: {
                        CorrelationId = input.ReadString();
                        break;
                    }
                    case 34: {
                        MatchId = input.ReadString();
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Each parse starts from a fresh empty instance made by this factory.
        /// </summary>
        private static readonly pb::MessageParser<RepairCoolingCommand> _parser = new pb::MessageParser<RepairCoolingCommand>(() => new RepairCoolingCommand());
    }
}
