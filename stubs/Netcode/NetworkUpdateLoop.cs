// Stand-in for Unity Netcode's NetworkUpdateLoop: its stages in the player loop, where the NetworkManagers receive, tick and send
// (written from the scripts' use and the package's public docs).
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.LowLevel;

namespace Unity.Netcode
{
    public static class NetworkUpdateLoop
    {
        public struct NetworkEarlyUpdate { }
        public struct NetworkPreUpdate { }
        public struct NetworkPostLateUpdate { }

        internal static event Action EarlyUpdate, PreUpdate, PostLateUpdate;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Initialize()
        {
            PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
            Insert(ref root, typeof(UnityEngine.PlayerLoop.EarlyUpdate), typeof(UnityEngine.PlayerLoop.EarlyUpdate.ScriptRunDelayedStartupFrame),
                new PlayerLoopSystem { type = typeof(NetworkEarlyUpdate), updateDelegate = () => EarlyUpdate?.Invoke() });
            Insert(ref root, typeof(UnityEngine.PlayerLoop.PreUpdate), typeof(UnityEngine.PlayerLoop.PreUpdate.PhysicsUpdate),
                new PlayerLoopSystem { type = typeof(NetworkPreUpdate), updateDelegate = () => PreUpdate?.Invoke() });
            Insert(ref root, typeof(UnityEngine.PlayerLoop.PostLateUpdate), null,
                new PlayerLoopSystem { type = typeof(NetworkPostLateUpdate), updateDelegate = () => PostLateUpdate?.Invoke() });
            PlayerLoop.SetPlayerLoop(root);
        }

        // Puts the system before `before` in the stage (at its end when `before` is null), once.
        static void Insert(ref PlayerLoopSystem root, Type stage, Type before, PlayerLoopSystem system)
        {
            for (int i = 0; i < root.subSystemList.Length; i++)
            {
                if (root.subSystemList[i].type != stage) continue;
                var children = root.subSystemList[i].subSystemList.Where(s => s.type != system.type).ToList();
                int at = children.FindIndex(s => s.type == before);
                children.Insert(at < 0 ? children.Count : at, system);
                root.subSystemList[i].subSystemList = children.ToArray();
            }
        }
    }
}
