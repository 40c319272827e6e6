/*
 * Adds a HUD control after scene load, unless a UI compatibility probe was requested, and keeps it
 * across scene changes. Each Update looks for the controller until one is found and builds the row
 * once the HUD layer exists. It shows the row only while a character is controlled and mirrors the
 * current mode and state text. The button opens a modal whose two choices call SetMode and close
 * it.
 */
using Actor.GameAdapter;
using UnityEngine;
using UnityEngine.UIElements;

namespace Actor.UI
{
    // The separate control affordance: Human and ACTOR Runtime are offered
    // as equal options.
    public sealed class ControlModeView : MonoBehaviour
    {
        private VisualElement root;
        private Button toggle;
        private Label status;
        private ActorControlController controller;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void StartView()
        {
            if (!Actor.World.UICompatibilityProbe.Requested)
                DontDestroyOnLoad(new GameObject("Control mode view").AddComponent<ControlModeView>());
        }

        private void Update()
        {
            // Searched again on every Update while still missing.
            if (controller == null)
                controller = FindAnyObjectByType<ActorControlController>();
            // Built once, as soon as the HUD layer exists, pinned 16 from the right and 66 from
            // the top.
            if (root == null && ArenaUI.HudLayer != null)
            {
                root = ArenaUI.Element("row", ArenaUI.HudLayer);
                root.style.position = UnityEngine.UIElements.Position.Absolute;
                root.style.right = 16; root.style.top = 66;
                toggle = ArenaUI.Button("", () =>
                {
                    if (controller == null) return;
                    var layer = ArenaUI.OpenModal("Choose local control");
                    // If OpenModal returns null, no choices are offered.
                    if (layer == null) return;
                    ArenaUI.Text(controller.DisplayDetail, "muted", layer);
                    ArenaUI.Text("Human uses this keyboard. ACTOR Runtime connects to your separately launched local agent.", "body", layer);
                    ArenaUI.Button("Human", () => { controller.SetMode(ActorControlMode.Human); ArenaUI.CloseModal(); }, "primary", layer);
                    ArenaUI.Button("ACTOR Runtime", () => { controller.SetMode(ActorControlMode.Runtime); ArenaUI.CloseModal(); }, "", layer);
                }, "quiet", root);
                status = ArenaUI.Text("", "muted", root);
            }
            if (root == null) return;
            // Hidden whenever there is no controller or no controlled character.
            ArenaUI.Show(root, controller != null && controller.HasControlledCharacter);
            if (controller == null) return;
            toggle.text = controller.Mode == ActorControlMode.Human ? "Human ▾" : "ACTOR Runtime ▾";
            status.text = controller.DisplayState;
        }

        /// <summary>
        /// The row lives in the shared HUD layer, so it is detached here.
        /// </summary>
        private void OnDestroy() => root?.RemoveFromHierarchy();
    }
}
