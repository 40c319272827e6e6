/*
 * Runs the networked side of the village crafting benches and the online lobby screen. On the
 * host, a Worker record per remote peer holds that player's bench progress. Incoming craft
 * commands and each frame's step swap that progress into the shared `work` field through
 * AtNetBench, so the single-player craft code runs on the peer's behalf, and then restore it.
 * Other players only send key edges and held-key masks, receive a snapshot of their own bench
 * state each time, and animate locally between snapshots; NetWriteCraftState and NetReadCraftState
 * must keep the same field order. The lobby half reads input for, and draws, the room list, text
 * fields and room controls of a non-authority session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace Actor.Presentation
{
    public sealed partial class FordVillage : MonoBehaviour
    {
        /// <summary>
        /// Runs once after the first scene loads, and acts only when the command line has the flag
        /// followed by another argument. That argument is resolved to a full path and handed to
        /// CaptureOnlineViews on the first FordVillage found. If the flag is the last argument,
        /// nothing happens.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void StartOnlinePhotographs()
        {
            var arguments = Environment.GetCommandLineArgs();
            var argument = Array.IndexOf(arguments, "--ford-screen-proof");
            if (argument < 0 || argument + 1 >= arguments.Length) return;
            var village = FindFirstObjectByType<FordVillage>();
            if (village) village.StartCoroutine(village.CaptureOnlineViews(Path.GetFullPath(arguments[argument + 1])));
        }

        /// <summary>
        /// A Worker kept after Close has a null bench, so that peer no longer counts as crafting.
        /// </summary>
        private bool NetCrafting(int peer) { return netWorkers.TryGetValue(peer, out var w) && w.progress.bench != null; }

        private void NetReleaseBench(int peer)
        {
            // Only the authority keeps per-peer workers, so other roles skip the removal.
            if (NetAuthority) netWorkers.Remove(peer);
        }

        /// <summary>
        /// Clears every remote worker, the local progress and the client input echo, so no bench,
        /// held mask or played note carries into the next session.
        /// </summary>
        private void NetResetCraft()
        {
            netWorkers.Clear();
            work = new WorkProgress();
            netHadBench = false; netLastHeld = 0; netAudibleNote = -1;
            CraftConsumesInput = false;
        }

        /// <summary>
        /// Runs task inside the peer's context from WithNetPeer, with `work` pointing at that
        /// worker's progress, so craft code written against `work` acts for that peer. The finally
        /// block restores the host's own progress and workTarget even if task throws, because
        /// FindWorksite inside a task can change workTarget.
        /// </summary>
        private void AtNetBench(int peer, Worker worker, Action task)
        {
            WithNetPeer(peer, () =>
            {
                var own = work; var site = workTarget;
                try { work = worker.progress; task(); }
                finally { work = own; workTarget = site; }
            });
        }

        /// <summary>
        /// Reads one command byte, plus two more for Controls. River opens a bench, while Close,
        /// Help and Controls act only on a bench the peer already has open.
        /// </summary>
        private void NetCraftCommand(int peer, BinaryReader reader)
        {
            var message = (WorkMessage)reader.ReadByte();
            if (message == WorkMessage.River)
            {
                // Opening is refused if the peer may not act, a council is active, the watch is
                // finished, or the peer already has a bench.
                if (!NetMayAct(peer) || CouncilActive || WatchFinished || NetCrafting(peer)) return;
                // The worker record is created on first use and reused by later openings.
                if (!netWorkers.TryGetValue(peer, out var worker)) netWorkers[peer] = worker = new Worker();
                AtNetBench(peer, worker, () =>
                {
                    // The worksite search runs in the peer's context, so nearness and target
                    // reflect where that peer stands.
                    FindWorksite(craftTime);
                    if (!CraftNear || !ResidentCanAct(localResident)) return;
                    // A bench already held by any worker, compared by reference, cannot be opened
                    // by a second peer.
                    foreach (var other in netWorkers.Values)
                        if (other.progress.bench == workTarget) return;
                    // Clears the held mask so keys reported before opening don't act on the new
                    // work.
                    worker.held = 0;
                    BeginWork(workTarget);
                });
                return;
            }
            if (!netWorkers.TryGetValue(peer, out var hand) || hand.progress.bench == null) return;
            // Close comes before the council and watch checks, so it is honoured even during a
            // council or after the watch ends.
            if (message == WorkMessage.Close) { hand.progress.bench = null; hand.held = 0; return; }
            if (CouncilActive || WatchFinished || !NetMayAct(peer)) return;
            if (message == WorkMessage.Help) { hand.progress.workHelp = !hand.progress.workHelp; hand.held = 0; return; }
            if (message != WorkMessage.Controls) return;
            var pressed = (CraftButtons)reader.ReadByte();
            var held = (CraftHeld)reader.ReadByte();
            // A buttons byte above 127 or a held byte above 7 rejects the whole message, and
            // neither value is applied.
            if ((byte)pressed > 127 || (byte)held > 7) return;
            hand.held = held;
            // Button edges are applied once with zero elapsed time; the held mask is stored and
            // applied on every host frame in NetCraftFrame.
            AtNetBench(peer, hand, () => StepWork(0f, pressed, held));
        }

        // The host carries every private worker's key state
        private void NetCraftFrame(float time, float dt, bool allowInput)
        {
            // The host steps every remote worker and returns early. Other players predict their
            // own display, then read and send keys.
            craftTime = time;
            if (NetAuthority)
            {
                PrepareCraftProofDoors();
                foreach (var entry in netWorkers)
                {
                    var worker = entry.Value;
                    var site = worker.progress.bench;
                    if (site == null) continue;
                    // Clearing the bench ends the peer's session but keeps its Worker for reuse.
                    if (CouncilActive || WatchFinished || !NetMayAct(entry.Key)) { worker.progress.bench = null; continue; }
                    AtNetBench(entry.Key, worker, () =>
                    {
                        // The peer is dropped from the bench in wolf form, while changing shape,
                        // when it cannot act, or when its feet are more than 32 units from the
                        // bench door. The squared distance is compared with 1024, so no square
                        // root is taken.
                        if (wolfForm || ChangingShape || !ResidentCanAct(localResident) || (feet - site.door).sqrMagnitude > 32f * 32f)
                        {
                            worker.progress.bench = null; return;
                        }
                        // Elapsed time is capped at 0.1 s, so a long stall advances work by at
                        // most that much; edges are 0 here because they arrive only through
                        // commands.
                        StepWork(Mathf.Min(dt, 0.1f), 0, worker.held);
                    });
                }
                return;
            }
            FindWorksite(time);
            DrawBelfry(time);
            CraftConsumesInput = CraftOpen;
            AdvanceWorkDisplay(dt);
            VerifyCraftFromClient();
            // While a craft receipt exists, no input is read or sent.
            if (craftReceipt != null) return;
            var keyboard = Keyboard.current;
            // Without an open bench the echo state resets, so the next opening starts with nothing
            // held and no note played.
            if (!CraftOpen) { netHadBench = false; netLastHeld = 0; netAudibleNote = -1; }
            if (!allowInput || OnlineMenuOpen || CouncilActive)
            {
                if (!CraftOpen) return;
                if (!netHadBench) { netHadBench = true; netLastHeld = 0; }
                // When input is blocked during an open bench, a single release is sent if keys
                // were last reported held, so the host stops stepping with stale keys.
                if (netLastHeld != 0) SendToolKeys(0, 0);
                return;
            }
            if (!CraftOpen)
            {
                // The G key asks the host to open the nearby bench; the open itself arrives later
                // in a snapshot.
                if (keyboard != null && !OnlineMenuOpen && !CouncilActive && CraftNear && keyboard.gKey.wasPressedThisFrame)
                    NetSendCommand(CraftCommand, w => w.Write((byte)WorkMessage.River));
                return;
            }
            if (!netHadBench) { netHadBench = true; netLastHeld = 0; }
            // Losing window focus, except in batch mode, also releases held keys.
            if (CouncilActive || keyboard == null || OnlineMenuOpen || (!Application.isFocused && !Application.isBatchMode))
            {
                if (netLastHeld != 0) SendToolKeys(0, 0);
                return;
            }
            // A click maps to a panel button index: 2 acts as Close and 1 as Help.
            int touched = Mouse.current?.leftButton.wasPressedThisFrame == true ? WorkPanelButton() : -1;
            if (keyboard.escapeKey.wasPressedThisFrame || touched == 2)
                NetSendCommand(CraftCommand, w => w.Write((byte)WorkMessage.Close));
            else if (keyboard.hKey.wasPressedThisFrame || touched == 1)
                NetSendCommand(CraftCommand, w => w.Write((byte)WorkMessage.Help));
            else
            {
                var held = ReadCraftHeld(keyboard);
                var buttons = ReadCraftButtons(keyboard);
                // A message goes out only when an edge fired or the held mask changed; otherwise
                // the host keeps using the last mask it received.
                if (buttons != 0 || held != netLastHeld) SendToolKeys(buttons, held);
                // On trade 4 benches, the chime for the pattern entry at ListeningNote plays once
                // each time the note index changes; -1 means no note.
                if (!work.workHelp && work.bench.trade == 4)
                {
                    int note = ListeningNote;
                    if (note >= 0 && note != netAudibleNote) PlayChime(work.pattern[note]);
                    netAudibleNote = note;
                }
            }
        }

        /// <summary>
        /// Predicts between snapshots by advancing workAge, and on trade 0 while Pour is held, the
        /// measure. For example, dt 0.05 with workAge 0 gives sin 0, a rate of 0.39 and a measure
        /// gain of 0.0195. Each step is clamped to 0.1 s.
        /// </summary>
        private void AdvanceWorkDisplay(float dt)
        {
            if (work.bench == null || work.workHelp) return;
            work.workAge += Mathf.Clamp(dt, 0f, 0.1f);
            if (work.bench.trade == 0 && (netLastHeld & CraftHeld.Pour) != 0)
                work.measure = Mathf.Clamp01(work.measure + Mathf.Min(dt, 0.1f) * (0.39f + 0.06f * Mathf.Sin(work.workAge * 2f)));
            // Right minus Left gives -1, 0 or 1; holding both gives 0.
            if (work.bench.trade == 3)
                AdvanceSluice(((netLastHeld & CraftHeld.Right) != 0 ? 1 : 0) - ((netLastHeld & CraftHeld.Left) != 0 ? 1 : 0), work.workAge);
        }

        private void SendToolKeys(CraftButtons edges, CraftHeld held)
        {
            // Recorded before sending, so the next frame compares against what was actually sent.
            netLastHeld = held;
            NetSendCommand(CraftCommand, w =>
            {
                w.Write((byte)WorkMessage.Controls); w.Write((byte)edges); w.Write((byte)held);
            });
        }

        /// <summary>
        /// Writes the shared bridge, bell and worksite state, then the requesting peer's own
        /// progress. Deadlines go out as seconds remaining from craftTime, clamped at 0, and the
        /// reader adds them to its own clock.
        /// </summary>
        private void NetWriteCraftState(int peer, BinaryWriter w)
        {
            w.Write(bridgeMended);
            w.Write(Math.Max(0f, bellUntil - craftTime));
            foreach (var site in worksites)
            {
                w.Write(site.orders); w.Write((byte)site.flour);
                w.Write(Math.Max(0f, site.ready - craftTime));
            }
            // A peer with no worker gets an empty notice, zero time and index -1, and nothing
            // after the index is written.
            netWorkers.TryGetValue(peer, out var worker);
            var you = worker?.progress;
            w.Write(you?.workNotice ?? "");
            w.Write(Math.Max(0f, (you?.noticeUntil ?? 0f) - craftTime));
            int index = you?.bench == null ? -1 : worksites.IndexOf(you.bench);
            w.Write((short)index);
            if (index < 0) return;
            // The byte casts below match the ReadByte calls in NetReadCraftState.
            w.Write(you.workAge); w.Write(you.measure); w.Write(you.oilMark);
            w.Write(you.millGate); w.Write(you.grist); w.Write(you.replayFrom);
            w.Write(you.millSeed); w.Write(you.millHandle); w.Write(you.millTick);
            w.Write((byte)you.stage); w.Write((byte)you.choice); w.Write((byte)you.cutCount);
            w.Write((byte)you.cutLength); w.Write(you.hintUntil); w.Write(you.struckAt);
            w.Write((byte)you.lastBell); w.Write(you.pouring); w.Write(you.timberBow); w.Write(you.workHelp);
            w.Write(you.workHint ?? "");
            WriteCuts(w, you.pattern); WriteCuts(w, you.cut);
            WriteCuts(w, you.herbWanted); WriteCuts(w, you.herbIn); WriteCuts(w, you.mortise);
        }

        /// <summary>
        /// Writes one byte per element with no length prefix, so the reader's array must have the
        /// same length.
        /// </summary>
        private static void WriteCuts(BinaryWriter w, int[] values)
        {
            foreach (var value in values) w.Write((byte)value);
        }

        /// <summary>
        /// Fills the existing array in place; its length decides how many bytes are consumed.
        /// </summary>
        private static void ReadCuts(BinaryReader r, int[] values)
        {
            for (int i = 0; i < values.Length; i++) values[i] = r.ReadByte();
        }

        private void NetReadCraftState(BinaryReader r)
        {
            // craftTime is reset to local level time, so the remaining times received become local
            // deadlines.
            float now = Time.timeSinceLevelLoad; craftTime = now;
            bool mended = r.ReadBoolean();
            // Bridge tiles and art change only when the mended flag flips, not on every snapshot.
            if (bridgeMended != mended)
            {
                bridgeMended = mended;
                // Each trail cell gets its stored tile when mended and 0 when broken.
                foreach (var cell in bridgeTrail) trail[cell.Item1] = mended ? cell.Item2 : (byte)0;
                SetDrawing(bridgeArt, library["RepairBridge"].Find(mended ? "Repaired" : "Broken").frames[0]);
            }
            // Zero remaining means no bell; a positive value becomes now plus that value.
            float bell = r.ReadSingle(); bellUntil = bell > 0f ? now + bell : 0f;
            foreach (var site in worksites)
            {
                site.orders = r.ReadInt32(); site.flour = r.ReadByte();
                float wait = r.ReadSingle(); site.ready = wait > 0f ? now + wait : 0f;
            }
            // A zero remaining time gives noticeUntil equal to now, so the notice has already
            // expired.
            work.workNotice = r.ReadString(); work.noticeUntil = now + r.ReadSingle();
            int bench = r.ReadInt16();
            // Only -1 through Count-1 are accepted, and any other index aborts the read before the
            // bench is touched.
            if (bench < -1 || bench >= worksites.Count) throw new InvalidDataException("Unknown workshop");
            work.bench = bench < 0 ? null : worksites[bench];
            if (work.bench == null) return;
            work.workAge = r.ReadSingle(); work.measure = r.ReadSingle(); work.oilMark = r.ReadSingle();
            work.millGate = r.ReadSingle(); work.grist = r.ReadSingle(); work.replayFrom = r.ReadSingle();
            work.millSeed = r.ReadSingle(); work.millHandle = r.ReadSingle(); work.millTick = r.ReadInt32();
            work.stage = r.ReadByte(); work.choice = r.ReadByte(); work.cutCount = r.ReadByte();
            work.cutLength = r.ReadByte(); work.hintUntil = r.ReadSingle(); work.struckAt = r.ReadSingle();
            work.lastBell = r.ReadByte(); work.pouring = r.ReadBoolean(); work.timberBow = r.ReadBoolean();
            work.workHelp = r.ReadBoolean(); work.workHint = r.ReadString();
            ReadCuts(r, work.pattern); ReadCuts(r, work.cut); ReadCuts(r, work.herbWanted);
            ReadCuts(r, work.herbIn); ReadCuts(r, work.mortise);
            // Extrapolates by half the round trip: RttMs times 0.0005 converts milliseconds to
            // half a second's worth. For example, 120 ms gives 0.06 s, capped at 0.1 s.
            AdvanceWorkDisplay(Mathf.Min(0.1f, (float)net.RttMs * 0.0005f));
        }

        private bool OnlineMenuOpen { get { return onlineMenu; } }

        /// <summary>
        /// The tab moves from x 57 to 89 when a second traveller exists and is taller on touch
        /// screens.
        /// </summary>
        private Rect LobbyTab() { return new Rect(secondTraveller == null ? 57 : 89, 8, 59, MobileTouchActive ? 35 : 22); }
        /// <summary>
        /// The page is 548 wide on touch screens and 372 otherwise, and 294 tall, shrunk to leave
        /// 12 and 10 pixels of margin, then centred with floored offsets. A non-touch width of 400
        /// gives pageW 372 and x 14.
        /// </summary>
        private static Rect LobbyPage(float width, float height)
        {
            float pageW = Mathf.Min(MobileTouchActive ? 548 : 372, width - 12), pageH = Mathf.Min(294, height - 10);
            return new Rect(Mathf.Floor((width - pageW) * 0.5f), Mathf.Floor((height - pageH) * 0.5f), pageW, pageH);
        }
        /// <summary>
        /// Ends text editing before hiding the menu and records the frame it closed on.
        /// </summary>
        private void CloseOnlineMenu() { EditLobbyField(LobbyField.None); onlineMenu = false; hudClosedOn = Time.frameCount; }
        private void EditLobbyField(LobbyField field)
        {
            // The old text hook is removed first, so a character is never delivered twice.
            if (lobbyKeyboard != null) lobbyKeyboard.onTextInput -= TypeLobbyCharacter;
            if (!phoneCouncil) ClosePhoneKeyboard();
            writingField = field;
            // The phone keyboard is tried with limits of 32, 18 or 6 characters. If it opens, no
            // desktop hook is attached; otherwise the current keyboard's text input feeds
            // TypeLobbyCharacter.
            if (field != LobbyField.None && OpenPhoneKeyboard(LobbyValue(field),
                field == LobbyField.Room ? "Название комнаты" : field == LobbyField.Name ? "Имя путника" : "Код комнаты",
                field == LobbyField.Room ? 32 : field == LobbyField.Name ? 18 : 6, field == LobbyField.Code))
                lobbyKeyboard = null;
            else
            {
                lobbyKeyboard = field == LobbyField.None ? null : Keyboard.current;
                if (lobbyKeyboard != null) lobbyKeyboard.onTextInput += TypeLobbyCharacter;
            }
        }
        private string LobbyValue(LobbyField field)
        {
            // Any field other than Name or Room, None included, reads the join code.
            return field == LobbyField.Name ? lobbyName : field == LobbyField.Room ? newRoomName : joinCode;
        }
        private void SetLobbyValue(string value)
        {
            if (writingField == LobbyField.Name) lobbyName = value;
            else if (writingField == LobbyField.Room) newRoomName = value;
            else if (writingField == LobbyField.Code) joinCode = value;
        }
        /// <summary>
        /// Control characters are dropped. Codes are uppercased, capped at 6, and limited to A to Z
        /// and 2 to 9. Names are capped at 18 and rooms at 32, and accept only characters that have
        /// a loaded glyph.
        /// </summary>
        private void TypeLobbyCharacter(char ch)
        {
            if (writingField == LobbyField.None || char.IsControl(ch)) return;
            var text = LobbyValue(writingField);
            if (writingField == LobbyField.Code)
            {
                ch = char.ToUpperInvariant(ch);
                // Because && binds tighter than ||, the character is rejected when the code is
                // full or the character lies outside both ranges.
                if (text.Length >= 6 || (ch < 'A' || ch > 'Z') && (ch < '2' || ch > '9')) return;
            }
            else
            {
                LoadLettering();
                if (text.Length >= (writingField == LobbyField.Name ? 18 : 32) || !glyphs.ContainsKey(ch)) return;
            }
            SetLobbyValue(text + ch);
        }
        private static Rect LobbyRow(Rect page, float y) { return new Rect(page.x + 12, page.y + y, page.width - 24, 21); }
        private static Rect LobbyCol(Rect row, float x, float width) { return new Rect(row.x + x, row.y, width, row.height); }
        /// <summary>
        /// Returns true when the lobby used this frame's input. Without a session, or when it is
        /// the authority, it returns false.
        /// </summary>
        private bool HandleOnlineMenu(FordNetSession s, float w, float h, Keyboard k, Mouse m)
        {
            if (!s || s.IsAuthority) return false;
            // With no mouse the point sits far off-screen, so no rectangle contains it.
            Vector2 point = m == null ? new Vector2(-1000f, -1000f) : HudPoint(m.position.ReadValue(), HudScale);
            // While the phone keyboard is up, it takes all of the menu's input.
            if (onlineMenu && PollPhoneKeyboard(false)) return true;
            bool click = m?.leftButton.wasPressedThisFrame == true;
            bool hit(Rect r) { return click && r.Contains(point); }
            if (onlineMenu && updatePage)
                return UpdateInput(LobbyPage(w, h), k?.escapeKey.wasPressedThisFrame == true || k?.f4Key.wasPressedThisFrame == true, click, point, s);
            // F4 toggles the menu either way. A tab click opens it only when the menu is closed
            // and either the online world is pending or neither a council nor a bench is open.
            if (k?.f4Key.wasPressedThisFrame == true || (!onlineMenu && (WaitingForOnlineWorld(s) || (!CouncilActive && !CraftOpen)) && click && LobbyTab().Contains(point)))
            {
                if (onlineMenu) CloseOnlineMenu();
                else
                {
                    CloseCouncilDraft(); hudHelp = false;
                    onlineMenu = true;
                    // The room list is fetched on opening only when the session is outside a room
                    // and idle.
                    if (String.IsNullOrEmpty(s.RoomCode) && !s.Busy) s.RefreshRooms();
                }
                return true;
            }
            if (!onlineMenu) return false;
            Rect page = LobbyPage(w, h);
            var lobby = new LobbyLayout(page);
            if (UpdateInput(page, false, click, point, s)) return true;
            if (k?.escapeKey.wasPressedThisFrame == true || hit(lobby.Close))
            { CloseOnlineMenu(); return true; }
            if (MobileTouchActive && !s.Busy && String.IsNullOrEmpty(s.RoomCode) && hit(lobby.Download))
            {
                EditLobbyField(LobbyField.None);
                Application.OpenURL("https://downloads.example/ford/bell-at-the-ford-android.apk");
                return true;
            }
            if (k != null && writingField != LobbyField.None)
            {
                var value = LobbyValue(writingField);
                bool chord = k.leftCtrlKey.isPressed || k.rightCtrlKey.isPressed || k.leftMetaKey.isPressed || k.rightMetaKey.isPressed;
                // Ctrl or Cmd with A clears the field.
                if (chord && k.aKey.wasPressedThisFrame) SetLobbyValue("");
                if (chord && k.vKey.wasPressedThisFrame)
                {
                    string clip = GUIUtility.systemCopyBuffer;
                    if (!String.IsNullOrEmpty(clip))
                    {
                        // A paste uses at most the first 64 characters, and each one goes through
                        // the same filter and length caps as typing.
                        string piece = clip.Substring(0, Mathf.Min(64, clip.Length));
                        foreach (char glyph in piece) TypeLobbyCharacter(glyph);
                    }
                }
                if (k.backspaceKey.wasPressedThisFrame && value.Length > 0) SetLobbyValue(value.Substring(0, value.Length - 1));
                if (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame) EditLobbyField(LobbyField.None);
            }
            // Inside a room the fields close. Start works only for the owner with a ready client,
            // at least two peers and no watch running.
            if (!String.IsNullOrEmpty(s.RoomCode))
            {
                EditLobbyField(LobbyField.None);
                if (hit(lobby.Invite)) GUIUtility.systemCopyBuffer = s.RoomCode;
                if (hit(lobby.Start) && NetGuest && s.IsClientReady && s.Peers.Length >= 2 && s.LocalPeer == s.OwnerPeer && !WatchRunning)
                { NetSendCommand(NetStart, null); CloseOnlineMenu(); }
                if (hit(lobby.Leave)) { s.LeaveRoom(); lobbyPage = 0; }
                return true;
            }
            // While connecting, only Leave responds.
            if (s.Busy)
            {
                EditLobbyField(LobbyField.None);
                if (hit(lobby.Leave)) { s.LeaveRoom(); lobbyPage = 0; }
                return true;
            }
            Rect seats = lobby.Seats;
            if (hit(lobby.Name)) EditLobbyField(LobbyField.Name);
            else if (hit(lobby.Room)) EditLobbyField(LobbyField.Room);
            else if (hit(lobby.Code)) EditLobbyField(LobbyField.Code);
            else if (click) EditLobbyField(LobbyField.None);
            // Capacity cycles from 2 to 8 and then wraps: 7 becomes 8, and 8 becomes 2.
            if (hit(seats)) lobbyCapacity = lobbyCapacity == 8 ? 2 : lobbyCapacity + 1;
            if (hit(lobby.Create) && lobbyName.Trim().Length > 0 && newRoomName.Trim().Length > 0)
                s.CreateRoom(newRoomName.Trim(), lobbyName.Trim(), lobbyCapacity);
            if (hit(lobby.Join) && joinCode.Length == 6 && lobbyName.Trim().Length > 0) s.JoinRoom(joinCode, lobbyName.Trim());
            if (hit(lobby.Refresh)) s.RefreshRooms();
            int rows = lobby.Count;
            // If the list shrank so that the page starts past its end, paging returns to 0.
            if (s.Rooms.Count <= lobbyPage * rows) lobbyPage = 0;
            for (int i = 0; i < rows && i + lobbyPage * rows < s.Rooms.Count; i++)
            {
                var room = s.Rooms[i + lobbyPage * rows];
                // A room row joins only when the room is ready, not started, not full, and a name
                // is set.
                if (hit(lobby.RoomAt(i)) && room.ready && !room.started && room.players < room.capacity && lobbyName.Trim().Length > 0)
                    s.JoinRoom(room.code, lobbyName.Trim());
            }
            // Paging wraps: 11 rooms at 4 rows make 3 pages, so page 2 goes to 0.
            if (s.Rooms.Count > rows && hit(lobby.Next)) lobbyPage = (lobbyPage + 1) % Mathf.CeilToInt((float)s.Rooms.Count / rows);
            return true;
        }

        /// <summary>
        /// `active` only changes the colours; HandleOnlineMenu checks clicks itself.
        /// </summary>
        private void LobbyButton(Rect r, string words, bool active = true)
        {
            Bar(r.x, r.y, r.width, r.height, active ? HudLeather : HudSocket);
            HudCenter(r.center.x, MobileTouchActive ? r.center.y - 8 : r.y + 2, FitInk(words, r.width - 4), active ? HudPaper : HudMuted);
        }
        private void LobbyEntry(Rect r, LobbyField field)
        {
            Bar(r.x, r.y, r.width, r.height, HudSocket);
            Bar(r.x + 1, r.yMax - 2, r.width - 2, 1, field == writingField ? HudGold : HudRim);
            string value = LobbyValue(field);
            while (value.Length > 0 && HudMeasure(value, 16) > r.width - 14) value = value.Substring(1);
            HudText(r.x + 4, MobileTouchActive ? r.center.y - 8 : r.y + 2, value, HudPaper, 16);
            // The caret shows while the floor of twice the time is even, on for half of each
            // second.
            if (field == writingField && (Mathf.FloorToInt(Time.unscaledTime * 2f) & 1) == 0)
            {
                Bar(r.x + 5 + HudMeasure(value, 16), r.y + 4, 1, 12, HudGold);
            }
        }

        /// <summary>
        /// Uses the same layout and the same three branches as HandleOnlineMenu: in a room,
        /// connecting, or browsing.
        /// </summary>
        private void DrawOnlineMenu(float w, float h, FordNetSession s, Vector2 pointer)
        {
            Rect p = LobbyPage(w, h);
            var L = new LobbyLayout(p);
            HudPanel(p);
            if (updatePage) { DrawUpdate(p); return; }
            if (!s.Busy && String.IsNullOrEmpty(s.RoomCode)) LobbyButton(UpdateTab(p), "Обновления");
            if (MobileTouchActive && !s.Busy && String.IsNullOrEmpty(s.RoomCode)) LobbyButton(L.Download, "Обновить APK");
            HudText(p.x + 13, p.y + 9, "Комнаты дозора", HudGold, 16);
            LobbyButton(L.Close, "×");
            if (!String.IsNullOrEmpty(s.RoomCode))
            {
                HudText(p.x + 13, p.y + 35, "Код для друзей", HudMuted, 16);
                LobbyButton(L.Invite, s.RoomCode + "   ·   Копировать");
                int rosterY = MobileTouchActive ? 101 : 84;
                for (int i = 0; i < s.Peers.Length; i++)
                {
                    int peer = s.Peers[i];
                    // The first four peers go in the left column and the rest start at the centre,
                    // 20 pixels per row; the local peer is drawn in jade.
                    HudText(i < 4 ? p.x + 16 : p.center.x + 4, p.y + rosterY + i % 4 * 20, FitInk(s.GetName(peer), p.width * 0.5f - 22f), peer == s.LocalPeer ? HudJade : HudPaper, 16);
                }
                bool start = NetGuest && s.IsClientReady && !WatchRunning && s.LocalPeer == s.OwnerPeer && s.Peers.Length >= 2;
                // The label names the first reason start is unavailable, checked in order.
                LobbyButton(L.Start, WatchRunning ? "Дозор идёт" : s.LocalPeer != s.OwnerPeer ? "Дозор созывает хозяин" : s.Peers.Length < 2 ? "Ждём второго путника" : "Начать дозор", start);
                LobbyButton(L.Leave, "Покинуть комнату");
            }
            else if (s.Busy) LobbyButton(L.Leave, "Отменить подключение");
            else
            {
                var nameLabel = L.Label(LobbyField.Name); HudText(nameLabel.x, nameLabel.y, "Имя", HudMuted, 16);
                LobbyEntry(L.Name, LobbyField.Name);
                var roomLabel = L.Label(LobbyField.Room); HudText(roomLabel.x, roomLabel.y, "Комната", HudMuted, 16);
                LobbyEntry(L.Room, LobbyField.Room);
                Rect seats = L.Seats;
                LobbyButton(seats, MobileTouchActive ? "Мест: " + lobbyCapacity : lobbyCapacity.ToString());
                if (seats.Contains(pointer)) Hover("Мест в комнате", "Щелчок меняет вместимость · от 2 до 8");
                LobbyButton(L.Create, "Создать", !s.Busy && newRoomName.Trim().Length > 0 && lobbyName.Trim().Length > 0);
                var codeLabel = L.Label(LobbyField.Code); HudText(codeLabel.x, codeLabel.y, "Код", HudMuted, 16);
                LobbyEntry(L.Code, LobbyField.Code);
                LobbyButton(L.Join, "Войти", !s.Busy && joinCode.Length == 6 && lobbyName.Trim().Length > 0);
                Rect ledger = L.Header; HudText(ledger.x, ledger.y + 3, "Открытые комнаты", HudGold, 16);
                LobbyButton(L.Refresh, "Обновить", !s.Busy);
                int rows = L.Count;
                if (s.Rooms.Count == 0) HudText(ledger.x, MobileTouchActive ? L.RoomAt(0).y + 8 : ledger.y + 31, s.Busy ? "Ищем комнаты…" : "Пока пусто", HudMuted, 16);
                for (int i = 0; i < rows && lobbyPage * rows + i < s.Rooms.Count; i++)
                {
                    var room = s.Rooms[lobbyPage * rows + i]; Rect r = L.RoomAt(i);
                    Bar(r.x, r.y, r.width, r.height, HudSocket);
                    float yy = MobileTouchActive ? r.center.y - 8 : r.y + 2;
                    HudText(r.x + 5, yy, FitInk(room.name, r.width - 107), HudPaper, 16);
                    HudText(r.xMax - 100f, yy, room.code, HudMuted, 16); HudText(r.xMax - 38, yy, room.players + "/" + room.capacity, room.started ? HudMuted : HudJade, 16);
                }
                if (s.Rooms.Count > rows) LobbyButton(L.Next, "Дальше");
            }
            if (!String.IsNullOrEmpty(s.Status)) HudText(p.x + 12, p.yMax - 22f, FitInk(s.Status, p.width - 24), HudMuted, 16);
        }

        /// <summary>
        /// Writes x then y, the same order the reading overload below uses.
        /// </summary>
        private static void NetPoint(BinaryWriter w, Vector2 v) { w.Write(v.x); w.Write(v.y); }
        private static Vector2 NetPoint(BinaryReader r) { return new Vector2(r.ReadSingle(), r.ReadSingle()); }
        /// <summary>
        /// Remaining time until end, clamped at 0.
        /// </summary>
        private static float NetLeft(float end, float now) { return Mathf.Max(0f, end - now); }
    }
}
