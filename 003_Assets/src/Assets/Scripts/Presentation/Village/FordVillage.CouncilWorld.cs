using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Actor.Contracts;

namespace Actor.Presentation
{
    public sealed partial class FordVillage
    {
        /// <summary>
        /// Draws a small seal for a seat number. Two ink bars form a plus-shaped outline 7 wide and
        /// 7 high, two bars in the seat colour fill its inside, and the low three bits of the
        /// palette index add centre marks. For example, with four colours, number 6 gives index 1:
        /// colour CouncilSeals[1] and only the vertical leather stroke. Coordinates are rounded
        /// first so the one-pixel marks land on whole pixels.
        /// </summary>
        static void VoiceSeal(int number, float x, float y)
        {
            int index = (number - 1) % CouncilSeals.Length;
            Color32 seal = CouncilSeals[index];
            x = Mathf.Round(x);
            y = Mathf.Round(y);
            // One printed watermark, not four drop shadows.
            Bar(x - 3f, y - 2f, 7f, 5f, HudInk);
            Bar(x - 2f, y - 3f, 5f, 7f, HudInk);
            Bar(x - 2f, y - 1f, 5f, 3f, seal);
            Bar(x - 1f, y - 2f, 3f, 5f, seal);
            // Bit 0 adds a vertical leather stroke, bit 1 a horizontal leather stroke, and bit 2
            // an ink dot just up-left of centre.
            if ((index & 1) != 0) Bar(x, y - 1f, 1f, 3f, HudLeather);
            if ((index & 2) != 0) Bar(x - 1f, y, 3f, 1f, HudLeather);
            if ((index & 4) != 0) Bar(x - 1f, y - 1f, 1f, 1f, HudInk);
        }

        /// <summary>
        /// Draws a dotted tail from the bubble toward the speaker. exit is the head point clamped
        /// one pixel inside the bubble, so a head inside the rectangle gives distance 0 and no
        /// dots, and tails longer than 18 are not drawn. Example: exit (100,50) and head (100,60)
        /// give 10 dots at y 60 down to 51, each a 3x3 ink square with a gold centre.
        /// </summary>
        static void DrawBarkTail(Rect bark, Vector2 head)
        {
            Vector2 exit = new Vector2(Mathf.Clamp(head.x, bark.xMin + 1f, bark.xMax - 1f),
                                       Mathf.Clamp(head.y, bark.yMin + 1f, bark.yMax - 1f));
            float distance = Vector2.Distance(exit, head);
            if (distance > 18f) return;
            int dashes = Mathf.CeilToInt(distance);
            Vector2 stride = (head - exit).normalized;
            for (int slot = dashes; slot >= 1; slot--)
            {
                Vector2Int print = Vector2Int.RoundToInt(exit + stride * slot);
                Bar(print.x - 1, print.y - 1, 3f, 3f, HudInk);
                Bar(print.x, print.y, 1f, 1f, HudGold);
            }
        }

        /// <summary>Draws speech bubbles over the speaking council seats during the discussion.</summary>
        void DrawCouncilSpeech(float w, float bottom, CouncilPhase stage, Vector2 pointer)
        {
            // Bubbles exist only in the Discussion phase. The bubble list is cleared on each call,
            // so it holds only this frame's rectangles.
            if (stage != CouncilPhase.Discussion) return;
            councilBubbles.Clear();
            ProtectFacesAndFire();
            CouncilSeat hovered = CouncilSeatAt(pointer);
            float now = Time.timeSinceLevelLoad;
            foreach (CouncilSeat seat in CouncilSeats)
            {
                // CouncilPortraitFigure returns null only when the person or their figure is null,
                // so those seats get neither a bubble nor a hover label.
                if (CouncilPortraitFigure(seat.person) == null) continue;
                Vector2 mouth, head;
                CouncilHead(seat, out mouth, out head);
                // The margins are 10 pixels past each side and 15 past the bottom; the top edge is
                // not tested.
                if (mouth.x < -10f || mouth.x > w + 10f || mouth.y > bottom + 15f) continue; // off camera
                // A seat speaks while it has non-empty text and its speechUntil lies after the
                // current level time; otherwise it can only show the hover label.
                bool speaking = !string.IsNullOrEmpty(seat.spoken) && seat.speechUntil > now;
                if (!speaking)
                {
                    // A silent hovered seat shows its name and trade. Every seat except the local
                    // player's also adds a hint to click and name a suspect.
                    if (seat == hovered)
                        Hover(seat.name + " · " + TradeNames[seat.trade],
                            stage == CouncilPhase.Discussion && seat != CouncilLocalSeat ? "Щёлкните, чтобы назвать подозреваемого" : null);
                    continue;
                }
                LoadLettering();
                // The wrap width is 30% of the screen width, capped at 137. For example, w = 400
                // gives 120, and w = 600 gives 137.
                float wrap = Mathf.Min(w * 0.3f, 137f);
                CouncilLetter speech = WrapCouncilSpeech(seat, wrap);
                // The width fits the wider of two things: the name plus 15 pixels for the seal on
                // its left, or the longest wrapped line. The height is 19 for the name row plus 14
                // per line, so three lines give 61. SpeechPosition gets 12 more pixels of width
                // for padding.
                float width = Mathf.Max(HudMeasure(seat.name, 16) + 15f, speech.widest);
                float height = 19 + speech.lines.Count * 14;
                Rect bubble = SpeechPosition(mouth, width + 12f, height, w, bottom);
                councilBubbles.Add(bubble);
                // The tail is drawn before the body, so the bubble's fill covers any dots that
                // fall inside the rectangle.
                DrawBarkTail(bubble, mouth);
                // Two overlapping ink bars, each inset 2 on one axis, give the body clipped
                // corners. The paper fill is inset one pixel, with a highlight line along the top
                // and a rule along the bottom.
                Bar(bubble.x + 2f, bubble.y, bubble.width - 4f, bubble.height, HudInk);
                Bar(bubble.x, bubble.y + 2f, bubble.width, bubble.height - 4f, HudInk);
                Bar(bubble.x + 1f, bubble.y + 2f, bubble.width - 2f, bubble.height - 4f, FolioPaper);
                Bar(bubble.x + 3f, bubble.y + 1f, bubble.width - 6f, 1f, HudPaper);
                Bar(bubble.x + 2f, bubble.yMax - 2f, bubble.width - 4f, 1f, FolioRule);
                // The seal is drawn twice: beside the name in the bubble and five pixels above the
                // mouth. This ties the text to the figure that speaks it.
                VoiceSeal(seat.number, bubble.x + 8f, bubble.y + 8f);
                VoiceSeal(seat.number, mouth.x, mouth.y - 5f);
                HudText(bubble.x + 15f, bubble.y + 1f, seat.name, FolioRust, 16);
                // Speech lines start 15 below the bubble top and sit 14 apart, under the name row.
                for (int i = 0; i < speech.lines.Count; i++) HudText(bubble.x + 6f, bubble.y + 15f + i * 14, speech.lines[i], FolioInk, 16);
            }
        }

        bool CouncilClearingOccupied => councilActors.Count > 0;

        /// <summary>Position of the bench at this index: three to a row, each row set further back.</summary>
        static Vector2 CouncilBayAt(int index)
        {
            // Columns 0, 1 and 2 sit at the centre, one pitch in negative x and one pitch in
            // positive x from CouncilFrontBay. Each further row of three lies 43 lower in y.
            // Example: index 4 is column 1, row 1, so the front bay plus (-CouncilBayPitch, -43).
            int column = index % 3;
            return CouncilFrontBay + new Vector2((column == 1 ? -1 : column == 2 ? 1 : 0) * CouncilBayPitch, -43f * (index / 3));
        }

        /// <summary>Where the keeper stands beside the next free bench.</summary>
        Vector2 CouncilLeverApproach
        {
            get
            {
                // Targets the bench the next exile will use. If the last bay already holds an
                // exile, StageCouncilExile adds a new bay at index Count; otherwise it reuses the
                // last one. With two bays and the last filled this gives index 2, with the last
                // empty it gives 1, and with none it gives 0. The (11,16) offset matches the walk
                // end StageCouncilExile plans.
                int next = councilBays.Count;
                int rear = next > 0 && councilBays[next - 1].exile != null ? next : Mathf.Max(0, next - 1);
                return CouncilBayAt(rear) + new Vector2(11f, 16f);
            }
        }

        /// <summary>The fire, the staging ground, and every bench kept clear of the throng.</summary>
        static bool CouncilReservedForGathering(Vector2 p)
        {
            // True inside a radius of 63 around the fire, or inside a box 74 to either side of the
            // front bench's x. The box reaches from 102 below the front bench's y to 20 above it,
            // which covers the rows at 43 and 86 behind it.
            return (p - councilFireAt).sqrMagnitude < 63f * 63f
                || (Mathf.Abs(p.x - CouncilFrontBay.x) < 74f && p.y >= CouncilFrontBay.y - 86f - 16f
                                                             && p.y <= CouncilFrontBay.y + 20f);
        }

        /// <summary>Full collision for the enactment set so nobody path-finds through the carved effigies.</summary>
        bool CouncilWorldBlocks(Vector2 p)
        {
            // The fire blocks inside an ellipse with half-axes 21 and 16. For example, offset
            // (15,10) gives 225/441 + 100/256 ≈ 0.90, which is under 1, so it blocks.
            Vector2 c = p - councilFireAt;
            if ((c.x * c.x) / (21f * 21f) + (c.y * c.y) / (16f * 16f) < 1f) return true; // stone ring
            foreach (CouncilBay bay in councilBays)
            {
                // Each bench blocks a box 36 wide and 22 high centred on its position.
                c = p - bay.at;
                if (Mathf.Abs(c.x) < 18f && Mathf.Abs(c.y) < 11f) return true; // gallows and planks
            }
            return false;
        }

        void PrepareCouncilWorld()
        {
            ringSheet = new CouncilSheet("EmberRing", 62, 60, 16, 31f, 32f);
            fireSheet = new CouncilSheet("Fire", 60, 66, 6, 30f, 55f);
            deckSheet = new CouncilSheet("Planks", 48, 48, 16, 24f, 28f);
            postSheet = new CouncilSheet("Upright", 20, 66, 16, 10f, 59f);
            beamSheet = new CouncilSheet("Lintel", 52, 80, 16, 26f, 75f);
            leverSheet = new CouncilSheet("Latch", 26, 32, 16, 13f, 25f);
            memorySheet = new CouncilSheet("Remembered", 36, 44, 8, 18f, 39f);
            councilRing = CouncilInk("Круг из речного камня", ringSheet, councilFireAt);
            councilFlame = CouncilInk("Огонь лесного схода", fireSheet, councilFireAt);
            // Setting the value on sharedMaterial changes it for every renderer that uses this
            // material, not only the flame.
            councilFlame.sharedMaterial.SetFloat("_FordSurface", 3f);
            // The hearth fixture sits at the fire, rounded to whole units, and starts lit. Torch
            // lights are marked dirty after it is added.
            councilHearth = new Fixture { position = Vector2Int.RoundToInt(councilFireAt), lit = true };
            // One empty bench is made at setup. StageCouncilExile reads the last entry of
            // councilBays, so at least one must exist.
            AddCouncilBay();
            // Poses the ring, the flame and the first bench at once, rather than waiting for the
            // first frame update.
            UpdateCouncilGround(Time.timeSinceLevelLoad);
            torchLightsDirty = true;
        }

        SpriteRenderer CouncilInk(string title, CouncilSheet sheet, Vector2 at)
        {
            // Places frame 0 of the sheet. PoseCouncilInk later swaps in the frame for the camera
            // angle or the animation time.
            return Place(title, sheet.Frame(0), at, 0, false);
        }

        /// <summary>
        /// Adds a bench at the next CouncilBayAt index. All six sprites start at the bench centre;
        /// UpdateCouncilGround later offsets the posts, beam and latch. The effigy stays hidden
        /// until an exile is assigned.
        /// </summary>
        CouncilBay AddCouncilBay()
        {
            Vector2 at = CouncilBayAt(councilBays.Count);
            CouncilBay bay = new CouncilBay
            {
                at = at,
                floor = CouncilInk("Помост · настил", deckSheet, at),
                west = CouncilInk("Помост · западный столб", postSheet, at),
                east = CouncilInk("Помост · восточный столб", postSheet, at),
                beam = CouncilInk("Помост · перевязь", beamSheet, at),
                lever = CouncilInk("Помост · рукоять", leverSheet, at),
                memory = CouncilInk("Помост · изгнанник", memorySheet, at)
            };
            bay.memory.enabled = false;
            councilBays.Add(bay);
            return bay;
        }

        void BeginCouncilClearing(IReadOnlyList<Resident> participants)
        {
            if (CouncilClearingOccupied) FinishCouncilClearing();
            // Saves the focus and zoom here; FinishCouncilClearing restores the zoom and may
            // restore the focus.
            councilSavedFocus = cameraFocus;
            councilSavedZoom = villageCamera.orthographicSize;
            enactedBay = null;
            leverActor = null;
            for (int i = 0; i < participants.Count; i++)
            {
                Resident person = participants[i];
                // Networked play takes the costume from the trade and local play from the person's
                // role. Three specific people with a monster costume get a trade or civilian
                // drawing instead; anyone else keeps theirs.
                Drawing costume = net ? library[Professions[NetActorTrade(person)]] : person.role;
                if (IsMonsterDrawing(costume) && person == watchHunter) costume = hunterCivilian;
                if (IsMonsterDrawing(costume) && person == localResident) costume = library[Professions[profession]];
                if (IsMonsterDrawing(costume) && person == secondTraveller) costume = library[Professions[otherPose.job]];
                // Seats are spaced evenly on an ellipse with half-axes 55 and 45, starting at π/2.
                // With four participants the angles are 90°, 180°, 270° and 0°, giving offsets
                // (0,45), (-55,0), (0,-45) and (55,0).
                float angle = Mathf.PI / 2 + i * 2 * Mathf.PI / participants.Count;
                Vector2 seat = councilFireAt + new Vector2(Mathf.Cos(angle) * 55f, Mathf.Sin(angle) * 45f);
                SpriteRenderer ink = Place("У совещательного огня · " + costume.name, costume.Find("IdleSouth").frames[0], seat, 0, false);
                CouncilActor actor = new CouncilActor
                {
                    person = person,
                    costume = costume,
                    ink = ink,
                    seat = seat,
                    figureWasVisible = person.figure.enabled
                };
                PocketOwner pocket;
                // A held item's sprite is hidden while the person is seated, and its previous
                // visibility is saved for FinishCouncilClearing.
                if (pocketOwners.TryGetValue(person, out pocket) && pocket.hand)
                {
                    actor.handWasVisible = pocket.hand.enabled;
                    pocket.hand.enabled = false;
                }
                person.figure.enabled = false;
                person.breath.enabled = false;
                councilActors.Add(actor);
            }
            if (targetSeal) targetSeal.enabled = false;
            if (travellerBadge) travellerBadge.enabled = false;
            cameraFocus = councilFireAt;
            UpdateCouncilWorld(Time.timeSinceLevelLoad);
        }

        SpriteRenderer CouncilPortraitFigure(Resident person)
        {
            if (person == null) return null;
            foreach (CouncilActor actor in councilActors) if (actor.person == person) return actor.ink;
            return person.figure;
        }

        /// <summary>
        /// Returns the seat for a seated person, otherwise their map position. A null person falls
        /// back to the fire.
        /// </summary>
        Vector2 CouncilSeatPosition(Resident person)
        {
            foreach (CouncilActor actor in councilActors) if (actor.person == person) return actor.seat;
            return person == null ? councilFireAt : person.at;
        }

        /// <summary>
        /// Ignores a null exile and an exile already on any bench. It reuses the last bench if that
        /// bench is empty, otherwise it adds one. The start time set here drives every later timing
        /// in UpdateCouncilWorld and UpdateCouncilGround.
        /// </summary>
        void StageCouncilExile(Resident exile, Resident keeper, int day)
        {
            if (exile == null) return;
            foreach (CouncilBay listed in councilBays) if (listed.exile == exile) return; // enactment stays singular
            enactedBay = councilBays[councilBays.Count - 1];
            if (enactedBay.exile != null) enactedBay = AddCouncilBay();
            enactedBay.exile = exile;
            enactedBay.day = day;
            enactedBay.started = Time.timeSinceLevelLoad;
            foreach (CouncilActor actor in councilActors)
                if (actor.person == exile) enactedBay.job = Mathf.Clamp(Array.IndexOf(Professions, actor.costume.name), 0, 5);
            // The keeper walks to the latch only when the keeper is not the exile.
            leverActor = keeper == exile ? null : keeper;
            if (leverActor != null)
                PlanCouncilApproach(CouncilSeatPosition(leverActor), enactedBay.at + new Vector2(11f, 16f));
        }

        /// <summary>
        /// Builds the keeper's path as a list of points. A clear straight segment needs no
        /// waypoints. Otherwise the candidates are eight points on a 64-by-52 ellipse around the
        /// fire, plus points 68 to either side of the front bench for each row. Every ordered pair
        /// whose segments are open is tried, and the shortest total length is kept. If none works,
        /// the path stays a straight start-to-end line.
        /// </summary>
        void PlanCouncilApproach(Vector2 start, Vector2 end)
        {
            councilApproach.Clear();
            councilApproach.Add(start);
            if (!OpenSegment(start, end))
            {
                List<Vector2> doors = new List<Vector2>(17);
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * Mathf.PI / 4;
                    doors.Add(councilFireAt + new Vector2(64f * Mathf.Cos(angle), 52f * Mathf.Sin(angle)));
                }
                // With three benches, rows run 0 to 1, which adds four side points. That makes 12
                // candidates and 144 pairs.
                for (int rows = 0; rows <= councilBays.Count / 3; rows++)
                    foreach (int side in new[] { -1, 1 })
                        doors.Add(CouncilFrontBay + new Vector2(side * 68f, 16f - rows * CouncilRowPitch));
                bool found = false;
                float best = float.PositiveInfinity;
                Vector2 bestFirst = default, bestSecond = default;
                foreach (Vector2 first in doors)
                {
                    if (!OpenSegment(start, first)) continue;
                    foreach (Vector2 second in doors)
                    {
                        float length = Vector2.Distance(start, first) + Vector2.Distance(first, second) + Vector2.Distance(second, end);
                        // The cheap length comparison runs before the segment tests. Using the
                        // same point for first and second gives a route with one waypoint.
                        if (length < best && OpenSegment(second, end) && OpenSegment(first, second))
                        {
                            found = true;
                            best = length;
                            bestFirst = first;
                            bestSecond = second;
                        }
                    }
                }
                if (found)
                {
                    councilApproach.Add(bestFirst);
                    // A single waypoint is added once, so no leg has zero length.
                    if (bestSecond != bestFirst) councilApproach.Add(bestSecond);
                }
            }
            councilApproach.Add(end);
            councilWalkLength = 0f;
            for (int i = 1; i < councilApproach.Count; i++) councilWalkLength += Vector2.Distance(councilApproach[i - 1], councilApproach[i]);
        }

        /// <summary>
        /// Converts a progress value from 0 to 1 into a position along the path; aim is the end of
        /// the current leg. Example: legs of 30 and 50 with progress 0.5 give 40 to cover, which is
        /// 10 into the second leg, so the lerp factor is 0.2. At progress 1 the loop falls through
        /// to the last point and the aim turns to the latch.
        /// </summary>
        Vector2 WalkToCouncilLever(float progress, out Vector2 aim)
        {
            float left = progress * councilWalkLength;
            for (int i = 1; i < councilApproach.Count; i++)
            {
                Vector2 from = councilApproach[i - 1], to = councilApproach[i];
                aim = to;
                float leg = Vector2.Distance(from, to);
                // A zero-length leg with nothing left to cover fails this test and is skipped, so
                // the division never sees a zero leg.
                if (left < leg) return Vector2.Lerp(from, to, left / leg);
                left -= leg;
            }
            aim = enactedBay.at + new Vector2(11f, 5f); // the latch, between the posts
            return councilApproach[councilApproach.Count - 1];
        }

        /// <summary>
        /// Benches staged on an earlier day switch to the bones frames, which start 24 cells later
        /// in the memory sheet.
        /// </summary>
        void AgeCouncilEffigies(int day)
        {
            foreach (CouncilBay bay in councilBays)
                if (bay.exile != null && day > bay.day) bay.bones = true;
        }

        void FinishCouncilClearing()
        {
            if (!CouncilClearingOccupied) return;
            foreach (CouncilActor actor in councilActors)
            {
                actor.person.figure.enabled = actor.figureWasVisible;
                PocketOwner pocket;
                if (pocketOwners.TryGetValue(actor.person, out pocket) && pocket.hand) pocket.hand.enabled = actor.handWasVisible;
                actor.ink.enabled = false;
                Destroy(actor.ink.gameObject);
            }
            councilActors.Clear();
            enactedBay = null;
            leverActor = null;
            villageCamera.orthographicSize = councilSavedZoom;
            cameraFocus = localResident != null ? feet : councilSavedFocus;
            cameraVelocity = lead = leadVelocity = Vector2.zero;
            UpdateCamera(0f);
        }

        bool CouncilFireInView()
        {
            if (CouncilClearingOccupied) return true;
            // Always true while the clearing is in use. Otherwise the fire must lie within the
            // half-view plus 150 pixels. Example: size 4 with 32 pixels per unit gives a
            // half-height of 128, and aspect 1.5 gives a half-width of 192, so the limits are 342
            // horizontally and 278 vertically.
            float halfHeight = villageCamera.orthographicSize * map.pixelsPerUnit;
            Vector2 onScreen = ToScreen(councilFireAt - cameraFocus);
            return Mathf.Abs(onScreen.x) < halfHeight * villageCamera.aspect + 150f
                && Mathf.Abs(onScreen.y) < halfHeight + 150f;
        }

        static string CouncilMotion(bool walk, string facing)
        {
            // Any facing other than East, West or North uses the South animations.
            switch (facing) {
            case "East": return walk ? "WalkEast" : "IdleEast";
            case "West": return walk ? "WalkWest" : "IdleWest";
            case "North": return walk ? "WalkNorth" : "IdleNorth";
            default: return walk ? "WalkSouth" : "IdleSouth";
            }
        }

        void UpdateCouncilWorld(float time)
        {
            if (!councilRing) return; // not yet built (defensive)
            if (CouncilClearingOccupied)
            {
                // held counts the seconds since the exile was staged. Over 1.1 s, carry eases the
                // focus from the fire to the bench, and the upward screen offset shrinks from 14
                // to 1.
                float held = enactedBay == null ? 0f : Mathf.Max(0f, time - enactedBay.started);
                float carry = enactedBay == null ? 0f : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(held / 1.1f));
                Vector2 focus = Vector2.Lerp(councilFireAt, enactedBay == null ? councilFireAt : enactedBay.at, carry);
                cameraFocus = focus + FromScreen(Vector2.up * Mathf.Lerp(14f, 1f, carry));
                // Zoom is the larger of the saved zoom and max(3.55, 2.85/aspect), with the aspect
                // floored at 0.4. Aspect 0.5 gives 5.7, while aspect 1.78 gives 1.6, so 3.55 is
                // used.
                villageCamera.orthographicSize = Mathf.Max(councilSavedZoom, // never cut in from a wider view
                                                           Mathf.Max(3.55f, 2.85f / Mathf.Max(0.4f, villageCamera.aspect)));
                villageCamera.transform.position = World(cameraFocus) + Vector3.back * 10f;
                foreach (CouncilActor actor in councilActors)
                {
                    if (enactedBay != null && actor.person == enactedBay.exile)
                    {
                        actor.ink.enabled = false;
                        continue;
                    }
                    Vector2 at = actor.seat;
                    Vector2 aim = enactedBay == null ? councilFireAt : enactedBay.at;
                    bool moving = false;
                    // The keeper walks for 1.65 s, eased by SmoothStep. From 1.65 to 2.3 s they
                    // play Work from its first frame, or keep their current motion if the costume
                    // has no Work.
                    if (enactedBay != null && actor.person == leverActor)
                    {
                        float progress = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(held / 1.65f));
                        at = WalkToCouncilLever(progress, out aim);
                        moving = progress < 1f;
                    }
                    string facing = FacingFire(ToScreen(aim - at));
                    Motion motion = actor.costume.Find(CouncilMotion(moving, facing));
                    bool pulling = actor.person == leverActor && held >= 1.65f && held < 2.3f;
                    if (pulling) motion = actor.costume.Find("Work") ?? motion;
                    // Other actors animate on level time shifted by person.offset, so their frames
                    // are offset from one another.
                    SetDrawing(actor.ink, motion.At(pulling ? held - 1.65f : time + actor.person.offset));
                    PoseFigure(actor.ink, at, 0f, 0);
                }
            }
            // Ground sprites are posed only while the fire is near the view or the clearing is in
            // use.
            if (CouncilFireInView()) UpdateCouncilGround(time);
        }

        void PoseCouncilInk(SpriteRenderer ink, CouncilSheet sheet, int frame, Vector2 at, float lift = 0f, int bias = 0)
        {
            Sprite pose = sheet.Frame(frame);
            // The sprite is set only when the frame changes.
            if (ink.sprite != pose) SetDrawing(ink, pose);
            PoseFigure(ink, at, lift, bias);
        }

        void UpdateCouncilGround(float time)
        {
            // Quantises the camera angle to 128 steps and wraps with & 127. For example, 90° gives
            // 32, and 359° rounds to 128, which wraps to 0.
            int facing = Mathf.RoundToInt(flatView.CameraAngle * 128f / 360f) & 127;
            PoseCouncilInk(councilRing, ringSheet, facing, councilFireAt, 0f, -3);
            // The flame runs at 10 frames a second over a 12-frame loop.
            PoseCouncilInk(councilFlame, fireSheet, Mathf.FloorToInt(time * 10f) % 12, councilFireAt, 0f, 1);
            foreach (CouncilBay bay in councilBays)
            {
                float held = bay.exile == null ? 0f : Mathf.Max(0f, time - bay.started);
                // The latch steps from orbit 0 to 6 between 1.7 and 2.12 s. Its frame is orbit ×
                // CouncilBearings + facing, so each latch step is a block of angle frames.
                int orbit = bay.exile == null ? 0 : Mathf.RoundToInt(6f * Mathf.SmoothStep(0f, 1f,
                            Mathf.InverseLerp(1.7f, 2.12f, held)));
                Vector2 deck = bay.at + new Vector2(0f, -3f);
                PoseCouncilInk(bay.floor, deckSheet, facing, bay.at, 0f, -22);
                PoseCouncilInk(bay.west, postSheet, facing, deck + new Vector2(-15f, 0f), 0f, 0);
                PoseCouncilInk(bay.east, postSheet, facing, deck + new Vector2(15f, 0f), 0f, 0);
                PoseCouncilInk(bay.beam, beamSheet, facing, deck, 0f, 2);
                PoseCouncilInk(bay.lever, leverSheet, orbit * CouncilBearings + facing, bay.at + new Vector2(11f, 5f), 0f, 1);
                if (bay.exile != null)
                {
                    // Between 1.98 and 2.27 s, remember lowers the effigy's lift from 15 to 12.5.
                    // Between 2.12 and 3.15 s, shock is a damped sine that shifts the effigy by
                    // 0.85× and tilts it by 2.2° per unit. At held 2.2, shock ≈
                    // sin(0.8)·e^(-0.368) ≈ 0.50, giving a 0.42 shift and a 1.1° tilt.
                    float remember = Mathf.InverseLerp(1.98f, 2.27f, held);
                    float shock = held > 2.12f && held < 3.15f
                                  ? Mathf.Sin((held - 2.12f) * 10f) * Mathf.Exp(-(held - 2.12f) * 4.6f)
                                  : 0f;
                    Vector2 risen = deck + new Vector2(0f, 1f);
                    // The pose comes from the direction screen-up faces in the world.
                    int pose = FacingFire(ToScreen(Vector2.up)) switch {
                        "East" => 1,
                        "North" => 2,
                        "West" => 3,
                        _ => 0
                    };
                    // Cell = 24 for bones + job × 4 + pose. For example, a bones effigy with job 2
                    // facing East uses cell 33.
                    int cell = (bay.bones ? 24 : 0) + bay.job * 4 + pose;
                    bay.memory.enabled = true;
                    PoseCouncilInk(bay.memory, memorySheet, cell, risen + FromScreen(new Vector2(shock * 0.85f, 0f)),
                                   Mathf.Lerp(15f, 12.5f, remember), 1);
                    bay.memory.transform.localRotation = upright * Quaternion.Euler(0f, 0f, shock * 2.2f);
                }
            }
        }

        void ReleaseCouncilWorld()
        {
            // Each sheet is released only if it was built.
            ringSheet?.Release(); fireSheet?.Release(); deckSheet?.Release();
            postSheet?.Release(); beamSheet?.Release(); leverSheet?.Release(); memorySheet?.Release();
        }

        /// <summary>Whether a work bench is open.</summary>
        bool CraftOpen => work.bench != null;

        /// <summary>Whether the character stands close enough to a ready worksite of the trade.</summary>
        bool CraftNear => workTarget != null && !wolfForm && !ChangingShape && !CraftOnCooldown
                          && (feet - workTarget.door).sqrMagnitude <= 26f * 26f;

        bool CraftConsumesInput { get; set; }

        /// <summary>
        /// The target is on cooldown while its ready time is later than the current craftTime.
        /// </summary>
        bool CraftOnCooldown => workTarget != null && workTarget.ready > craftTime;

        string CraftRole => TradeNames[profession];

        string CraftTitle => WorkTitles[profession];

        string CraftDestination => TradePlaces[profession];

        /// <summary>
        /// With no target, the waypoint falls back to the player's own feet.
        /// </summary>
        Vector2 CraftWaypoint => workTarget?.door ?? feet;

        /// <summary>The bench's notice while it is still shown.</summary>
        string CraftNotice => craftTime < work.noticeUntil ? work.workNotice : null;

        /// <summary>
        /// For each workshop placement, searches a square of trail nodes around the point 8 below
        /// it. The square reaches 52 units each way, so a step of 8 gives a span of 7 and a
        /// 15-by-15 grid. The nearest open, standable node becomes the door, and an unreachable
        /// workshop throws.
        /// </summary>
        void PrepareCrafts()
        {
            foreach (Placement placed in map.objects)
            {
                // The bridge pivot is one unit above the placement point, and CraftBridgeGap
                // measures its gap from there.
                if (placed.asset == "RepairBridge") bridgePivot = new Vector2(placed.x, placed.y + 1);
                int trade = Array.IndexOf(Workshops, placed.asset);
                if (trade < 0) continue;
                Vector2 shelf = new Vector2(placed.x, placed.y + 8);
                int node = Node(shelf);
                float best = float.PositiveInfinity;
                Vector2 door = shelf;
                int span = Mathf.CeilToInt(52f / wildMap.step);
                for (int i = -span; i <= span; i++) for (int j = -span; j <= span; j++)
                {
                    int col = node % trailWidth + j, row = node / trailWidth + i;
                    if (!OpenNode(col, row)) continue;
                    Vector2 foot = TrailPoint(col + row * trailWidth);
                    float dist = (foot - shelf).sqrMagnitude;
                    if (dist >= best || !CanStand(foot)) continue;
                    best = dist; door = foot;
                }
                if (float.IsInfinity(best))
                    throw new InvalidOperationException("Cannot approach " + placed.asset + " at " + shelf);
                worksites.Add(new Worksite { trade = trade, door = door });
            }
            bridgeArt = renderedVillage.Find("RepairBridge").GetComponent<SpriteRenderer>();
            bellArt = renderedVillage.Find("Belfry").GetComponent<SpriteRenderer>();
            moving.RemoveAll(item => item.renderer == bellArt || item.renderer == bridgeArt);
            SetDrawing(bridgeArt, library["RepairBridge"].Find("Broken").frames[0]);
            // Trail cells under the broken bridge stop counting as trail until it is mended.
            for (int cell = 0; cell < trail.Length; cell++)
                if (trail[cell] != 0 && CraftBridgeGap(TrailPoint(cell)))
                {
                    // Each blocked cell is saved with its index and original value before it is
                    // zeroed.
                    bridgeTrail.Add((cell, trail[cell]));
                    trail[cell] = 0;
                }
            SetDrawing(bellArt, library["Belfry"].Find("Still").frames[0]);
            councilToll = Resources.Load<AudioClip>("FordFlat/Hearth/CouncilToll");
            // Picks the first worksite at time 0, so any site whose ready time is above 0 counts
            // as busy.
            FindWorksite(0f);
        }

        /// <summary>
        /// The gap is a box 21 to either side of the pivot, from 47 to 6 below it. It stops
        /// blocking once the bridge is mended, and never blocks without bridge art.
        /// </summary>
        bool CraftBridgeGap(Vector2 at)
        {
            return bridgeArt && !bridgeMended && Mathf.Abs(at.x - bridgePivot.x) < 21f
                && at.y >= bridgePivot.y - 47f && at.y <= bridgePivot.y - 6f;
        }

        /// <summary>Picks the nearest worksite of the current trade, preferring one that is ready.</summary>
        void FindWorksite(float time)
        {
            // Busy sites get 100000000 added to their squared distance, which equals a 10000-unit
            // penalty. A ready site of the trade wins whenever one exists. workTarget stays null
            // when no site matches the trade.
            workTarget = null;
            float best = float.PositiveInfinity;
            foreach (Worksite site in worksites)
            {
                if (site.trade != profession) continue;
                float d = (site.door - feet).sqrMagnitude + (site.ready > time ? 100000000f : 0f);
                if (d >= best) continue;
                best = d;
                workTarget = site;
            }
        }

        /// <summary>Where the bell points and what it marks, if anything.</summary>
        bool CraftBellSignal(out Vector2 point, out string label)
        {
            byte clue;
            // A networked guest that knows the bell uses the host's point and clue, and the clue
            // drops to 0 once the local bell time runs out. Otherwise the clue is found locally.
            // Clue 1 labels a wounded villager, clue 2 a rune stone, and 0 means no signal.
            if (NetGuest && netBellKnown)
            {
                point = netBellPoint;
                clue = bellUntil > craftTime ? netBellClue : (byte)0;
            }
            else clue = FindCraftBellClue(feet, out point);
            label = clue == 2 ? "Рунный камень" : clue == 1 ? "Раненый" : null;
            return clue != 0;
        }

        /// <summary>A wounded villager nearby, else the nearest charged altar, while the bell still rings.</summary>
        byte FindCraftBellClue(Vector2 origin, out Vector2 point)
        {
            point = default;
            // Returns 0 once the bell stops. A nearby wounded villager beats any altar, and
            // otherwise the nearest charged altar wins. With neither, point stays default.
            if (bellUntil <= craftTime) return 0;
            if (WoundedVillagerNear(origin, out point)) return 1;
            float best = float.PositiveInfinity;
            foreach (int at in solidAltars)
                if (stones[at].phase == StonePhase.Charged)
                {
                    Vector2 altar = wildMap.sites[at].Point;
                    float d = (altar - origin).sqrMagnitude;
                    if (d >= best) continue;
                    best = d;
                    point = altar;
                }
            return float.IsInfinity(best) ? (byte)0 : (byte)2;
        }

        void UpdateCrafts(float time, float dt, Keyboard keys)
        {
            craftTime = time;
            DrawBelfry(time);
            CraftConsumesInput = CraftOpen;
            // With no bench open, it refreshes the target, and pressing G while near opens work
            // and consumes the input for this frame.
            if (!CraftOpen) { FindWorksite(time); if (CraftNear && keys?.gKey.wasPressedThisFrame == true) { BeginWork(workTarget); CraftConsumesInput = true; } return; }
            // ?? binds tighter than ?:, so pick is 0 unless the left button was pressed this
            // frame.
            int pick = Mouse.current?.leftButton.wasPressedThisFrame ?? false ? WorkPanelButton() : 0;
            // Closes the bench on any of these: no keyboard, wolf form or a shape change, a
            // changed trade, the feet over 32 from the door (wider than the 26 needed to open),
            // Esc, or panel button 2.
            if (keys == null || wolfForm || ChangingShape || profession != work.bench.trade
                || (feet - work.bench.door).sqrMagnitude > 32f * 32f || keys.escapeKey.wasPressedThisFrame || pick == 2) { work.bench = null; return; }
            // H or panel button 1 toggles the help display, and the work step still runs in the
            // same frame.
            if (keys.hKey.wasPressedThisFrame || pick == 1) work.workHelp = !work.workHelp;
            StepWork(dt, ReadCraftButtons(keys), ReadCraftHeld(keys));
        }
    }
}
