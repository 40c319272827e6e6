using UnityEngine;

namespace Actor.Presentation
{
    /// <summary>On the main camera: keeps the followed target (the local player's character) at the centre of the view.</summary>
    public sealed class CameraFollow2D : MonoBehaviour
    {
        Transform target;
        public void Follow(Transform value) => target = value;
        /// <summary>
        /// LateUpdate runs after every Update, so the target has already moved this frame.
        /// </summary>
        void LateUpdate()
        {
            // The camera keeps its own z so its depth never changes.
            if (target != null) transform.position = new Vector3(target.position.x, target.position.y, transform.position.z);
        }
    }
}
