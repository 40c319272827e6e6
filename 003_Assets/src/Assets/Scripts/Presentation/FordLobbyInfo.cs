/*
 * Serializable record holding a lobby's code, name, player count, capacity, and ready and started
 * flags.
 */
using System;

namespace Actor.Presentation
{
    /// <summary>Lobby listing record.</summary>
    [Serializable]
    public sealed class FordLobbyInfo
    {
        public string code, name;
        public int players, capacity;
        public bool ready, started;
    }
}
