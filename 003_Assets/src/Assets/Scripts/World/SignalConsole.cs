/*
 * Runs a station signal console in the world. On the server it stamps each new signal with an
 * increasing revision. On every peer it accepts only newer station-wide signals, keeps a copy of
 * the latest and shows it as an eight-second notice. Update toggles the console with the E key
 * while the local human owner stands within range. LateUpdate builds the UI once the HUD exists,
 * then updates visibility, button cooldowns and status text each frame. Sending goes through the
 * local owner's Request and starts a two-second local cooldown on both buttons.
 */
using System;
using QuabeTra.ActorProtocol.V1;
using Actor.Networking;
using Actor.UI;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Actor.World
{
    public sealed class SignalConsole : MonoBehaviour
    {
        public const string EntityId = "main-hall-signal-console";
        /// <summary>
        /// Counts signals created while this instance acts as server; it starts at 0, so the first
        /// signal gets revision 1.
        /// </summary>
        ulong serverRevision;
        /// <summary>
        /// Highest revision accepted so far; signals at or below it are dropped, so duplicates and
        /// stale arrivals are ignored.
        /// </summary>
        ulong receivedRevision;
        StationSignalEvent lastSignal;
        bool opened;
        double localReadyAt;
        double noticeUntil;
        VisualElement panel, notice;
        Label worldLabel, noticeTitle, noticeBody, actionStatus;
        Button routine, urgent;
        public static SignalConsole Current { get; private set; }
        public event System.Action<StationSignalEvent> SignalReceived;
        /// <summary>
        /// Returns a clone rather than the stored instance, and null before any signal has arrived.
        /// </summary>
        public StationSignalEvent LastReceivedSignal => lastSignal?.Clone();
        public ulong ReceivedSignalCount { get; private set; }
        public Vector2 InteractionPosition => (Vector2)transform.position + new Vector2(0.30f, -0.25f);
        public static double InteractionRadius => 1.6;
        internal double ReadyAt { get; private set; }
        internal void OpenFromFocus() => opened = true;
        internal void CloseFromFocus() => opened = false;

        void OnEnable()
        {
            // The first enabled console becomes Current; later ones leave it unchanged.
            if (Current == null) Current = this;
        }

        void OnDisable()
        {
            if (Current == this) Current = null;
            // Removes the UI elements and nulls them, so LateUpdate rebuilds them if the console
            // is enabled again.
            panel?.RemoveFromHierarchy();
            notice?.RemoveFromHierarchy();
            worldLabel?.RemoveFromHierarchy();
            panel = notice = null; worldLabel = null;
        }

        internal StationSignalEvent CreateAuthoritativeSignal(
            StationSignalKind kind,
            string sourceActor,
            double now)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
                throw new InvalidOperationException("Only the game server can create station signals.");
            // The server-side ready time is 0.75 after the caller's clock value.
            ReadyAt = now + 0.75;
            return StationSignalRules.Create(
                kind,
                sourceActor,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ++serverRevision);
        }

        internal void ReceiveAuthoritativeSignal(StationSignalEvent signal)
        {
            // With receivedRevision at 3, revisions 2 and 3 are ignored and 4 is accepted; signals
            // not addressed station-wide are also ignored.
            if (signal.ServerRevision <= receivedRevision ||
                signal.Audience != StationSignalAudience.StationWide) return;
            receivedRevision = signal.ServerRevision;
            ReceivedSignalCount++;
            lastSignal = signal.Clone();
            // Uses real time, so the notice lasts eight seconds regardless of time scale.
            noticeUntil = Time.realtimeSinceStartupAsDouble + 8.0;
            SignalReceived?.Invoke(signal);
        }

        bool NearHuman(out NetworkStationSignals owner)
        {
            owner = NetworkStationSignals.LocalOwner;
            // Compares squared distances to avoid a square root: a radius of 1.6 means a squared
            // distance of at most 2.56.
            return owner != null && owner.IsHumanOwner &&
                (owner.InteractionPosition - InteractionPosition).sqrMagnitude <=
                InteractionRadius * InteractionRadius;
        }

        void Update()
        {
            // Walking out of range closes the console.
            if (!NearHuman(out var owner)) { opened = false; return; }
            // The toggle is ignored while a cooperation owner exists, UI input is captured, the
            // app is unfocused or no keyboard is present.
            if (NetworkCooperation.LocalOwner == null && !ArenaUI.InputCaptured && Application.isFocused &&
                Keyboard.current != null && Keyboard.current.eKey.wasPressedThisFrame)
                opened = !opened;
        }

        void LateUpdate()
        {
            // Hides all three elements when there is no local owner or the social visibility check
            // applies.
            if (NetworkStationSignals.LocalOwner == null ||
                SocialVisibilitySystem.IsSocial(NetworkManager.Singleton))
            {
                ArenaUI.Show(panel, false); ArenaUI.Show(notice, false);
                ArenaUI.Show(worldLabel, false); return;
            }
            // Construction waits until the HUD layer exists.
            if (ArenaUI.HudLayer == null) return;
            if (panel == null)
            {
                worldLabel = ArenaUI.Text("Signal Console", "world-label", ArenaUI.WorldLayer);
                panel = ArenaUI.Panel("Signal Console · training", "action-sheet",
                    ArenaUI.ScreenLayer);
                ArenaUI.Button("Close", () => opened = false, "quiet", panel);
                ArenaUI.Text("Broadcast to all connected station personnel. No emergency is simulated.",
                    "body", panel);
                routine = ArenaUI.Button("Routine notice", () =>
                    Send(NetworkStationSignals.LocalOwner, StationSignalKind.RoutineNotice), "primary", panel);
                urgent = ArenaUI.Button("Urgent recall", () =>
                    Send(NetworkStationSignals.LocalOwner, StationSignalKind.UrgentRecall), "", panel);
                actionStatus = ArenaUI.Text("", "muted", panel);
                notice = ArenaUI.Panel("", "death", ArenaUI.ScreenLayer);
                noticeTitle = ArenaUI.Text("", "heading", notice);
                noticeBody = ArenaUI.Text("", "body", notice);
            }
            ArenaUI.WorldLabel(worldLabel, transform.position + Vector3.up * 0.55f, 160); bool near = NearHuman(out var owner);
            ArenaUI.Show(panel, opened && near);
            // Both buttons stay disabled until the cooldown set by Send runs out.
            routine.SetEnabled(Time.realtimeSinceStartupAsDouble >= localReadyAt);
            urgent.SetEnabled(Time.realtimeSinceStartupAsDouble >= localReadyAt);
            actionStatus.text = NetworkStationSignals.LocalOwner.InteractionStatus;
            // Shows the notice only while the eight-second window from the last accepted signal is
            // open.
            bool shown = lastSignal != null && Time.realtimeSinceStartupAsDouble < noticeUntil;
            ArenaUI.Show(notice, shown);
            if (shown)
            {
                noticeTitle.text = lastSignal.SignalKind == StationSignalKind.UrgentRecall
                    ? "Station · urgent recall" : "Station · routine notice";
                noticeBody.text = lastSignal.Message;
            }
        }

        void Send(NetworkStationSignals owner, StationSignalKind kind)
        {
            owner.Request(kind);
            // Starts a two-second local cooldown that is separate from the server's ReadyAt.
            localReadyAt = Time.realtimeSinceStartupAsDouble + 2.0;
        }
    }
}
