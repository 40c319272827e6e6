// Stand-in for Netcode's NetworkRigidbody2D (Unity.Netcode.Components; written from the package's public docs): the object's
// Rigidbody2D is simulated only by its authority, the server; on every other instance it is kinematic.
using UnityEngine;

namespace Unity.Netcode.Components
{
    public class NetworkRigidbody2D : NetworkBehaviour
    {
        public override void OnNetworkSpawn()
        {
            // Only IsServer decides here; the package asks the NetworkTransform for authority,
            // which may be the owner.
            if (!IsServer) GetComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
        }
    }
}
