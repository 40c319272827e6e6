// Stand-in for Unity's Input System actions (UnityEngine.InputSystem.InputAction, InputActionMap, InputActionAsset, InputActionSetupExtensions; written from the scripts' calls and Unity's public docs): code-built actions with button and 2DVector bindings.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public sealed class InputAction : IDisposable
    {
        internal readonly List<Binding> bindings = new();
        public string name { get; }
        public InputActionType type { get; }
        public InputActionMap actionMap { get; internal set; }
        public bool enabled { get; private set; }

        public InputAction(string name = null, InputActionType type = default, string binding = null)
        {
            this.name = name;
            this.type = type;
            if (binding != null) bindings.Add(new Binding(binding));
        }

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public void Dispose() => enabled = false;

        public InputAction Clone()
        {
            var copy = new InputAction(name, type);
            copy.bindings.AddRange(bindings);
            return copy;
        }

        /// <summary>
        /// The action's type is stored but never used: every action, PassThrough included, returns
        /// the value of the binding with the largest magnitude, and there are no phases or started,
        /// performed and canceled callbacks as in Unity.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!enabled) return default;
            object best = null;
            float most = -1f;
            foreach (var binding in bindings)
            {
                object value = binding.Read();
                float size = value is Vector2 v ? v.magnitude : (float)value;
                if (size > most) { most = size; best = value; }
            }
            if (best == null || best is TValue) return best == null ? default : (TValue)best;
            throw new InvalidOperationException($"Cannot read value of type '{typeof(TValue).Name}' from action '{name}' (its control gives '{best.GetType().Name}')");
        }

        internal sealed class Binding
        {
            readonly ButtonControl control;
            internal readonly List<(string part, ButtonControl control)> parts;

            internal Binding(string path) { control = Resolve(path); }
            internal Binding() { parts = new(); }

            internal object Read()
            {
                if (parts == null) return control?.ReadValue() ?? 0f;
                var v = new Vector2(Held("right") - Held("left"), Held("up") - Held("down"));
                return v.normalized;
            }

            float Held(string part)
            {
                foreach (var p in parts)
                    if (p.control != null && p.control.isPressed && p.part.Equals(part, StringComparison.OrdinalIgnoreCase)) return 1f;
                return 0f;
            }

            /// <summary>
            /// Only the three mouse buttons and keyboard keys resolve here; any other path, such as
            /// &lt;Mouse&gt;/position or a gamepad control, gives a null control that reads as
            /// zero, where Unity would bind it.
            /// </summary>
            internal static ButtonControl Resolve(string path)
            {
                int slash = path.IndexOf('/');
                string device = slash < 0 ? path : path.Substring(0, slash), name = slash < 0 ? "" : path.Substring(slash + 1);
                if (device.Equals("<Mouse>", StringComparison.OrdinalIgnoreCase))
                    return name.ToLowerInvariant() switch
                    {
                        "leftbutton" => Mouse.current.leftButton,
                        "rightbutton" => Mouse.current.rightButton,
                        "middlebutton" => Mouse.current.middleButton,
                        _ => null,
                    };
                if (!device.Equals("<Keyboard>", StringComparison.OrdinalIgnoreCase) || name.Length == 0) return null;
                if (name.Equals("shift", StringComparison.OrdinalIgnoreCase)) return Keyboard.current.shiftKey;
                if (name.Length == 1 && char.IsDigit(name[0])) return Keyboard.current[name[0] == '0' ? Key.Digit0 : Key.Digit1 + (name[0] - '1')];
                return char.IsLetter(name[0]) && Enum.TryParse(name, true, out Key key) ? Keyboard.current[key] : null;
            }
        }
    }

    public sealed class InputActionMap
    {
        internal readonly List<InputAction> actions = new();
        public string name { get; }
        public InputActionMap(string name = null) { this.name = name; }
    }

    public class InputActionAsset : ScriptableObject
    {
        internal readonly List<InputActionMap> maps = new();

        /// <summary>
        /// Lookup here is by name only; an action ID in braces, which Unity's FindAction also
        /// accepts, never matches.
        /// </summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            int slash = actionNameOrId.IndexOf('/');
            string map = slash < 0 ? null : actionNameOrId.Substring(0, slash), action = actionNameOrId.Substring(slash + 1);
            foreach (var m in maps)
                if (map == null || string.Equals(m.name, map, StringComparison.OrdinalIgnoreCase))
                    foreach (var a in m.actions)
                        if (string.Equals(a.name, action, StringComparison.OrdinalIgnoreCase)) return a;
            if (throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{this.name}'", nameof(actionNameOrId));
            return null;
        }
    }

    public static class InputActionSetupExtensions
    {
        /// <summary>
        /// No check is made for an existing map of the same name, where Unity throws
        /// InvalidOperationException; FindAction then returns the action from the first such map.
        /// </summary>
        public static InputActionMap AddActionMap(this InputActionAsset asset, string name)
        {
            var map = new InputActionMap(name);
            asset.maps.Add(map);
            return map;
        }

        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = default, string binding = null)
        {
            var action = new InputAction(name, type, binding) { actionMap = map };
            map.actions.Add(action);
            return action;
        }

        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite)
        {
            // Unity also offers composites such as Axis and ButtonWithOneModifier; this stub takes
            // only 2DVector and its Dpad alias.
            if (!composite.Equals("2DVector", StringComparison.OrdinalIgnoreCase) && !composite.Equals("Dpad", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException($"Composite '{composite}' is not in this stand-in (2DVector only)");
            var binding = new InputAction.Binding();
            action.bindings.Add(binding);
            return new CompositeSyntax(binding);
        }

        public readonly struct CompositeSyntax
        {
            readonly InputAction.Binding binding;
            internal CompositeSyntax(InputAction.Binding binding) { this.binding = binding; }

            public CompositeSyntax With(string name, string binding)
            {
                this.binding.parts.Add((name, InputAction.Binding.Resolve(binding)));
                return this;
            }
        }
    }
}
