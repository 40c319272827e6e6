using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace QuabeTra.ActorProtocol.V1
{
    // Tells one recipient to present a kill at a map position.
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class SocialKillPresentationEvent : IMessage<SocialKillPresentationEvent>,
        IEquatable<SocialKillPresentationEvent>, IDeepCloneable<SocialKillPresentationEvent>, IBufferMessage
    {
        private static readonly MessageParser<SocialKillPresentationEvent> _parser =
            new MessageParser<SocialKillPresentationEvent>(() => new SocialKillPresentationEvent());

        private UnknownFieldSet _unknownFields;

        public const int MatchIdFieldNumber = 1;
        public const int RecipientActorIdFieldNumber = 2;
        public const int PresentationIdFieldNumber = 3;
        public const int BodyIdFieldNumber = 4;
        public const int VictimActorIdFieldNumber = 5;
        public const int AttackerActorIdFieldNumber = 6;
        public const int XFieldNumber = 7;
        public const int YFieldNumber = 8;
        public const int ServerUnixMsFieldNumber = 9;

        private string matchId_ = "";
        private string recipientActorId_ = "";
        private string presentationId_ = "";
        private string bodyId_ = "";
        private string victimActorId_ = "";
        private string attackerActorId_ = "";
        private float x_;
        private float y_;
        private long serverUnixMs_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<SocialKillPresentationEvent> Parser
        {
            get { return _parser; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor
        {
            get { return SocialReflection.Descriptor.MessageTypes[33]; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public SocialKillPresentationEvent()
        {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public SocialKillPresentationEvent(SocialKillPresentationEvent other) : this()
        {
            matchId_ = other.matchId_;
            recipientActorId_ = other.recipientActorId_;
            presentationId_ = other.presentationId_;
            bodyId_ = other.bodyId_;
            victimActorId_ = other.victimActorId_;
            attackerActorId_ = other.attackerActorId_;
            x_ = other.x_;
            y_ = other.y_;
            serverUnixMs_ = other.serverUnixMs_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public SocialKillPresentationEvent Clone()
        {
            return new SocialKillPresentationEvent(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string MatchId
        {
            get { return matchId_; }
            set { matchId_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string RecipientActorId
        {
            get { return recipientActorId_; }
            set { recipientActorId_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string PresentationId
        {
            get { return presentationId_; }
            set { presentationId_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string BodyId
        {
            get { return bodyId_; }
            set { bodyId_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string VictimActorId
        {
            get { return victimActorId_; }
            set { victimActorId_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string AttackerActorId
        {
            get { return attackerActorId_; }
            set { attackerActorId_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public float X
        {
            get { return x_; }
            set { x_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public float Y
        {
            get { return y_; }
            set { y_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public long ServerUnixMs
        {
            get { return serverUnixMs_; }
            set { serverUnixMs_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as SocialKillPresentationEvent);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(SocialKillPresentationEvent other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (MatchId != other.MatchId) return false;
            if (RecipientActorId != other.RecipientActorId) return false;
            if (PresentationId != other.PresentationId) return false;
            if (BodyId != other.BodyId) return false;
            if (VictimActorId != other.VictimActorId) return false;
            if (AttackerActorId != other.AttackerActorId) return false;
            if (!ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(X, other.X)) return false;
            if (!ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(Y, other.Y)) return false;
            if (ServerUnixMs != other.ServerUnixMs) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (MatchId.Length != 0) hash ^= MatchId.GetHashCode();
            if (RecipientActorId.Length != 0) hash ^= RecipientActorId.GetHashCode();
            if (PresentationId.Length != 0) hash ^= PresentationId.GetHashCode();
            if (BodyId.Length != 0) hash ^= BodyId.GetHashCode();
            if (VictimActorId.Length != 0) hash ^= VictimActorId.GetHashCode();
            if (AttackerActorId.Length != 0) hash ^= AttackerActorId.GetHashCode();
            if (X != 0F) hash ^= ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(X);
            if (Y != 0F) hash ^= ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(Y);
            if (ServerUnixMs != 0L) hash ^= ServerUnixMs.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (MatchId.Length != 0)
            {
                output.WriteRawTag(10);
                output.WriteString(MatchId);
            }
            if (RecipientActorId.Length != 0)
            {
                output.WriteRawTag(18);
                output.WriteString(RecipientActorId);
            }
            if (PresentationId.Length != 0)
            {
                output.WriteRawTag(26);
                output.WriteString(PresentationId);
            }
            if (BodyId.Length != 0)
            {
                output.WriteRawTag(34);
                output.WriteString(BodyId);
            }
            if (VictimActorId.Length != 0)
            {
                output.WriteRawTag(42);
                output.WriteString(VictimActorId);
            }
            if (AttackerActorId.Length != 0)
            {
                output.WriteRawTag(50);
                output.WriteString(AttackerActorId);
            }
            if (X != 0F)
            {
                output.WriteRawTag(61);
                output.WriteFloat(X);
            }
            if (Y != 0F)
            {
                output.WriteRawTag(69);
                output.WriteFloat(Y);
            }
            if (ServerUnixMs != 0L)
            {
                output.WriteRawTag(72);
                output.WriteInt64(ServerUnixMs);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (MatchId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(MatchId);
            if (RecipientActorId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(RecipientActorId);
            if (PresentationId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(PresentationId);
            if (BodyId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(BodyId);
            if (VictimActorId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(VictimActorId);
            if (AttackerActorId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(AttackerActorId);
            if (X != 0F) size += 1 + 4;
            if (Y != 0F) size += 1 + 4;
            if (ServerUnixMs != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(ServerUnixMs);
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(SocialKillPresentationEvent other)
        {
            if (other == null) return;
            if (other.MatchId.Length != 0) MatchId = other.MatchId;
            if (other.RecipientActorId.Length != 0) RecipientActorId = other.RecipientActorId;
            if (other.PresentationId.Length != 0) PresentationId = other.PresentationId;
            if (other.BodyId.Length != 0) BodyId = other.BodyId;
            if (other.VictimActorId.Length != 0) VictimActorId = other.VictimActorId;
            if (other.AttackerActorId.Length != 0) AttackerActorId = other.AttackerActorId;
            if (other.X != 0F) X = other.X;
            if (other.Y != 0F) Y = other.Y;
            if (other.ServerUnixMs != 0L) ServerUnixMs = other.ServerUnixMs;
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                if ((tag & 7) == 4)
                {
                    // End of an enclosing group.
                    return;
                }
                switch (tag)
                {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10:
                        MatchId = input.ReadString();
                        break;
                    case 18:
                        RecipientActorId = input.ReadString();
                        break;
                    case 26:
                        PresentationId = input.ReadString();
                        break;
                    case 34:
                        BodyId = input.ReadString();
                        break;
                    case 42:
                        VictimActorId = input.ReadString();
                        break;
                    case 50:
                        AttackerActorId = input.ReadString();
                        break;
                    case 61:
                        X = input.ReadFloat();
                        break;
                    case 69:
                        Y = input.ReadFloat();
                        break;
                    case 72:
                        ServerUnixMs = input.ReadInt64();
                        break;
                }
            }
        }
    }

    // End-of-match summary for one player.
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class SocialFinalPlayer : IMessage<SocialFinalPlayer>,
        IEquatable<SocialFinalPlayer>, IDeepCloneable<SocialFinalPlayer>, IBufferMessage
    {
        private static readonly MessageParser<SocialFinalPlayer> _parser =
            new MessageParser<SocialFinalPlayer>(() => new SocialFinalPlayer());

        private UnknownFieldSet _unknownFields;

        public const int ActorIdFieldNumber = 1;
        public const int DisplayNameFieldNumber = 2;
        public const int AlignmentFieldNumber = 3;
        public const int DutyFieldNumber = 4;
        public const int LifeFieldNumber = 5;
        public const int SurvivalMsFieldNumber = 6;
        public const int TeamWonFieldNumber = 7;
        public const int SurvivedFieldNumber = 8;

        private string actorId_ = "";
        private string displayName_ = "";
        private SocialAlignment alignment_;
        private CrewRole duty_;
        private SocialLife life_;
        private long survivalMs_;
        private bool teamWon_;
        private bool survived_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<SocialFinalPlayer> Parser
        {
            get { return _parser; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor
        {
            get { return SocialReflection.Descriptor.MessageTypes[34]; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public SocialFinalPlayer()
        {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public SocialFinalPlayer(SocialFinalPlayer other) : this()
        {
            actorId_ = other.actorId_;
            displayName_ = other.displayName_;
            alignment_ = other.alignment_;
            duty_ = other.duty_;
            life_ = other.life_;
            survivalMs_ = other.survivalMs_;
            teamWon_ = other.teamWon_;
            survived_ = other.survived_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public SocialFinalPlayer Clone()
        {
            return new SocialFinalPlayer(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string ActorId
        {
            get { return actorId_; }
            set { actorId_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string DisplayName
        {
            get { return displayName_; }
            set { displayName_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public SocialAlignment Alignment
        {
            get { return alignment_; }
            set { alignment_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public CrewRole Duty
        {
            get { return duty_; }
            set { duty_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public SocialLife Life
        {
            get { return life_; }
            set { life_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public long SurvivalMs
        {
            get { return survivalMs_; }
            set { survivalMs_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool TeamWon
        {
            get { return teamWon_; }
            set { teamWon_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Survived
        {
            get { return survived_; }
            set { survived_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as SocialFinalPlayer);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(SocialFinalPlayer other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (ActorId != other.ActorId) return false;
            if (DisplayName != other.DisplayName) return false;
            if (Alignment != other.Alignment) return false;
            if (Duty != other.Duty) return false;
            if (Life != other.Life) return false;
            if (SurvivalMs != other.SurvivalMs) return false;
            if (TeamWon != other.TeamWon) return false;
            if (Survived != other.Survived) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (ActorId.Length != 0) hash ^= ActorId.GetHashCode();
            if (DisplayName.Length != 0) hash ^= DisplayName.GetHashCode();
            if (Alignment != default(SocialAlignment)) hash ^= Alignment.GetHashCode();
            if (Duty != default(CrewRole)) hash ^= Duty.GetHashCode();
            if (Life != default(SocialLife)) hash ^= Life.GetHashCode();
            if (SurvivalMs != 0L) hash ^= SurvivalMs.GetHashCode();
            if (TeamWon) hash ^= TeamWon.GetHashCode();
            if (Survived) hash ^= Survived.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (ActorId.Length != 0)
            {
                output.WriteRawTag(10);
                output.WriteString(ActorId);
            }
            if (DisplayName.Length != 0)
            {
                output.WriteRawTag(18);
                output.WriteString(DisplayName);
            }
            if (Alignment != default(SocialAlignment))
            {
                output.WriteRawTag(24);
                output.WriteEnum((int) Alignment);
            }
            if (Duty != default(CrewRole))
            {
                output.WriteRawTag(32);
                output.WriteEnum((int) Duty);
            }
            if (Life != default(SocialLife))
            {
                output.WriteRawTag(40);
                output.WriteEnum((int) Life);
            }
            if (SurvivalMs != 0L)
            {
                output.WriteRawTag(48);
                output.WriteInt64(SurvivalMs);
            }
            if (TeamWon)
            {
                output.WriteRawTag(56);
                output.WriteBool(TeamWon);
            }
            if (Survived)
            {
                output.WriteRawTag(64);
                output.WriteBool(Survived);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (ActorId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(ActorId);
            if (DisplayName.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(DisplayName);
            if (Alignment != default(SocialAlignment)) size += 1 + CodedOutputStream.ComputeEnumSize((int) Alignment);
            if (Duty != default(CrewRole)) size += 1 + CodedOutputStream.ComputeEnumSize((int) Duty);
            if (Life != default(SocialLife)) size += 1 + CodedOutputStream.ComputeEnumSize((int) Life);
            if (SurvivalMs != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(SurvivalMs);
            if (TeamWon) size += 1 + 1;
            if (Survived) size += 1 + 1;
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(SocialFinalPlayer other)
        {
            if (other == null) return;
            if (other.ActorId.Length != 0) ActorId = other.ActorId;
            if (other.DisplayName.Length != 0) DisplayName = other.DisplayName;
            if (other.Alignment != default(SocialAlignment)) Alignment = other.Alignment;
            if (other.Duty != default(CrewRole)) Duty = other.Duty;
            if (other.Life != default(SocialLife)) Life = other.Life;
            if (other.SurvivalMs != 0L) SurvivalMs = other.SurvivalMs;
            if (other.TeamWon) TeamWon = other.TeamWon;
            if (other.Survived) Survived = other.Survived;
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                if ((tag & 7) == 4)
                {
                    // End of an enclosing group.
                    return;
                }
                switch (tag)
                {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10:
                        ActorId = input.ReadString();
                        break;
                    case 18:
                        DisplayName = input.ReadString();
                        break;
                    case 24:
                        Alignment = (SocialAlignment) input.ReadEnum();
                        break;
                    case 32:
                        Duty = (CrewRole) input.ReadEnum();
                        break;
                    case 40:
                        Life = (SocialLife) input.ReadEnum();
                        break;
                    case 48:
                        SurvivalMs = input.ReadInt64();
                        break;
                    case 56:
                        TeamWon = input.ReadBool();
                        break;
                    case 64:
                        Survived = input.ReadBool();
                        break;
                }
            }
        }
    }
}
