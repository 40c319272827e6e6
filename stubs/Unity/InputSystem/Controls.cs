// Stand-in for Unity's Input System controls (UnityEngine.InputSystem.InputControl<TValue>, .Controls.ButtonControl/Vector2Control; written from the scripts' calls and Unity's public docs).
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl<TValue> where TValue : struct
    {
        public abstract TValue ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        int pressedFrame = -1, releasedFrame = -1;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        public bool wasReleasedThisFrame => releasedFrame == Time.frameCount;
        public override float ReadValue() => isPressed ? 1f : 0f;

        internal void Set(bool down)
        {
            if (down == isPressed) return;
            isPressed = down;
            if (down) pressedFrame = Time.frameCount; else releasedFrame = Time.frameCount;
        }
    }

    /// <summary>
    /// Holds one stored value; Unity's Vector2Control also exposes x and y child axis controls,
    /// which this stub lacks.
    /// </summary>
    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 value;
        public override Vector2 ReadValue() => value;
    }
}
