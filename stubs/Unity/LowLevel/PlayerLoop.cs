// Stand-in for Unity's UnityEngine.LowLevel (PlayerLoop, PlayerLoopSystem) and the stage types of UnityEngine.PlayerLoop: the engine runs the current tree each frame (written from the scripts' calls and Unity's public docs).
using System;
using System.Linq;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public IntPtr updateFunction;
        public IntPtr loopConditionFunction;
        public override string ToString() => type?.Name;
    }

    public class PlayerLoop
    {
        static PlayerLoopSystem? current;
        internal static PlayerLoopSystem Current => current ??= GetDefaultPlayerLoop();

        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(Current);
        public static void SetPlayerLoop(PlayerLoopSystem loop) => current = Copy(loop);
        internal static void Reset() => current = null;

        static PlayerLoopSystem Copy(PlayerLoopSystem system)
        {
            if (system.subSystemList != null) system.subSystemList = Array.ConvertAll(system.subSystemList, Copy);
            return system;
        }

        static PlayerLoopSystem Stage(Type stage) => new()
        {
            type = stage,
            subSystemList = stage.GetNestedTypes().OrderBy(t => t.MetadataToken).Select(t => new PlayerLoopSystem { type = t }).ToArray()
        };

        /// <summary>
        /// The default loop here holds only the stages and systems declared below, with every
        /// updateFunction left zero, while Unity's holds many more native systems, each with its
        /// own function pointer.
        /// </summary>
        public static PlayerLoopSystem GetDefaultPlayerLoop() => new()
        {
            subSystemList = new[]
            {
                Stage(typeof(UnityEngine.PlayerLoop.Initialization)), Stage(typeof(UnityEngine.PlayerLoop.EarlyUpdate)),
                Stage(typeof(UnityEngine.PlayerLoop.FixedUpdate)), Stage(typeof(UnityEngine.PlayerLoop.PreUpdate)),
                Stage(typeof(UnityEngine.PlayerLoop.Update)), Stage(typeof(UnityEngine.PlayerLoop.PreLateUpdate)),
                Stage(typeof(UnityEngine.PlayerLoop.PostLateUpdate))
            }
        };
    }
}

// The stages and the engine's systems in them, in the order they run (in declaration order).
namespace UnityEngine.PlayerLoop
{
    public struct Initialization
    {
        public struct ProfilerStartFrame { }
        public struct PlayerUpdateTime { }
        public struct AsyncUploadTimeSlicedUpdate { }
        public struct SynchronizeState { }
    }
    public struct EarlyUpdate
    {
        public struct PollPlayerConnection { }
        public struct UpdateInputManager { }
        public struct ScriptRunDelayedStartupFrame { }
        public struct ExecuteMainThreadJobs { }
    }
    public struct FixedUpdate
    {
        public struct ClearLines { }
        public struct NewInputFixedUpdate { }
        public struct ScriptRunBehaviourFixedUpdate { }
        public struct PhysicsFixedUpdate { }
        public struct Physics2DFixedUpdate { }
        public struct ScriptRunDelayedFixedFrameRate { }
    }
    public struct PreUpdate
    {
        public struct PhysicsUpdate { }
        public struct Physics2DUpdate { }
        public struct CheckTexFieldInput { }
        public struct IMGUISendQueuedEvents { }
        public struct SendMouseEvents { }
    }
    public struct Update
    {
        public struct ScriptRunBehaviourUpdate { }
        public struct ScriptRunDelayedDynamicFrameRate { }
        public struct ScriptRunDelayedTasks { }
        public struct DirectorUpdate { }
    }
    public struct PreLateUpdate
    {
        public struct DirectorUpdateAnimationBegin { }
        public struct LegacyAnimationUpdate { }
        public struct DirectorUpdateAnimationEnd { }
        public struct ScriptRunBehaviourLateUpdate { }
    }
    public struct PostLateUpdate
    {
        public struct PlayerSendFrameStarted { }
        public struct UIElementsUpdatePanels { }
        public struct UpdateAllRenderers { }
        public struct FinishFrameRendering { }
        public struct PresentAfterDraw { }
        public struct MemoryFrameMaintenance { }
        public struct PlayerSendFrameComplete { }
    }
}
