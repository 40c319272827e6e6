/*
 * Defines a protocol-buffer command for sending text to a recipient actor, along with the
 * reflection class that describes this command and its sibling message types. A static reflection
 * class decodes an embedded descriptor once and binds it to the CLR types, and SendMessageCommand
 * reads its own descriptor from that list by position. SendMessageCommand holds eight proto3
 * fields, and each is written only when it differs from its default. CalculateSize and
 * InternalWriteTo walk the fields in the same order with the same skip rules, and
 * InternalMergeFrom reverses this by matching wire tags. Unrecognized fields are kept aside so
 * they survive parsing, cloning, merging and re-serialization.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Actor.Protocol.Standard.Communication.V1 {
  /// <summary>
  /// Holds the file-level descriptor shared by every message type in this namespace; message
  /// Descriptor properties index into it.
  /// </summary>
  public static class CommunicationReflection {
    /// <summary>
    /// Assigned only in the static constructor, which the runtime runs before the first access to
    /// Descriptor, so readers never see null.
    /// </summary>
    private static pbr::FileDescriptor descriptor;
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    static CommunicationReflection() {
      // The serialized file descriptor is embedded as base64 and decoded here once per process; it
      // must stay consistent with the type and property registrations below.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CjNhY3Rvci9zdGFuZGFyZC9jb21tdW5pY2F0aW9uL3YxL2NvbW11bmljYXRp",
            "b24ucHJvdG8SH2FjdG9yLnN0YW5kYXJkLmNvbW11bmljYXRpb24udjEisAEK",
            "ElNlbmRNZXNzYWdlQ29tbWFuZBIaChJyZWNpcGllbnRfYWN0b3JfaWQYASAB",
            "KAkSEgoKY2hhbm5lbF9pZBgCIAEoCRIMCgR0ZXh0GAMgASgJEhYKDmNvcnJl",
            "bGF0aW9uX2lkGAQgASgJEg8KB3Rhc2tfaWQYBSABKAkSEQoJc2Vuc2l0aXZl",
            "GAYgASgIEg4KBnR0bF9tcxgHIAEoDRIQCghtYXRjaF9pZBgIIAEoCSKcAgoU",
            "TWVzc2FnZVJlY2VpdmVkRXZlbnQSEgoKbWVzc2FnZV9pZBgBIAEoCRIXCg9z",
            "ZW5kZXJfYWN0b3JfaWQYAiABKAkSGgoScmVjaXBpZW50X2FjdG9yX2lkGAMg",
            "ASgJEhIKCmNoYW5uZWxfaWQYBCABKAkSDAoEdGV4dBgFIAEoCRIWCg5zZXJ2",
            "ZXJfdW5peF9tcxgGIAEoAxIWCg5jb3JyZWxhdGlvbl9pZBgHIAEoCRIPCgd0",
            "YXNrX2lkGAggASgJEhEKCXNlbnNpdGl2ZRgJIAEoCBIaChJleHBpcmVzX2F0",
            "X3VuaXhfbXMYCiABKAMSEAoIbWF0Y2hfaWQYCyABKAkSFwoPc2VydmVyX3Nl",
            "cXVlbmNlGAwgASgEIpYCChpNZXNzYWdlRGVsaXZlcnlSZXN1bHRFdmVudBIW",
            "Cg5jb3JyZWxhdGlvbl9pZBgBIAEoCRISCgptZXNzYWdlX2lkGAIgASgJEhoK",
            "EmFjY2VwdGVkX2J5X3NlcnZlchgDIAEoCBITCgtyZWFzb25fY29kZRgEIAEo",
            "CRJECgVzdGFnZRgFIAEoDjI1LmFjdG9yLnN0YW5kYXJkLmNvbW11bmljYXRp",
            "b24udjEuTWVzc2FnZURlbGl2ZXJ5U3RhZ2USFgoOc2VydmVyX3VuaXhfbXMY",
            "BiABKAMSGgoScmVjaXBpZW50X2FjdG9yX2lkGAcgASgJEg8KB3Rhc2tfaWQY",
            "CCABKAkSEAoIbWF0Y2hfaWQYCSABKAkiOwoRQ29tbXVuaWNhdGlvblBlZXIS",
            "EAoIYWN0b3JfaWQYASABKAkSFAoMZGlzcGxheV9uYW1lGAIgASgJIqcBCh1D",
            "b21tdW5pY2F0aW9uUGVlcnNPYnNlcnZhdGlvbhJBCgVwZWVycxgBIAMoCzIy",
            "LmFjdG9yLnN0YW5kYXJkLmNvbW11bmljYXRpb24udjEuQ29tbXVuaWNhdGlv",
            "blBlZXISEAoIbWF0Y2hfaWQYAiABKAkSFwoPc2VydmVyX3JldmlzaW9uGAMg",
            "ASgEEhgKEGFsbG93ZWRfY2hhbm5lbHMYBCADKAkquwEKFE1lc3NhZ2VEZWxp",
            "dmVyeVN0YWdlEiYKIk1FU1NBR0VfREVMSVZFUllfU1RBR0VfVU5TUEVDSUZJ",
            "RUQQABIjCh9NRVNTQUdFX0RFTElWRVJZX1NUQUdFX1JFSkVDVEVEEAESKgom",
            "TUVTU0FHRV9ERUxJVkVSWV9TVEFHRV9TRVJWRVJfQUNDRVBURUQQAhIqCiZN",
            "RVNTQUdFX0RFTElWRVJZX1NUQUdFX0NMSUVOVF9SRUNFSVZFRBADQiuqAihB",
            "Y3Rvci5Qcm90b2NvbC5TdGFuZGFyZC5Db21tdW5pY2F0aW9uLlYxYgZwcm90",
            "bzM="));
      // Builds the descriptor with no dependency files and registers one enum and five message
      // types; the order of the message entries fixes their MessageTypes indices, so reordering
      // them breaks every Descriptor lookup.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Actor.Protocol.Standard.Communication.V1.MessageDeliveryStage), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Actor.Protocol.Standard.Communication.V1.SendMessageCommand), global::Actor.Protocol.Standard.Communication.V1.SendMessageCommand.Parser, new[]{ "RecipientActorId", "ChannelId", "Text", "CorrelationId", "TaskId", "Sensitive", "TtlMs", "MatchId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Actor.Protocol.Standard.Communication.V1.MessageReceivedEvent), global::Actor.Protocol.Standard.Communication.V1.MessageReceivedEvent.Parser, new[]{ "MessageId", "SenderActorId", "RecipientActorId", "ChannelId", "Text", "ServerUnixMs", "CorrelationId", "TaskId", "Sensitive", "ExpiresAtUnixMs", "MatchId", "ServerSequence" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Actor.Protocol.Standard.Communication.V1.MessageDeliveryResultEvent), global::Actor.Protocol.Standard.Communication.V1.MessageDeliveryResultEvent.Parser, new[]{ "CorrelationId", "MessageId", "AcceptedByServer", "ReasonCode", "Stage", "ServerUnixMs", "RecipientActorId", "TaskId", "MatchId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Actor.Protocol.Standard.Communication.V1.CommunicationPeer), global::Actor.Protocol.Standard.Communication.V1.CommunicationPeer.Parser, new[]{ "ActorId", "DisplayName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Actor.Protocol.Standard.Communication.V1.CommunicationPeersObservation), global::Actor.Protocol.Standard.Communication.V1.CommunicationPeersObservation.Parser, new[]{ "Peers", "MatchId", "ServerRevision", "AllowedChannels" }, null, null, null, null)
          }));
    }
  }
}
namespace Actor.Protocol.Standard.Communication.V1 {
  #region Messages

  /// <summary>
  /// The debugger shows the JSON diagnostic form produced by ToString instead of the type name.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class SendMessageCommand : pb::IMessage<SendMessageCommand>
      , pb::IBufferMessage
  {
    /// <summary>
    /// The parser builds an empty instance from this factory and then fills it through MergeFrom,
    /// so parsing starts from all-default fields.
    /// </summary>
    private static readonly pb::MessageParser<SendMessageCommand> _parser = new pb::MessageParser<SendMessageCommand>(() => new SendMessageCommand());
    /// <summary>
    /// Stays null until a parse or merge meets a tag this type does not know; every use below
    /// checks for null first.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<SendMessageCommand> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 0 works only because SendMessageCommand is the first message type registered in
      // CommunicationReflection.
      get { return global::Actor.Protocol.Standard.Communication.V1.CommunicationReflection.Descriptor.MessageTypes[0]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SendMessageCommand() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SendMessageCommand(SendMessageCommand other) : this() {
      recipientActorId_ = other.recipientActorId_;
      channelId_ = other.channelId_;
      text_ = other.text_;
      correlationId_ = other.correlationId_;
      taskId_ = other.taskId_;
      sensitive_ = other.sensitive_;
      ttlMs_ = other.ttlMs_;
      matchId_ = other.matchId_;
      // The unknown-field set is cloned so that later merges into the copy leave the original
      // unchanged.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SendMessageCommand Clone() {
      return new SendMessageCommand(this);
    }

    /// <summary>Field number for the "recipient_actor_id" field.</summary>
    public const int RecipientActorIdFieldNumber = 1;
    /// <summary>
    /// Starts as an empty string, not null, so length checks elsewhere never need a null test.
    /// </summary>
    private string recipientActorId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string RecipientActorId {
      get { return recipientActorId_; }
      set {
        // Null is rejected with an exception, which keeps every string field non-null; use an
        // empty string to clear a field.
        recipientActorId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "channel_id" field.</summary>
    public const int ChannelIdFieldNumber = 2;
    private string channelId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ChannelId {
      get { return channelId_; }
      set {
        channelId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "text" field.</summary>
    public const int TextFieldNumber = 3;
    private string text_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Text {
      get { return text_; }
      set {
        text_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "correlation_id" field.</summary>
    public const int CorrelationIdFieldNumber = 4;
    private string correlationId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string CorrelationId {
      get { return correlationId_; }
      set {
        correlationId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "task_id" field.</summary>
    public const int TaskIdFieldNumber = 5;
    private string taskId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string TaskId {
      get { return taskId_; }
      set {
        taskId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "sensitive" field.</summary>
    public const int SensitiveFieldNumber = 6;
    /// <summary>
    /// Because false is the default, a false value is never written, so a receiver cannot tell an
    /// explicit false from an absent field.
    /// </summary>
    private bool sensitive_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Sensitive {
      get { return sensitive_; }
      set {
        sensitive_ = value;
      }
    }

    /// <summary>Field number for the "ttl_ms" field.</summary>
    public const int TtlMsFieldNumber = 7;
    /// <summary>
    /// A value of 0 is the default and is not sent, so 0 and a missing field look the same on the
    /// wire.
    /// </summary>
    private uint ttlMs_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint TtlMs {
      get { return ttlMs_; }
      set {
        ttlMs_ = value;
      }
    }

    /// <summary>Field number for the "match_id" field.</summary>
    public const int MatchIdFieldNumber = 8;
    private string matchId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string MatchId {
      get { return matchId_; }
      set {
        matchId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as SendMessageCommand);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(SendMessageCommand other) {
      // Checking for null first lets Equals(object) pass the result of an "as" cast straight
      // through, so a non-SendMessageCommand argument compares unequal.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Fields are compared by value in field-number order, and the first difference returns
      // false.
      if (RecipientActorId != other.RecipientActorId) return false;
      if (ChannelId != other.ChannelId) return false;
      if (Text != other.Text) return false;
      if (CorrelationId != other.CorrelationId) return false;
      if (TaskId != other.TaskId) return false;
      if (Sensitive != other.Sensitive) return false;
      if (TtlMs != other.TtlMs) return false;
      if (MatchId != other.MatchId) return false;
      // Unknown fields take part in equality, so two messages with identical known fields but
      // different unrecognized data are not equal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Only non-default fields are XORed into a seed of 1, so a fresh instance hashes to 1. This
      // agrees with Equals, since equal messages have the same non-default fields.
      int hash = 1;
      if (RecipientActorId.Length != 0) hash ^= RecipientActorId.GetHashCode();
      if (ChannelId.Length != 0) hash ^= ChannelId.GetHashCode();
      if (Text.Length != 0) hash ^= Text.GetHashCode();
      if (CorrelationId.Length != 0) hash ^= CorrelationId.GetHashCode();
      if (TaskId.Length != 0) hash ^= TaskId.GetHashCode();
      if (Sensitive != false) hash ^= Sensitive.GetHashCode();
      if (TtlMs != 0) hash ^= TtlMs.GetHashCode();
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
      // Delegates to the buffer-based path, which calls InternalWriteTo through IBufferMessage.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (RecipientActorId.Length != 0) {
        // Tag 10 is (1 << 3) | 2: field number 1 with the length-delimited wire type used for
        // strings.
        output.WriteRawTag(10);
        output.WriteString(RecipientActorId);
      }
      if (ChannelId.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(ChannelId);
      }
      if (Text.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(Text);
      }
      if (CorrelationId.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(CorrelationId);
      }
      if (TaskId.Length != 0) {
        output.WriteRawTag(42);
        output.WriteString(TaskId);
      }
      if (Sensitive != false) {
        // Tag 48 is (6 << 3) | 0: field number 6 with the varint wire type used for bools; the 56
        // below is field 7, also a varint.
        output.WriteRawTag(48);
        output.WriteBool(Sensitive);
      }
      if (TtlMs != 0) {
        output.WriteRawTag(56);
        output.WriteUInt32(TtlMs);
      }
      if (MatchId.Length != 0) {
        output.WriteRawTag(66);
        output.WriteString(MatchId);
      }
      // Unknown fields are written back after the known ones, so data from newer senders passes
      // through unchanged.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (RecipientActorId.Length != 0) {
        // Each tag costs one byte, because field numbers 1 to 15 combined with a wire type fit in
        // a single varint byte; ComputeStringSize adds the length prefix and the UTF-8 bytes.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(RecipientActorId);
      }
      if (ChannelId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ChannelId);
      }
      if (Text.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Text);
      }
      if (CorrelationId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(CorrelationId);
      }
      if (TaskId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(TaskId);
      }
      if (Sensitive != false) {
        // A true bool is encoded as a one-byte varint, plus its one-byte tag.
        size += 1 + 1;
      }
      if (TtlMs != 0) {
        // The varint length depends on the value, for example 100 takes 1 byte and 1000 takes 2,
        // giving totals of 2 and 3 bytes with the tag.
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(TtlMs);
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
    public void MergeFrom(SendMessageCommand other) {
      // Merging null is a no-op rather than an error.
      if (other == null) {
        return;
      }
      // Only non-default values overwrite, so a merge can set fields but never clear them: merging
      // a source with Text "" keeps the existing Text.
      if (other.RecipientActorId.Length != 0) {
        RecipientActorId = other.RecipientActorId;
      }
      if (other.ChannelId.Length != 0) {
        ChannelId = other.ChannelId;
      }
      if (other.Text.Length != 0) {
        Text = other.Text;
      }
      if (other.CorrelationId.Length != 0) {
        CorrelationId = other.CorrelationId;
      }
      if (other.TaskId.Length != 0) {
        TaskId = other.TaskId;
      }
      if (other.Sensitive != false) {
        Sensitive = other.Sensitive;
      }
      if (other.TtlMs != 0) {
        TtlMs = other.TtlMs;
      }
      if (other.MatchId.Length != 0) {
        MatchId = other.MatchId;
      }
      // Unknown fields from both sides are combined rather than replaced.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Reads through the buffer-based parser, which calls InternalMergeFrom; existing field
      // values are overwritten only by fields present in the input.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // A tag of 0 means the end of the input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 marks the end of a group; stopping here lets an enclosing group parser resume
      // at the right point.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Tags that match no known field, including known field numbers sent with an
            // unexpected wire type, are stored as unknown fields instead of being dropped.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If a field appears more than once in the input, the last occurrence wins, as in the
            // other scalar cases.
            RecipientActorId = input.ReadString();
            break;
          }
          case 18: {
            ChannelId = input.ReadString();
            break;
          }
          case 26: {
            Text = input.ReadString();
            break;
          }
          case 34: {
            CorrelationId = input.ReadString();
            break;
          }
          case 42: {
            TaskId = input.ReadString();
            break;
          }
          case 48: {
            Sensitive = input.ReadBool();
            break;
          }
          case 56: {
            // Reads a varint into the unsigned 32-bit field; this matches the ComputeUInt32Size
            // sizing used on the write side.
            TtlMs = input.ReadUInt32();
            break;
          }
          case 66: {
            MatchId = input.ReadString();
            break;
          }
        }
      }
    }

  }

  #endregion
}

#endregion Designer generated code
