/*
 * Runs the village's watch hunter each frame and draws the workshop crafting panel.
 * StepWatchHunter decides the hunter's form and goal: after collecting three runes while the moon
 * is up it becomes a wolf and stalks residents, otherwise it walks to charged stones. MoveHunter
 * and PlanHunterRoute share hunterPath, hunterWaypoint, hunterDestination and hunterRepath, so a
 * grid route found by breadth-first search is walked one waypoint at a time and replanned on a
 * cooldown. DrawCraftGame scales a 466-wide board into the HUD and sends drawing to one routine
 * per trade; WorkPanelButton inverts that same transform for hit-testing. OnEnable rebuilds the
 * village when the drawing library is empty.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Actor.Presentation
{
    public sealed partial class FordVillage : MonoBehaviour
    {
        /// <summary>
        /// Per-frame hunter update. hunterMoving is cleared first and only MoveHunter sets it
        /// again, so the pose chosen at the end reflects whether this frame actually moved.
        /// </summary>
        void StepWatchHunter(float time, float dt)
        {
            Resident home = watchHunter;
            hunterMoving = false;
            if (!ResidentCanAct(home)) return;
            // The change to wolf needs all three conditions at once. Clearing the path and zeroing
            // hunterRepath lets the next move replan at once, because a wolf's goals differ from a
            // villager's.
            if (!hunterIsWolf && hunterRunes >= 3 && MoonIsUp)
            {
                RememberCouncilWitness(home, CouncilSight.Change);
                hunterIsWolf = true;
                hunterTransform = time;
                hunterRepath = 0f;
                hunterPath.Clear();
            }
            string facing = FacingFire(ToScreen(hunterDirection));
            Motion reveal = hunterCivilian.Find("Transform");
            bool held = false;
            Vector2 goal = home.at;
            bool changingFigure = hunterIsWolf || NetAuthority;
            // While the reveal clip is still playing the frame only draws the morph and returns.
            // With NetAuthority set the branch also runs in villager form, and the progress is
            // then played backwards (1 - progress).
            if (changingFigure && time - hunterTransform < reveal.length)
            {
                // Max guards against a negative elapsed time when hunterTransform lies ahead of
                // time. Example: a clip 2 s long, 0.5 s in, gives 0.25 progress.
                float fresh = Mathf.Max(0f, time - hunterTransform);
                home.facing = facing;
                float remaining = Mathf.Clamp01(fresh / reveal.length);
                DrawMonsterMorph(home, hunterCivilian, hunterIsWolf ? remaining : 1f - remaining, time);
                return;
            }
            if (hunterIsWolf)
            {
                Resident quarry = null;
                float distance = float.PositiveInfinity;
                // Nearest-prey search on squared distance. It skips the hunter itself, fallen or
                // wounded residents, and anyone standing where HeatAt returns something.
                foreach (Resident other in residents)
                {
                    if (other == home || ResidentFallen(other) || IsWoundedResident(other) || HeatAt(other.at) != null) continue;
                    float range = (other.at - home.at).sqrMagnitude;
                    if (range < distance)
                    {
                        distance = range;
                        quarry = other;
                    }
                }
                if (quarry != null)
                {
                    // When HuntFromRoost handles the quarry it owns the whole frame, and the usual
                    // move and draw steps are skipped.
                    if (HuntFromRoost(home, quarry, time)) return;
                    goal = quarry.at;
                    // 324 is 18 squared, so the hunter only moves while the prey is more than 18
                    // units away. The strike range is 22 units (484 = 22 squared).
                    held = distance > 324f;
                    // The strike also needs the cooldown to have passed, a clear line, and
                    // WoundResident to succeed. The order puts the side effect of WoundResident
                    // last, so it only runs once every cheaper check has passed.
                    if (distance <= 484f && time >= hunterStrike && OpenSegment(home.at, goal) &&
                        WoundResident(quarry))
                    {
                        RememberCouncilWitness(home, CouncilSight.Attack);
                        hunterDirection = (goal - home.at).normalized;
                        // A landed strike starts a 12-second cooldown. hunterLastLunge drives the
                        // 0.55-second lunge pose further down.
                        hunterStrike = time + 12f;
                        hunterLastLunge = time;
                        TellRunes("В темноте раздался крик · рану нужно перевязать до рассвета", time);
                    }
                }
            }
            else if (hunterRunes < 3)
            {
                int nearest = -1;
                float distance = float.PositiveInfinity;
                // stones and wildMap.sites are indexed together: stones[i] describes the site at
                // wildMap.sites[i].
                for (int i = 0; i < stones.Count; i++)
                {
                    if (stones[i].phase != StonePhase.Charged) continue;
                    float range = (wildMap.sites[i].Point - home.at).sqrMagnitude;
                    if (range < distance)
                    {
                        distance = range;
                        nearest = i;
                    }
                }
                if (nearest >= 0)
                {
                    goal = wildMap.sites[nearest].Point;
                    // 841 is 29 squared. Inside 29 units the stone is spent on the spot and the
                    // hunter does not move this frame; farther out it walks toward the stone.
                    held = distance > 841f;
                    if (!held)
                    {
                        stones[nearest].phase = StonePhase.Spent;
                        stones[nearest].since = time;
                        hunterRunes++;
                        RememberCouncilWitness(home, CouncilSight.Rune);
                        hunterRepath = 0f;
                    }
                }
            }
            // Despite its name, held is true exactly when the goal is still out of reach, so this
            // is the only place the hunter moves.
            if (held) MoveHunter(goal, time, dt);
            Drawing clothes = hunterIsWolf ? library[MonsterDrawingName] : hunterCivilian;
            home.role = clothes;
            // The seasonal drawing is looked up by the role drawing's name plus "Winter", so every
            // role drawing needs a matching winter entry in library.
            home.winter = library[clothes.name + "Winter"];
            facing = home.facing = FacingFire(ToScreen(hunterDirection));
            bool strike = hunterIsWolf && time - hunterLastLunge < 0.55f;
            string pose = strike ? "Lunge" : hunterMoving ? (hunterIsWolf ? "Run" : "Walk") : "Idle";
            // Animation time depends on the pose. A lunge plays from the moment of the strike,
            // walking and running use the accumulated stride distance hunterGait so the feet match
            // the ground covered, and idle uses the clock.
            SetDrawing(home.figure, clothes.Find(pose + facing).At(strike ? time - hunterLastLunge :
                hunterMoving ? hunterGait : time));
            PoseFigure(home.figure, home.at, 0f, 0);
        }

        /// <summary>
        /// Moves the hunter one step toward target. It goes straight there when the target is under
        /// 90 units away (8100 = 90 squared) with an open segment; otherwise it follows waypoints
        /// from PlanHunterRoute.
        /// </summary>
        void MoveHunter(Vector2 target, float time, float dt)
        {
            Vector2 from = watchHunter.at;
            Vector2 next;
            if ((target - from).sqrMagnitude < 8100f && OpenSegment(from, target)) next = target;
            else
            {
                // The route is replanned at most once per 0.55 s, and only when the path is used
                // up or the target has drifted more than 18 units from the planned destination.
                if (time >= hunterRepath && (hunterWaypoint >= hunterPath.Count ||
                    (target - hunterDestination).sqrMagnitude > 324f))
                {
                    PlanHunterRoute(from, target);
                    hunterRepath = time + 0.55f;
                }
                // An empty path (no reachable start node) leaves the hunter standing this frame.
                if (hunterWaypoint >= hunterPath.Count) return;
                next = hunterPath[hunterWaypoint];
            }
            // Speed in units per second, 90 as a wolf and 68 otherwise, scaled per resident. dt is
            // capped at 0.1 so a stalled frame cannot teleport the hunter. Example: wolf, scale 1,
            // dt 0.016 gives a step of 1.44 units.
            float reach = (hunterIsWolf ? 90f : 68f) * ResidentMovementScale(watchHunter);
            Vector2 moved = WalkOnPaths(from, Vector2.ClampMagnitude(next - from, reach * Mathf.Min(0.1f, dt)));
            // A waypoint counts as reached within 1 unit. If WalkOnPaths barely moved the hunter
            // (under about 0.03 units), the path is marked used up so the next call can plan a new
            // route.
            if ((next - moved).sqrMagnitude < 1f) hunterWaypoint++;
            else if ((moved - from).sqrMagnitude < 0.001f) hunterWaypoint = hunterPath.Count;
            if (moved == from) return;
            hunterDirection = (moved - from).normalized;
            // hunterGait advances by distance over stride length, 94 for the wolf and 78
            // otherwise, and this feeds the walk and run frame timing.
            hunterGait += Vector2.Distance(from, moved) / (hunterIsWolf ? 94 : 78);
            watchHunter.at = moved;
            hunterMoving = true;
        }

        /// <summary>
        /// Breadth-first search over the trail grid, where a node index is x + y * trailWidth. If
        /// the target can't be reached, hunterPath ends at the reached node closest to the target,
        /// so the hunter still gets as near as it can.
        /// </summary>
        void PlanHunterRoute(Vector2 from, Vector2 to)
        {
            hunterDestination = to;
            hunterWaypoint = 0;
            hunterPath.Clear();
            int firstPoint = Node(from);
            int firstX = firstPoint % trailWidth;
            int firstY = firstPoint / trailWidth;
            float nearest = float.PositiveInfinity;
            int start = -1;
            // The start node is the nearest open node within a 7x7 block around from that has a
            // clear segment to it. If none qualifies the method returns with an empty path.
            for (int y = -3; y <= 3; y++) for (int x = -3; x <= 3; x++)
            {
                if (!OpenNode(firstX + x, firstY + y)) continue;
                int candidate = firstX + x + (firstY + y) * trailWidth;
                Vector2 point = TrailPoint(candidate);
                float range = (from - point).sqrMagnitude;
                if (range < nearest && OpenSegment(from, point))
                {
                    start = candidate;
                    nearest = range;
                }
            }
            if (start < 0) return;
            int goal = Node(to);
            int front = 0;
            int back = 1;
            int best = start;
            float bestDistance = (TrailPoint(start) - to).sqrMagnitude;
            // queue, parentNode and visited are preallocated arrays that are reused between
            // searches. Raising searchId makes every old visited mark stale without clearing the
            // array.
            queue[0] = start;
            parentNode[start] = -1;
            visited[start] = ++searchId;
            while (front < back)
            {
                int at = queue[front++];
                int x = at % trailWidth;
                int y = at / trailWidth;
                // Search stops at the goal node or at any node within 9 units of the target (81 =
                // 9 squared).
                if (at == goal || (TrailPoint(at) - to).sqrMagnitude < 81f)
                {
                    best = at;
                    break;
                }
                foreach (Vector2Int step in TrailSteps)
                {
                    int nextX = x + step.x;
                    int nextY = y + step.y;
                    if (!OpenNode(nextX, nextY)) continue;
                    // A diagonal step is allowed only when both orthogonal neighbours are open, so
                    // the path never cuts a blocked corner.
                    if (step.x != 0 && step.y != 0 &&
                        (!OpenNode(nextX, y) || !OpenNode(x, nextY))) continue;
                    int next = nextX + nextY * trailWidth;
                    if (visited[next] == searchId) continue;
                    // A node is stamped visited before the blocker tests, so a blocked node is
                    // rejected once per search rather than being tested again from each neighbour.
                    visited[next] = searchId;
                    Vector2 point = TrailPoint(next);
                    if (AltarBlocks(point) || CraftBridgeGap(point) || CouncilWorldBlocks(point)) continue;
                    queue[back++] = next;
                    parentNode[next] = at;
                    float range = (point - to).sqrMagnitude;
                    if (range < bestDistance)
                    {
                        bestDistance = range;
                        best = next;
                    }
                }
            }
            // Walks the parent links from best back to the start node, whose parent is -1, and
            // then reverses the list. The first waypoint is the start node itself.
            for (int i = best; i >= 0; i = parentNode[i]) hunterPath.Add(TrailPoint(i));
            hunterPath.Reverse();
        }

        /// <summary>
        /// Button rectangles are in unscaled panel coordinates. On touch screens they are larger,
        /// and WorkPanelButton tests the same rectangles.
        /// </summary>
        static Rect WorkHelpButton => MobileTouchActive ? new Rect(380f, 5f, 36f, 36f) :
            new Rect(386f, 11f, 32f, 25f);
        static Rect WorkCloseButton => MobileTouchActive ? new Rect(424f, 5f, 36f, 36f) :
            new Rect(430f, 11f, 26f, 25f);

        /// <summary>
        /// On touch screens 52 units at the bottom are kept free, so the board fits above them.
        /// </summary>
        static float WorkAreaHeight(float height) => MobileTouchActive ? height - 52f : height;

        /// <summary>
        /// Scale that fits the 466-wide board, with a 12-unit margin, into the available area, and
        /// never goes above 1. The board is 35 taller when desktop help is shown. Example: a width
        /// of 400 gives 388/466, about 0.83.
        /// </summary>
        float WorkPanelScale(float width, float height) => Mathf.Min(1f, Mathf.Min((width - 12f) / 466f,
            (WorkAreaHeight(height) - 12f) / (BoardHeight + (work.workHelp && !MobileTouchActive ? 35 : 0))));

        /// <summary>
        /// Returns 2 for the close button, 1 for help and 0 otherwise. The mouse point is moved
        /// into panel space by subtracting the same rounded offset DrawCraftGame uses and dividing
        /// by the scale, so both places must stay in step.
        /// </summary>
        int WorkPanelButton()
        {
            float width = HudSurface.width / HudScale;
            float height = HudSurface.height / HudScale;
            float scale = WorkPanelScale(width, height);
            Vector2 mouse = HudPoint(Mouse.current.position.ReadValue(), HudScale);
            mouse = (mouse - new Vector2(Mathf.Round((width - 466f * scale) / 2f),
                Mathf.Round((WorkAreaHeight(height) -
                (BoardHeight + (work.workHelp && !MobileTouchActive ? 35 : 0)) * scale) / 2f))) / scale;
            return WorkCloseButton.Contains(mouse) ? 2 : WorkHelpButton.Contains(mouse) ? 1 : 0;
        }

        /// <summary>
        /// In linear colour space the texture with the "Linear" suffix is loaded instead.
        /// </summary>
        Texture2D WorkshopTexture(string name) => Resources.Load<Texture2D>(HearthArt + name +
            (QualitySettings.activeColorSpace == ColorSpace.Linear ? "Linear" : ""));

        void DrawCraftGame(float width, float height)
        {
            // Nothing is drawn without an active bench. Both textures are loaded once, when the
            // first is still missing.
            if (work.bench == null) return;
            if (!workInstruments)
            {
                workInstruments = WorkshopTexture("Workshop");
                workbenches = WorkshopTexture("Workbenches");
            }
            int boardHeight = BoardHeight + (work.workHelp && !MobileTouchActive ? 35 : 0);
            // The HUD matrix is saved and restored at the end, so everything between is drawn in
            // unscaled 466-wide panel coordinates and centred on screen.
            Matrix4x4 original = GUI.matrix;
            float scale = WorkPanelScale(width, height);
            GUI.matrix = original * Matrix4x4.TRS(new Vector3(Mathf.Round((width - 466f * scale) / 2f),
                Mathf.Round((WorkAreaHeight(height) - boardHeight * scale) / 2f), 0f),
                Quaternion.identity, new Vector3(scale, scale, 1f));
            HudPanel(new Rect(0, 0, 466, boardHeight));
            WorkInk(ToolCells[work.bench.trade], 12, 6, 1, Color.white);
            HudText(49, 16, WorkTitles[work.bench.trade], HudPaper, 16);
            DrawYield();
            if (MobileTouchActive)
            {
                LobbyButton(WorkHelpButton, "?", true);
                LobbyButton(WorkCloseButton, "×", true);
            }
            else
            {
                WorkKey(WorkHelpButton.x, 14, "?");
                WorkKey(WorkCloseButton.x, 14, "Esc");
            }
            GUI.BeginGroup(new Rect(13, 43f, 440, 112));
            // The workbench texture holds six strips stacked vertically. Because UV y starts at
            // the bottom, trade t takes the strip starting at (5 - t) / 6, which puts trade 0 at
            // the top.
            GUI.DrawTextureWithTexCoords(new Rect(0f, 0f, 440f, 112f), workbenches,
                new Rect(0f, (5 - work.bench.trade) / 6f, 1f, 1f / 6f), true);
            switch (work.bench.trade)
            {
                case LampTrade: DrawOilMeasure(); break;
                case BakeTrade: DrawLoaves(); break;
                case HealTrade: DrawApothecary(); break;
                case MillTrade: DrawSluice(); break;
                case HuntTrade: DrawBellRopes(); break;
                case BridgeTrade: DrawTenons(); break;
            }
            // The hint sits right-aligned in a dark box near the bottom of the bench area.
            if (!string.IsNullOrEmpty(work.workHint))
            {
                float hintWidth = HudMeasure(work.workHint, 16) + 12f;
                HudFill(new Rect(435f - hintWidth, 94f, hintWidth, 15f), HudInk);
                HudText(440f - hintWidth, 94, work.workHint, HudGold, 12);
            }
            GUI.EndGroup();
            // On touch screens a single text line takes the place of the key legend, and it shows
            // either the benefit or the instructions depending on workHelp.
            if (MobileTouchActive) HudText(17, 167, work.workHelp ? WorkBenefit() : Instructions[work.bench.trade], HudPaper, 16);
            else DrawWorkKeys();
            if (work.workHelp && !MobileTouchActive)
            {
                HudFill(new Rect(14f, 190f, 438f, 1f), WorkPlank);
                HudText(16, 194, Instructions[work.bench.trade], HudPaper, 16);
                HudText(16, 212, WorkBenefit(), HudMuted, 12);
            }
            GUI.matrix = original;
        }

        /// <summary>
        /// Draws the product icon in the header. The default arm covers the bridge bench and picks
        /// a crossbow or a snare from timberBow. Healing also shows salt, and the crossbow job also
        /// shows bolts.
        /// </summary>
        void DrawYield()
        {
            FordItem product = work.bench.trade switch
            {
                LampTrade => FordItem.Oil,
                BakeTrade => FordItem.Bread,
                HealTrade => FordItem.Bandage,
                MillTrade => FordItem.Flour,
                HuntTrade => FordItem.WispSalt,
                _ => work.timberBow ? FordItem.Crossbow : FordItem.Snare
            };
            HudIcon(322, 11, product, 1);
            if (work.bench.trade == HealTrade) HudIcon(347, 11, FordItem.WispSalt, 1);
            else if (work.bench.trade == BridgeTrade && work.timberBow) HudIcon(347, 11, FordItem.Bolt, 1);
        }

        /// <summary>
        /// Draws a key cap at least 18 wide with the label centred, and returns its right edge so
        /// callers can chain items along a row.
        /// </summary>
        static float WorkKey(float x, float y, string key)
        {
            float width = Mathf.Max(18f, HudMeasure(key, 16) + 8f);
            HudFill(new Rect(x, y, width, 17f), WorkPlank);
            HudFill(new Rect(x + 1f, y, width - 2f, 14f), WorkCarve);
            HudText(x + (width - HudMeasure(key, 16)) / 2f, y, key, HudPaper, 12);
            return x + width;
        }

        /// <summary>
        /// Draws a key cap and its action text on the legend row at y 167, and returns the x where
        /// the next pair should start (6 units after the key, 14 after the text).
        /// </summary>
        static float KeyAction(float x, string key, string action)
        {
            float stop = WorkKey(x, 167, key) + 6f;
            HudText(stop, 167, action, HudMuted, 16);
            return stop + HudMeasure(action, 16) + 14f;
        }

        void DrawWorkKeys()
        {
            float x = 17f;
            switch (work.bench.trade)
            {
                case LampTrade:
                    KeyAction(x, "Пробел", "держать кран");
                    break;
                case BakeTrade:
                    x = KeyAction(x, "WASD", "надрез");
                    KeyAction(x, "Backspace", "назад");
                    break;
                case HealTrade:
                    x = KeyAction(x, "A D", "сбор");
                    x = KeyAction(x, "Пробел", "в ступку");
                    KeyAction(x, "Backspace", "убрать");
                    break;
                case MillTrade:
                    KeyAction(x, "A D", "затвор");
                    break;
                case HuntTrade:
                    x = KeyAction(x, "A S D", "звон");
                    KeyAction(x, "Пробел", "послушать");
                    break;
                case BridgeTrade:
                    x = KeyAction(x, "A D", "сдвиг");
                    x = KeyAction(x, "Пробел", "посадить");
                    KeyAction(x, "Q E", "заказ");
                    break;
            }
        }

        /// <summary>
        /// The baking message depends on whether flour is held in the bench or in the inventory.
        /// The final arm covers the bridge bench and first checks whether the bridge has been
        /// mended.
        /// </summary>
        string WorkBenefit() => work.bench.trade switch
        {
            LampTrade => "Ближайший потухший дозорный факел получит масло.",
            BakeTrade => work.bench.flour > 0 || ItemCount(FordItem.Flour) > 0 ?
                "Мука в запасе. Печь даст три каравая." : "Один каравай себе, второй жителю у печи.",
            HealTrade => "Соль проявит следы. Перевязь поможет раненому.",
            MillTrade => "Часть помола отправится в деревенскую пекарню.",
            HuntTrade => "Звон на время отметит на компасе раненого или руну.",
            _ => !bridgeMended ? "Первая вязка вернёт настил северному мосту." :
                work.timberBow ? "За работу выдадут арбалет с болтами." : "За работу выдадут силки."
        };

        /// <summary>
        /// workInstruments is a 4x4 atlas of 32-pixel cells. Cell n takes column n % 4 and row n /
        /// 4 from the top, with the row flipped for bottom-origin UVs. Example: cell 6 maps to UV
        /// (0.5, 0.5). GUI.color is restored afterwards.
        /// </summary>
        void WorkInk(int cell, float x, float y, int scale, Color tint)
        {
            Color old = GUI.color;
            GUI.color = HudPigment(tint);
            GUI.DrawTextureWithTexCoords(new Rect(x, y, 32f * scale, 32f * scale), workInstruments,
                new Rect(cell % 4 * 0.25f, (3 - cell / 4) * 0.25f, 0.25f, 0.25f), true);
            GUI.color = old;
        }

        /// <summary>
        /// Draws a 6-tall track with a 3-tall fill whose width is clamped and floored. Example:
        /// width 48 and value 0.5 fill 24 pixels.
        /// </summary>
        static void WorkBar(float x, float y, float width, float value, Color color)
        {
            HudFill(new Rect(x, y, width, 6), WorkCarve);
            HudFill(new Rect(x, y, width, 1), WorkPlank);
            HudFill(new Rect(x, y + 2, Mathf.Floor(width * Mathf.Clamp01(value)), 3), color);
        }

        void DrawOilMeasure()
        {
            WorkInk(0, 42f, -2, 2, Color.white);
            int bottom = 91;
            int height = 49;
            int x = 78;
            // oilMark and measure are fractions of the 49-pixel column whose bottom sits at y 91.
            // The target line is drawn at the mark's height.
            int line = bottom - Mathf.RoundToInt(work.oilMark * height);
            HudFill(new Rect(x - 4, 37, 41, 2), HudMuted);
            HudFill(new Rect(x - 2, 39, 2, 52), WorkBronze);
            HudFill(new Rect(x + 32, 39, 2, 52), WorkBronze);
            HudFill(new Rect(x, 90f, 32, 3), WorkBronze);
            int filled = Mathf.RoundToInt(height * work.measure);
            HudFill(new Rect(x, bottom - filled, 32, filled), WorkHoney);
            if (filled > 0) HudFill(new Rect(x, bottom - filled, 32, 2), HudGold);
            if (work.pouring)
            {
                // The drip pattern shifts by one pixel each 1/45 s and wraps every 8, so the
                // dashes seem to fall.
                int drip = (int)(work.workAge * 45f) % 8;
                for (int y = 39 + drip; y < bottom - filled; y += 8) HudFill(new Rect(x + 16, y, 2, 4), HudGold);
            }
            HudFill(new Rect(x + 26, line, 18f, 2), HudGold);
            HudFill(new Rect(x + 36, line - 2, 6, 6), HudGold);
            // Two wicks. Those below work.stage are already lit and flicker, and the current one
            // is underlined in gold.
            for (int i = 0; i < 2; i++)
            {
                int wick = 216 + i * 72;
                WorkInk(8, wick, 17, 2, i == work.stage ? Color.white : new Color(0.78f, 0.75f, 0.69f));
                if (i < work.stage)
                {
                    int flame = 6 + (int)(work.workAge * 4f) % 3;
                    HudFill(new Rect(wick + 28, 54 - flame, 6, flame), WorkHoney);
                    HudFill(new Rect(wick + 30, 53 - flame / 2, 2, flame / 2), HudPaper);
                }
                if (i == work.stage) HudFill(new Rect(wick + 16, 83, 32, 2), HudGold);
            }
        }

        void DrawLoaves()
        {
            for (int panel = 0; panel < 2; panel++)
            {
                int left = panel == 0 ? 41 : 244;
                WorkInk(panel == 0 ? 14 : 1, left, 3, 3, Color.white);
                // Panel 0 shows the target pattern up to cutLength, and panel 1 shows the player's
                // cut up to cutCount. Both read cells[count - 1], so each count must be at least
                // 1.
                int[] cells = panel == 0 ? work.pattern : work.cut;
                int count = panel == 0 ? work.cutLength : work.cutCount;
                int originX = left + 35;
                int originY = 35;
                int pitch = 13;
                for (int cell = 0; cell < 9; cell++)
                    HudFill(new Rect(originX + cell % 3 * pitch, originY + cell / 3 * pitch, 2, 2), WorkPlank);
                // Each step between two grid cells is drawn as the rectangle spanning both dots.
                // Cell c sits at column c % 3 and row c / 3, 13 pixels apart, so cell 5 lands at
                // (originX + 26, 48).
                for (int at = 1; at < count; at++)
                {
                    int previous = cells[at - 1];
                    int current = cells[at];
                    int x1 = originX + previous % 3 * pitch;
                    int x2 = originX + current % 3 * pitch;
                    int y1 = originY + previous / 3 * pitch;
                    int y2 = originY + current / 3 * pitch;
                    HudFill(new Rect(Mathf.Min(x1, x2), Mathf.Min(y1, y2), Mathf.Abs(x1 - x2) + 2,
                        Mathf.Abs(y1 - y2) + 2), WorkCarve);
                }
                int first = cells[0];
                int last = cells[count - 1];
                HudFill(new Rect(originX + first % 3 * pitch - 2, originY + first / 3 * pitch - 2, 6, 6), HudPaper);
                HudFill(new Rect(originX + last % 3 * pitch - 1, originY + last / 3 * pitch - 1, 4, 4),
                    panel == 0 ? HudGold : HudJade);
                // The knife icon is drawn over the last point of the player's cut only.
                if (panel == 1) WorkInk(9, originX + last % 3 * pitch - 2, originY + last / 3 * pitch - 23, 1, Color.white);
            }
        }

        void DrawApothecary()
        {
            for (int cell = 0; cell < 3; cell++)
            {
                int x = 8 + cell * 95;
                if (cell == work.choice)
                {
                    HudFill(new Rect(x, 2, 88, 1), WorkBronze);
                    HudFill(new Rect(x, 2, 1, 68), WorkBronze);
                    HudFill(new Rect(x + 87, 2, 1, 68), WorkBronze);
                    HudFill(new Rect(x, 69, 88, 2), HudGold);
                }
                WorkInk(2 + cell, x + 10, 5, 2, Color.white);
                HudText(x + 13, 73, HerbNames[cell], cell == work.choice ? HudPaper : HudMuted, 12);
                // One notch is drawn per herb, up to the larger of the wanted and gathered counts.
                // Wanted slots have a bronze frame, and gathered herbs are jade inside the wanted
                // count and honey past it.
                for (int note = 0; note < Mathf.Max(work.herbWanted[cell], work.herbIn[cell]); note++)
                {
                    bool wanted = note < work.herbWanted[cell];
                    bool gathered = note < work.herbIn[cell];
                    int xx = x + 20 + note * 9;
                    HudFill(new Rect(xx, 91, 6, 5), wanted ? WorkBronze : WorkCarve);
                    if (gathered) HudFill(new Rect(xx + 1, 92, 4, 3), wanted ? HudJade : WorkHoney);
                }
            }
            WorkInk(10, 309, 12, 3, Color.white);
            // The progress bar shows gathered herbs over wanted herbs across all three kinds.
            int have = work.herbIn[0] + work.herbIn[1] + work.herbIn[2];
            int need = work.herbWanted[0] + work.herbWanted[1] + work.herbWanted[2];
            WorkBar(333, 95, 48f, have / (float)need, HudJade);
        }

        void DrawSluice()
        {
            WorkInk(5, 13, 8, 3, Color.white);
            int left = 129;
            int width = 247;
            WorkInk(11, left - 13, 0, 1, Color.white);
            HudFill(new Rect(left, 31, width, 12), WorkCarve);
            HudFill(new Rect(left, 40, width, 3), WorkRiver);
            for (int note = 1; note < 12; note++) HudFill(new Rect(left + note * width / 12, 32, 1, 6), WorkPlank);
            // MillStream and MillBandHalf are fractions of the 247-wide track. Example: with
            // values 0.5 and 0.1 the band starts near x 228 and is 49 wide.
            int stream = Mathf.RoundToInt(left + width * (MillStream - MillBandHalf));
            int bandWidth = Mathf.RoundToInt(width * 2 * MillBandHalf);
            HudFill(new Rect(stream, 33f, bandWidth, 6), WorkRiver);
            HudFill(new Rect(stream, 31, 2, 10), HudJade);
            HudFill(new Rect(stream + bandWidth - 2, 31, 2, 10), HudJade);
            int gate = left + Mathf.RoundToInt(work.millGate * width);
            HudFill(new Rect(gate - 3, 25, 7, 24), WorkBronze);
            HudFill(new Rect(gate - 1, 24, 3, 22f), HudPaper);
            HudIcon(left - 4, 57, FordItem.Flour, 1);
            bool inBand = MillInBand;
            WorkBar(left + 26, 69, width - 26, work.grist, inBand ? HudGold : WorkBronze);
            // The grain drops are skipped while there is no grist.
            if (work.grist <= 0) return;
            int grainX = left + 26 + Mathf.RoundToInt((width - 26) * work.grist);
            for (int grain = 0; grain < 3; grain++)
            {
                // Each of the three grains cycles through 12 drop offsets, one step per 8 mill
                // ticks, and they are staggered by 4. In the band they fall from the mill icon,
                // and otherwise they trail the end of the grist bar.
                int drop = (work.millTick / 8 + grain * 4) % 12;
                int x = inBand ? left + 11 + grain % 2 * 3 : grainX - drop / 3;
                int y = inBand ? 49 + drop : 73 + drop;
                HudFill(new Rect(x, y, 2, 2), grain == 1 ? WorkHoney : HudPaper);
            }
        }

        void DrawBellRopes()
        {
            // The replay window lasts about 0.58 s per note plus 0.2 s from replayFrom. Example: 4
            // notes give 2.52 s.
            bool listening = work.workAge - work.replayFrom < work.cutLength * 0.58f + 0.2f;
            for (int rope = 0; rope < 3; rope++)
            {
                // During replay a rope glows when the pattern note being played names it.
                // Otherwise it glows for 0.24 s after the player strikes it.
                bool ringing = listening ? ListeningNote >= 0 && work.pattern[ListeningNote] == rope :
                    work.workAge - work.struckAt < 0.24f && work.lastBell == rope;
                int x = 29 + rope * 91;
                HudFill(new Rect(x + 33, 0, 2, 10), WorkBronze);
                WorkInk(6, x, ringing ? 10 : 6, 2, ringing ? new Color(1f, 0.99f, 0.82f) : new Color(0.76f, 0.73f, 0.72f));
                WorkKey(x + 21, 81, MobileTouchActive ? (rope + 1).ToString() : rope == 0 ? "A" : rope == 1 ? "S" : "D");
                if (ringing)
                {
                    HudFill(new Rect(x + 5, 38, 3, 13), HudGold);
                    HudFill(new Rect(x + 57, 38, 3, 13), HudGold);
                }
            }
            WorkInk(12, 306, 0, 3, Color.white);
            HudText(323, 84, listening ? "Слушай…" : "Повтори", listening ? HudMuted : HudGold, 16);
            for (int note = 0; note < work.cutLength; note++)
            {
                HudFill(new Rect(325 + note * 14, 49, 8, 6), WorkPlank);
                // The pips fill up to work.stage, showing how many notes have been repeated so
                // far.
                if (note < work.stage) HudFill(new Rect(326 + note * 14, 50, 6, 4), HudJade);
            }
        }

        void DrawTenons()
        {
            int left = 143;
            WorkInk(7, 33f, 9, 2, Color.white);
            WorkInk(13, 52, 52, 1, Color.white);
            HudFill(new Rect(left, 10, 144, 9), WorkPlank);
            for (int shoulder = 0; shoulder < 4; shoulder++)
            {
                // Mortise depths are 6 pixels per unit. The upper piece reads mortise rotated by
                // work.choice and the lower by the pattern entry for the current stage. Example:
                // choice 1 at shoulder 3 reads mortise[0].
                int topMortise = work.mortise[(shoulder + work.choice) % 4] * 6;
                int lowerMortise = work.mortise[(shoulder + work.pattern[work.stage]) % 4] * 6;
                int x = left + 36 * shoulder;
                HudFill(new Rect(x, 19, 33f, topMortise), WorkHoney);
                HudFill(new Rect(x + 4, 19, 2, topMortise - 1), WorkBronze);
                HudFill(new Rect(x, 56 + lowerMortise, 33f, 32 - lowerMortise), WorkPlank);
                HudFill(new Rect(x, 56 + lowerMortise, 33f, 2), HudGold);
                HudFill(new Rect(x + 33, 57, 3, 31), WorkPlank);
            }
            HudFill(new Rect(left, 88, 144, 4), WorkBronze);
            HudIcon(334, 19, work.timberBow ? FordItem.Crossbow : FordItem.Snare, 2);
            // Two clamps, each filled once its stage is complete.
            for (int clamp = 0; clamp < 2; clamp++)
            {
                HudFill(new Rect(337 + clamp * 22, 73, 13, 6), WorkBronze);
                if (clamp < work.stage) HudFill(new Rect(338 + clamp * 22, 74, 11, 3), HudJade);
            }
        }
        void OnEnable()
        {
            // Runs only in play mode, when an old rendered village exists while library is empty;
            // the village is then rebuilt from scratch.
            if (Application.isPlaying && renderedVillage && library.Count == 0)
            {
                HashSet<Material> disposable = new();
                // Shared materials marked DontSave are collected into a set so a material used by
                // several renderers is destroyed only once.
                foreach (SpriteRenderer renderer in renderedVillage.GetComponentsInChildren<SpriteRenderer>(true))
                    if (renderer.sharedMaterial && renderer.sharedMaterial.hideFlags == HideFlags.DontSave)
                        disposable.Add(renderer.sharedMaterial);
                foreach (Material material in disposable) Destroy(material);
                // The object is deactivated first because Destroy only takes effect at the end of
                // the frame, and until then the old village would keep rendering alongside the new
                // one.
                renderedVillage.gameObject.SetActive(false);
                Destroy(renderedVillage.gameObject);
                CreateVillage(feet);
            }
        }
    }
}
