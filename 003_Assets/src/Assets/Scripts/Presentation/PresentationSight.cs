/*
 * Finds the point and radius the local view sees from. Broadcast observers take these from the
 * current BroadcastViewPresenter. Players take them from their own spawned body, and only when the
 * session is social. The epoch comes from the source: the presenter supplies it for observers, and
 * the body's network object id supplies it for players.
 */
using Actor.Networking;
using Actor.UI;
using Unity.Netcode;
using UnityEngine;

namespace Actor.Presentation
{
    internal static class PresentationSight
    {
        internal static bool Observer =>
            NetworkManager.Singleton?.GetComponent<MatchSession>()
                ?.IsBroadcastObserver == true;

        /// <summary>
        /// Outputs are zeroed first, so every false return on the player path leaves them at zero.
        /// </summary>
        internal static bool TryGet(out Vector2 eye, out float radius, out ulong epoch, bool strict = false)
        {
            eye = Vector2.zero;
            radius = 0f;
            epoch = 0;
            if (Observer)
                return BroadcastViewPresenter.Current != null &&
                    BroadcastViewPresenter.Current.Sight(out eye, out radius, out epoch);
            NetworkManager manager = NetworkManager.Singleton;
            NetworkObject body = manager != null && manager.IsConnectedClient
                ? manager.SpawnManager.GetLocalPlayerObject() : null;
            if (body == null || !SocialVisibilitySystem.IsSocial(manager)) return false;
            NetworkSocialMatch social = body.GetComponent<NetworkSocialMatch>();
            // In strict mode the body's social component must also have received its own state.
            if (strict && (social == null || !social.HasOwnState)) return false;
            NetworkCharacter network = body.GetComponent<NetworkCharacter>();
            CapsuleCollider2D capsule = body.GetComponent<CapsuleCollider2D>();
            if (network == null || capsule == null) return false;
            // The eye is the character's presentation position shifted by the capsule offset.
            eye = (Vector2)network.PresentationPosition + capsule.offset;
            // Falls back to 3.5 when there is no social component or its radius is not positive.
            radius = social != null && social.World.VisibilityRadius > 0f
                ? social.World.VisibilityRadius : 3.5f;
            // Adding 1 keeps a player's epoch apart from the 0 written on failure.
            epoch = body.NetworkObjectId + 1UL;
            return float.IsFinite(eye.x) && float.IsFinite(eye.y) &&
                float.IsFinite(radius) && radius > 0f;
        }
    }
}
