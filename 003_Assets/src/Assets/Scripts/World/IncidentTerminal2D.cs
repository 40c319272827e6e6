using UnityEngine;

namespace Actor.World
{
    /// <summary>A terminal of the cooling incident: the cooling file (engineering) or the security records (main hall).</summary>
    public sealed class IncidentTerminal2D : MonoBehaviour
    {
        public enum TerminalKind { File, Security }
        [SerializeField] TerminalKind kind;
        public TerminalKind Kind => kind;
        /// <summary>
        /// The ids depend only on the kind, so two terminals of the same kind report the same
        /// entity and room.
        /// </summary>
        public string EntityId => kind == TerminalKind.File ? "engineering-cooling-01" : "main-hall-security-01";
        public string RoomId => kind == TerminalKind.File ? "engineering" : "main-hall";
        public string DisplayName => kind == TerminalKind.File ? "Cooling Control" : "Security Records";
        public Vector2 InteractionPoint => transform.position;
        /// <summary>
        /// IncidentClientUI closes the sheet beyond this radius; the Security terminal allows a
        /// slightly wider reach.
        /// </summary>
        public float Radius => kind == TerminalKind.File ? 1.25f : 1.6f;
        /// <summary>
        /// Sets the kind from code instead of the serialized field.
        /// </summary>
        public void Configure(TerminalKind value) => kind = value;
    }
}
