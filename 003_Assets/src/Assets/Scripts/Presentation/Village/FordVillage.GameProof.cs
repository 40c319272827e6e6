/*
 * Runs two scripted end-to-end checks of the networked village: a staged gameplay scenario and a
 * timed motion measurement. For the scenario, BeginGameStage sets up residents, items, time of day
 * and council state for one stage and picks the acting peer. IssueGameProofCommand then sends that
 * stage's command from the local peer, GameStageVerified judges the outcome from the server's or a
 * client's view, and CompleteGameProof writes a JSON receipt. The motion check reads command-line
 * flags, starts once enough peers are present and the watch runs, and steers the player in
 * 0.65-second legs while sampling acknowledgements and remote poses. FinishMotionProof then
 * reports percentile statistics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Actor.Presentation
{
    public sealed partial class FordVillage : MonoBehaviour
    {
        /// <summary>
        /// Resets the shared qa record and places people and items so that the stage's single
        /// command can succeed. Done and Failed only broadcast. The owner peer's seat is the
        /// default actor, and the visitor is the other of the first two peers.
        /// </summary>
        private void BeginGameStage(ProofStage next, double now)
        {
            // Clearing acknowledged and zeroing nextWire restarts per-stage bookkeeping, and
            // changed stamps when the stage began.
            qa.stage = next; qa.acknowledged.Clear(); qa.changed = now; qa.nextWire = 0;
            if (next is ProofStage.Done or ProofStage.Failed) { BroadcastGameStage(); return; }
            int owner = net.OwnerPeer, other = net.Peers[0] == owner ? net.Peers[1] : net.Peers[0];
            Resident seat = netSeats[owner], visitor = netSeats[other];
            // rivalActor is whichever of owner or other does not hold the rival traveller, so
            // wolf-side stages act through rivalPeer and village-side stages act through
            // rivalActor.
            int rivalPeer = NetPeerOf(rivalTraveller), rivalActor = rivalPeer == owner ? other : owner;
            // The victim is picked once, as the first non-human resident who has not fallen, and
            // is reused by every later stage.
            if (qa.victim == 0) qa.victim = NetResidentId(residents.Find(p => !NetIsHuman(p) && !ResidentFallen(p)));
            var victim = NetResident(qa.victim);
            qa.actor = owner; qa.other = other; qa.subject = NetResidentId(victim); qa.index = 0;
            switch (next)
            {
                case ProofStage.PrivateRole: qa.actor = rivalPeer; break;
                // Pocket 4 gets two flour before stowing, which is what SelectPocket verification
                // expects: Active 4 with a count of 2.
                case ProofStage.SelectPocket: ProofPlace(seat, flatView.StartAt); ProofPlace(visitor, DropSpot(seat.at, Vector2.up, 3f)); Owner(seat).bag.RestorePocket(4, FordItem.Flour, 2); Owner(seat).bag.Stow(); break;
                // Moves the visitor onto flour lying within 26 units of the owner, which is the
                // item dropped in DropOne, so the pickup command can reach it.
                case ProofStage.ShareItem: qa.actor = other; var cake = looseItems.Find(x => x.kind == FordItem.Flour && Vector2.Distance(x.at, seat.at) < 26f); if (cake != null) ProofPlace(visitor, cake.at); break;
                // Torch 0 is put out first. The owner stands 12 units above it and the visitor 48
                // units to its right.
                case ProofStage.LightTorch: qa.index = 0; SetTorchLit(torches[0], false); ProofPlace(seat, DropSpot(torches[0].position, Vector2.up, 12f)); ProofPlace(visitor, DropSpot(torches[0].position, Vector2.right, 48f)); break;
                case ProofStage.EatBread: ProofPlace(seat, flatView.StartAt); Owner(seat).bag.RestorePocket(4, FordItem.Bread, 1); Owner(seat).bag.RestoreSelection(4); break;
                // Victim 42 units right, visitor 35 units left, crossbow in pocket 4 and bolt in
                // pocket 3 with pocket 4 selected, so the NetUse command aims at the victim.
                case ProofStage.ShootBolt: ProofPlace(seat, flatView.StartAt); ProofPlace(victim, DropSpot(seat.at, Vector2.right, 42f)); ProofPlace(visitor, DropSpot(seat.at, Vector2.left, 35f)); Owner(seat).bag.RestorePocket(4, FordItem.Crossbow, 1); Owner(seat).bag.RestorePocket(3, FordItem.Bolt, 1); Owner(seat).bag.RestoreSelection(4); break;
                case ProofStage.CastTrackingSalt:
                // Both stages share this setup, and only the item put in pocket 4 differs. The
                // subject switches to the visitor standing 23 units to the right.
                case ProofStage.LayTrap: ProofPlace(seat, flatView.StartAt); ProofPlace(visitor, DropSpot(seat.at, Vector2.right, 23f)); Owner(seat).bag.RestorePocket(4, next == ProofStage.LayTrap ? FordItem.Snare : FordItem.WispSalt, 1); Owner(seat).bag.RestoreSelection(4); qa.subject = NetResidentId(visitor); break;
                // Stands the visitor on the newest snare so that it springs. If there are no
                // snares the visitor is left where it is.
                case ProofStage.TriggerTrap: qa.subject = NetResidentId(visitor); if (watchSnares.Count > 0) ProofPlace(visitor, watchSnares[watchSnares.Count - 1].at); break;
                case ProofStage.CollectOne: case ProofStage.CollectTwo: case ProofStage.CollectThree:
                    // Zeroing snareEnd frees the visitor from the earlier trap. qa.index becomes
                    // the first charged stone, or -1 when none is charged, which skips placement
                    // and makes verification fail.
                    qa.actor = rivalPeer; Owner(visitor).snareEnd = 0; qa.index = stones.FindIndex(s => s.phase == StonePhase.Charged);
                    // Uses the same index into stones and wildMap.sites, so the two lists are
                    // taken as parallel.
                    if (qa.index >= 0) { var at = wildMap.sites[qa.index].Point; ProofPlace(netSeats[rivalPeer], DropSpot(at, Vector2.up, 14f)); var expected = at;
                        // For CollectTwo the other player goes to the site farthest from the
                        // charged one: with sites 10 and 80 units away, the one at 80 wins.
                        if (next == ProofStage.CollectTwo) foreach (var fixture in wildMap.sites) if ((fixture.Point - at).sqrMagnitude > (expected - at).sqrMagnitude) expected = fixture.Point;
                        ProofPlace(netSeats[rivalActor], DropSpot(expected, Vector2.right, 32f)); }
                    timeOfDay = 0.48f; break;
                case ProofStage.ResumePrivateSeat: qa.actor = rivalPeer; qa.resumeResident = NetPeerResident(rivalPeer); break;
                // NightTransform uses time 0.83 with a thunderstorm and moves the other player 48
                // units away. DayTransformDenied keeps the daytime value 0.48.
                case ProofStage.DayTransformDenied: case ProofStage.NightTransform: qa.actor = rivalPeer; timeOfDay = next == ProofStage.NightTransform ? 0.83f : 0.48f; if (next == ProofStage.NightTransform) { nightWeather = NightWeather.Thunderstorm; nightSelected = true; ProofPlace(netSeats[rivalActor], DropSpot(netSeats[rivalPeer].at, Vector2.right, 48f)); } break;
                case ProofStage.HiddenWolf:
                    // The search starts from the wolf's own spot, at distance 0, and a site
                    // replaces it only when it is strictly farther, so clearing ends up as the
                    // farthest site.
                    qa.actor = rivalPeer; var clearing = netSeats[rivalPeer].at; foreach (var fixture in wildMap.sites) if ((fixture.Point - netSeats[rivalPeer].at).sqrMagnitude > (clearing - netSeats[rivalPeer].at).sqrMagnitude) clearing = fixture.Point;
                    ProofPlace(netSeats[rivalActor], DropSpot(clearing, Vector2.up, 18f)); break;
                // Puts the victim 5 units right of the wolf at the start point, with the other
                // player 52 units to the left.
                case ProofStage.Wound: qa.actor = rivalPeer; ProofPlace(netSeats[rivalActor], DropSpot(flatView.StartAt, Vector2.left, 52f)); ProofPlace(netSeats[rivalPeer], flatView.StartAt); ProofPlace(victim, DropSpot(flatView.StartAt, Vector2.right, 5f)); break;
                case ProofStage.Rescue: qa.actor = rivalActor; ProofPlace(netSeats[rivalActor], victim.at); break;
                // These three stages differ only by time of day: 0.34 for early, 0.84 for night
                // and 0.66 for the accepted ring.
                case ProofStage.NightBellDenied: case ProofStage.EarlyBellDenied: case ProofStage.Ring: qa.actor = rivalActor; ProofPlace(netSeats[rivalActor], CouncilBellDoor); timeOfDay = next == ProofStage.EarlyBellDenied ? 0.34f : next == ProofStage.NightBellDenied ? 0.84f : 0.66f; break;
                case ProofStage.Speak: qa.actor = rivalActor; break;
                case ProofStage.SealBallot: qa.actor = rivalActor; councilTime = TalkSeconds; break;
                // Each non-traveller seat votes for the victim's seat, and the victim's own seat
                // abstains with -1. Ballots store seat number minus one, so a victim in seat 3
                // receives ballot 2.
                case ProofStage.Verdict: var rivalSeat = SeatFor(victim); if (rivalSeat != null) { foreach (var s in CouncilSeats) if (!s.isTraveller) s.ballot = s == rivalSeat ? -1 : rivalSeat.number - 1; councilTime = VoteSeconds; } break;
                case ProofStage.DawnMemorial: councilTime = 6f; break;
                case ProofStage.SecondBell: qa.actor = rivalActor; ProofPlace(netSeats[rivalActor], CouncilBellDoor); timeOfDay = 0.66f; councilReadyAt = Time.timeSinceLevelLoad; break;
                // The second check sees the phase left by the first step, so a ringing council can
                // advance through discussion within this one call.
                case ProofStage.ExileWolf: qa.actor = rivalActor; qa.subject = NetResidentId(rivalTraveller); if (councilPhase == CouncilPhase.Ringing) StepCouncil(3.1f); if (councilPhase == CouncilPhase.Discussion) StepCouncil(23.1f); break;
                case ProofStage.VillageVictory: qa.actor = rivalActor; qa.subject = NetResidentId(rivalTraveller); foreach (var s in CouncilSeats) if (!s.isTraveller) s.ballot = SeatFor(rivalTraveller).number - 1; councilTime = VoteSeconds; break;
            }
            // commandBase stores the actor's latest command number at stage start (0 if none yet),
            // so that verification only counts commands sent after it.
            netLastCommand.TryGetValue(qa.actor, out qa.commandBase); netNextState = 0f;
            Debug.Log("[Ford scenario] " + next + " subject=" + qa.subject + " actor=" + qa.actor + " fixture=" + qa.index);
        }

        /// <summary>
        /// Runs on every peer. Most stages send only from the actor peer, but Speak sends from
        /// every peer, and in voting every peer votes.
        /// </summary>
        private void IssueGameProofCommand()
        {
            bool actor = qa.actor == net.LocalPeer;
            switch (qa.stage)
            {
                case ProofStage.StartWatch: if (actor) NetSendCommand(NetStart, null); break;
                case ProofStage.SelectPocket: if (actor) SelectItemSlot(4); break;
                case ProofStage.MovePocket: if (actor) MoveItemSlot(4, 3); break;
                case ProofStage.DropOne: if (actor) DropItemSlot(3, false); break;
                case ProofStage.ShareItem: if (actor) NetSendCommand(NetPickup, null); break;
                case ProofStage.LightTorch: if (actor) NetSendCommand(NetTorch, null); break;
                // The target resident id is sent as a ushort.
                case ProofStage.EatBread: case ProofStage.ShootBolt: case ProofStage.CastTrackingSalt: case ProofStage.LayTrap: if (actor) NetSendCommand(NetUse, w => w.Write((ushort)qa.subject)); break;
                case ProofStage.CollectOne: case ProofStage.CollectTwo: case ProofStage.CollectThree: case ProofStage.Wound: if (actor) NetSendCommand(NetInteract, null); break;
                case ProofStage.DayTransformDenied: case ProofStage.NightTransform: if (actor) NetSendCommand(NetTransform, null); break;
                case ProofStage.Rescue: if (actor) NetSendCommand(NetRescue, null); break;
                case ProofStage.NightBellDenied: case ProofStage.EarlyBellDenied: case ProofStage.Ring: case ProofStage.SecondBell: if (actor) NetSendCommand(NetRing, null); break;
                case ProofStage.Speak:
                    // Each peer speaks its own fixed line ending in its peer number, and Speak
                    // verification requires both travellers' lines.
                    if (councilPhase == CouncilPhase.Discussion) NetSendCommand(NetSpeak, w => w.Write("У брода " + net.LocalPeer)); break;
                case ProofStage.SealBallot: case ProofStage.ExileWolf:
                    if (councilPhase == CouncilPhase.Voting)
                    {
                        var target = SeatFor(NetResident(qa.subject));
                        // The actor votes for the subject's seat as number minus one, and every
                        // other peer abstains with -1.
                        if (target != null) NetSendCommand(NetVote, w => w.Write((sbyte)(actor ? target.number - 1 : -1)));
                    }
                    break;
            }
        }

        /// <summary>
        /// server selects the authority view. local is true on the server or on the actor's client,
        /// and !local terms let other clients skip bag checks on the actor's inventory.
        /// </summary>
        private bool GameStageVerified(bool server)
        {
            bool local = server || net.LocalPeer == qa.actor;
            var person = NetResident(NetPeerResident(qa.actor));
            var subject = NetResident(qa.subject);
            var bag = person != null ? Owner(person).bag : null;
            // Only the server can confirm a command: the actor's latest number must exceed
            // commandBase. The denied stages need this because their unchanged state would pass
            // anyway.
            bool commandConfirmed = server && netLastCommand.TryGetValue(qa.actor, out int latest) && latest > qa.commandBase;
            switch (qa.stage)
            {
                case ProofStage.StartWatch: return WatchRunning;
                case ProofStage.PrivateRole:
                    // The server needs the rival traveller marked. A client needs its own mark and
                    // pose flag to match whether it is the actor, and every other resident
                    // unmarked.
                    return server ? rivalTraveller != null && netPoses[rivalTraveller].marked
                         : carriesWolfMark == local && netPoses[localResident].marked == local && !residents.Exists(p => p != localResident && netPoses.TryGetValue(p, out var pose) && pose.marked);
                case ProofStage.SelectPocket: return bag?.Equipped == FordItem.Flour && (!local || (bag.Active == 4 && bag.Count(4) == 2));
                case ProofStage.MovePocket: return bag?.Equipped == FordItem.Flour && (!local || (bag.Active == 3 && bag.Count(3) == 2 && bag.Count(4) == 0));
                // Looks for flour within 30 units of the actor, meaning the stack just dropped,
                // with one flour left in pocket 3.
                case ProofStage.DropOne: return looseItems.Exists(x => x.kind == FordItem.Flour && Vector2.Distance(x.at, person.at) < 30f) && (!local || bag.Count(3) == 1);
                // Passes once the actor holds exactly one flour and no flour remains within 24
                // units.
                case ProofStage.ShareItem: return (!local || bag.Total(FordItem.Flour) == 1) && !looseItems.Exists(x => x.kind == FordItem.Flour && Vector2.Distance(x.at, person.at) < 24f);
                // Also requires the actor's oil to be used up.
                case ProofStage.LightTorch: return torches.Count > qa.index && torches[qa.index].lit && (!local || bag.Total(FordItem.Oil) == 0);
                // Only the actor's view checks this: the fed timer still runs, speed is above 78
                // and pocket 4 is empty.
                case ProofStage.EatBread: return !local || (Owner(person).fedEnd > Time.timeSinceLevelLoad && NetActorSpeed(person) > 78f && bag.Item(4) == FordItem.None);
                case ProofStage.ShootBolt: return Owner(subject).restraint == FordItem.Crossbow && IsSnaredResident(subject) && (!local || bag.Total(FordItem.Bolt) == 0);
                // Clients other than the marked resident accept without a check. The server and
                // the marked resident need more than 0.2 seconds left on the mark.
                case ProofStage.CastTrackingSalt: return subject != null && (!server && localResident != subject || Owner(subject).markEnd > Time.timeSinceLevelLoad + 0.2f);
                case ProofStage.LayTrap: return watchSnares.Count > 0;
                case ProofStage.TriggerTrap: return IsSnaredResident(subject);
                case ProofStage.CollectOne:
                case ProofStage.CollectTwo:
                case ProofStage.CollectThree:
                    // Maps CollectOne, Two and Three to 1, 2 and 3, which works because the three
                    // stages are consecutive in the enum.
                    int rune = (int)qa.stage - (int)ProofStage.CollectOne + 1;
                    // A non-actor client expects the CollectTwo stone to show Dormant, and every
                    // other view expects Spent.
                    var charge = !local && qa.stage == ProofStage.CollectTwo ? StonePhase.Dormant : StonePhase.Spent;
                    // The server reads the wolf's rune count from its pose. Clients read
                    // runeCount, which non-actors expect to be 0.
                    return qa.index >= 0 && stones[qa.index].phase == charge && (server ? netPoses[person].runes == rune : runeCount == (local ? rune : 0));
                case ProofStage.ResumePrivateSeat:
                    // The server needs the resume flag, the same resident as recorded at stage
                    // start and 3 runes. Clients need runes and mark to match their role, a ready
                    // client and two peers.
                    return server ? qa.resumed && qa.resumeResident == NetPeerResident(qa.actor) && netPoses[person].runes == 3 : runeCount == (local ? 3 : 0) && carriesWolfMark == local && net.IsClientReady && net.Peers.Length == 2;
                // Passes only while the actor is not a wolf and, on the server, after a fresh
                // command. The actor's view also requires the 3 runes to be kept.
                case ProofStage.DayTransformDenied: return (!NetActorWolf(person) && (!server || commandConfirmed)) ? !local || (server ? netPoses[person].runes : runeCount) == 3 : false;
                case ProofStage.NightTransform: return NetActorWolf(person) && !NetMorphing(person) && nightWeather == NightWeather.Thunderstorm;
                case ProofStage.HiddenWolf:
                    // The server picks the seat of whichever peer is not the actor and checks that
                    // this seat cannot observe the wolf.
                    if (server) return !NetObservable(netSeats[qa.actor == net.OwnerPeer ? qa.other : net.OwnerPeer], person);
                    // The wolf's client checks its own wolf form. Other clients must see a
                    // non-wolf with no network gait.
                    return local ? wolfForm : !NetActorWolf(person) && networkGaits[NetResidentId(person)] == null;
                case ProofStage.Wound: return IsWoundedResident(subject);
                case ProofStage.Rescue: return !IsWoundedResident(subject) && (!local || bag.Total(FordItem.Bandage) == 0);
                case ProofStage.NightBellDenied:
                case ProofStage.EarlyBellDenied: return !CouncilActive && (!server || commandConfirmed);
                case ProofStage.Ring: case ProofStage.SecondBell: return CouncilActive;
                case ProofStage.Speak:
                    // Both traveller seats must show their own peer's line and there must be
                    // exactly two net seats.
                    return councilPhase == CouncilPhase.Discussion && SeatFor(person)?.spoken == "У брода " + qa.actor &&
                        netSeats.Count == 2 && CouncilSeats.FindAll(s => s.isTraveller && s.spoken == "У брода " + NetPeerOf(s.person)).Count == 2;
                case ProofStage.SealBallot:
                case ProofStage.ExileWolf:
                    var voter = server ? SeatFor(person) : CouncilLocalSeat;
                    var target = SeatFor(subject);
                    // The voter's ballot must be the target's number minus one for the actor, and
                    // -1 otherwise.
                    if (councilPhase != CouncilPhase.Voting || target == null || voter == null || voter.ballot != (local ? target.number - 1 : -1)) return false;
                    // Every other traveller must hold -1 in the server's view and 0 in a client's
                    // view.
                    foreach (var seat in CouncilSeats) if (seat.isTraveller && seat != voter && (server ? seat.ballot != -1 : seat.ballot != 0)) return false;
                    return true;
                case ProofStage.Verdict:
                    return councilPhase == CouncilPhase.Verdict && CouncilCondemned?.person == subject &&
                        councilBays.Exists(b => b.exile == subject);
                case ProofStage.VillageVictory:
                    // Village victory needs exactly two bays, the first already bones and the
                    // second holding the subject.
                    return vigil == Vigil.VillageWins && councilBays.Count == 2 && councilBays[0].bones &&
                        councilBays[1].exile == subject;
                case ProofStage.DawnMemorial: return !CouncilActive && councilBays.Exists(b => b.exile == subject && b.bones);
            }
            // Stages without a case, such as Done and Failed, never verify.
            return false;
        }

        /// <summary>
        /// The authority reports as peer 0 and steps counts the observed entries. The receipt is
        /// written only when a path is set, creating its folder, and the quit code is 0 for success
        /// and 1 otherwise.
        /// </summary>
        private void CompleteGameProof(bool success)
        {
            qa.done = true;
            var receipt = new GameProofReceipt { peer = qa.authority ? 0 : net.LocalPeer, passed = success, steps = qa.observed.Count,
                status = success ? "Two clients and the dedicated authority observed every scenario" : (qa.error ?? "Scenario failed"),
                observed = qa.observed.ToArray() };
            if (!string.IsNullOrEmpty(qa.path)) { string full = Path.GetFullPath(qa.path); Directory.CreateDirectory(Path.GetDirectoryName(full)); File.WriteAllText(full, JsonUtility.ToJson(receipt, true)); }
            Debug.Log("[Ford scenario] " + receipt.status);
            if (qa.quit) Application.Quit(success ? 0 : 1);
        }

        /// <summary>
        /// Sets the checked flag first so that the arguments are read once even without the flag.
        /// Quorum is clamped to 2..8 (12 becomes 8) and seconds to 4..240, while unparsable values
        /// keep the defaults.
        /// </summary>
        private void InitMotionProof()
        {
            motionProbeChecked = true;
            string[] args = System.Environment.GetCommandLineArgs();
            int path = System.Array.IndexOf(args, "--ford-motion-proof");
            if (path < 0 || path + 1 >= args.Length) return;
            proof = new MotionProbe { path = Path.GetFullPath(args[path + 1]), quit = System.Array.IndexOf(args, "--ford-proof-quit") >= 0 };
            int quorum = System.Array.IndexOf(args, "--ford-motion-quorum");
            if (quorum >= 0 && quorum + 1 < args.Length && int.TryParse(args[quorum + 1], out int count)) proof.quorum = System.Math.Max(2, System.Math.Min(8, count));
            int seconds = System.Array.IndexOf(args, "--ford-motion-seconds");
            if (seconds >= 0 && seconds + 1 < args.Length && int.TryParse(args[seconds + 1], out int measured)) proof.target = System.Math.Max(4, System.Math.Min(240, measured));
        }

        private void ObserveMotionAcknowledgement(FordMotionStats stats)
        {
            if (proof == null || proof.done || proof.began < 0d) return;
            // Delivery gaps are recorded on every call with a positive arrival time. The remaining
            // samples are taken only when the acknowledged count rises, so a repeated stats report
            // is not counted twice.
            if (stats.lastArrivalMilliseconds > 0f) proof.deliveries.Add(stats.lastArrivalMilliseconds);
            if (stats.acknowledged <= proof.lastAck) return;
            proof.lastAck = stats.acknowledged;
            proof.acks.Add(stats.ackMilliseconds);
            proof.errors.Add(stats.lastErrorPixels);
            var transport = Unity.Netcode.NetworkManager.Singleton?.NetworkConfig.NetworkTransport;
            if (transport != null)
            {
                // Asks the transport for the RTT of client id 0, and non-positive readings are
                // dropped.
                float rtt = (float)transport.GetCurrentRtt(0);
                if (rtt > 0f) proof.rtts.Add(rtt);
            }
            // A negative residence value means none was reported, so it is skipped.
            if (stats.serverInputResidenceMs >= 0f) proof.residence.Add(stats.serverInputResidenceMs);
            proof.queues.Add(stats.queuedInputs);
            proof.inflight.Add(stats.unacknowledged);
            proof.playout.Add(stats.remotePlayoutDelayMs);
        }

        private void TraceRemoteMotion(FordMotion.Pose pose)
        {
            if (proof == null || proof.done || proof.began < 0d) return;
            Resident resident = NetResident(pose.id);
            if (resident == null || !NetIsHuman(resident)) return;
            // The first pose of each human resident fixes its origin. Moving more than 3 units
            // from it (squared distance above 9) adds the id to a set, so each mover counts once.
            if (!proof.remoteOrigins.TryGetValue(pose.id, out Vector2 origin)) { proof.remoteOrigins[pose.id] = pose.at; return; }
            if ((pose.at - origin).sqrMagnitude > 3f * 3f) proof.remoteMoved.Add(pose.id);
        }

        /// <summary>
        /// While waiting, it gives up after 100 real seconds and needs spawned motion, a quorum of
        /// peers, a running watch (which the owner requests once) and 3 acknowledgements. It then
        /// records baselines for distance, input sequence and bytes.
        /// </summary>
        private void StepMotionProof(float time, float dt)
        {
            if (!motionProbeChecked) InitMotionProof();
            if (proof == null || proof.done) return;
            double now = Time.realtimeSinceStartupAsDouble;
            if (proof.waitAt < 0d) proof.waitAt = now;
            if (proof.began < 0d)
            {
                if (now - proof.waitAt > 100d) { FinishMotionProof("Timed out waiting for two players and a running watch", now); return; }
                if (!motionSpawned || net.Peers.Length < proof.quorum) return;
                if (!WatchRunning) { if (net.OwnerPeer == net.LocalPeer && !proof.askedStart) { NetSendCommand(NetStart, null); proof.askedStart = true; } return; }
                if (OnlineMotionStats.acknowledged < 3) return;
                proof.began = now; proof.last = feet; proof.inputsAt = clientMotionSeq;
                proof.bytesIn = OnlineMotionStats.receivedBytes; proof.bytesOut = OnlineMotionStats.sentBytes; proof.receipt.peer = net.LocalPeer;
            }
            MotionProof result = proof.receipt;
            result.frames++; proof.frames.Add(Time.unscaledDeltaTime * 1000f);
            float travelled = Vector2.Distance(feet, proof.last); result.travelledPixels += travelled; proof.last = feet;
            // Latency runs from the first scripted input to the first frame in which the feet move
            // more than 0.01.
            if (result.inputToFirstMotionMs == 0f && proof.firstInput >= 0d && travelled > 0.01f)
                result.inputToFirstMotionMs = (float)((now - proof.firstInput) * 1000d);
            double measured = now - proof.began;
            // Legs last 0.65 seconds and repeat in fours: along the axis, stop, back, stop. At 1.4
            // seconds the leg is 2, which moves along -axis.
            int leg = (int)(measured / 0.65);
            if (proof.leg != leg)
            {
                if ((leg & 3) == 0)
                {
                    // Even peers start up and odd peers start right, and bit 4 of the leg turns
                    // the start by 90 degrees. Of the four rotations, the first one that
                    // WalkOnPaths carries farthest over 42 units wins.
                    Vector2 next = net.LocalPeer % 2 == 0 ? Vector2.up : Vector2.right; if ((leg & 4) != 0) next = new Vector2(-next.y, next.x); proof.axis = next;
                    float best = -1f; for (int i = 0; i < 4; i++) { float gain = Vector2.Distance(feet, WalkOnPaths(feet, next * 42f)); if (gain > best) { best = gain; proof.axis = next; } next = new Vector2(-next.y, next.x); }
                }
                NetTestDirection = (leg & 3) == 0 ? proof.axis : (leg & 3) == 2 ? -proof.axis : Vector2.zero;
                if (proof.firstInput < 0d) proof.firstInput = now;
                proof.leg = leg;
            }
            // Passing needs more than 20 units travelled, more than 30 acknowledgements and at
            // least quorum minus one remote humans seen moving.
            if (measured >= proof.target) FinishMotionProof(result.travelledPixels > 20f && proof.acks.Count > 30 &&
                proof.remoteMoved.Count >= proof.quorum - 1 ? "Two networked players moved and observed each other" : "Movement or peer observation was incomplete", now);
        }

        /// <summary>
        /// Nearest-rank percentile over an already sorted list: with 20 samples, 0.95 gives index
        /// ceil(19)-1 = 18, and 1 gives the maximum. An empty list gives 0.
        /// </summary>
        private static float MotionPercentile(List<float> samples, float percentile)
        {
            if (samples.Count == 0) return 0;
            return samples[Mathf.Clamp(Mathf.CeilToInt(samples.Count * percentile) - 1, 0, samples.Count - 1)];
        }

        private void FinishMotionProof(string status, double now)
        {
            // Clearing NetTestDirection stops the scripted input.
            proof.done = true; NetTestDirection = null;
            MotionProof result = proof.receipt;
            // passed comes from exact text equality, so the success string here must match the one
            // in StepMotionProof.
            result.status = status; result.passed = status == "Two networked players moved and observed each other";
            result.seconds = proof.began >= 0d ? now - proof.began : 0d; result.localResident = ownMotionId;
            result.roomPeers = net.Peers.Length; result.inputAcks = proof.acks.Count; result.snapshots = proof.deliveries.Count;
            result.steps = clientMotionSeq - proof.inputsAt; result.otherMovingPlayers = proof.remoteMoved.Count;
            // The lists are sorted because MotionPercentile indexes by rank.
            proof.frames.Sort(); proof.acks.Sort(); proof.errors.Sort(); proof.deliveries.Sort();
            proof.rtts.Sort(); proof.residence.Sort(); proof.queues.Sort(); proof.inflight.Sort(); proof.playout.Sort();
            result.transportRttP50Ms = MotionPercentile(proof.rtts, .5f); result.transportRttP95Ms = MotionPercentile(proof.rtts, .95f);
            result.serverInputResidenceP50Ms = MotionPercentile(proof.residence, .5f); result.serverInputResidenceP95Ms = MotionPercentile(proof.residence, .95f);
            result.serverQueueP50Ticks = MotionPercentile(proof.queues, .5f); result.serverQueueP95Ticks = MotionPercentile(proof.queues, .95f);
            result.clientUnacknowledgedP50Ticks = MotionPercentile(proof.inflight, .5f); result.remotePlayoutP50Ms = MotionPercentile(proof.playout, .5f); result.remotePlayoutP95Ms = MotionPercentile(proof.playout, .95f);
            result.displayFrameP50Ms = MotionPercentile(proof.frames, .5f); result.displayFrameP95Ms = MotionPercentile(proof.frames, .95f); result.displayFrameP99Ms = MotionPercentile(proof.frames, .99f);
            result.inputAckP50Ms = MotionPercentile(proof.acks, .5f); result.inputAckP95Ms = MotionPercentile(proof.acks, .95f); result.inputAckP99Ms = MotionPercentile(proof.acks, .99f);
            result.snapshotGapP50Ms = MotionPercentile(proof.deliveries, .5f); result.snapshotGapP95Ms = MotionPercentile(proof.deliveries, .95f); result.snapshotGapP99Ms = MotionPercentile(proof.deliveries, .99f);
            result.correctionP50Px = MotionPercentile(proof.errors, .5f); result.correctionP95Px = MotionPercentile(proof.errors, .95f); result.correctionP99Px = MotionPercentile(proof.errors, .99f); result.correctionMaxPx = MotionPercentile(proof.errors, 1f);
            // The rates use the measured window with a 0.01-second floor, so a timeout before
            // start does not divide by zero.
            result.inputBytesPerSec = (float)((OnlineMotionStats.sentBytes - proof.bytesOut) / System.Math.Max(.01, result.seconds));
            result.snapshotBytesPerSec = (float)((OnlineMotionStats.receivedBytes - proof.bytesIn) / System.Math.Max(.01, result.seconds));
            Directory.CreateDirectory(Path.GetDirectoryName(proof.path)); File.WriteAllText(proof.path, JsonUtility.ToJson(result, true));
            Debug.Log("[Ford motion] " + status + "; receipt " + proof.path);
            if (proof.quit) Application.Quit(result.passed ? 0 : 1);
        }
    }
}
