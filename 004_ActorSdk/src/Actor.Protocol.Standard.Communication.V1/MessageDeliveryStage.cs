/*
 * Enumerates message delivery stages, mapping each to its protobuf name via OriginalName.
 */
using Google.Protobuf.Reflection;

namespace Actor.Protocol.Standard.Communication.V1;

public enum MessageDeliveryStage
{
    /// <summary>
    /// Zero is the value an unset field reads as.
    /// </summary>
    [OriginalName("MESSAGE_DELIVERY_STAGE_UNSPECIFIED")]
    Unspecified = 0,

    [OriginalName("MESSAGE_DELIVERY_STAGE_REJECTED")]
    Rejected = 1,

    [OriginalName("MESSAGE_DELIVERY_STAGE_SERVER_ACCEPTED")]
    ServerAccepted = 2,

    [OriginalName("MESSAGE_DELIVERY_STAGE_CLIENT_RECEIVED")]
    ClientReceived = 3,
}
