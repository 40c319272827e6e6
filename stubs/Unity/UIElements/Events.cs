// Stand-in for Unity's UnityEngine.UIElements events (callbacks, trickle-down/bubble-up dispatch, the event types the scripts use), written from the scripts' calls and Unity's public docs.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase
    {
        internal bool stopped, stoppedNow, prevented;
        public CallbackEventHandler target { get; internal set; }
        internal virtual bool bubbles => true;
        internal virtual bool tricklesDown => true;
        public void StopPropagation() => stopped = true;
        public void StopImmediatePropagation() => stopped = stoppedNow = true;
        public void PreventDefault() => prevented = true;

        internal static void Dispatch(VisualElement element, EventBase e)
        {
            e.target = element;
            var path = new List<VisualElement>();
            for (var p = element.hierarchyParent; p != null; p = p.hierarchyParent) path.Insert(0, p);
            if (e.tricklesDown)
                foreach (var p in path) { p.Invoke(e, true); if (e.stopped) return; }
            element.Invoke(e, true);
            element.Invoke(e, false);
            if (!e.bubbles || e.stopped) return;
            for (int i = path.Count - 1; i >= 0 && !e.stopped; i--) path[i].Invoke(e, false);
        }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : EventBase<T>, new()
    {
        public KeyCode keyCode { get; internal set; }
        public bool shiftKey { get; internal set; }
        public bool ctrlKey { get; internal set; }
        public bool commandKey { get; internal set; }
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public sealed class FocusInEvent : EventBase<FocusInEvent> { }
    public sealed class FocusOutEvent : EventBase<FocusOutEvent> { }
    public sealed class PointerDownEvent : EventBase<PointerDownEvent> { }
    public sealed class PointerEnterEvent : EventBase<PointerEnterEvent> { internal override bool bubbles => false; }
    /// <summary>
    /// Unity's WheelEvent gives the scroll as a public Vector3 delta, but this stub keeps only an
    /// internal deltaY, so scripts cannot read the scroll amount from the event.
    /// </summary>
    public sealed class WheelEvent : EventBase<WheelEvent> { internal float deltaY; }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        /// <summary>
        /// Unity's ChangeEvent also carries previousValue, but this stub carries only newValue.
        /// </summary>
        public T newValue { get; internal set; }
    }

    public abstract class CallbackEventHandler
    {
        readonly List<(Type type, Delegate callback, Action<EventBase> invoke, bool trickle)> callbacks = new();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            if (callbacks.Exists(c => c.type == typeof(TEventType) && c.callback.Equals(callback) && c.trickle == trickle)) return;
            callbacks.Add((typeof(TEventType), callback, e => callback((TEventType)e), trickle));
        }

        internal void Invoke(EventBase e, bool trickle)
        {
            foreach (var c in callbacks.ToArray())
            {
                if (e.stoppedNow) return;
                if (c.trickle == trickle && c.type == e.GetType()) UIToolkit.Run(() => c.invoke(e));
            }
        }
    }
}
