#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace QuabeTra.ActorProtocol.V1 {

  #region Enums
  /// <summary>
  /// Every enum here reserves 0 for Unspecified. In proto3, a field that was never set reads back
  /// as 0, so Unspecified here means "not given" rather than a real alignment.
  /// </summary>
  public enum SocialAlignment {
    /// <summary>
    /// When formatting JSON, Google.Protobuf writes the OriginalName string, so
    /// SOCIAL_ALIGNMENT_CREW appears on the wire text instead of "Crew". Renaming the C# member
    /// leaves that text unchanged; editing the attribute changes it.
    /// </summary>
    [pbr::OriginalName("SOCIAL_ALIGNMENT_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("SOCIAL_ALIGNMENT_CREW")] Crew = 1,
    [pbr::OriginalName("SOCIAL_ALIGNMENT_IMPOSTOR")] Impostor = 2,
  }

  /// <summary>
  /// Values 1 through 5 are distinct life states. A value received as an unknown number is kept as
  /// that integer cast to SocialLife, so a switch over these members needs a default branch.
  /// </summary>
  public enum SocialLife {
    [pbr::OriginalName("SOCIAL_LIFE_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("SOCIAL_LIFE_ALIVE")] Alive = 1,
    [pbr::OriginalName("SOCIAL_LIFE_DEAD")] Dead = 2,
    [pbr::OriginalName("SOCIAL_LIFE_EJECTED")] Ejected = 3,
    [pbr::OriginalName("SOCIAL_LIFE_DISCONNECTED")] Disconnected = 4,
    [pbr::OriginalName("SOCIAL_LIFE_SPECTATOR")] Spectator = 5,
  }

  /// <summary>
  /// Numbers run 1 to 7 in the declared order. Nothing in this enum enforces moving from one phase
  /// to the next.
  /// </summary>
  public enum SocialPhase {
    [pbr::OriginalName("SOCIAL_PHASE_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("SOCIAL_PHASE_WAITING_FOR_PLAYERS")] WaitingForPlayers = 1,
    [pbr::OriginalName("SOCIAL_PHASE_ROLE_ASSIGNMENT")] RoleAssignment = 2,
    [pbr::OriginalName("SOCIAL_PHASE_EXPLORATION")] Exploration = 3,
    [pbr::OriginalName("SOCIAL_PHASE_DISCUSSION")] Discussion = 4,
    [pbr::OriginalName("SOCIAL_PHASE_VOTING")] Voting = 5,
    [pbr::OriginalName("SOCIAL_PHASE_VOTE_RESOLUTION")] VoteResolution = 6,
    [pbr::OriginalName("SOCIAL_PHASE_GAME_OVER")] GameOver = 7,
  }

  /// <summary>
  /// The wire carries only the numbers. Changing an existing number, for example TaskStep = 10,
  /// breaks compatibility with peers built from the older mapping.
  /// </summary>
  public enum SocialAction {
    [pbr::OriginalName("SOCIAL_ACTION_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("SOCIAL_ACTION_READY")] Ready = 1,
    [pbr::OriginalName("SOCIAL_ACTION_KILL")] Kill = 2,
    [pbr::OriginalName("SOCIAL_ACTION_REPORT_BODY")] ReportBody = 3,
    [pbr::OriginalName("SOCIAL_ACTION_CALL_MEETING")] CallMeeting = 4,
    [pbr::OriginalName("SOCIAL_ACTION_CAST_VOTE")] CastVote = 5,
    [pbr::OriginalName("SOCIAL_ACTION_WORK_TASK")] WorkTask = 6,
    [pbr::OriginalName("SOCIAL_ACTION_SABOTAGE")] Sabotage = 7,
    [pbr::OriginalName("SOCIAL_ACTION_REPAIR_EMERGENCY")] RepairEmergency = 8,
    [pbr::OriginalName("SOCIAL_ACTION_CANCEL_WORK")] CancelWork = 9,
    [pbr::OriginalName("SOCIAL_ACTION_TASK_STEP")] TaskStep = 10,
  }

  /// <summary>
  /// These three mechanics, numbered 1 to 3, are the only task kinds defined beyond Unspecified.
  /// </summary>
  public enum SocialTaskMechanic {
    [pbr::OriginalName("SOCIAL_TASK_MECHANIC_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("SOCIAL_TASK_MECHANIC_MAINTENANCE_HOLD")] MaintenanceHold = 1,
    [pbr::OriginalName("SOCIAL_TASK_MECHANIC_CIRCUIT_CALIBRATION")] CircuitCalibration = 2,
    [pbr::OriginalName("SOCIAL_TASK_MECHANIC_SENSOR_OBSERVATION")] SensorObservation = 3,
  }

  /// <summary>
  /// Confirm, the Alpha/Beta/Gamma group and the Rising/Stable/Falling group share one number
  /// space, 1 to 7. This enum alone does not say which choices fit which mechanic.
  /// </summary>
  public enum SocialTaskChoice {
    [pbr::OriginalName("SOCIAL_TASK_CHOICE_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("SOCIAL_TASK_CHOICE_CONFIRM")] Confirm = 1,
    [pbr::OriginalName("SOCIAL_TASK_CHOICE_ALPHA")] Alpha = 2,
    [pbr::OriginalName("SOCIAL_TASK_CHOICE_BETA")] Beta = 3,
    [pbr::OriginalName("SOCIAL_TASK_CHOICE_GAMMA")] Gamma = 4,
    [pbr::OriginalName("SOCIAL_TASK_CHOICE_RISING")] Rising = 5,
    [pbr::OriginalName("SOCIAL_TASK_CHOICE_STABLE")] Stable = 6,
    [pbr::OriginalName("SOCIAL_TASK_CHOICE_FALLING")] Falling = 7,
  }

  /// <summary>
  /// Operational, Failure, Repairing and Restored are separate values. A receiver cannot tell a
  /// field left at 0 apart from an explicit Unspecified.
  /// </summary>
  public enum CoolingStatus {
    [pbr::OriginalName("COOLING_STATUS_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("COOLING_STATUS_OPERATIONAL")] Operational = 1,
    [pbr::OriginalName("COOLING_STATUS_FAILURE")] Failure = 2,
    [pbr::OriginalName("COOLING_STATUS_REPAIRING")] Repairing = 3,
    [pbr::OriginalName("COOLING_STATUS_RESTORED")] Restored = 4,
  }

  public enum CoolingSeverity {
    [pbr::OriginalName("COOLING_SEVERITY_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("COOLING_SEVERITY_NORMAL")] Normal = 1,
    [pbr::OriginalName("COOLING_SEVERITY_ELEVATED")] Elevated = 2,
  }

  /// <summary>
  /// None = 1 is an explicit "no incident" state, distinct from the default 0, Unspecified.
  /// </summary>
  public enum IncidentStatus {
    [pbr::OriginalName("INCIDENT_STATUS_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("INCIDENT_STATUS_NONE")] None = 1,
    [pbr::OriginalName("INCIDENT_STATUS_ACTIVE")] Active = 2,
    [pbr::OriginalName("INCIDENT_STATUS_RESOLVED")] Resolved = 3,
    [pbr::OriginalName("INCIDENT_STATUS_EXPIRED")] Expired = 4,
    [pbr::OriginalName("INCIDENT_STATUS_CANCELLED")] Cancelled = 5,
    [pbr::OriginalName("INCIDENT_STATUS_FAILED")] Failed = 6,
  }

  public enum IncidentAction {
    [pbr::OriginalName("INCIDENT_ACTION_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("INCIDENT_ACTION_MAINTENANCE_OVERRIDE")] MaintenanceOverride = 1,
    [pbr::OriginalName("INCIDENT_ACTION_CANCEL_REPAIR")] CancelRepair = 2,
    [pbr::OriginalName("INCIDENT_ACTION_CANCEL_INVESTIGATION")] CancelInvestigation = 3,
  }

  /// <summary>
  /// Unspecified = 0 means no role was set, while Crew = 1 is an explicitly assigned plain crew
  /// role.
  /// </summary>
  public enum CrewRole {
    [pbr::OriginalName("CREW_ROLE_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("CREW_ROLE_CREW")] Crew = 1,
    [pbr::OriginalName("CREW_ROLE_ENGINEER")] Engineer = 2,
    [pbr::OriginalName("CREW_ROLE_SHERIFF")] Sheriff = 3,
  }

  /// <summary>
  /// RolePrivate = 1 is the only defined visibility besides the zero default.
  /// </summary>
  public enum EvidenceVisibility {
    [pbr::OriginalName("EVIDENCE_VISIBILITY_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("EVIDENCE_VISIBILITY_ROLE_PRIVATE")] RolePrivate = 1,
  }

  public enum ProposedOrigin {
    [pbr::OriginalName("PROPOSED_ORIGIN_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("PROPOSED_ORIGIN_MECHANICAL_FAILURE")] MechanicalFailure = 1,
    [pbr::OriginalName("PROPOSED_ORIGIN_MANUAL_INTERFERENCE")] ManualInterference = 2,
    [pbr::OriginalName("PROPOSED_ORIGIN_INSUFFICIENT_EVIDENCE")] InsufficientEvidence = 3,
  }

  /// <summary>
  /// Status numbers run 1 to 7. Completed, Failed, Expired and Cancelled come after the two
  /// Awaiting states.
  /// </summary>
  public enum CalibrationStatus {
    [pbr::OriginalName("CALIBRATION_STATUS_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("CALIBRATION_STATUS_AVAILABLE")] Available = 1,
    [pbr::OriginalName("CALIBRATION_STATUS_AWAITING_DIAGNOSTIC")] AwaitingDiagnostic = 2,
    [pbr::OriginalName("CALIBRATION_STATUS_AWAITING_AUTHORIZATION")] AwaitingAuthorization = 3,
    [pbr::OriginalName("CALIBRATION_STATUS_COMPLETED")] Completed = 4,
    [pbr::OriginalName("CALIBRATION_STATUS_FAILED")] Failed = 5,
    [pbr::OriginalName("CALIBRATION_STATUS_EXPIRED")] Expired = 6,
    [pbr::OriginalName("CALIBRATION_STATUS_CANCELLED")] Cancelled = 7,
  }

  /// <summary>
  /// Unlike the other enums, the value names after Unspecified lack the type prefix.
  /// </summary>
  public enum StationSignalKind {
    [pbr::OriginalName("STATION_SIGNAL_KIND_UNSPECIFIED")] Unspecified = 0,
    /// <summary>
    /// In JSON this member appears as ROUTINE_NOTICE, not STATION_SIGNAL_KIND_ROUTINE_NOTICE,
    /// following the attribute string.
    /// </summary>
    [pbr::OriginalName("ROUTINE_NOTICE")] RoutineNotice = 1,
    [pbr::OriginalName("URGENT_RECALL")] UrgentRecall = 2,
  }

  /// <summary>
  /// StationWide = 1 is the only audience defined besides the zero default, and its OriginalName
  /// also lacks the type prefix.
  /// </summary>
  public enum StationSignalAudience {
    [pbr::OriginalName("STATION_SIGNAL_AUDIENCE_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("STATION_WIDE")] StationWide = 1,
  }

  #endregion

}

#endregion Designer generated code
