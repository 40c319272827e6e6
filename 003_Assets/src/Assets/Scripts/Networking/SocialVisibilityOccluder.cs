/*
 * Marks colliders whose hits block SocialVisibilitySystem sight lines.
 */
using UnityEngine;

namespace Actor.Networking
{
    [RequireComponent(typeof(Collider2D)), DisallowMultipleComponent]
    public sealed class SocialVisibilityOccluder : MonoBehaviour { }
}
