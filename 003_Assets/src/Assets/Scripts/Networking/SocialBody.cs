/*
 * Carries a body's id, victim id, victim name and cosmetic index from a server-side state object
 * to every client. The server calls Configure before spawning, which stores the state;
 * OnNetworkSpawn then copies it into network variables that replicate to clients.
 */
using Actor.Networking;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Actor.Networking
{
    [RequireComponent(typeof(NetworkObject), typeof(SocialVisibilityMember))]
    public sealed class SocialBody : NetworkBehaviour
    {
        readonly NetworkVariable<FixedString64Bytes> bodyId = new();
        readonly NetworkVariable<FixedString64Bytes> victimId = new();
        readonly NetworkVariable<FixedString128Bytes> victimName = new();
        readonly NetworkVariable<byte> cosmeticIndex = new();
        QuabeTra.ActorProtocol.V1.SocialVisibleBody pending;
        byte pendingCosmeticIndex;

        /// <summary>
        /// While a pending state exists, its id is returned, so the id is readable before spawn;
        /// otherwise the replicated value is used.
        /// </summary>
        public string BodyId => pending?.BodyId ?? bodyId.Value.ToString();
        public string VictimId => victimId.Value.ToString();
        public string VictimName => victimName.Value.ToString();
        /// <summary>
        /// Clients always read the replicated byte.
        /// </summary>
        public int CosmeticIndex => IsServer && pending != null ? pendingCosmeticIndex : cosmeticIndex.Value;

        internal void Configure(
            QuabeTra.ActorProtocol.V1.SocialVisibleBody state,
            int approvedCosmeticIndex)
        {
            // Cloning keeps the stored state apart from later changes to the caller's object.
            pending = state.Clone();
            // Clamping before the byte cast keeps the index in 0–5: 9 becomes 5 and -2 becomes 0.
            pendingCosmeticIndex = (byte)Mathf.Clamp(approvedCosmeticIndex, 0, 5);
        }

        public override void OnNetworkSpawn()
        {
            // If Configure was not called before spawn, pending is null and every variable keeps
            // its default.
            if (IsServer && pending != null)
            {
                bodyId.Value = new FixedString64Bytes(pending.BodyId);
                victimId.Value = new FixedString64Bytes(pending.VictimActorId);
                victimName.Value = new FixedString128Bytes(pending.VictimDisplayName);
                cosmeticIndex.Value = pendingCosmeticIndex;
            }
        }
    }
}
