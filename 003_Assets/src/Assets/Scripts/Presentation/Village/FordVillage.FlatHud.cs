/*
 * Draws the village's flat pixel-art overlay each GUI repaint. It uses a sprite sheet of named
 * cuts, a glyph-width table for fitting text, and simple filled bars. DrawFlatHud sets a scaled
 * GUI matrix and checks the open modes in a fixed order, letting the first one that applies take
 * the whole HUD. Otherwise it draws the compass, duty corner, belt, conditions and action row.
 * Widgets register a tooltip through Hover into shared tipName/tipDescription fields, so the last
 * widget under the pointer wins. DrawHoverNote renders that tooltip after everything else.
 * LoadFittings must run before any code reads fittings or fittingsInk directly.
 */
using System;
using Actor.Sdk;
using UnityEngine;

namespace Actor.Presentation
{
    public sealed partial class FordVillage : MonoBehaviour
    {
        /// <summary>
        /// Lazily loads the sprite sheet and its cut table once, guarded on fittingsInk. The
        /// linear-space texture variant is picked when the project renders in linear colour, so the
        /// pixel colours match in either space. Cuts are keyed by name after clearing the
        /// dictionary, and a repeated name keeps the last entry in the JSON.
        /// </summary>
        private static void LoadFittings()
        {
            if (fittingsInk != null) return;
            bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            fittingsInk = Resources.Load<Texture2D>(HearthArt + (linear ? "FittingsLinear" : "Fittings"));
            var sheet = JsonUtility.FromJson<FittingSheet>(Resources.Load<TextAsset>("FordFlat/Hearth/FittingsCuts").text);
            fittings.Clear();
            foreach (Fitting cut in sheet.cuts) fittings[cut.name] = cut;
        }

        /// <summary>
        /// Draws one named cut at native size times scale, snapped to whole pixels. A key with no
        /// cut falls through to DrawMarketHearthArt, and an empty key draws nothing. Every call
        /// loads the sheet first, which is what makes the direct fittings lookups elsewhere valid
        /// once a frame has drawn anything.
        /// </summary>
        private static void DrawFitting(string key, float x, float y, int scale = 1)
        {
            LoadFittings();
            if (string.IsNullOrEmpty(key)) return;
            Fitting cut;
            if (!fittings.TryGetValue(key, out cut))
            {
                DrawMarketHearthArt(key, x, y, scale);
                return;
            }
            float width = fittingsInk.width;
            float height = fittingsInk.height;
            // Cut coordinates are measured from the sheet's top, while texture UVs start at the
            // bottom, so the V origin is flipped. Example: with a 256-pixel-high sheet, a cut at
            // y=10 and h=20 samples from V = 1 - 30/256 ≈ 0.883, with a height of 20/256.
            var uv = new Rect(cut.x / width, 1f - (cut.y + cut.h) / height, cut.w / width, cut.h / height);
            GUI.DrawTextureWithTexCoords(
                new Rect(Mathf.Round(x), Mathf.Round(y), cut.w * scale, cut.h * scale),
                fittingsInk, uv);
        }

        private static string GearName(FordItem id)
        {
            // The uint cast makes a negative enum value fail the bounds check as well, so both
            // out-of-range directions fall back to the enum's name, which DrawFitting then treats
            // as an unknown key.
            return (uint)id < GearFittings.Length ? GearFittings[(int)id] : id.ToString();
        }

        private static void HudIcon(float x, float y, FordItem id, int zoom = 1)
        {
            DrawFitting(GearName(id), x, y, zoom);
        }

        /// <summary>
        /// Shortens text with a trailing ellipsis so it fits the width at size 16. Text that
        /// already fits, along with null or empty text, comes back unchanged. It keeps the longest
        /// prefix whose summed glyph widths fit in the width minus the ellipsis. Example: width 50
        /// with a 6-px ellipsis leaves 44; with 8-px glyphs, five letters (40) fit and the sixth
        /// would reach 48, giving five letters plus "…". If even the ellipsis does not fit, just
        /// "…" is returned.
        /// </summary>
        private static string FitInk(string value, float width)
        {
            if (string.IsNullOrEmpty(value) || HudMeasure(value, 16) <= width) return value;
            LoadLettering();
            float available = width - HudMeasure("…", 16);
            float advance = 0f;
            int count = 0;
            // The loop test reads the next glyph's width before the body consumes it with count++,
            // so a glyph is added only when it still fits.
            while (count < value.Length && advance + lettering.widths[Glyph(value[count])] <= available)
                advance += lettering.widths[Glyph(value[count++])];
            return value.Substring(0, count) + "…";
        }

        private void DrawFlatHud()
        {
            // OnGUI runs for layout and input events too. Drawing only on Repaint keeps the
            // tooltip fields and draw calls to one pass per frame.
            if (!Application.isPlaying || wildMap == null || Event.current.type != EventType.Repaint) return;
            // Whole-screen feedback, drawn in raw pixels before the HUD frame is set.
            DrawSunFlash();
            // All HUD coordinates below are in unscaled logical pixels. w and h are the surface
            // size divided by the integer-style zoom, and the matrix scales them back up.
            float scale = HudScale;
            float w = HudSurface.width / scale;
            float h = HudSurface.height / scale;
            Matrix4x4 saved = GUI.matrix;
            Color savedColor = GUI.color;
            Rect area = HudSurface;
            // GUI space has its origin at the top-left, so the surface's bottom edge is subtracted
            // from the screen height. This treats HudSurface as measured from the bottom of the
            // screen.
            GUI.matrix = Matrix4x4.TRS(new Vector3(area.xMin, Screen.height - area.yMax, 0f),
                                       Quaternion.identity, new Vector3(scale, scale, 1f));
            GUI.color = Color.white;
            try
            {
                var rawPointer = UnityEngine.InputSystem.Mouse.current;
                // Without a mouse the pointer is parked far off-screen, so no hit rectangle
                // matches and no tooltip is raised.
                Vector2 pointer = rawPointer == null ? new Vector2(-1000f, -1000f)
                    : HudPoint(rawPointer.position.ReadValue(), scale);
                // Tooltips are rebuilt every frame. Clearing them here means a widget that is no
                // longer hovered leaves no stale note.
                tipName = tipDescription = null;
                // The modes are checked in priority order: online menu, waiting for the world,
                // patrol briefing, council, crafting and market. Each draws its own screen and
                // returns, and the finally block still restores GUI state.
                if (OnlineMenuOpen && FordNetSession.Active)
                {
                    DrawOnlineMenu(w, h, FordNetSession.Active, pointer);
                    DrawHoverNote(w, h, pointer);
                    return;
                }
                if (WaitingForOnlineWorld(FordNetSession.Active))
                {
                    FordNetSession session = FordNetSession.Active;
                    DrawLobbyTab();
                    string status = session.IsClientReady ? "Ждём деревню…" : session.Status;
                    FloatingCaption(w / 2f, h - 44f,
                        string.IsNullOrEmpty(status) ? "Открываем ворота…" : status,
                        HudGold, w - 24f);
                    return;
                }
                if (PatrolCeremony) { DrawPatrolBriefing(w, h); return; }
                if (CouncilActive)
                {
                    DrawCouncilHud(w, h, pointer);
                    DrawHoverNote(w, h, pointer);
                    return;
                }
                if (CraftOpen) { DrawCraftGame(w, h); return; }
                if (MarketOpen)
                {
                    DrawMarketHud(w, h, pointer);
                    DrawHoverNote(w, h, pointer);
                    return;
                }
                // Draw order matters for tooltips. Later widgets overwrite earlier Hover calls,
                // and the help guide returns before the hover note so the two never overlap.
                DrawWindRose(w, pointer);
                DrawDuty(w, h, pointer);
                DrawTravelPurse(pointer);
                DrawVillageJobHud(w, h, pointer);
                if (FordNetSession.Active) DrawLobbyTab();
                DrawBelt(w, h, pointer);
                DrawMonsterHud(w, h);
                if (!WatchFinished) DrawVillageActions(w, h, pointer);
                if (hudHelp) { DrawHearthGuide(w, h); return; }
                DrawHoverNote(w, h, pointer);
            }
            finally
            {
                // Restores the caller's matrix and colour on every exit path, including the early
                // returns above, before drawing the lens in unscaled space.
                GUI.matrix = saved;
                GUI.color = savedColor;
                DrawBatLens();
            }
        }

        private static float CompassDeviation(float yaw, Vector2 mapOffset)
        {
            // Gives the signed angle from the view heading to a map offset, wrapped to -180..180.
            // The bearing uses Atan2(x, -y), so an offset of (0,-1) is 0° and (1,0) is 90°. The
            // heading is negated so that it uses the same convention as the rose ticks.
            return Mathf.DeltaAngle(-yaw, Mathf.Atan2(mapOffset.x, -mapOffset.y) * Mathf.Rad2Deg);
        }

        private void DrawWindRose(float w, Vector2 pointer)
        {
            int middle = Mathf.FloorToInt(w / 2f);

            // Places a marker on the rose, mapping ±90° of deviation linearly onto ±69 px from the
            // centre. Example: a deviation of 30° gives 30/90*69 = 23 px right of centre. Targets
            // further than 90° away are clamped to the edge and drawn as a chevron. A target
            // within about 0.03 units of the feet has no meaningful direction and is skipped.
            void Marker(Vector2 target, Color color, int y, bool bell)
            {
                Vector2 offset = target - feet;
                if (offset.sqrMagnitude < 0.001f) return;
                float deviation = CompassDeviation(viewAngle, offset);
                int x = Mathf.RoundToInt(middle + Mathf.Clamp(deviation / 90f, -1f, 1f) * 69f);
                if (Mathf.Abs(deviation) > 90f)
                {   // a chevron at the rose's edge, pointing the way round
                    int side = deviation < 0f ? -1 : 1;
                    Bar(x, y - 1, 1, 3, color);
                    Bar(x + side, y, 1, 1, color);
                    Bar(x - 2 * side, y - 2, 1, 5, color);
                }
                else if (bell)
                {   // the bell's tongue and a small pair of wings
                    Bar(x - 2, y - 1, 5, 2, color);
                    Bar(x - 1, y - 3, 3, 2, color);
                    Bar(x,     y + 1, 1, 1, color);
                }
                else { Diamond(x, y, color); Bar(x - 1, y, 2, 1, HudInk); }
            }

            // The rose plate is 177 px wide and centred on the screen's middle column. The ±69-px
            // band used by markers and ticks sits inside it.
            var rose = new Rect(middle - 88f, 6f, 177f, 29f);
            DrawFitting("Compass", rose.x, rose.y, 1);

            float yaw = -viewAngle;
            // Draws 32 ticks, one every 11.25°, showing only those within 90° of the heading.
            // Every fourth tick is a cardinal, with a longer, brighter stroke and a WindNames
            // label indexed 0..7. Labels past 81° are dropped so text does not spill over the
            // plate's ends, and tick 0's label is gold.
            for (int i = 0; i < 32; i++)
            {
                float deviation = Mathf.DeltaAngle(yaw, i * 11.25f);
                if (Mathf.Abs(deviation) > 90f) continue;
                float tick = Mathf.Round(middle + deviation / 90f * 69f);
                bool cardinal = (i & 3) == 0;
                Bar(tick, 32 - (cardinal ? 8 : 6), 1, cardinal ? 3 : 2, cardinal ? HudMuted : HudRim);
                if (cardinal && Mathf.Abs(deviation) < 81f)
                    HudCenter(tick, 11f, WindNames[i / 4], i == 0 ? HudGold : HudPaper);
            }
            // Markers use rows 28, 31 and 35 so that overlapping kinds stay distinguishable. The
            // craft waypoint is hidden while crafting or in wolf form, and in vampire form the
            // nearest roost is marked, if there is one.
            if (!CraftOpen && !wolfForm)
                Marker(CraftWaypoint, HudGold, 28, false);
            Vector2 job;
            if (VillageJobWaypoint(out job)) Marker(job, HudJade, 31, false);
            if (VampireForm)
            {
                int nearest = ClosestRoost(feet);
                if (nearest >= 0) Marker(roosts[nearest], HudJade, 28, false);
            }
            if (CouncilBellOpen) Marker(CouncilBellDoor, HudGold, 35, true);
            string heardCaption;
            Vector2 heardAt;
            bool heard = CraftBellSignal(out heardAt, out heardCaption);
            if (heard) Marker(heardAt, HudJade, 35, true);
            if (rose.Contains(pointer))
                Hover("Ветровая роза", heard ? heardCaption + " · " + CraftDestination : "Золотая метка — " + CraftDestination);
        }

        private void DrawDuty(float w, float h, Vector2 pointer)
        {
            // Upper-left: who you are. A found face that carries the duty itself.
            DrawFitting(FaceFittings[wolfForm ? 6 : profession], 8f, 6f, 1);
            // The face in the top-left is the profession's cut, replaced by cut 6 in wolf form.
            // Its tooltip switches between the role and the monster title to match.
            if (new Rect(8f, 6f, 49f, 42f).Contains(pointer))
                Hover(wolfForm ? MonsterTitle : CraftRole, wolfForm ? "До рассвета" : CraftTitle + " · " + CraftDestination);

            // Upper-right: the sun's notched dial with its own rising body, and the named hour itself.
            float disk = w - 70f;
            float diskY = 26f;
            DrawFitting("Dial", disk - 18f, diskY - 20f, 1);
            // The icon orbits the dial centre with a radius of 7 px, at one full turn per day. At
            // timeOfDay 0 it sits 7 px below the centre, since GUI y points down, and at 0.5 it
            // sits 7 px above. The -4 offsets centre the icon on that point.
            float angle = timeOfDay * Mathf.PI * 2f;
            float icx = Mathf.Round(disk + Mathf.Sin(angle) * 7f);
            float icy = Mathf.Round(diskY + Mathf.Cos(angle) * 7f);
            MoonIcon(icx - 4f, icy - 4f, MoonIsUp);
            if (new Rect(disk - 18f, 6f, 36f, 39f).Contains(pointer))
                Hover(DayCaption(), "Солнечный круг");

            var help = HelpTab(w);
            DrawFitting("Book", help.x + 2f, help.y, 1);
            KeyCap(help.center.x, help.y + 25f, "F1");
            if (help.Contains(pointer)) Hover("Путевая книжка", "F1   Ремесло, снаряжение и управление");

            // Upper-centre: only what is outstanding — the watch, or night settled in with it to do.
            if (WatchFinished)
            {
                // The result card is at least 192 px wide, grows to the text width plus 28, and is
                // capped at the screen width minus 20. It sits at 23% of the height but no higher
                // than y=68. Example: with w=480 and text 250 px, card=278 and cardX=101.
                float card = Mathf.Min(w - 20f, Mathf.Max(192f, HudMeasure(watchResult, 16) + 28f));
                float cardX = Mathf.Floor((w - card) / 2f);
                float cardY = Mathf.Max(68f, Mathf.Floor(h * 0.23f));
                HudPanel(new Rect(cardX, cardY, card, 59f));
                HudCenter(w / 2f, cardY + 5f, WatchCaption, HudGold);
                HudCenter(w / 2f, cardY + 22f, FitInk(watchResult, card - 14f), HudPaper);
                HudCenter(w / 2f, cardY + 39f, FitInk(NextWatchHint, card - 14f), HudMuted);
            }
            else if (WatchRunning)
            {
                DrawCouncilBellDial(w, pointer);

                float margin = w - 81f;
                float marginY = 78f;
                // The counter shows runes gathered out of 3 for wolf-mark carriers, otherwise
                // watch orders shown out of 2.
                DrawFitting(carriesWolfMark ? "Rune" : "Book", margin, marginY, 1);
                string counted = carriesWolfMark
                    ? string.Format("{0}/3", runeCount)
                    : string.Format("{0}/2", WatchOrdersShown);
                Tag(margin + 23f, marginY + 3f, counted, HudGold);
                if (new Rect(margin, marginY, 70f, 27f).Contains(pointer))
                    Hover(WatchCaption, WatchObjective);
            }

            // The F2 swap button appears only when a second traveller exists.
            if (secondTraveller != null)
            {
                var swap = new Rect(57f, 13f, 28f, 27f);
                DrawFitting("Focus", swap.x + 3f, swap.y, 1);
                KeyCap(swap.center.x, swap.y + 16f, "F2");
                if (swap.Contains(pointer))
                    Hover(SecondTravellerSummary, "F2   Сменить героя");
            }
        }

        private string DayCaption()
        {
            // The day is split into four bands: night is below 0.24 or from 0.78 on, dawn runs
            // from 0.24 to 0.34, day from 0.34 to 0.64, and dusk from 0.64 to 0.78.
            if (timeOfDay < 0.24f || timeOfDay >= 0.78f) return "Ночь";
            if (timeOfDay < 0.34f) return "Рассвет";
            return timeOfDay < 0.64f ? "День" : "Сумерки";
        }

        /// <summary>
        /// Draws a roughly 9×9 glyph from single-pixel bars: a crescent when night is true,
        /// otherwise a gold diamond with four short rays.
        /// </summary>
        private static void MoonIcon(float x, float y, bool night)
        {
            if (night)
            {
                Bar(x + 2, y, 4, 1, HudPaper);
                Bar(x + 1, y + 1, 3, 1, HudPaper);
                Bar(x, y + 2, 3, 4, HudPaper);
                Bar(x + 1, y + 6, 4, 2, HudPaper);
                Bar(x + 3, y + 8, 4, 1, HudMuted);
                Bar(x + 5, y + 6, 3, 1, HudPaper);
                Bar(x + 8, y + 4, 1, 2, HudPaper);
                Bar(x + 7, y + 5, 1, 1, HudPaper);
                return;
            }
            Diamond(x + 5, y + 4, HudGold);
            Bar(x + 4, y - 2, 1, 2, HudMuted);
            Bar(x + 4, y + 8, 1, 2, HudMuted);
            Bar(x - 1, y + 4, 2, 1, HudMuted);
            Bar(x + 9, y + 4, 2, 1, HudMuted);
        }

        private static void Tag(float x, float y, string text, Color color)
        {
            // Two overlapping bars, one inset vertically and one horizontally, leave the four
            // corner pixels empty to give a rounded plate. The plate is 12 px wider than the text,
            // which gets 6 px of padding on the left.
            if (string.IsNullOrEmpty(text)) return;
            float width = HudMeasure(text, 16) + 12f;
            Bar(x, y + 1f, width, 16f, HudPanelBase);
            Bar(x + 1f, y, width - 2f, 18f, HudPanelBase);
            HudText(x + 6f, y + 1f, text, color, 16);
        }

        private static void FloatingCaption(float mid, float y, string text, Color color, float max)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Fits the text to the limit minus 16, then centres the plate using the same
            // text-plus-12 width that Tag draws, so the rounding keeps it on whole pixels.
            string fitted = FitInk(text, max - 16f);
            Tag(Mathf.Round(mid - (HudMeasure(fitted, 16) + 12f) / 2f), y, fitted, color);
        }

        private void DrawBelt(float w, float h, Vector2 pointer)
        {
            Rect belt = BeltBounds(w, h);
            int under = PocketUnder(belt, pointer);
            float x = belt.x, y = belt.y;
            DrawFitting("Belt", x - 8f, y + 8f, 1);
            // There are five pockets. A pocket whose item is being dragged shows its frame but not
            // its icon, because the icon follows the pointer instead. Counts are shown only for
            // stacks above one.
            for (int slot = 0; slot < 5; slot++)
            {
                Rect pocket = PocketBounds(belt, slot);
                bool liftedOut = hudDragged && hudPointerSlot == slot;
                DrawFitting("Pocket", pocket.x, y, 1);
                if (!liftedOut)
                {
                    HudIcon(pocket.x + 9f, y + 9f, ItemAt(slot));
                    if (CountAt(slot) > 1)
                    {
                        string amount = CountAt(slot).ToString();
                        float amountWidth = HudMeasure(amount, 16);
                        Bar(pocket.xMax - amountWidth - 7f, y + 22f, amountWidth + 2f, 11f, HudInk);
                        HudText(pocket.xMax - amountWidth - 6f, y + 20f, amount, HudPaper, 16);
                    }
                }

                Bar(pocket.x + 3f, y + 4f, 7f, 8f, HudInk);
                Bar(pocket.x + 4f, y + 5f, 5f, 6f, HudLeather);
                // Each pocket's stamp is a 15-bit mask drawn as a 3-wide, 5-tall pixel grid. Bit
                // 14 is the top-left pixel, read row by row. Example: i=4 tests bit 10 and lights
                // column 1, row 1. The active slot's stamp is gold.
                for (int i = 0; i < 15; i++)
                {
                    if ((PocketStamps[slot] & (1 << (14 - i))) == 0) continue;
                    Bar(pocket.x + 5 + i % 3, y + 5 + i / 3, 1, 1,
                        slot == ActiveSlot ? HudGold : HudPaper);
                }
            }
            // pocketFocus is a possibly fractional slot position multiplied by the 42-px stride,
            // so the bracket can glide between pockets. It fades with pocketHighlight and is
            // skipped when nearly invisible or when focus is negative.
            if (pocketHighlight > 0.02f && pocketFocus >= 0f)
            {
                float shelf = Mathf.Round(belt.x + 42f * pocketFocus);
                Color corner = HudGold;
                corner.a = pocketHighlight;
                for (int i = 0; i < 2; i++)
                {
                    float left = shelf + i * 31;
                    Bar(left, y - 1f, 7f, 2f, corner);
                    Bar(left, y + 38f - 1f, 7f, 2f, corner);
                    Bar(shelf + i * 37, y + 1f, 1f, 5f, corner);
                    Bar(shelf + i * 37, y + 38f - 6f, 1f, 5f, corner);
                }
            }
            if (InspectingPocket && ItemAt(hudPointerSlot) != FordItem.None)
            {
                FordItem inspected = ItemAt(hudPointerSlot);
                FloatingCaption(belt.center.x, belt.y - 23f, ItemName(inspected) + " · " + ItemVerb(inspected), HudPaper, belt.width + 88f);
            }

            if (carriesWolfMark)
                DrawSeal(belt, pointer);
            // On touch the lifted icon is raised 34 px so it is not hidden under the finger, but
            // clamped to stay on screen. Releasing away from every pocket drops the item, which is
            // what the tooltip says.
            if (hudDragged && hudPointerSlot >= 0 && ItemAt(hudPointerSlot) != FordItem.None)
            {
                float liftedY = MobileTouchActive
                    ? Mathf.Max(1f, pointer.y - 34f)
                    : pointer.y - 10f;
                HudIcon(pointer.x - 10f, liftedY, ItemAt(hudPointerSlot));
                if (under < 0) Hover("Положить на землю", null);
            }
            else if (under >= 0)
                Hover(ItemAt(under) == FordItem.None ? "Пустой карман" : ItemName(ItemAt(under)),
                      ItemAt(under) == FordItem.None ? null : ItemVerb(ItemAt(under)) + " · " + (ActiveSlot == under ? "Нажмите, чтобы убрать" : "Нажмите, чтобы взять"));

            // Condition chips are hidden during pocket inspection so they do not compete with the
            // inspection caption.
            if (!InspectingPocket) DrawConditions(w, belt, pointer);
        }

        private void DrawSeal(Rect belt, Vector2 pointer)
        {
            var badge = new Rect(belt.x - 69f, belt.y + 5f, 58f, 31f);
            DrawFitting("Seal", badge.x, badge.y, 1);
            // Draws three rune glyphs 16 px apart. fresh is runeImprint minus the index, clamped
            // to 0..1, which animates the runes in turn. Example: with runeImprint 1.5, rune 0 is
            // fully jade, rune 1 is half blended with a 4-pixel wax fill (ceil of 8×0.5), and rune
            // 2 is untouched.
            for (int i = 0; i < 3; i++)
            {
                float bx = badge.x + 6f + i * 16;
                float by = badge.y + 4f;
                // The fresh rune rises through the seal the moment it is taken up.
                float fresh = Mathf.Clamp01(runeImprint - i);
                Color ink = Color.Lerp(new Color32(160, 145, 123, 255), HudJade, fresh);
                Bar(bx + 5, by + 4, 1, 12, ink);                  // trunk
                if (i == 0 || i == 2)                             // one limb
                {
                    Bar(bx + 6, by + 8, 1, 1, ink);
                    Bar(bx + 7, by + 7, 1, 1, ink);
                    Bar(bx + 8, by + 6, 1, 1, ink);
                }
                if (i == 1 || i == 2)                             // the other
                {
                    Bar(bx + 4, by + 11, 1, 1, ink);
                    Bar(bx + 3, by + 10, 1, 1, ink);
                    Bar(bx + 2, by + 9, 1, 1, ink);
                }
                Bar(bx + 2, by + 20, 8, 1, HudRim);            // the wax bar
                if (fresh > 0f)
                    Bar(bx + 2, by + 20, Mathf.CeilToInt(8f * fresh), 1, HudJade);
            }
            if (badge.Contains(pointer))
            {
                // With all three runes, the tooltip gives the transform key while the moon is up,
                // otherwise a notice. With fewer runes, outside wolf form, it points to the
                // nearest charged site's bearing and zone. Failing both, the tooltip has no
                // description line.
                string pin = runeCount == 3
                    ? (MoonIsUp ? "T   Принять облик"
                                : "Печать наполнена до темноты")
                    : (!wolfForm && closestCharged >= 0
                        ? Bearing(wildMap.sites[closestCharged].Point - feet) + " · "
                          + wildMap.sites[closestCharged].zone
                        : null);
                Hover(wolfForm ? MonsterTitle : string.Format("{0} · руны {1}/3", MonsterTitle, runeCount), pin);
            }
        }

        private void DrawConditions(float w, Rect belt, Vector2 pointer)
        {
            for (int i = 0; i < SatchelStatusCount; i++)
            {
                SatchelStatus(i, out string name, out float remaining, out float total, out FordItem art);
                // On touch, chips form rows of four above the belt, stacking upward 27 px per row.
                // Example: i=5 goes to column 1, row 1, at +52 x and -55 y. On desktop they form
                // one column right of the belt, rising 27 px per chip.
                Rect chip = MobileTouchActive
                    ? new Rect(belt.x + (i % 4) * 52f, belt.y - 28f - (i / 4) * 27f, 48f, 24f)
                    : new Rect(belt.xMax + 12f, belt.y + 5f - 27 * i, 48f, 24f);
                HudPanel(chip);
                HudIcon(chip.x + 1f, chip.y + 1f, art);
                HudText(chip.x + 22f, chip.y + 3f, Mathf.CeilToInt(remaining).ToString(), HudJade, 16);
                Bar(chip.x + 5f, chip.y + 20f, 38f, 1f, HudRim);
                // The progress bar spans 38 px in proportion to remaining/total. Total is floored
                // at 0.01 so a zero total cannot divide by zero.
                Bar(chip.x + 5f, chip.y + 20f, Mathf.Ceil(38f * Mathf.Clamp01(remaining / Mathf.Max(0.01f, total))), 1f, HudJade);
                if (chip.Contains(pointer)) Hover(name, Mathf.CeilToInt(remaining).ToString() + " секунд");
            }
        }

        private static void KeyCap(float center, float y, string key)
        {
            // Key hints are meaningless on touch and are omitted there. "Space" gets a fixed 18-px
            // cap with a drawn bracket instead of its text, and other keys are at least 12 px
            // wide.
            if (MobileTouchActive) return;
            bool wide = key == "Space";
            float width = wide ? 18f : Mathf.Max(12f, HudMeasure(key, 16) + 5f);
            float x = Mathf.Round(center - width / 2f);
            Bar(x + 1f, y, width - 2f, 13f, HudInk);
            Bar(x, y + 1f, width, 10f, HudInk);
            Bar(x + 1f, y + 12f, width - 2f, 1f, HudRim);
            if (wide)
            {
                Bar(x + 3f, y + 5f, 1f, 4f, HudPaper);
                Bar(x + 14f, y + 5f, 1f, 4f, HudPaper);
                Bar(x + 3f, y + 8f, 12f, 1f, HudPaper);
                return;
            }
            HudCenter(center, y - 1f, key, HudPaper);
        }

        /// <summary>
        /// Only stores the text. Each call overwrites the previous one, so the last widget drawn
        /// under the pointer decides the note.
        /// </summary>
        private void Hover(string title, string description)
        {
            tipName = title;
            tipDescription = description;
        }

        private void DrawHoverNote(float w, float h, Vector2 pointer)
        {
            if (MobileTouchActive) return;
            if (string.IsNullOrEmpty(tipName)) return;
            // The note fits the wider of its two lines plus 18 px, capped at w-16. It is clamped 8
            // px inside the screen edges, and it opens above the pointer in the lower half and
            // below it in the upper half.
            float noteWidth = Mathf.Min(w - 16f, Mathf.Max(HudMeasure(tipName, 16), HudMeasure(tipDescription, 16)) + 18f);
            float noteHeight = string.IsNullOrEmpty(tipDescription) ? 23f : 41f;
            float x = Mathf.Round(Mathf.Clamp(pointer.x - noteWidth / 2f, 8f, w - 8f - noteWidth));
            float y = pointer.y > h / 2f ? pointer.y - noteHeight - 12f : pointer.y + 17f;
            // A note never draws over the tray it is trying to identify.
            if (councilPhase == CouncilPhase.Voting)
            {
                Rect tray = CouncilTray(w, h, CouncilSeats.Count);
                if (tray.Contains(pointer)) y = Mathf.Max(2f, tray.y - noteHeight - 3f);
            }
            HudPanel(new Rect(x, Mathf.Round(y), noteWidth, noteHeight));
            HudText(x + 8f, y + 4f, FitInk(tipName, noteWidth - 15f), HudPaper, 16);
            HudText(x + 8f, y + 21f, FitInk(tipDescription, noteWidth - 15f), HudMuted, 16);
        }

        /// <summary>
        /// Fills the shared hearthActions buffer from index 0 and returns how many entries are
        /// valid, so entries past the count are stale. Offers beyond the buffer length minus two
        /// are dropped, so earlier offers take priority. Nothing is offered when the local resident
        /// cannot act.
        /// </summary>
        private int CollectVillageActions()
        {
            int count = 0;
            void Offer(string key, string art, string title)
            {
                if (count < hearthActions.Length - 2)
                    hearthActions[count++] = new HearthAction(key, art, title);
            }
            FordItem held = ItemAt(ActiveSlot);
            if (ResidentCanAct(localResident))
            {
                LooseItem ground = NearestLooseItem();
                if (CanPocketNearest(ground))
                    Offer("Z", GearName(ground.kind), "Поднять · " + ItemName(ground.kind));

                if (CraftNear && !CraftOnCooldown && !wolfForm)
                    Offer("G", FaceFittings[profession], CraftTitle);

                if (VillageJobNear)
                    Offer("M", "Book", VillageJobPrompt);

                if (held != FordItem.None && !wolfForm)
                {
                    bool timedUse = UseRadius(held) > 0f;
                    Resident hu = Owner(localResident).focus;
                    if (CanUseHeldItemNow)
                    {
                        // With no focused target, a held bandage is labelled as self-bandaging. A
                        // timed-use item names its target only when it has a use radius and a
                        // target exists.
                        string label = hu == null && held == FordItem.Bandage
                            ? "Перевязать себя"
                            : ItemVerb(held) + (timedUse && hu != null ? " · " + TradespersonName(hu) : "");
                        Offer("X", GearName(held), label);
                    }
                    if (CanCycleItemTarget)
                        Offer("V", "Focus", "Сменить цель");
                }
                MarketKeeper market = NearbyMarket();
                if (market != null)
                    Offer("Enter", "Trade", market.name);
                bool relic = NearbySalvage() >= 0;
                if (relic)
                    Offer("F5", "Salvage", "Перебрать утиль");

                if (CouncilCanRing)
                    Offer("C", "CouncilBell", "Созвать сход у костра");

                if (nearestTorch != null)
                    Offer("F", "Flame", nearestTorch.lit ? "Потушить факел" : "Зажечь факел");

                if (carriesWolfMark && !wolfForm && nearbyStone >= 0 && runeCount < 3)
                    Offer("Space", "Rune", "Снять руну");

                if (carriesWolfMark && !wolfForm && runeCount == 3 && MoonIsUp)
                    Offer("T", "Face6", vampireNight ? "Принять облик вампира" : "Принять облик оборотня");

                if (VampireForm)
                {
                    int roost = RoostAt(feet);
                    if (roost >= 0 && Owner(localResident).flightReady <= Time.timeSinceLevelLoad)
                    {
                        Offer("V", "Focus", "Выбрать место посадки");
                        Offer("X", "BatFlight", "Перелёт стаей");
                    }
                }
                Resident wolfPrey = WolfPreyNear();
                if (wolfPrey != null) Offer("Space", "Fang", "Напасть вблизи");
                Resident hurt = HurtVillagerNear();
                if (hurt != null)
                    Offer("R", "Bandage", hurt == localResident ? "Перевязать себя" : "Перевязать раненого");
            }
            return count;
        }

        private void DrawVillageActions(float w, float h, Vector2 pointer)
        {
            // On touch the row is empty, because the count is forced to 0, but the notice below is
            // still drawn.
            int count = MobileTouchActive ? 0 : CollectVillageActions();
            float beltY = BeltBounds(w, h).y;
            float y = beltY - 32f;
            // Buttons sit 37 px apart, centred as a group 32 px above the belt. Example: with
            // w=480 and 4 actions, start = round((480-148)/2) = 166.
            float start = Mathf.Round((w - count * 37f) / 2f);
            for (int i = 0; i < count; i++)
            {
                HearthAction action = hearthActions[i];
                float x = start + i * 37f;
                HudPanel(new Rect(x + 1f, y + 1f, 32f, 23f));
                if (action.art.StartsWith("Face", System.StringComparison.Ordinal))
                {
                    // Face art uses a 21×21 crop, offset (27,37) inside the face cut and squeezed
                    // into 20×19. It reads fittings directly, so it relies on the sheet already
                    // being loaded this frame and on the key existing, since the dictionary
                    // indexer throws otherwise.
                    var f = fittings[action.art];
                    float width = fittingsInk.width;
                    float height = fittingsInk.height;
                    GUI.DrawTextureWithTexCoords(new Rect(x + 7f, y + 3f, 20f, 19f), fittingsInk,
                        new Rect((f.x + 27f) / width, 1f - (f.y + 37f) / height, 21f / width, 21f / height));
                }
                else if (action.art == "CouncilBell")
                    DrawCouncilStamp(1, x + 7f, y + 2f);
                else if (action.art == "BatFlight")
                    DrawBatStamp(x + 18f, y + 13f, HudPaper);
                else
                    DrawFitting(action.art, x + 7f, y + 2f);
                KeyCap(x + 28f, y + 14f, action.key);
                if (new Rect(x, y, 36f, 29f).Contains(pointer)) Hover(action.title, action.key == "Space" ? "Пробел" : action.key);
            }
            // A craft notice takes precedence, and the rune message shows only until messageUntil.
            string note = CraftNotice ?? (Time.timeSinceLevelLoad < messageUntil ? runeMessage : null);
            if (!string.IsNullOrEmpty(note))
            {
                float noteY = y - 19f;
                // The hint must never be the thing that lands on the satchel when it arrives.
                if (MobileTouchActive) noteY -= 27 * Mathf.Max(0, Mathf.CeilToInt(SatchelStatusCount / 4f) - 1);
                FloatingCaption(w / 2f, noteY, note, HudGold, w - 24f);
            }
        }

        /// <summary>
        /// Places the close button in the panel's top-right corner, with a taller hit area on
        /// touch.
        /// </summary>
        private static Rect HelpCloseRect(Rect p)
        {
            return new Rect(p.xMax - 43f, p.y + (MobileTouchActive ? 7f : 10f),
                34f, MobileTouchActive ? 34f : 21f);
        }

        /// <summary>
        /// Tab i starts 10 px right of the panel's centre and steps 55 px per tab. Tabs are taller
        /// on touch.
        /// </summary>
        private static Rect LeafTab(Rect p, int i)
        {
            return new Rect(p.x + p.width / 2f + 10f + i * 55, p.y + 13f, 53f,
                            MobileTouchActive ? 32f : 21f);
        }
    }
}
