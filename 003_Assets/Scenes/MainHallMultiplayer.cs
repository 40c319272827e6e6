// The arena's match scene, the one LobbyClientSettings.gameplayScene names (Unity keeps it as MainHallMultiplayer.unity;
// here the scene is code the player runs). The station: the main hall, engineering and security (their room volumes and the world
// definition), the social terminals (meeting, tasks, life support), the cooperative, incident and signal terminals; the
// session components (SocialMatchSession with its body prefab, CooperativeSession, IncidentSession, the kill presentation);
// the camera that follows the local player, the visibility fog; and the network manager's object (Arena.cs) when the lobby did not bring one:
// a game server (ACTOR_GAME_SERVER) starts serving from it.
using Actor.Networking;
using Actor.Presentation;
using Actor.World;
using Unity.Netcode;
using UnityEngine;

namespace Scenes
{
    public static class MainHallMultiplayer
    {
        public static void Build()
        {
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>().orthographic = true;
            camera.transform.position = new Vector3(0, 0, -10);
            camera.AddComponent<CameraFollow2D>();
            new GameObject("Visibility Fog").AddComponent<SocialFogRenderer>();

            var station = new GameObject("Station");
            station.SetActive(false);
            Room(station, "main-hall", new Rect(-6, -3, 12, 7));
            Room(station, "engineering", new Rect(-4, -9, 8, 6));
            Room(station, "security", new Rect(6, -3, 6, 7));
            station.AddComponent<SocialWorldDefinition>().Configure(new[]
            {
                new SocialWorldDefinition.Node { id = "main-hall", roomId = "main-hall", rootPosition = new Vector2(0, 0.5f) },
                new SocialWorldDefinition.Node { id = "engineering", roomId = "engineering", rootPosition = new Vector2(0, -6) },
                new SocialWorldDefinition.Node { id = "security", roomId = "security", rootPosition = new Vector2(9, 0.5f) }
            }, new[] { new SocialWorldDefinition.Edge { from = "main-hall", to = "engineering" }, new SocialWorldDefinition.Edge { from = "main-hall", to = "security" } }, new Vector2(0, -0.1f));
            Social(station, "main-hall-meeting-01", "main-hall", "meeting", "", new Vector2(0, 1.5f));
            Social(station, "main-hall-maintenance-01", "main-hall", "task", "task-main-hall-hold", new Vector2(-4, 2));
            Social(station, "engineering-circuit-01", "engineering", "task", "task-engineering-circuit", new Vector2(2.5f, -5));
            Social(station, "security-sensor-01", "security", "task", "task-security-sensor", new Vector2(10, 2));
            Social(station, "engineering-life-support-01", "engineering", "life-support", "", new Vector2(-2.5f, -8));
            Cooperative(station, CooperativeTerminalKind.Diagnostic, "main-hall", new Vector2(4, 2));
            Cooperative(station, CooperativeTerminalKind.Calibration, "engineering", new Vector2(2.5f, -7.5f));
            Incident(station, IncidentTerminal2D.TerminalKind.File, new Vector2(-0.25f, -6.54f));
            Incident(station, IncidentTerminal2D.TerminalKind.Security, new Vector2(-1, -0.65f));
            var console = new GameObject("Signal Console");
            console.transform.SetParent(station.transform, false);
            console.transform.position = new Vector3(-4.3f, -1.75f);
            console.AddComponent<SignalConsole>();
            var match = new GameObject("Match");
            match.transform.SetParent(station.transform, false);
            Arena.Set(match.AddComponent<SocialMatchSession>(), "bodyPrefab", Body());
            match.AddComponent<CooperativeSession>();
            match.AddComponent<IncidentSession>();
            match.AddComponent<SocialKillPresentation>();
            station.SetActive(true);

            Arena.Network(false).GetComponent<NetworkManager>().AddNetworkPrefab(Body());
        }

        static void Room(GameObject station, string id, Rect area) => station.AddComponent<RoomVolume2D>().Configure(id, area);

        static GameObject Place(GameObject station, string name, string entity, string room, Vector2 at)
        {
            var terminal = new GameObject(name);
            terminal.transform.SetParent(station.transform, false);
            terminal.transform.position = at;
            terminal.AddComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>("Arena/Terminal");
            var world = terminal.AddComponent<WorldEntity>();
            Arena.Set(world, "entityId", entity); Arena.Set(world, "roomId", room);
            return terminal;
        }

        static void Social(GameObject station, string id, string room, string kind, string task, Vector2 at) =>
            Place(station, id, id, room, at).AddComponent<SocialTerminal2D>().Configure(id, room, kind, task, at + new Vector2(0, -0.6f));

        static void Cooperative(GameObject station, CooperativeTerminalKind kind, string room, Vector2 at)
        {
            var terminal = Place(station, kind + " Terminal", "", room, at).AddComponent<CooperativeTerminal2D>();
            terminal.Configure(kind);
            Arena.Set(terminal.GetComponent<WorldEntity>(), "entityId", terminal.EntityId);
        }

        static void Incident(GameObject station, IncidentTerminal2D.TerminalKind kind, Vector2 at)
        {
            var terminal = Place(station, kind + " Terminal", "", "", at).AddComponent<IncidentTerminal2D>();
            terminal.Configure(kind);
            Arena.Set(terminal.GetComponent<WorldEntity>(), "entityId", terminal.EntityId);
            Arena.Set(terminal.GetComponent<WorldEntity>(), "roomId", terminal.RoomId);
        }

        static GameObject body;

        // The body left by an elimination (spawned by SocialMatchSession), kept out of the scenes as a prefab (made once, as the
        // network manager that registers it outlives the scene).
        static GameObject Body()
        {
            if (body != null) return body;
            var prefabs = new GameObject("Match prefabs");
            prefabs.SetActive(false);
            Object.DontDestroyOnLoad(prefabs);
            body = new GameObject("Social Body");
            body.transform.SetParent(prefabs.transform, false);
            body.AddComponent<NetworkObject>();
            Arena.Set(body.AddComponent<SocialVisibilityMember>(), "kind", SocialVisibilityKind.Body);
            body.AddComponent<SocialBody>();
            body.AddComponent<SpriteRenderer>();
            body.AddComponent<SocialBodyArt>();
            return body;
        }
    }
}
