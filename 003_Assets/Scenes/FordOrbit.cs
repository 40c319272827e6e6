// The Ford hamlet scene (Unity keeps it as FordOrbit.unity; here the scene is code the player runs):
// one GameObject holding FordOrbitWorld, which builds the hamlet, its camera and its lamplighter from code.
using Actor.Presentation.FordOrbit;
using UnityEngine;

namespace Scenes
{
    public static class FordOrbit
    {
        public static void Build() => new GameObject("Ford Orbit").AddComponent<FordOrbitWorld>();
    }
}
