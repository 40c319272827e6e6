/*
 * Runs the monster side of village nights: it finds standable bat roosts, chooses and launches bat
 * flights between them for the local player, guests and wolf hunters, moves the flyer, draws its
 * flock, screen swoop and HUD line, and carries flight state over the network. A flight lives on
 * the resident's pocket owner as start, end, cooldown and target fields. AdvanceBatFlights moves
 * the body once BatHandoff has passed, and the drawing code reads the same fields to time its
 * fades. Every roost lookup depends on roostOpen and roosts as PrepareMonsterRoosts fills them.
 * The network write and read methods must consume fields in the same order.
 */
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Actor.Presentation
{
    public sealed partial class FordVillage
    {
        string MonsterTitle => vampireNight ? "Вампир" : "Оборотень";
        /// <summary>
        /// True only in the flat view, on a vampire night, with the moon up and wolf form set but
        /// not mid-change; bat controls and the HUD line all check it.
        /// </summary>
        bool VampireForm => flatView && vampireNight && wolfForm && !ChangingShape && MoonIsUp;

        /// <summary>
        /// Null never counts; the local resident counts only while carriesWolfMark is set, and the
        /// second traveller only while its pose is marked.
        /// </summary>
        bool IsMarkedMonster(Resident p) => p != null && (p == rivalTraveller || p == watchHunter
            || (p == localResident && carriesWolfMark) || (p == secondTraveller && otherPose.marked));

        /// <summary>
        /// For each roost it tries the center, then rings of radius 4, 8 … 24 at eight 45° steps,
        /// and keeps the first standable point; at radius 0 all eight slots test the center. A
        /// roost already open is left untouched, and one with no standable point stays closed, so
        /// every lookup skips it.
        /// </summary>
        void PrepareMonsterRoosts()
        {
            for (var i = 0; i < RoostPositions.Length; i++)
            {
                var center = RoostPositions[i];
                for (var radius = 0; radius <= 24 && !roostOpen[i]; radius += 4)
                    for (var slot = 0; slot < 8 && !roostOpen[i]; slot++)
                    {
                        var point = center + (Vector2)(Quaternion.Euler(0, 0, slot * 45) * Vector3.right * radius);
                        if (!CanStand(point)) continue;
                        roostOpen[i] = true;
                        roosts[i] = point;
                    }
            }
        }

        /// <summary>
        /// Returns the first open roost in array order that lies within 33 units along a clear
        /// segment, not the nearest one; -1 means the point is at no roost. This is the reach for
        /// launching.
        /// </summary>
        int RoostAt(Vector2 point)
        {
            for (var i = 0; i < roosts.Length; i++)
                if (roostOpen[i] && (point - roosts[i]).sqrMagnitude <= 33f * 33f && OpenSegment(point, roosts[i])) return i;
            return -1;
        }

        /// <summary>
        /// Unlike RoostAt, applies no distance limit and no wall check; -1 only when no roost is
        /// open.
        /// </summary>
        int ClosestRoost(Vector2 point)
        {
            var best = -1;
            var d = float.PositiveInfinity;
            for (var i = 0; i < roosts.Length; i++)
                if (roostOpen[i] && (point - roosts[i]).sqrMagnitude < d) { best = i; d = (point - roosts[i]).sqrMagnitude; }
            return best;
        }

        /// <summary>
        /// Walks forward from current with wraparound, skipping from and any closed or unstandable
        /// roost. With four roosts, from 1 and current 1 it tries 2, 3, 0 and then 1, which is
        /// skipped, so -1 if the other three fail. A negative current starts the walk as if it were
        /// 0.
        /// </summary>
        int NextRoost(int from, int current)
        {
            for (var step = 1; step <= roosts.Length; step++)
            {
                var next = (Mathf.Max(0, current) + step) % roosts.Length;
                if (next != from && roostOpen[next] && CanStand(roosts[next])) return next;
            }
            return -1;
        }

        /// <summary>
        /// Acts only while standing at a roost, and pressing X away from one shows a hint. A new
        /// target is picked when none is set, when the chosen one is the roost underfoot (so it
        /// moves on after landing) or when V is pressed.
        /// </summary>
        void HandleMonsterInput(Keyboard keys)
        {
            if (keys == null || !VampireForm || !ResidentCanAct(localResident)) return;
            var at = RoostAt(feet);
            if (at < 0)
            {
                if (keys.xKey.wasPressedThisFrame) ItemNotice("Подойдите к отмеченному месту взлёта");
                return;
            }
            // V cycles through the other open roosts. X then launches toward
            // the selected one.
            if (batDestination < 0 || batDestination == at || keys.vKey.wasPressedThisFrame)
                batDestination = NextRoost(at, batDestination < 0 ? at : batDestination);
            // Without X, or with no reachable target, only the selection is kept.
            if (!keys.xKey.wasPressedThisFrame || batDestination < 0) return;
            // A guest does not launch locally; it sends the chosen roost index as a single byte.
            if (NetGuest)
            {
                NetSendCommand(NetBatFlight, w => w.Write((byte)batDestination));
                return;
            }
            StartBatFlight(batDestination);
        }

        /// <summary>
        /// Clears the pending action only when the flight is accepted, so a refused launch leaves
        /// it in place.
        /// </summary>
        bool StartBatFlight(int destination)
        {
            if (!VampireForm) return false;
            var accepted = LaunchBatFlight(localResident, destination, Time.timeSinceLevelLoad);
            if (accepted) action = null;
            return accepted;
        }

        /// <summary>
        /// Refuses when the actor can't act, stands at no roost, or the destination is the current
        /// roost, out of range, closed or unstandable, and while flightReady is still ahead of
        /// time. On success it records the start, an end at time + BatFlightSeconds, readiness at
        /// time + BatCooldown and the target point; the body itself moves later, in
        /// AdvanceBatFlights.
        /// </summary>
        bool LaunchBatFlight(Resident actor, int destination, float time)
        {
            var at = RoostAt(actor.at);
            if (!ResidentCanAct(actor) || at < 0 || destination == at || destination < 0 || destination >= roosts.Length || !roostOpen[destination] || !CanStand(roosts[destination])) return false;
            var owner = Owner(actor);
            if (owner.flightReady > time) return false;
            owner.flightStarted = time;
            owner.flightUntil = time + BatFlightSeconds;
            owner.flightReady = time + BatCooldown;
            owner.flightTarget = roosts[destination];
            owner.flightArrived = false;
            // The change is recorded as a sight for the council.
            RememberCouncilWitness(actor, CouncilSight.Change);
            return true;
        }

        // On a vampire night a moonlit wolf hunter far from its prey may fly
        // to the open roost nearest that prey.
        bool HuntFromRoost(Resident hunter, Resident prey, float now)
        {
            // Hunters closer than 130 units to the prey get false.
            if (!vampireNight || !hunterIsWolf || !MoonIsUp || prey == null || (hunter.at - prey.at).sqrMagnitude < 130f * 130f) return false;
            // The roost nearest the prey must lie within 150 units of it, and LaunchBatFlight
            // still requires the hunter to stand at a roost of its own.
            var roost = ClosestRoost(prey.at);
            return roost >= 0 && (roosts[roost] - prey.at).sqrMagnitude <= 150f * 150f
                && LaunchBatFlight(hunter, roost, now);
        }

        /// <summary>
        /// A flight counts as in progress until flightUntil, which includes the landing half after
        /// the body has moved.
        /// </summary>
        bool IsBatFlying(Resident p) => p != null && pocketOwners.TryGetValue(p, out var owner) && owner.flightUntil > Time.timeSinceLevelLoad;

        /// <summary>
        /// Moves each flyer once, after BatHandoff seconds. flightArrived is set before the checks,
        /// so if the flyer is fallen or wounded or the target is no longer standable, the flight
        /// ends in place and is never retried.
        /// </summary>
        void AdvanceBatFlights(float now)
        {
            foreach (var person in residents)
            {
                if (!pocketOwners.TryGetValue(person, out var owner) || owner.flightUntil <= 0 || owner.flightArrived || now - owner.flightStarted < BatHandoff) continue;
                owner.flightArrived = true;
                if (ResidentFallen(person) || IsWoundedResident(person) || !CanStand(owner.flightTarget)) continue;
                person.at = owner.lastStep = owner.trailStep = owner.flightTarget;
                if (person == localResident)
                {
                    // The camera and lead are reset so the view jumps with the body instead of
                    // panning across.
                    feet = previousFeet = cameraFocus = person.at;
                    cameraVelocity = lead = leadVelocity = Vector2.zero;
                }
                // The authority flags the flyer's peer for an urgent update; only peer numbers
                // above 0 qualify.
                if (NetAuthority && NetPeerOf(person) is > 0 and var peer) netUrgent.Add(peer);
            }
        }

        /// <summary>
        /// Before arrival the flock plays forward while the body fades out; after landing it plays
        /// in reverse while the body fades back in at the target. Any frame without a flight hides
        /// the flock and restores the saved alpha.
        /// </summary>
        void DrawBatTravel(Resident person, float time)
        {
            var owner = Owner(person);
            if (!IsBatFlying(person) || !person.figure.enabled || !library.TryGetValue("BatFlight", out var drawing))
            {
                if (owner.flightInk) owner.flightInk.enabled = false;
                if (owner.flightShrouded)
                {
                    var restored = person.figure.color; restored.a = owner.beforeFlightAlpha;
                    person.figure.color = restored; owner.flightShrouded = false;
                }
                return;
            }
            var flight = drawing.Find("Flight");
            if (flight == null) return;
            var age = time - owner.flightStarted;

            // A few bat frames alone read as a flicker, so the body fades out
            // before takeoff and back in after landing.
            var shrouding = owner.flightArrived ? 1f - Ramp(1.04f, 1.56f, age) : Ramp(0.28f, 0.79f, age);
            var alpha = person.figure.color;
            // Saves the body's alpha only on the first shrouded frame, so an already faded value
            // is never saved over it.
            if (!owner.flightShrouded) owner.beforeFlightAlpha = alpha.a;
            owner.flightShrouded = true;
            alpha.a = owner.beforeFlightAlpha * (1f - shrouding);
            person.figure.color = alpha;

            // through rises from 0 to 1 over ages 0 to BatHandoff, then falls back to 0 by
            // BatFlightSeconds; it drives the frame, a scale of 0.63–1.23 and a lift of 3–18.
            var through = owner.flightArrived
                ? Mathf.Clamp01((BatFlightSeconds - age) / (BatFlightSeconds - BatHandoff))
                : Mathf.Clamp01(age / BatHandoff);
            // Kept just under the clip length so the sample never runs past the last frame.
            var frame = flight.At(Mathf.Min(flight.length - 0.001f, through * flight.length));
            if (!owner.flightInk) owner.flightInk = Place("Стая у переправы", frame, person.at);
            else SetDrawing(owner.flightInk, frame);
            owner.flightInk.enabled = true;
            owner.flightInk.color = new Color(0.89f, 0.83f, 0.96f, Ramp(0.03f, 0.28f, age) * (1f - Ramp(1.4f, BatFlightSeconds, age)));
            owner.flightInk.transform.localScale = Vector3.one * Mathf.Lerp(0.63f, 1.23f, through);
            PoseFigure(owner.flightInk, person.at, Mathf.Lerp(3f, 18f, through), 20);
        }

        /// <summary>
        /// Sin(amount·π) is 0 at amounts 0 and 1 and peaks at 0.5, so the tint and the 2-unit lift
        /// are strongest at the swap; amount 0.25 gives about 0.71. A missing facing becomes South,
        /// and a missing idle pose falls back to IdleSouth.
        /// </summary>
        void DrawMonsterMorph(Resident person, Drawing civilian, float amount, float time)
        {
            var direction = person.facing ?? "South";
            // The figure swaps between the two drawings at the midpoint;
            // neither drawing is stretched.
            var source = amount < 0.48f ? civilian : library[MonsterDrawingName];
            var pose = source.Find("Idle" + direction) ?? source.Find("IdleSouth");
            SetDrawing(person.figure, pose.At(time));
            person.figure.flipX = false;
            var tint = Color.Lerp(Color.white, vampireNight ? new Color(0.46f, 0.29f, 0.43f) : new Color(0.39f, 0.38f, 0.61f), Mathf.Sin(amount * Mathf.PI));
            person.figure.color = tint;
            PoseFigure(person.figure, person.at, Mathf.Sin(amount * Mathf.PI) * 2f, 0);
        }

        /// <summary>
        /// Builds a pixel bat centered on x, y from bars: a 4×7 body, three wing bars mirrored to
        /// each side through side = -1 and 1, and two gold 2×2 marks.
        /// </summary>
        static void DrawBatStamp(float x, float y, Color shade)
        {
            Bar(x - 2, y - 2, 4, 7, shade);
            for (var side = -1; side <= 1; side += 2)
            {
                Bar(x + side * 4 - 2, y - 1, 4, 4, shade);
                Bar(x + side * 7 - 2, y - 3, 4, 4, shade);
                Bar(x + side * 10 - 1, y - 5, 2, 5, shade);
                Bar(x + side * 2 - 1, y - 4, 2, 2, HudGold);
            }
        }

        /// <summary>
        /// Screen effect for the local flyer only between ages 0.34 and 1.49 s: a dark full-screen
        /// veil, then one bat per BatLensPaths entry moving outward.
        /// </summary>
        void DrawBatLens()
        {
            if (!IsBatFlying(localResident) || !library.TryGetValue("BatSwoop", out var drawing)) return;
            var flight = drawing.Find("Flight");
            if (flight == null) return;
            var age = Time.timeSinceLevelLoad - Owner(localResident).flightStarted;
            if (age < 0.34f || age > 0.34f + 1.15f) return;
            var w = Screen.width; var h = Screen.height; var previous = GUI.color;
            var center = new Vector2(w * .5f, h * .49f);
            var presence = Ramp(0.68f, 0.92f, age) * (1f - Ramp(1.00f, 1.42f, age));
            GUI.color = new Color(0.033f, 0.026f, 0.058f, presence * 0.96f);
            GUI.DrawTexture(new Rect(0, 0, w, h), Texture2D.whiteTexture);

            for (var i = 0; i < BatLensPaths.Length; i++)
            {
                // Each path starts 0.073 s after the previous one and lives 0.57 s; path 2 runs
                // from age 0.486 to 1.056.
                var life = (age - 0.34f - i * .073f) / 0.57f; if (life < 0 || life >= 1) continue;
                // Distance from the center grows with life², from 10% to 86% of the path offset;
                // the last path's bat grows with a factor of 1.35 instead of 0.64.
                var path = BatLensPaths[i]; var point = center + new Vector2(path.x * w, path.y * h) * (.10f + life * life * .76f);
                point.y += Mathf.Sin(life * 10 + i * 2) * h * .025f; var size = h * (.036f + life * life * (i == BatLensPaths.Length - 1 ? 1.35f : .64f));
                var frame = flight.At((age * 1.26f + i * .095f) % flight.length);
                var source = frame.textureRect;
                GUI.color = new Color(0.81f, 0.76f, 0.89f, Mathf.Min(1f, life * 6f) * (1f - Ramp(0.82f, 1f, life)));
                // Converts the sprite's pixel rect into 0–1 coordinates of its texture, so only
                // that sprite's region is drawn.
                var uv = new Rect(source.x / frame.texture.width, source.y / frame.texture.height, source.width / frame.texture.width, source.height / frame.texture.height);
                // Height follows the sprite's aspect ratio.
                var heightOnScreen = size * source.height / source.width;
                GUI.DrawTextureWithTexCoords(new Rect(Mathf.Round(point.x - size * .5f), Mathf.Round(point.y - heightOnScreen * .5f), Mathf.Round(size), Mathf.Round(heightOnScreen)), frame.texture, uv);
            }
            GUI.color = previous;
        }

        /// <summary>
        /// Shows the cooldown rounded up (1.2 s left reads 2), otherwise the target roost's name
        /// when standing at a roost, otherwise a hint. The target follows the same choice
        /// HandleMonsterInput makes.
        /// </summary>
        void DrawMonsterHud(float w, float h)
        {
            if (localResident == null || !pocketOwners.TryGetValue(localResident, out var owner)) return;
            if (OnlineMenuOpen || CouncilActive || !VampireForm) return;
            var wait = Mathf.Max(0f, owner.flightReady - Time.timeSinceLevelLoad);
            var at = RoostAt(feet); // Also the exact spot where X may launch.
            var target = batDestination >= 0 && batDestination != at ? batDestination : NextRoost(at, at);
            var text = wait > 0 ? $"Стая · {Mathf.CeilToInt(wait)} с"
                : at >= 0 && target >= 0 ? "Перелёт · " + RoostNames[target] : "Стая · к метке на компасе";
            HudCenter(w * .5f, h - 76, text, HudMuted);
        }

        /// <summary>
        /// Treats a dazzle as SunSlowSeconds long: left counts down to dazzledUntil, so
        /// SunSlowSeconds - left is the time since it began, and the early return ends the flash
        /// once that passes SunFlashSeconds.
        /// </summary>
        void DrawSunFlash()
        {
            if (localResident == null || !pocketOwners.TryGetValue(localResident, out var owner)) return;
            var left = owner.dazzledUntil - Time.timeSinceLevelLoad;
            if (left <= SunSlowSeconds - SunFlashSeconds) return;
            var prev = GUI.color;
            var age = SunSlowSeconds - left;
            GUI.color = new Color(1f, 0.97f, 0.87f, 0.9f * (1f - Ramp(0.22f, SunFlashSeconds, age)));
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = prev;
        }

        /// <summary>
        /// Layout: a flying flag, then the elapsed flight time and the arrival flag if flying,
        /// then, for the owning peer only, the remaining cooldown and dazzle. Times travel as
        /// offsets from time so the receiver rebuilds them against its own clock.
        /// </summary>
        void NetWriteMonsterBody(BinaryWriter w, Resident p, bool visible, bool own, float time)
        {
            var owner = Owner(p);
            var flying = visible && IsBatFlying(p);
            w.Write(flying);
            if (flying) { w.Write(time - owner.flightStarted); w.Write(owner.flightArrived); }
            if (own) { w.Write(NetLeft(owner.flightReady, time)); w.Write(NetLeft(owner.dazzledUntil, time)); }
        }

        /// <summary>
        /// On the first packet that marks arrival, snaps the body to the sent position. The local
        /// player also resets prediction and camera; a remote resident loses its network gait so it
        /// is not interpolated from where it was.
        /// </summary>
        void NetReadMonsterBody(BinaryReader r, Resident p, bool own, float time, Vector2 position)
        {
            var owner = Owner(p);
            if (r.ReadBoolean())
            {
                owner.flightStarted = time - r.ReadSingle(); owner.flightUntil = owner.flightStarted + BatFlightSeconds;
                var arrived = r.ReadBoolean();
                if (arrived && !owner.flightArrived)
                {
                    p.at = position;
                    if (own)
                    {
                        feet = previousFeet = cameraFocus = predictedGround = position;
                        cameraVelocity = lead = leadVelocity = displayCorrection = Vector2.zero;
                    }
                    else
                    {
                        var arrivedId = NetResidentId(p);
                        if (arrivedId > 0 && arrivedId < networkGaits.Length) networkGaits[arrivedId] = null;
                        PoseFigure(p.figure, p.at, 0, 0);
                    }
                }
                owner.flightArrived = arrived;
            }
            else { owner.flightUntil = 0; owner.flightArrived = false; }
            if (own)
            {
                owner.flightReady = time + r.ReadSingle();
                owner.dazzledUntil = time + r.ReadSingle();
            }
            else { owner.flightReady = 0; owner.dazzledUntil = 0; } // Private pocket state stays private.
        }
    }
}
