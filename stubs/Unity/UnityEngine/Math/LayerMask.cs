// Stand-in for Unity's UnityEngine.LayerMask (written from the scripts' calls and Unity's public docs).
namespace UnityEngine
{
    public struct LayerMask
    {
        public int value;

        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
        public static implicit operator int(LayerMask mask) => mask.value;
    }
}
