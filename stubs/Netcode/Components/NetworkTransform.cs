// Stand-in for Netcode's NetworkTransform (Unity.Netcode.Components; written from the package's public docs): the server's
// position of the object is a NetworkVariable its clients take each frame (server authority, no interpolation).
using UnityEngine;

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        readonly NetworkVariable<Vector3> position = new();

        void LateUpdate()
        {
            if (!IsSpawned) return;
            if (IsServer) { if (position.Value != transform.position) position.Value = transform.position; }
            else transform.position = position.Value;
        }
    }
}
