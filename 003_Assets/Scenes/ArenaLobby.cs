// The arena's lobby scene (Unity keeps it as ArenaLobby.unity; here the scene is code the player runs): a camera and the
// network manager's object with MatchSession, LobbyMenuController and LobbyMenuView (see Arena.cs). The room list, create
// and join go to the lobby API LobbyClientSettings names; a joined room's match scene is loaded by MatchSession.
using Actor.Presentation;
using UnityEngine;

namespace Scenes
{
    public static class ArenaLobby
    {
        public static void Build()
        {
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>().orthographic = true;
            camera.transform.position = new Vector3(0, 0, -10);
            Arena.Network(true);
        }
    }
}
