/*
 * Drives the owning client's cooperative calibration HUD: a status panel, an action toolbar, an
 * interaction sheet and a chat sheet, built lazily once the HUD layer exists. Each frame Update
 * hides everything unless this client owns an active non-social character, then sets visibility
 * from the choosing, opened and chatOpen flags and redraws the sheet through RenderChooser or
 * RenderTerminal. Both renderers rebuild content only when a signature string changes, so clearing
 * signature forces a redraw. Button callbacks send calibration commands through the
 * NetworkCooperation owner, and opening the chooser, a terminal, chat or the signal console closes
 * the other modes.
 */
using System;
using System.Linq;
using Actor.Networking;
using QuabeTra.ActorProtocol.V1;
using Actor.Protocol.Standard.Communication.V1;
using Actor.UI;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Actor.World
{
    public sealed class CooperativeClientUI : MonoBehaviour
    {
        CooperativeTerminal2D[] terminals = Array.Empty<CooperativeTerminal2D>();
        IncidentTerminal2D[] incidentTerminals = Array.Empty<IncidentTerminal2D>();
        NetworkCooperation owner; IncidentClientUI investigation; VisualElement hud, toolbar, sheet, content, chatSheet;
        Label status; CommunicationPanel chat; CooperativeTerminal2D opened; string code = "", signature = "";
        bool choosing, chatOpen, wasHuman;
        void Awake() { owner = GetComponent<NetworkCooperation>(); investigation = GetComponent<IncidentClientUI>(); }
        /// <summary>
        /// Switches to the chat sheet with a prefilled message after closing the chooser, terminal
        /// and investigation; builds the UI first if needed and does nothing while the HUD layer is
        /// not ready.
        /// </summary>
        public void PrepareMessage(string recipientActor, string text, bool privateContent, string taskScope)
        {
            if (chat == null) Build();
            if (chat == null) return;
            choosing = false; opened = null; investigation.CloseTerminal(); chatOpen = true;
            ArenaUI.Show(chatSheet, true); chat.Prepare(recipientActor, text, privateContent, taskScope);
        }
        /// <summary>
        /// Returns with nothing created when HudLayer is null, which callers detect through hud or
        /// chat staying null and retry later.
        /// </summary>
        void Build()
        {
            if (ArenaUI.HudLayer == null) return;
            hud = ArenaUI.Panel("Station calibration", "hud", ArenaUI.HudLayer);
            status = ArenaUI.Text("", "body", hud);
            toolbar = ArenaUI.Element("hud-actions", ArenaUI.HudLayer);
            ArenaUI.Button("E · Interact", ToggleActions, "primary", toolbar);
            ArenaUI.Button("T · Messages", () => { chatOpen = !chatOpen; choosing = false; opened = null; investigation.CloseTerminal(); }, parent: toolbar);
            sheet = ArenaUI.Panel("Station interaction", "action-sheet", ArenaUI.ScreenLayer);
            ArenaUI.Button("Close", () => { choosing = false; opened = null; }, "quiet", sheet);
            var scroll = new ScrollView(); sheet.Add(scroll); content = scroll.contentContainer;
            chatSheet = ArenaUI.Panel("Station communications", "action-sheet", ArenaUI.ScreenLayer);
            chat = new CommunicationPanel(owner, chatSheet, false);
            // OnDisable removes this handler and nulls the elements, so the next active Update
            // builds and subscribes again.
            ArenaUI.EscapeRequested += Escape;
        }
        /// <summary>
        /// Clearing signature makes RenderChooser redraw on the next frame even if the set of
        /// nearby terminals is unchanged.
        /// </summary>
        void ToggleActions() { choosing = !choosing; opened = null; chatOpen = false; investigation.CloseTerminal(); SignalConsole.Current?.CloseFromFocus(); signature = ""; }
        Vector2 Position => GetComponent<CapsuleCollider2D>().bounds.center;
        /// <summary>
        /// Compares squared distances to avoid a square root, e.g. a radius of 1.6 accepts a
        /// squared offset up to 2.56.
        /// </summary>
        bool Near(CooperativeTerminal2D t) => t != null && (Position - t.InteractionPoint).sqrMagnitude <= t.Radius * t.Radius;
        bool Near(IncidentTerminal2D t) => t != null && (Position - t.InteractionPoint).sqrMagnitude <= t.Radius * t.Radius;
        bool NearSignal() => SignalConsole.Current != null && (Position - SignalConsole.Current.InteractionPosition).sqrMagnitude <= SignalConsole.InteractionRadius * SignalConsole.InteractionRadius;
        string Self => GetComponent<NetworkCharacter>().AuthoritativeActorId;
        string Correlation() => Guid.NewGuid().ToString("N");
        void Update()
        {
            bool social = SocialVisibilitySystem.IsSocial(NetworkManager.Singleton);
            var active = !social && owner.IsSpawned && owner.IsOwner && owner.IsClient;
            if (!active) { foreach (var v in new[]{hud, toolbar, sheet, chatSheet}) ArenaUI.Show(v, false); return; }
            if (hud == null) Build(); if (hud == null) return;
            // Searches only while the cached array is empty, so a scene without terminals is
            // searched every frame and terminals added after the first hit are not picked up.
            if (terminals.Length == 0) terminals = UnityEngine.Object.FindObjectsByType<CooperativeTerminal2D>();
            if (incidentTerminals.Length == 0) incidentTerminals = UnityEngine.Object.FindObjectsByType<IncidentTerminal2D>();
            // An open terminal closes as soon as the player walks outside its radius.
            if (opened != null && !Near(opened)) opened = null;
            // On the frame control switches from human to non-human, clears all open UI and the
            // typed code; wasHuman holds the previous frame's value so this runs once per switch.
            if (!owner.Human && wasHuman) { choosing = chatOpen = false; opened = null; code = ""; investigation.CloseTerminal(); }
            wasHuman = owner.Human;
            // Toolbar and sheet appear only under human control, while the chat sheet follows
            // chatOpen alone.
            ArenaUI.Show(hud, true); ArenaUI.Show(toolbar, owner.Human); ArenaUI.Show(sheet, owner.Human && (choosing || opened != null)); ArenaUI.Show(chatSheet, chatOpen);
            // Checks the coordinator id before the technician id, and any actor matching neither
            // is an Observer.
            var role = owner.TaskState.CoordinatorActorId == Self ? "Coordinator" : owner.TaskState.TechnicianActorId == Self ? "Technician" : "Observer";
            status.text = owner.Progress.Status + " · " + role + "\n" + owner.LastAction;
            chat.Tick(chatOpen, owner.Human);
            if (choosing) RenderChooser();
            else if (opened != null) RenderTerminal();
            // Shortcuts are ignored without human control, while UI captures input, without a
            // keyboard or when the window lacks focus.
            if (!owner.Human || ArenaUI.InputCaptured || Keyboard.current == null || !Application.isFocused) return;
            if (Keyboard.current.eKey.wasPressedThisFrame) { ToggleActions(); }
            if (Keyboard.current.tKey.wasPressedThisFrame) { chatOpen = !chatOpen; choosing = false; opened = null; investigation.CloseTerminal(); }
            if (Keyboard.current.escapeKey.wasPressedThisFrame) { chatOpen = choosing = false; opened = null; investigation.CloseTerminal(); SignalConsole.Current?.CloseFromFocus(); }
        }
        void RenderChooser()
        {
            var nearby = terminals.Where(Near).ToArray();
            var nearbyIncidents = incidentTerminals.Where(Near).ToArray();
            // E.g. one diagnostic terminal nearby, no incident terminals and no signal console
            // gives "choose|main-hall-diagnostic-01||False".
            var next = "choose|" + string.Join("|", nearby.Select(t => t.EntityId)) + "|" + string.Join("|", nearbyIncidents.Select(t => t.EntityId)) + "|" + NearSignal();
            if (next == signature) return; signature = next;
            content.Clear(); ArenaUI.Text("Nearby interactions", "heading", content);
            // Opening a cooperative terminal clears signature so RenderTerminal draws it; incident
            // terminals are handed to IncidentClientUI instead.
            foreach (var terminal in nearby) ArenaUI.Button(terminal.DisplayName, () => { opened = terminal; choosing = false; signature = ""; }, parent: content);
            foreach (var terminal in nearbyIncidents) ArenaUI.Button(terminal.DisplayName, () => { investigation.ShowTerminal(terminal); choosing = false; }, parent: content);
            if (NearSignal()) ArenaUI.Button("Signal Console", () => { SignalConsole.Current.OpenFromFocus(); choosing = false; }, parent: content);
            if (nearby.Length + nearbyIncidents.Length == 0 && !NearSignal()) ArenaUI.Text("Approach a station terminal to interact.", "muted", content);
        }
        void RenderTerminal()
        {
            // The diagnostic counts as fresh only while its expiry in Unix milliseconds is still
            // ahead; when it lapses the signature changes to "expired", which redraws the sheet
            // without the code.
            var fresh = owner.PrivateDiagnostic != null && owner.PrivateDiagnostic.ExpiresAtUnixMs > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Joins terminal id, task state, diagnostic and control mode so a change to any of
            // them rebuilds the sheet.
            var next = opened.EntityId + owner.TaskState + (fresh ? owner.PrivateDiagnostic.ToString() : "expired") + owner.Human;
            if (next == signature) return; signature = next;
            content.Clear(); ArenaUI.Text(opened.DisplayName, "heading", content);
            // With an empty task id, the overall progress status is shown instead of the task
            // status.
            var task = owner.TaskState; ArenaUI.Text("State · " + (task.TaskId.Length > 0 ? task.Status : owner.Progress.Status), "body", content);
            // Cancelling is offered only while the calibration waits for the diagnostic or for
            // authorization.
            if (task.Status == CalibrationStatus.AwaitingDiagnostic || task.Status == CalibrationStatus.AwaitingAuthorization)
                ArenaUI.Button("Cancel calibration", () => owner.Submit(new CancelCalibrationCommand { TaskId = task.TaskId, CorrelationId = Correlation(), MatchId = owner.Peers.MatchId }), "quiet", content);
            if (opened.Kind == CooperativeTerminalKind.Diagnostic)
            {
                // One start button per peer other than this actor, naming that peer as Technician.
                foreach (var peer in owner.Peers.Peers.Where(p => p.ActorId != Self))
                    ArenaUI.Button("Start with " + peer.DisplayName, () => owner.Submit(new StartCalibrationCommand { TechnicianActorId = peer.ActorId, CorrelationId = Correlation(), MatchId = owner.Peers.MatchId }), parent: content);
                // Anyone other than the coordinator sees only the start buttons.
                if (task.CoordinatorActorId != Self) return;
                ArenaUI.Button("Inspect private diagnostic", () => owner.Submit(new InspectDiagnosticCommand { TaskId = task.TaskId, CorrelationId = Correlation(), MatchId = owner.Peers.MatchId }), "primary", content);
                // The prepared message goes privately to the task's technician, carries the
                // authorization code and is scoped to the task id.
                if (fresh) { ArenaUI.Text("Your private authorization: " + owner.PrivateDiagnostic.AuthorizationCode, "body", content); ArenaUI.Button("Prepare private message", () => PrepareMessage(task.TechnicianActorId, owner.PrivateDiagnostic.AuthorizationCode, true, task.TaskId), parent: content); }
            }
            else
            {
                ArenaUI.Text("The assigned Technician must receive the Coordinator's private authorization.", "body", content);
                // The typed value lives in code, so it survives redraws until control leaves human
                // mode.
                ArenaUI.Field("Authorization", code, value => code = value, 64, content);
                ArenaUI.Button("Submit authorization", () => owner.Submit(new SubmitCalibrationCommand { TaskId = task.TaskId, AuthorizationCode = code, CorrelationId = Correlation(), MatchId = owner.Peers.MatchId }), "primary", content);
            }
        }
        /// <summary>
        /// Same reset as the Escape key in Update, raised through ArenaUI.
        /// </summary>
        void Escape() { chatOpen = choosing = false; opened = null; investigation.CloseTerminal(); SignalConsole.Current?.CloseFromFocus(); }
        /// <summary>
        /// Disposes the chat panel and detaches the elements, then nulls them so the next active
        /// Update rebuilds the whole UI.
        /// </summary>
        void OnDisable() { ArenaUI.EscapeRequested -= Escape; chat?.Dispose(); chat = null; foreach (var v in new[]{hud, toolbar, sheet, chatSheet}) v?.RemoveFromHierarchy(); hud=toolbar=sheet=chatSheet=null; }
        /// <summary>
        /// After the first cleanup has nulled the elements and chat, the repeated call finds
        /// nothing left to remove.
        /// </summary>
        void OnDestroy() => OnDisable();
    }
}
