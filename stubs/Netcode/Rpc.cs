// Stand-in for Unity Netcode's RPC surface (RpcAttribute, SendTo, RpcDelivery, RpcInvokePermission, RpcParams) and NetworkDelivery
// (written from the scripts' calls and the package's public docs). stubs/NetcodeWeaver makes a call to an [Rpc] method go through
// NetworkBehaviour.__SendRpc, which runs the body on the target peers.
using System;

namespace Unity.Netcode
{
    public enum SendTo { Owner, Server, ClientsAndHost }
    public enum RpcDelivery { Reliable, Unreliable }
    public enum RpcInvokePermission { Everyone, Server, Owner }
    public enum NetworkDelivery { ReliableSequenced, ReliableFragmentedSequenced }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcDelivery Delivery = RpcDelivery.Reliable;
        public RpcInvokePermission InvokePermission = RpcInvokePermission.Everyone;
        public SendTo Target { get; }
        public RpcAttribute(SendTo target) => Target = target;
    }

    public struct RpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct RpcParams
    {
        public RpcReceiveParams Receive;
    }
}
