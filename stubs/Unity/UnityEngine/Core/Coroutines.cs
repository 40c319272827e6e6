// Stand-in for Unity's coroutines and yield instructions (YieldInstruction, Coroutine, CustomYieldInstruction, WaitForSecondsRealtime, WaitForEndOfFrame, AsyncOperation), written from the scripts' calls and Unity's public docs.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal readonly Stack<IEnumerator> stack = new();
        internal bool done, endOfFrame;
        internal int readyFrame;
        internal object waitOn;
        internal Coroutine() { }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                double now = Time.realtimeSinceStartupAsDouble;
                if (until < 0) until = now + waitTime;
                if (now + 1e-6 < until) return true;
                until = -1;
                return false;
            }
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        bool done;
        public bool isDone { get => done; internal set { bool was = done; done = value; if (value && !was) completed?.Invoke(this); } }
        public float progress { get; internal set; }
        /// <summary>
        /// Here allowSceneActivation is a plain stored flag that nothing in this class reads, so
        /// isDone and progress never depend on it; in Unity, setting it to false holds a scene load
        /// at a progress of 0.9, with isDone false, until it is set back to true.
        /// </summary>
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed;
    }
}

namespace UnityEngine.StandIn
{
    // Running coroutines in start order; each resumes at the phase its last yield asked for.
    internal static class Coroutines
    {
        static readonly List<Coroutine> running = new();
        static bool inEndOfFrame;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            c.stack.Push(routine);
            owner.coroutines.Add(c);
            running.Add(c);
            Step(c);
            return c;
        }

        internal static void Stop(Coroutine c)
        {
            if (c.done) return;
            c.done = true;
            running.Remove(c);
            c.owner.coroutines.Remove(c);
        }

        static void Step(Coroutine c)
        {
            while (!c.done)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, c.owner); Stop(c); return; }
                if (c.done) return;
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count > 0) continue;
                    Stop(c);
                    foreach (Coroutine waiter in running.ToArray()) if (waiter.waitOn == c) { waiter.waitOn = null; Step(waiter); }
                    return;
                }
                switch (top.Current)
                {
                    case WaitForEndOfFrame:
                        c.endOfFrame = true;
                        c.readyFrame = Time.frameCount + (inEndOfFrame ? 1 : 0);
                        return;
                    case Coroutine other when !other.done:
                        c.waitOn = other;
                        return;
                    case AsyncOperation op when !op.isDone:
                        c.waitOn = op;
                        return;
                    case Coroutine or AsyncOperation:
                        continue;
                    case IEnumerator nested:
                        c.stack.Push(nested);
                        continue;
                    default:
                        c.readyFrame = Time.frameCount + 1;
                        return;
                }
            }
        }

        // After Update: coroutines that yielded null, a realtime wait, or an operation that is now done.
        internal static void ResumeFrame()
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (c.done || c.endOfFrame) continue;
                if (c.waitOn != null)
                {
                    if (c.waitOn is Coroutine { done: false } || c.waitOn is AsyncOperation { isDone: false }) continue;
                    c.waitOn = null;
                }
                else if (c.readyFrame > Time.frameCount) continue;
                Step(c);
            }
        }

        internal static void ResumeEndOfFrame()
        {
            inEndOfFrame = true;
            foreach (Coroutine c in running.ToArray())
                if (!c.done && c.endOfFrame && c.readyFrame <= Time.frameCount) { c.endOfFrame = false; Step(c); }
            inEndOfFrame = false;
        }

        internal static void Reset() => running.Clear();
    }
}
