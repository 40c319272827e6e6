/*
 * Runs server-side per-client visibility for social matches, one component per NetworkManager,
 * with every enabled instance kept in a static set. A player-loop entry inserted ahead of
 * Netcode's NetworkPreUpdate subsystem calls RefreshNow on each instance every frame. RefreshNow
 * compares each spawned registered member with each connected non-server client and calls
 * NetworkShow or NetworkHide to match CanObserve. CanObserve layers fixed rules over the pluggable
 * ObserverPolicy. LineOfSight and SightEndpoint are static linecast helpers that stop only at
 * occluder colliders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Google.Protobuf;
using UnityEngine;
using UnityEngine.LowLevel;

namespace Actor.Networking
{
    [DisallowMultipleComponent, RequireComponent(typeof(Unity.Netcode.NetworkManager))]
    public sealed class SocialVisibilitySystem : MonoBehaviour
    {
        /// <summary>
        /// Compared with PlayerLoopSystem.type full names; '+' is the CLR separator for a nested
        /// type.
        /// </summary>
        private const string NgoPreUpdateType =
            "Unity.Netcode.NetworkUpdateLoop+NetworkPreUpdate";
        /// <summary>
        /// Serves only as the type tag of the inserted entry, which lets RemoveHook find it.
        /// </summary>
        private sealed class BeforeSocialNetworkTick { }
        private readonly HashSet<SocialVisibilityMember> members = new();
        /// <summary>
        /// These buffers are reused across refreshes. Iteration walks these copies instead of the
        /// live collections.
        /// </summary>
        private readonly List<SocialVisibilityMember> memberSnapshot = new();
        private readonly List<ulong> clientSnapshot = new();
        private Unity.Netcode.NetworkManager manager;
        private Func<ulong, Unity.Netcode.NetworkObject, bool> observerPolicy;
        private static readonly HashSet<SocialVisibilitySystem> systems = new();
        private static readonly List<SocialVisibilitySystem> systemSnapshot = new();
        /// <summary>
        /// One 128-entry hit buffer is shared by both linecast helpers; a completely full buffer is
        /// treated as blocked because later hits may be missing.
        /// </summary>
        private static readonly RaycastHit2D[] hits = new RaycastHit2D[128];
        /// <summary>
        /// Static, so a single flag covers every system in the process.
        /// </summary>
        private static bool hookInstalled;
        /// <summary>
        /// Stops a nested RefreshNow call from starting while a refresh is already running.
        /// </summary>
        private bool refreshing;
        /// <summary>
        /// Frame count of the last hook call for this system; -1 means the hook has not run for it
        /// yet.
        /// </summary>
        public int LastPreNetworkFrame { get; private set; } = -1;
        /// <summary>
        /// Decides pairs that the fixed rules in CanObserve leave open. Null means deny, and
        /// OnDisable clears it.
        /// </summary>
        public Func<ulong, Unity.Netcode.NetworkObject, bool> ObserverPolicy
        { get => observerPolicy; set => observerPolicy = value; }
        public static bool PreNetworkHookInstalled => hookInstalled;
        /// <summary>
        /// The grant, revocation and policy-exception counters only increase.
        /// </summary>
        public ulong ObserverGrants { get; private set; }
        public ulong ObserverRevocations { get; private set; }
        public ulong PolicyFailures { get; private set; }

        public static bool IsSocial(Unity.Netcode.NetworkManager networkManager)
        {
            // True only when the MatchSession's GameMode equals "SocialDeduction" exactly, with
            // case counted.
            return networkManager != null &&
                networkManager.GetComponent<MatchSession>() is var session &&
                session != null && session.GameMode == "SocialDeduction";
        }

        public static SocialVisibilitySystem Ensure(Unity.Netcode.NetworkManager networkManager)
        {
            // Unity's bool check makes a destroyed manager throw as well as null. Repeated calls
            // return the same component.
            if (!networkManager) throw new ArgumentNullException(nameof(networkManager));
            var existing = networkManager.GetComponent<SocialVisibilitySystem>();
            return existing != null ? existing :
                networkManager.gameObject.AddComponent<SocialVisibilitySystem>();
        }

        private void Awake()
        {
            manager = GetComponent<Unity.Netcode.NetworkManager>();
        }

        private void OnEnable()
        {
            if (!manager) manager = GetComponent<Unity.Netcode.NetworkManager>();
            systems.Add(this);
            // Each enable rebuilds the hook, first removing any existing entry, so the loop holds
            // at most one.
            InstallHook();
        }

        private void Update()
        {
            // Retries every frame while insertion has not succeeded, for example while no
            // NetworkPreUpdate entry exists yet.
            if (!hookInstalled) InstallHook();
        }

        private void OnDisable()
        {
            // With the policy cleared, CanObserve allows only the owner and the server. The final
            // refresh therefore hides every member from other clients before the system leaves the
            // set.
            observerPolicy = null;
            if (manager && manager.IsServer && manager.IsListening) RefreshNow();
            systems.Remove(this);
        }

        internal void Register(SocialVisibilityMember member) { members.Add(member); }
        internal void Unregister(SocialVisibilityMember member) { members.Remove(member); }

        public bool CanObserve(ulong viewerClientId, Unity.Netcode.NetworkObject target)
        {
            // Refusal of observers comes before the owner rule, so an owner the session marks as
            // observer is still refused.
            if (target == null || manager == null || target.NetworkManager != manager ||
                manager.GetComponent<MatchSession>() is var session &&
                (session?.IsObserver(viewerClientId) ?? false))
                return false;
            // The owner and the server see the object without consulting any policy.
            if (viewerClientId == target.OwnerClientId || viewerClientId == Unity.Netcode.NetworkManager.ServerClientId)
                return true;
            // Every other viewer needs a live, hooked, social, server-side system with a policy
            // set and a connected viewer. For example, with the policy null, client 7 is refused
            // any object it doesn't own.
            if (!isActiveAndEnabled || !hookInstalled || !IsSocial(manager) ||
                !manager.IsServer || observerPolicy == null ||
                !manager.ConnectedClients.ContainsKey(viewerClientId))
                return false;
            // An exception from the policy counts as a failure and hides the object instead of
            // propagating.
            try { return observerPolicy(viewerClientId, target); }
            catch (Exception) { PolicyFailures++; return false; }
        }

        public void RefreshNow()
        {
            // Returns immediately on re-entry or unless this is a listening server in social mode.
            if (refreshing || !manager || !manager.IsServer ||
                !manager.IsListening || !IsSocial(manager)) return;
            long start = Stopwatch.GetTimestamp();
            int visiblePairs = 0;
            refreshing = true;
            try
            {
                memberSnapshot.Clear();
                foreach (var member in members)
                    if (member && member.IsSpawned) memberSnapshot.Add(member);
                clientSnapshot.Clear();
                foreach (var client in manager.ConnectedClientsIds) clientSnapshot.Add(client);
                foreach (var member in memberSnapshot)
                {
                    var target = member.NetworkObject;
                    foreach (var client in clientSnapshot)
                    {
                        // The server is never shown or hidden.
                        if (client == Unity.Netcode.NetworkManager.ServerClientId) continue;
                        bool visible = target.IsNetworkVisibleTo(client);
                        bool allowed = CanObserve(client, target);
                        // Only changes are sent: a visible but disallowed pair is hidden, and a
                        // hidden but allowed pair is shown.
                        if (visible && !allowed)
                        {
                            target.NetworkHide(client);
                            ObserverRevocations++;
                        }
                        else if (!visible && allowed)
                        {
                            target.NetworkShow(client);
                            ObserverGrants++;
                        }
                        // Counts pairs visible after reconciliation; for example, 3 members all
                        // allowed to 2 clients give 6.
                        if (target.IsNetworkVisibleTo(client)) visiblePairs++;
                    }
                }
            }
            finally
            {
                // Metrics are recorded even if the loop throws, with the elapsed time converted
                // from Stopwatch ticks to milliseconds.
                refreshing = false;
                SocialMatchMetrics.RecordVisibility(
                    (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency,
                    visiblePairs);
            }
        }

        public static bool LineOfSight(Vector2 from, Vector2 to)
        {
            // Non-finite endpoints count as blocked.
            if (!float.IsFinite(from.x) || !float.IsFinite(from.y) ||
                !float.IsFinite(to.x) || !float.IsFinite(to.y))
                return false;
            // Trigger colliders are ignored, and solid colliders without an active occluder on
            // themselves or an ancestor don't block.
            var filter = new ContactFilter2D { useTriggers = false };
            int count = Physics2D.Linecast(from, to, filter, hits);
            if (count == hits.Length) return false;
            for (int i = 0; i < count; i++)
            {
                var collider = hits[i].collider;
                if (collider == null) continue;
                var occluder = collider.GetComponentInParent<SocialVisibilityOccluder>();
                if (occluder != null && occluder.isActiveAndEnabled) return false;
            }
            return true;
        }

        public static Vector2 SightEndpoint(Vector2 from, Vector2 to)
        {
            // Non-finite input or a full hit buffer returns the start point.
            if (!float.IsFinite(from.x) || !float.IsFinite(from.y) ||
                !float.IsFinite(to.x) || !float.IsFinite(to.y))
                return from;
            var filter = new ContactFilter2D { useTriggers = false };
            int count = Physics2D.Linecast(from, to, filter, hits);
            if (count == hits.Length) return from;
            // Starts at the full distance and shrinks to the nearest occluder hit.
            float length = Vector2.Distance(from, to);
            for (int i = 0; i < count; i++)
            {
                var collider = hits[i].collider;
                if (collider == null) continue;
                var occluder = collider.GetComponentInParent<SocialVisibilityOccluder>();
                if (occluder != null && occluder.isActiveAndEnabled)
                    length = Mathf.Min(length, hits[i].distance);
            }
            // Pulls the end back by 0.015 and never past the start, even when nothing was hit. For
            // example, from (0,0) to (10,0) with an occluder hit at distance 4 gives (3.985,0),
            // and with no occluder gives (9.985,0).
            return from + (to - from).normalized * Mathf.Max(0f, length - .015f);
        }

        private static void BeforeNetworkTick()
        {
            // Works from a copy of the set and skips destroyed instances.
            systemSnapshot.Clear();
            foreach (var system in systems)
                if (system) systemSnapshot.Add(system);
            foreach (var system in systemSnapshot)
            {
                system.LastPreNetworkFrame = Time.frameCount;
                system.RefreshNow();
            }
        }

        /// <summary>
        /// The loop is written back even when insertion fails, so a stale entry is still removed.
        /// </summary>
        public static bool InstallHook()
        {
            var root = PlayerLoop.GetCurrentPlayerLoop();
            RemoveHook(ref root);
            hookInstalled = InsertHook(ref root);
            PlayerLoop.SetPlayerLoop(root);
            return hookInstalled;
        }

        /// <summary>
        /// Searches depth-first and inserts at the first level holding the pre-update type. For
        /// example, [A, NetworkPreUpdate, B] becomes [A, marker, NetworkPreUpdate, B].
        /// </summary>
        private static bool InsertHook(ref PlayerLoopSystem parent)
        {
            var children = parent.subSystemList;
            if (children == null) return false;
            for (int i = 0; i < children.Length; i++)
            {
                if (children[i].type?.FullName == NgoPreUpdateType)
                {
                    var next = new PlayerLoopSystem[children.Length + 1];
                    Array.Copy(children, 0, next, 0, i);
                    next[i] = new PlayerLoopSystem
                    {
                        type = typeof(BeforeSocialNetworkTick),
                        updateDelegate = BeforeNetworkTick
                    };
                    Array.Copy(children, i, next, i + 1, children.Length - i);
                    parent.subSystemList = next;
                    return true;
                }
                var child = children[i];
                // PlayerLoopSystem is a struct, so the changed child must be copied back into the
                // array.
                if (InsertHook(ref child)) { children[i] = child; return true; }
            }
            return false;
        }

        /// <summary>
        /// Rebuilds every level and drops every marker entry at any depth.
        /// </summary>
        private static void RemoveHook(ref PlayerLoopSystem parent)
        {
            if (parent.subSystemList == null) return;
            var next = new List<PlayerLoopSystem>(parent.subSystemList.Length);
            foreach (var child in parent.subSystemList)
            {
                if (child.type == typeof(BeforeSocialNetworkTick)) continue;
                var rebuilt = child;
                RemoveHook(ref rebuilt);
                next.Add(rebuilt);
            }
            parent.subSystemList = next.ToArray();
        }

        /// <summary>
        /// Runs at subsystem registration, so each session starts with no systems, the hook flag
        /// cleared, and no marker left in the loop.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            systems.Clear();
            systemSnapshot.Clear();
            hookInstalled = false;
            var root = PlayerLoop.GetCurrentPlayerLoop();
            RemoveHook(ref root);
            PlayerLoop.SetPlayerLoop(root);
        }
    }

    public sealed class SocialVisibilityProbe : MonoBehaviour { }
}
