/*
 * Runs the village night-watch mode. It draws fading blood marks under bleeding residents into one
 * shared line mesh, steps a patrol-night ceremony through its phases, lets one keyboard drive two
 * travellers, and starts, replays and settles a watch. WatchStroke appends quads to watchVertices,
 * watchColors and watchTriangles, and UploadWatchInk copies those lists into a lazily built mesh.
 * councilPhase moves from None to PatrolRinging in RingPatrolBell, to PatrolBriefing in
 * BeginPatrolBriefing, and back to None in ReleasePatrolNight, which starts patrols with the seed
 * stored at ringing. ReplayWatch records the party setup and reloads the scene. ResumeWatch reads
 * those recorded fields and calls BeginWatch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Actor.Contracts;
using Actor.Sdk;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using NetCode = Unity.Netcode;
using NetCollections = Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;

namespace Actor.Presentation {
public sealed partial class FordVillage : MonoBehaviour {
        /// <summary>
        /// Drawn in two passes. First, outside a council and at most once per 0.36 s, each enabled
        /// resident whose owner is bleeding from a patrol and who is within 420 units of the camera
        /// focus writes one stain into the ring buffer. Then every live stain is drawn, fading out
        /// over 4.5 s.
        /// </summary>
        void DrawWatchStains(float now) {
            if (!CouncilActive && now >= nextBloodSample) {
                nextBloodSample = now + 0.36f;
                foreach (Resident r in residents) {
                    // Squared lengths are compared against 420 squared, so no square root is taken
                    // per resident.
                    if (r.figure.enabled && pocketOwners.TryGetValue(r, out PocketOwner owner)
                        && owner.patrolBleeding && (r.at - cameraFocus).sqrMagnitude <= 420f * 420f) {
                        // The horizontal jitter comes from the slot index: nextStain * 13 % 7 is
                        // 0..6, so the offset runs from -1.95 to 1.95. For example, slot 2 gives
                        // 26 % 7 = 5, then (5 - 3) * 0.65 = 1.3, so the stain sits 1.3 right and 2
                        // up from the resident.
                        watchStains[nextStain] = new WatchStain { at = r.at + new Vector2((nextStain * 13 % 7 - 3) * 0.65f, 2f),
                            born = now };
                        // Wraps the index, so once the buffer is full each new stain overwrites
                        // the oldest slot.
                        nextStain = (nextStain + 1) % watchStains.Length;
                    }
                }
            }
            foreach (WatchStain s in watchStains) {
                // A born time of zero or less marks a slot never written. Stains 4.5 s old or
                // older are skipped rather than removed.
                if (s.born <= 0f || now - s.born >= 4.5f) continue;
                // Alpha falls linearly from 175 to 0 across the 4.5 s lifetime. For example, at
                // age 2.25 it is 175 * 0.5 = 87.5, which RoundToInt turns into 88.
                int a = Mathf.RoundToInt(175f * (1f - (now - s.born) / 4.5f));
                Color32 color = new Color32(114, 37, 42, (byte)Mathf.Clamp(a, 0, 255));
                // The position is snapped to whole units and drawn as a 2-unit horizontal dash 1.7
                // wide.
                Vector2 spot = new Vector2(Mathf.Round(s.at.x), Mathf.Round(s.at.y));
                WatchStroke(spot - Vector2.right, spot + Vector2.right, 1.7f, color);
            }
        }
        /// <summary>
        /// Each call adds one vertex and one colour, which keeps the two lists index-aligned as
        /// Mesh.SetColors requires.
        /// </summary>
        void WatchVertex(Vector2 at, Color32 color) { watchVertices.Add(World(at)); watchColors.Add(color); }
        /// <summary>
        /// Builds a quad of the given width around segment a–b. The perpendicular is scaled to half
        /// the width. Segments shorter than 0.2 units are dropped, which also avoids dividing by a
        /// zero magnitude. Example: a=(0,0), b=(2,0), width 1.7 gives normal (0,0.85) and corners
        /// (0,.85), (0,-.85), (2,-.85), (2,.85).
        /// </summary>
        void WatchStroke(Vector2 a, Vector2 b, float width, Color32 color) {
            Vector2 span = b - a;
            if (span.sqrMagnitude < 0.04f) return;
            Vector2 normal = new Vector2(-span.y, span.x) * (0.5f * width / span.magnitude);
            // The base index is read before the four vertices are added, so the triangle indices
            // below point at this quad.
            int at = watchVertices.Count;
            WatchVertex(a + normal, color); WatchVertex(a - normal, color);
            WatchVertex(b - normal, color); WatchVertex(b + normal, color);
            // Two triangles, (0,1,2) and (0,2,3), cover the quad in the same winding.
            watchTriangles.Add(at); watchTriangles.Add(at + 1); watchTriangles.Add(at + 2);
            watchTriangles.Add(at); watchTriangles.Add(at + 2); watchTriangles.Add(at + 3);
        }
        /// <summary>
        /// With no queued vertices the renderer is hidden. Otherwise the holder object, mesh,
        /// renderer and material are created on the first upload. If the shader resource cannot be
        /// loaded, nothing is created or drawn.
        /// </summary>
        void UploadWatchInk() {
            if (watchVertices.Count == 0) { if (patrolRenderer) patrolRenderer.enabled = false; return; }
            if (!patrolRenderer) {
                Shader shader = Resources.Load<Shader>("FordFlat/PatrolSight");
                if (!shader) return;
                GameObject holder = new GameObject("Очертания дозора");
                holder.transform.SetParent(renderedVillage, false);
                patrolMesh = new Mesh { name = "Линии ночного дозора" };
                // Marks the mesh as rewritten often, which suits the per-frame refill below.
                patrolMesh.MarkDynamic();
                holder.AddComponent<MeshFilter>().sharedMesh = patrolMesh;
                patrolRenderer = holder.AddComponent<MeshRenderer>();
                // A very low sorting order makes this layer draw before renderers with higher
                // orders.
                patrolRenderer.sortingOrder = -2080;
                patrolLineMaterial = new Material(shader);
                patrolRenderer.sharedMaterial = patrolLineMaterial;
            }
            patrolRenderer.enabled = true;
            // Clearing first drops the old triangles, so a new vertex list shorter than the
            // previous one cannot leave indices pointing past its end.
            patrolMesh.Clear(false);
            patrolMesh.SetVertices(watchVertices);
            patrolMesh.SetColors(watchColors);
            patrolMesh.SetTriangles(watchTriangles, 0);
        }
        /// <summary>
        /// The mesh and material were created at runtime, so they are destroyed explicitly here and
        /// are not left to the holder GameObject.
        /// </summary>
        void ReleaseWatchGraphics() {
            if (patrolMesh) Destroy(patrolMesh);
            if (patrolLineMaterial) Destroy(patrolLineMaterial);
        }
        /// <summary>
        /// True in either patrol-specific council phase.
        /// </summary>
        bool PatrolCeremony {
            get { return councilPhase == CouncilPhase.PatrolRinging || councilPhase == CouncilPhase.PatrolBriefing; }
        }
        /// <summary>
        /// Covers both the ordinary council bell and the patrol bell.
        /// </summary>
        bool BellCutscene {
            get { return councilPhase == CouncilPhase.Ringing || councilPhase == CouncilPhase.PatrolRinging; }
        }
        /// <summary>
        /// Setting the rolled day to 0 lets the next check roll again, because watchDay starts at 1
        /// and never equals 0.
        /// </summary>
        void ResetPatrolNight() {
            patrolRolledDay = 0;
            RestorePatrolRinger();
            patrolGuests.Clear();
            EndPatrols();
        }
        /// <summary>
        /// Rolls at most once per watch day, only inside the evening window from PatrolDusk to
        /// 0.824 of the day. The day is marked before the roll, so a failed roll still uses up that
        /// day.
        /// </summary>
        void ConsiderPatrolNight(float now) {
            if (!WatchRunning || CouncilActive || patrolRolledDay == watchDay ||
                timeOfDay < PatrolDusk || timeOfDay > 0.824f) return;
            patrolRolledDay = watchDay;
            if (councilRandom.NextDouble() < PatrolNightChance) RingPatrolBell(councilRandom.Next(), now);
        }
        /// <summary>
        /// Also marks the day as rolled, so a bell rung directly blocks another roll that day.
        /// Every resident who is neither fallen nor incapacitated gets a seat. The caller is the
        /// seated resident nearest the bell door, excluding the watch hunter and the rival. If no
        /// one qualifies, the caller stays null.
        /// </summary>
        void RingPatrolBell(int seed, float now) {
            if (!WatchRunning || CouncilActive) return;
            patrolRolledDay = watchDay;
            patrolNightSeed = seed;
            CouncilSeats.Clear();
            CouncilCondemned = null;
            councilCaller = null;
            float bestDistance = float.PositiveInfinity;
            foreach (Resident resident in residents) {
                if (ResidentFallen(resident) || IsIncapacitated(resident)) continue;
                int trade = CouncilTrade(resident);
                CouncilSeats.Add(new CouncilSeat { person = resident, trade = trade,
                    name = TradeNames[trade], number = CouncilSeats.Count + 1, ballot = -2 });
                // The squared distance is enough here, because it is only compared with other
                // squared distances.
                float distance = (resident.at - CouncilBellDoor).sqrMagnitude;
                if (resident != watchHunter && resident != rivalTraveller && distance < bestDistance) {
                    councilCaller = resident;
                    bestDistance = distance;
                }
            }
            councilBeganAt = now;
            councilTime = 0f;
            councilPhase = CouncilPhase.PatrolRinging;
            CloseMarket();
            CloseCouncilDraft();
            netNextState = 0f;
        }
        void BeginPatrolBriefing() {
            RestorePatrolRinger();
            timeOfDay = HuntStarts;
            councilPhase = CouncilPhase.PatrolBriefing;
            councilTime = 0f;
            patrolGuests.Clear();
            foreach (CouncilSeat seat in CouncilSeats) patrolGuests.Add(seat.person);
            BeginCouncilClearing(patrolGuests);
            netNextState = 0f;
        }
        /// <summary>
        /// Each council actor is moved to standable ground near its seat. Its owner's lastStep and
        /// destination are set to that spot too, so it holds that spot instead of heading for an
        /// old target. The local player's feet and previousFeet are set together, the hunter's path
        /// is dropped, and patrols then start.
        /// </summary>
        void ReleasePatrolNight() {
            foreach (CouncilActor actor in councilActors) {
                actor.person.at = PatrolReleaseGround(actor.seat);
                PocketOwner owner = Owner(actor.person);
                owner.lastStep = owner.destination = actor.person.at;
                actor.person.waitAtFire = 0f;
                if (actor.person == localResident) feet = previousFeet = actor.person.at;
                if (actor.person == watchHunter) hunterPath.Clear();
                PoseFigure(actor.person.figure, actor.person.at, 0f);
            }
            FinishCouncilClearing();
            ResumeVillageTimers();
            CouncilSeats.Clear();
            patrolGuests.Clear();
            councilCaller = null;
            councilTime = 0f;
            councilPhase = CouncilPhase.None;
            // Uses the seed stored by RingPatrolBell, so the patrols follow the seed chosen when
            // the bell was rung.
            StartPatrols(patrolNightSeed, Time.timeSinceLevelLoad);
            netNextState = 0f;
            ItemNotice("Дружина разошлась по дорогам · держитесь вне света дозорных");
        }
        /// <summary>
        /// Keeps the seat if standable. Otherwise it searches 11 rings from radius 4 to 44 in steps
        /// of 4, each in 8 directions 45° apart starting outward from the fire, and returns the
        /// first standable point. Example: a seat east of the fire tries seat+(4,0) first, then
        /// seat+(2.83,2.83). If the seat is at the fire itself, outward normalizes to zero, every
        /// candidate equals the seat, and the seat is returned.
        /// </summary>
        Vector2 PatrolReleaseGround(Vector2 seat) {
            if (CanStand(seat)) return seat;
            Vector2 outward = (seat - councilFireAt).normalized;
            for (int distance = 4; distance <= 44; distance += 4)
            for (int turn = 0; turn < 8; turn++) {
                Vector2 direction = (Vector2)(Quaternion.Euler(0f, 0f, turn * 45f) * (Vector3)outward);
                Vector2 candidate = seat + direction * distance;
                if (CanStand(candidate)) return candidate;
            }
            return seat;
        }
        void DrawPatrolRinger(float age) {
            if (netHeadlessWorld) return;
            if (councilPhase != CouncilPhase.PatrolRinging) { RestorePatrolRinger(); return; }
            Vector2 door = CouncilBellDoor;
            // A non-finite door x means there is no usable door position, so nothing is posed.
            if (!float.IsFinite(door.x)) return;
            cameraFocus = door + FromScreen(Vector2.up * 13f);
            // The -10 z offset keeps the camera in front of the sprites it looks at.
            villageCamera.transform.position = World(cameraFocus) + Vector3.back * 10f;
            Motion work = library["BellKeeper"].Find("Work");
            if (!patrolBellRinger) patrolBellRinger = Place("Звонарь дружины", work.frames[0], door);
            // When the caller changes, the previous person is restored first. The new person's
            // visibility is recorded once, before it is hidden.
            if (patrolRingingPerson != councilCaller) {
                RestorePatrolRinger();
                patrolRingingPerson = councilCaller;
                if (patrolRingingPerson != null) patrolRingerWasVisible = patrolRingingPerson.figure.enabled;
            }
            if (patrolRingingPerson != null) {
                patrolRingingPerson.figure.enabled = patrolRingingPerson.breath.enabled = false;
                SpriteRenderer hand = Owner(patrolRingingPerson).hand;
                if (hand) hand.enabled = false;
                string trade = Professions[CouncilTrade(patrolRingingPerson)];
                // Uses the caller's own trade Work motion, falling back to the BellKeeper one when
                // that trade has none.
                work = library[trade].Find("Work") ?? work;
            }
            patrolBellRinger.enabled = true;
            SetDrawing(patrolBellRinger, work.At(age));
            PoseFigure(patrolBellRinger, door + FromScreen(Vector2.right * 12f), 0f);
        }
        /// <summary>
        /// For a network guest, visibility comes from whether the person is in netInSight, not from
        /// the remembered flag.
        /// </summary>
        void RestorePatrolRinger() {
            if (patrolRingingPerson != null && patrolRingingPerson.figure)
                patrolRingingPerson.figure.enabled = NetGuest ? netInSight.Contains(patrolRingingPerson)
                    : patrolRingerWasVisible;
            patrolRingingPerson = null;
            if (patrolBellRinger) patrolBellRinger.enabled = false;
        }
        /// <summary>
        /// While the bell rings, only a small top banner is shown. In the briefing, a bottom panel
        /// shows text that changes after 4 s, a stamp beside the caller's portrait, and a bar that
        /// empties over 8 s of CouncilElapsed.
        /// </summary>
        void DrawPatrolBriefing(float w, float h) {
            if (councilPhase == CouncilPhase.PatrolRinging) {
                Rect bell = new Rect(Mathf.Floor(w * .5f - 87f), 10f, 174f, 29f);
                HudPanel(bell);
                // 1 + RoundToInt(sin) cycles the stamp frame through 0, 1 and 2.
                DrawCouncilStamp(1 + Mathf.RoundToInt(Mathf.Sin(Time.time * 9f)), bell.x + 8f, bell.y + 5f);
                HudText(bell.x + 30f, bell.y + 5f, "К лесному костру", HudGold, 16);
                return;
            }
            // Caps the panel at 424 wide with an 11-unit margin on each side. For example, w=300
            // gives width 278 at x=11.
            float panelW = Mathf.Min(424f, w - 22f);
            Rect panel = new Rect(Mathf.Round((w - panelW) * .5f), h - 69f, panelW, 57f);
            HudPanel(panel);
            string body = councilTime < 4f
                ? "У брода видели чудовище. До рассвета дороги обходит дружина."
                : "Не попадайтесь в свет дозорных. Ищите укрытие и держите повязку под рукой.";
            CouncilSeat caller = SeatFor(councilCaller);
            if (caller != null && CouncilPortraitFigure(caller.person)) {
                Vector2 plate, head;
                CouncilHead(caller, out plate, out head);
                // The stamp is clamped to stay on screen and to end at least 21 units above the
                // panel.
                DrawCouncilStamp(1, Mathf.Clamp(Mathf.Round(plate.x - 10f), 4f, w - 24f),
                    Mathf.Clamp(Mathf.Round(plate.y - 17f), 4f, panel.y - 21f));
            }
            HudCenter(panel.center.x, panel.y + 4f, "Ночная дружина", HudGold);
            DrawWrapped(panel.x + 11f, panel.y + 18f, body, panel.width - 22f, HudPaper);
            // Example: CouncilElapsed 2 gives 0.25, so the bar spans 75% of the inner width.
            float scheduled = Mathf.Clamp01(CouncilElapsed / 8f);
            Bar(panel.x + 6f, panel.yMax - 4f, (panel.width - 12f) * (1f - scheduled), 1f, HudRim);
        }
        /// <summary>
        /// Does nothing unless WoundResident succeeds. Then it sets patrolBleeding, which
        /// DrawWatchStains reads. The authority queues a 3.5 s notice and an urgent flag for the
        /// victim's peer, but only when the peer id is positive. Elsewhere, only the local resident
        /// gets the notice.
        /// </summary>
        void ApplyPatrolWound(Resident victim) {
            if (!WoundResident(victim)) return;
            Owner(victim).patrolBleeding = true;
            if (NetAuthority) {
                int peer = NetPeerOf(victim);
                if (peer > 0) {
                    netNotices[peer] = ("Дружина ранила вас · остановите кровь до рассвета",
                        Time.timeSinceLevelLoad + 3.5f);
                    netUrgent.Add(peer);
                }
            } else if (victim == localResident) {
                ItemNotice("Дружина ранила вас · остановите кровь до рассвета");
            }
        }
        /// <summary>
        /// Clears both flags, so the person stops dropping new stains.
        /// </summary>
        void ClearWound(Resident person) {
            PocketOwner owner = Owner(person);
            owner.wounded = owner.patrolBleeding = false;
        }
        /// <summary>
        /// Returns false, so the hint texts below take their keyboard variants.
        /// </summary>
        static bool MobileTouchActive {
            get {
                return false;
            }
        }
        bool IsSecondTraveller(Resident resident) {
            return resident != null && resident == secondTraveller;
        }
        /// <summary>
        /// Offline, or for the watch hunter, wolf state is read locally: wolfForm for the local
        /// resident, otherPose.wolf for the companion and hunterIsWolf for the hunter. Any other
        /// resident is false. Networked non-hunters ask NetActorWolf.
        /// </summary>
        bool ResidentIsWolf(Resident resident) {
            if (!net || resident == watchHunter) {
                if (resident == null) return false;
                if (resident != localResident) return IsSecondTraveller(resident) ? otherPose.wolf
                    : (IsWatchHunter(resident) && hunterIsWolf);
                return wolfForm;
            }
            return NetActorWolf(resident);
        }
        /// <summary>
        /// Returns an empty string without a companion. The status is checked in order fallen,
        /// wounded, snared, then the equipped item's name, or a free-hands text when that name is
        /// empty.
        /// </summary>
        string SecondTravellerSummary {
            get {
                if (secondTraveller == null) return "";
                string carried = ItemName(Owner(secondTraveller).bag.Equipped);
                string state = ResidentFallen(secondTraveller) ? "погиб"
                    : IsWoundedResident(secondTraveller) ? "ранен"
                    : IsSnaredResident(secondTraveller) ? "в путах"
                    : string.IsNullOrEmpty(carried) ? "свободные руки" : carried;
                return "Спутник · " + state;
            }
        }
        /// <summary>
        /// Snapshots the same live control fields that ChangeTraveller loads back from otherPose.
        /// </summary>
        TravellerPose CaptureTraveller() {
            return new TravellerPose { job = profession, runes = runeCount, marked = carriesWolfMark,
                wolf = wolfForm, morph = morph, gait = gaitTime, idle = idleTime, facing = worldHeading,
                heading = heading, action = action, actionAt = actionStart };
        }
        /// <summary>
        /// Swaps control between the two travellers. The live position and heading are first
        /// written back into the outgoing resident. The residents are exchanged, the stored pose is
        /// loaded into the live fields, and the snapshot becomes the new stored pose. Two calls
        /// restore the original state. It needs secondTraveller to be set.
        /// </summary>
        void ChangeTraveller() {
            TravellerPose current = CaptureTraveller();
            localResident.at = feet;
            localResident.facing = heading;
            Resident oldLocal = localResident, oldOther = secondTraveller;
            localResident = oldOther;
            secondTraveller = oldLocal;
            player = localResident.figure;
            feet = localResident.at;
            profession = otherPose.job;
            runeCount = otherPose.runes;
            carriesWolfMark = otherPose.marked;
            wolfForm = otherPose.wolf;
            morph = otherPose.morph;
            gaitTime = otherPose.gait;
            idleTime = otherPose.idle;
            worldHeading = otherPose.facing;
            heading = otherPose.heading;
            action = otherPose.action;
            actionStart = otherPose.actionAt;
            otherPose = current;
        }
        /// <summary>
        /// Lets a command run as the companion. The finally block swaps back even if the command
        /// throws. It does nothing without a companion.
        /// </summary>
        void WithSecondTraveller(Action command) {
            if (secondTraveller == null) return;
            ChangeTraveller();
            try {
                command();
            } finally {
                ChangeTraveller();
            }
        }
        /// <summary>
        /// Only runes and the wolf flag are reset. The morph value is left as is, so
        /// StepOtherTravellers then animates it back toward 0.
        /// </summary>
        void ClearCompanionRunes() {
            otherPose.runes = 0;
            otherPose.wolf = false;
        }
        /// <summary>
        /// Tries 16 directions 22.5° apart at radius 18 and takes the first standable point that a
        /// direct WalkOnPaths reaches within 0.1. Otherwise the companion starts on the player's
        /// feet.
        /// </summary>
        void AddSecondTraveller() {
            Vector2 start = feet;
            for (int i = 0; i < 16; i++) {
                float angle = i * Mathf.PI / 8f;
                Vector2 candidate = feet + 18f * new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                if (CanStand(candidate) && Vector2.Distance(WalkOnPaths(feet, candidate - feet), candidate) <= .1f) {
                    start = candidate;
                    break;
                }
            }
            // Wraps over Length-1 entries, so the last Professions entry is never picked. Example:
            // Length 5 and profession 3 give (3+1) % 4 = 0.
            int job = (profession + 1) % (Professions.Length - 1);
            Drawing source = library[Professions[job]];
            Motion down = source.Find("IdleSouth");
            SpriteRenderer renderer = Place("Спутник", down.frames[0], start);
            secondTraveller = AddResident(source, renderer, down, start);
            SeedTravellerBag(secondTraveller);
            otherPose = new TravellerPose { job = job, facing = Vector2.up, heading = "South" };
            PoseFigure(renderer, start, 0f);
        }
        /// <summary>
        /// F3 replays only when the watch is finished, not running, or being spectated. A duel
        /// replay needs a companion plus either Shift or a finished game that had a rival. F2
        /// cycles the observer while spectating. Otherwise it creates the companion if needed and
        /// swaps control, unless shape-changing, finished, or the companion has fallen.
        /// </summary>
        void UpdateTablePlayers(Keyboard keys) {
            if (keys == null || CraftOpen) return;
            if (keys.f3Key.wasPressedThisFrame) {
                if (WatchFinished || !WatchRunning || CouncilSpectating)
                    ReplayWatch(secondTraveller != null && (keys.shiftKey.isPressed || (WatchFinished && rivalTraveller != null)));
                return;
            }
            if (!keys.f2Key.wasPressedThisFrame || ChangingShape || WatchFinished) return;
            if (CouncilSpectating) { CycleCouncilObserver(); return; }
            if (secondTraveller != null && ResidentFallen(secondTraveller)) return;
            if (secondTraveller == null) AddSecondTraveller();
            ChangeTraveller();
            // Setting previousFeet equal to feet means no step is measured from the other
            // traveller's old position.
            previousFeet = feet;
            trackedPose = null;
            FindStones();
            // Puts the last companion step far in the past, so PartyCameraTarget starts easing the
            // shared view back to the player.
            lastSecondStep = -10f;
            sharedLook = 0f;
            // Zeroes the camera's motion state so it starts from rest after the swap.
            cameraVelocity = lead = leadVelocity = Vector2.zero;
            showTravellerUntil = Time.timeSinceLevelLoad + 1.15f;
            messageUntil = 0f;
        }
        /// <summary>
        /// The blend moves toward 0.5, the midpoint between the pair, only while the companion has
        /// moved within the last 2.4 s and sits within 1.28x and 1.16x of the half view. Otherwise
        /// it returns toward 0. At 1.5 per second, going from 0 to 0.5 takes about 0.33 s.
        /// </summary>
        Vector2 PartyCameraTarget(float dt) {
            if (CouncilSpectating) return ObservedSurvivor()?.at ?? feet;
            if (secondTraveller == null || ResidentFallen(secondTraveller)) return feet;
            Vector2 apart = ToScreen(secondTraveller.at - feet);
            bool together = Time.timeSinceLevelLoad - lastSecondStep < 2.4f
                && Mathf.Abs(apart.x) < ViewHalf.x * 1.28f && Mathf.Abs(apart.y) < ViewHalf.y * 1.16f;
            sharedLook = Mathf.MoveTowards(sharedLook, together ? .5f : 0f, dt * 1.5f);
            return Vector2.Lerp(feet, secondTraveller.at, sharedLook);
        }
        /// <summary>
        /// Alpha is Clamp01(fade * 4), so the badge stays opaque until its last 0.25 s, while its
        /// height rises 3 units over the 1.15 s. Example: fade 0.1 gives alpha 0.4 at height 42.15.
        /// </summary>
        void MarkActiveTraveller(float time) {
            if (time >= showTravellerUntil) {
                if (travellerBadge) travellerBadge.enabled = false;
                return;
            }
            if (!travellerBadge) travellerBadge = Place("Знак ведущего", waxSeal, feet);
            float fade = showTravellerUntil - time;
            travellerBadge.enabled = true;
            travellerBadge.color = new Color(1f, .91f, .74f, Mathf.Clamp01(fade * 4f));
            PoseFigure(travellerBadge, feet, 39f + (1.15f - fade) * 3f, 1);
        }
        /// <summary>
        /// The hunter is stepped first while a watch runs. The companion reads I/J/K/L as a
        /// screen-space wish only when it can act. Speed is 94 as a wolf, 78 otherwise, and dt is
        /// capped at 0.1. Example: 78 at dt 0.25 moves at most 7.8 units.
        /// </summary>
        void StepOtherTravellers(float time, float dt, Keyboard keys) {
            if (WatchRunning && watchHunter != null) StepWatchHunter(time, dt);
            secondMoving = false;
            if (secondTraveller == null) return;
            Vector2 wish = Vector2.zero;
            if (keys != null && ResidentCanAct(secondTraveller)) {
                if (keys.iKey.isPressed) wish.y -= 1f;
                if (keys.kKey.isPressed) wish.y += 1f;
                if (keys.jKey.isPressed) wish.x -= 1f;
                if (keys.lKey.isPressed) wish.x += 1f;
            }
            Vector2 oldAt = secondTraveller.at;
            if (wish != Vector2.zero) {
                otherPose.facing = FromScreen(wish.normalized);
                float speed = (otherPose.wolf ? 94 : 78) * ResidentMovementScale(secondTraveller);
                Vector2 target = WalkOnPaths(oldAt, otherPose.facing *
                    (speed * Mathf.Min(dt, 0.1f)));
                secondTraveller.at = target;
                // Only movement above 0.01 units counts as a step, so walking into a blocked spot
                // does not keep the shared camera view active.
                if ((target - oldAt).sqrMagnitude > .0001f) lastSecondStep = time;
            }
            secondMoving = (secondTraveller.at - oldAt).sqrMagnitude > .0001f;
            otherPose.heading = secondTraveller.facing = FacingFire(ToScreen(otherPose.facing));
            // Dividing the distance by the base speed advances the gait clock in step with the
            // ground actually covered.
            otherPose.gait += Vector2.Distance(secondTraveller.at, oldAt) / (otherPose.wolf ? 94 : 78);
            otherPose.idle += dt;
            Drawing role = library[otherPose.wolf ? MonsterDrawingName : Professions[otherPose.job]];
            secondTraveller.role = role;
            secondTraveller.winter = library[role.name + "Winter"];
            // True while the morph has not yet reached 1 in wolf form, or 0 in human form. During
            // that time the morph drawing replaces the walk cycle.
            if (otherPose.wolf ? otherPose.morph < 1f : otherPose.morph > 0f) {
                Motion trans = library[Professions[otherPose.job]].Find("Transform");
                // A rate of dt over the motion length makes a full change last exactly one
                // Transform animation.
                otherPose.morph = Mathf.MoveTowards(otherPose.morph, otherPose.wolf ? 1f : 0f,
                    dt / trans.length);
                DrawMonsterMorph(secondTraveller, library[Professions[otherPose.job]], otherPose.morph, time);
            } else {
                // The clip name is the state plus the heading, for example "Walk" followed by
                // "South".
                string state = secondMoving ? (otherPose.wolf ? "Run" : "Walk") : "Idle";
                SetDrawing(secondTraveller.figure, role.Find(state + otherPose.heading).At(
                    secondMoving ? otherPose.gait : otherPose.idle));
            }
            PoseFigure(secondTraveller.figure, secondTraveller.at, 0f);
        }
        bool WatchRunning { get { return vigil == Vigil.OnWatch; } }
        bool WatchFinished { get { return vigil == Vigil.VillageWins || vigil == Vigil.WolfWins; } }
        bool IsWatchHunter(Resident person) { return person != null && person == watchHunter; }
        /// <summary>
        /// Shows the day count while running and the outcome once finished. It is empty in any
        /// other state.
        /// </summary>
        string WatchCaption {
            get {
                switch (vigil) {
                    case Vigil.OnWatch: return "Ночной дозор · день " + watchDay;
                    case Vigil.VillageWins: return "Деревня устояла";
                    case Vigil.WolfWins: return vampireNight ? "Ночь вампира" : "Волчья ночь";
                    default: return "";
                }
            }
        }
        /// <summary>
        /// A network guest who is not the room owner waits for the owner. With fewer than two
        /// peers, it waits for a second one.
        /// </summary>
        string NextWatchHint {
            get {
                if (NetGuest && net.LocalPeer != net.OwnerPeer) return "Ждём хозяина комнаты";
                if (NetGuest && net.Peers.Length < 2) return "Ждём второго путника";
                return MobileTouchActive ? "Новый дозор" : "F3   Новый дозор";
            }
        }
        /// <summary>
        /// Checked in order: finished result, not running, spectating, rival's goal, then the order
        /// count. The field-order text appears only in networked play.
        /// </summary>
        string WatchObjective {
            get {
                if (WatchFinished) return watchResult + " · " + NextWatchHint;
                if (!WatchRunning) return "";
                if (CouncilSpectating) return MobileTouchActive
                    ? "Наблюдение · Смените путника, чтобы осмотреть деревню."
                    : (NetGuest ? "Наблюдение · F2 — другой житель" : "Наблюдение · F2 — другой житель · F3 — новый дозор");
                if (rivalTraveller == localResident) return "Сними 3 руны. Раненый должен не дожить до утра.";
                if (FieldOrderRequired) return "Заказы " + WatchOrdersShown + "/2 · Нужно одно полевое поручение. Спаси раненых.";
                return "Заказы " + WatchOrdersShown + "/2 · Спаси раненых. Монстра можно изгнать или дважды остановить.";
            }
        }
        /// <summary>
        /// Runs only after ReplayWatch set the flag, and clears it so the watch is started once. It
        /// restores the job, recreates the companion with its job if there was one, and begins with
        /// the recorded duel choice.
        /// </summary>
        void ResumeWatch() {
            if (!replayWatch) return;
            replayWatch = false;
            profession = replayJob;
            if (replayPair) { AddSecondTraveller(); otherPose.job = replayOtherJob; }
            BeginWatch(replayDuel);
        }
        void ReplayWatch(bool duel) {
            replayPair = secondTraveller != null;
            replayDuel = duel;
            replayJob = profession;
            replayOtherJob = otherPose.job;
            replayWatch = true;
            ReloadVillageScene();
        }
        void ReloadVillageScene() {
            UnityEngine.SceneManagement.SceneManager.LoadScene(gameObject.scene.buildIndex);
        }
        /// <summary>
        /// Resets the counters, the day, the 50% vampire-night roll and both travellers' wolf
        /// state. A duel picks the rival from the two travellers by coin flip and marks only that
        /// one. Otherwise, a hunter is drawn from the other residents who are alive and have a
        /// usual role. With none, the vigil becomes Free and the start notice is skipped.
        /// </summary>
        void BeginWatch(bool duel) {
            vigil = Vigil.OnWatch;
            watchJobs = 0;
            watchDay = 1;
            vampireNight = weather.Next(2) == 0;
            batDestination = -1;
            ResetVillageJobs();
            ResetCouncil();
            timeOfDay = 0.3f;
            ResetMarketRound();
            wolfForm = carriesWolfMark = otherPose.marked = otherPose.wolf = false;
            runeCount = otherPose.runes = 0;
            morph = otherPose.morph = 0f;
            action = null;
            if (duel && secondTraveller != null) {
                rivalTraveller = weather.Next(2) == 0 ? localResident : secondTraveller;
                carriesWolfMark = rivalTraveller == localResident;
                otherPose.marked = rivalTraveller == secondTraveller;
            } else {
                List<Resident> candidates = residents.FindAll(r => r != localResident && r != secondTraveller && !ResidentFallen(r) && r.usual != null);
                if (candidates.Count == 0) { vigil = Vigil.Free; return; }
                watchHunter = candidates[weather.Next(candidates.Count)];
                hunterCivilian = watchHunter.role;
                hunterDirection = Vector2.up;
                hunterRepath = hunterStrike = 0f;
                hunterRunes = 0;
                hunterIsWolf = false;
                // Setting these times to -1000 places the last lunge and transform far in the
                // past.
                hunterLastLunge = hunterTransform = -1000f;
            }
            TellRunes("Дозор начался · два заказа и вся деревня живой к рассвету", Time.timeSinceLevelLoad);
        }
        /// <summary>
        /// True only in networked games, by authority or guest, until the field order is done.
        /// </summary>
        bool FieldOrderRequired { get { return (NetAuthority || NetGuest) && !villageFieldOrderDone; } }
        /// <summary>
        /// Example: watchJobs 2 with the field order still required shows 1.
        /// </summary>
        int WatchOrdersShown { get { return FieldOrderRequired ? Mathf.Min(watchJobs, 1) : watchJobs; } }
        bool WatchOrderReady(bool networked) { return watchJobs == 2 && (!networked || villageFieldOrderDone); }
        /// <summary>
        /// A field order also counts as a craft. The rival's work never counts toward either.
        /// </summary>
        void RecordWatchFieldOrder() { if (WatchRunning && localResident != rivalTraveller) villageFieldOrderDone = true; RecordWatchCraft(); }
        /// <summary>
        /// The job count is capped at 2, matching the two-order goal.
        /// </summary>
        void RecordWatchCraft() { if (WatchRunning && localResident != rivalTraveller) watchJobs = Mathf.Min(2, watchJobs + 1); }
        void EndWatch(Vigil outcome, string result) {
            EndPatrols();
            vigil = outcome;
            watchResult = result;
            hunterMoving = false;
            action = null;
            TellRunes(result, Time.timeSinceLevelLoad);
        }
        /// <summary>
        /// The enemy is the rival if one exists, else the hunter. Its fall, or being repelled at
        /// least twice, ends the watch as a village win.
        /// </summary>
        void CheckWatchVictory() {
            Resident enemy = rivalTraveller ?? watchHunter;
            if (WatchRunning && enemy != null && ResidentFallen(enemy)) {
                EndWatch(Vigil.VillageWins, "Дозор остановил монстра");
                return;
            }
            if (WatchRunning && enemy != null && WolfRepels(enemy) >= 2) {
                EndWatch(Vigil.VillageWins, "Дозор дважды остановил монстра");
            }
        }
        /// <summary>
        /// The dawn handlers run even when no watch is running. With a watch, any fallen resident
        /// other than the enemy who was not exiled gives the wolf the win. Otherwise ready orders
        /// give the village the win, and failing both, a new day begins.
        /// </summary>
        void ResolveWatchDawn() {
            EndPatrols();
            SatchelDawn();
            VillageJobsAtDawn();
            CouncilDawn();
            // Here duel only records whether a watch is running.
            bool duel = WatchRunning;
            if (!duel) return;
            Resident enemy = rivalTraveller ?? watchHunter;
            if (residents.Exists(r => r != enemy && ResidentFallen(r) && !councilExiles.Contains(r))) {
                EndWatch(Vigil.WolfWins, "К рассвету в деревне остались неперевязанные раны");
            } else if (WatchOrderReady(NetAuthority)) {
                EndWatch(Vigil.VillageWins, "Заказы готовы, все жители пережили ночь");
            } else {
                watchDay++;
                // The hunter reverts to its civilian drawings. hunterTransform is set to now if it
                // had been a wolf, and otherwise pushed far back. Its runes and path are reset.
                if (watchHunter != null) {
                    watchHunter.role = hunterCivilian;
                    watchHunter.winter = library[hunterCivilian.name + "Winter"];
                    hunterTransform = hunterIsWolf ? Time.timeSinceLevelLoad : -1000f;
                    hunterIsWolf = false;
                    hunterRunes = 0;
                    hunterRepath = 0f;
                    hunterPath.Clear();
                }
                TellRunes("Рассвет · дозор продолжается до готовности двух заказов", Time.timeSinceLevelLoad);
            }
        }
}
}
