// Stand-in for Unity's Animator, AnimatorStateInfo and RuntimeAnimatorController, written from the scripts' calls and Unity's public docs: the played state is kept, no clip is sampled.
using System;
using System.Text;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object { }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    public class Animator : Behaviour
    {
        private AnimatorStateInfo state;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;

        public static int StringToHash(string name) => (int)Texture2D.Crc32(Encoding.UTF8.GetBytes(name));
        public void Play(int stateNameHash, int layer, float normalizedTime) =>
            state = new AnimatorStateInfo { fullPathHash = stateNameHash, normalizedTime = float.IsNegativeInfinity(normalizedTime) ? state.normalizedTime : normalizedTime };
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => state;
    }
}
