/*
 * On the server, each LateUpdate resolves which room volume contains the centre of the foot
 * collider and writes the room name plus a revision into a networked variable. Every peer's
 * value-change handler then updates the actor's current room and raises RoomChanged for moves
 * between rooms. Spawn sets the first value and wires the handler.
 */
using System;
using Actor.Characters;
using Actor.World;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Actor.Networking
{
    // The authority's membership record. The host computes the foot-center room and
    // its monotonic revision; every observer applies the same immutable pair. Player
    // scripts never update this presentation projection by themselves.
    [RequireComponent(typeof(ActorCharacter), typeof(NetworkObject), typeof(CapsuleCollider2D))]
    [DefaultExecutionOrder(50)]
    public sealed class NetworkRoomMembership : NetworkBehaviour
    {
        public struct Membership : INetworkSerializable, IEquatable<Membership>
        {
            public FixedString64Bytes Room;
            public uint Revision;

            public Membership(string room, uint revision)
            {
                Room = new FixedString64Bytes(room);
                Revision = revision;
            }

            public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
            {
                serializer.SerializeValue(ref Room);
                serializer.SerializeValue(ref Revision);
            }

            public bool Equals(Membership other) => Room.Equals(other.Room) && Revision == other.Revision;
        }

        readonly NetworkVariable<Membership> membership = new();
        ActorCharacter actor;
        CapsuleCollider2D feet;
        bool initialized;

        public event Action<string, string, uint> RoomChanged;

        /// <summary>
        /// An empty room name falls back to "main-hall", for example before the server's first
        /// write reaches a client.
        /// </summary>
        public string CurrentRoomId => membership.Value.Room.Length > 0 ? membership.Value.Room.ToString() : "main-hall";
        public uint Revision => membership.Value.Revision;

        void Awake()
        {
            actor = GetComponent<ActorCharacter>();
            feet = GetComponent<CapsuleCollider2D>();
        }

        public override void OnNetworkSpawn()
        {
            // Cleared while spawning so the first value arriving during setup updates the actor
            // without raising RoomChanged.
            initialized = false;
            membership.OnValueChanged += OnMembershipChanged;
            if (IsServer)
            {
                var room = RoomVolume2D.TryResolve(feet.bounds.center, null, out var resolved) ? resolved : "main-hall";
                membership.Value = new Membership(room, 0);
            }

            actor.SetCurrentRoom(CurrentRoomId);
            initialized = true;
        }

        void LateUpdate()
        {
            if (!IsSpawned || !IsServer)
            {
                return;
            }

            var current = CurrentRoomId;
            // The current room is passed in to TryResolve, and nothing is written when no room
            // resolves or it is unchanged. So the revision rises only on a real move: revision 3
            // in room A becomes (B, 4) on entering B.
            if (!RoomVolume2D.TryResolve(feet.bounds.center, current, out var next) || next == current)
            {
                return;
            }

            membership.Value = new Membership(next, membership.Value.Revision + 1);
        }

        void OnMembershipChanged(Membership previous, Membership current)
        {
            actor.SetCurrentRoom(current.Room.ToString());
            // An empty previous room marks the first assignment rather than a move.
            if (initialized && previous.Room.Length > 0 && !previous.Room.Equals(current.Room))
            {
                RoomChanged?.Invoke(previous.Room.ToString(), current.Room.ToString(), current.Revision);
            }
        }

        public override void OnNetworkDespawn()
        {
            initialized = false;
            // Unsubscribing here keeps a later respawn from attaching the handler twice.
            membership.OnValueChanged -= OnMembershipChanged;
        }
    }
}
