/*
 * Runs the networked village, in which the authority owns the simulation and guests only send
 * commands. OnlineFrame is the per-frame entry: on a new session it records each starting
 * resident's home and trade, subscribes the join, leave, expiry, command and state handlers, then
 * either runs NetAuthorityFrame and sends full or urgent state, or runs the client frame. Peers
 * are tied to residents through netSeats, and resident ids are 1-based positions in residents.
 * Each seated resident's staged TravellerPose lives in netPoses. BindNetPose copies a pose into
 * the single-player fields (feet, heading, runeCount, action and the rest), and CaptureTraveller
 * reads them back, which is how WithNetPeer runs a guest's command as if that guest were the local
 * player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Actor.Presentation {
    public sealed partial class FordVillage : MonoBehaviour {
        /// <summary>
        /// Advances every seated resident by the steps queued in its peer's motion inbox. When
        /// publish is set, it also builds one motion frame per peer, holding only the poses that
        /// peer can see. serverMotionTick goes up on every call, so published frames skip the tick
        /// numbers of unpublished calls.
        /// </summary>
        void SimulateMotionTick(FordNetSession session, bool publish) {
            serverMotionTick++;
            foreach (int peer in session.Peers) {
                int id = NetPeerResident(peer);
                // Ids are kept to 1..48, the same cap the publish loop puts on authorityPoses. The
                // peer number must also be a valid index into motionInbox.
                if (id < 1 || id > 48 || peer < 1 || peer >= motionInbox.Length) {
                    continue;
                }
                Resident rider = NetResident(id);
                if (rider == null) {
                    continue;
                }
                float speed = NetActorSpeed(rider);
                // A null inbox yields zero usable steps, and NetActorSpeed gives 0 for a resident
                // that may not act. Only the first `usable` entries of motionSteps are read below.
                int usable = motionInbox[peer]?.ReadTick(motionSteps, speed, Time.realtimeSinceStartupAsDouble) ?? 0;
                NetGait gait = Gait(id);
                Vector2 start = rider.at;
                for (int i = 0; i < usable; i++) {
                    FordMotion.Axis step = motionSteps[i];
                    rider.at = AdvanceMap(rider.at, step, speed);
                    // Facing changes only on a nonzero step, so a resident that stops keeps the
                    // last direction it moved in.
                    if (step.x != 0 || step.y != 0) {
                        gait.face = step.Direction;
                    }
                }
                // A squared threshold of 0.0001 means a net displacement above 0.01 units this
                // tick counts as moving.
                gait.moving = (rider.at - start).sqrMagnitude > 0.0001f;
                rider.facing = FacingFire(ToScreen(gait.face));
                // The staged pose is written back only when its facing or heading changed, so
                // WithNetPeer and later state sends see the direction the resident actually moved.
                if (netPoses.TryGetValue(rider, out TravellerPose staged)
                    && (staged.facing != gait.face || staged.heading != rider.facing)) {
                    staged.facing = gait.face;
                    staged.heading = rider.facing;
                    netPoses[rider] = staged;
                }
                // For the host's own resident, previousFeet is kept one step behind feet, and the
                // heading fields are mirrored so local rendering follows the simulated position.
                if (rider == localResident) {
                    previousFeet = feet;
                    feet = rider.at;
                    worldHeading = gait.face;
                    heading = rider.facing;
                }
            }
            if (!publish || session.Peers.Length == 0) {
                return;
            }
            // Counts the poses placed in authorityPoses. The cap of 48 keeps writes inside the
            // array's range.
            int visible = 0;
            foreach (Resident actor in residents) {
                int id = NetResidentId(actor);
                if (id <= 0 || id > 48 || visible >= 48) {
                    continue;
                }
                NetGait gait = Gait(id);
                // Displacement is measured from the position stored at the previous publish, not
                // from the start of this tick.
                Vector2 movement = actor.at - gait.previous;
                // Human riders already got gait.moving and gait.face in the first loop. Only
                // non-humans work out facing here.
                if (!NetIsHuman(actor)) {
                    // Requiring placed means a resident's first publish never reports movement,
                    // because gait.previous holds no real position yet.
                    gait.moving = gait.placed && movement.sqrMagnitude > 0.0001f;
                    // The watch hunter faces its steering direction even while standing still.
                    if (actor == watchHunter && hunterDirection.sqrMagnitude > 0.001f) {
                        gait.face = hunterDirection.normalized;
                    } else if (gait.moving) {
                        gait.face = movement.normalized;
                    } else if (!gait.placed) {
                        gait.face = FromScreen(actor.facing switch {
                            "North" => Vector2.down,
                            "South" => Vector2.up,
                            "West" => Vector2.left,
                            _ => Vector2.right
                        });
                    }
                }
                // Stores this position so the next publish can measure movement from it.
                gait.previous = actor.at;
                gait.placed = true;
                authorityPoses[visible++] = new FordMotion.Pose {
                    id = id,
                    at = actor.at,
                    face = gait.face,
                    moving = gait.moving
                };
            }
            foreach (int peer in session.Peers) {
                if (peer < 1 || peer >= motionInbox.Length) {
                    continue;
                }
                Resident rider = NetResident(NetPeerResident(peer));
                if (rider == null) {
                    continue;
                }
                // Each peer receives its own resident plus every actor within sight. A fallen
                // rider has no viewpoint, so NetInRange passes every actor and that peer receives
                // all poses.
                int rows = 0;
                for (int i = 0; i < visible; i++) {
                    FordMotion.Pose companion = authorityPoses[i];
                    Resident actor = NetResident(companion.id);
                    if (actor == rider || NetObservable(rider, actor)) {
                        FordMotion.WriteRow(motionFrame, rows++, companion);
                    }
                }
                // The header is written after the rows because the row count is only known once
                // the loop ends.
                FordMotion.BeginState(motionFrame, serverMotionTick, rows, netRound);
                FordMotion.Inbox inbox = motionInbox[peer];
                // The inbox's ack goes at byte offset 5 and its latest value at offset 14. A peer
                // with no inbox gets 0 for both.
                FordMotion.PutInt(motionFrame, 5, inbox == null ? 0 : inbox.ack);
                FordMotion.PutInt(motionFrame, 14, inbox == null ? 0 : inbox.latest);
                // Residence time is sent in quarter milliseconds, clamped to 0..65534, with 65535
                // meaning there is no inbox or the value is negative. For example, 12.3 ms becomes
                // round(49.2) = 49.
                int observed = inbox == null || inbox.residenceMs < 0f
                    ? 65535
                    : Mathf.Clamp(Mathf.RoundToInt(inbox.residenceMs * 4f), 0, 65534);
                // The 16-bit value is stored low byte first, in bytes 18 and 19.
                motionFrame[18] = (byte)observed;
                motionFrame[19] = (byte)(observed >> 8);
                // The frame length is a 20-byte header plus 12 bytes per row. With 3 rows, 56
                // bytes are sent.
                session.SendMoveState(peer, motionFrame, 20 + 12 * rows);
            }
        }
        /// <summary>
        /// Works out gait from the distance between this draw position and the previous one. The
        /// first draw after placement counts as a distance of 0. A near-zero face argument leaves
        /// the stored facing unchanged.
        /// </summary>
        void DrawMovingResident(Resident person, int id, Vector2 at, Vector2 face, float time, float dt) {
            NetGait gait = Gait(id);
            float distance = gait.placed ? Vector2.Distance(gait.previous, at) : 0;
            gait.previous = at;
            gait.placed = true;
            gait.moving = distance > .001f;
            if (face.sqrMagnitude > .001f) {
                gait.face = face;
            }
            person.facing = FacingFire(ToScreen(gait.face));
            PoseFigure(person.figure, at, 0, 0);
            // A suppressed resident is still positioned, but its animation frame is left to the
            // code that suppressed it.
            if (NetMotionSuppressed(person)) {
                return;
            }
            bool monster = NetActorWolf(person);
            // A monster keeps Vampire art only if its current role is already Vampire, and
            // otherwise uses Werewolf. A civilian's trade is clamped to the six professions 0..5.
            string role = monster ? (person.role.name == "Vampire" ? "Vampire" : "Werewolf") : Professions[Mathf.Clamp(NetActorTrade(person), 0, 5)];
            Drawing body = library[role];
            // The drawing and its Winter variant are swapped only when the body changes, so the
            // lookups are not repeated every frame.
            if (person.role != body) {
                person.role = body;
                person.winter = library[role + "Winter"];
            }
            // Walk phase advances by distance divided by the full speed (94 for monsters, 78
            // otherwise), the same figures NetActorSpeed uses. At unscaled full speed, the phase
            // therefore gains about 1 per second; for example, 39 units walked at 78 adds 0.5.
            gait.walk = gait.moving ? gait.walk + distance / (monster ? 94f : 78f) : 0;
            // Idle time builds up only while standing and resets to 0 as soon as the resident
            // moves.
            gait.idle = gait.moving ? 0 : gait.idle + dt;
            string[] rows = gait.moving ? (monster ? NetRun : NetWalk) : NetIdle;
            // The direction index picks the entry in NetRun, NetWalk or NetIdle: North 0, East 1,
            // South 2, and anything else 3.
            int direction = person.facing switch {
                "North" => 0,
                "East" => 1,
                "South" => 2,
                _ => 3
            };
            SetDrawing(person.figure, body.Find(rows[direction]).At(gait.moving ? gait.walk : gait.idle));
        }
        /// <summary>
        /// A null observer counts as seeing every point.
        /// </summary>
        static bool NetInRange(Vector2? observer, Vector2 point) {
            return !observer.HasValue || (observer.Value - point).sqrMagnitude <= NetSightRadius * NetSightRadius;
        }
        /// <summary>
        /// A fallen resident has no viewpoint, which makes NetObservable true for every actor it is
        /// asked about.
        /// </summary>
        Vector2? NetViewpoint(Resident actor) {
            return ResidentFallen(actor) ? null : actor.at;
        }
        bool NetObservable(Resident observer, Resident actor) {
            return observer != null && actor != null && NetInRange(NetViewpoint(observer), actor.at);
        }
        bool NetAuthority {
            get { return net && net.IsAuthority; }
        }
        bool NetGuest {
            get { return net && !net.IsAuthority && netReceived; }
        }
        /// <summary>
        /// Applies only to a non-authority session. Before the client is ready, it waits while the
        /// session is busy or holds a room code. After that, it waits until the first world state
        /// arrives. A null or authority session never waits.
        /// </summary>
        bool WaitingForOnlineWorld(FordNetSession s) {
            return s && !s.IsAuthority && (!s.IsClientReady ? (s.Busy || !string.IsNullOrEmpty(s.RoomCode)) : !netReceived);
        }
        /// <summary>
        /// The HUD surface size is divided by HudScale so the menu works in unscaled HUD units.
        /// </summary>
        void UpdateWaitingMenu(FordNetSession s) {
            float scale = HudScale;
            HandleOnlineMenu(s, HudSurface.width / scale, HudSurface.height / scale, Keyboard.current, Mouse.current);
            ForgetHudPress();
        }
        int NetLocalPeer {
            get { return net ? net.LocalPeer : 0; }
        }
        /// <summary>
        /// Ids are 1-based, so 0, negative numbers or anything past the list end give null.
        /// </summary>
        Resident NetResident(int id) {
            return id > 0 && id <= residents.Count ? residents[id - 1] : null;
        }
        /// <summary>
        /// An unknown resident gives IndexOf -1, which comes out as id 0, the same as null.
        /// </summary>
        int NetResidentId(Resident p) {
            return p == null ? 0 : residents.IndexOf(p) + 1;
        }
        /// <summary>
        /// An unseated peer gives -1, which SimulateMotionTick's id check rejects.
        /// </summary>
        int NetPeerResident(int peer) {
            return netSeats.TryGetValue(peer, out Resident p) ? NetResidentId(p) : -1;
        }
        /// <summary>
        /// A linear scan over seats. It returns 0 when the resident holds no seat. NetJoin only
        /// seats peers 1..8, which makes NetIsHuman a seat test.
        /// </summary>
        int NetPeerOf(Resident p) {
            foreach (KeyValuePair<int, Resident> pair in netSeats) {
                if (pair.Value == p) {
                    return pair.Key;
                }
            }
            return 0;
        }
        bool NetIsHuman(Resident p) {
            return NetPeerOf(p) > 0;
        }
        int NetActorTrade(Resident p) {
            if (p == null || !netPoses.TryGetValue(p, out TravellerPose pose)) {
                // An unseated resident's trade comes from its role name, or for the watch hunter
                // from its civilian drawing. Any name not among Professions gives IndexOf -1,
                // which clamps to trade 0.
                return Mathf.Clamp(Array.IndexOf(Professions, p != null && p == watchHunter ? hunterCivilian?.name : p?.role?.name), 0, 5);
            }
            return pose.job;
        }
        void NetCivilianArt(Resident person, int trade) {
            person.role = library[Professions[trade]];
            person.winter = library[person.role.name + "Winter"];
        }
        bool NetActorWolf(Resident p) {
            if (p == null) {
                return false;
            }
            // The watch hunter's form is tracked in hunterIsWolf. Anyone else is a wolf only
            // through a staged pose.
            return p == watchHunter ? hunterIsWolf : netPoses.TryGetValue(p, out TravellerPose pose) && pose.wolf;
        }
        bool NetMorphing(Resident p) {
            if (p == null || !netPoses.TryGetValue(p, out TravellerPose pose)) {
                return false;
            }
            // A resident is morphing while morph has not reached its target: rising to 1 when
            // becoming a wolf, falling to 0 when turning back.
            return pose.wolf ? pose.morph < 1 : pose.morph > 0;
        }
        /// <summary>
        /// Any one of these stops movement animation. An action counts as running until its length
        /// has passed since actionAt.
        /// </summary>
        bool NetMotionSuppressed(Resident p) {
            return !p.figure.enabled
                || ResidentFallen(p)
                || IsIncapacitated(p)
                || IsBatFlying(p)
                || CouncilClearingOccupied
                || NetMorphing(p)
                || netPoses.TryGetValue(p, out TravellerPose pose)
                && pose.action != null
                && Time.timeSinceLevelLoad - pose.actionAt < pose.action.length;
        }
        float NetActorSpeed(Resident p) {
            // Speed is 0 when the watch is over, a council is sitting, the resident cannot act, is
            // morphing or its peer is crafting. Otherwise it is 94 for a wolf and 78 for a human,
            // scaled by ResidentMovementScale.
            return p == null || WatchFinished || CouncilActive || !ResidentCanAct(p) || NetMorphing(p) || NetCrafting(NetPeerOf(p)) ? 0 : (NetActorWolf(p) ? 94 : 78) * ResidentMovementScale(p);
        }
        bool NetMayAct(int peer) {
            return netSeats.TryGetValue(peer, out Resident p) && ResidentCanAct(p) && !CouncilActive && !WatchFinished && !NetMorphing(p);
        }
        /// <summary>
        /// Makes p the local player by copying its staged pose into the single-player fields. A
        /// null heading falls back to South.
        /// </summary>
        void BindNetPose(Resident p, TravellerPose pose) {
            localResident = p;
            player = p.figure;
            feet = p.at;
            profession = pose.job;
            runeCount = pose.runes;
            carriesWolfMark = pose.marked;
            wolfForm = pose.wolf;
            morph = pose.morph;
            gaitTime = pose.gait;
            idleTime = pose.idle;
            worldHeading = pose.facing;
            heading = pose.heading ?? "South";
            action = pose.action;
            actionStart = pose.actionAt;
        }
        /// <summary>
        /// Runs command as the peer's resident. It saves the current local state, binds the peer's
        /// staged pose (with the facing from its latest gait), captures the result back into
        /// netPoses and moves the resident to the resulting feet. The finally block restores the
        /// acting peer and rebinds the previous local resident. If that resident was p, the rebind
        /// uses the updated pose; otherwise it uses the saved snapshot and restores feet, because
        /// BindNetPose sets feet from the resident's position. If command throws, the capture is
        /// skipped and the staged pose stays as it was.
        /// </summary>
        void WithNetPeer(int peer, Action command) {
            if (!netSeats.TryGetValue(peer, out Resident p)) {
                return;
            }
            Resident oldResident = localResident;
            TravellerPose saved = CaptureTraveller();
            Vector2 oldFeet = feet;
            int previousPeer = netActingPeer;
            netActingPeer = peer;
            TravellerPose staged = netPoses[p];
            NetGait actorGait = Gait(NetResidentId(p));
            // Gait facing replaces the staged facing only once the gait has been placed with a
            // nonzero face, so a fresh pose keeps its default.
            if (actorGait.placed && actorGait.face.sqrMagnitude > 0) {
                staged.facing = actorGait.face;
                staged.heading = p.facing;
            }
            BindNetPose(p, staged);
            try {
                command();
                netPoses[p] = CaptureTraveller();
                p.at = feet;
            } finally {
                netActingPeer = previousPeer;
                BindNetPose(oldResident, oldResident == p ? netPoses[p] : saved);
                if (oldResident != p) {
                    feet = oldFeet;
                }
            }
        }
        /// <summary>
        /// Appends residents until the list holds id entries. Trades cycle through the six
        /// professions by list position. Each new home and trade is recorded in the same order as
        /// residents, so NetStartWatch can look them up by id - 1.
        /// </summary>
        void NetEnsureResident(int id) {
            while (residents.Count < id) {
                int trade = residents.Count % 6;
                Drawing body = library[Professions[trade]];
                Motion rest = body.Find("IdleSouth");
                Resident added = AddResident(body, Place("Путник", rest.frames[0], flatView.StartAt, 0, false, null), null, flatView.StartAt);
                netHomes.Add(added.at);
                netHomeTrades.Add(trade);
                Owner(added);
            }
        }
        /// <summary>
        /// Only the authority seats peers, and only peers 1..8. Clearing the last sequence and the
        /// packet budget lets a reconnecting guest whose sequence restarts be accepted again. A
        /// peer that is already seated only gets a full state sent right away.
        /// </summary>
        void NetJoin(int peer, string displayName) {
            if (!NetAuthority || peer <= 0 || peer > 8) {
                return;
            }
            netLastCommand.Remove(peer);
            netPacketBudget.Remove(peer);
            if (netSeats.ContainsKey(peer)) {
                netNextState = 0;
                return;
            }
            // Peer 1 takes the last original resident, peers 2..netBaseCount take the one before
            // their number, and higher peers take their own number. With netBaseCount 5: peer 1
            // gets resident 5, peer 2 gets 1, peer 5 gets 4, and peer 6 gets 6, which
            // NetEnsureResident creates.
            int id = peer == 1 ? netBaseCount : peer <= netBaseCount ? peer - 1 : peer;
            NetEnsureResident(id);
            Resident p = NetResident(id);
            netSeats.Add(peer, p);
            // Outside a running watch, seating a peer on the hunter's resident takes that resident
            // away from hunter control.
            if (!WatchRunning && p == watchHunter) {
                watchHunter = null;
                hunterIsWolf = hunterMoving = false;
            }
            netPoses[p] = new TravellerPose { job = (peer - 1) % 6, heading = "South", facing = Vector2.up };
            // The peer number gives grid offsets of -1..1 and a distance of 8 + 2 × peer. For
            // example, peer 2 uses (1, -1) and 12.
            p.at = DropSpot(flatView.StartAt, new Vector2((peer % 3) - 1, ((peer / 3) % 3) - 1), 8 + 2 * peer);
            NetCivilianArt(p, (peer - 1) % 6);
            // The held item's object and the pocket entry are cleared before SeedTravellerBag
            // gives the joiner a new bag.
            if (pocketOwners.TryGetValue(p, out PocketOwner entry) && entry.hand) {
                Destroy(entry.hand.gameObject);
            }
            pocketOwners.Remove(p);
            // A host that is not seated itself adopts the joiner as its local resident.
            if (p == localResident || !NetIsHuman(localResident)) {
                BindNetPose(p, netPoses[p]);
            }
            SeedTravellerBag(p);
            netNextState = 0;
        }
        void NetExpire(int peer) {
            if (!NetAuthority || !netSeats.TryGetValue(peer, out Resident p)) {
                return;
            }
            TravellerPose pose = netPoses[p];
            ForgetVillageJob(p);
            netPoses.Remove(p);
            netSeats.Remove(peer);
            netLastCommand.Remove(peer);
            netPacketBudget.Remove(peer);
            netUrgent.Remove(peer);
            netNotices.Remove(peer);
            CouncilSeat seat = SeatFor(p);
            if (seat != null) {
                seat.isTraveller = false;
            }
            // If the rival traveller leaves during a watch, its resident becomes the AI hunter and
            // keeps its pose state. hunterTransform is set back in time so the transform animation
            // resumes at the same progress. For example, a wolf at morph 0.6 with a 2 s Transform
            // started 1.2 s ago; a human at morph 0.6 started (1 - 0.6) × 2 = 0.8 s ago.
            if (p == rivalTraveller && WatchRunning) {
                watchHunter = p;
                hunterCivilian = library[Professions[pose.job]];
                hunterRunes = pose.runes;
                hunterIsWolf = pose.wolf;
                hunterTransform = Time.timeSinceLevelLoad - (pose.wolf ? pose.morph : 1 - pose.morph) * hunterCivilian.Find("Transform").length;
                // A lunge time is kept only if the current action's name starts with Lunge;
                // otherwise -1000 means there was no recent lunge.
                hunterLastLunge = pose.action != null && pose.action.name.StartsWith("Lunge", StringComparison.Ordinal) ? pose.actionAt : -1000;
                hunterStrike = Owner(p).lungeReady;
                hunterGait = pose.gait;
                hunterDirection = pose.facing;
                rivalTraveller = null;
                hunterRepath = 0;
                hunterWaypoint = 0;
                hunterPath.Clear();
            } else {
                if (p == rivalTraveller) {
                    rivalTraveller = null;
                }
                NetCivilianArt(p, pose.job);
            }
            // If the departing peer was the local resident, the first seated peer, in net.Peers
            // order, becomes local.
            if (p == localResident) {
                foreach (int remaining in net.Peers) {
                    if (netSeats.TryGetValue(remaining, out Resident fallback)) {
                        BindNetPose(fallback, netPoses[fallback]);
                        break;
                    }
                }
            }
            netNextState = 0;
        }
        /// <summary>
        /// Removes the same five handlers OnlineFrame adds, so a later session does not call into
        /// this one.
        /// </summary>
        void NetForget() {
            if (net) {
                net.PeerJoined -= NetJoin;
                net.PeerLeft -= NetReleaseBench;
                net.PeerExpired -= NetExpire;
                net.Command -= NetReceiveCommand;
                net.State -= NetReceiveState;
            }
            NetStopMovement();
            net = null;
        }
        /// <summary>
        /// Returns true when the online path handled the frame, and false to let the offline
        /// village run.
        /// </summary>
        bool OnlineFrame(float time, float dt) {
            FordNetSession current = FordNetSession.Active;
            if (!current || (!current.IsAuthority && !current.IsClientReady)) {
                if (WaitingForOnlineWorld(current)) {
                    if (netReceived) {
                        netReceived = false;
                        NetStopMovement();
                    }
                    UpdateWaitingMenu(current);
                    return true;
                }
                // The session went away after this village had joined it, so online state is
                // dropped and the scene reloaded.
                if (netStartedHere) {
                    NetForget();
                    netStartedHere = false;
                    netReceived = false;
                    ReloadVillageScene();
                    return true;
                }
                return false;
            }
            // On the first frame of a new session, each starting resident's home and trade is
            // recorded before NetJoin moves anyone or changes their art. netBaseCount fixes the
            // seat mapping for the rest of the session.
            if (net != current) {
                net = current;
                netStartedHere = true;
                netBaseCount = residents.Count;
                foreach (Resident p in residents) {
                    netHomes.Add(p.at);
                    netHomeTrades.Add(NetActorTrade(p));
                }
                netWriter = new BinaryWriter(netBuffer, Encoding.UTF8, true);
                net.PeerJoined += NetJoin;
                net.PeerLeft += NetReleaseBench;
                net.PeerExpired += NetExpire;
                net.Command += NetReceiveCommand;
                net.State += NetReceiveState;
                // The authority seats every peer that was already in the session before the
                // handlers were attached.
                if (NetAuthority) {
                    foreach (int peer in net.Peers) {
                        NetJoin(peer, net.GetName(peer));
                    }
                }
            }
            if (NetAuthority) {
                NetAuthorityFrame(time, dt);
                // A full state goes to every seated peer every 0.125 s. In between, urgent peers
                // are sent state at most once every 0.05 s each.
                bool full = time >= netNextState;
                if (full || netUrgent.Count > 0) {
                    if (full) {
                        netNextState = time + .125f;
                    }
                    netSerial++;
                    foreach (int peer in net.Peers) {
                        // A pass that is not full skips peers that are not urgent or were sent to
                        // less than 0.05 s ago. Unseated peers are always skipped.
                        if (!netSeats.ContainsKey(peer) || !full && (!netUrgent.Contains(peer) || time - netLastSent[peer] < .05f)) {
                            continue;
                        }
                        NetSendState(peer);
                        netLastSent[peer] = time;
                        netUrgent.Remove(peer);
                    }
                }
                return true;
            }
            if (!netReceived) {
                UpdateWaitingMenu(current);
                return true;
            }
            NetClientFrame(time, dt);
            return true;
        }
        /// <summary>
        /// A watch needs at least two peers and cannot start while one is running.
        /// </summary>
        void NetStartWatch() {
            if (net.Peers.Length < 2 || WatchRunning) {
                return;
            }
            NetStopMovement();
            NetResetCraft();
            FinishCouncilClearing();
            NetClearMemorials();
            ResetVillageJobs();
            // Each round has an even chance of being a vampire night.
            vampireNight = councilRandom.Next(2) == 0;
            batDestination = -1;
            foreach (Worksite line in worksites) {
                line.orders = line.flour = 0;
                line.ready = 0;
            }
            bridgeMended = false;
            bellUntil = 0;
            foreach ((int start, byte _) in bridgeTrail) {
                trail[start] = 0;
            }
            SetDrawing(bridgeArt, library["RepairBridge"].Find("Broken").frames[0]);
            ResetCouncil();
            ResetSatchelRound();
            netNotices.Clear();
            watchJobs = 0;
            watchDay = 1;
            watchHunter = null;
            secondTraveller = null;
            hunterIsWolf = hunterMoving = false;
            hunterRunes = hunterWaypoint = 0;
            hunterPath.Clear();
            hunterLastLunge = hunterTransform = -1000;
            hunterStrike = hunterGait = hunterRepath = 0;
            int[] peers = net.Peers;
            rivalTraveller = netSeats[peers[councilRandom.Next(peers.Length)]];
            // Humans are spread to the right of the start spot at 3 units per peer number.
            // Non-humans go back to the home and trade recorded when they were first seen.
            foreach (Resident p in residents) {
                if (NetIsHuman(p)) {
                    p.at = DropSpot(flatView.StartAt, Vector2.right, NetPeerOf(p) * 3);
                } else {
                    int id = NetResidentId(p) - 1;
                    p.at = netHomes[id];
                    NetCivilianArt(p, netHomeTrades[id]);
                    SetDrawing(p.figure, p.role.Find("IdleSouth").frames[0]);
                }
                PocketOwner o = Owner(p);
                o.home = o.destination = o.lastStep = p.at;
                p.figure.color = Color.white;
                p.figure.enabled = true;
            }
            foreach (KeyValuePair<int, Resident> pair in netSeats) {
                Resident p = pair.Value;
                int trade = NetActorTrade(p);
                // Every seated pose starts fresh, and only the rival traveller carries the wolf
                // mark.
                netPoses[p] = new TravellerPose { job = trade, marked = p == rivalTraveller, heading = "South", facing = Vector2.up };
                NetCivilianArt(p, trade);
                SeedTravellerBag(p);
            }
            if (netPoses.TryGetValue(localResident, out TravellerPose local)) {
                BindNetPose(localResident, local);
            }
            // All stones go dormant and hidden before RaiseStones sets up the new round.
            foreach (Stone stone in stones) {
                stone.phase = StonePhase.Dormant;
                stone.debris = false;
                if (stone.figure) {
                    stone.figure.enabled = false;
                }
                if (stone.remains) {
                    stone.remains.enabled = false;
                }
            }
            RaiseStones();
            IndexSolidAltars();
            foreach (Fixture lamp in torches) {
                SetTorchLit(lamp, false);
            }
            vigil = Vigil.OnWatch;
            timeOfDay = .3f;
            watchResult = "";
            // Raising the round number makes NetReceiveCommand reject commands stamped with the
            // previous round.
            netRound++;
            ResetMarketRound();
            net.SetRoundStarted(true);
            netNextState = 0;
        }
        /// <summary>
        /// Destroys the sprites of every council bay, then leaves a single new bay.
        /// </summary>
        void NetClearMemorials() {
            foreach (CouncilBay bay in councilBays) {
                foreach (SpriteRenderer paint in new[] { bay.floor, bay.east, bay.west, bay.beam, bay.lever, bay.memory }) {
                    if (paint) {
                        paint.enabled = false;
                        Destroy(paint.gameObject);
                    }
                }
            }
            councilBays.Clear();
            AddCouncilBay();
        }
        /// <summary>
        /// A command is the opcode byte, the round as an Int32, a rising sequence as an Int32, then
        /// the arguments. The 1 + 4 + 4 header matches the receiver's 9-byte minimum. The shared
        /// buffer is emptied first, and only its used length is sent.
        /// </summary>
        void NetSendCommand(byte opcode, Action<BinaryWriter> arguments = null) {
            if (!NetGuest || !net.IsClientReady) {
                return;
            }
            netBuffer.SetLength(0);
            netWriter.Write(opcode);
            netWriter.Write(netRound);
            netWriter.Write(++netLocalSequence);
            arguments?.Invoke(netWriter);
            net.SendCommand(netBuffer.GetBuffer(), true, (int)netBuffer.Length);
        }
        void NetReceiveCommand(int peer, byte[] data, int length) {
            // Commands are dropped unless this side is the authority, the peer is seated and the
            // length is 9..1024 bytes.
            if (!NetAuthority || !netSeats.ContainsKey(peer) || length < 9 || length > 1024) {
                return;
            }
            using (var body = new MemoryStream(data, 0, length, false)) {
                using (var reader = new BinaryReader(body)) {
                    byte op = reader.ReadByte();
                    if (reader.ReadInt32() != netRound) {
                        return;
                    }
                    int sequence = reader.ReadInt32();
                    // Each sequence must be higher than the last one accepted from that peer, so
                    // repeated or late commands are ignored.
                    if (netLastCommand.TryGetValue(peer, out int previous) && sequence <= previous) {
                        return;
                    }
                    netLastCommand[peer] = sequence;
                    float now = Time.realtimeSinceStartup;
                    // Each peer gets a one-second window that restarts once a second has passed.
                    // The count goes up before the check, so 90 commands per window are handled
                    // and the rest dropped. A new peer's default window of 0 always restarts.
                    netPacketBudget.TryGetValue(peer, out var budget);
                    if (now - budget.window >= 1f) {
                        budget = (now, 0);
                    }
                    netPacketBudget[peer] = (budget.window, budget.count + 1);
                    if (budget.count >= 90) {
                        return;
                    }
                    // Only the owner peer may start a watch. Crafting has its own handler, and
                    // every other command runs as the peer through WithNetPeer. Arguments cut
                    // short end in a caught exception, and then the peer is not marked urgent.
                    try {
                        if (op == NetStart) {
                            if (peer == net.OwnerPeer) {
                                NetStartWatch();
                            }
                        } else if (op == CraftCommand) {
                            NetCraftCommand(peer, reader);
                        } else {
                            WithNetPeer(peer, () => NetAction(peer, op, reader));
                        }
                        netUrgent.Add(peer);
                    } catch (EndOfStreamException) {
                    } catch (FormatException) {
                    }
                }
            }
        }
        /// <summary>
        /// Runs inside WithNetPeer, so localResident, feet, heading and the rune fields belong to
        /// the acting peer. While a council sits, only speaking and voting go through.
        /// </summary>
        void NetAction(int peer, byte op, BinaryReader r) {
            if (CouncilActive) {
                if (op == NetSpeak) {
                    CouncilSpeak(r.ReadString());
                }
                if (op == NetVote) {
                    CouncilVote(r.ReadSByte());
                }
                return;
            }
            if (!NetMayAct(peer) || NetCrafting(peer)) {
                return;
            }
            float now = Time.timeSinceLevelLoad;
            switch (op) {
            // Changing trade cycles through the six professions and is ignored during a watch.
            case NetTrade:
                if (!WatchRunning) {
                    profession = (profession + 1) % 6;
                    localResident.role = library[Professions[profession]];
                    localResident.winter = library[localResident.role.name + "Winter"];
                }
                break;
            case NetBatFlight:
                StartBatFlight(r.ReadByte());
                break;
            case NetMarketCommand:
                ApplyMarket((MarketOperation)r.ReadByte(), r.ReadByte());
                break;
            case NetRing:
                TryRingCouncil();
                break;
            case NetSelect:
                SelectItemSlot(r.ReadByte());
                break;
            case NetMoveSlot:
                MoveItemSlot(r.ReadByte(), r.ReadByte());
                break;
            case NetDrop:
                DropItemSlot(r.ReadByte(), r.ReadBoolean());
                break;
            case NetPickup:
                PickUpItem();
                break;
            case JobCommand:
                NetVillageJobCommand(r);
                break;
            // The target becomes the focus only if it is valid within the equipped item's use
            // radius. The item is used either way.
            case NetUse: {
                Resident target = NetResident(r.ReadUInt16());
                PocketOwner holder = Owner(localResident);
                if (IsValidFocus(target, UseRadius(holder.bag.Equipped), holder.bag.Equipped)) {
                    holder.focus = target;
                }
                UseActiveItem();
                break;
            }
            case NetRescue:
                if (TryRescueNearby()) {
                    action = CurrentBody.Find(wolfForm ? "Idle" + heading : "Rescue");
                    actionStart = now;
                }
                break;
            case NetInteract:
                FindStones();
                // A marked human standing by a stone with fewer than 3 runes takes a rune and
                // spends the stone. Otherwise the interaction plays Work, or for a wolf a lunge
                // that strikes.
                if (carriesWolfMark && !wolfForm && nearbyStone >= 0 && runeCount < 3) {
                    stones[nearbyStone].phase = StonePhase.Spent;
                    stones[nearbyStone].since = now;
                    runeCount++;
                    RememberCouncilWitness(localResident, CouncilSight.Rune);
                } else {
                    action = CurrentBody.Find(wolfForm ? "Lunge" + heading : "Work");
                    actionStart = now;
                    if (wolfForm) {
                        WolfStrikeResident();
                    }
                }
                break;
            case NetTransform:
                // Changing into a wolf needs the mark, human form, the moon up and exactly 3
                // runes, which are then used up.
                if (carriesWolfMark && !wolfForm && MoonIsUp && runeCount == 3) {
                    RememberCouncilWitness(localResident, CouncilSight.Change);
                    wolfForm = true;
                    runeCount = 0;
                    action = null;
                }
                break;
            case NetTorch: {
                Fixture nearby = null;
                // 900 is a squared distance, so only torches within 30 units count. Because of <=,
                // a tie goes to the later torch. During a watch, lighting a torch costs one Oil,
                // while putting one out is free.
                float nearest = 900f;
                foreach (Fixture lamp in torches) {
                    float distance = ((Vector2)lamp.position - feet).sqrMagnitude;
                    if (distance <= nearest) {
                        nearest = distance;
                        nearby = lamp;
                    }
                }
                if (nearby != null && (nearby.lit || !WatchRunning || TakeItem(FordItem.Oil, 1))) {
                    SetTorchLit(nearby, !nearby.lit);
                }
                break;
            }
            }
        }
        /// <summary>
        /// Steps the authority's world in this order: bat flights, council, crafting, then the
        /// day-dependent simulation, patrol night, market, movement, and finally per-resident
        /// upkeep and victory checks.
        /// </summary>
        void NetAuthorityFrame(float time, float dt) {
            AdvanceBatFlights(time);
            if (CouncilActive) {
                StepCouncil(dt);
            }
            NetCraftFrame(time, dt, false);
            if (!CouncilActive && !WatchFinished) {
                float previous = timeOfDay;
                AdvanceDay(dt, false);
                // When the day crosses 0.25, the watch's dawn is resolved, and every seated
                // traveller loses its runes and wolf form.
                if (previous < .25f && timeOfDay >= .25f) {
                    ResolveWatchDawn();
                    NewRuneDay(time);
                    foreach (KeyValuePair<int, Resident> pair in netSeats) {
                        TravellerPose pose = netPoses[pair.Value];
                        pose.runes = 0;
                        pose.wolf = false;
                        netPoses[pair.Value] = pose;
                    }
                }
                foreach (KeyValuePair<int, Resident> pair in netSeats) {
                    Resident p = pair.Value;
                    TravellerPose pose = netPoses[p];
                    // Morph moves toward its target at 1 / Transform length per second. For
                    // example, a 2 s Transform changes by 0.5 per second.
                    pose.morph = Mathf.MoveTowards(pose.morph, pose.wolf ? 1 : 0,
                        dt / library[Professions[pose.job]].Find("Transform").length);
                    if (pose.action != null && time - pose.actionAt >= pose.action.length) {
                        pose.action = null;
                    }
                    netPoses[pair.Value] = pose;
                    // Monster art appears only once morph reaches 1, so the civilian art stays
                    // during the change.
                    p.role = library[pose.wolf && pose.morph >= 1 ? MonsterDrawingName : Professions[pose.job]];
                    p.winter = library[p.role.name + "Winter"];
                }
                // Rebinds the host's own fields so they reflect the pose updated above.
                if (netPoses.TryGetValue(localResident, out TravellerPose localPose)) {
                    BindNetPose(localResident, localPose);
                }
                if (watchHunter != null) {
                    StepWatchHunter(time, dt);
                }
                foreach (Resident actor in residents) {
                    if (!NetIsHuman(actor) && actor != watchHunter && !ResidentFallen(actor)) {
                        WalkVillageErrand(actor, time, dt);
                    }
                }
                UpdateAltars(time);
                NetUpdateAnimals(time, dt);
                UpdateNightSky(dt, time, false);
            }
            ConsiderPatrolNight(time);
            UpdateMarketDay();
            NetStepMovement(time, dt, false);
            if (!CouncilActive && !WatchFinished) {
                foreach (Resident actor in residents) {
                    // A resident collects time by the fire only while the moon is up, it stands
                    // still and there is heat at its spot. Any other frame resets the count.
                    bool cold = MoonIsUp && !NetResidentMoving(actor) && HeatAt(actor.at) != null;
                    actor.waitAtFire = cold ? actor.waitAtFire + dt : 0;
                    if (!CanHold(actor)) {
                        Owner(actor).bag.Stow();
                    }
                }
                StepPatrols(time, dt);
                UpdateItemEffects(time);
                CheckWatchVictory();
            }
            // Clears the session's round flag once the watch has finished.
            if (WatchFinished && net.RoundStarted) {
                net.SetRoundStarted(false);
            }
        }
    }
}
