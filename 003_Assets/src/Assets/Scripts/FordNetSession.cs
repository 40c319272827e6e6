using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Actor.Presentation
{
    /// <summary>
    /// The village's online session: the room list, a room joined by code, its peers, and the commands, state and movement
    /// sent between them. Until a room is joined there is no active session and the village runs alone.
    /// </summary>
    public sealed class FordNetSession : MonoBehaviour
    {
        /// <summary>The session of the room this player is in, or null.</summary>
        public static FordNetSession Active { get; private set; }

        public readonly List<FordLobbyInfo> Rooms = new();
        public string RoomCode { get; private set; } = "";
        public bool Busy { get; private set; }
        public string Status { get; private set; } = "";
        public int[] Peers { get; private set; } = Array.Empty<int>();
        public int LocalPeer { get; private set; }
        public int OwnerPeer { get; private set; }
        public bool IsAuthority { get; private set; }
        public bool IsClientReady { get; private set; }
        public bool RoundStarted { get; private set; }
        public int RttMs { get; private set; }

        public event Action<int, string> PeerJoined;
        public event Action<int> PeerLeft, PeerExpired;
        public event Action<int, byte[], int> Command, MoveInput;
        public event Action<byte[], int> State, MoveState;

        /// <summary>The scene's session, made when the scene has none.</summary>
        public static FordNetSession EnsureFor(Scene scene)
        {
            foreach (FordNetSession session in FindObjectsByType<FordNetSession>())
                if (session.gameObject.scene == scene) return session;
            var holder = new GameObject("Ford online session");
            return holder.AddComponent<FordNetSession>();
        }

        public string GetName(int peer) => "";
        public void SetRoundStarted(bool started) => RoundStarted = started;
        public void RefreshRooms() { }
        public void CreateRoom(string roomName, string playerName, int capacity) { }
        public void JoinRoom(string code, string playerName) { }
        public void LeaveRoom() { }
        public void SendCommand(byte[] data, bool reliable, int length) { }
        public void SendState(int peer, byte[] data, bool reliable, int length) { }
        public void SendMove(byte[] data, int length) { }
        public void SendMoveState(int peer, byte[] data, int length) { }
        public void DropProofConnection(int peer) { }
    }
}
