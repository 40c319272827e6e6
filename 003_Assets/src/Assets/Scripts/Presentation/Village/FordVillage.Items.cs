/*
 * Checks and applies the local resident's equipped item. HeldItemProblem returns a message saying
 * why the item cannot be used, or null, and hands back the torch or snare spot it found.
 * UseActiveItem refreshes the focus, runs that check, and either shows the message or applies the
 * effect through the item-effect helpers before consuming one item.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Actor.Presentation
{
    public sealed partial class FordVillage : MonoBehaviour
    {
        // Reason the active item cannot be used, and any target it needs.
        private string HeldItemProblem(out Fixture torch, out Vector2 snareAt)
        {
            // Both outs are set first so every early return leaves them defined.
            torch = null;
            snareAt = default;
            PocketOwner p = Owner(localResident);
            FordItem held = p.bag.Equipped;
            float radius = UseRadius(held);
            float now = Time.timeSinceLevelLoad;
            // A positive UseRadius means the item needs a valid focus within that radius. A
            // bandage is the exception when the user is bleeding, because it then heals the user.
            bool targeted = radius > 0f;
            if (targeted && !IsValidFocus(p.focus, radius, held) &&
                !(held == FordItem.Bandage && p.patrolBleeding))
                return held == FordItem.Bandage ? "Рядом нет раненого" : "Нужна цель в пределах видимости";
            switch (held)
            {
                case FordItem.Oil:
                    {
                        // Picks the nearest unlit torch within 34 units, comparing squared
                        // distances so no square roots are taken.
                        float best = 34f * 34f;
                        foreach (Fixture f in torches)
                            if (!f.lit && ((Vector2)f.position - feet).sqrMagnitude <= best)
                            { best = ((Vector2)f.position - feet).sqrMagnitude; torch = f; }
                        return torch == null ? "Подойдите к погасшему факелу" : null;
                    }
                case FordItem.Bread:
                    return p.fedEnd > now ? "Хлеб ещё греет" : null;
                case FordItem.Crossbow:
                    // shotReady is set 1.5 seconds after each shot. Until then the crossbow is
                    // reloading.
                    if (p.shotReady > now) return "Арбалет взводится";
                    // A shot needs at least one bolt in the bag. UseActiveItem spends the bolt
                    // rather than the crossbow.
                    if (Bag.Total(FordItem.Bolt) == 0) return "Нужен хотя бы один болт";
                    return IsSnaredResident(p.focus) || IsWoundedResident(p.focus) ? "Цель уже обездвижена" : null;
                case FordItem.Snare:
                    // The snare spot lies 17 units ahead. It is refused when another snare lies
                    // within 14 units of it.
                    snareAt = DropSpot(feet, worldHeading, 17f);
                    foreach (WatchSnare o in watchSnares)
                        if ((o.at - snareAt).sqrMagnitude < 14f * 14f) return "Рядом уже есть силок";
                    return null;
                case FordItem.Bolt: return "Выберите арбалет для выстрела";
                case FordItem.Resin:
                case FordItem.Cloth:
                case FordItem.Copper:
                case FordItem.Glass:
                // Raw materials cannot be used directly.
                case FordItem.SilverDust: return "Сырьё для мастерской";
                case FordItem.SunPowder: return Owner(p.focus).dazzledUntil > now ? "Цель уже ослеплена" : null;
                // Items with no case here, such as salt, ash seal, mirror charm and flour, need
                // only the focus check above.
                default: return null;
            }
        }

        private void UseActiveItem()
        {
            if (!CanHold(localResident)) return;
            // The focus is refreshed before checking so that validation sees the current target.
            RefreshFocus();
            PocketOwner p = Owner(localResident);
            FordItem held = p.bag.Equipped;
            float now = Time.timeSinceLevelLoad;
            string blocked = HeldItemProblem(out Fixture torch, out Vector2 snareAt);
            if (blocked != null) { ItemNotice(blocked); return; }
            switch (held)
            {
                case FordItem.Oil:
                    SetTorchLit(torch, true);
                    ItemNotice("Масло вспыхнуло в чаше");
                    break;
                case FordItem.Bread:
                    p.fedEnd = now + BreadSeconds;
                    ItemNotice("Сытный шаг · на время вы быстрее");
                    break;
                case FordItem.WispSalt:
                    PlaceMark(p.focus, localResident, held, now, SaltSeconds);
                    ItemNotice("Соль взяла след · " + TradespersonName(p.focus));
                    break;
                case FordItem.SunPowder:
                    Owner(p.focus).dazzledUntil = now + SunSlowSeconds;
                    ItemNotice("Солнечный прах ослепил цель");
                    break;
                case FordItem.AshSeal:
                    {
                        PocketOwner mark = Owner(p.focus);
                        // The ash seal marks the target lost, clears its wound state, stows its
                        // item, and then checks whether the watch has won.
                        mark.lost = true; mark.wounded = mark.patrolBleeding = false;
                        mark.hurtAt = now; mark.bag.Stow();
                        ItemNotice("Пепельная печать погасила жизнь");
                        CheckWatchVictory();
                    }
                    break;
                case FordItem.MirrorCharm:
                    ItemNotice(IsMarkedMonster(p.focus) ? (vampireNight ? "Зеркало · след вампира" : "Зеркало · след оборотня") : "Зеркало · человеческое отражение");
                    break;
                case FordItem.Bandage:
                    // The bandage heals the focus when it is in range, and otherwise the user,
                    // matching the exemption in HeldItemProblem.
                    Resident healed = IsValidFocus(p.focus, UseRadius(FordItem.Bandage), held) ? p.focus : localResident;
                    ClearWound(healed);
                    Motion bandage = localResident.role.Find("Rescue"); if (bandage != null) { action = bandage; actionStart = now; }
                    ItemNotice("Кровь остановлена · " + TradespersonName(healed));
                    break;
                case FordItem.Crossbow:
                    {
                    // Firing consumes a bolt, not the crossbow. The case returns early, skipping
                    // the Bag.Take(held) at the end.
                    Bag.Take(FordItem.Bolt, 1);
                    p.shotReady = now + 1.5f;
                    Vector2 toTarget = p.focus.at - feet;
                    // Turns the shooter toward the target, unless both stand on the same point.
                    if (toTarget.sqrMagnitude > 0f) { worldHeading = toTarget.normalized; heading = FacingFire(ToScreen(toTarget)); }
                    ShootBolt(localResident, p.focus, now);
                    ItemNotice("Болт выпущен · " + TradespersonName(p.focus));
                    return;
                    }
                case FordItem.Snare:
                    LayWatchSnare(snareAt, localResident, now);
                    ItemNotice("Силок поставлен");
                    break;
                case FordItem.Flour:
                    SprinkleFlour(DropSpot(feet, worldHeading, 13f), localResident, now);
                    ItemNotice("Мука покажет следы на дороге");
                    break;
                case FordItem.Bolt:
                case FordItem.Resin:
                case FordItem.Cloth:
                case FordItem.Copper:
                case FordItem.Glass:
                case FordItem.SilverDust:
                // Unusable items return without consuming anything.
                default:
                    return;
            }
            // Each successful use consumes one of the held item, then refreshes the focus because
            // the target's state may have changed.
            Bag.Take(held, 1);
            RefreshFocus();
        }
    }
}
