/*
 * Defines three protobuf message classes for broadcast view selection. An observation pairs a
 * BroadcastView with a BroadcastPresentationAck. A select-view command carries a scope,
 * correlation, anchor, focus-actor ids and an expiry. A result event echoes scope and correlation
 * id with an accepted flag and a reason code. Each class serializes through Google.Protobuf's
 * buffer path: WriteTo and MergeFrom(CodedInputStream) hand control to the library, which calls
 * back into InternalWriteTo and InternalMergeFrom. CalculateSize must count exactly the bytes
 * InternalWriteTo emits. Default values (empty string, zero, false, null sub-message) are skipped
 * on write, and unrecognized fields are kept in _unknownFields and written back out.
 */
#pragma warning disable 0414, 0109, 1591
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace QuabeTra.ActorProtocol.V1 {

      /// <summary>
      /// Message holding two optional sub-messages, View as field 1 and Presentation as field 2;
      /// either may be null, and null means the field is absent on the wire.
      /// </summary>
      [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
      public sealed class BroadcastPresentedViewObservation : pb::IMessage<BroadcastPresentedViewObservation>
          , pb::IBufferMessage
      {
        /// <summary>
        /// One parser instance is shared by all callers; its factory supplies the empty message
        /// that parsing merges into.
        /// </summary>
        private static readonly pb::MessageParser<BroadcastPresentedViewObservation> _parser = new pb::MessageParser<BroadcastPresentedViewObservation>(() => new BroadcastPresentedViewObservation());
        /// <summary>
        /// Stays null until an unrecognized tag is read or merged in, which is why every use below
        /// checks it for null first.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public static pb::MessageParser<BroadcastPresentedViewObservation> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public static pbr::MessageDescriptor Descriptor {
          // Index 11 is zero-based, so this selects the twelfth entry in the message list of
          // BroadcastReflection.Descriptor.
          get { return global::QuabeTra.ActorProtocol.V1.BroadcastReflection.Descriptor.MessageTypes[11]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor {
          get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public BroadcastPresentedViewObservation() {
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public BroadcastPresentedViewObservation(BroadcastPresentedViewObservation other) : this() {
          // Sub-messages are deep-copied through Clone, so editing the copy's View or Presentation
          // later leaves this source object untouched.
          view_ = other.view_ != null ? other.view_.Clone() : null;
          presentation_ = other.presentation_ != null ? other.presentation_.Clone() : null;
          // Unknown fields are copied too, so a clone re-serializes the same unrecognized data as
          // its source.
          _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public BroadcastPresentedViewObservation Clone() {
          return new BroadcastPresentedViewObservation(this);
        }

        /// <summary>Field number for the "view" field.</summary>
        public const int ViewFieldNumber = 1;
        private global::QuabeTra.ActorProtocol.V1.BroadcastView view_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public global::QuabeTra.ActorProtocol.V1.BroadcastView View {
          get { return view_; }
          set {
            // Unlike the string properties on the other messages, this setter takes null, which
            // clears field 1 so it is omitted on write.
            view_ = value;
          }
        }

        /// <summary>Field number for the "presentation" field.</summary>
        public const int PresentationFieldNumber = 2;
        private global::QuabeTra.ActorProtocol.V1.BroadcastPresentationAck presentation_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public global::QuabeTra.ActorProtocol.V1.BroadcastPresentationAck Presentation {
          get { return presentation_; }
          set {
            presentation_ = value;
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override bool Equals(object other) {
          // The `as` cast yields null for any other type, and the typed overload returns false for
          // null.
          return Equals(other as BroadcastPresentedViewObservation);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public bool Equals(BroadcastPresentedViewObservation other) {
          if (ReferenceEquals(other, null)) {
            return false;
          }
          if (ReferenceEquals(other, this)) {
            return true;
          }
          // object.Equals treats two nulls as equal and otherwise defers to the sub-message's own
          // value equality, so this is a deep comparison.
          if (!object.Equals(View, other.View)) return false;
          if (!object.Equals(Presentation, other.Presentation)) return false;
          // Unknown fields take part in equality, so two messages that differ only in unrecognized
          // data compare unequal.
          return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override int GetHashCode() {
          // Starts from 1 and XORs in the hash of each present field only, so an empty message
          // hashes to 1, consistent with Equals treating absent fields alike.
          int hash = 1;
          if (view_ != null) hash ^= View.GetHashCode();
          if (presentation_ != null) hash ^= Presentation.GetHashCode();
          if (_unknownFields != null) {
            hash ^= _unknownFields.GetHashCode();
          }
          return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override string ToString() {
          // Renders the message as diagnostic JSON, which is also what the DebuggerDisplay
          // attribute shows.
          return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
          // The library drives the write and calls back into InternalWriteTo below.
          output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
          // Tag 10 is (field 1 << 3) | wire type 2, the length-delimited type used for
          // sub-messages; WriteMessage writes the length prefix and then the body.
          if (view_ != null) {
            output.WriteRawTag(10);
            output.WriteMessage(View);
          }
          if (presentation_ != null) {
            // Tag 18 is (field 2 << 3) | 2, again a length-delimited sub-message.
            output.WriteRawTag(18);
            output.WriteMessage(Presentation);
          }
          if (_unknownFields != null) {
            // Unrecognized fields are appended after the known ones, so data from a newer schema
            // survives a read–write round trip.
            _unknownFields.WriteTo(ref output);
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public int CalculateSize() {
          int size = 0;
          if (view_ != null) {
            // Each tag costs one byte because field numbers 1 to 15 with any wire type encode
            // below 128; ComputeMessageSize already includes the length prefix.
            size += 1 + pb::CodedOutputStream.ComputeMessageSize(View);
          }
          if (presentation_ != null) {
            size += 1 + pb::CodedOutputStream.ComputeMessageSize(Presentation);
          }
          if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
          }
          return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void MergeFrom(BroadcastPresentedViewObservation other) {
          // Merging from null leaves this message unchanged rather than throwing.
          if (other == null) {
            return;
          }
          // A present sub-message is merged field by field into the existing one, creating an
          // empty one first, so fields already set in this View survive unless the other View
          // overrides them.
          if (other.view_ != null) {
            if (view_ == null) {
              View = new global::QuabeTra.ActorProtocol.V1.BroadcastView();
            }
            View.MergeFrom(other.View);
          }
          if (other.presentation_ != null) {
            if (presentation_ == null) {
              Presentation = new global::QuabeTra.ActorProtocol.V1.BroadcastPresentationAck();
            }
            Presentation.MergeFrom(other.Presentation);
          }
          // Unknown fields from both sides are combined rather than replaced.
          _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
          // Parsing merges into the current state rather than clearing it, so reading into a
          // non-empty message combines old and new values.
          input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
          uint tag;
          // ReadTag returns 0 at the end of the input or of the current length limit, which ends
          // the loop.
          while ((tag = input.ReadTag()) != 0) {
          // Wire type 4 marks the end of a group; returning here hands control back to whatever
          // enclosing reader started the group.
          if ((tag & 7) == 4) {
            // Abort on any end group tag.
            return;
          }
          switch(tag) {
              default:
                // The switch matches full tags, not field numbers, so field 1 arriving with an
                // unexpected wire type (for example tag 8) also lands here and is kept as unknown.
                _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                break;
              case 10: {
                // A repeated occurrence of field 1 merges into the same View instead of replacing
                // it, following the protobuf rule for embedded messages.
                if (view_ == null) {
                  View = new global::QuabeTra.ActorProtocol.V1.BroadcastView();
                }
                input.ReadMessage(View);
                break;
              }
              case 18: {
                // Same merge-in-place rule for field 2: the ack is created once and later
                // occurrences are folded into it.
                if (presentation_ == null) {
                  Presentation = new global::QuabeTra.ActorProtocol.V1.BroadcastPresentationAck();
                }
                input.ReadMessage(Presentation);
                break;
              }
            }
          }
        }

      }

      /// <summary>
      /// Command message with one sub-message (Scope), three string fields and one int64 field; the
      /// strings are never null, and empty means absent.
      /// </summary>
      [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
      public sealed class BroadcastSelectViewCommand : pb::IMessage<BroadcastSelectViewCommand>
          , pb::IBufferMessage
      {
        /// <summary>
        /// Shared parser whose factory returns a fresh empty command for each parse.
        /// </summary>
        private static readonly pb::MessageParser<BroadcastSelectViewCommand> _parser = new pb::MessageParser<BroadcastSelectViewCommand>(() => new BroadcastSelectViewCommand());
        private pb::UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public static pb::MessageParser<BroadcastSelectViewCommand> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public static pbr::MessageDescriptor Descriptor {
          // Zero-based index 12 selects the thirteenth message in BroadcastReflection.Descriptor's
          // list.
          get { return global::QuabeTra.ActorProtocol.V1.BroadcastReflection.Descriptor.MessageTypes[12]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor {
          get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public BroadcastSelectViewCommand() {
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public BroadcastSelectViewCommand(BroadcastSelectViewCommand other) : this() {
          // Only Scope needs Clone; the strings are immutable and the long is a value, so plain
          // assignment already gives an independent copy.
          scope_ = other.scope_ != null ? other.scope_.Clone() : null;
          correlationId_ = other.correlationId_;
          anchorId_ = other.anchorId_;
          focusActorId_ = other.focusActorId_;
          expiresAtUnixMs_ = other.expiresAtUnixMs_;
          _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public BroadcastSelectViewCommand Clone() {
          return new BroadcastSelectViewCommand(this);
        }

        /// <summary>Field number for the "scope" field.</summary>
        public const int ScopeFieldNumber = 1;
        private global::QuabeTra.ActorProtocol.V1.BroadcastScope scope_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public global::QuabeTra.ActorProtocol.V1.BroadcastScope Scope {
          get { return scope_; }
          set {
            // Accepts null, which drops field 1 from the serialized form.
            scope_ = value;
          }
        }

        /// <summary>Field number for the "correlation_id" field.</summary>
        public const int CorrelationIdFieldNumber = 2;
        /// <summary>
        /// Starts as the empty string and the setter rejects null through CheckNotNull, so the
        /// Length checks below can never see null.
        /// </summary>
        private string correlationId_ = "";
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public string CorrelationId {
          get { return correlationId_; }
          set {
            correlationId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }

        /// <summary>Field number for the "anchor_id" field.</summary>
        public const int AnchorIdFieldNumber = 3;
        private string anchorId_ = "";
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public string AnchorId {
          get { return anchorId_; }
          set {
            anchorId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }

        /// <summary>Field number for the "focus_actor_id" field.</summary>
        public const int FocusActorIdFieldNumber = 4;
        private string focusActorId_ = "";
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public string FocusActorId {
          get { return focusActorId_; }
          set {
            focusActorId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }

        /// <summary>Field number for the "expires_at_unix_ms" field.</summary>
        public const int ExpiresAtUnixMsFieldNumber = 5;
        /// <summary>
        /// Zero is the default and is never written, so a value of 0 cannot be told apart from a
        /// missing field after a round trip.
        /// </summary>
        private long expiresAtUnixMs_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public long ExpiresAtUnixMs {
          get { return expiresAtUnixMs_; }
          set {
            expiresAtUnixMs_ = value;
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override bool Equals(object other) {
          // Any non-command object becomes null here and compares unequal.
          return Equals(other as BroadcastSelectViewCommand);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public bool Equals(BroadcastSelectViewCommand other) {
          if (ReferenceEquals(other, null)) {
            return false;
          }
          if (ReferenceEquals(other, this)) {
            return true;
          }
          // Scope is compared deeply; the strings below use ordinal value comparison through the
          // != operator.
          if (!object.Equals(Scope, other.Scope)) return false;
          if (CorrelationId != other.CorrelationId) return false;
          if (AnchorId != other.AnchorId) return false;
          if (FocusActorId != other.FocusActorId) return false;
          if (ExpiresAtUnixMs != other.ExpiresAtUnixMs) return false;
          // Unrecognized fields count toward equality as in the other messages.
          return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override int GetHashCode() {
          // Each field's hash is mixed in only when it differs from its default, matching the
          // write path's rule for which fields are present.
          int hash = 1;
          if (scope_ != null) hash ^= Scope.GetHashCode();
          if (CorrelationId.Length != 0) hash ^= CorrelationId.GetHashCode();
          if (AnchorId.Length != 0) hash ^= AnchorId.GetHashCode();
          if (FocusActorId.Length != 0) hash ^= FocusActorId.GetHashCode();
          if (ExpiresAtUnixMs != 0L) hash ^= ExpiresAtUnixMs.GetHashCode();
          if (_unknownFields != null) {
            hash ^= _unknownFields.GetHashCode();
          }
          return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override string ToString() {
          // Diagnostic JSON form, also used by the debugger display.
          return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
          // Delegates to the library, which calls back into InternalWriteTo.
          output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
          if (scope_ != null) {
            // Tag 10 = (1 << 3) | 2: Scope as a length-delimited sub-message.
            output.WriteRawTag(10);
            output.WriteMessage(Scope);
          }
          // Empty strings are skipped, so setting CorrelationId to "" removes it from the output.
          if (CorrelationId.Length != 0) {
            output.WriteRawTag(18);
            output.WriteString(CorrelationId);
          }
          if (AnchorId.Length != 0) {
            // Tag 26 = (3 << 3) | 2, a length-delimited string for AnchorId.
            output.WriteRawTag(26);
            output.WriteString(AnchorId);
          }
          if (FocusActorId.Length != 0) {
            // Tag 34 = (4 << 3) | 2 for FocusActorId.
            output.WriteRawTag(34);
            output.WriteString(FocusActorId);
          }
          if (ExpiresAtUnixMs != 0L) {
            // Tag 40 = (5 << 3) | 0, the varint wire type; WriteInt64 sign-extends, so any
            // negative expiry takes ten bytes.
            output.WriteRawTag(40);
            output.WriteInt64(ExpiresAtUnixMs);
          }
          if (_unknownFields != null) {
            // Unrecognized data is re-emitted after all known fields.
            _unknownFields.WriteTo(ref output);
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public int CalculateSize() {
          int size = 0;
          if (scope_ != null) {
            // One byte for the tag plus the sub-message's size with its length prefix.
            size += 1 + pb::CodedOutputStream.ComputeMessageSize(Scope);
          }
          if (CorrelationId.Length != 0) {
            // ComputeStringSize counts the UTF-8 byte length plus its varint length prefix; e.g.
            // "abc" gives 1 + 3 = 4, plus 1 for the tag makes 5.
            size += 1 + pb::CodedOutputStream.ComputeStringSize(CorrelationId);
          }
          if (AnchorId.Length != 0) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(AnchorId);
          }
          if (FocusActorId.Length != 0) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(FocusActorId);
          }
          if (ExpiresAtUnixMs != 0L) {
            // Varint size grows with magnitude: 1 → 1 byte, 300 → 2 bytes, and any negative value
            // → 10 bytes, plus one byte for the tag.
            size += 1 + pb::CodedOutputStream.ComputeInt64Size(ExpiresAtUnixMs);
          }
          if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
          }
          return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void MergeFrom(BroadcastSelectViewCommand other) {
          // A null source is ignored.
          if (other == null) {
            return;
          }
          // Scope merges deeply, creating an empty scope first when this command has none.
          if (other.scope_ != null) {
            if (scope_ == null) {
              Scope = new global::QuabeTra.ActorProtocol.V1.BroadcastScope();
            }
            Scope.MergeFrom(other.Scope);
          }
          // Only non-empty strings overwrite, so merging a source whose CorrelationId is "" keeps
          // this message's value; merging can set a string but not clear it.
          if (other.CorrelationId.Length != 0) {
            CorrelationId = other.CorrelationId;
          }
          if (other.AnchorId.Length != 0) {
            AnchorId = other.AnchorId;
          }
          if (other.FocusActorId.Length != 0) {
            FocusActorId = other.FocusActorId;
          }
          // A source expiry of 0 is treated as absent and leaves the current expiry in place; e.g.
          // merging 0 into 5000 keeps 5000.
          if (other.ExpiresAtUnixMs != 0L) {
            ExpiresAtUnixMs = other.ExpiresAtUnixMs;
          }
          // Unknown fields accumulate from both messages.
          _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
          // Reads from the stream and merges into current values rather than resetting them first.
          input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
          uint tag;
          // Loop ends when ReadTag returns 0 at end of input or of the enclosing length limit.
          while ((tag = input.ReadTag()) != 0) {
          // Wire type 4 is an end-group marker; stopping here returns control to the reader that
          // opened the group.
          if ((tag & 7) == 4) {
            // Abort on any end group tag.
            return;
          }
          switch(tag) {
              default:
                // Tags not listed below, including known field numbers with an unexpected wire
                // type, are preserved as unknown fields.
                _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                break;
              case 10: {
                // Repeated Scope entries in one input merge into a single Scope object.
                if (scope_ == null) {
                  Scope = new global::QuabeTra.ActorProtocol.V1.BroadcastScope();
                }
                input.ReadMessage(Scope);
                break;
              }
              case 18: {
                // For scalar and string fields the last occurrence wins; each read overwrites any
                // earlier value, including one set before parsing began.
                CorrelationId = input.ReadString();
                break;
              }
              case 26: {
                AnchorId = input.ReadString();
                break;
              }
              case 34: {
                FocusActorId = input.ReadString();
                break;
              }
              case 40: {
                // Read as a varint and reinterpreted as signed 64-bit, the inverse of WriteInt64
                // above.
                ExpiresAtUnixMs = input.ReadInt64();
                break;
              }
            }
          }
        }

      }

      /// <summary>Acknowledge a view selection command.</summary>
      [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
      public sealed class BroadcastViewSelectionResultEvent : pb::IMessage<BroadcastViewSelectionResultEvent>
          , pb::IBufferMessage
      {
        /// <summary>
        /// Result event message: Scope and CorrelationId are laid out like the command's fields 1
        /// and 2, followed by an Accepted bool (field 3) and a ReasonCode string (field 4).
        /// </summary>
        private static readonly pb::MessageParser<BroadcastViewSelectionResultEvent> _parser = new pb::MessageParser<BroadcastViewSelectionResultEvent>(() => new BroadcastViewSelectionResultEvent());
        private pb::UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public static pb::MessageParser<BroadcastViewSelectionResultEvent> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public static pbr::MessageDescriptor Descriptor {
          // Zero-based index 13, the fourteenth message in BroadcastReflection.Descriptor's list.
          get { return global::QuabeTra.ActorProtocol.V1.BroadcastReflection.Descriptor.MessageTypes[13]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor {
          get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public BroadcastViewSelectionResultEvent() {
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public BroadcastViewSelectionResultEvent(BroadcastViewSelectionResultEvent other) : this() {
          // Scope is deep-cloned; the string and bool fields are copied by assignment, which is
          // enough since they are immutable or value types.
          scope_ = other.scope_ != null ? other.scope_.Clone() : null;
          correlationId_ = other.correlationId_;
          accepted_ = other.accepted_;
          reasonCode_ = other.reasonCode_;
          _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public BroadcastViewSelectionResultEvent Clone() {
          return new BroadcastViewSelectionResultEvent(this);
        }

        /// <summary>Field number for the "scope" field.</summary>
        public const int ScopeFieldNumber = 1;
        private global::QuabeTra.ActorProtocol.V1.BroadcastScope scope_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public global::QuabeTra.ActorProtocol.V1.BroadcastScope Scope {
          get { return scope_; }
          set {
            // Setting null removes field 1 from the serialized form.
            scope_ = value;
          }
        }

        /// <summary>Field number for the "correlation_id" field.</summary>
        public const int CorrelationIdFieldNumber = 2;
        private string correlationId_ = "";
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public string CorrelationId {
          get { return correlationId_; }
          set {
            // CheckNotNull throws on null, keeping the field non-null so Length checks stay valid.
            correlationId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }

        /// <summary>Field number for the "accepted" field.</summary>
        public const int AcceptedFieldNumber = 3;
        /// <summary>
        /// False is the default and is never written, so a false result and a message that omits
        /// the field parse identically.
        /// </summary>
        private bool accepted_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public bool Accepted {
          get { return accepted_; }
          set {
            accepted_ = value;
          }
        }

        /// <summary>Field number for the "reason_code" field.</summary>
        public const int ReasonCodeFieldNumber = 4;
        private string reasonCode_ = "";
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public string ReasonCode {
          get { return reasonCode_; }
          set {
            // Same non-null rule as CorrelationId; the empty string is the unset state.
            reasonCode_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override bool Equals(object other) {
          // Objects of other types become null and are reported unequal.
          return Equals(other as BroadcastViewSelectionResultEvent);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public bool Equals(BroadcastViewSelectionResultEvent other) {
          if (ReferenceEquals(other, null)) {
            return false;
          }
          if (ReferenceEquals(other, this)) {
            return true;
          }
          // Deep comparison of Scope, then value comparison of each scalar and string field in
          // field order.
          if (!object.Equals(Scope, other.Scope)) return false;
          if (CorrelationId != other.CorrelationId) return false;
          if (Accepted != other.Accepted) return false;
          if (ReasonCode != other.ReasonCode) return false;
          // Unrecognized data also has to match for equality.
          return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override int GetHashCode() {
          // XOR of the hashes of non-default fields, starting from 1; a fully default event with
          // no unknown fields hashes to 1.
          int hash = 1;
          if (scope_ != null) hash ^= Scope.GetHashCode();
          if (CorrelationId.Length != 0) hash ^= CorrelationId.GetHashCode();
          // Only true contributes, consistent with false being the unset default.
          if (Accepted != false) hash ^= Accepted.GetHashCode();
          if (ReasonCode.Length != 0) hash ^= ReasonCode.GetHashCode();
          if (_unknownFields != null) {
            hash ^= _unknownFields.GetHashCode();
          }
          return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override string ToString() {
          // Diagnostic JSON text, also shown by the debugger display.
          return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
          // The library takes over and calls InternalWriteTo.
          output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
          if (scope_ != null) {
            // Tag 10 = (1 << 3) | 2, Scope as a length-delimited sub-message.
            output.WriteRawTag(10);
            output.WriteMessage(Scope);
          }
          if (CorrelationId.Length != 0) {
            output.WriteRawTag(18);
            // Tag 18 = (2 << 3) | 2, CorrelationId written only when non-empty.
            output.WriteString(CorrelationId);
          }
          if (Accepted != false) {
            // Tag 24 = (3 << 3) | 0, the varint type; WriteBool emits a single byte, so only true
            // is ever sent.
            output.WriteRawTag(24);
            output.WriteBool(Accepted);
          }
          if (ReasonCode.Length != 0) {
            // Tag 34 = (4 << 3) | 2, ReasonCode written only when non-empty.
            output.WriteRawTag(34);
            output.WriteString(ReasonCode);
          }
          if (_unknownFields != null) {
            // Unrecognized fields follow the known ones.
            _unknownFields.WriteTo(ref output);
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public int CalculateSize() {
          int size = 0;
          if (scope_ != null) {
            // Tag byte plus the sub-message's length-prefixed size.
            size += 1 + pb::CodedOutputStream.ComputeMessageSize(Scope);
          }
          if (CorrelationId.Length != 0) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(CorrelationId);
          }
          if (Accepted != false) {
            // One byte for tag 24 and one byte for the encoded true value; this must stay in step
            // with the WriteBool branch in InternalWriteTo.
            size += 1 + 1;
          }
          if (ReasonCode.Length != 0) {
            // Tag byte plus length prefix plus UTF-8 bytes of ReasonCode.
            size += 1 + pb::CodedOutputStream.ComputeStringSize(ReasonCode);
          }
          if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
          }
          return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void MergeFrom(BroadcastViewSelectionResultEvent other) {
          // A null source leaves this event unchanged.
          if (other == null) {
            return;
          }
          // Creates an empty Scope when needed, then merges the source's Scope into it field by
          // field.
          if (other.scope_ != null) {
            if (scope_ == null) {
              Scope = new global::QuabeTra.ActorProtocol.V1.BroadcastScope();
            }
            Scope.MergeFrom(other.Scope);
          }
          if (other.CorrelationId.Length != 0) {
            CorrelationId = other.CorrelationId;
          }
          // Merging can turn Accepted from false to true but never back: a source with Accepted
          // false is skipped, so merging a rejection into an accepted event leaves it accepted.
          if (other.Accepted != false) {
            Accepted = other.Accepted;
          }
          // A non-empty ReasonCode overwrites; an empty one leaves the current reason in place.
          if (other.ReasonCode.Length != 0) {
            ReasonCode = other.ReasonCode;
          }
          // Unknown fields from both events are combined.
          _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
          // Parses the stream into this instance, merging with whatever it already holds.
          input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
          uint tag;
          // ReadTag yields 0 at the end of input or of the current length limit.
          while ((tag = input.ReadTag()) != 0) {
          // An end-group wire type stops this message's parsing and returns control to the outer
          // reader.
          if ((tag & 7) == 4) {
            // Abort on any end group tag.
            return;
          }
          switch(tag) {
              default:
                // Any unlisted tag is kept, so fields from a newer schema survive a round trip.
                _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                break;
              case 10: {
                // Repeated Scope fields merge into one object instead of replacing it.
                if (scope_ == null) {
                  Scope = new global::QuabeTra.ActorProtocol.V1.BroadcastScope();
                }
                input.ReadMessage(Scope);
                break;
              }
              case 18: {
                // The last CorrelationId read overwrites any earlier one.
                CorrelationId = input.ReadString();
                break;
              }
              case 24: {
                // Reads a varint and treats any non-zero value as true.
                Accepted = input.ReadBool();
                break;
              }
              case 34: {
                // Last ReasonCode read wins, as with the other strings.
                ReasonCode = input.ReadString();
                break;
              }
            }
          }
        }

      }

}

#endregion Designer generated code
