/*
 * Holds one received-message event as a Protocol Buffers message with twelve scalar fields (eight
 * strings, two signed 64-bit integers, a boolean and an unsigned 64-bit counter) and converts it
 * to and from the protobuf wire format. Parsing enters through Parser or
 * MergeFrom(CodedInputStream), both of which reach InternalMergeFrom; writing goes from WriteTo
 * into InternalWriteTo, and CalculateSize predicts the byte count of that same output. A field
 * holding its default (empty string, zero or false) is not written, sized, hashed or merged, so a
 * default and an absent field look the same. Unrecognised tags are kept in _unknownFields and
 * written back out, so a parse-then-write round trip keeps them.
 */
using pb = global::Google.Protobuf;

namespace Actor.Protocol.Standard.Communication.V1 {
    [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class MessageReceivedEvent : pb::IMessage<MessageReceivedEvent>, pb::IBufferMessage {
        /// <summary>
        /// Each parse calls this factory for a fresh, empty instance and fills it through
        /// InternalMergeFrom.
        /// </summary>
        private static readonly pb::MessageParser<MessageReceivedEvent> _parser = new pb::MessageParser<MessageReceivedEvent>(() => new MessageReceivedEvent());
        /// <summary>
        /// Stays null until a parse or merge meets an unrecognised tag; every method that touches
        /// it checks for null first, so an instance that never saw one carries no extra set.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;
        /// <summary>
        /// A wire tag is the field number shifted left three bits, ORed with the wire type: field 1
        /// with length-delimited type 2 gives tag 10, the value tested in the parse switch.
        /// </summary>
        public const int MessageIdFieldNumber = 1;
        public const int SenderActorIdFieldNumber = 2;
        public const int RecipientActorIdFieldNumber = 3;
        public const int ChannelIdFieldNumber = 4;
        public const int TextFieldNumber = 5;
        public const int ServerUnixMsFieldNumber = 6;
        private long serverUnixMs_;
        public const int CorrelationIdFieldNumber = 7;
        public const int TaskIdFieldNumber = 8;
        public const int SensitiveFieldNumber = 9;
        private bool sensitive_;
        public const int ExpiresAtUnixMsFieldNumber = 10;
        private long expiresAtUnixMs_;
        public const int MatchIdFieldNumber = 11;
        public const int ServerSequenceFieldNumber = 12;
        private ulong serverSequence_;

        public static pb::MessageParser<MessageReceivedEvent> Parser => _parser;
        /// <summary>
        /// Index 1 picks the second message type in the schema's file descriptor, so it has to
        /// follow the order in which the messages are declared there.
        /// </summary>
        public static pb::Reflection.MessageDescriptor Descriptor => CommunicationReflection.Descriptor.MessageTypes[1];
        pb::Reflection.MessageDescriptor pb::IMessage.Descriptor => Descriptor;

        /// <summary>
        /// Strings start empty rather than null, and the setters refuse null, so the Length checks
        /// throughout never meet a null reference.
        /// </summary>
        private string messageId_ = "";
        private string senderActorId_ = "";
        private string recipientActorId_ = "";
        private string channelId_ = "";
        private string text_ = "";
        private string correlationId_ = "";
        private string taskId_ = "";
        private string matchId_ = "";

        public MessageReceivedEvent() {
        }

        /// <summary>
        /// Strings are immutable, so sharing references with the source is enough; the
        /// unknown-field set is cloned so a later merge into one instance does not show up in the
        /// other.
        /// </summary>
        public MessageReceivedEvent(MessageReceivedEvent other) : this() {
            messageId_ = other.messageId_;
            senderActorId_ = other.senderActorId_;
            recipientActorId_ = other.recipientActorId_;
            channelId_ = other.channelId_;
            text_ = other.text_;
            serverUnixMs_ = other.serverUnixMs_;
            correlationId_ = other.correlationId_;
            taskId_ = other.taskId_;
            sensitive_ = other.sensitive_;
            expiresAtUnixMs_ = other.expiresAtUnixMs_;
            matchId_ = other.matchId_;
            serverSequence_ = other.serverSequence_;
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        public MessageReceivedEvent Clone() {
            return new MessageReceivedEvent(this);
        }

        public string MessageId {
            get { return messageId_; }
            // A null value throws ArgumentNullException; the empty string is how a caller clears
            // this field, and it then drops out of the encoded output.
            set { messageId_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public string SenderActorId {
            get { return senderActorId_; }
            set { senderActorId_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public string RecipientActorId {
            get { return recipientActorId_; }
            set { recipientActorId_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public string ChannelId {
            get { return channelId_; }
            set { channelId_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public string Text {
            get { return text_; }
            set { text_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public long ServerUnixMs {
            get { return serverUnixMs_; }
            set { serverUnixMs_ = value; }
        }

        public string CorrelationId {
            get { return correlationId_; }
            set { correlationId_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public string TaskId {
            get { return taskId_; }
            set { taskId_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public bool Sensitive {
            get { return sensitive_; }
            set { sensitive_ = value; }
        }

        public long ExpiresAtUnixMs {
            get { return expiresAtUnixMs_; }
            set { expiresAtUnixMs_ = value; }
        }

        public string MatchId {
            get { return matchId_; }
            set { matchId_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public ulong ServerSequence {
            get { return serverSequence_; }
            set { serverSequence_ = value; }
        }

        public override bool Equals(object other) {
            return Equals(other as MessageReceivedEvent);
        }

        /// <summary>
        /// Compares every field, defaults included, then the unknown fields; two parses of the same
        /// bytes compare equal even if one has unknown tags only when both kept the same ones.
        /// </summary>
        public bool Equals(MessageReceivedEvent other) {
            if (other == null) return false;
            if (ReferenceEquals(other, this)) return true;
            if (MessageId != other.MessageId) return false;
            if (SenderActorId != other.SenderActorId) return false;
            if (RecipientActorId != other.RecipientActorId) return false;
            if (ChannelId != other.ChannelId) return false;
            if (Text != other.Text) return false;
            if (ServerUnixMs != other.ServerUnixMs) return false;
            if (CorrelationId != other.CorrelationId) return false;
            if (TaskId != other.TaskId) return false;
            if (Sensitive != other.Sensitive) return false;
            if (ExpiresAtUnixMs != other.ExpiresAtUnixMs) return false;
            if (MatchId != other.MatchId) return false;
            if (ServerSequence != other.ServerSequence) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        /// <summary>
        /// Starts at 1 and XORs in the hash of each non-default field; skipping defaults is
        /// consistent with Equals because equal instances hold the same defaults. XOR means two
        /// fields with the same string value cancel each other out of the hash.
        /// </summary>
        public override int GetHashCode() {
            int hash = 1;
            if (MessageId.Length != 0) hash ^= MessageId.GetHashCode();
            if (SenderActorId.Length != 0) hash ^= SenderActorId.GetHashCode();
            if (RecipientActorId.Length != 0) hash ^= RecipientActorId.GetHashCode();
            if (ChannelId.Length != 0) hash ^= ChannelId.GetHashCode();
            if (Text.Length != 0) hash ^= Text.GetHashCode();
            if (ServerUnixMs != 0L) hash ^= ServerUnixMs.GetHashCode();
            if (CorrelationId.Length != 0) hash ^= CorrelationId.GetHashCode();
            if (TaskId.Length != 0) hash ^= TaskId.GetHashCode();
            if (Sensitive != false) hash ^= Sensitive.GetHashCode();
            if (ExpiresAtUnixMs != 0L) hash ^= ExpiresAtUnixMs.GetHashCode();
            if (MatchId.Length != 0) hash ^= MatchId.GetHashCode();
            if (ServerSequence != 0UL) hash ^= ServerSequence.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        public override string ToString() {
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        public void WriteTo(pb::CodedOutputStream output) {
            output.WriteRawMessage(this);
        }

        /// <summary>
        /// Writes fields in ascending field-number order, each as its one-byte tag followed by the
        /// value; all tags stay below 128 (the largest is 12 shifted left three bits, 96), so none
        /// needs a second varint byte.
        /// </summary>
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
            if (MessageId.Length != 0) {
                output.WriteRawTag(10);
                output.WriteString(MessageId);
            }

            if (SenderActorId.Length != 0) {
                output.WriteRawTag(18);
                output.WriteString(SenderActorId);
            }

            if (RecipientActorId.Length != 0) {
                output.WriteRawTag(26);
                output.WriteString(RecipientActorId);
            }

            if (ChannelId.Length != 0) {
                output.WriteRawTag(34);
                output.WriteString(ChannelId);
            }

            if (Text.Length != 0) {
                output.WriteRawTag(42);
                output.WriteString(Text);
            }

            // A negative int64 is sign-extended to a ten-byte varint, so ServerUnixMs = -1 costs
            // eleven bytes with its tag, while a typical positive millisecond timestamp is far
            // shorter.
            if (ServerUnixMs != 0L) {
                output.WriteRawTag(48);
                output.WriteInt64(ServerUnixMs);
            }

            if (CorrelationId.Length != 0) {
                output.WriteRawTag(58);
                output.WriteString(CorrelationId);
            }

            if (TaskId.Length != 0) {
                output.WriteRawTag(66);
                output.WriteString(TaskId);
            }

            // Only true is written, as tag 72 (field 9, varint) and the single byte 1.
            if (Sensitive != false) {
                output.WriteRawTag(72);
                output.WriteBool(Sensitive);
            }

            if (ExpiresAtUnixMs != 0L) {
                output.WriteRawTag(80);
                output.WriteInt64(ExpiresAtUnixMs);
            }

            if (MatchId.Length != 0) {
                output.WriteRawTag(90);
                output.WriteString(MatchId);
            }

            if (ServerSequence != 0UL) {
                output.WriteRawTag(96);
                output.WriteUInt64(ServerSequence);
            }

            // Unknown fields go last, after every known field, so their original tags and values
            // are written back out unchanged.
            if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
            }
        }

        /// <summary>
        /// Has to add up exactly what InternalWriteTo emits; adding a field means changing write,
        /// size, merge, parse, Equals and GetHashCode together.
        /// </summary>
        public int CalculateSize() {
            int size = 0;
            if (MessageId.Length != 0) {
                // The 1 is the one-byte tag; ComputeStringSize adds the length prefix and the
                // UTF-8 bytes, so MessageId = "abc" costs 1 + 1 + 3 = 5 bytes.
                size += 1 + pb::CodedOutputStream.ComputeStringSize(MessageId);
            }

            if (SenderActorId.Length != 0) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(SenderActorId);
            }

            if (RecipientActorId.Length != 0) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(RecipientActorId);
            }

            if (ChannelId.Length != 0) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(ChannelId);
            }

            if (Text.Length != 0) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(Text);
            }

            if (ServerUnixMs != 0L) {
                size += 1 + pb::CodedOutputStream.ComputeInt64Size(ServerUnixMs);
            }

            if (CorrelationId.Length != 0) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(CorrelationId);
            }

            if (TaskId.Length != 0) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(TaskId);
            }

            if (Sensitive != false) {
                // One tag byte plus one byte for the varint 1; false never reaches here because it
                // is not written.
                size += 1 + 1;
            }

            if (ExpiresAtUnixMs != 0L) {
                size += 1 + pb::CodedOutputStream.ComputeInt64Size(ExpiresAtUnixMs);
            }

            if (MatchId.Length != 0) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(MatchId);
            }

            if (ServerSequence != 0UL) {
                // An unsigned value is a plain varint: ServerSequence = 300 takes two bytes,
                // giving 3 with its tag.
                size += 1 + pb::CodedOutputStream.ComputeUInt64Size(ServerSequence);
            }

            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }

            return size;
        }

        /// <summary>
        /// Copies only the fields that are non-default in other, so a default in other never clears
        /// a value here: merging Sensitive = false into an instance with true leaves it true. A
        /// null other changes nothing.
        /// </summary>
        public void MergeFrom(MessageReceivedEvent other) {
            if (other == null) {
                return;
            }

            if (other.MessageId.Length != 0) {
                MessageId = other.MessageId;
            }

            if (other.SenderActorId.Length != 0) {
                SenderActorId = other.SenderActorId;
            }

            if (other.RecipientActorId.Length != 0) {
                RecipientActorId = other.RecipientActorId;
            }

            if (other.ChannelId.Length != 0) {
                ChannelId = other.ChannelId;
            }

            if (other.Text.Length != 0) {
                Text = other.Text;
            }

            if (other.ServerUnixMs != 0L) {
                ServerUnixMs = other.ServerUnixMs;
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

            if (other.ExpiresAtUnixMs != 0L) {
                ExpiresAtUnixMs = other.ExpiresAtUnixMs;
            }

            if (other.MatchId.Length != 0) {
                MatchId = other.MatchId;
            }

            if (other.ServerSequence != 0UL) {
                ServerSequence = other.ServerSequence;
            }

            // Combines both unknown-field sets; the result stays null only if both sides were
            // null.
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        public void MergeFrom(pb::CodedInputStream input) {
            input.ReadRawMessage(this);
        }

        /// <summary>
        /// Reads tags until ReadTag returns 0 at the end of the input; for a field that appears
        /// more than once, the last value read replaces the earlier ones.
        /// </summary>
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
            uint tag;
            while ((tag = input.ReadTag()) != 0) {
                // Wire type 4 marks the end of a group, so parsing stops and hands control back to
                // the caller that opened that group.
                if ((tag & 7) == 4) {
                    return;
                }

                switch (tag) {
                    default:
                        // Any other tag, including a known field number sent with an unexpected
                        // wire type, is stored in _unknownFields instead of failing the parse.
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10: {
                        // Goes through the property setter; ReadString returns a string, not null,
                        // so the setter's null check does not trip here.
                        MessageId = input.ReadString();
                        break;
                    }

                    case 18: {
                        SenderActorId = input.ReadString();
                        break;
                    }

                    case 26: {
                        RecipientActorId = input.ReadString();
                        break;
                    }

                    case 34: {
                        ChannelId = input.ReadString();
                        break;
                    }

                    case 42: {
                        Text = input.ReadString();
                        break;
                    }

                    case 48: {
                        // Tag 48 is field 6 with wire type 0 (varint); a ten-byte varint is read
                        // back here as a negative value.
                        ServerUnixMs = input.ReadInt64();
                        break;
                    }

                    case 58: {
                        CorrelationId = input.ReadString();
                        break;
                    }

                    case 66: {
                        TaskId = input.ReadString();
                        break;
                    }

                    case 72: {
                        // Any nonzero varint reads as true, so a sender writing 2 still sets
                        // Sensitive.
                        Sensitive = input.ReadBool();
                        break;
                    }

                    case 80: {
                        ExpiresAtUnixMs = input.ReadInt64();
                        break;
                    }

                    case 90: {
                        MatchId = input.ReadString();
                        break;
                    }

                    case 96: {
                        // Tag 96 is field 12 with varint wire type; values above long.MaxValue are
                        // valid here because the field is unsigned.
                        ServerSequence = input.ReadUInt64();
                        break;
                    }
                }
            }
        }
    }
}
