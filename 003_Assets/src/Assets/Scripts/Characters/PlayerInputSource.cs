/*
 * Reads movement from a cloned "Player/Move" action, so each instance enables and disposes its own
 * copy. It reports zero while the component is inactive, the application is unfocused, text entry
 * has focus or the UI captures input.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Actor.Characters
{
    public sealed class PlayerInputSource : MonoBehaviour, IMovementInputSource
    {
        [SerializeField] private InputActionAsset actions;
        private InputAction move;
        internal bool TextEntryFocused { get; set; }
        private static bool InterfaceCaptured => Actor.UI.ArenaUI.InputCaptured;

        private void Awake() => move = actions.FindAction("Player/Move", true).Clone();
        private void OnEnable() => move?.Enable();
        private void OnDisable() => move?.Disable();
        private void OnDestroy() => move?.Dispose();

        public Vector2 ReadMovement()
        {
            if (!isActiveAndEnabled || !Application.isFocused || TextEntryFocused || InterfaceCaptured)
            {
                return Vector2.zero;
            }
            return move.ReadValue<Vector2>();
        }
    }
}
