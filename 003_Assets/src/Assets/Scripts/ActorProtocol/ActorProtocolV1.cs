#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace QuabeTra.ActorProtocol.V1 {

  /// <summary>
  /// OriginalName keeps each proto name, which protobuf reflection uses when mapping values.
  /// Unspecified is 0, the value an unset field reads as.
  /// </summary>
  public enum AuditAction {
    [pbr::OriginalName("AUDIT_ACTION_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("AUDIT_ACTION_ACCESS")] Access = 1,
    [pbr::OriginalName("AUDIT_ACTION_INSPECT")] Inspect = 2,
    [pbr::OriginalName("AUDIT_ACTION_FLOW_ADJUSTMENT")] FlowAdjustment = 3,
    [pbr::OriginalName("AUDIT_ACTION_CONTROLLER_CHECK")] ControllerCheck = 4,
  }

  /// <summary>
  /// Separates machine observations from player-issued claims.
  /// </summary>
  public enum BroadcastFactKind {
    /// <summary>
    /// An unset field reads as Unspecified, which is neither an observation nor a claim.
    /// </summary>
    [pbr::OriginalName("BROADCAST_FACT_KIND_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("BROADCAST_FACT_KIND_OBSERVATION")] Observation = 1,
    [pbr::OriginalName("BROADCAST_FACT_KIND_PLAYER_CLAIM")] PlayerClaim = 2,
  }

  /// <summary>
  /// Member numbers are the wire values, so they must not change.
  /// </summary>
  public enum CalibrationAction {
    [pbr::OriginalName("CALIBRATION_ACTION_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("CALIBRATION_ACTION_START")] Start = 1,
    [pbr::OriginalName("CALIBRATION_ACTION_INSPECT_DIAGNOSTIC")] InspectDiagnostic = 2,
    [pbr::OriginalName("CALIBRATION_ACTION_SUBMIT")] Submit = 3,
    [pbr::OriginalName("CALIBRATION_ACTION_CANCEL")] Cancel = 4,
  }

  /// <summary>
  /// Roles follow the same convention, with Unspecified as zero.
  /// </summary>
  public enum CalibrationRole {
    [pbr::OriginalName("CALIBRATION_ROLE_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("CALIBRATION_ROLE_COORDINATOR")] Coordinator = 1,
    [pbr::OriginalName("CALIBRATION_ROLE_TECHNICIAN")] Technician = 2,
  }
}

#endregion
