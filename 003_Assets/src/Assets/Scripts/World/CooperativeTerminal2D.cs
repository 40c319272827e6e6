/*
 * Places a cooperative terminal of one of two kinds in the world and keeps its name shown as a
 * world label while a local cooperative owner exists. Kind selects the interaction point, entity
 * id, radius and display name that CooperativeClientUI uses for proximity checks and rendering.
 */
using Actor.Networking;
using Actor.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Actor.World
{
    public sealed class CooperativeTerminal2D : MonoBehaviour
    {
        [SerializeField] CooperativeTerminalKind kind;
        Label label;
        public CooperativeTerminalKind Kind => kind;
        /// <summary>
        /// E.g. a diagnostic terminal at (2, 3) has its interaction point at (1.7, 2.75).
        /// </summary>
        public Vector2 InteractionPoint => (Vector2)transform.position + (kind == CooperativeTerminalKind.Diagnostic ? new Vector2(-0.3f, -0.25f) : new Vector2(-0.55f, -0.54f));
        public string EntityId => kind == CooperativeTerminalKind.Diagnostic ? "main-hall-diagnostic-01" : "engineering-calibration-01";
        public float Radius => kind == CooperativeTerminalKind.Diagnostic ? 1.6f : 1.25f;
        public string DisplayName => kind == CooperativeTerminalKind.Diagnostic ? "Diagnostic Terminal" : "Calibration Console";
        public void Configure(CooperativeTerminalKind value) => kind = value;
        /// <summary>
        /// The label is created once the world layer exists and repositioned every frame 0.55 units
        /// above the terminal.
        /// </summary>
        void LateUpdate()
        {
            if (NetworkCooperation.LocalOwner == null) { if (label != null) ArenaUI.Show(label, false); return; }
            if (label == null && ArenaUI.WorldLayer != null) label = ArenaUI.Text(DisplayName, "world-label", ArenaUI.WorldLayer);
            if (label != null) ArenaUI.WorldLabel(label, transform.position + Vector3.up * 0.55f, 200);
        }
        /// <summary>
        /// Dropping the label lets LateUpdate create a fresh one after re-enabling.
        /// </summary>
        void OnDisable() { label?.RemoveFromHierarchy(); label = null; }
    }
}
