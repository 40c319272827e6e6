using System.Collections.Generic;
using UnityEngine;

namespace Actor.World
{
    /// <summary>A room's area in the station; a point belongs to the room whose area holds it (the current room first).</summary>
    public sealed class RoomVolume2D : MonoBehaviour
    {
        /// <summary>
        /// Shared by all volumes; only enabled volumes are listed.
        /// </summary>
        static readonly List<RoomVolume2D> volumes = new();
        [SerializeField] string roomId;
        [SerializeField] Rect area;
        public void Configure(string room, Rect value) { roomId = room; area = value; }
        void OnEnable() => volumes.Add(this);
        void OnDisable() => volumes.Remove(this);

        /// <summary>
        /// Rect.Contains uses x and y only. Among containing areas, one belonging to currentRoom
        /// wins. Otherwise the first in enable order wins. When no area holds the point, it returns
        /// false with room null.
        /// </summary>
        public static bool TryResolve(Vector3 point, string currentRoom, out string room)
        {
            room = null;
            foreach (var volume in volumes)
                if (volume.area.Contains(point) && (room == null || volume.roomId == currentRoom)) room = volume.roomId;
            return room != null;
        }
    }
}
