/*
 * Builds timed status entries for the local resident, turns character-grid rows into
 * point-filtered sprites and destroys them later, and places a bobbing marker over the focused
 * resident. The rest drives two automated checks set up from command-line flags. In the craft
 * check, a guest client plays each trade's puzzle through normal network commands and writes a
 * JSON receipt. In the staged game check, the authority advances a stage sequence, broadcasts each
 * stage and moves on once two observers acknowledge it. AttachGameProof must run before
 * RunGameProof can do anything, because it creates the shared qa state and subscribes the session
 * handlers.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Actor.Presentation
{
    public sealed partial class FordVillage : MonoBehaviour
    {
        /// <summary>
        /// Walks the active timed effects in a fixed order and reports the one whose running index
        /// equals wanted; on return, count has grown by the number of active effects. Example:
        /// count 0, wanted 1, only fed and dazzled active: fed takes index 0 and is skipped,
        /// dazzled takes index 1 and is reported, and count becomes 2.
        /// </summary>
        void CollectItemStatus(int wanted, ref int count, out string label, out float remaining, out float duration, out FordItem icon)
        {
            int seen = count;
            string title = null;
            float left = 0f;
            float span = 0f;
            FordItem art = FordItem.None;
            float now = Time.timeSinceLevelLoad;
            void Status(string caption, float end, float length, FordItem item)
            {
                // Expired timers neither match nor advance the index, so indices cover active
                // effects only.
                if (end <= now) return;
                // Post-increment compares first and then advances, so every active effect after
                // the match still raises the count.
                if (seen++ != wanted) return;
                title = caption;
                left = end - now;
                span = length;
                art = item;
            }
            // Without satchelReady nothing is counted, and the outputs keep their defaults: null
            // label, zero times and FordItem.None.
            if (satchelReady)
            {
                PocketOwner self = Owner(localResident);
                Status("Сытный шаг", self.fedEnd, BreadSeconds, FordItem.Bread);
                Status("Слепит солнечный прах", self.dazzledUntil, SunSlowSeconds, FordItem.SunPowder);
                // The restraint item is both the icon and the caption switch; Crossbow picks one
                // caption and anything else picks the other.
                Status(self.restraint == FordItem.Crossbow ? "Оглушение" : "В силке", self.snareEnd, self.snareLength, self.restraint);
                foreach (Resident other in residents)
                {
                    PocketOwner record = Owner(other);
                    // Shows the local resident's own mark and any mark the local resident placed
                    // on someone else.
                    if (other == localResident || record.markedBy == localResident)
                        Status(other == localResident ? "Ваш след виден" : "След · " + TradespersonName(other), record.markEnd, record.markLength, record.markKind);
                }
                if (self.wounded)
                {
                    // Fraction of a day until timeOfDay next reaches 0.25, wrapped into [0,1) and
                    // scaled to seconds. Example: timeOfDay 0.75 gives 0.5 × dayLengthSeconds;
                    // timeOfDay 0.1 gives 0.15 × dayLengthSeconds.
                    float wakesIn = Mathf.Repeat(0.25f - timeOfDay, 1f) * dayLengthSeconds;
                    Status(self.patrolBleeding ? "Кровотечение" : "До рассвета", now + wakesIn, dayLengthSeconds, FordItem.Bandage);
                }
            }
            count = seen;
            label = title;
            remaining = left;
            duration = span;
            icon = art;
        }

        /// <summary>
        /// Each call to CutInk creates a new texture and sprite, and CutInk registers both for
        /// ReleaseHearthInks.
        /// </summary>
        void PrepareItemInks()
        {
            waxSeal = CutInk("Латунная скоба", new[]
            {
                "....s....",
                "...sws...",
                "..sw.ws..",
                ".sw...ws.",
                "sw.....ws",
                ".sw...ws.",
                "..sw.ws..",
                "...sws...",
                "....s....",
            });
            bootPrint = CutInk("След сапога", new[]
            {
                ".tt.",
                "tllt",
                "tltt",
                ".tt.",
                "....",
                ".tt.",
                ".lt.",
            });
            bootHeel = CutInk("Пятка", new[]
            {
                "....",
                "....",
                "....",
                "....",
                "....",
                ".tt.",
                ".lt.",
            });
            pawPad = CutInk("Подушечка лапы", new[]
            {
                ".....",
                ".....",
                ".....",
                ".....",
                ".tlt.",
                ".tlt.",
                "..t..",
            });
            pawPrint = CutInk("Волчий след", new[]
            {
                ".t.t.",
                "lt.lt",
                ".....",
                "tlt.t",
                ".tllt",
                ".tlt.",
                "..t..",
            });
            trapSet = CutInk("Петля расставлена", new[]
            {
                ".......ddddd.....",
                ".....ddwwwwsdd...",
                "...ddss.....wsd..",
                "..ds.........ds..",
                ".ds..........sd..",
                "..dw........sd...",
                "...dww....dsd....",
                ".....swwwwsd.....",
                "....sdsddsd......",
                "..wss.....ssw....",
                ".swd.......dbsd..",
                "..d.........ddd..",
            });
            trapClosing = CutInk("Петля затягивается", new[]
            {
                "....s.......s....",
                "....ds.....ss....",
                ".....wd...sd.....",
                "....ddwwwwwsd....",
                "....ds....ss.....",
                "....sws..wds.....",
                ".....wswssd......",
                ".....dwwsd.......",
                "...sssd.dssw.....",
                "..dsd.....ssd....",
            });
            trapShut = CutInk("Петля стянулась", new[]
            {
                "..s...........s..",
                "..ds.........sd..",
                "...wds.....sdw...",
                "....dswd.wssd....",
                ".....sdwwwds.....",
                "......sddds......",
                ".....swd.dws.....",
                "...wsd.....dsw...",
                "..sdd.......dds..",
            });
            chalkDust = CutInk("Мучная россыпь", new[]
            {
                "........w.......t....",
                "...t..........w......",
                ".......sww.......w...",
                "..w..ws.....ws.......",
                "........w...ww...sws.",
                "t.....ww..w.......w..",
                "...wt...........w....",
                "..........ww......t..",
                "...w.........t.......",
                ".......t.............",
            });
            flightBolt = CutInk("Тупой болт в полёте", new[]
            {
                ".w.........",
                ".sw......ds",
                "..wssssswwl",
                ".sd......ds",
                ".s.........",
            });
        }

        /// <summary>
        /// Row strings are listed top first, and each letter selects one colour from the switch
        /// below. Width comes from the longest row, so shorter rows leave their right-hand pixels
        /// at the array default of fully transparent.
        /// </summary>
        Sprite CutInk(string title, string[] rows)
        {
            int width = 0;
            foreach (string row in rows) width = Mathf.Max(width, row.Length);
            Texture2D sheet = new Texture2D(width, rows.Length, TextureFormat.RGBA32, false)
            {
                name = title,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave,
            };
            Color32[] pixels = new Color32[width * rows.Length];
            for (int y = 0; y < rows.Length; y++)
                for (int x = 0; x < rows[y].Length; x++)
                {
                    // Texture row 0 is the bottom, so string row y goes to texture row Length-1-y.
                    // Example: with 7 rows, string row 0 fills texture row 6. Any character not
                    // listed, including '.', becomes transparent.
                    pixels[(rows.Length - 1 - y) * width + x] = rows[y][x] switch
                    {
                        'd' => new Color32(50, 40, 45, 255),
                        's' => new Color32(113, 85, 66, 255),
                        'w' => new Color32(211, 175, 113, 255),
                        'l' => new Color32(224, 240, 185, 255),
                        't' => new Color32(133, 176, 142, 255),
                        _ => new Color32(0, 0, 0, 0),
                    };
                }
            sheet.SetPixels32(pixels);
            // Uploads without mipmaps and marks the texture non-readable, so its pixels cannot be
            // read back on the CPU afterwards.
            sheet.Apply(false, true);
            // The pivot is centred, and the map's pixelsPerUnit keeps these sprites at the same
            // scale as the map.
            Sprite tile = Sprite.Create(sheet, new Rect(0f, 0f, width, rows.Length), new Vector2(0.5f, 0.5f), map.pixelsPerUnit);
            tile.name = title;
            // The texture is flagged DontSave, so it is destroyed only through these lists in
            // ReleaseHearthInks.
            hearthInks.Add(tile);
            hearthSheets.Add(sheet);
            return tile;
        }

        void ReleaseHearthInks()
        {
            // Unity's overloaded bool check skips entries that are already destroyed.
            foreach (Sprite tile in hearthInks)
                if (tile) Destroy(tile);
            foreach (Texture2D sheet in hearthSheets)
                if (sheet) Destroy(sheet);
        }

        /// <summary>
        /// Hides the marker whenever there is no focus or the local resident cannot act or hold.
        /// Otherwise it creates the marker on first use and reuses it after that.
        /// </summary>
        void DrawFocus(float time)
        {
            Resident lead = Owner(localResident).focus;
            if (lead == null || !ResidentCanAct(localResident) || !CanHold(localResident))
            {
                if (targetSeal) targetSeal.enabled = false;
                return;
            }
            if (!targetSeal) targetSeal = Place("Выбранный житель", waxSeal, lead.at, 0, false);
            targetSeal.enabled = true;
            // The marker takes the focused figure's alpha, so it fades together with the figure.
            targetSeal.color = new Color(1f, 1f, 1f, Mathf.Clamp01(lead.figure.color.a));
            // The value passed to PoseFigure swings between 36.9 and 39.1 as time advances.
            PoseFigure(targetSeal, lead.at, 38f + 1.1f * Mathf.Sin(time * 3.5f), 2);
        }

        /// <summary>
        /// The flag is set before parsing so the arguments are read only once. If
        /// --ford-craft-proof is the last argument, craftReceipt stays null and
        /// VerifyCraftFromClient does nothing.
        /// </summary>
        void ReadCraftProofFlags()
        {
            craftProofFlags = true;
            string[] args = Environment.GetCommandLineArgs();
            int receipt = Array.IndexOf(args, "--ford-craft-proof");
            if (receipt >= 0 && receipt + 1 < args.Length) craftReceipt = Path.GetFullPath(args[receipt + 1]);
            craftFixture = Array.IndexOf(args, "--ford-craft-fixture") >= 0;
        }

        /// <summary>
        /// Runs only with the fixture flag and at least two peers. For each peer, it moves that
        /// peer's feet to the door of the worksite found in that peer's context.
        /// </summary>
        void PrepareCraftProofDoors()
        {
            if (!craftProofFlags) ReadCraftProofFlags();
            if (!craftFixture || net.Peers.Length < 2) return;
            foreach (int peer in net.Peers)
                WithNetPeer(peer, () => { FindWorksite(craftTime); if (workTarget != null) feet = workTarget.door; });
        }

        /// <summary>
        /// Polled repeatedly on a guest that has a receipt path. The owner peer works through
        /// trades 0 to 5 in order, tracked by craftProvedCount, while other peers only do trade 1.
        /// Each trade is entered, solved by synthetic key presses and counted once its worksite
        /// orders rise.
        /// </summary>
        void VerifyCraftFromClient()
        {
            if (!craftProofFlags) ReadCraftProofFlags();
            if (craftReceipt == null || craftProved || net.Peers.Length < 2 || !NetGuest) return;
            float realTime = Time.realtimeSinceStartup;
            // Zero means not started yet, so the 180-second real-time limit counts from the first
            // active call.
            if (craftProofStart == 0f) craftProofStart = realTime;
            // The timeout check comes before the completion check, so a run waiting for the bridge
            // or other trades' orders can still fail here.
            if (realTime - craftProofStart > 180f)
            {
                FinishCraftProof(false, "timeout at trade " + profession + " step " + work.stage);
                return;
            }
            bool follower = net.LocalPeer != net.OwnerPeer;
            // After its own share is done, the peer waits until every trade 0 to 5 has a worksite
            // with orders and the bridge is mended, and then reports a pass.
            if ((follower && craftProvedCount >= 1) || craftProvedCount == 6)
            {
                if (Enumerable.Range(0, 6).All(trade => worksites.Any(site => site.trade == trade && site.orders > 0)) && bridgeMended)
                    FinishCraftProof(true, "all professions completed and bridge open on both clients");
                return;
            }
            if (realTime < craftProofNext) return;
            craftProofNext = realTime + 0.1f;
            int wanted = follower ? 1 : craftProvedCount;
            if (profession != wanted)
            {
                NetSendCommand(NetTrade, null);
                // Waits at least 0.4 s or the round trip plus 0.25 s for the trade change to
                // arrive. Example: 300 ms RTT gives 0.55 s.
                craftProofNext = realTime + Mathf.Max(.4f, net.RttMs * .001f + .25f);
                return;
            }
            FindWorksite(craftTime);
            if (workTarget == null) return;
            // Total orders for the wanted trade; a rise over the snapshot taken on entry marks the
            // puzzle as solved.
            int currentOrders = worksites.Where(site => site.trade == wanted).Sum(site => site.orders);
            // Progress is logged at most once every 4 seconds.
            if (realTime >= craftProofTrace)
            {
                craftProofTrace = realTime + 4f;
                Debug.Log($"FORD_CRAFT_PROGRESS peer={net.LocalPeer} trade={profession} puzzle={CraftOpen} near={CraftNear} stage={work.stage} choice={work.choice} herbs={string.Join(",", work.herbIn)}/{string.Join(",", work.herbWanted)} help={work.workHelp} oil={work.measure:F2}/{work.oilMark:F2} water={work.grist:F2} orders={currentOrders}");
            }
            if (!CraftOpen)
            {
                // Completion is accepted only after this client has been inside the puzzle and its
                // orders have grown past the entry snapshot.
                if (craftEntered && currentOrders > proofCraftOrder)
                {
                    proofJobs[wanted] = true;
                    craftProvedCount++;
                    craftEntered = false;
                    Debug.Log("FORD_CRAFT_COMPLETED " + wanted + " by " + net.LocalPeer);
                }
                else if (CraftNear)
                {
                    // The snapshot is taken just before the enter command, so orders already
                    // present are not counted.
                    proofCraftOrder = currentOrders;
                    NetSendCommand(CraftCommand, w => w.Write((byte)WorkMessage.River));
                }
                return;
            }
            craftEntered = true;
            // Trade 0 first sends command 3 to open help, then sends it again to close help once
            // it has been seen open. Only after that does it pour.
            if (wanted == 0 && !craftClosedHelp)
            {
                if ((!craftSawHelp && !work.workHelp) || (craftSawHelp && work.workHelp))
                {
                    NetSendCommand(CraftCommand, w => w.Write((byte)3));
                    craftProofNext = realTime + Mathf.Max(.5f, net.RttMs * .001f + .25f);
                }
                if (work.workHelp) craftSawHelp = true;
                else if (craftSawHelp) { craftClosedHelp = true; }
                return;
            }
            CraftButtons action = 0;
            CraftHeld hold = 0;
            switch (wanted)
            {
                // Holds pour until the measure is within 0.06 of the mark, and releases it after
                // that.
                case 0: if (work.measure < work.oilMark - .06f) hold = CraftHeld.Pour; break;
                case 1:
                {
                    // A step of 3 between cells maps to Up or Down; any other step maps to Right
                    // or Left by its sign. This needs at least one cut already made, since it
                    // reads index cutCount-1.
                    int last = work.cut[work.cutCount - 1], next = work.pattern[work.cutCount];
                    action = next == last - 3 ? CraftButtons.Up : next == last + 3 ? CraftButtons.Down
                        : next > last ? CraftButtons.Right : CraftButtons.Left;
                    break;
                }
                case 2:
                    // Removes or adds herbs until the selected slot matches its target, then moves
                    // Right to the next slot.
                    action = work.herbIn[work.choice] > work.herbWanted[work.choice] ? CraftButtons.Undo
                        : work.herbIn[work.choice] < work.herbWanted[work.choice] ? CraftButtons.Press : CraftButtons.Right;
                    break;
                case 3:
                {
                    // Aims at the stream value 0.16 ahead in time and holds a direction only
                    // outside a ±0.042 dead band.
                    float gap = MillStreamAt(work.workAge + .16f) - work.millGate;
                    hold = gap > .042f ? CraftHeld.Right : gap < -.042f ? CraftHeld.Left : 0;
                    break;
                }
                case 4:
                    // Waits for the replay to run for 0.58 of the cut length plus 0.25 s before
                    // answering. Pattern value 0 maps to Left, 2 to Right and anything else to
                    // Down.
                    if (work.workAge - work.replayFrom < work.cutLength * .58f + .25f) return;
                    action = work.pattern[work.stage] == 0 ? CraftButtons.Left : work.pattern[work.stage] == 2 ? CraftButtons.Right : CraftButtons.Down;
                    break;
                // Cycles Right until the choice equals the expected pattern entry, then presses.
                case 5: action = work.choice == work.pattern[work.stage] ? CraftButtons.Press : CraftButtons.Right; break;
            }
            // A held input persists, so it is resent only when it changes; button presses are sent
            // each time and then throttled.
            if (action != 0 || hold != netLastHeld)
            {
                SendToolKeys(action, hold);
                if (action != 0) craftProofNext = realTime + Mathf.Max(.35f, net.RttMs * .001f + .25f);
            }
        }

        /// <summary>
        /// Setting craftProved stops all further verification. The receipt records the per-trade
        /// solved flags and every worksite's order count as indented JSON.
        /// </summary>
        void FinishCraftProof(bool pass, string msg)
        {
            craftProved = true;
            File.WriteAllText(craftReceipt, JsonUtility.ToJson(new WorkshopReceipt
            {
                passed = pass,
                bridge = bridgeMended,
                peer = net.LocalPeer,
                result = msg,
                solved = proofJobs,
                orders = worksites.Select(s => s.orders).ToArray(),
            }, true));
            Debug.Log("FORD_CRAFT_PROOF " + pass + " " + msg);
        }

        /// <summary>
        /// Returns the argument after key, or null when key is absent or is the last argument.
        /// </summary>
        static string ProofOption(string[] args, string key)
        {
            int option = Array.IndexOf(args, key);
            return option < 0 || option + 1 >= args.Length ? null : args[option + 1];
        }

        /// <summary>
        /// Reads the arguments once. The authority enables the check only with scenario village,
        /// and its path may then be null. Clients need the proof path, and only clients honour the
        /// quit flag. The authority listens for commands and peer leave and join events; clients
        /// listen for state.
        /// </summary>
        void AttachGameProof(FordNetSession s)
        {
            if (!qaOptionsRead)
            {
                qaOptionsRead = true;
                string[] args = Environment.GetCommandLineArgs();
                string path = ProofOption(args, s.IsAuthority ? "--ford-game-server-proof" : "--ford-game-proof");
                if (s.IsAuthority ? ProofOption(args, "--ford-scenario") == "village" : !string.IsNullOrEmpty(path))
                    qa = new GameProofState { path = path, authority = s.IsAuthority, quit = !s.IsAuthority && Array.IndexOf(args, "--ford-proof-quit") >= 0, began = Time.realtimeSinceStartupAsDouble };
            }
            if (qa == null) return;
            if (qa.authority)
            {
                s.Command += GameProofReply;
                s.PeerLeft += GameProofDisconnected;
                s.PeerJoined += GameProofResumed;
            }
            else s.State += GameProofNotice;
        }

        void DetachGameProof(FordNetSession s)
        {
            if (qa == null) return;
            // Removes all four handlers whatever the role; removing a handler that was never added
            // has no effect on a C# event.
            s.Command -= GameProofReply;
            s.State -= GameProofNotice;
            s.PeerLeft -= GameProofDisconnected;
            s.PeerJoined -= GameProofResumed;
        }

        void GameProofDisconnected(int peer)
        {
            // The resume stage needs the acting peer to leave and then rejoin, in that order.
            if (qa.stage == ProofStage.ResumePrivateSeat && peer == qa.actor) qa.disconnected = true;
        }

        void GameProofResumed(int peer, string name)
        {
            if (qa.stage == ProofStage.ResumePrivateSeat && qa.disconnected && peer == qa.actor) qa.resumed = true;
        }

        void GameProofReply(int peer, byte[] buf, int len)
        {
            // Accepts only 10-byte packets with the fixed leading byte, the int -1 in bytes 1 to 4
            // and the fixed trailing byte, matching SendGameProofReply.
            if (len != 10 || buf[0] != 242 ||
                FordMotion.GetInt(buf, 1) != -1 || buf[9] != 43) return;
            // A stage byte of 0 counts as ready; otherwise the acknowledgement counts only if it
            // names the current stage.
            if (buf[5] == 0) qa.ready.Add(peer);
            else if (buf[5] == (byte)qa.stage) qa.acknowledged.Add(peer);
        }

        void GameProofNotice(byte[] buf, int len)
        {
            // Layout: byte 1 is 1, byte 2 the stage, bytes 3 and 4 actor and subject, bytes 5 to 8
            // the index, byte 9 other, byte 10 the error length, then the UTF-8 error text.
            if (len < 12 || buf[0] != 242 || buf[1] != 1) return;
            ProofStage value = (ProofStage)buf[2];
            // Stages only move forward, so repeated broadcasts of the same stage are ignored, as
            // is any value above 33.
            if (value <= qa.stage || (int)value > 33) return;
            qa.actor = buf[3]; qa.subject = buf[4]; qa.index = FordMotion.GetInt(buf, 5);
            qa.other = buf[9];
            int bytes = buf[10]; if (11 + bytes > len) return;
            qa.error = bytes == 0 ? null : System.Text.Encoding.UTF8.GetString(buf, 11, bytes);
            // Clearing sent and recorded lets the new stage issue its command and record itself
            // once.
            qa.stage = value; qa.sent = qa.recorded = false;
            qa.changed = Time.realtimeSinceStartupAsDouble; qa.nextWire = 0;
        }

        void SendGameProofReply(ProofStage stage)
        {
            // Four 0xFF bytes decode as -1 in either byte order, which satisfies the check in
            // GameProofReply.
            byte[] reply = { 242, 255, 255, 255, 255, (byte)stage, 0, 0, 0,
                43 };
            net.SendCommand(reply, true, reply.Length);
        }

        void BroadcastGameStage()
        {
            byte[] text = System.Text.Encoding.UTF8.GetBytes(qa.error ?? "");
            // Error text is capped at 160 bytes; byte 10 holds the copied length, and the final
            // byte stays zero.
            byte[] packet = new byte[12 + Math.Min(160,
                text.Length)];
            packet[0] = 242; packet[1] = 1; packet[2] = (byte)qa.stage;
            packet[3] = (byte)qa.actor; packet[4] = (byte)qa.subject;
            FordMotion.PutInt(packet, 5, qa.index); packet[9] = (byte)qa.other;
            packet[10] = (byte)(packet.Length - 12);
            Array.Copy(text, 0, packet, 11, packet[10]);
            foreach (int peer in net.Peers) net.SendState(peer, packet, true, packet.Length);
        }

        /// <summary>
        /// Called every frame. The authority gates each stage on acknowledgements from two
        /// observers and times out after 22 s. An observer sends its stage command once,
        /// acknowledges after local verification and gives up after 35 s.
        /// </summary>
        void RunGameProof()
        {
            if (qa == null || qa.done) return;
            double now = Time.realtimeSinceStartupAsDouble;
            if (qa.authority)
            {
                if (qa.stage == ProofStage.Waiting)
                {
                    // The first stage begins only with two ready peers, exactly two peers and two
                    // seats.
                    if (qa.ready.Count >= 2 && net.Peers.Length == 2 && netSeats.Count == 2)
                        BeginGameStage(ProofStage.StartWatch, now);
                    return;
                }
                // The current stage is rebroadcast every 0.35 s, so late or lost state packets are
                // made up.
                if (now >= qa.nextWire) { BroadcastGameStage(); qa.nextWire = now + .35; }
                if (qa.stage == ProofStage.Done || qa.stage == ProofStage.Failed)
                {
                    // Stays in Done or Failed for 2 s of broadcasts before finishing, so observers
                    // can see the final stage.
                    if (now > qa.changed + 2) CompleteGameProof(qa.stage == ProofStage.Done);
                    return;
                }
                if (qa.stage == ProofStage.DawnMemorial && !CouncilActive && watchDay < 2)
                    timeOfDay = 0.24999f;
                if (qa.stage == ProofStage.SealBallot || qa.stage == ProofStage.ExileWolf)
                    if (councilPhase == CouncilPhase.Voting) councilTime = Mathf.Min(1f, councilTime);
                if (qa.stage == ProofStage.ResumePrivateSeat && !qa.dropRequested && now - qa.changed > .65)
                {
                    // Drops the acting peer once, 0.65 s into the stage, to trigger the disconnect
                    // and rejoin that the resume handlers wait for.
                    qa.dropRequested = true; net.DropProofConnection(qa.actor);
                }
                if (qa.acknowledged.Count == 2 && net.Peers.Length == 2 && GameStageVerified(true))
                {
                    qa.observed.Add(qa.stage.ToString());
                    // Relies on the enum order: each verified stage advances to the next value.
                    BeginGameStage(qa.stage + 1, now);
                }
                else if (now - qa.changed > 22)
                {
                    qa.error = "Stage " + qa.stage + " timed out; observer receipts " +
                        string.Join(",", qa.acknowledged);
                    BeginGameStage(ProofStage.Failed, now);
                }
                return;
            }
            if (qa.stage == ProofStage.Failed || qa.stage == ProofStage.Done)
            {
                // An observer finishes as soon as it sees a final stage.
                CompleteGameProof(qa.stage == ProofStage.Done); return;
            }
            if (qa.stage == ProofStage.Waiting)
            {
                // Announces readiness every 0.6 s and gives up after 100 s without a first stage.
                if (now >= qa.nextWire) { SendGameProofReply(ProofStage.Waiting); qa.nextWire = now + .6; }
                if (now - qa.began > 100) { qa.error = "No dedicated scenario worker and second tester"; CompleteGameProof(false); }
                return;
            }
            bool phaseReady = qa.stage != ProofStage.Speak || councilPhase == CouncilPhase.Discussion;
            // && binds tighter than ||, so the ballot stages wait for Voting and every other stage
            // passes this check.
            phaseReady &= qa.stage != ProofStage.SealBallot && qa.stage != ProofStage.ExileWolf || councilPhase == CouncilPhase.Voting;
            // The command is issued once, 0.23 s into the stage and after network data has
            // arrived.
            if (!qa.sent && phaseReady && now - qa.changed > .23 && netReceived)
            { IssueGameProofCommand(); qa.sent = true; }
            // Acknowledgements repeat every 0.5 s after local verification, while the stage is
            // recorded only once.
            if (qa.sent && now >= qa.nextWire && now - qa.changed > .38 && GameStageVerified(false))
            {
                if (!qa.recorded) { qa.observed.Add(qa.stage.ToString()); qa.recorded = true; }
                SendGameProofReply(qa.stage); qa.nextWire = now + .5;
            }
            if (now - qa.changed > 35)
            {
                qa.error = "No authoritative transition after " + qa.stage; CompleteGameProof(false);
            }
        }

        /// <summary>
        /// Pins a resident for a scripted stage: home, destination and last step all equal the
        /// point, and the next errand is pushed 100 s ahead. For the local resident, the feet
        /// positions are set to the point as well.
        /// </summary>
        void ProofPlace(Resident p, Vector2 point)
        {
            p.at = point; PocketOwner record = Owner(p);
            record.home = record.destination = record.lastStep = point;
            record.nextErrand = Time.timeSinceLevelLoad + 100;
            if (p == localResident) feet = previousFeet = point;
        }
    }
}
