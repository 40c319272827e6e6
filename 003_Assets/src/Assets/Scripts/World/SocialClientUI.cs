/*
 * Drives the local player's on-screen interface for a social-deduction match built on Unity UI
 * Toolkit. Each frame, Update reads the NetworkSocialMatch component on the same object, builds
 * the panels the first time the owning client is spawned in a social session, and then shows,
 * hides and redraws the HUD, action sheet, meeting ballot, debrief and out-of-play screens from a
 * SocialViewModel snapshot. Costly sections are rebuilt only when a signature string, or the
 * reference of the last rendered observation, changes. Buttons and the E, T and Escape keys send
 * protocol commands through owner.Submit, and vote results come back through PermittedEvent.
 * OnDisable unhooks events and removes the elements, so the next Update runs Build again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuabeTra.ActorProtocol.V1;
using Actor.Networking;
using Actor.Presentation;
using Actor.UI;
using Google.Protobuf;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Actor.World
{
    public sealed class SocialClientUI : MonoBehaviour
    {
        NetworkSocialMatch owner;
        NetworkCooperation communication;
        VisualElement hud, toolbar, actionSheet, actionList, meeting, meetingRoster, meetingMain, ballot;
        VisualElement candidateGrid, chatSheet, result, death, waiting, work;
        Label title, assignment, progress, countdown, cooldown, meetingTitle, meetingTime;
        Label voteStatus, workTime, inactiveHeading, inactiveBody;
        Button actionsButton, ready, messages, confirm, skip, meetingMessages;
        CommunicationPanel chat;
        ScrollView rosterScroll;
        VisualElement taskTrack, taskFill;
        AtmosphericArtCatalog crewArt;
        /// <summary>
        /// Keyed by actor id; holds each candidate's button and mark label so a change of selection
        /// restyles them in place. It is cleared and refilled whenever RenderMeeting rebuilds its
        /// structure.
        /// </summary>
        readonly Dictionary<string, (Button button, Label mark)> ballotChoices = new();
        /// <summary>
        /// The last observation objects drawn, compared with ReferenceEquals. A redraw happens only
        /// when the owner supplies a different instance, so changes made inside the same instance
        /// are not picked up.
        /// </summary>
        SocialWaitingPlayersObservation renderedWaiting;
        SocialMeetingObservation renderedMeeting;
        /// <summary>
        /// An empty signature means nothing has been drawn yet. Resetting one to "" forces the
        /// matching section to rebuild on the next frame.
        /// </summary>
        string renderedSelection, actionSignature = "", summarySignature = "", shownMeeting = "", feedbackSignature = "";
        bool renderedCanVote;
        SocialOwnTaskWorkObservation renderedWork;
        bool renderedSettled;
        TaskInstrument instrument;
        /// <summary>
        /// Ballot choice: null means nothing is chosen, "" means Skip, and any other value is the
        /// chosen actor id.
        /// </summary>
        string selection;
        /// <summary>
        /// Stays true from a successful vote Submit until a CastVote result event arrives or a new
        /// meeting id is seen. While it is true, the ballot is locked.
        /// </summary>
        bool detailsOpen, chatOpen, votePending, meetingChat;
        SocialPhase shownPhase;
        SocialLife shownLife;

        /// <summary>
        /// UTC Unix milliseconds, the same unit as the server-stamped fields it is compared with,
        /// such as KillReadyAtUnixMs and NotBeforeUnixMs.
        /// </summary>
        long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// Both components must sit on the same GameObject. Update bails and hides the UI while
        /// owner is null.
        /// </summary>
        void Awake()
        {
            owner = GetComponent<NetworkSocialMatch>();
            communication = GetComponent<NetworkCooperation>();
        }

        void Build()
        {
            // With no HUD layer, hud stays null and Update retries Build on every later frame.
            if (ArenaUI.HudLayer == null) return;
            crewArt = AtmosphericArtCatalog.Load();
            // Clearing the render caches makes the first pass after a rebuild redraw the work
            // panel, meeting, waiting roster, actions and summary.
            renderedWork = null;
            instrument = null; workTime = null; renderedWaiting = null; renderedMeeting = null;
            actionSignature = summarySignature = "";
            hud = ArenaUI.Panel("", "hud social-hud", ArenaUI.HudLayer);
            // Clearing leaves the HUD holding only the rows built below, whatever the Panel helper
            // put inside it.
            hud.Clear();
            var identity = ArenaUI.Element("social-hud-row", hud);
            title = ArenaUI.Text("", "social-hud-phase", identity);
            assignment = ArenaUI.Text("", "social-hud-assignment", identity);
            var stats = ArenaUI.Element("social-hud-row", hud);
            progress = ArenaUI.Text("", "social-hud-metric", stats);
            countdown = ArenaUI.Text("", "social-hud-metric social-hud-clock", stats);
            cooldown = ArenaUI.Text("", "social-hud-metric social-hud-cooldown", stats);
            taskTrack = ArenaUI.Element("shift-progress", hud);
            taskFill = ArenaUI.Element("shift-progress-fill", taskTrack);

            toolbar = ArenaUI.Element("hud-actions", ArenaUI.HudLayer);
            ready = ArenaUI.Button("Ready", () =>
                owner.Submit(new SocialReadyCommand { Context = owner.Context(), Ready = !owner.Own.Ready }), "primary", toolbar);
            // The action sheet and chat sheet never open together: opening either one closes the
            // other.
            actionsButton = ArenaUI.Button("E · Actions", () => { detailsOpen = !detailsOpen; chatOpen = false; }, "", toolbar);
            messages = ArenaUI.Button("T · Chat", () => { chatOpen = !chatOpen; detailsOpen = false; }, "", toolbar);
            ArenaUI.Button("Rules", ShowRules, "quiet", toolbar);

            actionSheet = ArenaUI.Panel("Tasks & nearby actions", "action-sheet", ArenaUI.ScreenLayer);
            work = ArenaUI.Element("participant", actionSheet);
            // The active-work block keeps its full height while the task list below scrolls. A
            // minHeight of 0 lets the ScrollView shrink inside the flex column instead of growing
            // to fit its content.
            work.style.flexShrink = 0;
            var actionViewport = new ScrollView();
            actionViewport.style.flexGrow = 1;
            actionViewport.style.minHeight = 0;
            actionSheet.Add(actionViewport);
            actionList = actionViewport.contentContainer;
            chatSheet = ArenaUI.Panel("Communications", "action-sheet", ArenaUI.ScreenLayer);
            // A single chat panel is created here. Update moves its Root between chatSheet and the
            // meeting's main column.
            chat = new CommunicationPanel(communication, chatSheet, true);

            meeting = ArenaUI.Element("panel full-screen meeting-screen", ArenaUI.ScreenLayer);
            var chrome = ArenaUI.Element("row spaced", meeting);
            meetingTitle = ArenaUI.Text("", "heading grow", chrome);
            meetingTime = ArenaUI.Text("", "eyebrow", chrome);
            meetingMessages = ArenaUI.Button("Messages", () => meetingChat = !meetingChat, "quiet", chrome);
            var columns = ArenaUI.Element("meeting-columns", meeting);
            rosterScroll = new ScrollView(ScrollViewMode.Vertical);
            rosterScroll.AddToClassList("meeting-roster");
            columns.Add(rosterScroll);
            meetingRoster = rosterScroll.contentContainer;
            meetingMain = ArenaUI.Element("meeting-main", columns);
            ballot = ArenaUI.Element("grow", meetingMain);
            var candidateScroll = new ScrollView(); candidateScroll.style.flexGrow = 1; ballot.Add(candidateScroll);
            candidateGrid = ArenaUI.Element("candidate-grid", candidateScroll);
            var footer = ArenaUI.Element("ballot-footer row", ballot);
            voteStatus = ArenaUI.Text("Select a participant or Skip.", "muted grow", footer);
            // Skip only stores "" as the selection. The ballot is sent only when Confirm is
            // pressed.
            skip = ArenaUI.Button("Skip", () => selection = "", "quiet gap", footer);
            confirm = ArenaUI.Button("Confirm ballot", ConfirmVote, "primary", footer);

            result = ArenaUI.Panel("Expedition complete", "full-screen debrief", ArenaUI.ScreenLayer);
            death = ArenaUI.Panel("", "death", ArenaUI.ScreenLayer);
            // The first Label under the death panel is used as its changeable heading.
            inactiveHeading = death.Q<Label>();
            inactiveBody = ArenaUI.Text("", "body", death);
            ArenaUI.Button("Return to rooms", Leave, "quiet", death);
            // The boarding roster lives inside the HUD, so it hides whenever the HUD hides.
            waiting = ArenaUI.Element("social-hud-roster", hud);

            // These subscriptions are undone in OnDisable. Because Build runs again after a
            // teardown, each Build adds exactly one handler.
            owner.PermittedEvent += OnEvent;
            ArenaUI.EscapeRequested += Escape;
        }

        void Update()
        {
            // Only the owning, spawned client in a social session that already has its own state
            // sees this UI. Every other instance hides all roots.
            if (!(owner != null && owner.IsSpawned && owner.IsOwner && owner.IsClient &&
                  SocialVisibilitySystem.IsSocial(owner.NetworkManager) && owner.HasOwnState))
            { SetVisible(false); return; }
            if (hud == null) Build();
            // Build may have bailed because the HUD layer was missing, so this re-check stops the
            // frame.
            if (hud == null) return;

            var vm = new SocialViewModel(owner, Now);
            // When own life changes to a non-alive state, any open modal and both sheets close so
            // a dead player is left with no action UI.
            if (shownLife != owner.Own.Life)
            {
                shownLife = owner.Own.Life;
                if (!vm.Alive) { ArenaUI.CloseModal(); detailsOpen = chatOpen = false; }
            }
            if (shownPhase != vm.Phase)
            {
                // A phase change invalidates the action signature and the meeting render, so both
                // redraw under the new phase's rules.
                shownPhase = vm.Phase; actionSignature = ""; renderedMeeting = null;
                // Meeting chat opens by default during Discussion and starts closed in every other
                // phase, which leaves the ballot in front during Voting.
                meetingChat = vm.Phase == SocialPhase.Discussion;
                if (vm.Meeting || vm.Terminal || !vm.Alive) { chatOpen = detailsOpen = false; ArenaUI.CloseModal(); }
                // The panel for the new phase slides in: the debrief when terminal, the meeting
                // screen during meetings, and the HUD otherwise.
                SettleIn(vm.Terminal ? result : vm.Meeting ? meeting : hud);
            }
            if (shownMeeting != owner.Meeting.MeetingId)
            {
                // A new meeting id discards the previous meeting's selection and pending vote
                // before anything is drawn.
                shownMeeting = owner.Meeting.MeetingId; selection = null; votePending = false; renderedMeeting = null;
            }

            var boarding = vm.Phase == SocialPhase.WaitingForPlayers;
            var spectator = owner.Own.Life == SocialLife.Spectator;
            title.text = boarding ? "Boarding" : spectator ? "Observing" : vm.Phase == SocialPhase.Exploration ? "Explore" : "Preparing";
            ArenaUI.Show(assignment, !boarding && !spectator);
            ArenaUI.Show(actionsButton, vm.Phase == SocialPhase.Exploration);
            title.tooltip = vm.Heading; assignment.text = vm.Assignment; assignment.tooltip = vm.Assignment;
            progress.text = boarding ? SeatRange() + " crew" : "Tasks " + owner.State.CrewTasksCompleted + "/" + owner.State.TaskThreshold;
            ArenaUI.Show(taskTrack, vm.Phase == SocialPhase.Exploration && owner.State.TaskThreshold != 0);
            // The guard prevents dividing by zero, and Clamp01 caps the bar. For example, 3 of 8
            // tasks gives 37.5%, and 10 of 8 gives 100%.
            if (owner.State.TaskThreshold > 0)
                taskFill.style.width = Length.Percent(100f * Mathf.Clamp01(owner.State.CrewTasksCompleted / (float)owner.State.TaskThreshold));
            countdown.text = boarding ? owner.Waiting.ReadyCount + "/" + owner.Waiting.Players.Count + " ready" : vm.Countdown;
            // && binds tighter than ||, so the label shows during any life-support emergency, or
            // else only for a human Impostor, who sees the kill cooldown there.
            var emergencyVisible = owner.Emergency.Active || owner.Own.Alignment == SocialAlignment.Impostor && vm.Human;
            cooldown.text = owner.Emergency.Active ? "LIFE SUPPORT · " + SocialViewModel.Seconds(owner.Emergency.EndsAtUnixMs, Now) + "s" : vm.Cooldown;
            cooldown.tooltip = cooldown.text;
            ArenaUI.Show(cooldown, emergencyVisible);
            // A toast fires only when the last action code differs from the one already shown.
            // Empty codes and non-human players get no toast.
            if (feedbackSignature != owner.LastAction)
            {
                feedbackSignature = owner.LastAction;
                if (vm.Human && !string.IsNullOrEmpty(feedbackSignature))
                    ArenaUI.Toast(Feedback(feedbackSignature));
            }

            ArenaUI.Show(hud, !vm.Meeting && !vm.Terminal);
            ArenaUI.Show(toolbar, !vm.Meeting && !vm.Terminal && vm.Alive && vm.Human);
            ArenaUI.Show(ready, vm.Phase == SocialPhase.WaitingForPlayers);
            ready.text = owner.Own.Ready ? "✓ Ready" : "Ready";
            ready.tooltip = owner.Own.Ready ? "Undo readiness" : "Confirm that you are ready to begin";
            ArenaUI.Show(actionSheet, detailsOpen && vm.Human && vm.Alive && vm.Phase == SocialPhase.Exploration);
            ArenaUI.Show(chatSheet, chatOpen && vm.Human && vm.Alive && !vm.Meeting && !vm.Terminal);
            ArenaUI.Show(meeting, vm.Meeting);
            ArenaUI.Show(result, vm.Terminal);
            // Unspecified life is excluded so the out-of-play screen stays hidden before the
            // server assigns a life state.
            var inactive = !vm.Alive && !vm.Meeting && !vm.Terminal && owner.Own.Life != SocialLife.Unspecified;
            ArenaUI.Show(death, inactive);
            if (inactive)
            {
                inactiveHeading.text = spectator ? "Expedition in progress" : "You are out of play";
                inactiveBody.text = spectator ? "The crew has already departed. Stay for the result or join another room." : "Your shift has ended. You can stay for the crew’s debrief.";
            }

            messages.text = "T · Chat" + (chat.Unread > 0 ? " (" + chat.Unread + ")" : "");
            // Passes whether chat is currently on screen (in a meeting with chat shown, or with
            // the chat sheet open) and whether this player is human and alive.
            chat.Tick((vm.Meeting && meetingChat) || chatOpen, vm.Human && vm.Alive);
            if (vm.Meeting)
            {
                // The parent checks move the one chat Root only when its location is wrong,
                // instead of re-adding it every frame.
                if (chat.Root.parent != meetingMain) meetingMain.Add(chat.Root);
                meetingTitle.text = vm.Heading; meetingTime.text = vm.Countdown;
                ArenaUI.Show(meetingMessages, vm.Phase == SocialPhase.Voting);
                // This button toggles the meeting screen between chat and ballot. It is shown only
                // during Voting, since Discussion keeps chat open.
                meetingMessages.text = meetingChat ? "Back to ballot" : "Messages" + (chat.Unread > 0 ? " (" + chat.Unread + ")" : "");
                ArenaUI.Show(rosterScroll, meetingChat);
                ArenaUI.Show(chat.Root, meetingChat);
                RenderMeeting(vm);
            }
            else
            {
                if (chat.Root.parent != chatSheet) chatSheet.Add(chat.Root);
                ArenaUI.Show(chat.Root, true);
            }
            if (vm.Terminal) RenderSummary();
            // Actions and work are drawn only while the sheet is open and the player is alive.
            // Their own caches keep them from rebuilding every frame.
            if (detailsOpen && vm.Alive)
            {
                RenderActions();
                RenderWork();
            }
            if (boarding) RenderWaiting();
            else if (renderedWaiting != null) { waiting.Clear(); renderedWaiting = null; }

            // Keyboard shortcuts are skipped for non-human or dead players, while ArenaUI reports
            // input as captured, with no keyboard, or while the window is unfocused.
            if (!vm.Human || !vm.Alive || ArenaUI.InputCaptured || Keyboard.current == null || !Application.isFocused) return;
            // T does nothing during meetings, and E works only during Exploration.
            if (Keyboard.current.tKey.wasPressedThisFrame && !vm.Meeting) { chatOpen = !chatOpen; detailsOpen = false; }
            if (Keyboard.current.eKey.wasPressedThisFrame && vm.Phase == SocialPhase.Exploration) { detailsOpen = !detailsOpen; chatOpen = false; }
            if (Keyboard.current.escapeKey.wasPressedThisFrame) detailsOpen = chatOpen = false;
        }

        /// <summary>
        /// A 180 ms slide upward into place: at t=0 the panel is 7 px low, and at t=1 it sits at 0.
        /// ReducedMotion is checked again on each step so the offset drops to 0 if the setting
        /// changes mid-animation.
        /// </summary>
        static void SettleIn(VisualElement panel)
        {
            if (ArenaUI.ReducedMotion) return;
            panel.experimental.animation.Start(0f, 1f, 180, (view, t) =>
                view.style.translate = new Translate(0, ArenaUI.ReducedMotion ? 0 : 7 * (1 - t), 0));
        }

        void RenderWaiting()
        {
            // The roster is redrawn only when a new Waiting object arrives. It lists at most the
            // first six players, and each tooltip gives ready or reconnecting status.
            if (ReferenceEquals(renderedWaiting, owner.Waiting)) return;
            renderedWaiting = owner.Waiting; waiting.Clear();
            foreach (var player in owner.Waiting.Players.Take(6))
            {
                var row = ArenaUI.Text((player.Ready ? "✓ " : "○ ") + player.DisplayName, "social-hud-player", waiting);
                row.tooltip = player.DisplayName + (player.Connected ? (player.Ready ? " · ready" : " · not ready") : " · reconnecting");
            }
        }

        void ShowRules()
        {
            // OpenModal may refuse and return null, in which case no rules are shown.
            var panel = ArenaUI.OpenModal("Expedition rules"); if (panel == null) return;
            ArenaUI.Text(SeatRange() + " players confirm readiness before assignments are made. Your alignment is private.", "body", panel);
            ArenaUI.Text("Crew win by completing " + owner.State.TaskThreshold + " station tasks or ejecting all Impostors. An Impostor wins by living parity or unrepaired life support.", "body", panel);
            // The cooldown is shown in seconds, for example 25000 ms as "25s".
            ArenaUI.Text("Eliminate cooldown: " + owner.State.KillCooldownMs / 1000f + "s. Physical range and line of sight are checked by the server.", "body", panel);
            ArenaUI.Text("Messages are player claims. Discuss what you observed, then confirm one final ballot or Skip.", "body", panel);
            ArenaUI.Button("How to play", ArenaUI.Tutorial, "quiet", panel);
        }

        /// <summary>
        /// Falls back to "4–6" when the minimum is not positive or the maximum is below it. For
        /// example, Min 5 and Max 8 give "5–8", while Min 0 gives "4–6".
        /// </summary>
        string SeatRange() => owner.Waiting.MinPlayers <= 0 || owner.Waiting.MaxPlayers < owner.Waiting.MinPlayers
            ? "4–6" : owner.Waiting.MinPlayers + "–" + owner.Waiting.MaxPlayers;

        /// <summary>
        /// The time line is recomputed on every call and written into the existing label. The panel
        /// itself is rebuilt only when the TaskWork instance changes or the settle moment passes,
        /// because the choice buttons' enabled state depends on it. Otherwise only the instrument
        /// clock advances.
        /// </summary>
        void RenderWork()
        {
            var state = owner.TaskWork;
            ArenaUI.Show(work, state.WorkId.Length > 0);
            // A maintenance hold counts down to the deadline. Other mechanics first count down to
            // NotBefore, then to the deadline.
            var time = state.Mechanic == SocialTaskMechanic.MaintenanceHold
                ? "Remain nearby · " + SocialViewModel.Seconds(state.DeadlineUnixMs, Now) + "s remaining"
                : Now < state.NotBeforeUnixMs
                    ? "Sampling / settling · ready in " + SocialViewModel.Seconds(state.NotBeforeUnixMs, Now) + "s"
                    : "Choose before the timer expires · " + SocialViewModel.Seconds(state.DeadlineUnixMs, Now) + "s";
            if (workTime != null) workTime.text = time;
            var settled = Now >= state.NotBeforeUnixMs;
            if (ReferenceEquals(renderedWork, state) && renderedSettled == settled) { instrument?.SetClock(Now); return; }
            renderedWork = state;
            renderedSettled = settled;
            work.Clear(); workTime = null; instrument = null;
            // An empty WorkId means no active work, so the panel stays hidden and empty.
            if (state.WorkId.Length == 0) return;
            // If the task is not found in the task list, TaskTitle uses its generic title and the
            // instrument gets a duration of 0.
            var task = owner.Tasks.Tasks.FirstOrDefault(t => t.TaskId == state.TaskId);
            ArenaUI.Text(TaskTitle(task), "heading", work);
            instrument = new TaskInstrument(state, task?.WorkDurationMs ?? 0);
            work.Add(instrument);
            instrument.SetClock(Now);
            workTime = ArenaUI.Text(time, "muted", work);
            if (state.Mechanic == SocialTaskMechanic.MaintenanceHold)
            {
                ArenaUI.Text("Hold position beside the terminal until the gauge fills.", "body", work);
                return;
            }
            if (state.StepCount > 1) ArenaUI.Text("Step " + state.StepIndex + " / " + state.StepCount, "muted", work);
            SocialTaskChoice[] choices;
            if (state.Mechanic == SocialTaskMechanic.CircuitCalibration)
            {
                ArenaUI.Text("Select the indicated circuit: " + state.RequiredChoice, "body", work);
                choices = new[] { SocialTaskChoice.Alpha, SocialTaskChoice.Beta, SocialTaskChoice.Gamma };
            }
            else
            {
                ArenaUI.Text("Sensor sample A: " + state.SampleA + " · B: " + (state.SampleBReady ? state.SampleB.ToString() : "sampling…"), "body", work);
                choices = new[] { SocialTaskChoice.Rising, SocialTaskChoice.Stable, SocialTaskChoice.Falling };
            }
            var row = ArenaUI.Element("row wrap", work);
            // Each choice is sent with the current StepRevision so it applies to the step it was
            // shown for. Buttons stay disabled until the settle time passes and, for sensor
            // observation, until sample B is ready.
            foreach (var choice in choices)
                ArenaUI.Button(choice.ToString(), () => owner.Submit(new SocialTaskStepCommand
                {
                    Context = owner.Context(), WorkId = state.WorkId, StepRevision = state.StepRevision, Choice = choice
                }), "grow", row).SetEnabled(Now >= state.NotBeforeUnixMs && (state.Mechanic != SocialTaskMechanic.SensorObservation || state.SampleBReady));
        }

        /// <summary>
        /// Known room ids map to display names. Any other id only has hyphens turned into spaces,
        /// so "cargo-bay" becomes "cargo bay".
        /// </summary>
        static string RoomName(string id) => id switch
        {
            "main-hall" => "Main Hall", "engineering" => "Engineering", "security" => "Security",
            "reactor" => "Reactor", "storage" => "Storage", _ => id.Replace('-', ' ')
        };

        /// <summary>
        /// Any mechanic other than circuit calibration or sensor observation is titled "Maintain
        /// station".
        /// </summary>
        static string TaskTitle(SocialTask task) => task == null ? "Current station work" :
            (task.Mechanic == SocialTaskMechanic.CircuitCalibration ? "Calibrate circuits" :
             task.Mechanic == SocialTaskMechanic.SensorObservation ? "Observe sensors" : "Maintain station") + " · " + RoomName(task.RoomId);

        /// <summary>
        /// For example, a SampleDelayMs of 3000 reads "Compare two samples 3s apart".
        /// </summary>
        static string TaskInstruction(SocialTask task) => task.Mechanic switch
        {
            SocialTaskMechanic.CircuitCalibration => task.StepCount + " interlocked circuit selections",
            SocialTaskMechanic.SensorObservation => "Compare two samples " + task.SampleDelayMs / 1000f + "s apart",
            _ => "Remain beside the panel for " + task.WorkDurationMs / 1000f + "s"
        };

        /// <summary>
        /// Maps server action and win-reason codes to text, with several synonyms sharing a
        /// message. Unknown codes have underscores turned into spaces, so "door_locked" becomes
        /// "door locked", and null becomes "".
        /// </summary>
        static string Feedback(string code) => code switch
        {
            "ready_updated" => "Readiness updated.", "task_step_completed" => "Contact accepted.", "vote_recorded" => "Ballot recorded.",
            "meeting_started" => "Crew assembly called.", "out_of_range" => "Move closer to interact.",
            "not_visible" => "That target is no longer in sight.", "kill_cooldown" => "Eliminate is still cooling down.",
            "work_started" => "Work started. Stay near the panel.", "work_completed" or "task_completed" => "Station work complete.",
            "crew_tasks" => "Crew completed the required station work", "crew_parity" or "impostor_parity" => "Impostor reached parity",
            "impostor_eliminated" => "The Impostor was eliminated", "timeout" or "match_timeout" => "The expedition timer expired",
            "all_crew_eliminated" => "Crew were eliminated", "waiting_timeout" => "Not enough ready participants",
            "all_players_lost" => "The expedition ended after all participants disconnected",
            "tasks_completed" => "Crew completed the required station work", "parity" => "Impostor reached parity",
            "impostors_eliminated" => "The Impostor was eliminated", "sabotage_expired" => "Life support failed",
            _ => (code ?? "").Replace('_', ' ')
        };

        /// <summary>
        /// Measures from the centre of this player's capsule collider to a world point. All range
        /// checks in RenderActions use it.
        /// </summary>
        float Distance(float x, float y) => Vector2.Distance(GetComponent<CapsuleCollider2D>().bounds.center, new Vector2(x, y));

        void RenderActions()
        {
            var world = owner.CaptureWorld();
            // The signature joins task, own and emergency revisions, the active work id, kill
            // readiness, and an in-range flag for each interactable, body and actor. Walking into
            // or out of range flips one flag, for example "t1True" to "t1False", which forces a
            // rebuild.
            var signature = owner.Tasks.ServerRevision + "|" + owner.Own.ServerRevision + "|" + owner.ActiveWorkId + "|" + owner.Emergency.ServerRevision + "|" + (owner.Own.KillReadyAtUnixMs <= Now) + "|" +
                string.Join("|", world.Interactables.Select(t => t.EntityId + (Distance(t.X, t.Y) <= t.Radius))) + "|" +
                string.Join("|", world.Bodies.Select(b => b.BodyId + (Distance(b.X, b.Y) <= owner.State.BodyReportDistance))) + "|" +
                string.Join("|", world.Actors.Select(a => a.ActorId + (Distance(a.X, a.Y) <= owner.State.KillDistance)));
            if (signature == actionSignature) return;
            actionSignature = signature;
            actionList.Clear();
            if (owner.ActiveWorkId.Length > 0) ArenaUI.Button("Cancel current work", () => owner.Submit(new SocialCancelWorkCommand { Context = owner.Context(), WorkId = owner.ActiveWorkId }), "quiet", actionList);
            foreach (var terminal in world.Interactables)
            {
                // Terminals out of their own radius offer nothing.
                if (Distance(terminal.X, terminal.Y) > terminal.Radius) continue;
                if (terminal.Kind == "meeting")
                    ArenaUI.Button("Call meeting · console", () => owner.Submit(new SocialCallMeetingCommand { Context = owner.Context() }), "", actionList);
                if (terminal.Kind == "life-support")
                {
                    // Repair is offered only to Crew during an active emergency, and sabotage only
                    // to an Impostor when no emergency is running.
                    if (owner.Emergency.Active && owner.Own.Alignment == SocialAlignment.Crew)
                        ArenaUI.Button("Repair life support", () => owner.Submit(new SocialRepairEmergencyCommand { Context = owner.Context(), EmergencyId = owner.Emergency.EmergencyId }), "primary", actionList);
                    if (!owner.Emergency.Active && owner.Own.Alignment == SocialAlignment.Impostor)
                        ArenaUI.Button("Sabotage life support", () => owner.Submit(new SocialSabotageCommand { Context = owner.Context(), TerminalEntityId = terminal.EntityId }), "danger", actionList);
                }
            }
            // Every visible body is listed, but its report button is enabled only within
            // BodyReportDistance.
            foreach (var body in world.Bodies)
                ArenaUI.Button("Report body · " + body.VictimDisplayName, () => owner.Submit(new SocialReportBodyCommand { Context = owner.Context(), BodyId = body.BodyId }), "danger", actionList)
                    .SetEnabled(Distance(body.X, body.Y) <= owner.State.BodyReportDistance);
            // An Impostor gets one button per actor, enabled only within KillDistance once the
            // kill cooldown has passed.
            if (owner.Own.Alignment == SocialAlignment.Impostor)
                foreach (var actor in world.Actors)
                    ArenaUI.Button("Eliminate nearby · " + actor.DisplayName, () => owner.Submit(new SocialKillCommand { Context = owner.Context(), TargetActorId = actor.ActorId }), "danger", actionList)
                        .SetEnabled(Distance(actor.X, actor.Y) <= owner.State.KillDistance && owner.Own.KillReadyAtUnixMs <= Now);
            // While work is active, only the cancel and contextual actions appear, not the task
            // list.
            if (owner.ActiveWorkId.Length > 0) return;
            HashSet<string> nearby = world.Interactables.Where(t => Distance(t.X, t.Y) <= t.Radius).Select(t => t.EntityId).ToHashSet();
            bool anyNearby = false;
            // OrderByDescending on a bool puts true first, so incomplete tasks at terminals in
            // range come first. The sort is stable, so the rest keep their list order.
            foreach (var task in owner.Tasks.Tasks.OrderByDescending(task => !task.Completed && nearby.Contains(task.TerminalEntityId)))
            {
                var row = ArenaUI.Element("participant task-row", actionList);
                ArenaUI.Text(TaskTitle(task), "task-name", row);
                ArenaUI.Text(task.Completed ? "✓ Complete" : TaskInstruction(task), "muted", row);
                if (!task.Completed && nearby.Contains(task.TerminalEntityId))
                {
                    anyNearby = true;
                    ArenaUI.Button("Work at terminal", () => owner.Submit(new SocialWorkTaskCommand
                    {
                        Context = owner.Context(), TaskId = task.TaskId
                    }), "primary", row);
                }
            }
            // The hint appears only when incomplete tasks exist and none of them is at a nearby
            // terminal.
            if (!anyNearby && owner.Tasks.Tasks.Any(task => !task.Completed))
                ArenaUI.Text("Approach a terminal to begin work.", "muted", actionList);
        }

        void RenderMeeting(SocialViewModel vm)
        {
            var voting = vm.Phase == SocialPhase.Voting;
            // Once the server records this player's ballot, the selection follows it ("" for Skip)
            // and the pending flag clears.
            if (owner.Meeting.OwnBallotSubmitted) { selection = owner.Meeting.OwnSkip ? "" : owner.Meeting.OwnCandidateActorId; votePending = false; }
            // During Voting the ballot shows only when meeting chat is off. During VoteResolution
            // it always shows so the tally can be read.
            ArenaUI.Show(ballot, (voting && !meetingChat) || vm.Phase == SocialPhase.VoteResolution);
            var canVote = vm.Human && vm.Alive && !owner.Meeting.OwnBallotSubmitted && !votePending;
            // The roster and grid are rebuilt only for a new meeting object or a change in voting
            // eligibility. Selection changes only restyle the existing buttons.
            var structure = !ReferenceEquals(renderedMeeting, owner.Meeting) || renderedCanVote != canVote;
            if (structure)
            {
                renderedMeeting = owner.Meeting; renderedCanVote = canVote;
                meetingRoster.Clear(); candidateGrid.Clear(); ballotChoices.Clear();
                foreach (var person in owner.Meeting.Participants)
                {
                    var row = ArenaUI.Element("participant row", meetingRoster);
                    AddCrewMark(row, person.ActorId);
                    var copy = ArenaUI.Element("grow", row);
                    ArenaUI.Text(person.DisplayName, "body", copy).tooltip = person.DisplayName;
                    ArenaUI.Text(person.Life.ToString(), "muted", copy);
                    if (voting)
                    {
                        // Child elements ignore picking so clicks anywhere on the card reach the
                        // button. Only participants who are alive can be chosen.
                        var choice = ArenaUI.Button("", () => selection = person.ActorId, "candidate", candidateGrid);
                        AddCrewMark(choice, person.ActorId);
                        var contents = ArenaUI.Element("grow", choice);
                        contents.pickingMode = PickingMode.Ignore;
                        ArenaUI.Text(person.DisplayName, "ballot-name", contents).pickingMode = PickingMode.Ignore;
                        ArenaUI.Text(person.Life.ToString(), "ballot-life", contents).pickingMode = PickingMode.Ignore;
                        var mark = ArenaUI.Text("", "ballot-mark", choice);
                        mark.pickingMode = PickingMode.Ignore;
                        ballotChoices[person.ActorId] = (choice, mark);
                        choice.tooltip = person.DisplayName;
                        choice.SetEnabled(canVote && person.Life == SocialLife.Alive);
                    }
                }
                // A non-empty Resolution adds the tally. An empty candidate id stands for Skip,
                // and counts read "1 vote" or "2 votes".
                if (owner.Meeting.Resolution.Length > 0)
                {
                    var tally = ArenaUI.Element("tally-sheet", candidateGrid);
                    ArenaUI.Text(owner.Meeting.Resolution == "ejected" ? Name(owner.Meeting.EjectedActorId) + " was ejected." : "No one was ejected.", "heading", tally);
                    foreach (var item in owner.Meeting.Result)
                    {
                        var row = ArenaUI.Element("row tally-row", tally);
                        ArenaUI.Text(item.CandidateActorId.Length == 0 ? "Skip" : Name(item.CandidateActorId), "grow ballot-name", row);
                        ArenaUI.Text(item.Votes + (item.Votes == 1 ? " vote" : " votes"), "tally-count", row);
                    }
                }
            }
            if (structure || renderedSelection != selection)
            {
                renderedSelection = selection;
                foreach (var entry in ballotChoices)
                {
                    var active = entry.Key == selection;
                    entry.Value.button.EnableInClassList("selected", active);
                    entry.Value.mark.text = active ? "●" : "○";
                }
            }
            ArenaUI.Show(confirm.parent, voting);
            // The Skip button is highlighted when the selection is "".
            skip.SetEnabled(voting && canVote); skip.EnableInClassList("selected", selection == "");
            voteStatus.text = owner.Meeting.OwnBallotSubmitted ? "Your ballot is final." :
                votePending ? "Submitting ballot…" : selection == null ? "Select a participant or Skip." : "Selected: " + (selection.Length == 0 ? "Skip" : Name(selection));
            // Skip counts as a selection, so Confirm is enabled once anything is chosen and the
            // player can vote.
            confirm.SetEnabled(voting && canVote && selection != null);
        }

        void AddCrewMark(VisualElement parent, string actorId)
        {
            // The mark is skipped when art is missing, the actor has no cosmetic, or the index
            // falls outside identityMarks.
            if (crewArt == null || !SocialAvatarArt.TryCosmetic(actorId, out var marking) ||
                marking < 0 || marking >= crewArt.identityMarks.Length) return;
            var stitch = ArenaUI.Element("crew-stitch", parent);
            stitch.pickingMode = PickingMode.Ignore;
            stitch.style.backgroundImage = new StyleBackground(crewArt.identityMarks[marking]);
            stitch.style.unityBackgroundImageTintColor = SocialAvatarArt.Fabric(marking);
        }

        /// <summary>
        /// Names come from the meeting's participants first, then from the chat system's display
        /// name.
        /// </summary>
        string Name(string actor) => owner.Meeting.Participants.FirstOrDefault(p => p.ActorId == actor)?.DisplayName ?? communication.DisplayName(actor);

        void ConfirmVote()
        {
            if (selection == null || votePending || owner.Meeting.OwnBallotSubmitted || owner.State.Phase != SocialPhase.Voting) return;
            // votePending takes Submit's return value, so a send that returns false leaves the
            // ballot unlocked for another try.
            votePending = owner.Submit(new SocialCastVoteCommand { Context = owner.Context(), MeetingId = owner.Meeting.MeetingId, CandidateActorId = selection, Skip = selection.Length == 0 });
        }

        void OnEvent(IMessage value)
        {
            // Only CastVote results matter here. Any result clears the pending flag, and a
            // rejection shows its reason code. After an accepted vote, OwnBallotSubmitted locks
            // the ballot.
            if (value is SocialActionResultEvent result && result.Action == SocialAction.CastVote)
            {
                votePending = false;
                if (!result.Accepted) ArenaUI.Toast("Ballot rejected: " + result.ReasonCode);
            }
        }

        void RenderSummary()
        {
            // The debrief is built once per MatchId, and later frames return early.
            var summary = owner.Postgame.Summary; if (summary == null || summary.MatchId == summarySignature) return;
            summarySignature = summary.MatchId; result.Clear();
            // An Unspecified winning side is shown as a match with no winner, and every row reads
            // "No team result".
            var unresolved = summary.WinningSide == SocialAlignment.Unspecified;
            ArenaUI.Text(unresolved ? "Expedition ended · no winner" : summary.WinningSide + " victory", "title", result);
            ArenaUI.Text(Feedback(summary.WinReason) + " · " + summary.DurationMs / 1000 + "s", "muted", result);
            var scroll = new ScrollView(); scroll.style.flexGrow = 1; result.Add(scroll);
            foreach (var player in summary.Players)
            {
                var row = ArenaUI.Element("row tally-row", scroll);
                var copy = ArenaUI.Element("grow", row);
                ArenaUI.Text(player.DisplayName, "ballot-name", copy).tooltip = player.DisplayName;
                ArenaUI.Text(SocialViewModel.AssignmentLabel(player.Alignment, player.Duty), "ballot-life", copy);
                var outcome = ArenaUI.Element("crew-outcome", row);
                ArenaUI.Text(unresolved ? "No team result" : player.TeamWon ? "Team won" : "Team lost", "tally-count", outcome);
                ArenaUI.Text(player.Survived ? "Survived" : player.Life.ToString(), "ballot-life", outcome);
            }
            ArenaUI.Text(summary.Kills + " eliminations · " + summary.BodyReports + " reports · " + summary.Meetings + " meetings · " + summary.Votes + " ballots", "muted", result);
            var actions = ArenaUI.Element("row", result);
            // If no lobby view is present, the button does nothing.
            ArenaUI.Button("New expedition", () => { UnityEngine.Object.FindAnyObjectByType<Actor.Lobby.LobbyMenuView>()?.RequestFreshRound(); }, "primary grow gap", actions);
            ArenaUI.Button("Return to rooms", Leave, "grow", actions);
        }

        void Escape()
        {
            detailsOpen = chatOpen = false;
            // Escape closes both sheets, and during Voting it also switches the meeting screen
            // from chat back to the ballot.
            if (owner.State.Phase == SocialPhase.Voting) meetingChat = false;
        }
        static void Leave() => UnityEngine.Object.FindAnyObjectByType<Actor.Lobby.LobbyMenuView>()?.Leave();
        void SetVisible(bool visible)
        {
            // Only the top-level roots are toggled. The waiting roster and chat follow their
            // parents.
            foreach (var root in new[] { hud, toolbar, actionSheet, chatSheet, meeting, result, death })
                ArenaUI.Show(root, visible);
        }

        void OnDisable()
        {
            // Removing handlers that are not attached does nothing, so running this again from
            // OnDestroy finds the events and chat already cleared.
            ArenaUI.EscapeRequested -= Escape;
            if (owner != null) owner.PermittedEvent -= OnEvent;
            chat?.Dispose(); chat = null;
            foreach (var root in new[] { hud, toolbar, actionSheet, chatSheet, meeting, result, death }) root?.RemoveFromHierarchy();
            // Nulling hud makes the next Update after re-enabling call Build again.
            hud = toolbar = actionSheet = chatSheet = meeting = result = death = null;
        }

        void OnDestroy() => OnDisable();
    }
}
