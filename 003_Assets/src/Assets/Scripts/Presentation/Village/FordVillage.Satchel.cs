/*
 * Keeps per-resident pocket state and the local player's satchel. Records are created lazily in
 * pocketOwners and hold bags, wounds, snares, dazzle and cooldowns. Item actions by network guests
 * are only sent as commands, while the host changes bags directly and spawns, merges or picks up
 * loose item piles on walkable ground. The same state decides who can act, how fast they move,
 * whom a held item targets, and what the HUD prompt and guide say. PrepareSatchel must run first:
 * until it sets satchelReady, most members return neutral values or do nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Actor.Presentation
{
    public sealed partial class FordVillage : MonoBehaviour
    {
        /// <summary>
        /// Returns the resident's pocket record, creating and storing it on first request so
        /// callers never get null for a non-null person. The first errand is staggered by the
        /// resident's offset: with offset 1 it falls at now + 2 + 1.7 = now + 3.7 s.
        /// </summary>
        PocketOwner Owner(Resident person)
        {
            if (!pocketOwners.TryGetValue(person, out var owns))
            {
                owns = new PocketOwner
                {
                    home = person.at,
                    destination = person.at,
                    lastStep = person.at,
                    nextErrand = Time.timeSinceLevelLoad + 2f + person.offset * 1.7f
                };
                pocketOwners.Add(person, owns);
            }
            return owns;
        }

        /// <summary>
        /// Always the local resident's bag. Reading it creates that resident's record if it is
        /// missing.
        /// </summary>
        FordSatchel Bag => Owner(localResident).bag;

        /// <summary>
        /// -1 stands for no active slot while the satchel is not prepared.
        /// </summary>
        int ActiveSlot => satchelReady ? Bag.Active : -1;

        FordItem ItemAt(int slot) => satchelReady ? Bag.Item(slot) : FordItem.None;

        int CountAt(int slot) => satchelReady ? Bag.Count(slot) : 0;

        void SelectItemSlot(int slot)
        {
            // A guest sends the slot as one byte and returns. Its own bag is left untouched, so
            // the change takes effect only where the command is applied.
            if (NetGuest)
            {
                NetSendCommand(NetSelect, w => w.Write((byte)slot));
                return;
            }
            if (!satchelReady || !CanHold(localResident)) return;
            Bag.Select(slot);
            // With cycle false, RefreshFocus keeps the current target if it still suits the newly
            // equipped item, and otherwise picks the nearest one.
            RefreshFocus(false);
        }

        void MoveItemSlot(int from, int to)
        {
            // A guest sends both slot indices as single bytes, in from-then-to order.
            if (NetGuest)
            {
                NetSendCommand(NetMoveSlot, w =>
                {
                    w.Write((byte)from);
                    w.Write((byte)to);
                });
                return;
            }
            if (!satchelReady) return;
            Bag.Move(from, to);
            RefreshFocus(false);
        }

        void DropItemSlot(int from, bool wholeStack = true)
        {
            // A guest sends the slot as a byte followed by the wholeStack flag as a bool.
            if (NetGuest)
            {
                NetSendCommand(NetDrop, w =>
                {
                    w.Write((byte)from);
                    w.Write(wholeStack);
                });
                return;
            }
            if (!satchelReady || !ResidentCanAct(localResident)) return;
            // The kind is read before RemoveAt changes the slot, so the spawned pile gets the type
            // that was actually removed.
            FordItem kind = Bag.Item(from);
            // Removes either the slot's full count or one item. The spawn runs only when RemoveAt
            // reports a positive amount, so an empty slot drops nothing.
            int dropped = Bag.RemoveAt(from, wholeStack ? Bag.Count(from) : 1);
            if (dropped > 0)
            {
                // The pile is aimed 14 units ahead along the walking heading, and DropSpot bends
                // or shortens that if the ground is blocked.
                SpawnItem(kind, dropped, DropSpot(feet, worldHeading, 14f));
                RefreshFocus(false);
            }
        }

        /// <summary>
        /// Display name for each item kind. None and any kind not listed give an empty string.
        /// </summary>
        static string ItemName(FordItem item) => item switch
        {
            FordItem.Oil => "Лампадное масло",
            FordItem.Bread => "Ржаной хлеб",
            FordItem.Bandage => "Льняная повязка",
            FordItem.Flour => "Мельничная мука",
            FordItem.Crossbow => "Арбалет",
            FordItem.Bolt => "Тупой болт",
            FordItem.Snare => "Верёвочный силок",
            FordItem.WispSalt => "Соль блуждающих огней",
            FordItem.Resin => "Еловая смола",
            FordItem.Cloth => "Льняной лоскут",
            FordItem.Copper => "Медная проволока",
            FordItem.Glass => "Стекольный осколок",
            FordItem.SilverDust => "Серебряная пыль",
            FordItem.SunPowder => "Светосфера",
            FordItem.AshSeal => "Пепельная печать",
            FordItem.MirrorCharm => "Стекло личины",
            _ => ""
        };

        /// <summary>
        /// Maps the role's name to a display label. Wolf and Werewolf share one label, and any
        /// unlisted role falls back to the generic resident label.
        /// </summary>
        static string TradespersonName(Resident r) => r.role.name switch
        {
            "Lamplighter" => "Фонарщик",
            "Baker" => "Пекарь",
            "Miller" => "Мельник",
            "Herbalist" => "Травница",
            "Carpenter" => "Плотник",
            "BellKeeper" => "Звонарь",
            "Wolf" => "Оборотень",
            "Werewolf" => "Оборотень",
            "Vampire" => "Вампир",
            _ => "Житель"
        };

        /// <summary>
        /// Loads an icon for every item kind except None and throws on the first one missing, so
        /// every later lookup in pocketIcons can assume the icon exists.
        /// </summary>
        void PrepareSatchel()
        {
            foreach (FordItem kind in Enum.GetValues(typeof(FordItem)))
            {
                if (kind == FordItem.None) continue;
                // The resource path is HearthArt followed by the enum member's name.
                var icon = Resources.Load<Sprite>(HearthArt + kind);
                if (!icon) throw new InvalidOperationException("Missing Ford pocket drawing: " + kind);
                pocketIcons.Add(kind, icon);
            }
            PrepareItemInks();
            foreach (Resident person in residents)
            {
                // Ensures every resident has a record before play, then removes from
                // standingScenery any piece drawn with that resident's figure.
                Owner(person);
                standingScenery.RemoveAll(piece => piece.ink == person.figure);
            }
            // satchelReady has to be set before ResetSatchelRound, because that method and
            // SpawnItem both return early while it is false.
            satchelReady = true;
            ResetSatchelRound();
        }

        /// <summary>
        /// Starts a new round. It destroys every loose pile view and every owner's hand and flight
        /// views, and wipes all pocket records, which clears wounds, lost flags and seeded flags.
        /// It then rebuilds the records, refills the traveller bags and spawns four starting piles
        /// around the map's start point.
        /// </summary>
        void ResetSatchelRound()
        {
            if (!satchelReady) return;
            foreach (LooseItem spilled in looseItems)
                if (spilled.ink) Destroy(spilled.ink.gameObject);
            looseItems.Clear();
            ClearHearthEffects();
            foreach (PocketOwner owner in pocketOwners.Values)
            {
                if (owner.hand) Destroy(owner.hand.gameObject);
                if (owner.flightInk) Destroy(owner.flightInk.gameObject);
            }
            // Clearing the records also resets seeded, which lets SeedTravellerBag hand out its
            // starter kit again this round.
            pocketOwners.Clear();
            foreach (Resident r in residents)
            {
                Owner(r);
                r.figure.enabled = true;
                if (r == localResident || IsSecondTraveller(r)) SeedTravellerBag(r);
            }
            Vector2 start = flatView.StartAt;
            // Each starting pile is placed through DropSpot at 26 to 33 units from the start, each
            // in a different direction, so the four piles are spread around it.
            SpawnItem(FordItem.WispSalt, 2, DropSpot(start, new Vector2(-1f, -0.8f), 26f));
            SpawnItem(FordItem.Crossbow, 1, DropSpot(start, new Vector2(0.5f, -1f), 30f));
            SpawnItem(FordItem.Bolt, 4, DropSpot(start, new Vector2(1f, -0.15f), 33f));
            SpawnItem(FordItem.Snare, 2, DropSpot(start, new Vector2(0.9f, 0.8f), 27f));
            if (targetSeal) targetSeal.enabled = false;
        }

        /// <summary>
        /// Gives a traveller one oil, one bread and one bandage. The seeded flag makes repeat calls
        /// within a round do nothing.
        /// </summary>
        void SeedTravellerBag(Resident person)
        {
            if (!satchelReady || person == null) return;
            var owns = Owner(person);
            if (owns.seeded) return;
            owns.seeded = true;
            owns.bag.Add(FordItem.Oil, 1);
            owns.bag.Add(FordItem.Bread, 1);
            owns.bag.Add(FordItem.Bandage, 1);
        }

        /// <summary>
        /// Counts the kind across the whole local bag rather than one slot.
        /// </summary>
        int ItemCount(FordItem kind) => satchelReady ? Bag.Total(kind) : 0;

        bool TakeItem(FordItem kind, int count) => satchelReady && Bag.Take(kind, count);

        /// <summary>
        /// Bag.Add returns how many items fit, and the rest is dropped at the player's feet.
        /// Awarding 5 with room for 3 puts 3 in the bag and spawns a pile of 2 ahead of the player.
        /// </summary>
        void AwardItem(FordItem kind, int count = 1)
        {
            if (count < 1 || kind == FordItem.None || !satchelReady) return;
            int overflow = count - Bag.Add(kind, count);
            if (overflow > 0) SpawnItem(kind, overflow, DropSpot(feet, worldHeading));
        }

        /// <summary>
        /// Searches for a walkable spot that can be reached in a straight line from origin. A
        /// direction shorter than 0.1 becomes up. Each ring of 8 samples tries straight ahead, then
        /// ±45°, ±90°, ±135° and 180°, and the ring is retried at shorter distances. If nothing
        /// fits, the result is origin itself.
        /// </summary>
        Vector2 DropSpot(Vector2 origin, Vector2 direction, float distance = 14f)
        {
            if (direction.sqrMagnitude < 0.01f) direction = Vector2.up;
            direction.Normalize();
            for (int step = 0; step < 3; step++)
                for (int sample = 0; sample < 8; sample++)
                {
                    // rank and sign fan the samples out: 0→0°, 1→+45°, 2→−45°, 3→+90°, 4→−90°,
                    // 5→+135°, 6→−135°, 7→+180°.
                    int rank = (sample + 1) / 2;
                    int sign = sample % 2 == 1 ? 1 : -1;
                    Vector2 cast = Quaternion.Euler(0f, 0f, 45f * rank * sign) * direction;
                    // Each step shortens the distance by 32%, so the default distance of 14 gives
                    // tries at 14, 9.52 and 5.04 units.
                    Vector2 candidate = origin + cast * (distance * (1f - step * 0.32f));
                    if (CanStand(candidate) && OpenSegment(origin, candidate)) return candidate;
                }
            return origin;
        }

        /// <summary>
        /// Checks that the straight path is walkable by sampling it about every 3 units. A distance
        /// of 10 gives 4 samples at 2.5, 5, 7.5 and 10. Origin itself is never sampled, and a
        /// zero-length segment checks only its end point.
        /// </summary>
        bool OpenSegment(Vector2 origin, Vector2 end)
        {
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(origin, end) / 3f));
            for (int stage = 1; stage <= steps; stage++)
            {
                if (!CanStand(Vector2.Lerp(origin, end, stage / (float)steps)))
                    return false;
            }
            return true;
        }

        void SpawnItem(FordItem kind, int count, Vector2 at)
        {
            // The same guards as AwardItem apply, so a zero count, the None kind or an unprepared
            // satchel spawns nothing.
            if (count < 1 || kind == FordItem.None || !satchelReady) return;
            if (!CanStand(at))
            {
                bool placed = false;
                // If the spot is blocked, rings of radius 4 to 80 in steps of 4 are searched along
                // 12 rays spaced 30° apart. The first walkable point found is used, and the
                // player's feet are the fallback.
                for (int radius = 4; radius <= 80 && !placed; radius += 4)
                    for (int ray = 0; ray < 12; ray++)
                    {
                        float angle = ray * Mathf.PI / 6f;
                        Vector2 candidate = at + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                        if (!CanStand(candidate)) continue;
                        at = candidate;
                        placed = true;
                        // break leaves only the ray loop. The !placed test in the radius loop is
                        // what stops the outer search.
                        break;
                    }
                if (!placed) at = feet;
            }

            foreach (var spilled in looseItems)
                if (spilled.kind == kind && (spilled.at - at).sqrMagnitude < 64f && OpenSegment(at, spilled.at))
                {
                    spilled.count += count;
                    return;
                }

            // The pocketIcons lookup relies on PrepareSatchel having stored an icon for every kind
            // except None.
            var view = Place(ItemName(kind), pocketIcons[kind], at, 0, false);
            view.transform.localScale = Vector3.one * 0.77f;
            looseItems.Add(new LooseItem { kind = kind, count = count, at = at, ink = view });
            PoseFigure(view, at, 4f, 0);
        }

        /// <summary>
        /// Returns the closest pile within 25 units (625 = 25²) that has an open path from the
        /// player's feet, or null. The comparison is strict, so on equal distances the earlier pile
        /// in the list wins.
        /// </summary>
        LooseItem NearestLooseItem()
        {
            LooseItem best = null;
            float bestSquared = 625f;
            foreach (LooseItem spilled in looseItems)
            {
                float squared = (spilled.at - feet).sqrMagnitude;
                if (squared >= bestSquared || !OpenSegment(feet, spilled.at)) continue;
                best = spilled;
                bestSquared = squared;
            }
            return best;
        }

        bool CanPocketNearest(LooseItem item)
        {
            return satchelReady && item != null && CanHold(localResident) && Bag.CanAdd(item.kind);
        }

        /// <summary>
        /// Stows as much of the nearest pile as fits. A pile of 4 with room for 3 stows 3 and
        /// leaves a pile of 1 on the ground. Returns false when there is nothing to pick up or no
        /// room for any of it.
        /// </summary>
        bool PickUpItem()
        {
            if (!CanHold(localResident)) return false;
            LooseItem spilled = NearestLooseItem();
            if (spilled == null) return false;
            int stowed = Bag.Add(spilled.kind, spilled.count);
            if (stowed == 0)
            {
                ItemNotice("В сумке нет места");
                return false;
            }
            ItemNotice($"Подобрано · {ItemName(spilled.kind)} ×{stowed}");
            spilled.count -= stowed;
            // The pile's view is destroyed only once its whole count has been taken.
            if (spilled.count == 0) { looseItems.Remove(spilled); Destroy(spilled.ink.gameObject); }
            return true;
        }

        /// <summary>
        /// Reach of each item that is used on another resident. Zero marks items with no target,
        /// and RefreshFocus clears the focus for them.
        /// </summary>
        static float UseRadius(FordItem kind) => kind switch
        {
            FordItem.Crossbow => 100f,
            FordItem.WispSalt => 74f,
            FordItem.Bandage => 29f,
            FordItem.SunPowder => 56f,
            FordItem.AshSeal => 22f,
            FordItem.MirrorCharm => 39f,
            _ => 0f
        };

        /// <summary>
        /// A valid target is another resident who is not fallen and not flying, stands within
        /// radius (compared squared), has an open path from the player's feet, and, for a bandage,
        /// is wounded.
        /// </summary>
        bool IsValidFocus(Resident person, float radius, FordItem kind)
        {
            if (person == null || person == localResident || ResidentFallen(person) || IsBatFlying(person)) return false;
            if ((feet - person.at).sqrMagnitude > radius * radius) return false;
            if (kind == FordItem.Bandage && !IsWoundedResident(person)) return false;
            return OpenSegment(feet, person.at);
        }

        /// <summary>
        /// Picks the resident the equipped item will act on. Without cycling it keeps the current
        /// target while that target stays valid, and otherwise takes the nearest. With cycling it
        /// moves to the next candidate by distance and wraps around. If the old focus is no longer
        /// a candidate, IndexOf gives -1 and (−1 + 1) % n selects the nearest.
        /// </summary>
        void RefreshFocus(bool cycle)
        {
            var owns = Owner(localResident);
            FordItem kind = owns.bag.Equipped;
            float radius = UseRadius(kind);
            if (radius == 0f) { owns.focus = null; return; }
            if (!cycle && IsValidFocus(owns.focus, radius, kind)) return;

            // itemCandidates is a shared scratch list that is cleared and refilled on every call.
            itemCandidates.Clear();
            foreach (Resident r in residents)
                if (IsValidFocus(r, radius, kind)) itemCandidates.Add(r);
            itemCandidates.Sort((a, b) => (a.at - feet).sqrMagnitude.CompareTo((b.at - feet).sqrMagnitude));

            int current = itemCandidates.IndexOf(owns.focus);
            owns.focus = itemCandidates.Count > 0 ? itemCandidates[cycle ? (current + 1) % itemCandidates.Count : 0] : null;
        }

        /// <summary>
        /// To hold items, a resident must be able to act, not be a wolf, not be the local player in
        /// mid-change of shape, and have waited at the fire under 2.8 s.
        /// </summary>
        bool CanHold(Resident person) => ResidentCanAct(person) && !ResidentIsWolf(person) &&
            !(person == localResident && ChangingShape) && person.waitAtFire < 2.8f;

        /// <summary>
        /// A resident with no pocket record counts as not fallen, not wounded and not snared.
        /// </summary>
        bool ResidentFallen(Resident p) => p != null && pocketOwners.TryGetValue(p, out var bag) && bag.lost;

        bool IsWoundedResident(Resident p) => p != null && pocketOwners.TryGetValue(p, out var bag) && bag.wounded;

        bool IsSnaredResident(Resident p) => p != null && pocketOwners.TryGetValue(p, out var bag) && bag.snareEnd > Time.timeSinceLevelLoad;

        /// <summary>
        /// A wound without patrolBleeding disables the resident. With patrolBleeding the resident
        /// can still act, only more slowly.
        /// </summary>
        bool IsIncapacitated(Resident p) => IsWoundedResident(p) && !Owner(p).patrolBleeding;

        /// <summary>
        /// Being dazzled blocks action only while more than 3.35 s of it remain. If dazzledUntil is
        /// now + 5, acting is blocked for the first 1.65 s.
        /// </summary>
        bool ResidentCanAct(Resident p) => p != null && !ResidentFallen(p) && !IsIncapacitated(p) &&
            !IsSnaredResident(p) && !IsBatFlying(p) &&
            (!pocketOwners.TryGetValue(p, out var bag) || bag.dazzledUntil - Time.timeSinceLevelLoad <= 3.35f);

        /// <summary>
        /// Multiplies speed factors: fed ×1.18, dazzled ×0.58, bleeding ×0.64. A fed, bleeding
        /// resident moves at 1.18 × 0.64 ≈ 0.755. A resident who cannot act gets 0.
        /// </summary>
        float ResidentMovementScale(Resident p)
        {
            if (!ResidentCanAct(p)) return 0f;
            if (!pocketOwners.TryGetValue(p, out var bag)) return 1f;
            float now = Time.timeSinceLevelLoad;
            return (bag.fedEnd > now ? 1.18f : 1f) *
                (bag.dazzledUntil > now ? 0.58f : 1f) * (bag.patrolBleeding ? 0.64f : 1f);
        }
        
        /// <summary>
        /// The neutral value 1 is used when there is no local resident or the satchel is not
        /// prepared.
        /// </summary>
        float SatchelMovementScale => localResident == null || !satchelReady ? 1f : ResidentMovementScale(localResident);

        int WolfRepels(Resident person) => person != null && pocketOwners.TryGetValue(person, out var bag) ? bag.repels : 0;

        /// <summary>
        /// Refuses a resident who is null, already wounded, fallen or flying. Otherwise it marks
        /// the wound and its time and calls Stow on the victim's bag. Returns whether a new wound
        /// was made.
        /// </summary>
        bool WoundResident(Resident victim)
        {
            if (victim == null || !satchelReady || IsWoundedResident(victim) || ResidentFallen(victim) || IsBatFlying(victim))
                return false;
            var owns = Owner(victim);
            owns.wounded = true;
            owns.hurtAt = Time.timeSinceLevelLoad;
            owns.bag.Stow();
            return true;
        }

        /// <summary>
        /// A lunge needs wolf form, no change of shape in progress, the ability to act, and an
        /// expired lungeReady cooldown.
        /// </summary>
        bool WolfCanLunge => satchelReady && wolfForm && !ChangingShape && ResidentCanAct(localResident) &&
            pocketOwners.TryGetValue(localResident, out var owns) && owns.lungeReady <= Time.timeSinceLevelLoad;

        /// <summary>
        /// Finds the nearest unwounded, living non-wolf within 28 units (784 = 28²) with an open
        /// path. Because the test is strict, a later resident at an equal distance replaces the
        /// earlier one.
        /// </summary>
        Resident WolfPreyNear()
        {
            if (!WolfCanLunge) return null;
            Resident best = null;
            float bestSquared = 784f;
            foreach (Resident v in residents)
            {
                if (v == localResident || IsWoundedResident(v) || ResidentFallen(v) || ResidentIsWolf(v)) continue;
                float squared = (v.at - feet).sqrMagnitude;
                if (squared > bestSquared || !OpenSegment(feet, v.at)) continue;
                best = v;
                bestSquared = squared;
            }
            return best;
        }

        bool WolfStrikeResident()
        {
            if (!WolfCanLunge) return false;
            Resident victim = WolfPreyNear();
            // The 1.2 s cooldown starts before the wound is checked, so a lunge that finds no prey
            // still uses it up (WoundResident rejects null).
            Owner(localResident).lungeReady = Time.timeSinceLevelLoad + 1.2f;
            if (!WoundResident(victim)) return false;
            // A successful strike is recorded as an attack seen by the council.
            RememberCouncilWitness(localResident, CouncilSight.Attack);
            ItemNotice(TradespersonName(victim) + " ранен · помощь до рассвета");
            return true;
        }

        /// <summary>
        /// Needs at least one bandage. The local player's own bleeding comes first, and otherwise
        /// the nearest valid bandage target within 29 units (841 = 29²) is chosen.
        /// </summary>
        Resident HurtVillagerNear()
        {
            if (!satchelReady || !ResidentCanAct(localResident) || Bag.Total(FordItem.Bandage) == 0)
                return null;

            if (Owner(localResident).patrolBleeding) return localResident;

            Resident best = null;
            float bestSquared = 841f;
            foreach (Resident candidate in residents)
            {
                if (!IsValidFocus(candidate, 29f, FordItem.Bandage)) continue;
                float squared = (feet - candidate.at).sqrMagnitude;
                if (squared >= bestSquared) continue;
                bestSquared = squared;
                best = candidate;
            }
            return best;
        }

        bool TryRescueNearby()
        {
            var victim = HurtVillagerNear();
            // The bandage is taken only after a patient is found, so a failed search costs
            // nothing.
            if (victim == null || !Bag.Take(FordItem.Bandage, 1)) return false;
            ClearWound(victim);
            ItemNotice(victim == localResident
                ? "Кровотечение остановлено"
                : "Перевязка завершена · " + TradespersonName(victim));
            return true;
        }

        /// <summary>
        /// Finds the nearest wounded resident at any range, ignoring line of sight. location stays
        /// at origin and false is returned when no one is wounded.
        /// </summary>
        bool WoundedVillagerNear(Vector2 origin, out Vector2 location)
        {
            float best = float.PositiveInfinity;
            location = origin;
            foreach (Resident r in residents)
                if (IsWoundedResident(r))
                {
                    float d = (r.at - origin).sqrMagnitude;
                    if (d >= best) continue;
                    location = r.at;
                    best = d;
                }
            return best < float.PositiveInfinity;
        }

        /// <summary>
        /// At dawn every wound still untreated becomes death: bleeding and wounded flags are
        /// cleared and lost is set, so ResidentFallen turns true.
        /// </summary>
        void SatchelDawn()
        {
            if (!satchelReady) return;
            foreach (PocketOwner owner in pocketOwners.Values)
            {
                if (!owner.wounded) continue;
                owner.wounded = owner.patrolBleeding = false;
                owner.lost = true;
            }
        }

        void ItemNotice(string message) => TellRunes(message, Time.timeSinceLevelLoad);

        /// <summary>
        /// Builds the HUD prompt in priority order: own bleeding, own wound, spectating, fallen,
        /// snared, a nearby pile, then the equipped item. The first matching state wins.
        /// </summary>
        string SatchelPrompt
        {
            get
            {
                if (!satchelReady) return null;
                if (Owner(localResident).patrolBleeding)
                {
                    if (Bag.Total(FordItem.Bandage) <= 0) return "Кровотечение · нужна повязка до рассвета";
                    return MobileTouchActive ? "Кровотечение · перевязка" : "R  Перевязать себя";
                }
                if (IsWoundedResident(localResident))
                    return "Ранение · нужна повязка до рассвета";
                if (CouncilSpectating) return "Наблюдение · F2 — следующий житель";
                if (ResidentFallen(localResident)) return "Погиб на рассвете";
                if (IsSnaredResident(localResident)) return "Путы держат ноги";

                var loose = NearestLooseItem();
                var owns = Owner(localResident);
                FordItem kind = Bag.Equipped;
                // The pickup prompt takes priority over the item-use prompt, and it is hidden in
                // wolf form because wolves cannot hold items.
                if (loose != null && !ResidentIsWolf(localResident)) return "Z  Поднять · " + ItemName(loose.kind) + " ×" + loose.count;
                if (kind == FordItem.None) return null;
                if (UseRadius(kind) > 0f)
                {
                    if (owns.focus == null) return kind == FordItem.Bandage ? "Подойдите к раненому" : "Подойдите ближе к жителю";
                    return "X  " + ItemVerb(kind) + " · " + TradespersonName(owns.focus) + "    V  Сменить цель";
                }
                return "X  " + ItemVerb(kind);
            }
        }

        /// <summary>
        /// Action label shown with X for each item kind. None and unlisted kinds give an empty
        /// string.
        /// </summary>
        static string ItemVerb(FordItem item) => item switch
        {
            FordItem.Crossbow => "Выстрелить",
            FordItem.WispSalt => "Положить метку",
            FordItem.Bandage => "Перевязать",
            FordItem.Oil => "Заправить факел",
            FordItem.Bread => "Съесть хлеб",
            FordItem.Snare => "Поставить силок",
            FordItem.Flour => "Рассыпать муку",
            FordItem.Bolt => "Нужен арбалет",
            FordItem.SunPowder => "Ослепить",
            FordItem.AshSeal => "Наложить печать",
            FordItem.MirrorCharm => "Проверить зеркало",
            _ => ""
        };

        /// <summary>
        /// HeldItemProblem returning null means nothing prevents using the held item right now.
        /// </summary>
        bool CanUseHeldItemNow => satchelReady && CanHold(localResident) && Bag.Equipped != FordItem.None &&
            HeldItemProblem(out _, out _) == null;

        /// <summary>
        /// True only when a targeted item already has a focus and at least one other valid target
        /// exists, so that cycling would change something.
        /// </summary>
        bool CanCycleItemTarget
        {
            get
            {
                if (!satchelReady || !CanHold(localResident)) return false;
                var owns = Owner(localResident);
                FordItem kind = owns.bag.Equipped;
                float radius = UseRadius(kind);
                if (radius == 0f || owns.focus == null) return false;
                foreach (Resident r in residents)
                    if (r != owns.focus && IsValidFocus(r, radius, kind)) return true;
                return false;
            }
        }

        /// <summary>
        /// Draws the guide as an open book over a dimmed screen. The left page shows the character,
        /// the craft task and its compass bearing, runes or the day, and the watch state. Three
        /// tabs select what the right page lists. The right page shows control rows, which differ
        /// between touch and keyboard and, on keyboard, between guest and host.
        /// </summary>
        void DrawHearthGuide(float w, float h)
        {
            HudFill(new Rect(0f, 0f, w, h), new Color32(26, 22, 28, 140));
            var panel = HelpWindow(w, h);
            float centreX = Mathf.Floor(panel.center.x);
            HudPanel(panel);
            Bar(panel.x + 6f, panel.y + 5f, panel.width - 12f, panel.height - 12f, FolioPaper);
            Bar(panel.x + 6f, panel.y + 6f, panel.width - 12f, 1f, HudPaper);
            Bar(panel.x + 7f, panel.yMax - 9f, panel.width - 14f, 1f, FolioRule);
            // These two bars draw the spine at the panel's centre, and the right page starts 16
            // units past it.
            Bar(centreX - 3f, panel.y + 5f, 6f, panel.height - 12f, new Color32(171, 139, 109, 255));
            Bar(centreX - 1f, panel.y + 4f, 2f, panel.height - 10f, new Color32(118, 89, 71, 255));

            // Index 6 of FaceFittings is the wolf portrait, and otherwise the player's profession
            // picks the portrait.
            DrawFitting(FaceFittings[wolfForm ? 6 : profession], panel.x + 16f, panel.y + 13f, 1);
            HudText(panel.x + 72f, panel.y + 20f, wolfForm ? MonsterTitle : CraftRole, FolioInk, 16);
            HudText(panel.x + 72f, panel.y + 36f, "Книга дозора", FolioRust, 16);
            Bar(panel.x + 17f, panel.y + 63f, panel.width / 2f - 34f, 1f, FolioRule);
            HudText(panel.x + 17f, panel.y + 75f, CraftTitle, FolioInk, 16);
            HudText(panel.x + 17f, panel.y + 96f, CraftDestination, FolioRust, 16);
            string direction = Bearing(CraftWaypoint - feet);
            HudText(panel.x + 17f, panel.y + 115f, "На компасе · " + direction, FolioInk, 16);
            var left = panel.x + 17f;
            HudText(left, panel.y + 144f, carriesWolfMark ? $"Руны   {runeCount}/3" : DayCaption(), FolioInk, 16);
            float textWidth = panel.width / 2f - 32f;
            float y = panel.y + 171f;
            if (WatchRunning || WatchFinished)
            {
                HudText(left, y, FitInk(WatchCaption, textWidth), FolioRust, 16);
                DrawWrapped(left, y + 19f, WatchObjective, textWidth, FolioInk);
            }
            else
            {
                var action = MobileTouchActive
                    ? "У верстака коснитесь знака ремесла."
                    : "G у места работы открывает ремесло.";
                DrawWrapped(left, y, action, textWidth, FolioInk);
            }

            // The third tab's label depends on touch input and whether this client is a network
            // guest.
            string[] leaves = { "Дозор", "Сумка", MobileTouchActive ? "Сход" : NetGuest ? "Комната" : "Вдвоём" };
            for (int i = 0; i < 3; i++)
            {
                var tab = LeafTab(panel, i);
                if (guideLeaf == i)
                {
                    Bar(tab.x, tab.y, tab.width, tab.height, FolioRust);
                    HudCenter(tab.center.x, tab.y + 3f, leaves[i], HudPaper);
                }
                else
                    HudCenter(tab.center.x, tab.y + 3f, leaves[i], FolioInk);
            }
            var close = HelpCloseRect(panel);
            HudText(close.x + 5f, close.y + 5f, MobileTouchActive ? "×" : "Esc", FolioRust, 16);

            float right = centreX + 16f;
            float lineY = panel.y + 50f;
            // Each row prints the key in rust and the action 15 units below it, then moves the
            // cursor down 37 units.
            void Row(string key, string verb)
            {
                HudText(right, lineY, key, FolioRust, 16);
                HudText(right, lineY + 15f, verb, FolioInk, 16);
                lineY += 37f;
            }
            // Touch layouts return here, so the keyboard rows below are never drawn on mobile.
            if (MobileTouchActive)
            {
                if (guideLeaf == 0)
                {
                    Row("Круг слева", "Вести путника");
                    Row("Стрелки справа", "Повернуть карту");
                    Row("Знаки справа", "Действия рядом с путником");
                    Row("Золотая метка", "Путь к месту работы");
                    Row("Колокол", "Сход с 14:53 до 18:00");
                }
                else if (guideLeaf == 1)
                {
                    Row("Коснуться кармана", "Достать или убрать вещь");
                    Row("Задержать палец", "Осмотреть вещь");
                    Row("Перетянуть вещь", "Переложить в другой карман");
                    Row("Тянуть за край сумки", "Оставить вещь на земле");
                    Row("Знак руки", "Подобрать вещь рядом");
                }
                else
                {
                    Row("Сеть", "Создать комнату или войти");
                    Row("Код комнаты", "Коснуться и скопировать");
                    Row("Костёр", "Коснуться строки для реплики");
                    Row("Белый камень", "Воздержаться от голоса");
                    Row("Печать", "Подтвердить свой голос");
                }
                return;
            }
            if (guideLeaf == 0)
            {
                Row("WASD  ·  Q / E", "Шагать · Повернуть карту");
                Row("Tab  ·  G", "Сменить ремесло · Работать");
                Row("F  ·  Пробел  ·  T", "Факел · Руна · Облик");
                if (NetGuest)
                {
                    Row("C", "Сход с 14:53 до 18:00");
                    Row("F4", "Открыть комнату");
                }
                else
                {
                    Row("F3   ·   C", "Дозор · Сход с 14:53 до 18:00");
                    Row("N  ·  P", "В прогулке — время и погода");
                }
                return;
            }
            if (guideLeaf == 1)
            {
                Row("1–5", "Взять в руки · Убрать");
                Row("Мышь", "Тянуть в карман или на землю");
                Row("Z  ·  B", "Поднять · Бросить одну вещь");
                Row("V  ·  X", "Выбрать цель · Применить");
                Row("R", "Перевязать раненого рядом");
            }
            else
            {
                if (NetGuest)
                {
                    Row("F4", "Участники и код комнаты");
                    Row("F3", "Хозяин начинает дозор");
                    Row("Enter", "Говорить у костра");
                    Row("1–9  ·  0", "Житель · Воздержаться");
                    Row("Enter", "Запечатать свой голос");
                }
                else
                {
                    Row("F2  ·  IJKL", "Сменить героя · Вести второго");
                    Row("H  ·  U  ·  O", "Карман · Поднять · Применить");
                    Row("Y  ·  ,", "Выбрать цель · Бросить вещь");
                    Row("F3", "Вместе вести ночной дозор");
                    Row("Shift + F3", "Один из двоих станет монстром");
                }
            }
        }

        static void DrawWrapped(float x, float y, string text, float max, Color color)
        {
            string line = "";
            foreach (string word in (text ?? "").Split(' '))
            {
                string joined = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && HudMeasure(joined, 16) > max)
                {
                    HudText(x, y, line, color, 16);
                    y += 15f;
                    line = word;
                }
                else
                    line = joined;
            }
            HudText(x, y, line, color, 16);
        }
    }
}
