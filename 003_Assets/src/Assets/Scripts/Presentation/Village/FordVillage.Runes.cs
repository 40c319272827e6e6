/*
 * Handles the werewolf rune quest, the on-screen journey panel, camera rotation with its
 * world/screen transforms and depth sorting, night weather with lightning, and wild animals
 * spawned on a coarse trail grid. All of these pieces share the class's fields. PollRunes and
 * FindStones drive the rune state and the altar phases. UpdateAltars animates those altars.
 * DrawJourney reads the same state to draw the panel. UpdateView sets viewCos and viewSin, which
 * ToScreen, FromScreen, ViewDepth and every Pose method then use, so a view change is only correct
 * once it has run for the frame. PrepareWilds must run before Node, TrailPoint or TryWildSpawn,
 * because it sizes the trail grid and the search buffers.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Actor.Presentation
{
    public sealed partial class FordVillage : MonoBehaviour
    {
        /// <summary>
        /// Starts a new rune day. Every charged or spent altar is set to Falling from this time,
        /// the rune count is cleared, and any wolf form is dropped. The solid-altar index is
        /// rebuilt last, after RaiseStones, so that it reflects the final phases. Falling altars
        /// are left out of that index and stop blocking spawns.
        /// </summary>
        void NewRuneDay(float time)
        {
            foreach (var stone in stones)
                if (stone.phase is StonePhase.Charged or StonePhase.Spent)
                {
                    stone.phase = StonePhase.Falling;
                    stone.since = time;
                }
            runeCount = 0;
            if (wolfForm)
                worldHeading = FromScreen(ToScreen(worldHeading).x < 0f ? Vector2.left : Vector2.right);
            wolfForm = false;
            action = null;
            RaiseStones();
            IndexSolidAltars();
        }

        void IndexSolidAltars()
        {
            // Holds indices shared by stones and wildMap.sites. Only Charged and Spent altars
            // count as solid.
            solidAltars.Clear();
            for (int i = 0; i < stones.Count; i++)
                if (stones[i].phase is StonePhase.Charged or StonePhase.Spent)
                    solidAltars.Add(i);
        }

        /// <summary>
        /// Tests a box around each solid altar: |dx| &lt; 13 and -8 &lt; dy &lt; 3. A point at site
        /// + (10, 2) is blocked, while site + (10, 4) is not. With no map loaded, nothing blocks.
        /// </summary>
        bool AltarBlocks(Vector2 p)
        {
            if (wildMap == null)
                return false;
            foreach (int index in solidAltars)
            {
                Vector2 delta = p - wildMap.sites[index].Point;
                if (Mathf.Abs(delta.x) < 13f && delta.y > -8f && delta.y < 3f)
                    return true;
            }
            return false;
        }

        void FindStones()
        {
            // closestCharged tracks the nearest charged altar at any range, for the compass
            // plaque. nearbyStone is set only within a squared distance of 900 (30 units), so at
            // 25 units (625) it is set. Both stay -1 when no altar is charged.
            nearbyStone = closestCharged = -1;
            float closest = float.MaxValue;
            for (int i = 0; i < stones.Count; i++)
                if (stones[i].phase == StonePhase.Charged)
                {
                    float distance = (feet - wildMap.sites[i].Point).sqrMagnitude;
                    if (distance < closest)
                    {
                        closest = distance;
                        closestCharged = i;
                    }
                }
            if (closest <= 900f)
                nearbyStone = closestCharged;
        }

        void TellRunes(string text, float time)
        {
            // On the network authority, the notice is also stored for the acting peer with the
            // same 2.6 s expiry.
            if (NetAuthority)
                netNotices[netActingPeer] = ValueTuple.Create(text, time + 2.6f);
            runeMessage = text;
            messageUntil = time + 2.6f;
        }

        void PollRunes(float time, Keyboard keys)
        {
            // Runs before the early return, so the compass stays current even while input is
            // ignored.
            FindStones();
            usedAltar = false;
            // Input only counts for a marked, non-wolf resident who is not mid-change and has a
            // keyboard. This also guarantees keys is non-null below.
            if (!carriesWolfMark || keys == null || wolfForm || ChangingShape)
                return;
            if (InteractPressed(keys) && nearbyStone >= 0)
            {
                usedAltar = true;
                if (runeCount < 3)
                {
                    // Taking a rune marks the altar Spent. That starts its Taken animation and
                    // keeps it solid.
                    Stone stone = stones[nearbyStone];
                    stone.phase = StonePhase.Spent;
                    stone.since = time;
                    runeCount++;
                    RememberCouncilWitness(localResident, CouncilSight.Rune);
                    // On the third rune, the message depends on whether the moon is already up.
                    TellRunes(runeCount == 3 ? (MoonIsUp ? "Печать полна · T — принять облик" : "Печать полна · дождитесь ночи") : "Руна снята с камня", time);
                    // Searching again moves nearbyStone off the altar that was just spent.
                    FindStones();
                }
                else
                {
                    TellRunes("Все три руны уже собраны", time);
                }
            }
            if (!keys.tKey.wasPressedThisFrame)
                return;
            // Transformation needs both night and a full set of three runes. Either lack only
            // shows a message.
            if (!MoonIsUp)
            {
                TellRunes("Для превращения нужна ночь", time);
                return;
            }
            if (runeCount < 3)
            {
                TellRunes("Для превращения нужны три руны", time);
                return;
            }
            RememberCouncilWitness(localResident, CouncilSight.Change);
            // The three runes are consumed by the change. Setting messageUntil to 0 hides any
            // prompt at once.
            wolfForm = true;
            runeCount = 0;
            action = null;
            worldHeading = FromScreen(ToScreen(worldHeading).x < 0f ? Vector2.left : Vector2.right);
            heading = FacingFire(ToScreen(worldHeading));
            messageUntil = 0f;
        }

        // A ceremony owns the close view until its authored frames are complete.
        bool AdvanceMorph()
        {
            // Returns false when no change is running, so the caller's normal drawing goes ahead.
            if (!ChangingShape)
                return false;
            Motion moment = library[Professions[profession]].Find("Transform");
            // Morph moves toward 1 when becoming a wolf and toward 0 otherwise, at dt / clip
            // length, so a full change lasts one clip. With a 1.5 s clip and dt 0.02, the step is
            // about 0.0133.
            morph = Mathf.MoveTowards(morph, wolfForm ? 1f : 0f, Time.deltaTime / moment.length);
            // Keeps the sample time strictly inside the clip even at morph 1.
            float clock = Mathf.Min(moment.length - 0.001f, moment.length * morph);
            if (flatView)
            {
                localResident.facing = FacingFire(ToScreen(worldHeading));
                DrawMonsterMorph(localResident, library[Professions[profession]], morph, Time.timeSinceLevelLoad);
            }
            else
            {
                player.flipX = ToScreen(worldHeading).x < 0f;
                SetDrawing(player, moment.At(clock));
                PoseFigure(player, feet, 0f);
            }
            // Walk and idle clocks restart from zero once the ceremony ends.
            gaitTime = idleTime = 0f;
            return true;
        }

        void UpdateAltars(float time)
        {
            for (int i = 0; i < stones.Count; i++)
            {
                Stone stone = stones[i];
                Vector2 at = wildMap.sites[i].Point;
                float age = time - stone.since;
                // A falling altar whose Fall clip has finished becomes Dormant debris, and its
                // standing figure is hidden.
                if (stone.phase == StonePhase.Falling && age >= cairn.Find("Fall").length)
                {
                    stone.phase = StonePhase.Dormant;
                    stone.debris = true;
                    if (stone.figure)
                        stone.figure.enabled = false;
                }
                if (stone.debris)
                {
                    // The remains sprite is created once, then posed each frame at the same offset
                    // where the fall ends. Bias -3 sorts it just behind figures on the same ground
                    // line.
                    if (!stone.remains)
                        stone.remains = Place("Осколки алтаря", cairn.Find("Remains").frames[0], at);
                    PoseFigure(stone.remains, at + Vector2.right * 23f - FromScreen(Vector2.right * 17f), 0f, -3);
                }
                if (stone.phase == StonePhase.Dormant)
                    continue;
                // Charged altars loop Lit, each offset by 0.73 s per index so they do not pulse
                // together. Falling plays Fall by age. The remaining phase plays Taken once and
                // then Empty.
                Sprite sprite = (stone.phase == StonePhase.Charged ? cairn.Find("Lit") : stone.phase == StonePhase.Falling ? cairn.Find("Fall") : age < cairn.Find("Taken").length ? cairn.Find("Taken") : cairn.Find("Empty")).At(stone.phase == StonePhase.Charged ? time + i * 0.73f : age);
                if (!stone.figure)
                    stone.figure = Place("Рунный алтарь", sprite, at);
                stone.figure.enabled = true;
                SetDrawing(stone.figure, sprite);
                // The fall is eased by SmoothStep. At half the Fall length, the figure is halfway
                // to the debris offset.
                float fall = stone.phase == StonePhase.Falling ? Mathf.SmoothStep(0f, 1f, age / cairn.Find("Fall").length) : 0f;
                PoseFigure(stone.figure, at + fall * (Vector2.right * 23f - FromScreen(Vector2.right * 17f)));
            }
        }

        static string Bearing(Vector2 offset)
        {
            // 0.4142 is tan 22.5°, so an axis letter appears only when that axis exceeds 0.4142
            // times the other, which gives eight sectors. For (10, -2), only the east-west letter
            // passes; for (10, -10), both do.
            string north = Mathf.Abs(offset.y) > Mathf.Abs(offset.x) * 0.4142f ? (offset.y < 0f ? "С" : "Ю") : "";
            string east = Mathf.Abs(offset.x) > Mathf.Abs(offset.y) * 0.4142f ? (offset.x < 0f ? "З" : "В") : "";
            return north + east;
        }

        void DrawJourney()
        {
            // Tints the white texture for a flat fill, then restores white so later GUI calls are
            // not tinted.
            void Wash(Rect area, Color32 colour)
            {
                GUI.color = colour;
                GUI.DrawTexture(area, Texture2D.whiteTexture);
                GUI.color = Color.white;
            }

            void Plaque(float x, float y, float width, string caption)
            {
                Wash(new Rect(x, y, width, 22f), new Color32(31, 32, 37, 219));
                Wash(new Rect(x, y, 2f, 22f), new Color32(139, 134, 106, 255));
                GUI.Label(new Rect(x + 8f, y, width - 10f, 22f), caption, journeyText);
            }

            if (!Application.isPlaying || wildMap == null)
                return;
            // Scales the UI against a 540-pixel reference height, clamped to 0.8–2.4, and lays out
            // in virtual units. At 1920×1080, zoom is 2 and width is 960. The previous matrix is
            // restored at the end.
            float zoom = Mathf.Clamp(Screen.height / 540f, 0.8f, 2.4f);
            Matrix4x4 retained = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(zoom, zoom, 1f));
            float width = Screen.width / zoom, high = Screen.height / zoom;
            journeyText ??= new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleLeft, normal = { textColor = new Color32(228, 218, 192, 255) } };
            if (carriesWolfMark)
            {
                string title = wolfForm ? (vampireNight ? "Облик вампира" : "Облик оборотня") : "Руны   " + runeCount + " / 3";
                Plaque(10f, 10f, 122f, title);
                if (!wolfForm)
                    for (int i = 0; i < 3; i++)
                    {
                        // Draws three small glyphs from 1-pixel rects at x 99, 109 and 119, inside
                        // the 122-wide title plaque. Collected runes use the light colour.
                        float x = 99f + i * 10f;
                        Color32 colour = i < runeCount ? new Color32(173, 207, 178, 255) : new Color32(100, 98, 89, 255);
                        Wash(new Rect(x, 16f, 1f, 10f), colour);
                        Wash(new Rect(x - 1f, 18f, 1f, 2f), colour);
                        Wash(new Rect(x - 2f, 17f, 1f, 2f), colour);
                        Wash(new Rect(x + 1f, 20f, 1f, 2f), colour);
                        Wash(new Rect(x + 2f, 19f, 1f, 2f), colour);
                    }
                // While collecting, this shows the bearing and zone of the nearest charged altar.
                // With all three runes, it shows whether the change is possible yet.
                if (!wolfForm && runeCount < 3 && closestCharged >= 0)
                    Plaque(10f, 34f, 165f, Bearing(wildMap.sites[closestCharged].Point - feet) + "  ·  " + wildMap.sites[closestCharged].zone);
                else if (!wolfForm && runeCount == 3)
                    Plaque(10f, 34f, 157f, MoonIsUp ? "T  Принять облик" : "До темноты");
            }
            if (flatView)
                Plaque(width - 109f, 10f, 99f, "Q ‹   " + FlatCompassNames[flatView.CurrentBearing] + "   › E");
            else
                Plaque(width - 88f, 10f, 78f, CompassNames[quarterTurn] + "   ·   Q  ↶");
            // A recent message outranks the take-rune hint. The hint's key label depends on the
            // view mode.
            string prompt = Time.timeSinceLevelLoad < messageUntil ? runeMessage : null;
            if (prompt == null && carriesWolfMark && !wolfForm && nearbyStone >= 0 && runeCount < 3)
                prompt = flatView ? "Пробел   Взять руну" : "E   Взять руну";
            if (prompt != null)
            {
                // The prompt is centred, measured with 20 units of padding, and sits 57 units
                // above the bottom.
                float promptWidth = journeyText.CalcSize(new GUIContent(prompt)).x + 20f;
                Plaque((width - promptWidth) * 0.5f, high - 57f, promptWidth, prompt);
            }
            GUI.matrix = retained;
        }

        /// <summary>
        /// Rotates by the view angle; FromScreen is the inverse rotation. At 90°, ToScreen(1, 0) is
        /// (0, 1) and FromScreen(0, 1) is back to (1, 0).
        /// </summary>
        Vector2 ToScreen(Vector2 p) => new(viewCos * p.x - viewSin * p.y, viewSin * p.x + viewCos * p.y);
        Vector2 FromScreen(Vector2 p) => new(viewCos * p.x + viewSin * p.y, -viewSin * p.x + viewCos * p.y);
        /// <summary>
        /// Uses the screen-space y of the root, the same as ToScreen's y. For example, at angle 0,
        /// root y 150 with bias 2 gives depth 3352.
        /// </summary>
        int ViewDepth(Vector2 root, float bias = 0f)
        {
            // Raised scenery has a lower visual root than its canvas head, so
            // the depth is fixed at the root plus a small authored bias rather
            // than rising with the facade that conceals its trunk.
            return 3200 + Mathf.RoundToInt(viewSin * root.x + viewCos * root.y + bias);
        }

        void RegisterScenery(SpriteRenderer ink, Vector2 at, int order, Vector2? inkRoot)
        {
            // Scenery claimed by the flat view is not tracked here.
            if (flatView && flatView.Attach(ink, at, this))
                return;
            if (ink.name == "Landing")
                ink.sortingOrder = -2150;
            // Very low orders are background. They are pushed back in z by order/1000 + 3 (for
            // -2150 that is 5.15) and never re-posed on rotation.
            if (ink.sortingOrder < -500)
            {
                ink.transform.localPosition += Vector3.forward * (-ink.sortingOrder * 0.001f + 3f);
                return;
            }
            if (ink.name is "Traveller" or "Breath" || solids.ContainsKey(ink.name))
                return;
            // The root is an explicit one if given; otherwise the facade's ground line at this x;
            // otherwise the placement point.
            Vector2 root = inkRoot ?? (facadeRoot.HasValue ? new Vector2(at.x, facadeRoot.Value.y) : at);
            if (facades.Contains(ink.sprite.texture))
            {
                // Facade sprites receive their paint origin in units, with y negated, through a
                // per-renderer property block.
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                block.SetVector("_FordPaintOrigin", new Vector4(at.x / map.pixelsPerUnit, -at.y / map.pixelsPerUnit, 1f, 0f));
                ink.SetPropertyBlock(block);
            }
            // bias = order - root.y. At view angle 0, this makes the computed depth exactly 3200 +
            // order, so the authored order is reproduced.
            ViewPiece piece = new ViewPiece { ink = ink, transform = ink.transform, root = root, attachment = at - root, bias = order - root.y };
            standingScenery.Add(piece);
            PoseScenery(piece);
        }

        void PoseScenery(ViewPiece p)
        {
            int depth = ViewDepth(p.root, p.bias);
            // The attachment is rotated from screen space, so it stays a fixed on-screen offset
            // while the root turns with the world.
            p.transform.SetLocalPositionAndRotation(World(p.root + FromScreen(p.attachment)) + DepthOffset(depth), upright);
            p.ink.sortingOrder = depth;
        }

        /// <summary>
        /// Each order step is 0.001 units of z around the 3200 centre, so 3300 gives 0.1.
        /// </summary>
        static Vector3 DepthOffset(int order) => Vector3.back * ((order - 3200) * 0.001f);

        void PoseFigure(SpriteRenderer ink, Vector2 groundPoint, float lift = 0f, int bias = 0)
        {
            int depth = ViewDepth(groundPoint, bias);
            // The lift shifts the sprite on screen only. Depth is still taken from the ground
            // point.
            ink.transform.SetLocalPositionAndRotation(World(groundPoint + FromScreen(Vector2.down * lift)) + DepthOffset(depth), upright);
            ink.sortingOrder = depth;
        }

        void UpdateView(float dt, Keyboard keys)
        {
            int turn;
            if (flatView)
            {
                // In the flat view, taps page between bearings, while held keys give a continuous
                // rotation. TakeTurn combines both.
                bool pagePrevious = keys?.qKey.wasPressedThisFrame ?? false;
                bool pageNext = keys?.eKey.wasPressedThisFrame ?? false;
                int rotation = (keys?.eKey.isPressed ?? false ? 1 : 0) - (keys?.qKey.isPressed ?? false ? 1 : 0);
                turn = flatView.TakeTurn((pageNext ? 1 : 0) - (pagePrevious ? 1 : 0), rotation);
            }
            else
                turn = keys?.qKey.wasPressedThisFrame == true ? keys.shiftKey.isPressed ? -1 : 1 : 0;
            if (turn != 0)
            {
                // Adding 4 keeps the modulo non-negative, so 0 - 1 becomes 3. DeltaAngle turns the
                // short way; from 270° to 0°, the target becomes 360°.
                quarterTurn = flatView ? flatView.TargetBearing : (quarterTurn + turn + 4) % 4;
                turnStart = viewAngle;
                float target = quarterTurn * (flatView ? 45 : 90);
                turnTarget = viewAngle + Mathf.DeltaAngle(viewAngle, target);
                // Keeps the current angular speed, so an interrupted turn blends into the new one.
                initialTurnVelocity = turnVelocity;
                turnProgress = 0f;
            }
            // A settled view is skipped. A dt of 0 forces progress to 1, which snaps the view and
            // recomputes everything.
            if (turnProgress >= 1f && dt > 0f && turn == 0)
                return;
            float duration = flatView ? 0.39f : 0.32f;
            turnProgress = dt == 0f ? 1f : Mathf.Min(1f, turnProgress + dt / duration);
            float t = turnProgress;
            if (t >= 1f)
            {
                // Setting the exact final angle from the bearing stops floating drift from
                // building up over many turns.
                viewAngle = quarterTurn * (flatView ? 45 : 90);
                turnVelocity = 0f;
            }
            else if (flatView)
            {
                float change = turnTarget - turnStart;
                // The seed term, seed·t·(1-t)², is zero at both ends and starts with slope seed,
                // so the turn begins at the inherited speed. Clamping it to twice the change
                // limits overshoot.
                float seed = Mathf.Clamp(initialTurnVelocity * duration, -2f * Mathf.Abs(change), 2f * Mathf.Abs(change));
                float mirror = 1f - t;
                viewAngle = turnStart + change * t * t * (3f - 2f * t) + seed * t * mirror * mirror;
                // Differentiating the same phase-plane gives a continuous
                // rate, so an interrupted settle blends into the next turn.
                turnVelocity = (6f * change * t * mirror + seed * mirror * (1f - 3f * t)) / duration;
            }
            else
                viewAngle = Mathf.SmoothStep(turnStart, turnTarget, t);
            viewCos = Mathf.Cos(viewAngle * Mathf.Deg2Rad);
            viewSin = Mathf.Sin(viewAngle * Mathf.Deg2Rad);
            if (turnProgress == 1f)
            {
                // At rest on a right angle, cos and sin are rounded to exact -1, 0 or 1. Odd flat
                // bearings are 45° diagonals and stay unrounded, since rounding 0.707 would give
                // 1.
                if (!flatView || (quarterTurn & 1) == 0)
                {
                    viewCos = Mathf.Round(viewCos);
                    viewSin = Mathf.Round(viewSin);
                }
            }
            if (flatView)
                flatView.SetAngle(viewAngle);
            // upright is reused by every Pose method, so it must be set before the scenery is
            // re-posed below.
            upright = Quaternion.Euler(0f, 0f, viewAngle);
            villageCamera.transform.rotation = upright;
            Shader.SetGlobalVector(ViewAxesId, new Vector4(viewCos, viewSin, 0f, 0f));
            // Standing sprites are turned upright to the lens again and their
            // depth is recalculated for the new angle.
            foreach (ViewPiece piece in standingScenery)
                PoseScenery(piece);
        }

        void CreateNightSky(Vector2 centre)
        {
            // Builds a full-screen veil at the map centre, sorted at 16000 above the village,
            // using a non-saved weather material and a thunder audio source. airSeed offsets the
            // drift clock.
            Transform air = new GameObject("Night air").transform;
            air.SetParent(renderedVillage, false);
            air.localPosition = World(centre);
            weatherVeil = air.gameObject.AddComponent<SpriteRenderer>();
            weatherVeil.sprite = ground;
            weatherVeil.sortingOrder = 16000;
            skyMaterial = new Material(weatherShader) { hideFlags = HideFlags.DontSave };
            skyMaterial.SetFloat("_PixelsPerUnit", map.pixelsPerUnit);
            skyMaterial.SetFloat("_OrbitWeather", flatView ? 1f : 0f);
            skyMaterial.SetTexture("_Lamplight", lanternLight.texture);
            weatherVeil.sharedMaterial = skyMaterial;
            thunder = air.gameObject.AddComponent<AudioSource>();
            thunder.playOnAwake = false;
            thunder.clip = thunderClip;
            thunder.volume = 0.42f;
            airSeed = Between(0f, 800f);
        }

        static NightWeather WeatherForRoll(int roll)
        {
            // For a roll from 0 to 99, this gives Rain for 32 values, Fog for 29, Blizzard for 22
            // (61–82) and Thunderstorm for 17 (83–99).
            if (roll < 32) return NightWeather.Rain;
            if (roll < 61) return NightWeather.Fog;
            return roll >= 83 ? NightWeather.Thunderstorm : NightWeather.Blizzard;
        }

        void UpdateNightSky(float dt, float time, bool preview)
        {
            // Night runs from 0.72 through midnight to 0.28 of the day.
            bool night = timeOfDay >= 0.72f || timeOfDay < 0.28f;
            // A guest that has received the host's weather follows it instead
            // of rolling a second forecast.
            if ((!NetGuest || !netHasWeather) & night && (!nightSelected || preview))
            {
                // A forecast is rolled once at nightfall. In preview, each call steps to the next
                // of the four weathers instead.
                nightWeather = nightSelected ? (NightWeather)(((int)nightWeather + 1) % 4) : WeatherForRoll(weather.Next(100));
                nextStrike = time + Between(2.5f, 5f);
                strikeAt = -1000f;
            }
            if ((!night || preview) && thunder.isPlaying)
                thunder.Stop();
            nightSelected = night;
            // The wave is -1 at midnight and +1 at noon. It drives how strongly the weather shows.
            float wave = -Mathf.Cos(timeOfDay * 2f * Mathf.PI);
            float nightlight = 1f - Ramp(-0.38f, 0.11f, wave);
            Vector4 target = Vector4.zero;
            // Each weather owns the weatherWeights component at its enum index. The strike code
            // reads w for the storm.
            if (night)
                target[(int)nightWeather] = nightlight;
            // Weights move at 0.75 per second toward the target at night and drop to zero at once
            // in daylight.
            weatherWeights = night ? Vector4.MoveTowards(weatherWeights, target, dt * 0.75f) : Vector4.zero;
            if ((!NetGuest || !netHasWeather) & night && nightWeather == NightWeather.Thunderstorm && weatherWeights.w > 0.45f && time >= nextStrike)
            {
                // Places the strike 30–90 units to one side, with a vertical offset from -26 to
                // 40.
                float side = weather.Next(2) == 0 ? -1f : 1f;
                Vector2 screen = new Vector2(side * Between(30f, 90f), Between(-26f, 40f));
                float pan = side * 0.32f;
                if (flatView)
                {
                    // In the flat view, the strike is aimed in screen space and clamped inside the
                    // visible frame. Stereo pan then follows its screen x.
                    Vector2 aim = ToScreen(feet - cameraFocus) + screen;
                    float high = villageCamera.orthographicSize * map.pixelsPerUnit;
                    float wide = high * villageCamera.aspect;
                    aim.x = Mathf.Clamp(aim.x, -0.88f * wide, 0.88f * wide);
                    aim.y = Mathf.Clamp(aim.y, -0.78f * high, 0.85f * high);
                    strikeGround = cameraFocus + FromScreen(aim);
                    pan = 0.55f * aim.x / wide;
                }
                else
                    strikeGround = feet + screen;
                strikeSeed = Between(1f, 400f);
                strikeAt = time;
                if (Application.isPlaying && thunderClip)
                {
                    thunder.pitch = Between(0.91f, 1.06f);
                    thunder.panStereo = pan;
                    // Thunder lags by 0.17 s plus 0.006 s per unit of distance, so a strike 100
                    // units away is heard after 0.77 s.
                    thunder.PlayDelayed(0.17f + Vector2.Distance(feet, strikeGround) * 0.006f);
                }
                nextStrike = time + Between(9f, 19f);
            }
            float age = time - strikeAt;
            // The flash reaches full strength within 1/48 s and then decays as e^(-6·age), scaled
            // by storm weight. It is zero after 0.85 s; at age 0.1 it is about 0.55.
            float flash = age >= 0f && age < 0.85f ? Mathf.Min(1f, age * 48f) * Mathf.Exp(-age * 6f) * weatherWeights.w : 0f;
            Shader.SetGlobalVector(AirId, weatherWeights);
            Shader.SetGlobalVector(StrikeId, new Vector4(strikeGround.x, strikeGround.y, flash, strikeSeed));
            skyMaterial.SetFloat("_DriftClock", time + airSeed);
            // The veil is hidden when every weight is near zero.
            weatherVeil.enabled = weatherWeights.sqrMagnitude > 0.00001f;
        }

        /// <summary>
        /// Sway strength mixes the z, w and x weights, so fog-free y adds nothing. The travelling
        /// wave factor ranges from -0.1 to 1, so a full storm alone bends between -0.16 and 1.6.
        /// </summary>
        float WeatherBend(Vector2 at, float time) =>
            (weatherWeights.z * 2.4f + weatherWeights.w * 1.6f + weatherWeights.x * 0.45f) *
            (0.45f + 0.55f * Mathf.Sin(at.x * 0.019f + at.y * 0.009f - time * 2.1f));

        void PrepareWilds()
        {
            wildMap = JsonUtility.FromJson<TrailMap>(runeClearings.text);
            trail = hareTrails.bytes;
            // Uses ceiling division, so a 1000-wide map with step 8 gives 125 cells. The byte
            // table must hold exactly one byte per cell.
            trailWidth = (map.width + wildMap.step - 1) / wildMap.step;
            trailHeight = (map.height + wildMap.step - 1) / wildMap.step;
            if (trail.Length != trailWidth * trailHeight) throw new InvalidOperationException("Hare trails do not match village dimensions.");
            // The search buffers are sized to one slot per grid cell.
            queue = new int[trail.Length];
            parentNode = new int[trail.Length];
            visited = new int[trail.Length];
            // Makes 26 spawn tries anywhere on the map: nine fireflies (every third) and seventeen
            // birds.
            for (int i = 0; i < 26; i++)
                TryWildSpawn(feet, false, i % 3 == 0 ? Species.Firefly : Species.Bird, Time.timeSinceLevelLoad);
        }

        int Node(Vector2 p)
        {
            // Rounds to the nearest cell and clamps to the grid, so off-map points map to edge
            // cells.
            int x = Mathf.Clamp(Mathf.RoundToInt(p.x / wildMap.step), 0, trailWidth - 1);
            int y = Mathf.Clamp(Mathf.RoundToInt(p.y / wildMap.step), 0, trailHeight - 1);
            return x + y * trailWidth;
        }

        /// <summary>
        /// The inverse of Node. With step 8 and width 125, cell 130 is (40, 8).
        /// </summary>
        Vector2 TrailPoint(int n) => new(n % trailWidth * wildMap.step, n / trailWidth * wildMap.step);

        /// <summary>
        /// A nonzero trail byte marks an open cell; anything out of bounds counts as closed.
        /// </summary>
        bool OpenNode(int x, int y) => x >= 0 && y >= 0 && x < trailWidth && y < trailHeight && trail[x + y * trailWidth] != 0;

        bool Outskirts(Vector2 p)
        {
            // True outside an ellipse centred at (980, 750) with radii 318 by 235. The point
            // (1300, 750) is just outside.
            Vector2 normal = (p - new Vector2(980f, 750f)) / new Vector2(318f, 235f);
            return normal.sqrMagnitude > 1f;
        }

        /// <summary>
        /// Gives the camera's half extents in map units.
        /// </summary>
        Vector2 ViewHalf => new(villageCamera.orthographicSize * map.pixelsPerUnit * villageCamera.aspect, villageCamera.orthographicSize * map.pixelsPerUnit);

        bool OutsideView(Vector2 p, float padding)
        {
            Vector2 local = ToScreen(p - cameraFocus), half = ViewHalf;
            return Mathf.Abs(local.x) > half.x + padding || Mathf.Abs(local.y) > half.y + padding;
        }

        bool TryWildSpawn(Vector2 centre, bool nearby, Species species, float time)
        {
            for (int attempt = 0; attempt < 36; attempt++)
            {
                // A candidate is either near centre, just beyond the view plus 95 by 85 and
                // rotated to screen axes, or anywhere 38 units inside the map edges. It is then
                // snapped to a cell point.
                Vector2 candidate = nearby ? centre + FromScreen(new Vector2(Between(-1f, 1f) * (ViewHalf.x + 95f), Between(-1f, 1f) * (ViewHalf.y + 85f))) : new Vector2(Between(38f, map.width - 38), Between(38f, map.height - 38));
                int node = Node(candidate);
                candidate = TrailPoint(node);
                // Rejects closed cells, cells inside the village ellipse, cells visible within 18
                // units of the frame, and cells in altar boxes.
                if (trail[node] == 0 || !Outskirts(candidate) || !OutsideView(candidate, 18f) || AltarBlocks(candidate))
                    continue;
                int crowded = 0;
                foreach (Animal animal in fauna)
                {
                    float distance = (animal.at - candidate).sqrMagnitude;
                    // Any animal within 25 units, or more than seven within 145, rejects the spot.
                    // The value 100 guarantees rejection.
                    if (distance < 25f * 25f || (distance < 145f * 145f && ++crowded > 7))
                    {
                        crowded = 100;
                        break;
                    }
                }
                if (crowded > 7)
                    continue;
                // Fireflies come as a jittered swarm; every other species spawns singly.
                int count = species == Species.Firefly ? weather.Next(3, 6) : 1;
                for (int i = 0; i < count; i++)
                {
                    Vector2 at = species == Species.Firefly ? candidate + new Vector2(Between(-9f, 9f), Between(-6f, 6f)) : candidate;
                    string name = species switch { Species.Bird => BirdNames[weather.Next(3)], Species.Hare => "Hare", _ => "Glowworm" };
                    Drawing drawing = library[name];
                    Motion idle = drawing.Find(species == Species.Bird ? "Perch" : species == Species.Hare ? "Listen" : "Drift");
                    Motion travel = drawing.Find(species == Species.Bird ? "Flight" : species == Species.Hare ? "Bound" : "Drift");
                    SpriteRenderer ink = Place(name, idle.frames[0], at);
                    Animal animal = new()
                    {
                        species = species,
                        networkId = ++nextAnimalIdentity,
                        drawingKind = Array.IndexOf(NetSpecies, name),
                        idle = idle,
                        travel = travel,
                        ink = ink,
                        hop = species == Species.Bird ? drawing.Find("Hop") : null,
                        gather = species is Species.Firefly or Species.Hare ? drawing.Find("Gather") : null,
                        home = at,
                        at = at,
                        destination = at,
                        decide = time + Between(0.5f, 3f),
                        depart = time + Between(21f, 52f),
                        phase = Between(0f, 6f),
                        lift = species == Species.Firefly ? Between(6f, 13f) : 0f
                    };
                    fauna.Add(animal);
                    PoseFigure(ink, at, animal.lift);
                }
                // Succeeds after the first accepted spot. It fails only when all 36 tries are
                // rejected.
                return true;
            }
            return false;
        }

        Vector2 EscapeCorner(Vector2 at, int alternate = 0)
        {
            // Picks the corner of the view, widened by 43 units, on the side where the animal
            // already is.
            Vector2 local = ToScreen(at - cameraFocus);
            Vector2 half = ViewHalf + new Vector2(43f, 43f);
            Vector2 corner = new Vector2(local.x < 0f ? -half.x : half.x, local.y < 0f ? -half.y : half.y);
            bool xNear = Mathf.Abs(local.x) * half.x < Mathf.Abs(local.y) * half.y;
            // Alternate 0 keeps that corner. 1 and 2 each flip one axis, chosen by which side is
            // nearer, and 3 flips both.
            if (alternate == 3 || alternate == (xNear ? 1 : 2)) corner.x = -corner.x;
            if (alternate == 3 || alternate == (xNear ? 2 : 1)) corner.y = -corner.y;
            return cameraFocus + FromScreen(corner);
        }
    }
}
