using Actor.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Actor.World
{
    /// <summary>The sheet of the incident terminal the player opened (the investigation itself runs through NetworkInvestigation).</summary>
    public sealed class IncidentClientUI : MonoBehaviour
    {
        VisualElement sheet;
        public void ShowTerminal(IncidentTerminal2D terminal)
        {
            CloseTerminal();
            sheet = ArenaUI.Panel(terminal.DisplayName, "action-sheet", ArenaUI.ScreenLayer);
            ArenaUI.Button("Close", CloseTerminal, "quiet", sheet);
        }
        public void CloseTerminal() { sheet?.RemoveFromHierarchy(); sheet = null; }
        void OnDisable() => CloseTerminal();
    }
}
