/*
 * Exposes a serialized entity and room id and the 2D position of a Unity object.
 */
using UnityEngine;

namespace Actor.World
{
    public sealed class WorldEntity : MonoBehaviour
    {
        [SerializeField] private string entityId;
        [SerializeField] private string roomId;

        public string EntityId => entityId;
        public string RoomId => roomId;
        public Vector2 Position => transform.position;
        /// <summary>
        /// A blank or whitespace id is replaced at Awake by a new 32-digit hex GUID.
        /// </summary>
        private void Awake() { if (string.IsNullOrWhiteSpace(entityId)) entityId = System.Guid.NewGuid().ToString("N"); }
    }
}
