/*
 * Runs the ground effects of village items: road snares, flour circles, crossbow bolts in flight,
 * and the footprint trails left by marked residents or read as scent by a wolf. UpdateItemEffects
 * is the per-frame driver. It walks each snare, circle and bolt list from the end so that removing
 * an entry skips nothing, then calls AdvancePrints. Mark and trail progress lives on each
 * resident's PocketOwner. Prints are pooled: WritePrint takes from restingPrints and RecyclePrint
 * gives back to it, so hearthPrints holds only live prints.
 */
using System;
using UnityEngine;

namespace Actor.Presentation
{
    public sealed partial class FordVillage : MonoBehaviour
    {
        // --- hearth tricks ----------------------------------------------------
        private void ClearHearthEffects()
        {
            // Each effect owns a placed GameObject that must be destroyed before its record is
            // cleared from the lists.
            foreach (WatchSnare o in watchSnares) Destroy(o.ink.gameObject);
            foreach (DustCircle c in dustCircles) Destroy(c.ink.gameObject);
            foreach (WatchBolt shot in watchBolts) Destroy(shot.ink.gameObject);
            watchSnares.Clear(); dustCircles.Clear(); watchBolts.Clear();
            while (hearthPrints.Count > 0) RecyclePrint(hearthPrints.Count - 1);
        }

        /// <summary>
        /// Marks walker so that AdvancePrints lays a trail of prints of this kind for duration
        /// seconds, and writes one downward-facing print at the current spot at once.
        /// </summary>
        private void PlaceMark(Resident walker, Resident observer, FordItem kind, float now, float duration)
        {
            PocketOwner mark = Owner(walker);
            // Flour never overrides a salt mark that is still running. Every other case
            // overwrites: salt replaces flour, and fresh flour restarts flour.
            if (kind == FordItem.Flour && mark.markEnd > now && mark.markKind == FordItem.WispSalt) return;
            mark.markEnd = now + duration; mark.markLength = duration;
            mark.markKind = kind; mark.markedBy = observer;
            // lastStep is reset here so the first trail step is measured from where the mark was
            // placed, not from a stale spot of an older mark.
            mark.lastStep = walker.at; mark.leftFoot = false;
            WritePrint(walker, walker.at, Vector2.down, kind, now);
        }

        /// <summary>
        /// Hides the print and drops its walker reference before pooling it. RemoveAt shifts later
        /// entries down, which is why AdvancePrints recycles while walking the list backwards.
        /// </summary>
        private void RecyclePrint(int i)
        {
            MarkPrint spent = hearthPrints[i];
            spent.ink.enabled = false; spent.walker = null;
            hearthPrints.RemoveAt(i); restingPrints.Push(spent);
        }

        /// <summary>
        /// Prints are capped per walker and kind at 30 for salt and PrintsPerResident otherwise,
        /// and at PrintCapacity in total. At most one print is recycled per call, so the caps hold
        /// only if they are never exceeded to begin with.
        /// </summary>
        private void WritePrint(Resident p, Vector2 at, Vector2 direction, FordItem kind, float now)
        {
            int count = 0, oldest = -1;
            // Prints are appended and removed without reordering, so the first match is the oldest
            // print of this walker and kind.
            for (int i = 0; i < hearthPrints.Count; i++) if (hearthPrints[i].walker == p && hearthPrints[i].kind == kind)
            { if (oldest < 0) oldest = i; count++; }
            // The per-walker cap is checked first. Only when it is not reached does the global cap
            // evict index 0, which is the oldest print of anyone.
            if (count >= (kind == FordItem.WispSalt ? 30 : PrintsPerResident)) RecyclePrint(oldest);
            else if (hearthPrints.Count >= PrintCapacity) RecyclePrint(0);
            PocketOwner mark = Owner(p);
            // The renderer is created only the first time a print object is used. Reused prints
            // just get their sprite and material value reset.
            MarkPrint print = restingPrints.Count > 0 ? restingPrints.Pop() : new MarkPrint();
            print.paw = ResidentIsWolf(p);
            Sprite shape = print.paw ? pawPad : bootHeel;
            if (!print.ink) { print.ink = Place("След на земле", shape, at); SetPrintEmission(print.ink); }
            else { SetDrawing(print.ink, shape); SetPrintEmission(print.ink); }
            print.ink.enabled = true;
            print.walker = p;
            // Offsets the print 2 units to either side of the walking line, alternating feet. For
            // direction (1,0) the perpendicular is (0,1), so leftFoot gives (0,-2) and the other
            // foot gives (0,2).
            print.at = at + new Vector2(-direction.y, direction.x) * (mark.leftFoot ? -2f : 2f);
            // rightBoot takes the foot flag before it is toggled, and AdvancePrints uses it to
            // mirror the sprite.
            print.direction = direction; print.born = now; print.rightBoot = mark.leftFoot;
            print.kind = kind;
            mark.leftFoot = !mark.leftFoot;
            hearthPrints.Add(print);
        }

        private static void SetPrintEmission(SpriteRenderer ink)
        {
            // This writes to sharedMaterial, so the value lands on the material that every
            // renderer sharing it uses.
            ink.sharedMaterial.SetFloat("_FordSurface", 4f);
        }

        /// <summary>
        /// Works in two phases. First it lays new mark and scent prints for each resident, then it
        /// ages, hides or restyles every live print.
        /// </summary>
        private void AdvancePrints(float now)
        {
            // Scent trails are laid only while the moon is up, outside vampire nights, and when
            // one of these wolf-related conditions holds.
            bool trailSource = MoonIsUp && !vampireNight &&
                (carriesWolfMark || rivalTraveller != null || watchHunter != null || otherPose.marked);
            foreach (Resident p in residents)
            {
                PocketOwner mark = Owner(p);
                // Lost residents, marked monsters and flying bats leave no scent. Clearing
                // trailStarted makes the next scent trail start fresh instead of bridging the gap.
                if (trailSource && !mark.lost && !IsMarkedMonster(p) && !IsBatFlying(p))
                    AdvanceScent(p, mark, now);
                else mark.trailStarted = false;
                // Mark prints are laid only while a mark is active and its wearer is not lost.
                if (mark.markEnd <= now || mark.lost) continue;
                Vector2 offset = p.at - mark.lastStep;
                // A jump of more than 100 units, such as a teleport, re-anchors the trail without
                // filling the gap with prints.
                if (offset.sqrMagnitude > 100f * 100f) { mark.lastStep = p.at; continue; }
                float distance = offset.magnitude;
                if (distance < 8f) continue;
                Vector2 direction = offset / distance;
                // One print is laid per full 8 units. lastStep moves in exact 8-unit steps, so the
                // remainder carries over. For example, a 20-unit move lays 2 prints and leaves 4
                // units toward the next one.
                int drops = Mathf.FloorToInt(distance / 8f);
                for (int i = 0; i < drops; i++)
                {
                    mark.lastStep += direction * 8f;
                    WritePrint(p, mark.lastStep, direction, mark.markKind, now);
                }
            }
            // Walks the list backwards because RecyclePrint removes entries.
            for (int i = hearthPrints.Count - 1; i >= 0; i--)
            {
                MarkPrint print = hearthPrints[i];
                float age = now - print.born;
                if (age > TrackLife(print.kind)) { RecyclePrint(i); continue; }
                // Scent prints (kind None) are shown only when the local resident can read scent.
                // Flour and salt prints are always visible.
                print.ink.enabled = print.kind != FordItem.None || CanSeeScent(localResident);
                if (!print.ink.enabled) continue;
                // For its first 0.1 seconds a print shows the fresh pawPad or bootHeel sprite,
                // then it switches to the settled print. The sprite is reassigned only when it
                // actually changes.
                Sprite shape = print.paw ? (age < .1f ? pawPad : pawPrint) :
                    (age < .1f ? bootHeel : bootPrint);
                if (print.ink.sprite != shape) { SetDrawing(print.ink, shape); SetPrintEmission(print.ink); }
                PoseFootprint(print);
                print.ink.flipX = print.rightBoot;
                print.ink.color = TrackTint(print.kind, age);
            }
        }

        /// <summary>
        /// Scent is readable only under the moon, outside vampire nights, and by an observer fully
        /// turned into a wolf. Each kind of observer is checked through its own state, and an
        /// observer with no known pose sees nothing.
        /// </summary>
        private bool CanSeeScent(Resident observer)
        {
            if (observer == null || !MoonIsUp || vampireNight) return false;
            if (observer == localResident) return wolfForm && !ChangingShape;
            if (observer == secondTraveller) return otherPose.wolf && otherPose.morph >= 1f;
            if (observer == watchHunter) return hunterIsWolf;
            return netPoses.TryGetValue(observer, out TravellerPose pose) && pose.wolf && pose.morph >= 1f;
        }

        /// <summary>
        /// Works like the mark trail in AdvancePrints but with 10-unit spacing, its own trailStep,
        /// and kind None. The first call after a reset only anchors the trail. A 25-unit move then
        /// lays 2 prints and carries 5 units over.
        /// </summary>
        private void AdvanceScent(Resident walker, PocketOwner owner, float now)
        {
            Vector2 offset = walker.at - owner.trailStep;
            if (!owner.trailStarted || offset.sqrMagnitude > 100f * 100f)
            {
                owner.trailStarted = true;
                owner.trailStep = walker.at;
                return;
            }
            float distance = offset.magnitude;
            if (distance < 10f) return;
            Vector2 direction = offset / distance;
            int drops = (int)(distance / 10f);
            for (int i = 0; i < drops; i++)
            {
                owner.trailStep += direction * 10f;
                WritePrint(walker, owner.trailStep, direction, FordItem.None, now);
            }
        }

        private static float TrackLife(FordItem kind)
        {
            // Scent prints last 4.2 seconds. Salt and other mark prints use their own constants.
            return kind == FordItem.WispSalt ? SaltPrintLife : kind == FordItem.None ? 4.2f : PrintLife;
        }

        private static Color TrackTint(FordItem kind, float age)
        {
            Color tint = kind == FordItem.WispSalt ? new Color(.91f, 1f, .9f) :
                kind == FordItem.None ? new Color(.79f, .69f, .6f) : new Color(.96f, .83f, .63f);
            // Alpha stays full for the first second, then eases to zero at the kind's lifetime,
            // scaled to at most 0.95 for salt and 0.72 otherwise. Halfway between 1 second and the
            // lifetime, SmoothStep gives 0.5, so a flour print shows at alpha 0.36.
            tint.a = (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1f, TrackLife(kind), age))) *
                (kind == FordItem.WispSalt ? .95f : .72f);
            return tint;
        }

        private void PoseFootprint(MarkPrint print)
        {
            const float heelsAlongRoad = -2f;
            // The -2 bias is passed to ViewDepth together with the print's position. The same
            // depth drives both the position offset and sortingOrder, so prints layer consistently
            // with other figures.
            int depth = ViewDepth(print.at, heelsAlongRoad);
            // The direction's y is negated and 90 degrees are subtracted so that the sprite's
            // rotation follows the walking direction.
            float angle = Mathf.Atan2(-print.direction.y, print.direction.x) * Mathf.Rad2Deg - 90f;
            print.ink.transform.SetLocalPositionAndRotation(
                World(print.at) + DepthOffset(depth), Quaternion.Euler(0f, 0f, angle));
            print.ink.sortingOrder = depth;
        }

        private void PoseFlyingBolt(WatchBolt bolt, float t)
        {
            // Lerp clamps t, so a bolt past t=1 stays at its end point.
            Vector2 at = Vector2.Lerp(bolt.start, bolt.end, t);
            // Flies 12 units up with an arc of up to 2 more at mid-flight, where sin(pi·0.5)=1.
            // Clamp01 flattens the arc outside 0–1.
            PoseFigure(bolt.ink, at, 12f + Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI) * 2f, 1);
            // The rotation comes from the whole flight vector in screen space, so the bolt keeps
            // one heading for its entire flight.
            Vector2 screen = ToScreen(bolt.end - bolt.start);
            bolt.ink.transform.localRotation = upright * Quaternion.Euler(0f, 0f,
                Mathf.Atan2(-screen.y, screen.x) * Mathf.Rad2Deg);
        }

        private void LayWatchSnare(Vector2 at, Resident owner, float now)
        {
            SpriteRenderer ink = Place("Верёвочная петля", trapSet, at);
            watchSnares.Add(new WatchSnare { at = at, setter = owner, laid = now, ink = ink });
        }

        private void SprinkleFlour(Vector2 at, Resident owner, float now)
        {
            DustCircle circle = new DustCircle { sower = owner, at = at, sown = now, ink = Place("Мука на дороге", chalkDust, at) };
            // Flour circles are drawn at 1.5 times the sprite size.
            circle.ink.transform.localScale = Vector3.one * 1.5f;
            dustCircles.Add(circle);
        }

        private void ShootBolt(Resident shooter, Resident victim, float now)
        {
            // If shooter and victim stand on the same point, normalized returns zero and the bolt
            // starts at the shooter.
            Vector2 toTarget = (victim.at - shooter.at).normalized;
            // end is the victim's position at firing time. UpdateItemEffects later checks whether
            // the victim is still near that point.
            WatchBolt bolt = new WatchBolt { shooter = shooter, victim = victim, start = shooter.at + toTarget * 7f, end = victim.at, fired = now, ink = Place("Тупой болт", flightBolt, shooter.at) };
            // Flight time is distance/300 seconds with a 0.06-second floor. A 150-unit shot takes
            // 0.5 seconds, and a 10-unit shot takes 0.06.
            bolt.duration = Mathf.Max(.06f, Vector2.Distance(bolt.start, bolt.end) / 300f);
            watchBolts.Add(bolt);
        }

        /// <summary>
        /// Does nothing when ResidentCanAct is false. Otherwise it sets the restraint timer, stows
        /// the held item, and counts a repel when a wolf is restrained by a non-wolf.
        /// </summary>
        private void Restrain(Resident person, Resident setter, FordItem cause, float now, float duration)
        {
            if (!ResidentCanAct(person)) return;
            PocketOwner mark = Owner(person);
            mark.snareEnd = now + duration; mark.snareLength = duration;
            mark.restraint = cause; mark.bag.Stow();
            if (ResidentIsWolf(person) && !ResidentIsWolf(setter)) mark.repels++;
        }

        /// <summary>
        /// Advances snares, flour circles and bolts, then prints. Each list is walked backwards
        /// because expired entries are removed in place.
        /// </summary>
        private void UpdateItemEffects(float now)
        {
            for (int i = watchSnares.Count - 1; i >= 0; i--)
            {
                WatchSnare o = watchSnares[i];
                // A sprung snare is removed 3 seconds after it closes. Any snare is removed 85
                // seconds after being laid, and an unsprung one then drops back as a Snare item at
                // its spot.
                if ((o.sprung >= 0f && now - o.sprung > 3f) || now - o.laid > 85f)
                {
                    if (o.sprung < 0f) SpawnItem(FordItem.Snare, 1, o.at);
                    Destroy(o.ink.gameObject); watchSnares.RemoveAt(i); continue;
                }
                // setterLeft latches once the setter is more than 17 units away. From then on the
                // setter can trigger their own snare.
                if ((o.at - o.setter.at).sqrMagnitude > 17f * 17f) o.setterLeft = true;
                // The closing sprite gives way to the shut sprite 0.12 seconds after springing.
                if (o.sprung >= 0f && now - o.sprung > .12f && o.ink.sprite != trapShut)
                    SetDrawing(o.ink, trapShut);
                // The snare arms 0.8 seconds after laying. It catches the first eligible resident
                // within 10 units who has an open line to it, for 7 seconds, and break limits it
                // to one victim.
                if (o.sprung < 0f && now - o.laid > .8f)
                {
                    foreach (Resident p in residents) if (p != o.setter || o.setterLeft)
                    {
                        if (!ResidentCanAct(p) || (o.at - p.at).sqrMagnitude > 10f * 10f ||
                            !OpenSegment(o.at, p.at)) continue;
                        Restrain(p, o.setter, FordItem.Snare, now, 7f);
                        o.sprung = now; SetDrawing(o.ink, trapClosing); break;
                    }
                }
                PoseFigure(o.ink, o.at, 0f, -2);
                // A sprung snare fades out between 1.5 and 3 seconds after closing, just before it
                // is removed.
                o.ink.color = new Color(1f, 1f, 1f, o.sprung < 0f ? 1f : 1f - Ramp(1.5f, 3f, now - o.sprung));
            }
            for (int i = dustCircles.Count - 1; i >= 0; i--)
            {
                DustCircle circle = dustCircles[i];
                // A flour circle lasts 28 seconds and fades over the last 10. The touched set
                // marks each resident at most once per circle, the sower never, and the mark lasts
                // 10 seconds.
                if (now - circle.sown > 28f) { Destroy(circle.ink.gameObject); dustCircles.RemoveAt(i); continue; }
                foreach (Resident p in residents) if (p != circle.sower && ResidentCanAct(p) && !circle.touched.Contains(p))
                    if ((p.at - circle.at).sqrMagnitude < 16f * 16f && OpenSegment(circle.at, p.at))
                    { circle.touched.Add(p); PlaceMark(p, circle.sower, FordItem.Flour, now, 10f); }
                PoseFigure(circle.ink, circle.at, 0f, -3);
                circle.ink.color = new Color(1f, 1f, 1f, .78f * (1f - Ramp(18f, 28f, now - circle.sown)));
            }
            for (int i = watchBolts.Count - 1; i >= 0; i--)
            {
                WatchBolt bolt = watchBolts[i];
                // t is the fraction of flight time used. Before t reaches 1 the bolt is only
                // repositioned.
                float t = (now - bolt.fired) / bolt.duration;
                PoseFlyingBolt(bolt, t);
                if (t < 1f) continue;
                // The bolt hits only if the victim is still within 13 units of its landing point
                // with an open line from its start. It is destroyed whether or not it hits.
                if ((bolt.victim.at - bolt.end).sqrMagnitude <= 13f * 13f && OpenSegment(bolt.start, bolt.victim.at))
                    Restrain(bolt.victim, bolt.shooter, FordItem.Crossbow, now, 4f);
                Destroy(bolt.ink.gameObject); watchBolts.RemoveAt(i);
            }
            AdvancePrints(now);
        }

        /// <summary>
        /// With index -1, CollectItemStatus is used only to count status entries into n. Before the
        /// satchel is ready the count is 0.
        /// </summary>
        private int SatchelStatusCount
        {
            get
            {
                if (!satchelReady) return 0;
                int n = 0;
                CollectItemStatus(-1, ref n, out _, out _, out _, out _);
                return n;
            }
        }

        private void SatchelStatus(int index, out string label, out float remaining, out float duration, out FordItem icon)
        {
            // n starts at 0 on every call. CollectItemStatus fills the out values for the entry at
            // index.
            int n = 0;
            CollectItemStatus(index, ref n, out label, out remaining, out duration, out icon);
        }
    }
}
