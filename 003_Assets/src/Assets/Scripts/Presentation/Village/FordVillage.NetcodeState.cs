/*
 * Builds a binary snapshot of the village for each recipient on the authority, and applies such
 * snapshots on clients. NetSendState writes one fixed sequence: header, weather and strike,
 * notice, residents, torches, stones, ground objects, council, fauna, craft state, bell clue,
 * extensions and patrols. NetReceiveState reads the same fields back in the same order, so a field
 * added on one side must be added at the same position on the other. Before writing, the sender
 * filters by what the recipient can observe, zeroing or leaving out hidden residents, torches,
 * stones and ground rows. Times go out as ages or remaining spans, and the receiver rebuilds them
 * against its own Time.timeSinceLevelLoad.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using Actor.Sdk;
using Unity.Netcode;

namespace Actor.Presentation
{
    public sealed partial class FordVillage : MonoBehaviour
    {
        /// <summary>
        /// Composes the snapshot for one peer in the shared netBuffer through netWriter and hands
        /// it to net.SendState. The peer must have an entry in netSeats, because its resident
        /// decides what the snapshot may reveal.
        /// </summary>
        void NetSendState(int peer)
        {
            BinaryWriter w = netWriter;
            // Truncating the shared buffer makes each snapshot start at offset zero; without it
            // the bytes of the previous send would come before this one.
            netBuffer.SetLength(0);
            float now = Time.timeSinceLevelLoad;
            // Kind 2 marks a snapshot that carries monster body data for each resident. The
            // receiver accepts kinds 1 and 2 and reads that block only for kind 2.
            w.Write((byte)2);
            w.Write(netSerial);
            w.Write(netRound);
            w.Write(timeOfDay);
            w.Write((byte)vigil);
            w.Write(watchDay);
            w.Write((byte)watchJobs);
            w.Write(watchResult ?? "");
            w.Write((byte)nightWeather);
            // The strike goes out twice. Its start time only tells the receiver whether this is a
            // new strike, and its age is what the receiver subtracts from its own clock.
            w.Write(strikeAt);
            w.Write(now - strikeAt);
            w.Write(strikeSeed);
            NetPoint(w, strikeGround);
            // A personal notice for this peer wins while it is still running. Otherwise the public
            // notice stored under key 0 is used, and with neither an empty notice with time 0
            // takes its place; expired text is blanked on the next line.
            var notice = netNotices.TryGetValue(peer, out var personal) && personal.time > now
                ? personal
                : netNotices.TryGetValue(0, out var public_) ? public_ : (text: "", time: 0f);
            w.Write(notice.time > now ? notice.text : "");
            w.Write(NetLeft(notice.time, now));
            Resident recipient = netSeats[peer];
            Vector2? viewpoint = NetViewpoint(recipient);
            // The resident count is a single byte, so the receiver's loop and its resident indices
            // assume at most 255 residents.
            w.Write((byte)residents.Count);
            foreach (Resident person in residents)
            {
                bool local = person == recipient;
                bool visible = NetObservable(recipient, person);
                PocketOwner owner = Owner(person);
                netPoses.TryGetValue(person, out var netPose);
                bool wolf = netPose.wolf;
                float morph = netPose.morph;
                float actionAt = netPose.actionAt;
                Motion action = netPose.action;
                // The watch hunter's form is computed live rather than taken from netPoses. shift
                // runs from 0 to 1 over the length of the Transform animation, so morph rises
                // toward 1 when turning wolf and falls toward 0 when turning back. A lunge is
                // reported only within 0.55 seconds of the last one.
                if (person == watchHunter)
                {
                    wolf = hunterIsWolf;
                    float shift = Mathf.Clamp01((now - hunterTransform) / hunterCivilian.Find("Transform").length);
                    morph = wolf ? shift : 1f - shift;
                    actionAt = hunterLastLunge;
                    action = wolf && now - actionAt < 0.55f ? library[MonsterDrawingName].Find("Lunge" + person.facing) : null;
                }
                w.Write((byte)NetPeerOf(person));
                w.Write((byte)NetActorTrade(person));
                // For a resident the recipient cannot observe, position, morph and most state go
                // out as zero. The peer, the trade and the exile flag are still sent.
                NetPoint(w, visible ? person.at : Vector2.zero);
                w.Write((byte)(visible && wolf ? 1 : 0));
                // Morph is quantized to a byte. For example, 0.25 becomes RoundToInt(63.75) = 64
                // and reads back as 64 / 255 ≈ 0.251. Only a full 1.0 reaches 255, which the
                // receiver's morph >= 1 test depends on.
                w.Write((byte)Mathf.Clamp(Mathf.RoundToInt((visible ? morph : 0f) * 255f), 0, 255));
                // Bit layout read back by NetReceiveState: 1 wounded, 2 lost, 4 exiled, 8 visible,
                // 16 vampire, 32 patrol bleeding. The vampire bit is set only on a vampire night,
                // either for the recipient's own row when it is the rival traveller or for any
                // visible wolf.
                w.Write((byte)((owner.wounded && visible ? 1 : 0) | (owner.lost && visible ? 2 : 0)
                    | (councilExiles.Contains(person) ? 4 : 0) | (visible ? 8 : 0)
                    | ((vampireNight && ((local && person == rivalTraveller) || visible && wolf)) ? 16 : 0)
                    | (visible && owner.patrolBleeding ? 32 : 0)));
                w.Write(visible ? NetLeft(owner.snareEnd, now) : 0f);
                w.Write(visible ? owner.snareLength : 0f);
                w.Write((byte)(visible ? (int)owner.restraint : 0));
                w.Write(visible ? now - owner.hurtAt : 0f);
                w.Write((byte)(visible ? (int)owner.bag.Equipped : 0));
                // An action name is sent only while the action is still playing, so the receiver
                // drops finished animations. Its elapsed time is sent whenever an action exists
                // and the resident is visible.
                w.Write(visible && action != null && now - actionAt < action.length ? action.name : "");
                w.Write(visible && action != null ? now - actionAt : 0f);
                NetWriteMonsterBody(w, person, visible, local, now);
                // This block goes only to the recipient's own row: inventory, timers and the rival
                // flag. The receiver reads it only for the row whose peer matches its local peer.
                if (local)
                {
                    w.Write(person == rivalTraveller);
                    w.Write((byte)netPose.runes);
                    // The active selection is a signed byte, so a negative index survives the
                    // trip. The five pockets follow as pairs of item and count bytes.
                    w.Write((sbyte)owner.bag.Active);
                    for (int slot = 0; slot < 5; slot++)
                    {
                        w.Write((byte)owner.bag.Item(slot));
                        w.Write((byte)owner.bag.Count(slot));
                    }
                    w.Write(NetLeft(owner.fedEnd, now));
                    w.Write(NetLeft(owner.markEnd, now));
                    w.Write(owner.markLength);
                    w.Write((byte)owner.markKind);
                    w.Write(NetLeft(owner.lungeReady, now));
                    w.Write(NetLeft(owner.shotReady, now));
                }
            }
            w.Write((ushort)torches.Count);
            foreach (Fixture torch in torches)
                w.Write(torch.lit && NetInRange(viewpoint, torch.position));
            w.Write((ushort)stones.Count);
            for (int si = 0; si < stones.Count; si++)
            {
                // The rival traveller discovers every stone; anyone else discovers only stones
                // whose wild map site is in range. Stones and wildMap.sites are matched by index,
                // so both lists must share order and length.
                bool discovered = recipient == rivalTraveller || NetInRange(viewpoint, wildMap.sites[si].Point);
                if (!discovered)
                {
                    // An undiscovered stone is a single zero byte with no age. The receiver reads
                    // an age only for non-Dormant phases, so this byte must decode as Dormant or
                    // the stream falls out of step.
                    w.Write((byte)0);
                    continue;
                }
                Stone stone = stones[si];
                // The low three bits hold the phase, which allows eight phase values, and bit 8
                // flags debris.
                w.Write((byte)((int)stone.phase | (stone.debris ? 8 : 0)));
                if (stone.phase != StonePhase.Dormant)
                    w.Write(now - stone.since);
            }
            NetWriteGround(w, now, viewpoint, recipient);
            NetWriteCouncil(w, recipient, now);
            NetWriteFauna(w, viewpoint);
            NetWriteCraftState(peer, w);
            byte bellClue = FindCraftBellClue(recipient.at, out Vector2 bellPoint);
            w.Write(bellClue);
            // The bell point follows only when the clue is nonzero, which matches the receiver's
            // conditional read.
            if (bellClue != 0) NetPoint(w, bellPoint);
            NetWriteVillageExtensions(w, recipient, now);
            NetWritePatrols(w, now, viewpoint);
            // GetBuffer returns the whole backing array, which can be longer than the data, so the
            // written length is passed with it.
            net.SendState(peer, netBuffer.GetBuffer(), true, (int)netBuffer.Length);
        }

        /// <summary>
        /// Applies a snapshot on a client. Packets are ignored on the authority, without a
        /// transport, when empty, with an unknown kind, or when their serial is not newer than the
        /// last applied one.
        /// </summary>
        void NetReceiveState(byte[] data, int length)
        {
            if (NetAuthority || net == null || length <= 0) return;
            using (var stream = new MemoryStream(data, 0, length, false))
            using (var r = new BinaryReader(stream))
            {
                byte kind = r.ReadByte();
                if (kind != 1 && kind != 2) return;
                int serial = r.ReadInt32();
                // Example: after serial 41 is applied, a delayed 40 or a repeated 41 is dropped
                // and 42 is applied, so late packets never roll state back.
                if (serial <= netSnapshotSequence) return;
                netSnapshotSequence = serial;
                int round = r.ReadInt32();
                // The first packet, or one from a new round, clears movement, council, memorial
                // and craft state before anything is read. This keeps state from the previous
                // round out of the new one.
                bool fresh = !netReceived || round != netRound;
                if (fresh)
                {
                    NetStopMovement();
                    FinishCouncilClearing();
                    NetClearMemorials();
                    ResetCouncil();
                    CloseCouncilDraft();
                    NetResetCraft();
                    netRound = round;
                    netHasWeather = false;
                    netStrikeEpoch = -1f;
                    vampireNight = false;
                    batDestination = -1;
                }
                float now = Time.timeSinceLevelLoad;
                timeOfDay = r.ReadSingle();
                vigil = (Vigil)r.ReadByte();
                watchDay = r.ReadInt32();
                watchJobs = r.ReadByte();
                watchResult = r.ReadString();
                nightWeather = (NightWeather)r.ReadByte();
                // Night is the span that wraps from 0.72 through midnight to 0.28: a timeOfDay of
                // 0.8 or 0.1 is night, and 0.5 is not.
                nightSelected = timeOfDay >= 0.72f || timeOfDay < 0.28f;
                netHasWeather = true;
                float epoch = r.ReadSingle();
                float age = r.ReadSingle();
                strikeSeed = r.ReadSingle();
                strikeGround = NetPoint(r);
                // A changed epoch means a new strike, and its start is rebuilt from the age.
                // Thunder plays only for strikes under 0.9 seconds old, after 0.17 seconds plus
                // 0.006 per unit of distance, so a strike 100 units away is heard after 0.77
                // seconds.
                if (epoch != netStrikeEpoch)
                {
                    strikeAt = now - age;
                    netStrikeEpoch = epoch;
                    if (age < 0.9f && age >= 0f && thunder && thunderClip)
                        thunder.PlayDelayed(0.17f + Vector2.Distance(feet, strikeGround) * 0.006f);
                }
                runeMessage = r.ReadString();
                messageUntil = now + r.ReadSingle();
                int count = r.ReadByte();
                if (fresh) NetResetClientRoster(count);
                // Captured before NetReadCouncil changes the phase, so the end of a patrol
                // briefing can be detected further down.
                bool previousBriefing = councilPhase == CouncilPhase.PatrolBriefing;
                // Starts as the current feet and is replaced by the server position if a row for
                // the local peer arrives.
                Vector2 netFeet = feet;
                NetEnsureResident(count);
                // Seats are rebuilt from this snapshot alone, so a peer missing from it loses its
                // resident. Peer 0 marks a resident with no seat.
                netSeats.Clear();
                for (int i = 1; i <= count; i++)
                {
                    Resident person = NetResident(i);
                    int peer = r.ReadByte();
                    int job = r.ReadByte();
                    Vector2 pose = NetPoint(r);
                    bool local = peer == NetLocalPeer && peer != 0;
                    if (peer != 0) netSeats[peer] = person;
                    netPoses.TryGetValue(person, out var netPose);
                    netPose.job = job;
                    netPose.wolf = r.ReadByte() != 0;
                    netPose.morph = r.ReadByte() / 255f;
                    byte bits = r.ReadByte();
                    bool visible = (bits & 8) != 0;
                    if (visible)
                    {
                        // The position is taken from the packet only when the resident newly
                        // enters sight or the round is fresh. Add returns false for residents
                        // already in sight, and their positions are not overwritten here.
                        if (netInSight.Add(person) || fresh) person.at = pose;
                    }
                    else netInSight.Remove(person);
                    PocketOwner owner = Owner(person);
                    owner.wounded = (bits & 1) != 0;
                    owner.patrolBleeding = (bits & 32) != 0;
                    owner.lost = (bits & 2) != 0;
                    if ((bits & 4) != 0) councilExiles.Add(person); else councilExiles.Remove(person);
                    // Every field is read even for hidden residents, because the sender writes
                    // zeros in their place and the stream must stay aligned.
                    owner.snareEnd = now + r.ReadSingle(); owner.snareLength = r.ReadSingle();
                    owner.restraint = (FordItem)r.ReadByte(); owner.hurtAt = now - r.ReadSingle();
                    FordItem netEquipped = (FordItem)r.ReadByte();
                    string act = r.ReadString(); netPose.actionAt = now - r.ReadSingle();
                    bool vampire = (bits & 16) != 0;
                    if (kind >= 2) NetReadMonsterBody(r, person, local, now, pose);
                    if (vampire) vampireNight = true;
                    // Only a fully morphed wolf (byte 255) switches to the Vampire or Werewolf
                    // drawing. Anything less keeps the drawing for the job, and the action name is
                    // looked up in whichever drawing was chosen.
                    var drawing = library[netPose.wolf && netPose.morph >= 1f ? (vampire ? "Vampire" : "Werewolf") : Professions[job]];
                    person.role = drawing;
                    person.winter = library[drawing.name + "Winter"];
                    netPose.action = string.IsNullOrEmpty(act) ? null : drawing.Find(act);
                    // The local block is read only for this client's own row, mirroring the
                    // sender, which writes it only for the recipient.
                    if (local)
                    {
                        netFeet = pose;
                        netPose.marked = r.ReadBoolean();
                        rivalTraveller = netPose.marked ? person : null;
                        netPose.runes = r.ReadByte();
                        int active = r.ReadSByte();
                        for (int pocket = 0; pocket < 5; pocket++)
                            owner.bag.RestorePocket(pocket, (FordItem)r.ReadByte(), r.ReadByte());
                        owner.bag.RestoreSelection(active);
                        owner.fedEnd = now + r.ReadSingle();
                        owner.markEnd = now + r.ReadSingle();
                        owner.markLength = r.ReadSingle();
                        owner.markKind = (FordItem)r.ReadByte();
                        owner.lungeReady = now + r.ReadSingle();
                        owner.shotReady = now + r.ReadSingle();
                        // When the round is fresh or the local resident has changed, the pose is
                        // bound to the new resident and camera motion is reset. Otherwise the
                        // snapshot values are copied into the local player fields.
                        if (fresh || person != localResident)
                        {
                            netPose.heading = "South"; netPose.facing = Vector2.up; BindNetPose(person, netPose);
                            previousFeet = cameraFocus = feet;
                            cameraVelocity = lead = leadVelocity = Vector2.zero;
                        }
                        else
                        {
                            profession = job; runeCount = netPose.runes; wolfForm = netPose.wolf;
                            morph = netPose.morph; carriesWolfMark = netPose.marked;
                            action = netPose.action; actionStart = netPose.actionAt;
                        }
                    }
                    else
                    {
                        // Other residents' inventories are not sent. Their bag is rebuilt as one
                        // pocket holding the equipped item, with count 1, or count 0 when nothing
                        // is equipped.
                        owner.bag.RestorePocket(0, netEquipped, netEquipped == FordItem.None ? 0u : 1u);
                        owner.bag.RestoreSelection(0);
                    }
                    netPoses[person] = netPose;
                    // While the council clearing is occupied, figure visibility is left alone.
                    // Otherwise a resident is drawn only if in sight and not exiled.
                    if (!CouncilClearingOccupied) person.figure.enabled = netInSight.Contains(person) && !councilExiles.Contains(person);
                }
                int torchCount = r.ReadUInt16();
                for (int i = 0; i < torchCount; i++)
                {
                    bool lit = r.ReadBoolean();
                    // Torches beyond the local list are still read to keep the stream aligned.
                    // SetTorchLit is called only when the lit state actually changes.
                    if (i < torches.Count && lit != torches[i].lit) SetTorchLit(torches[i], lit);
                }
                int stoneCount = r.ReadUInt16();
                for (int i = 0; i < stoneCount; i++)
                {
                    byte value = r.ReadByte();
                    var phase = (StonePhase)(value & 7);
                    // The age is read before the bounds check so that surplus stones still consume
                    // their bytes. A Dormant stone carries no age and gets a since of -20.
                    float since = phase == StonePhase.Dormant ? -20f : now - r.ReadSingle();
                    if (i >= stones.Count) continue;
                    Stone stone = stones[i];
                    stone.phase = phase;
                    stone.since = since;
                    stone.debris = (value & 8) != 0;
                    if (stone.figure && phase == StonePhase.Dormant) stone.figure.enabled = false;
                    if (stone.remains) stone.remains.enabled = stone.debris;
                }
                // Runs after stone phases are applied, so altar indexing sees this snapshot's
                // stones.
                IndexSolidAltars();
                NetReadGround(r, now);
                NetReadCouncil(r, now);
                NetReadFauna(r);
                NetReadCraftState(r);
                // When a patrol briefing ends with the local resident alive, the player is placed
                // at the server position and all camera motion is zeroed. View and prediction then
                // start from that point.
                if (previousBriefing && !CouncilActive && localResident != null && !ResidentFallen(localResident))
                {
                    localResident.at = feet = previousFeet = predictedGround = cameraFocus = netFeet;
                    displayCorrection = cameraVelocity = lead = leadVelocity = Vector2.zero;
                    UpdateCamera(0f);
                }
                // Snapshots that end before the bell clue are accepted, and the clue is then
                // treated as unknown and zero. Patrols likewise end when no bytes remain.
                netBellKnown = stream.Position < stream.Length;
                netBellClue = netBellKnown ? r.ReadByte() : (byte)0;
                if (netBellClue != 0) netBellPoint = NetPoint(r);
                NetReadVillageExtensions(r, now);
                if (r.BaseStream.Position < r.BaseStream.Length) NetReadPatrols(r, now); else EndPatrols();
                netReceived = true;
            }
        }

        /// <summary>
        /// Clears the per-round client bookkeeping for travellers, sight and poses. It then trims
        /// residents from the end down to count, disabling and destroying each extra figure and
        /// breath object, while residents below count are kept for reuse.
        /// </summary>
        void NetResetClientRoster(int count)
        {
            secondTraveller = watchHunter = rivalTraveller = null;
            otherPose = new TravellerPose();
            hunterIsWolf = secondMoving = false;
            showTravellerUntil = 0f;
            if (travellerBadge) travellerBadge.enabled = false;
            netInSight.Clear();
            netPoses.Clear();
            while (residents.Count > count)
            {
                int last = residents.Count - 1;
                Resident extra = residents[last];
                residents.RemoveAt(last);
                extra.figure.enabled = extra.breath.enabled = false;
                Destroy(extra.figure.gameObject); Destroy(extra.breath.gameObject);
            }
            ResetSatchelRound();
        }

        /// <summary>
        /// Writes the council state for one recipient. Seats are sent only while the council is
        /// active, and every bay is sent regardless of viewpoint.
        /// </summary>
        void NetWriteCouncil(BinaryWriter w, Resident recipient, float t)
        {
            w.Write((byte)councilPhase); w.Write(councilTime);
            w.Write(councilLastDay); w.Write(councilDawns);
            w.Write(NetLeft(councilReadyAt, t));
            w.Write(t - councilBeganAt);
            w.Write((byte)NetResidentId(councilCaller));
            w.Write((byte)NetResidentId(CouncilCondemned?.person));
            w.Write((byte)NetResidentId(leverActor));
            w.Write(councilTied);
            w.Write((byte)(CouncilActive ? CouncilSeats.Count : 0));
            if (CouncilActive)
                foreach (CouncilSeat seat in CouncilSeats)
                {
                    w.Write((byte)NetResidentId(seat.person));
                    w.Write((byte)seat.trade); w.Write((byte)seat.likeness);
                    w.Write(seat.name);
                    // Ballots are masked per recipient: the recipient sees its own ballot, -2 is
                    // shown to everyone, -1 only during the verdict, and any other ballot reads as
                    // 0. Vote tallies likewise stay 0 until the verdict.
                    w.Write((sbyte)(seat.person == recipient ? seat.ballot
                        : seat.ballot == -2 ? -2
                        : councilPhase == CouncilPhase.Verdict && seat.ballot == -1 ? -1 : 0));
                    w.Write((byte)(councilPhase == CouncilPhase.Verdict ? seat.votes : 0));
                    w.Write(seat.spoken ?? "");
                    w.Write(NetLeft(seat.speechUntil, t));
                }
            w.Write((byte)councilBays.Count);
            foreach (CouncilBay bay in councilBays)
            {
                w.Write((byte)NetResidentId(bay.exile));
                w.Write((byte)bay.job);
                w.Write(bay.day);
                w.Write(bay.bones);
                w.Write(t - bay.started);
            }
        }

        /// <summary>
        /// Reads the council block field for field in the order NetWriteCouncil writes it.
        /// </summary>
        void NetReadCouncil(BinaryReader r, float t)
        {
            CouncilPhase netPhase = (CouncilPhase)r.ReadByte();
            CouncilPhase oldPhase = councilPhase;
            // When the phase leaves patrol ringing, the ringer is restored while the old phase is
            // still known, before it is overwritten.
            if (oldPhase == CouncilPhase.PatrolRinging && netPhase != oldPhase) RestorePatrolRinger();
            councilPhase = netPhase;
            councilTime = r.ReadSingle(); councilLastDay = r.ReadInt32();
            councilDawns = r.ReadInt32(); councilReadyAt = t + r.ReadSingle();
            councilBeganAt = t - r.ReadSingle();
            councilCaller = NetResident(r.ReadByte());
            Resident netCondemned = NetResident(r.ReadByte());
            Resident netLever = NetResident(r.ReadByte());
            councilTied = r.ReadBoolean();
            int seatCount = r.ReadByte();
            for (int i = 0; i < seatCount; i++)
            {
                Resident person = NetResident(r.ReadByte());
                int trade = r.ReadByte(), likeness = r.ReadByte(); string name = r.ReadString();
                // Seats are reused by index, appended when the snapshot has more, and trimmed
                // below when it has fewer.
                if (i >= CouncilSeats.Count) CouncilSeats.Add(new CouncilSeat());
                CouncilSeat seat = CouncilSeats[i];
                seat.person = person; seat.trade = trade; seat.likeness = likeness;
                seat.name = name; seat.number = i + 1; seat.isTraveller = NetIsHuman(person);
                seat.ballot = r.ReadSByte(); seat.votes = r.ReadByte();
                seat.spoken = r.ReadString(); seat.speechUntil = t + r.ReadSingle();
            }
            if (CouncilSeats.Count > seatCount) CouncilSeats.RemoveRange(seatCount, CouncilSeats.Count - seatCount);
            // Resolved after the seat loop, so the condemned resident is matched against this
            // snapshot's seats.
            CouncilCondemned = SeatFor(netCondemned);
            if (netPhase == CouncilPhase.None && oldPhase != netPhase)
            {
                FinishCouncilClearing();
                CloseCouncilDraft();
            }
            // The pattern covers all four phases, and the && applies to the whole test, so the
            // clearing must be free. For example, Voting with the clearing already occupied does
            // not start it again.
            if (netPhase is CouncilPhase.Discussion or CouncilPhase.Voting or CouncilPhase.Verdict
                or CouncilPhase.PatrolBriefing && !CouncilClearingOccupied)
            {
                var netSeats = new List<Resident>(seatCount);
                foreach (CouncilSeat seat in CouncilSeats) netSeats.Add(seat.person);
                BeginCouncilClearing(netSeats);
            }
            int bayCount = r.ReadByte();
            while (councilBays.Count < bayCount) AddCouncilBay();
            for (int i = 0; i < bayCount; i++)
            {
                CouncilBay bay = councilBays[i];
                Resident exile = NetResident(r.ReadByte()); int job = r.ReadByte();
                int day = r.ReadInt32();
                bool bones = r.ReadBoolean(); float started = r.ReadSingle();
                // This test runs before bay.exile is overwritten. A verdict bay that is empty
                // locally but now holds the condemned resident is the one being enacted, so the
                // lever actor is sent from their seat to a point offset (11, 16) from the bay.
                if (netPhase == CouncilPhase.Verdict && exile != null && exile == netCondemned && bay.exile == null)
                {
                    enactedBay = bay;
                    leverActor = netLever;
                    if (netLever != null) PlanCouncilApproach(CouncilSeatPosition(netLever), bay.at + new Vector2(11f, 16f));
                }
                bay.exile = exile; bay.job = job; bay.bones = bones; bay.day = day; bay.started = t - started;
            }
            // When the council closes, every resident's visibility goes back to the
            // sight-and-exile rule used in NetReceiveState.
            if (netPhase == CouncilPhase.None && oldPhase != netPhase)
                foreach (Resident ordinary in residents)
                    ordinary.figure.enabled = netInSight.Contains(ordinary) && !councilExiles.Contains(ordinary);
        }

        /// <summary>
        /// Collects the indices of entries whose point, and whose end point when one is given, are
        /// in range of the observer. The result is the shared netVisibleRows list, cleared on every
        /// call, so a caller must finish with one result before asking for the next.
        /// </summary>
        List<int> NetRowsInView<T>(List<T> entries, Vector2? observer, Func<T, Vector2> at,
            Func<T, Vector2> end = null)
        {
            netVisibleRows.Clear();
            for (int i = 0; i < entries.Count; i++)
            {
                T entry = entries[i];
                if (NetInRange(observer, at(entry)) && (end == null || NetInRange(observer, end(entry))))
                    netVisibleRows.Add(i);
            }
            return netVisibleRows;
        }

        /// <summary>
        /// Ground rows are filtered by the viewpoint. Loose items, snares, circles and bolts use
        /// ushort counts, but prints use a byte count, so at most 255 visible prints fit.
        /// </summary>
        void NetWriteGround(BinaryWriter w, float t, Vector2? viewpoint, Resident recipient = null)
        {
            List<int> rows = NetRowsInView(looseItems, viewpoint, item => item.at);
            w.Write((ushort)rows.Count);
            foreach (int i in rows)
            { var item = looseItems[i]; w.Write((byte)item.kind); w.Write(item.count); NetPoint(w, item.at); }
            rows = NetRowsInView(watchSnares, viewpoint, snare => snare.at);
            w.Write((ushort)rows.Count);
            // An unsprung snare is written as -1 and a sprung one as its age.
            foreach (int i in rows) { var snare = watchSnares[i]; NetPoint(w, snare.at); w.Write(snare.sprung < 0f ? -1f : t - snare.sprung); }
            rows = NetRowsInView(dustCircles, viewpoint, circle => circle.at);
            w.Write((ushort)rows.Count);
            foreach (int i in rows)
            { var circle = dustCircles[i]; NetPoint(w, circle.at); w.Write(t - circle.sown); }
            // A bolt is sent only when both its start and its end are in range.
            rows = NetRowsInView(watchBolts, viewpoint, bolt => bolt.start, bolt => bolt.end);
            w.Write((ushort)rows.Count);
            foreach (int i in rows)
            { var bolt = watchBolts[i]; NetPoint(w, bolt.start); NetPoint(w, bolt.end); w.Write(t - bolt.fired); w.Write(bolt.duration); }
            rows = NetRowsInView(hearthPrints, viewpoint, print => print.at);
            // Prints of kind None are dropped for recipients who cannot see scent. This edits the
            // shared row list in place before it is counted.
            if (!CanSeeScent(recipient)) rows.RemoveAll(index => hearthPrints[index].kind == FordItem.None);
            w.Write((byte)rows.Count);
            foreach (int i in rows)
            {
                var print = hearthPrints[i];
                NetPoint(w, print.at); NetPoint(w, print.direction);
                w.Write(print.paw); w.Write(print.rightBoot);
                w.Write((byte)print.kind); w.Write(t - print.born);
            }
        }

        /// <summary>
        /// Updates client ground objects by index. A new object is made only when the index equals
        /// the current count, existing ones are updated in place, and surplus ones are destroyed
        /// from the end.
        /// </summary>
        void NetReadGround(BinaryReader r, float t)
        {
            int looseCount = r.ReadUInt16();
            for (int i = 0; i < looseCount; i++)
            {
                FordItem kind = (FordItem)r.ReadByte(); int count = r.ReadInt32(); Vector2 at = NetPoint(r);
                if (i == looseItems.Count)
                {
                    var ink = Place(ItemName(kind), pocketIcons[kind], at);
                    ink.transform.localScale = Vector3.one * .77f;
                    looseItems.Add(new LooseItem { ink = ink });
                }
                var item = looseItems[i];
                // The drawing is replaced only when the kind changes, so unchanged items are not
                // redrawn on every snapshot.
                if (item.kind != kind) SetDrawing(item.ink, pocketIcons[kind]);
                item.kind = kind; item.count = count; item.at = at;
            }
            while (looseItems.Count > looseCount)
            {
                Destroy(looseItems[looseItems.Count - 1].ink.gameObject);
                looseItems.RemoveAt(looseItems.Count - 1);
            }
            int snareCount = r.ReadUInt16();
            for (int i = 0; i < snareCount; i++)
            {
                Vector2 at = NetPoint(r); float sprung = r.ReadSingle();
                if (i == watchSnares.Count)
                    watchSnares.Add(new WatchSnare { ink = Place("Верёвочная петля", trapSet, at) });
                var snare = watchSnares[i]; snare.at = at;
                snare.sprung = sprung < 0f ? -1f : t - sprung;
                // The drawing follows the snare's age: -1 shows set, under 0.12 seconds shows
                // closing, and older shows shut.
                SetDrawing(snare.ink, sprung < 0f ? trapSet : sprung < .12f ? trapClosing : trapShut);
            }
            while (watchSnares.Count > snareCount)
            {
                int last = watchSnares.Count - 1;
                Destroy(watchSnares[last].ink.gameObject); watchSnares.RemoveAt(last);
            }
            int circleCount = r.ReadUInt16();
            for (int i = 0; i < circleCount; i++)
            {
                Vector2 at = NetPoint(r); float sown = r.ReadSingle();
                // Relies on SprinkleFlour appending the new circle to dustCircles, because index i
                // is used right after.
                if (i == dustCircles.Count) SprinkleFlour(at, null, t - sown);
                dustCircles[i].at = at; dustCircles[i].sown = t - sown;
            }
            while (dustCircles.Count > circleCount)
            {
                int last = dustCircles.Count - 1;
                Destroy(dustCircles[last].ink.gameObject); dustCircles.RemoveAt(last);
            }
            int boltCount = r.ReadUInt16();
            for (int i = 0; i < boltCount; i++)
            {
                Vector2 start = NetPoint(r), end = NetPoint(r); float fired = r.ReadSingle(), length = r.ReadSingle();
                if (i == watchBolts.Count)
                    watchBolts.Add(new WatchBolt { ink = Place("Тупой болт", flightBolt, start) });
                var bolt = watchBolts[i]; bolt.start = start; bolt.end = end;
                bolt.fired = t - fired; bolt.duration = length;
            }
            while (watchBolts.Count > boltCount)
            {
                int last = watchBolts.Count - 1;
                Destroy(watchBolts[last].ink.gameObject); watchBolts.RemoveAt(last);
            }
            int printCount = r.ReadByte();
            for (int i = 0; i < printCount; i++)
            {
                Vector2 at = NetPoint(r), direction = NetPoint(r);
                bool paw = r.ReadBoolean(), rightBoot = r.ReadBoolean();
                FordItem kind = (FordItem)r.ReadByte(); float age = r.ReadSingle();
                if (i == hearthPrints.Count)
                {
                    // New prints are taken from the restingPrints pool when it has any, and
                    // surplus ones go back through RecyclePrint.
                    var print = restingPrints.Count > 0 ? restingPrints.Pop()
                        : new MarkPrint { ink = Place("След", bootHeel, at) };
                    print.ink.enabled = true; hearthPrints.Add(print);
                }
                var existing = hearthPrints[i];
                existing.at = at; existing.direction = direction; existing.paw = paw;
                existing.born = t - age; existing.kind = kind; existing.rightBoot = rightBoot;
                // A print younger than 0.1 seconds uses the fresh pad or heel drawing.
                SetDrawing(existing.ink, paw ? (age < .1f ? pawPad : pawPrint) : (age < .1f ? bootHeel : bootPrint));
                SetPrintEmission(existing.ink);
            }
            while (hearthPrints.Count > printCount) RecyclePrint(hearthPrints.Count - 1);
        }

        /// <summary>
        /// Poses the client's ground objects each frame from the fields NetReadGround stores.
        /// </summary>
        void NetPoseItems(float t)
        {
            foreach (LooseItem item in looseItems)
                PoseFigure(item.ink, item.at, 4f + .5f * Mathf.Sin(t * 2f + item.at.x * .1f));
            foreach (WatchSnare snare in watchSnares) PoseFigure(snare.ink, snare.at, 0f, -2);
            foreach (DustCircle circle in dustCircles)
            {
                PoseFigure(circle.ink, circle.at, 0f, -3);
                // Alpha starts at 0.78 and is scaled down by Ramp over circle ages from 18 to 28
                // seconds.
                circle.ink.color = new Color(1f, 1f, 1f, .78f * (1f - Ramp(18f, 28f, t - circle.sown)));
            }
            foreach (WatchBolt bolt in watchBolts)
                PoseFlyingBolt(bolt, (t - bolt.fired) / bolt.duration);
            foreach (MarkPrint print in hearthPrints)
            {
                PoseFootprint(print);
                print.ink.flipX = print.rightBoot;
                print.ink.color = TrackTint(print.kind, t - print.born);
            }
        }

        /// <summary>
        /// Moves feet and cameraFocus to one peer's resident while UpdateWildlife runs, then
        /// restores both. The origin advances to the next peer once a spawn is due; with three
        /// peers, an index of 4 wraps to 1. With no peers, or a peer without a seat, the local
        /// position is used.
        /// </summary>
        void NetUpdateAnimals(float t, float dt)
        {
            Vector2 oldFeet = feet, oldFocus = cameraFocus;
            if (net.Peers.Length > 0)
            {
                int origin = net.Peers[netAnimalOrigin % net.Peers.Length];
                if (netSeats.TryGetValue(origin, out var seat)) feet = cameraFocus = seat.at;
                if (t >= nextWildSpawn) netAnimalOrigin = (netAnimalOrigin + 1) % net.Peers.Length;
            }
            UpdateWildlife(t, dt);
            feet = oldFeet; cameraFocus = oldFocus;
        }

        /// <summary>
        /// True when any living seated resident is closer than distance. Squared lengths are
        /// compared, so a distance of 5 is tested against 25.
        /// </summary>
        bool NetFrightened(Vector2 at, float distance)
        {
            foreach (var seat in netSeats)
                if (!ResidentFallen(seat.Value) && (at - seat.Value.at).sqrMagnitude < distance * distance) return true;
            return false;
        }


        void NetWriteFauna(BinaryWriter w, Vector2? viewpoint)
        {
            // Visible animals go out with a byte count, so at most 255 per snapshot; fade is
            // quantized to a byte the same way as morph.
            List<int> rows = NetRowsInView(fauna, viewpoint, animal => animal.at);
            w.Write((byte)rows.Count);
            foreach (int row in rows)
            {
                var animal = fauna[row];
                w.Write(animal.networkId); w.Write((byte)animal.drawingKind);
                NetPoint(w, animal.at); w.Write(animal.lift);
                w.Write((byte)Mathf.Clamp(Mathf.RoundToInt(animal.fade * 255f), 0, 255));
                w.Write(animal.ink.flipX);
                // Pose code: 1 travel, 2 hop, 3 gather, and 0 for any other pose or none.
                w.Write((byte)(animal.currentPose == animal.travel ? 1 : animal.currentPose != null && animal.currentPose == animal.hop ? 2 : animal.currentPose != null && animal.currentPose == animal.gather ? 3 : 0));
                w.Write(animal.poseTime);
            }
        }
    }
}
