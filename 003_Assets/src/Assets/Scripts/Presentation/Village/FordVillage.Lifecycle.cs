/*
 * Builds a pixel-art village from a JSON layout and drives it every frame. CreateVillage places
 * one SpriteRenderer per layout entry, sorted by pixel row, and sorts each entry into a resident,
 * a fixture, bendable growth or looping scenery. Update then runs input, daylight, camera,
 * scenery, wildlife and residents in a fixed order; when a FordFlatVillage component is present,
 * watch, council, craft and market systems run as well. Every sprite change goes through
 * SetDrawing, which caches one material per texture; OnDestroy frees those materials with the
 * meshes and sky material. Gusts are scheduled on the level clock, and GustAge converts each one
 * into a per-plant age for Wind and BendLeaves.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Actor.Presentation
{
    public sealed partial class FordVillage : MonoBehaviour
    {
        // Builds the village unless the scene already holds its drawings.
        void Start()
        {
            if (library.Count == 0) CreateVillage(null);
            // flatView is only assigned inside CreateVillage, so on a fresh build this test sees
            // the component just looked up.
            if (flatView) FordNetSession.EnsureFor(gameObject.scene);
        }

        /// <summary>
        /// A non-null resumeAt replaces the spawn point for the traveller; null falls back to the
        /// flat view's StartAt or the layout's spawn.
        /// </summary>
        void CreateVillage(Vector2? resumeAt)
        {
            // Every Place call parents under this transform, so it must exist before the first
            // placement.
            renderedVillage = new GameObject("Village drawings").transform;
            renderedVillage.SetParent(transform, false);
            map = JsonUtility.FromJson<Layout>(layout.text);
            nextGust = Between(1f, 3f);
            foreach (Drawing drawing in drawings) library.Add(drawing.name, drawing);
            bendProperties = new MaterialPropertyBlock();
            flatView = GetComponent<FordFlatVillage>();
            // Headless mode needs both the flat view and an exact "--ford-server" entry among the
            // command-line arguments.
            netHeadlessWorld = flatView && Array.IndexOf(Environment.GetCommandLineArgs(), "--ford-server") >= 0;
            // Extension drawings load before Prepare, so they are included in the distinct drawing
            // set it receives.
            if (flatView) LoadExtensionDrawings();
            if (flatView)
            {
                if (!netHeadlessWorld)
                    flatView.Prepare(library.Values.Distinct().ToArray(), map.pixelsPerUnit);
            }
            else PrepareGeometry();
            PrepareCover();
            PrepareLighting();

            // Centre of the map in pixels; the ground's order of -5000 keeps it under water
            // effects and crossings, whose offsets bring rows of 0 and above no lower than -3000.
            var center = new Vector2(map.width, map.height) * 0.5f;
            Place("River valley", ground, center, -5000);
            foreach (Placement placed in map.objects)
            {
                // The headless server skips asset kinds it never reads.
                if (netHeadlessWorld && Array.IndexOf(Professions, placed.asset) < 0 &&
                    placed.asset is not "OilTorch" and not "RepairBridge" and not "Belfry")
                    continue;
                var drawing = library[placed.asset];
                // Feet on the footprint below the tile.
                var pixel = new Vector2(placed.x, placed.y + 1);
                // Sorting follows the tile row, so a thing on row 120 draws over one on row 80.
                int order = placed.y;
                switch (placed.asset)
                {
                    // Water surface effects draw beneath everything else.
                    case "RiverGlints" or "RiverFoam" or "LanternReflection":
                        // A glint on row 100 gets -2900 and a bridge on row 100 gets -2100, so
                        // crossings cover the water effects while both stay under ordinary
                        // row-sorted objects.
                        order -= 3000;
                        break;
                    // Every crossing sits on the ground.
                    case "Footbridge" or "RepairBridge" or "FordStones":
                        order -= 2200;
                        break;
                }
                // Gardens are built entirely by PlantGarden and skip every later step for this
                // entry.
                if (placed.asset == "KitchenGarden")
                {
                    PlantGarden(pixel, order, placed.flip);
                    continue;
                }
                var animation = drawing.Find(placed.clip);
                // Where the flat view supplies a garden for this asset, no Structure clip is used,
                // so no facade is planted and the sprite falls back to the animation or the still.
                var structure = flatView && flatView.HasGarden(placed.asset) ? null : drawing.Find("Structure");
                // The first Structure frame wins, then the first frame of the named clip, then the
                // still.
                var standing = Place(placed.asset,
                    structure?.frames[0] ?? animation?.frames[0] ?? drawing.still,
                    pixel, order);
                standing.flipX = placed.flip;
                // Assets with a solid mesh get it attached, mirrored to match the sprite.
                if (solids.TryGetValue(placed.asset, out var mesh)) AttachGeometry(standing, mesh, placed.flip);
                if (structure != null)
                {
                    // facadeRoot sits 4 pixels higher on screen than the feet, because pixel y
                    // grows downward; it is cleared right after so later placements do not inherit
                    // it.
                    facadeRoot = pixel + Vector2.down * 4f;
                    PlantFacade(placed.asset, pixel, order, placed.flip);
                    facadeRoot = null;
                }
                // Any asset named in Professions becomes a resident; other assets animate as
                // scenery only when RegisterFixture returns false.
                if (Array.IndexOf(Professions, placed.asset) >= 0)
                    AddResident(drawing, standing, animation, pixel);
                else if (!RegisterFixture(placed, drawing, standing))
                {
                    // Wind-driven growth is recognised by its clip name, with Herbs included
                    // whatever its clip.
                    if (placed.clip == "Wind" || placed.asset == "Herbs")
                    {
                        bool border = placed.asset is "MeadowGrass" or "SilverGrass" or
                            "Sedge" or "Reeds" or "Herbs";
                        bool woody = placed.asset == "Briar";
                        if (border || woody)
                        {
                            // Bendable growth sorts a little behind its spot and
                            // gets a fringe of near leaves in front.
                            var item = standingScenery[standingScenery.Count - 1];
                            item.bias -= woody ? 5 : 7;
                            standingScenery[standingScenery.Count - 1] = item;
                            PoseScenery(item);
                            // The fringe sits 3 pixels lower on the map with order + 4, so it
                            // draws in front of the plant; in flat view its ink is rooted at the
                            // plant's own spot.
                            Place("Near leaves",
                                library["GrassFringe"].Find(placed.asset).frames[0],
                                pixel + Vector2.up * 3f, order + 4,
                                inkRoot: flatView ? pixel : default(Vector2?))
                                .flipX = placed.flip;
                        }
                        // Mirrored plants swap the east and west gust clips so they lean with the
                        // wind. brushRadius is 47% of the still's width, clamped to 6–19: a 30 px
                        // sprite gives 14.1 and a 50 px one gives 19. A zero radius sends the
                        // plant down the sprite-swapping path instead of bending. Border plants
                        // get no base lag; others get 0.26 s plus up to about 0.16 s of positional
                        // noise.
                        moving.Add(new Moving
                        {
                            renderer = standing, pixel = pixel,
                            calm = drawing.Find("Calm").frames[0],
                            east = drawing.Find(placed.flip ? "GustWest" : "GustEast"),
                            west = drawing.Find(placed.flip ? "GustEast" : "GustWest"),
                            brushRadius = (border || woody)
                                ? Mathf.Clamp(drawing.still.rect.width * 0.47f, 6f, 19f) : 0f,
                            height = drawing.still.rect.height, woody = woody,
                            lag = (border ? 0f : 0.26f)
                                  + 0.16f * Mathf.PerlinNoise(pixel.x * 0.04f, pixel.y * 0.04f)
                        });
                    }
                    else if (animation != null && animation.frames.Length > 1)
                        // Looping scenery starts at a position-dependent phase.
                        moving.Add(new Moving
                        {
                            renderer = standing, pixel = pixel, loop = animation,
                            phase = Mathf.PerlinNoise(pixel.x * 0.013f, pixel.y * 0.013f) * 3f
                        });
                }
            }
            // Spawn priority is the resume point, then the flat view's start, then the layout
            // spawn.
            feet = resumeAt ?? (flatView ? flatView.StartAt : new Vector2(map.spawnX, map.spawnY));
            player = Place("Traveller", library[Professions[0]].still, feet, (int)feet.y);
            // The traveller's renderer doubles as the local resident's figure, built from the
            // first profession's drawing.
            localResident = AddResident(library[Professions[0]], player, null, feet);
            CreateNightSky(center);
            PrepareWilds();
            PrepareAltars();
            if (flatView)
            {
                PrepareSatchel();
                PrepareVillageMarket();
                PrepareCrafts();
                PrepareVillageJobs();
                PrepareMonsterRoosts();
                PrepareCouncilWorld();
                ResumeWatch();
            }
            // Zero elapsed time and no keyboard: this only fills viewCos, viewSin and upright for
            // the Pose call that follows.
            UpdateView(0f, null);
            if (flatView) flatView.Pose(viewCos, viewSin, upright);
            // Matching previousFeet to feet makes the first frame's travel zero for gait and
            // brushing.
            previousFeet = cameraFocus = feet;
            UpdateCamera(0);
            // One frame of light immediately, so no first frame is drawn
            // against stale material values.
            UpdateDaylight(0, 0, false, false);
            UpdateNightSky(0, 0, false);
            UpdateMarketWorld(0, 0);
            TrackTravellerInk();
        }

        /// <summary>
        /// Scenery defaults to registered; callers pass scenery false to keep a renderer out of the
        /// scenery lists.
        /// </summary>
        SpriteRenderer Place(string title, Sprite sprite, Vector2 pixel, int order, bool scenery = true,
            Vector2? inkRoot = null)
        {
            var item = new GameObject(title);
            item.transform.SetParent(renderedVillage, false);
            item.transform.localPosition = World(pixel);
            var renderer = item.AddComponent<SpriteRenderer>();
            SetDrawing(renderer, sprite);
            renderer.sortingOrder = order;
            if (scenery) RegisterScenery(renderer, pixel, order, inkRoot);
            return renderer;
        }

        /// Swaps the sprite of a flat rail piece through the usual drawing path.
        internal void SetFlatRail(SpriteRenderer renderer, Sprite sprite) => SetDrawing(renderer, sprite);

        /// <summary>
        /// Single path for assigning sprites, so material, billboard and solid geometry always
        /// follow the sprite shown.
        /// </summary>
        void SetDrawing(SpriteRenderer renderer, Sprite sprite)
        {
            // The headless server draws no pixels: one shared material will do.
            if (netHeadlessWorld)
            {
                renderer.sprite = sprite;
                if (renderer.sharedMaterial != pixelMaterial) renderer.sharedMaterial = pixelMaterial;
                return;
            }
            // Flat mode may substitute other art for the requested sprite.
            if (flatView) sprite = flatView.Resolve(renderer, sprite);
            // The comparison uses the resolved sprite, so an unchanged look skips material and
            // geometry work.
            if (renderer.sprite == sprite) return;
            renderer.sprite = sprite;
            // One material per texture sheet, shared by every renderer drawing from that sheet.
            if (!materials.TryGetValue(sprite.texture, out var material))
            {
                var replacement = new Material(pixelMaterial)
                {
                    mainTexture = sprite.texture,
                    // Freed with everything else when the scene unloads.
                    hideFlags = HideFlags.DontSave
                };
                material = replacement;
                material.SetTexture("_FordJoinery", joinery);
                material.SetTexture("_FordLight", lanternLight.texture);
                // Scales world units to a 0–1 light-map coordinate: with 16 pixels per unit and a
                // map 1024 pixels wide, x gets 1/64, so 64 units span the full width.
                material.SetVector("_WorldToLight", new Vector4(
                    map.pixelsPerUnit / (float)map.width, map.pixelsPerUnit / (float)map.height,
                    0f, 1f));
                // The ground sheet takes the full light response; every other sheet takes 0.21.
                material.SetFloat("_LightResponse",
                    sprite.texture == ground.texture ? 1f : 0.21f);
                BindLighting(material, sprite.texture);
                material.SetFloat("_FordSolidCover",
                    solidSheets.Contains(sprite.texture) ? 1f : 0f);
                if (flatView) flatView.Configure(
                    material, sprite.texture, solidSheets, walkSurfaces, facades, library);
                // Cached under the texture so later sprites from the same sheet reuse this
                // material.
                materials.Add(sprite.texture, replacement);
            }
            if (renderer.sharedMaterial != material) renderer.sharedMaterial = material;
            if (flatView) flatView.BindBillboard(renderer);
            if (reliefDrawings.TryGetValue(renderer, out var relief))
                SyncGeometry(renderer, relief);   // Keep solid ink matched to the current look.
        }

        /// <summary>
        /// Unity disallows Destroy outside play mode, so each owned object uses DestroyImmediate
        /// there instead.
        /// </summary>
        void OnDestroy()
        {
            if (net) NetForget();
            if (flatView) ReleaseExtensionDrawings();
            if (flatView) { ReleaseWatchGraphics(); DisposeCrafts(); ReleaseHearthInks(); ReleaseCouncilWorld(); }
            foreach (var mesh in solids.Values)
            {
                if (Application.isPlaying) Destroy(mesh);
                else DestroyImmediate(mesh);
            }
            if (skyMaterial)
            {
                if (Application.isPlaying) Destroy(skyMaterial);
                else DestroyImmediate(skyMaterial);
            }
            // Materials created at runtime leave with the scene.
            foreach (var material in materials.Values)
            {
                if (Application.isPlaying) Destroy(material);
                else DestroyImmediate(material);
            }
        }

        /// <summary>
        /// Pixel y grows downward while world y grows upward, hence the negation: at 16 pixels per
        /// unit, pixel (32, 48) lands at (2, -3, 0).
        /// </summary>
        Vector3 World(Vector2 pixel) =>
            new Vector3(pixel.x / map.pixelsPerUnit, -pixel.y / map.pixelsPerUnit, 0);

        float Between(float low, float high)
        {
            // Uniform in [low, high), because NextDouble returns values from 0 up to but not
            // including 1.
            return low + (float)weather.NextDouble() * (high - low);
        }

        /// <summary>
        /// Walking backwards keeps RemoveAt from shifting entries the loop has not yet visited.
        /// </summary>
        void AdvanceWeather(float time)
        {
            // Drop gusts that have finished crossing the village.
            for (int index = gusts.Count - 1; index >= 0; index--)
                if (time > gusts[index].start + gusts[index].lifetime) gusts.RemoveAt(index);
            // A loop, not an if: after a long frame, every overdue gust is scheduled in turn.
            while (time >= nextGust)
            {
                // 190–335 px/s.
                float speed = Between(190f, 335f);
                float slant = Between(-0.3f, 0.3f);
                // Long enough for the line to clear the whole village.
                float life = (map.width + MathF.Abs(slant) * map.height) / speed + 2.5f;
                // Gusts whose whole life already passed during a catch-up are dropped, while the
                // schedule still advances.
                if (time <= nextGust + life)
                    gusts.Add(new Gust
                    {
                        start = nextGust, speed = speed, slant = slant, lifetime = life,
                        pace = Between(0.82f, 1.24f), east = weather.Next(2) == 0
                    });
                // Scheduled on the clock, never chained off the last gust.
                nextGust += Between(8f, 22f);
            }
        }

        // A bend's seconds past the gust's line (the line's first pixel
        // arrives at start; `lag` separates the rows the sweep meets).
        float GustAge(Moving plant, Gust gust, float time)
        {
            // An east-bound gust enters at x = 0 and a west-bound one at the right edge; the slant
            // term measures rows from the top for a positive slant and from the bottom otherwise.
            float travelled = gust.east ? plant.pixel.x : map.width - plant.pixel.x;
            float slant = gust.slant >= 0 ? plant.pixel.y : map.height - plant.pixel.y;
            // Example: east gust, plant at (500, 200), slant 0.2, speed 250, start 10, no lag,
            // pace 1, time 13 gives 3 − 540 / 250 = 0.84 s; pace then stretches or shrinks
            // playback.
            return (time - gust.start - (travelled + slant * MathF.Abs(gust.slant)) / gust.speed - plant.lag) * gust.pace;
        }

        // A standing grower's face: the newest in-progress gust that
        // reaches it wins.
        Sprite Wind(Moving plant, float time)
        {
            // Newest first, so overlapping gusts show the latest one still inside its clip; a
            // plant no gust reaches shows its calm frame.
            for (int index = gusts.Count - 1; index >= 0; index--)
            {
                Gust gust = gusts[index];
                float age = GustAge(plant, gust, time);
                var motion = gust.east ? plant.east : plant.west;
                if (age >= 0f && age < motion.length) return motion.At(age);
            }
            return plant.calm;
        }

        // A grower bent as a whole by gusts, weather and the traveller
        // brushing past.
        void BendLeaves(Moving plant, float time, float dt)
        {
            float wind = 0f;
            // Each gust bends the plant over this many paced seconds: 1.4 for grass and 1.55 for
            // woody growth.
            float reload = plant.woody ? 1.55f : 1.4f;
            for (int index = gusts.Count - 1; index >= 0; index--)
            {
                Gust gust = gusts[index];
                float age = GustAge(plant, gust, time) / reload;
                if (age < 0f || age >= 1f) continue;
                // sin² peaks mid-pass at 3.3 px for grass or 3.8 px for woody growth, signed by
                // gust direction; overlapping gusts add.
                float bell = MathF.Sin(MathF.PI * age);
                wind += (gust.east ? 1 : -1) * bell * bell
                    * (plant.woody ? 3.8f : 3.3f);
            }
            // Contact with the traveller's feet, strongest at the plant's base.
            Vector2 offset = feet - (plant.pixel + Vector2.up * (plant.contactBelow - 4f));
            // Contact is an ellipse around the plant's base: with radius 10 it reaches 13 px
            // sideways and 8.8 px vertically, falling smoothly from 1 at the centre to 0 at its
            // edge.
            float posX = offset.x / (plant.brushRadius + 3f);
            float posY = offset.y / (plant.brushRadius * 0.58f + 3f);
            float contact = 1f - Mathf.SmoothStep(0f, 1f,
                Mathf.Clamp01(posX * posX + posY * posY));
            var travel = ToScreen(feet - previousFeet);
            // The push direction resets once contact ends but is only re-chosen while the
            // traveller moves. The choice is the horizontal screen motion; if that is tiny, the
            // opposite of the plant's side; otherwise the vertical motion.
            if (contact <= 0.001f) plant.contactDirection = 0f;
            else if (travel.sqrMagnitude > 0.0001f)
                plant.contactDirection = Mathf.Abs(travel.x) > 0.04f
                    ? Mathf.Sign(travel.x)
                    : Mathf.Abs(ToScreen(offset).x) > 0.5f ? -Mathf.Sign(ToScreen(offset).x) : Mathf.Sign(travel.y);
            wind += WeatherBend(plant.pixel, time);
            // Wind-only art ignores brushing.
            float brush = plant.windOnly ? 0f
                : plant.contactDirection * contact * (plant.woody ? 6.5f : 4f);
            // Short grass bends no further than a fraction of its height.
            float cap = plant.woody ? 7.5f
                : Mathf.Min(5f, plant.height * 0.36f);
            float bending = Mathf.Clamp(wind + brush, -cap, cap);
            float focused = plant.bend;
            // Eased toward the target over 0.11 s for grass or 0.15 s for woody growth, with no
            // speed limit.
            plant.bend = Mathf.SmoothDamp(focused, bending,
                ref plant.bendVelocity, plant.woody ? 0.15f : 0.11f, float.PositiveInfinity, dt);
            // Tiny totals snap to rest, so idle plants stop reaching the property-block update
            // below.
            if (Mathf.Abs(plant.bend) + Mathf.Abs(bending) < 0.008f)
                plant.bend = plant.bendVelocity = 0f;
            if (focused == plant.bend) return;
            // Wind-only art bends about its top edge; other growth about its root.
            float footLine = plant.windOnly ? plant.pixel.y - plant.height
                                            : plant.pixel.y - 2f;
            // Packs the bend, the pivot line's offset from the plant's pixel (−2 or −height), the
            // signed inverse height and the size of one pixel in world units into one reused
            // property block.
            bendProperties.SetVector(BendId, new Vector4(plant.bend,
                footLine - plant.pixel.y, (plant.windOnly ? -1f : 1f) / plant.height, 1f / map.pixelsPerUnit));
            plant.renderer.SetPropertyBlock(bendProperties);
        }

        void Update()
        {
            float time = Time.timeSinceLevelLoad;
            var keys = Keyboard.current;
            float elapsed = Time.deltaTime;
            // When the online step reports it handled the frame, nothing else runs.
            if (flatView && OnlineFrame(time, elapsed)) return;
            if (flatView) UpdateFlatHudInput();
            if (flatView)
            {
                // Captured before StepCouncil so a council closing this frame can be detected.
                bool watchActive = CouncilActive;
                ConsiderPatrolNight(time);
                StepCouncil(elapsed);
                // A council that just closed may repose the whole world; skip
                // the rest of this frame.
                if (watchActive && !CouncilActive) return;
                if (CouncilActive)
                {
                    // While council text is being typed, keys do not turn the view.
                    UpdateView(elapsed, CouncilTyping ? null : keys);
                    PoseSuspendedVillage();
                    flatView.Pose(viewCos, viewSin, upright);
                    // During the bell cutscene the camera still moves; matching previousFeet to
                    // feet keeps brushing and gait from seeing travel.
                    if (BellCutscene) { previousFeet = feet; UpdateCamera(elapsed); }
                    DrawBelfry(time);
                    // Zero elapsed time holds the daylight clock still for the council.
                    UpdateDaylight(0f, time, false, false);
                    UpdateNightSky(elapsed, time, false);
                    AnimateScenery(time);
                    UpdateWildLights(time);
                    UpdateCouncilWorld(time);
                    UpdateMarketWorld(time, elapsed);
                    TrackTravellerInk();
                    return;
                }
                // A focused menu owns the keyboard: otherwise its submit and
                // selection keys would also reply to what is behind it.
                if (!HudConsumesInput) UpdateTablePlayers(keys);
                UpdateCrafts(time, elapsed, !HudConsumesInput && ResidentCanAct(localResident) && !WatchFinished ? keys : null);
            }
            // Outside flat view the traveller always takes input; in flat view crafts, focused
            // menus and a finished watch each block it.
            bool playerMoves = !flatView || (!CraftConsumesInput && !CraftOpen && !HudConsumesInput
                && !WatchFinished);
            UpdateView(elapsed, playerMoves ? keys : null);
            if (flatView)
            {
                AdvanceBatFlights(time);
                var governor = playerMoves && ResidentCanAct(localResident) ? keys : null;
                HandleVillageJobInput(governor);
                HandleMonsterInput(governor);
            }
            // Remembered to detect the daylight crossings below.
            float dayBefore = timeOfDay;
            UpdateDaylight(elapsed, time, playerMoves && !WatchRunning && keys?.nKey.wasPressedThisFrame == true,
                playerMoves && (!flatView || ResidentCanAct(localResident)) && keys?.fKey.wasPressedThisFrame == true);
            // A new rune day starts when timeOfDay rises past 0.25, or when it falls while ending
            // at or above 0.25 or starting below it; a drop from 0.98 to 0.02 triggers neither.
            bool dusk = dayBefore < 0.25f && timeOfDay >= 0.25f,
                dawn = timeOfDay < dayBefore && (timeOfDay >= 0.25f || dayBefore < 0.25f);
            if (dusk || dawn)
            {
                if (flatView) ResolveWatchDawn();
                NewRuneDay(time);
                if (flatView) ClearCompanionRunes();
            }
            // Saved before moving, so BendLeaves and the gait code, which run later this frame,
            // see exactly this frame's travel.
            previousFeet = feet;
            MoveTraveller(time, playerMoves && (!flatView || ResidentCanAct(localResident)) ? keys : null);
            if (flatView) StepOtherTravellers(time, elapsed, playerMoves ? keys : null);
            if (flatView)
            {
                flatView.Pose(viewCos, viewSin, upright);
                // The scroll wheel zooms only while the traveller can move; a missing mouse reads
                // as zero.
                flatView.Zoom(villageCamera, playerMoves ? Mouse.current?.scroll.ReadValue().y ?? 0 : 0, elapsed);
            }
            UpdateCamera(elapsed);
            AnimateScenery(time);
            UpdateNightSky(elapsed, time,
                playerMoves && !WatchRunning && keys?.pKey.wasPressedThisFrame == true);
            UpdateAltars(time);
            UpdateWildlife(time, elapsed);
            UpdateWildLights(time);
            UpdateResidents(time, elapsed);
            if (flatView)
            {
                StepPatrols(time, elapsed);
                DrawNightWatch(time);
                UpdateSatchel(time, elapsed, playerMoves && !WatchFinished);
                CheckWatchVictory();
                MarkActiveTraveller(time);
                foreach (var resident in residents) DrawBatTravel(resident, time);
                UpdateCouncilWorld(time);
            }
            UpdateMarketDay();
            UpdateMarketWorld(time, elapsed);
            TrackTravellerInk();
        }

        // Holds the village still while a council runs.
        void PoseSuspendedVillage()
        {
            // Hidden figures are skipped; visible ones stand still with their breath hidden.
            foreach (var resident in residents)
            {
                if (!resident.figure.enabled) continue;
                PoseFigure(resident.figure, resident.at, 0f, 0);
                DrawItemInHand(resident);
                resident.breath.enabled = false;
            }
            foreach (var item in looseItems)
                PoseFigure(item.ink, item.at, 4f + 0.5f * Mathf.Sin(councilBeganAt * 2f + item.at.x * 0.1f), 0);
            foreach (var animal in fauna)
                PoseFigure(animal.ink, animal.at, animal.lift,
                    animal.species == Species.Bird && animal.lift > 10f ? 160 : 0);
            foreach (var print in hearthPrints) PoseFootprint(print);
            foreach (var snare in watchSnares) PoseFigure(snare.ink, snare.at, 0f, -2);
            foreach (var circle in dustCircles) PoseFigure(circle.ink, circle.at, 0f, -3);
            foreach (var bolt in watchBolts)
                PoseFlyingBolt(bolt, (councilBeganAt - bolt.fired) / bolt.duration);
            UpdateAltars(councilBeganAt);
            if (targetSeal) targetSeal.enabled = false;
            if (travellerBadge) travellerBadge.enabled = false;
        }

        // Only scenery near the camera's view is animated.
        void AnimateScenery(float time)
        {
            // Clamped to 0–0.1 s, so a long pause moves bends by at most one tenth of a second.
            float dt = Mathf.Clamp(time - lastSceneryTime, 0f, 0.1f);
            lastSceneryTime = time;
            AdvanceWeather(time);
            // Reach in pixels: orthographic size 5, aspect 1.78 and 16 pixels per unit give about
            // 142 px, plus a margin of 155 vertically or 160 horizontally.
            float reachY = villageCamera.orthographicSize * Mathf.Max(1f, villageCamera.aspect) * map.pixelsPerUnit + 155f;
            float reachX = villageCamera.orthographicSize * Mathf.Max(1f, villageCamera.aspect) * map.pixelsPerUnit + 160f;
            var eye = villageCamera.transform.position;
            // Inverse of World: camera units back to pixels, with y negated.
            var centre = new Vector2(eye.x * map.pixelsPerUnit, -eye.y * map.pixelsPerUnit);
            foreach (var item in moving)
            {
                if (Mathf.Abs(item.pixel.x - centre.x) > reachX || Mathf.Abs(item.pixel.y - centre.y) > reachY)
                    continue;
                AnimateSceneryItem(item, time, dt);
            }
        }

        void AnimateSceneryItem(Moving item, float time, float dt)
        {
            // A non-zero brushRadius marks growth that is bent in place; the rest swap frames from
            // their loop or the current gust.
            if (item.brushRadius > 0f)
            {
                BendLeaves(item, time, dt);
                return;
            }
            var face = item.loop != null ? item.loop.At(time + item.phase) : Wind(item, time);
            if (item.renderer.sprite != face) SetDrawing(item.renderer, face);
        }

        // A spot is walkable when it lies inside the map margin, nothing
        // blocks it, and the path mask is set around it.
        bool CanStand(Vector2 pixel)
        {
            // Layout rows count down from the top while texture rows count up from the bottom,
            // hence the flip.
            int x = Mathf.RoundToInt(pixel.x);
            int y = map.height - 1 - Mathf.RoundToInt(pixel.y);
            // The 4-pixel margin keeps the ±3 samples below inside the texture.
            if (x < 4 || y < 4 || x >= map.width - 4 || y >= map.height - 4) return false;
            if (flatView && (CraftBridgeGap(pixel) || CouncilWorldBlocks(pixel) || MarketBlocks(pixel)))
                return false;
            if (AltarBlocks(pixel)) return false;
            // Only four points 3 px from the spot are read, never its centre; all four need a red
            // channel above 0.5.
            return paths.GetPixel(x - 3, y).r > 0.5f && paths.GetPixel(x + 3, y).r > 0.5f
                && paths.GetPixel(x, y - 3).r > 0.5f && paths.GetPixel(x, y + 3).r > 0.5f;
        }

        /// <summary>
        /// Flat view uses Space for interaction and the classic view uses E.
        /// </summary>
        bool InteractPressed(Keyboard keys) =>
            flatView ? keys.spaceKey.wasPressedThisFrame : keys.eKey.wasPressedThisFrame;

        void MoveTraveller(float time, Keyboard keys)
        {
            var input = Vector2.zero;
            if (keys != null)
            {
                if (keys.tabKey.wasPressedThisFrame && morph == 0f && !wolfForm && !WatchRunning)
                {
                    // Cycles through every profession except the last: with five entries the index
                    // runs 0 to 3.
                    profession = (profession + 1) % (Professions.Length - 1);
                    action = null;
                }
                if (keys.aKey.isPressed || keys.leftArrowKey.isPressed) input.x--;
                if (keys.dKey.isPressed || keys.rightArrowKey.isPressed) input.x++;
                // Up decreases y because input is in screen terms with y growing downward,
                // matching pixel space; FromScreen turns it into a world heading.
                if (keys.wKey.isPressed || keys.upArrowKey.isPressed) input.y--;
                if (keys.sKey.isPressed || keys.downArrowKey.isPressed) input.y++;
            }
            PollRunes(time, keys);
            // While a morph is advancing, no walking, action or drawing update happens this frame.
            if (AdvanceMorph()) return;
            player.flipX = false;
            var body = CurrentBody;
            bool wolf = wolfForm;
            // Outside flat view, R alone starts a rescue; in flat view a nearby rescue must also
            // succeed.
            bool rescue = keys?.rKey.wasPressedThisFrame == true && (!flatView || TryRescueNearby());
            if (keys != null && ((InteractPressed(keys) && !usedAltar) || rescue))
            {
                string clip = rescue ? (wolf ? "Idle" + heading : "Rescue") : (wolf ? "Lunge" + heading : "Work");
                action = body.Find(clip);
                actionStart = time;
                if (flatView && wolf && InteractPressed(keys)) WolfStrikeResident();
            }
            bool walking = input != Vector2.zero;
            if (walking)
            {
                action = null;
                worldHeading = FromScreen(input.normalized);
                // The frame time is capped at 0.1 s, so a hitch moves the traveller at most one
                // tenth of a second of walking.
                var step = worldHeading * (Mathf.Clamp01(input.magnitude) * WalkSpeed * Mathf.Min(Time.deltaTime, 0.1f));
                feet = WalkOnPaths(feet, step);
            }
            // The heading is refreshed even while standing, from the last world heading and the
            // current view.
            heading = FacingFire(ToScreen(worldHeading));
            if (action != null && time - actionStart >= action.length) action = null;
            float moved = (feet - previousFeet).magnitude;
            // Walking is recomputed from actual movement, so pressing into a wall counts as idle.
            walking = moved > 0.001f;
            if (walking)
            {
                // Clip time advances with distance: one second of animation per 78 px walked, or
                // 94 px as a wolf.
                gaitTime += moved / (wolf ? 94f : 78f);
                idleTime = 0f;
            }
            else
            {
                idleTime += Time.deltaTime;
                gaitTime = 0f;
            }
            string gait = walking ? (wolf ? "Run" : "Walk") : "Idle";
            // A running action outranks the gait clip; gait clips play by distance when walking
            // and by idle time otherwise.
            SetDrawing(player, action != null
                ? action.At(time - actionStart)
                : body.Find(gait + heading).At(walking ? gaitTime : idleTime));
            PoseFigure(player, feet, 0f, 0);
        }

        // Moves in small steps, sliding along each axis that stays walkable.
        Vector2 WalkOnPaths(Vector2 at, Vector2 delta)
        {
            // Sub-steps are at most 2 px: a move of (5, 0) takes three steps of about 1.67 px.
            // Each axis is tested separately, so a blocked one is dropped while the other still
            // slides.
            int steps = Mathf.Max(1, Mathf.CeilToInt(delta.magnitude / 2f));
            for (int step = 0; step < steps; step++)
            {
                var across = at + Vector2.right * (delta.x / steps);
                if (CanStand(across)) at = across;
                var along = at + Vector2.up * (delta.y / steps);
                if (CanStand(along)) at = along;
            }
            return at;
        }
    }
}
