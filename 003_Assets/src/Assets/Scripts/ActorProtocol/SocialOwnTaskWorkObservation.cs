using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using QuabeTra.ActorProtocol.V1;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using UnityEngine;

namespace QuabeTra.ActorProtocol.V1
{
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class SocialOwnTaskWorkObservation : IMessage<SocialOwnTaskWorkObservation>, IMessage, IEquatable<SocialOwnTaskWorkObservation>, IDeepCloneable<SocialOwnTaskWorkObservation>, IBufferMessage
    {
        private static readonly MessageParser<SocialOwnTaskWorkObservation> _parser = new MessageParser<SocialOwnTaskWorkObservation>(() => new SocialOwnTaskWorkObservation());

        private UnknownFieldSet _unknownFields;

        public const int MatchIdFieldNumber = 1;
        public const int RecipientActorIdFieldNumber = 2;
        public const int ServerRevisionFieldNumber = 3;
        public const int WorkIdFieldNumber = 4;
        public const int TaskIdFieldNumber = 5;
        public const int MechanicFieldNumber = 6;
        public const int StepRevisionFieldNumber = 7;
        public const int StepIndexFieldNumber = 8;
        public const int StepCountFieldNumber = 9;
        public const int NotBeforeUnixMsFieldNumber = 10;
        public const int DeadlineUnixMsFieldNumber = 11;
        public const int RequiredChoiceFieldNumber = 12;
        public const int SampleAFieldNumber = 13;
        public const int SampleBFieldNumber = 14;
        public const int SampleBReadyFieldNumber = 15;

        private string matchId_ = "";
        private string recipientActorId_ = "";
        private ulong serverRevision_;
        private string workId_ = "";
        private string taskId_ = "";
        private SocialTaskMechanic mechanic_;
        private ulong stepRevision_;
        private uint stepIndex_;
        private uint stepCount_;
        private long notBeforeUnixMs_;
        private long deadlineUnixMs_;
        private SocialTaskChoice requiredChoice_;
        private int sampleA_;
        private int sampleB_;
        private bool sampleBReady_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<SocialOwnTaskWorkObservation> Parser
        {
            get { return _parser; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor
        {
            get { return SocialReflection.Descriptor.MessageTypes[13]; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public SocialOwnTaskWorkObservation()
        {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public SocialOwnTaskWorkObservation(SocialOwnTaskWorkObservation other) : this()
        {
            matchId_ = other.matchId_;
            recipientActorId_ = other.recipientActorId_;
            serverRevision_ = other.serverRevision_;
            workId_ = other.workId_;
            taskId_ = other.taskId_;
            mechanic_ = other.mechanic_;
            stepRevision_ = other.stepRevision_;
            stepIndex_ = other.stepIndex_;
            stepCount_ = other.stepCount_;
            notBeforeUnixMs_ = other.notBeforeUnixMs_;
            deadlineUnixMs_ = other.deadlineUnixMs_;
            requiredChoice_ = other.requiredChoice_;
            sampleA_ = other.sampleA_;
            sampleB_ = other.sampleB_;
            sampleBReady_ = other.sampleBReady_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public SocialOwnTaskWorkObservation Clone()
        {
            return new SocialOwnTaskWorkObservation(this);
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
        public ulong ServerRevision
        {
            get { return serverRevision_; }
            set { serverRevision_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string WorkId
        {
            get { return workId_; }
            set { workId_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string TaskId
        {
            get { return taskId_; }
            set { taskId_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public SocialTaskMechanic Mechanic
        {
            get { return mechanic_; }
            set { mechanic_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ulong StepRevision
        {
            get { return stepRevision_; }
            set { stepRevision_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public uint StepIndex
        {
            get { return stepIndex_; }
            set { stepIndex_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public uint StepCount
        {
            get { return stepCount_; }
            set { stepCount_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public long NotBeforeUnixMs
        {
            get { return notBeforeUnixMs_; }
            set { notBeforeUnixMs_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public long DeadlineUnixMs
        {
            get { return deadlineUnixMs_; }
            set { deadlineUnixMs_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public SocialTaskChoice RequiredChoice
        {
            get { return requiredChoice_; }
            set { requiredChoice_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int SampleA
        {
            get { return sampleA_; }
            set { sampleA_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int SampleB
        {
            get { return sampleB_; }
            set { sampleB_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool SampleBReady
        {
            get { return sampleBReady_; }
            set { sampleBReady_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as SocialOwnTaskWorkObservation);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(SocialOwnTaskWorkObservation other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (MatchId != other.MatchId) return false;
            if (RecipientActorId != other.RecipientActorId) return false;
            if (ServerRevision != other.ServerRevision) return false;
            if (WorkId != other.WorkId) return false;
            if (TaskId != other.TaskId) return false;
            if (Mechanic != other.Mechanic) return false;
            if (StepRevision != other.StepRevision) return false;
            if (StepIndex != other.StepIndex) return false;
            if (StepCount != other.StepCount) return false;
            if (NotBeforeUnixMs != other.NotBeforeUnixMs) return false;
            if (DeadlineUnixMs != other.DeadlineUnixMs) return false;
            if (RequiredChoice != other.RequiredChoice) return false;
            if (SampleA != other.SampleA) return false;
            if (SampleB != other.SampleB) return false;
            if (SampleBReady != other.SampleBReady) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (MatchId.Length != 0) hash ^= MatchId.GetHashCode();
            if (RecipientActorId.Length != 0) hash ^= RecipientActorId.GetHashCode();
            if (ServerRevision != 0UL) hash ^= ServerRevision.GetHashCode();
            if (WorkId.Length != 0) hash ^= WorkId.GetHashCode();
            if (TaskId.Length != 0) hash ^= TaskId.GetHashCode();
            if (Mechanic != default(SocialTaskMechanic)) hash ^= Mechanic.GetHashCode();
            if (StepRevision != 0UL) hash ^= StepRevision.GetHashCode();
            if (StepIndex != 0U) hash ^= StepIndex.GetHashCode();
            if (StepCount != 0U) hash ^= StepCount.GetHashCode();
            if (NotBeforeUnixMs != 0L) hash ^= NotBeforeUnixMs.GetHashCode();
            if (DeadlineUnixMs != 0L) hash ^= DeadlineUnixMs.GetHashCode();
            if (RequiredChoice != default(SocialTaskChoice)) hash ^= RequiredChoice.GetHashCode();
            if (SampleA != 0) hash ^= SampleA.GetHashCode();
            if (SampleB != 0) hash ^= SampleB.GetHashCode();
            if (SampleBReady) hash ^= SampleBReady.GetHashCode();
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
            if (ServerRevision != 0UL)
            {
                output.WriteRawTag(24);
                output.WriteUInt64(ServerRevision);
            }
            if (WorkId.Length != 0)
            {
                output.WriteRawTag(34);
                output.WriteString(WorkId);
            }
            if (TaskId.Length != 0)
            {
                output.WriteRawTag(42);
                output.WriteString(TaskId);
            }
            if (Mechanic != default(SocialTaskMechanic))
            {
                output.WriteRawTag(48);
                output.WriteEnum((int)Mechanic);
            }
            if (StepRevision != 0UL)
            {
                output.WriteRawTag(56);
                output.WriteUInt64(StepRevision);
            }
            if (StepIndex != 0U)
            {
                output.WriteRawTag(64);
                output.WriteUInt32(StepIndex);
            }
            if (StepCount != 0U)
            {
                output.WriteRawTag(72);
                output.WriteUInt32(StepCount);
            }
            if (NotBeforeUnixMs != 0L)
            {
                output.WriteRawTag(80);
                output.WriteInt64(NotBeforeUnixMs);
            }
            if (DeadlineUnixMs != 0L)
            {
                output.WriteRawTag(88);
                output.WriteInt64(DeadlineUnixMs);
            }
            if (RequiredChoice != default(SocialTaskChoice))
            {
                output.WriteRawTag(96);
                output.WriteEnum((int)RequiredChoice);
            }
            if (SampleA != 0)
            {
                output.WriteRawTag(104);
                output.WriteSInt32(SampleA);
            }
            if (SampleB != 0)
            {
                output.WriteRawTag(112);
                output.WriteSInt32(SampleB);
            }
            if (SampleBReady)
            {
                output.WriteRawTag(120);
                output.WriteBool(SampleBReady);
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
            if (ServerRevision != 0UL) size += 1 + CodedOutputStream.ComputeUInt64Size(ServerRevision);
            if (WorkId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(WorkId);
            if (TaskId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(TaskId);
            if (Mechanic != default(SocialTaskMechanic)) size += 1 + CodedOutputStream.ComputeEnumSize((int)Mechanic);
            if (StepRevision != 0UL) size += 1 + CodedOutputStream.ComputeUInt64Size(StepRevision);
            if (StepIndex != 0U) size += 1 + CodedOutputStream.ComputeUInt32Size(StepIndex);
            if (StepCount != 0U) size += 1 + CodedOutputStream.ComputeUInt32Size(StepCount);
            if (NotBeforeUnixMs != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(NotBeforeUnixMs);
            if (DeadlineUnixMs != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(DeadlineUnixMs);
            if (RequiredChoice != default(SocialTaskChoice)) size += 1 + CodedOutputStream.ComputeEnumSize((int)RequiredChoice);
            if (SampleA != 0) size += 1 + CodedOutputStream.ComputeSInt32Size(SampleA);
            if (SampleB != 0) size += 1 + CodedOutputStream.ComputeSInt32Size(SampleB);
            if (SampleBReady) size += 1 + 1;
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(SocialOwnTaskWorkObservation other)
        {
            if (other == null) return;
            if (other.MatchId.Length != 0) MatchId = other.MatchId;
            if (other.RecipientActorId.Length != 0) RecipientActorId = other.RecipientActorId;
            if (other.ServerRevision != 0UL) ServerRevision = other.ServerRevision;
            if (other.WorkId.Length != 0) WorkId = other.WorkId;
            if (other.TaskId.Length != 0) TaskId = other.TaskId;
            if (other.Mechanic != default(SocialTaskMechanic)) Mechanic = other.Mechanic;
            if (other.StepRevision != 0UL) StepRevision = other.StepRevision;
            if (other.StepIndex != 0U) StepIndex = other.StepIndex;
            if (other.StepCount != 0U) StepCount = other.StepCount;
            if (other.NotBeforeUnixMs != 0L) NotBeforeUnixMs = other.NotBeforeUnixMs;
            if (other.DeadlineUnixMs != 0L) DeadlineUnixMs = other.DeadlineUnixMs;
            if (other.RequiredChoice != default(SocialTaskChoice)) RequiredChoice = other.RequiredChoice;
            if (other.SampleA != 0) SampleA = other.SampleA;
            if (other.SampleB != 0) SampleB = other.SampleB;
            if (other.SampleBReady) SampleBReady = other.SampleBReady;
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
                    case 24:
                        ServerRevision = input.ReadUInt64();
                        break;
                    case 34:
                        WorkId = input.ReadString();
                        break;
                    case 42:
                        TaskId = input.ReadString();
                        break;
                    case 48:
                        Mechanic = (SocialTaskMechanic)input.ReadEnum();
                        break;
                    case 56:
                        StepRevision = input.ReadUInt64();
                        break;
                    case 64:
                        StepIndex = input.ReadUInt32();
                        break;
                    case 72:
                        StepCount = input.ReadUInt32();
                        break;
                    case 80:
                        NotBeforeUnixMs = input.ReadInt64();
                        break;
                    case 88:
                        DeadlineUnixMs = input.ReadInt64();
                        break;
                    case 96:
                        RequiredChoice = (SocialTaskChoice)input.ReadEnum();
                        break;
                    case 104:
                        SampleA = input.ReadSInt32();
                        break;
                    case 112:
                        SampleB = input.ReadSInt32();
                        break;
                    case 120:
                        SampleBReady = input.ReadBool();
                        break;
                }
            }
        }
    }
}
