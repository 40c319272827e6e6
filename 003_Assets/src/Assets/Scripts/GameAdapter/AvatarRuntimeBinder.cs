/*
 * Control mode enum: Human is 0 and the default, Runtime is 1.
 */
using UnityEngine;
using Actor.Characters;
using Actor.Networking;

namespace Actor.GameAdapter
{
    public enum ActorControlMode
    {
        Human,
        Runtime,
    }
}
