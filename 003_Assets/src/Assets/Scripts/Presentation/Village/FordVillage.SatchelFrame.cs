/*
 * Drives residents, items and input each frame, and also runs the game-update page of the lobby.
 * UpdateSatchel moves non-player residents, stows items for anyone unable to hold them, freezes
 * incapacitated figures, and reads the keys for the local resident and for the second traveller.
 * It then draws held and loose items and finishes with UpdateItemEffects and DrawFocus.
 * UpdateInput and DrawUpdate share the same rectangle helpers, so click areas match the buttons
 * drawn.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Actor.Presentation
{
    public sealed partial class FordVillage : MonoBehaviour
    {
        // --- per-frame life and input ----------------------------------------
        private void UpdateSatchel(float time, float dt, bool allowInput)
        {
            if (!satchelReady) return;
            foreach (Resident p in residents)
            {
                // Only residents not driven by a player, the second traveller or the watch hunter
                // run errands.
                if (p != localResident && !IsSecondTraveller(p) && !IsWatchHunter(p))
                    WalkVillageErrand(p, time, dt);
                PocketOwner owner = Owner(p);
                if (!CanHold(p)) owner.bag.Stow();
                if (IsIncapacitated(p) || owner.lost)
                {
                    Motion pose = p.role.Find("Wounded") ?? p.role.Find("IdleSouth");
                    // A lost resident is frozen on the last frame of the pose, since length minus
                    // 0.001 stays inside the clip. An incapacitated one plays the pose from the
                    // moment it was hurt.
                    if (pose != null) SetDrawing(p.figure, pose.At(owner.lost ? pose.length - .001f : time - owner.hurtAt));
                    p.breath.enabled = false;
                    if (owner.lost) p.figure.color = new Color(.6f, .58f, .64f);
                }
            }
            RefreshFocus();
            Keyboard keys = Keyboard.current;
            if (allowInput && keys != null)
            {
                // Manual refocus with V is unavailable in vampire form.
                if (!VampireForm && keys.vKey.wasPressedThisFrame) RefreshFocus(true);
                if (keys.zKey.wasPressedThisFrame) PickUpItem();
                if (keys.xKey.wasPressedThisFrame) UseActiveItem();
                if (keys.bKey.wasPressedThisFrame) DropItemSlot(ActiveSlot);
                PollSecondPockets(keys);
            }
            foreach (Resident p in residents) DrawItemInHand(p);
            foreach (LooseItem item in looseItems)
                PoseFigure(item.ink, item.at, 4f + .5f * Mathf.Sin(time * 2f + item.at.x * .1f));
            UpdateItemEffects(time);
            DrawFocus(time);
        }

        private void PollSecondPockets(Keyboard keys)
        {
            // Numpad 1–5 selects slots 0–4. If several are pressed, the lowest one wins.
            int slot = keys.numpad1Key.wasPressedThisFrame ? 0 :
                keys.numpad2Key.wasPressedThisFrame ? 1 : keys.numpad3Key.wasPressedThisFrame ? 2 :
                keys.numpad4Key.wasPressedThisFrame ? 3 : keys.numpad5Key.wasPressedThisFrame ? 4 : -1;
            bool select = keys.hKey.wasPressedThisFrame, pick = keys.uKey.wasPressedThisFrame,
                 use = keys.oKey.wasPressedThisFrame, focus = keys.yKey.wasPressedThisFrame,
                 drop = keys.commaKey.wasPressedThisFrame;
            // Returns before entering WithSecondTraveller when none of the second player's keys
            // were pressed.
            if (slot < 0 && !select && !pick && !use && !focus && !drop) return;
            // The same actions as the main keys run inside WithSecondTraveller.
            WithSecondTraveller(delegate {
                if (slot >= 0) SelectItemSlot(slot);
                if (select && CanHold(localResident)) Bag.SelectNext();
                if (pick) PickUpItem();
                if (focus) RefreshFocus(true);
                if (use) UseActiveItem();
                if (drop) DropItemSlot(ActiveSlot);
            });
        }

        private void WalkVillageErrand(Resident p, float time, float dt)
        {
            PocketOwner layout = Owner(p);
            // A resident who cannot act stays in place and is only re-posed.
            if (!ResidentCanAct(p)) { PoseFigure(p.figure, p.at, 0f); return; }
            Vector2 toWork = layout.destination - p.at;
            // On arrival the resident waits until nextErrand. nextErrand is set when leaving, so
            // the 5–12 second wait counts from departure, not from arrival.
            if (toWork.sqrMagnitude < 1f)
            {
                if (time < layout.nextErrand) { PoseFigure(p.figure, p.at, 0f); return; }
                layout.nextErrand = time + Between(5f, 12f);
                Vector2 direction = Quaternion.Euler(0f, 0f, Between(0f, 360f)) * Vector3.right;
                // The next errand is a point 15–36 units from home in a random direction. It is
                // dropped in favour of staying put if the line to it is not open.
                Vector2 next = DropSpot(layout.home, direction, Between(15f, 36f));
                layout.destination = OpenSegment(p.at, next) ? next : p.at;
                return;
            }
            // Walks at 15 units per second with dt capped at 0.1, so at most 1.5 units per frame,
            // and never steps past the destination.
            float step = Mathf.Min(toWork.magnitude, Mathf.Min(.1f, dt) * 15f);
            Vector2 at = p.at + toWork.normalized * step;
            // A blocked step cancels the errand by making the current position the destination.
            if (!CanStand(at)) { layout.destination = p.at; return; }
            p.at = at;
            p.facing = FacingFire(ToScreen(toWork));
            // The walk animation clock advances one unit per 43 units walked.
            layout.walkingClock += step / 43f;
            Motion walk = p.role.Find("Walk" + p.facing);
            if (walk != null) SetDrawing(p.figure, walk.At(layout.walkingClock));
            PoseFigure(p.figure, p.at, 0f);
        }

        private void DrawItemInHand(Resident p)
        {
            PocketOwner owner = Owner(p);
            FordItem held = owner.bag.Equipped;
            // The hand sprite is hidden when nothing is held or the figure itself is hidden. It is
            // created on first use.
            if (held == FordItem.None || !p.figure.enabled)
            {
                if (owner.hand) owner.hand.enabled = false;
                return;
            }
            if (!owner.hand) owner.hand = Place("В руке", pocketIcons[held], p.at);
            SetDrawing(owner.hand, pocketIcons[held]);
            string facing = ReferenceEquals(p, localResident) ? heading : p.facing;
            // Facing west or north puts the item on the other side and mirrors it.
            int sign = facing == "West" || facing == "North" ? -1 : 1;
            // Only the local resident's item bobs with the gait, and only when the feet moved more
            // than 0.1 units since the last frame.
            float stride = p == localResident && (feet - previousFeet).sqrMagnitude > .01f
                ? Mathf.Sin(gaitTime * 18f) * .65f : 0f;
            // Crossbow recoil. shotReady is the shot time plus 1.5, so the value runs from 1 right
            // after firing to 0 after 0.2 seconds. At 0.1 seconds it gives (1.5-0.1-1.3)/0.2=0.5,
            // which pulls the hand in and down and tilts it.
            float wind = held == FordItem.Crossbow
                ? Mathf.Clamp01((owner.shotReady - Time.timeSinceLevelLoad - 1.3f) / .2f) : 0f;
            Vector2 hand = FromScreen(new Vector2(sign * (7f - wind * 2f), -11f - stride - wind));
            owner.hand.enabled = true;
            owner.hand.flipX = sign < 0;
            owner.hand.color = p.figure.color;
            owner.hand.transform.localScale = Vector3.one * (held == FordItem.Crossbow ? .8f : .64f);
            // Facing north puts the held item behind the figure with a depth bias of -1. Other
            // facings put it in front with 2.
            int depth = ViewDepth(p.at, facing == "North" ? -1 : 2);
            owner.hand.transform.SetLocalPositionAndRotation(
                World(p.at + hand) + DepthOffset(depth),
                upright * Quaternion.Euler(0f, 0f, sign * wind * 12f));
            owner.hand.sortingOrder = depth;
        }

        // --- game update page ------------------------------------------------
        private static Rect UpdateTab(Rect page) { return new Rect(page.xMax - 135f, page.y + 6f, 100f, 20f); }
        /// <summary>
        /// The action button sits 78 units above the page bottom, and the back row sits 50 units
        /// above it.
        /// </summary>
        private static Rect UpdateAction(Rect page) { return LobbyRow(page, page.height - 78f); }

        /// <summary>
        /// Returns true when it used the input: while the page is open, or when the tab click
        /// opened it. The page opens only when the session is idle and has no room code, and the
        /// FordGameUpdate component is added once and reused.
        /// </summary>
        private bool UpdateInput(Rect page, bool escape, bool click, Vector2 point, FordNetSession session)
        {
            if (!updatePage)
            {
                if (!session.Busy && string.IsNullOrEmpty(session.RoomCode) && click &&
                    UpdateTab(page).Contains(point))
                {
                    EditLobbyField(LobbyField.None);
                    if (!gameUpdate) gameUpdate = gameObject.AddComponent<FordGameUpdate>();
                    updatePage = true;
                    gameUpdate.Check();
                    return true;
                }
                return false;
            }
            // Escape, the back row or the × box close the page and cancel the update, except
            // during the Install stage.
            if (escape || (click && (LobbyRow(page, page.height - 50f).Contains(point) ||
                new Rect(page.xMax - 30f, page.y + 6f, 20f, 20f).Contains(point))))
            {
                if (gameUpdate.State != FordGameUpdate.Stage.Install)
                { gameUpdate.Cancel(); updatePage = false; }
            }
            else if (click && UpdateAction(page).Contains(point) && !gameUpdate.Working)
            {
                // When an update is offered, the action button downloads it. Otherwise it checks
                // again. The button is ignored while work is running.
                if (gameUpdate.State == FordGameUpdate.Stage.Offered) gameUpdate.Download();
                else gameUpdate.Check();
            }
            return true;
        }

        private void DrawUpdate(Rect page)
        {
            HudText(page.x + 13f, page.y + 9f, "Обновление игры", HudGold, 16);
            HudText(page.x + 13f, page.y + 47f, "Колокол у брода · 0.13.0", HudPaper, 16);
            DrawWrapped(page.x + 13f, page.y + 78f, gameUpdate.Message, page.width - 26f, HudMuted);
            // The progress bar appears only while downloading. Percent runs 0–100 and is scaled by
            // 0.01 to get the bar width.
            if (gameUpdate.State == FordGameUpdate.Stage.Download)
            {
                float w = page.width - 26f;
                Bar(page.x + 13f, page.y + 143f, w, 4f, HudSocket);
                Bar(page.x + 13f, page.y + 143f, w * gameUpdate.Percent * .01f, 4f, HudGold);
                HudText(page.x + 13f, page.y + 151f, gameUpdate.Percent + "%", HudPaper, 16);
            }
            if (!gameUpdate.Working)
                LobbyButton(UpdateAction(page), gameUpdate.State == FordGameUpdate.Stage.Offered
                    ? "Скачать и перезапустить" : "Проверить снова");
            // The close and back buttons are hidden during Install, matching UpdateInput, which
            // ignores them then. The back button is labelled as cancel while work is running.
            if (gameUpdate.State != FordGameUpdate.Stage.Install)
            {
                LobbyButton(new Rect(page.xMax - 30f, page.y + 6f, 20f, 20f), "×");
                LobbyButton(LobbyRow(page, page.height - 50f), gameUpdate.Working ? "Отменить" : "Назад");
            }
        }
    }
}
