/*
 * Runs the client's per-frame loop and the night-watch patrols. The host spawns one pair of guards
 * on each patrol route and steps each guard through a Walk, Aim, Chase, Fire and Reload cycle. It
 * then writes the guards within range of a viewpoint into a compact binary snapshot. Clients read
 * those snapshots and rebuild their guard list, then glide each guard between the last two
 * snapshots. DrawNightWatch draws each guard's figure, bolt and sight fan into shared vertex lists
 * that are uploaded once per frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Actor.Networking;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Actor.Presentation
{
    public sealed partial class FordVillage : MonoBehaviour
    {
        /// <summary>
        /// Client frame: first routes keyboard input into commands, then moves, frames the camera,
        /// animates the world and residents, and last draws the patrols, which
        /// StepPatrolPresentation has placed earlier in the same frame.
        /// </summary>
        void NetClientFrame(float time, float dt)
        {
            Keyboard keyboard = Keyboard.current;
            UpdateFlatHudInput();
            // F3 is read outside the acting gate, so the flat view can be toggled while the HUD or
            // crafting holds input, but not in the online menu, council or open craft window.
            if (keyboard?.f3Key.wasPressedThisFrame == true && !OnlineMenuOpen && !CouncilActive && !CraftOpen) NetSendCommand(NetInput.ToggleFlat);
            NetCraftFrame(time, dt, !OnlineMenuOpen && !CouncilActive && !HudConsumesInput && !WatchFinished
                                       && ResidentCanAct(localResident));
            // Gameplay keys count only when no menu, council, HUD, crafting or finished watch
            // holds input; the same flag also gates movement and wheel zoom below.
            bool acting = !OnlineMenuOpen && !CouncilActive && !HudConsumesInput && !CraftConsumesInput && !CraftOpen && !WatchFinished;
            if (acting && keyboard != null && ResidentCanAct(localResident))
            {
                if (keyboard.tabKey.wasPressedThisFrame) NetSendCommand(NetInput.MarketAction);
                if (keyboard.zKey.wasPressedThisFrame) NetSendCommand(NetInput.EmoteAppearance);
                HandleVillageJobInput(keyboard);
                HandleMonsterInput(keyboard);
                if (!VampireForm && keyboard.vKey.wasPressedThisFrame) RefreshFocus(true);
                if (!VampireForm && keyboard.xKey.wasPressedThisFrame)
                    NetSendCommand(NetInput.AttackTarget, w => w.Write((ushort)NetResidentId(Owner(localResident).focus)));
                if (keyboard.bKey.wasPressedThisFrame && ActiveSlot >= 0) DropItemSlot(ActiveSlot);
                if (keyboard.rKey.wasPressedThisFrame) NetSendCommand(NetInput.TankControl);
                if (keyboard.spaceKey.wasPressedThisFrame) NetSendCommand(NetInput.LeapForm);
                if (keyboard.tKey.wasPressedThisFrame) NetSendCommand(NetInput.TransferBatForm);
                if (keyboard.fKey.wasPressedThisFrame) NetSendCommand(NetInput.CarryPartner);
            }
            if (CouncilSpectating && keyboard?.f2Key.wasPressedThisFrame == true && !CouncilTyping) CycleCouncilObserver();
            // Passing null while typing or in a menu keeps the view from reacting to keys that are
            // meant for text.
            UpdateView(dt, OnlineMenuOpen || CouncilTyping || CraftOpen ? null : keyboard);
            NetStepMovement(time, dt, acting);
            // The wheel only zooms while acting; otherwise a zero delta still lets Zoom advance
            // with dt.
            if (!CouncilActive) flatView.Zoom(villageCamera, acting ? Mouse.current?.scroll.ReadValue().y ?? 0f : 0f, dt);
            flatView.Pose(viewCos, viewSin, upright);
            UpdateCamera(dt);
            UpdateDaylight(0f, time);
            UpdateNightSky(dt, time, false);
            AnimateScenery(time);
            UpdateAltars(time);
            NetDrawAnimals(time, dt);
            UpdateWildLights(time);
            UpdateMarketWorld(time, dt);
            if (!CouncilActive)
            {
                UpdateResidents(time, dt);
                foreach (Resident person in residents)
                {
                    PocketOwner owner = Owner(person);
                    if (owner.lost || IsIncapacitated(person))
                    {
                        Motion motion = person.role.Find("Wounded") ?? person.role.Find("IdleSouth");
                        // A lost resident holds the wound animation's final frame, sampled just
                        // inside its length; a hurt one plays it from the moment of hurt.
                        SetDrawing(person.figure, motion.At(owner.lost ? motion.length - 0.001f : time - owner.hurtAt));
                        person.breath.enabled = false;
                    }
                    else if (NetMorphing(person))
                    {
                        TravellerPose pose = netPoses[person];
                        DrawMonsterMorph(person, library[Professions[pose.job]], pose.morph, time);
                    }
                    else if (netPoses.TryGetValue(person, out TravellerPose pose)
                             && pose.action != null && time - pose.actionAt < pose.action.length)
                    {
                    // Wolves swap a Lunge action for the lunge matching their facing, if the role
                    // has one.
                    Motion motion = pose.wolf && pose.action.name.StartsWith("Lunge", StringComparison.Ordinal)
                                    ? person.role.Find("Lunge" + person.facing) ?? pose.action
                                    : pose.action;
                        SetDrawing(person.figure, motion.At(time - pose.actionAt));
                    }
                    DrawItemInHand(person);
                    DrawBatTravel(person, time);
                }
                RefreshFocus(false);
                DrawFocus(time);
                NetPoseItems(time);
            }
            else PoseSuspendedVillage();
            StepPatrolPresentation(time, dt);
            DrawNightWatch(time);
            DrawBelfry(time);
            UpdateCouncilWorld(time);
            TrackTravellerInk();
            FindStones();
        }

        /// <summary>
        /// Squared distance avoids a square root; patrols keep at least 150 units from the council
        /// fire.
        /// </summary>
        static bool PatrolOutsideCouncil(Vector2 at) => (at - councilFireAt).sqrMagnitude >= 150f * 150f;
        static bool PatrolCanEnter(PatrolRoute route, Vector2 at) => route.Contains(at) && PatrolOutsideCouncil(at);

        /// <summary>
        /// On the authority every human counts as a traveller; a client only knows its own resident
        /// and the second traveller. The watch hunter counts on both.
        /// </summary>
        bool IsPatrolTraveller(Resident person) => person != null
            && (person == watchHunter || (NetAuthority ? NetIsHuman(person) : person == localResident || person == secondTraveller));
        /// <summary>
        /// Fallen, wounded or bat-flying travellers cannot be seen or shot by patrols.
        /// </summary>
        bool PatrolTargetable(Resident person) => IsPatrolTraveller(person)
            && !ResidentFallen(person) && !IsWoundedResident(person) && !IsBatFlying(person);

        /// <summary>
        /// A spawn point must be standable, outside the council ring and at least 105 units from
        /// every traveller who has not fallen.
        /// </summary>
        bool PatrolSpawnClear(Vector2 at)
        {
            if (!PatrolOutsideCouncil(at) || !CanStand(at)) return false;
            foreach (Resident person in residents)
            {
                if (!IsPatrolTraveller(person) || ResidentFallen(person)) continue;
                if ((at - person.at).sqrMagnitude < 105f * 105f) return false;
            }
            return true;
        }

        /// <summary>
        /// Steps one corner along the route and wraps either way; with 4 corners, corner 0 going -1
        /// gives (0 - 1 + 4) % 4 = 3.
        /// </summary>
        static int PatrolCorner(PatrolRoute route, int corner, int direction)
            => (corner + direction + route.points.Length) % route.points.Length;

        /// <summary>
        /// Host only. Replaces any patrols with one pair per route. The same seed gives the same
        /// start corners and directions. Guards hold back from searching for 8 seconds after the
        /// start.
        /// </summary>
        void StartPatrols(int seed, float now)
        {
            EndPatrols();
            if (NetGuest) return;
            patrolAlertAt = now + 8f;
            var random = new System.Random(seed);
            for (int route = 0; route < PatrolRoutes.Length; route++)
            {
                PatrolRoute area = PatrolRoutes[route];
                int corner = random.Next(area.points.Length);
                int direction = random.Next(2) == 0 ? 1 : -1;
                // Scans corners from the random one until a leg of at least 35 units has two clear
                // spawn points; a route with no such leg gets no guards.
                for (int skip = 0; skip < area.points.Length; skip++)
                {
                    int position = (corner + skip) % area.points.Length;
                    int next = PatrolCorner(area, position, direction);
                    Vector2 leaderStart = area.points[position];
                    Vector2 leg = area.points[next] - leaderStart;
                    if (leg.sqrMagnitude < 35f * 35f) continue;
                    Vector2 travel = leg.normalized;
                    // The second spawn point lies 24 units along the leg, which matches the gap
                    // the trailing guard keeps in StepPatrolRoute.
                    Vector2 scoutStart = leaderStart + travel * 24f;
                    if (!PatrolSpawnClear(leaderStart) || !PatrolSpawnClear(scoutStart) || !OpenSegment(leaderStart, scoutStart)) continue;
                    // Even id route*2 starts at the forward point; odd id route*2+1 starts at the
                    // corner and trails. Both head for the same next corner.
                    PatrolGuard leader = MakePatrolGuard(route * 2, scoutStart, travel, next, direction, now);
                    PatrolGuard scout = MakePatrolGuard(route * 2 + 1, leaderStart, travel, next, direction, now);
                    leader.partner = scout;
                    scout.partner = leader;
                    patrols.Add(leader);
                    patrols.Add(scout);
                    break;
                }
            }
        }

        /// <summary>
        /// Search times are staggered by id (guard 3 first searches 0.063 s later) so that guards
        /// do not all search on the same frame. A blockedSince of -1 means not blocked.
        /// </summary>
        static PatrolGuard MakePatrolGuard(int id, Vector2 at, Vector2 look, int next, int direction, float now)
            => new PatrolGuard
            {
                id = (byte)id, position = at, look = look, nextCorner = next, routeDirection = direction,
                nextSearch = now + id * .021f, phaseAt = now, blockedSince = -1f
            };

        /// <summary>
        /// Clearing the alert time means patrols started later get a fresh 8-second grace period.
        /// </summary>
        void EndPatrols()
        {
            patrols.Clear();
            patrolAlertAt = 0f;
        }

        /// <summary>
        /// Host only. Patrols are removed when the moon sets or the watch ends. dt is capped at 0.1
        /// s, so a long frame cannot move a guard far through walls.
        /// </summary>
        void StepPatrols(float now, float dt)
        {
            if (patrols.Count == 0 || NetGuest) return;
            if (!MoonIsUp || WatchFinished)
            {
                EndPatrols();
                return;
            }
            dt = Mathf.Clamp(dt, 0f, .1f);
            foreach (PatrolGuard guard in patrols)
            {
                // moving is reset each step and set again only by a successful MovePatrol; it is
                // sent to clients to choose between the Walk and Idle animations.
                guard.moving = false;
                // Two guards share a route, so the id shifted right by one gives the route index.
                PatrolRoute route = PatrolRoutes[guard.id >> 1];
                switch (guard.phase)
                {
                    case PatrolPhase.Walk: StepPatrolWalk(guard, route, now, dt); break;
                    case PatrolPhase.Aim: StepPatrolAim(guard, route, now, dt); break;
                    case PatrolPhase.Chase: StepPatrolChase(guard, route, now, dt); break;
                    case PatrolPhase.Fire: StepPatrolShot(guard, route, now); break;
                    // While reloading, the guard keeps walking back along its trail or route; it
                    // can only spot new targets once back in Walk.
                    case PatrolPhase.Reload:
                        if (now - guard.phaseAt >= PatrolReloadSeconds) SetPatrolPhase(guard, PatrolPhase.Walk, now);
                        StepPatrolRoute(guard, route, now, dt);
                        break;
                }
            }
        }

        static void SetPatrolPhase(PatrolGuard guard, PatrolPhase phase, float now)
        {
            guard.phase = phase;
            guard.phaseAt = now;
        }

        /// <summary>
        /// Samples the segment every 4 units, so a 10-unit leg checks ceil(2.5) = 3 points. Every
        /// point must be standable and outside the council ring. The destination must also lie
        /// inside the route.
        /// </summary>
        bool PatrolSightLeg(PatrolRoute route, Vector2 start, Vector2 destination)
        {
            if (!PatrolCanEnter(route, destination)) return false;
            int steps = Mathf.Max(1, Mathf.CeilToInt((destination - start).magnitude / 4f));
            for (int index = 1; index <= steps; index++)
            {
                Vector2 at = Vector2.Lerp(start, destination, index / (float)steps);
                if (!PatrolOutsideCouncil(at) || !CanStand(at)) return false;
            }
            return true;
        }

        /// <summary>
        /// Marches in 4-unit steps, at most 25 of them (100 units), and stops before the first step
        /// that leaves the route or hits ground that cannot be stood on. The sight fan is built
        /// from these tips.
        /// </summary>
        Vector2 PatrolSightTip(PatrolGuard guard, Vector2 direction)
        {
            PatrolRoute route = PatrolRoutes[guard.id >> 1];
            Vector2 from = guard.position;
            Vector2 step = direction.normalized * 4f;
            for (int edge = 0; edge < 25; edge++)
            {
                Vector2 next = from + step;
                if (!PatrolCanEnter(route, next) || !CanStand(next)) break;
                from = next;
            }
            return from;
        }

        /// <summary>
        /// The cone test compares dot(look, offset) with PatrolSightCos times the distance, which
        /// is a cosine test when look has unit length. It is skipped within 1 unit so that a target
        /// standing on the guard still counts.
        /// </summary>
        bool PatrolSees(PatrolGuard guard, PatrolRoute route, Resident person, bool cone, float range)
        {
            if (!PatrolTargetable(person)) return false;
            Vector2 offset = person.at - guard.position;
            float seen = offset.sqrMagnitude;
            if (seen > range * range || !PatrolCanEnter(route, person.at)) return false;
            if (cone && seen > 1f && Vector2.Dot(guard.look, offset) < PatrolSightCos * Mathf.Sqrt(seen)) return false;
            return PatrolSightLeg(route, guard.position, person.at);
        }

        /// <summary>
        /// A traveller already aimed at, chased or shot by another guard is left alone, so two
        /// guards do not fire at one person.
        /// </summary>
        bool PatrolClaimed(PatrolGuard guard, Resident person)
        {
            foreach (PatrolGuard other in patrols)
                if (other != guard && other.target == person
                    && other.phase is PatrolPhase.Aim or PatrolPhase.Chase or PatrolPhase.Fire) return true;
            return false;
        }

        /// <summary>
        /// Walks the route first, then searches about every 0.17 s. The search is skipped during
        /// the start grace period, the post-pursuit cooldown, while the guard still retraces a
        /// trail, and while the council clearing is occupied.
        /// </summary>
        void StepPatrolWalk(PatrolGuard guard, PatrolRoute route, float now, float dt)
        {
            StepPatrolRoute(guard, route, now, dt);
            if (now < patrolAlertAt || now < guard.nextSearch || now < guard.restartAt || guard.backtrack.Count > 0
                || CouncilClearingOccupied) return;
            guard.nextSearch = now + .17f;
            Resident seen = null;
            // best starts at 10000 squared, so only travellers closer than 100 units are
            // considered; among those, the nearest visible unclaimed one wins.
            float best = 10000f;
            foreach (Resident person in residents)
            {
                float distance = (person.at - guard.position).sqrMagnitude;
                if (distance >= best || !PatrolSees(guard, route, person, true, PatrolSightRange) || PatrolClaimed(guard, person)) continue;
                seen = person;
                best = distance;
            }
            if (seen == null) return;
            guard.target = seen;
            guard.lastSeen = seen.at;
            guard.triedChase = false;
            // The current position becomes the first breadcrumb, so after the pursuit the guard
            // walks back here before rejoining the route.
            guard.backtrack.Add(guard.position);
            SetPatrolPhase(guard, PatrolPhase.Aim, now);
        }

        /// <summary>
        /// Aiming lasts PatrolWindup. During the windup the target is rechecked every 0.075 s; once
        /// the windup is over the check runs before firing.
        /// </summary>
        void StepPatrolAim(PatrolGuard guard, PatrolRoute route, float now, float dt)
        {
            if (CouncilClearingOccupied || !PatrolTargetable(guard.target) || !PatrolCanEnter(route, guard.target.at))
            { StopPatrolPursuit(guard, now); return; }
            bool windup = now - guard.phaseAt < PatrolWindup;
            if (now >= guard.nextSearch || !windup)
            {
                guard.nextSearch = now + .075f;
                if (!PatrolSees(guard, route, guard.target, true, PatrolSightRange))
                {
                    // Losing sight once grants one chase; losing it again after that ends the
                    // pursuit, because triedChase stays set even after a chase returns to Aim.
                    if (guard.triedChase) { StopPatrolPursuit(guard, now); return; }
                    guard.triedChase = true; guard.chaseUntil = now + PatrolChaseSeconds;
                    SetPatrolPhase(guard, PatrolPhase.Chase, now);
                    return;
                }
                guard.lastSeen = guard.target.at;
            }
            TurnPatrol(guard, guard.lastSeen - guard.position, dt);
            if (windup) return;
            // The final aim snaps exactly onto the last seen spot instead of the partly turned
            // look; a zero vector falls back to facing down.
            guard.look = (guard.lastSeen - guard.position).normalized;
            if (guard.look.sqrMagnitude < .001f) guard.look = Vector2.down;
            guard.shotPoint = guard.lastSeen;
            SetPatrolPhase(guard, PatrolPhase.Fire, now);
        }

        /// <summary>
        /// Chases toward the last seen spot until chaseUntil. It looks every 0.16 s without a cone
        /// at up to 114 units, and returns to Aim only after 0.32 s of chase and only if the target
        /// is also inside the cone at normal range.
        /// </summary>
        void StepPatrolChase(PatrolGuard guard, PatrolRoute route, float now, float dt)
        {
            if (now >= guard.chaseUntil || CouncilClearingOccupied || !PatrolTargetable(guard.target) || !PatrolCanEnter(route, guard.target.at))
            { StopPatrolPursuit(guard, now); return; }
            if (now >= guard.nextSearch)
            {
                guard.nextSearch = now + .16f;
                if (PatrolSees(guard, route, guard.target, false, 114f))
                {
                    guard.lastSeen = guard.target.at;
                    if (now - guard.phaseAt >= .32f && PatrolSees(guard, route, guard.target, true, PatrolSightRange))
                    { SetPatrolPhase(guard, PatrolPhase.Aim, now); return; }
                }
            }
            // Reaching within 2 units of the last seen spot, or being blocked, ends the pursuit. A
            // zero dt makes MovePatrol fail, so the check on dt keeps a paused frame from ending
            // it.
            if ((guard.lastSeen - guard.position).sqrMagnitude <= 4f || !MovePatrol(guard, route, guard.lastSeen, PatrolChaseSpeed, dt))
            { if (dt > 0f) StopPatrolPursuit(guard, now); return; }
            List<Vector2> trace = guard.backtrack;
            // Drops a breadcrumb every 7 units. The trail is never empty here because Walk added
            // one before Aim.
            if ((guard.position - trace[^1]).sqrMagnitude > 7f * 7f)
                guard.backtrack.Add(guard.position);
        }

        /// <summary>
        /// The bolt lands after PatrolShotDuration. It wounds only if the target is still within 13
        /// units of the aimed spot and visible without a cone check, so stepping aside during the
        /// flight dodges it.
        /// </summary>
        void StepPatrolShot(PatrolGuard guard, PatrolRoute route, float now)
        {
            if (now - guard.phaseAt < PatrolShotDuration) return;
            if (!CouncilClearingOccupied && PatrolTargetable(guard.target)
                && (guard.target.at - guard.shotPoint).sqrMagnitude <= 13f * 13f
                && PatrolSees(guard, route, guard.target, false, PatrolSightRange))
                ApplyPatrolWound(guard.target);
            guard.target = null;
            SetPatrolPhase(guard, PatrolPhase.Reload, now);
        }

        /// <summary>
        /// Pursuit ends with a 2.2 s cooldown before the next search.
        /// </summary>
        static void StopPatrolPursuit(PatrolGuard guard, float now)
        {
            guard.target = null;
            guard.restartAt = now + 2.2f;
            SetPatrolPhase(guard, PatrolPhase.Walk, now);
        }

        /// <summary>
        /// Breadcrumbs are retraced newest first at walking speed. One within 0.4 units counts as
        /// reached; one blocked for 0.8 s is abandoned, so a guard cannot stay stuck on its trail.
        /// </summary>
        void StepPatrolRoute(PatrolGuard guard, PatrolRoute route, float now, float dt)
        {
            while (guard.backtrack.Count > 0)
            {
                int stone = guard.backtrack.Count - 1;
                if ((guard.backtrack[stone] - guard.position).sqrMagnitude <= .16f)
                { guard.backtrack.RemoveAt(stone); guard.blockedSince = -1f; continue; }
                if (MovePatrol(guard, route, guard.backtrack[stone], 34f, dt) || dt <= 0f) return;
                if (guard.blockedSince < 0f) guard.blockedSince = now;
                if (now - guard.blockedSince < .8f) return;
                guard.backtrack.RemoveAt(stone); guard.blockedSince = -1f;
            }
            Vector2 want = route.points[guard.nextCorner];
            if ((want - guard.position).sqrMagnitude <= .16f)
            {
                guard.nextCorner = PatrolCorner(route, guard.nextCorner, guard.routeDirection);
                want = route.points[guard.nextCorner];
            }
            PatrolGuard partner = guard.partner;
            Vector2 towards = (want - guard.position).normalized;
            float speed = 34f;
            // Only the odd-id guard adjusts speed, and only while both head for the same corner.
            // With the partner 22 units ahead the speed is (22 - 20) * 10 = 20; at 20 units or
            // less it stops. It gains 6 when it falls more than 33 behind a walking or reloading
            // partner.
            if (partner != null && (guard.id & 1) != 0 && partner.nextCorner == guard.nextCorner)
            {
                Vector2 offset = partner.position - guard.position;
                float ahead = Vector2.Dot(offset, towards);
                if (ahead > 0f && offset.sqrMagnitude < 33f * 33f)
                    speed = Mathf.Min(speed, Mathf.Max(0f, ahead - 24f + 4f) * 10f);
                else if (ahead > 33f && partner.phase is PatrolPhase.Walk or PatrolPhase.Reload) speed += 6f;
            }
            if (speed <= 0f || dt <= 0f) return;
            if (MovePatrol(guard, route, want, speed, dt)) { guard.blockedSince = -1f; return; }
            if (guard.blockedSince < 0f) guard.blockedSince = now;
            // After one second of being blocked, the guard turns round and heads for the corner it
            // last left.
            if (now - guard.blockedSince < 1f) return;
            guard.nextCorner = PatrolCorner(route, guard.nextCorner, -guard.routeDirection);
            guard.routeDirection = -guard.routeDirection;
            guard.blockedSince = -1f;
        }

        /// <summary>
        /// Turns at most 540 degrees per second along the shorter arc; the result always has unit
        /// length.
        /// </summary>
        static void TurnPatrol(PatrolGuard guard, Vector2 direction, float dt)
        {
            if (direction.sqrMagnitude < .001f) return;
            float from = Mathf.Atan2(guard.look.y, guard.look.x) * Mathf.Rad2Deg;
            float to = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            float next = Mathf.MoveTowardsAngle(from, to, dt * 540f) * Mathf.Deg2Rad;
            guard.look = new Vector2(Mathf.Cos(next), Mathf.Sin(next));
        }

        /// <summary>
        /// Moves at most speed*dt toward the goal. It returns false without moving when already
        /// there, when dt is zero, or when the step would leave the route or cross a blocked
        /// segment.
        /// </summary>
        bool MovePatrol(PatrolGuard guard, PatrolRoute route, Vector2 to, float speed, float dt)
        {
            Vector2 leg = Vector2.ClampMagnitude(to - guard.position, speed * dt);
            if (leg.sqrMagnitude <= .0001f) return false;
            Vector2 next = guard.position + leg;
            if (!PatrolCanEnter(route, next) || !OpenSegment(guard.position, next)) return false;
            guard.position = next;
            guard.moving = true;
            TurnPatrol(guard, leg, dt);
            return true;
        }

        /// <summary>
        /// Coordinates are sent at half-unit precision as 16-bit values, so 100.3 is sent as 201
        /// and read back as 100.5.
        /// </summary>
        static void WritePatrolPoint(BinaryWriter writer, Vector2 at)
        {
            writer.Write((ushort)Mathf.RoundToInt(at.x * 2f));
            writer.Write((ushort)Mathf.RoundToInt(at.y * 2f));
        }

        static Vector2 ReadPatrolPoint(BinaryReader reader)
            => new Vector2(reader.ReadUInt16() * .5f, reader.ReadUInt16() * .5f);

        /// <summary>
        /// Writes a count and then only the guards that NetInRange accepts for the viewpoint. The
        /// count pass and the write pass must use the same test so the reader sees exactly that
        /// many entries.
        /// </summary>
        void NetWritePatrols(BinaryWriter writer, float now, Vector2? viewpoint)
        {
            int visible = 0;
            foreach (PatrolGuard guard in patrols) if (NetInRange(viewpoint, guard.position)) visible++;
            writer.Write((byte)visible);
            foreach (PatrolGuard guard in patrols)
            {
                if (!NetInRange(viewpoint, guard.position)) continue;
                writer.Write(guard.id);
                // The low seven bits carry the phase and bit 7 carries the moving flag.
                writer.Write((byte)((byte)guard.phase | (guard.moving ? 128 : 0)));
                // Time spent in the phase is sent in sixtieths of a second and capped at 255,
                // about 4.25 s.
                writer.Write((byte)Mathf.Clamp(Mathf.RoundToInt((now - guard.phaseAt) * 60f), 0, 255));
                WritePatrolPoint(writer, guard.position);
                float angle = Mathf.Atan2(guard.look.y, guard.look.x);
                // The look angle in radians is scaled by 256/(2*pi) into one byte. Masking wraps
                // negative angles, so -pi/2 becomes -64 & 255 = 192, which reads back as 3*pi/2,
                // the same direction.
                writer.Write((byte)(Mathf.RoundToInt(angle * 40.743664f) & 255));
                // The aimed spot is sent only in Fire; the reader reads it under the same
                // condition.
                if (guard.phase == PatrolPhase.Fire) WritePatrolPoint(writer, guard.shotPoint);
            }
        }

        /// <summary>
        /// Rebuilds the client's guards from one snapshot. It rejects counts above two per route,
        /// ids out of range, repeated ids and phases beyond Reload. Guards missing from the
        /// snapshot are then removed.
        /// </summary>
        void NetReadPatrols(BinaryReader reader, float now)
        {
            int count = reader.ReadByte(), seen = 0;
            if (count > PatrolRoutes.Length * 2) throw new InvalidDataException("Invalid patrol count.");
            for (int index = 0; index < count; index++)
            {
                byte id = reader.ReadByte();
                byte state = reader.ReadByte();
                byte age = reader.ReadByte();
                PatrolPhase phase = (PatrolPhase)(state & 127);
                // seen is a bitmask of ids already read, so a repeated id throws instead of
                // overwriting.
                if (id >= PatrolRoutes.Length * 2 || (seen & (1 << id)) != 0 || (byte)phase > (byte)PatrolPhase.Reload)
                    throw new InvalidDataException("Invalid patrol pose.");
                seen |= 1 << id;
                Vector2 at = ReadPatrolPoint(reader);
                float angle = reader.ReadByte() * (float)(Math.PI * 2.0 / 256.0);
                Vector2 look = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                Vector2 shot = phase == PatrolPhase.Fire ? ReadPatrolPoint(reader) : at;
                PatrolGuard guard = null;
                foreach (PatrolGuard candidate in patrols) if (candidate.id == id) { guard = candidate; break; }
                if (guard == null)
                {
                    // A new guard starts at the received position, so it appears in place instead
                    // of sliding in from the origin.
                    guard = new PatrolGuard { id = id, position = at, look = look };
                    patrols.Add(guard);
                }
                // The next glide lasts as long as the gap since the previous snapshot, kept
                // between 0.08 and 0.22 s; a guard's first update uses 0.125 s.
                guard.snapshotDuration = guard.onSnapshot ? Mathf.Clamp(now - guard.snapshotAt, .08f, .22f) : .125f;
                guard.snapshotAt = now; guard.onSnapshot = true;
                guard.from = guard.position; guard.to = at; guard.toLook = look;
                // Moving phaseAt back by the sent age keeps client animations in step with the
                // host's phase timing.
                guard.phaseAt = now - age / 60f;
                guard.phase = phase; guard.moving = (state & 128) != 0; guard.shotPoint = shot;
            }
            for (int index = patrols.Count - 1; index >= 0; index--)
                if ((seen & (1 << patrols[index].id)) == 0) patrols.RemoveAt(index);
        }

        /// <summary>
        /// Client side: Vector2.Lerp clamps its factor, so a guard whose next snapshot is late
        /// waits at the last received point instead of overshooting.
        /// </summary>
        void StepPatrolPresentation(float now, float dt)
        {
            foreach (PatrolGuard guard in patrols)
            {
                guard.position = Vector2.Lerp(guard.from, guard.to, (now - guard.snapshotAt) / guard.snapshotDuration);
                TurnPatrol(guard, guard.toLook, dt);
            }
        }

        /// <summary>
        /// Skipped on a headless world. Each inked guard is hidden first and the shared mesh lists
        /// are cleared; only guards near the screen are drawn again, and the rest are switched off
        /// at the end.
        /// </summary>
        void DrawNightWatch(float now)
        {
            if (netHeadlessWorld) return;
            foreach (PatrolInk ink in patrolInks.Values) ink.visible = false;
            watchVertices.Clear(); watchColors.Clear(); watchTriangles.Clear();
            if (patrols.Count > 0 && library.TryGetValue("WatchGuard", out Drawing watch))
            {
                float screen = villageCamera.orthographicSize * map.pixelsPerUnit;
                foreach (PatrolGuard guard in patrols)
                {
                    Vector2 at = ToScreen(guard.position - cameraFocus);
                    // The margin of PatrolSightRange keeps guards just off screen drawn, so their
                    // sight fans can still reach into view.
                    if (Mathf.Abs(at.x) > screen * villageCamera.aspect + PatrolSightRange
                        || Mathf.Abs(at.y) > screen + PatrolSightRange) continue;
                    // A figure and bolt are created once per guard id and reused on later frames.
                    if (!patrolInks.TryGetValue(guard.id, out PatrolInk ink))
                    {
                        ink = new PatrolInk
                        {
                            figure = Place("Дружинник", watch.still, guard.position, 0, false),
                            bolt = Place("Болт дружины", flightBolt, guard.position, 0, false)
                        };
                        patrolInks.Add(guard.id, ink);
                    }
                    bool wasVisible = ink.figure.enabled; ink.figure.enabled = ink.visible = true;
                    string bearing = FacingFire(ToScreen(guard.look));
                    string pose = guard.phase switch
                    {
                        PatrolPhase.Aim => "Aim", PatrolPhase.Fire => "Fire",
                        PatrolPhase.Reload => "Reload", _ => guard.moving ? "Walk" : "Idle"
                    };
                    Motion motion = watch.Find(pose + bearing);
                    float phase = Mathf.Max(0f, now - guard.phaseAt);
                    if (motion != null)
                    {
                        // Aim, Fire and Reload animations are stretched to fit their phase
                        // durations. Walk and Idle loop on the shared clock, offset by id so the
                        // guards do not move in step.
                        float clock = guard.phase switch
                        {
                            PatrolPhase.Aim => phase * motion.length / PatrolWindup,
                            PatrolPhase.Fire => phase * motion.length / PatrolShotDuration,
                            PatrolPhase.Reload => phase * motion.length / PatrolReloadSeconds,
                            _ => now + guard.id * .071f
                        };
                        // Only Walk and Chase loop; the timed phases hold their final frame once
                        // the clip ends.
                        SetDrawing(ink.figure, motion.At(guard.phase is PatrolPhase.Walk or PatrolPhase.Chase
                            ? clock : Mathf.Min(clock, motion.length - .001f)));
                    }
                    PoseFigure(ink.figure, guard.position, 0, 0);
                    Vector2 aim = guard.shotPoint - guard.position;
                    // The bolt is shown only during the shot's flight and only when the aimed spot
                    // is more than 1 unit away, so a zero direction is never drawn.
                    ink.bolt.enabled = guard.phase == PatrolPhase.Fire && phase < PatrolShotDuration && aim.sqrMagnitude > 1f;
                    if (ink.bolt.enabled)
                    {
                        // The bolt moves linearly from the guard to the aimed spot over
                        // PatrolShotDuration.
                        Vector2 spot = Vector2.Lerp(guard.position, guard.shotPoint, phase / PatrolShotDuration);
                        Vector2 direction = ToScreen(aim);
                        PoseFigure(ink.bolt, spot, 13f, 1);
                        ink.bolt.transform.localRotation = upright
                            * Quaternion.Euler(0f, 0f, Mathf.Atan2(-direction.y, direction.x) * Mathf.Rad2Deg);
                    }
                    // Tracing the fan costs up to 25 ground checks per ray, so it runs only when
                    // the guard becomes visible or every SightRefresh; between traces, painting
                    // reuses the stored offsets at the current position.
                    if (!wasVisible || now >= ink.nextTrace || ink.nextTrace == 0f)
                    {
                        ink.nextTrace = now + SightRefresh;
                        TracePatrolFan(guard, ink);
                    }
                    PaintPatrolFan(guard, ink);
                }
            }
            foreach (PatrolInk ink in patrolInks.Values) if (!ink.visible) ink.figure.enabled = ink.bolt.enabled = false;
            DrawWatchStains(now);
            UploadWatchInk();
        }

        /// <summary>
        /// Spreads SightEdges + 1 rays evenly across the cone of half-angle acos(PatrolSightCos) by
        /// rotating the look vector. Each ray is stored as an offset to where PatrolSightTip stops
        /// it.
        /// </summary>
        void TracePatrolFan(PatrolGuard guard, PatrolInk ink)
        {
            Vector2 look = guard.look.sqrMagnitude > .01f ? guard.look.normalized : Vector2.up;
            float halfArc = Mathf.Acos(PatrolSightCos);
            for (int edge = 0; edge <= SightEdges; edge++)
            {
                float angle = Mathf.Lerp(-halfArc, halfArc, edge / (float)SightEdges);
                float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
                Vector2 direction = new Vector2(look.x * cos - look.y * sin, look.x * sin + look.y * cos);
                ink.fan[edge] = PatrolSightTip(guard, direction) - guard.position;
            }
        }

        /// <summary>
        /// Draws a triangle fan from a transparent center to the ray tips, tinted for aiming or
        /// firing. The outline is drawn only between neighbouring tips whose lengths differ by 21
        /// units or less, so it does not cut across a jump where one ray hits an obstacle.
        /// </summary>
        void PaintPatrolFan(PatrolGuard guard, PatrolInk ink)
        {
            bool ready = guard.phase is PatrolPhase.Aim or PatrolPhase.Fire;
            Color32 wash = ready ? AimWash : SightWash;
            Color32 thread = ready ? AimThread : SightThread;
            Vector2 origin = guard.position;
            int center = watchVertices.Count;
            WatchVertex(origin, new Color32(wash.r, wash.g, wash.b, 0));
            for (int edge = 0; edge <= SightEdges; edge++) WatchVertex(origin + ink.fan[edge], wash);
            for (int edge = 1; edge <= SightEdges; edge++)
            {
                watchTriangles.Add(center); watchTriangles.Add(center + edge); watchTriangles.Add(center + edge + 1);
                Vector2 first = ink.fan[edge - 1], second = ink.fan[edge];
                if (Mathf.Abs(first.magnitude - second.magnitude) <= 21f)
                    WatchStroke(origin + first, origin + second, 1.15f, thread);
            }
            // The two side edges start a tenth of the way out, so the lines do not pile up at the
            // guard's feet.
            WatchStroke(origin + ink.fan[0] * .1f, origin + ink.fan[0], .9f, thread);
            WatchStroke(origin + ink.fan[SightEdges] * .1f, origin + ink.fan[SightEdges], .9f, thread);
        }
    }
}
