/*
 * Visibility kinds: Actor is 0, Body is 1, Interactable is 2.
 */
using Unity.Netcode;
using UnityEngine;

namespace Actor.Networking
{
    public enum SocialVisibilityKind
    {
        Actor,
        Body,
        Interactable,
    }
}
