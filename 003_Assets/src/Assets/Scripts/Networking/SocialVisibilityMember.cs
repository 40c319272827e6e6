/*
 * Opts a networked object into per-client visibility when the match is social deduction. Before
 * spawn it disables default observers and installs a visibility check that defers to
 * SocialVisibilitySystem. On the server it registers with that system, whose refresh shows or
 * hides it per client.
 */
using Unity.Netcode;
using UnityEngine;

namespace Actor.Networking
{
    /// <summary>
    /// Declares a server-owned social actor or interactable. Private object numbers
    /// are never relayed to a peer that lacks a current observer capability.
    /// </summary>
    [RequireComponent(typeof(NetworkObject)), DisallowMultipleComponent]
    public sealed class SocialVisibilityMember : NetworkBehaviour
    {
        [SerializeField] private SocialVisibilityKind kind;
        private SocialVisibilitySystem visibility;

        public SocialVisibilityKind Kind => kind;

        public void Configure(SocialVisibilityKind value) { kind = value; }

        protected override void OnNetworkPreSpawn(ref NetworkManager networkManager)
        {
            // Outside social mode the object keeps Netcode's normal visibility.
            if (!SocialVisibilitySystem.IsSocial(networkManager)) return;
            var target = GetComponent<NetworkObject>();
            visibility = SocialVisibilitySystem.Ensure(networkManager);
            target.SpawnWithObservers = false;
            var session = networkManager.GetComponent<MatchSession>();
            // Clients the session marks as observers are always refused here. With no session, the
            // decision rests on CanObserve alone.
            target.CheckObjectVisibility = client =>
                session?.IsObserver(client) != true &&
                visibility != null && visibility.CanObserve(client, target);
        }

        public override void OnNetworkSpawn()
        {
            if (IsServer && SocialVisibilitySystem.IsSocial(NetworkManager))
            {
                // Reuses the system found in pre-spawn, or fetches it if that step left the field
                // empty.
                visibility ??= SocialVisibilitySystem.Ensure(NetworkManager);
                visibility.Register(this);
            }
        }

        public override void OnNetworkDespawn()
        {
            // Unity's bool check also skips a system that has been destroyed.
            if (visibility) visibility.Unregister(this);
        }
    }
}
