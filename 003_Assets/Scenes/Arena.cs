// What the arena's two scenes share (Unity keeps these as the NetworkManager object of ArenaLobby.unity and the Player
// prefab): the network manager's object with MatchSession (in the lobby also its menu and the operator's MultiplayerProbe),
// the lobby settings (Resources/Arena/LobbyClientSettings), and the player prefab with its network transform and rigidbody, character,
// motor, prediction, room membership, nameplate, animation view, input source and the per-player network behaviours and UIs.
// Inspector fields are set as Unity's serializer would, before the objects wake.
using System.Reflection;
using Actor.Characters;
using Actor.Lobby;
using Actor.Networking;
using Actor.Presentation;
using Actor.World;
using Unity.Netcode;
using Unity.Netcode.Components;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Scenes
{
    static class Arena
    {
        internal static LobbyClientSettings Settings => Resources.Load<LobbyClientSettings>("Arena/LobbyClientSettings");

        internal static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);

        /// <summary>The network manager's object, kept across scenes; made once (the lobby scene adds its menu to it).</summary>
        internal static GameObject Network(bool lobby)
        {
            if (NetworkManager.Singleton != null) return NetworkManager.Singleton.gameObject;
            var holder = new GameObject("Network Manager");
            holder.SetActive(false);
            var manager = holder.AddComponent<NetworkManager>();
            manager.NetworkConfig.NetworkTransport = holder.AddComponent<UnityTransport>();
            manager.NetworkConfig.PlayerPrefab = Player();
            var session = holder.AddComponent<MatchSession>();
            Set(session, "settings", Settings);
            if (lobby)
            {
                var view = holder.AddComponent<LobbyMenuView>();
                var menu = holder.AddComponent<LobbyMenuController>();
                holder.AddComponent<MultiplayerProbe>();
                Set(menu, "settings", Settings); Set(menu, "view", view); Set(menu, "session", session);
            }
            holder.SetActive(true);
            return holder;
        }

        static GameObject Player()
        {
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            Object.DontDestroyOnLoad(prefabs);
            var player = new GameObject("Player");
            player.transform.SetParent(prefabs.transform, false);
            player.AddComponent<Rigidbody2D>();
            var feet = player.AddComponent<CapsuleCollider2D>();
            feet.size = new Vector2(0.5f, 0.3f);
            player.AddComponent<NetworkObject>();
            player.AddComponent<NetworkTransform>();
            player.AddComponent<NetworkRigidbody2D>();
            var actions = ScriptableObject.CreateInstance<InputActionAsset>();
            actions.AddActionMap("Player").AddAction("Move", InputActionType.Value).AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s").With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d")
                .With("Up", "<Keyboard>/upArrow").With("Down", "<Keyboard>/downArrow").With("Left", "<Keyboard>/leftArrow").With("Right", "<Keyboard>/rightArrow");
            var input = player.AddComponent<PlayerInputSource>();
            Set(input, "actions", actions);
            var motor = player.AddComponent<CharacterMotor2D>();
            var actor = player.AddComponent<ActorCharacter>();
            Set(actor, "initialRoomId", "main-hall"); Set(actor, "inputSource", input);
            player.AddComponent<NetworkCharacter>();
            player.AddComponent<NetworkRoomMembership>();
            Set(player.AddComponent<SocialVisibilityMember>(), "kind", SocialVisibilityKind.Actor);
            player.AddComponent<NetworkSocialMatch>();
            player.AddComponent<NetworkCooperation>();
            player.AddComponent<NetworkInvestigation>();
            player.AddComponent<NetworkStationSignals>();
            player.AddComponent<NetworkNameplate>();
            player.AddComponent<SocialAvatarArt>();
            player.AddComponent<SocialClientUI>();
            player.AddComponent<IncidentClientUI>();
            player.AddComponent<CooperativeClientUI>();
            var visual = new GameObject("Visual");
            visual.transform.SetParent(player.transform, false);
            visual.AddComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>("Arena/Crew");
            visual.AddComponent<Animator>();
            Set(visual.AddComponent<CharacterAnimationView>(), "motor", motor);
            return player;
        }
    }
}
