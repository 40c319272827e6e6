/*
 * Loads eight-bearing sprite atlases from Resources and slices them into one cel per bearing and
 * animation phase. It maps the village's original sprites onto those plates so each renderer can
 * be switched to the cel for the current camera bearing. Prepare must run first: it sets the
 * scale, loads both albums and indexes the source sprites. Resolve then records each renderer,
 * Attach places it and builds its rail and paint-edge duplicates, and Configure fills the
 * per-material shader values. Each frame, TakeTurn moves TargetBearing, SetAngle publishes the
 * global turn pose, and Pose picks cels and depth-sorts placements. LateUpdate keeps billboard
 * edges in step, and OnDestroy frees the sprites and materials made here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Actor.Presentation
{
    /// <summary>
    /// A flat diorama facing eight fixed directions. Directional drawings replace the map's
    /// isometric opening pixels while geometry, footprints, wires, water, vehicles, NPCs and
    /// footsteps otherwise remain unchanged.
    /// </summary>
    [DisallowMultipleComponent, RequireComponent(typeof(FordVillage))]
    public sealed class FordFlatVillage : MonoBehaviour
    {
        /// <summary>
        /// Serialized and read here only through StartAt.
        /// </summary>
        [SerializeField] private Vector2 startAt = new(894f, 714f);
        /// <summary>
        /// Plates keyed by drawing name, filled by LoadAlbum; a repeated name across the two albums
        /// makes Add throw.
        /// </summary>
        private readonly Dictionary<string, Plate> plates = new();
        /// <summary>
        /// Maps each body atlas, and a bridge's two rail atlases, back to its plate, so Configure
        /// can tell plate materials from all others.
        /// </summary>
        private readonly Dictionary<Texture, Plate> sheets = new();
        /// <summary>
        /// Original village sprite to its plate and animation phase, filled by MapSource and looked
        /// up by Resolve.
        /// </summary>
        private readonly Dictionary<Sprite, (Plate plate, int phase)> sourceFrames = new();
        /// <summary>
        /// One Placed per renderer, created on its first Resolve; Attach succeeds only for
        /// renderers already in here.
        /// </summary>
        private readonly Dictionary<SpriteRenderer, Placed> byRenderer = new();
        /// <summary>
        /// Attached placements that Pose walks every call.
        /// </summary>
        private readonly List<Placed> placements = new();
        /// <summary>
        /// Surface renderer to its disabled-by-default child duplicate that draws with an edge
        /// material.
        /// </summary>
        private readonly Dictionary<SpriteRenderer, SpriteRenderer> paintEdges = new();
        /// <summary>
        /// One edge copy per source material, shared by every edge that uses that source and
        /// destroyed in OnDestroy.
        /// </summary>
        private readonly Dictionary<Material, Material> edgeMaterials = new();
        /// <summary>
        /// Drawing names read from the SoftInk JSON.
        /// </summary>
        private readonly HashSet<string> nativeSoftPaint = new();
        /// <summary>
        /// Textures of soft-listed drawings that have no directional plate; BindBillboard and
        /// Configure treat these as free billboards.
        /// </summary>
        private readonly HashSet<Texture> softBillboardSheets = new();
        private readonly List<SpriteRenderer> softBillboards = new();
        /// <summary>
        /// Every sprite created by Slice, so OnDestroy can free them.
        /// </summary>
        private readonly List<Sprite> allocated = new();
        /// <summary>
        /// Scratch block reused to copy billboard property blocks onto their edges.
        /// </summary>
        private MaterialPropertyBlock edgeProperties;
        /// <summary>
        /// Set by SetAngle when the camera is off an exact bearing; Sort then shows paint edges.
        /// </summary>
        private bool betweenBearings;
        /// <summary>
        /// Pixels per unit shared with the village map; LoadAlbum rejects albums at any other
        /// scale.
        /// </summary>
        private float ppu;
        /// <summary>
        /// Probe turns added by RequestTurn and consumed by the next TakeTurn.
        /// </summary>
        private int requestedStep;
        private int heldDirection;
        /// <summary>
        /// Unscaled time at which a held turn repeats next.
        /// </summary>
        private float nextHeldTurn;
        /// <summary>
        /// Zero means unset; Zoom seeds it from the camera on its first call.
        /// </summary>
        private float zoomTarget;

        /// <summary>
        /// Global shader vectors written by SetAngle for every material.
        /// </summary>
        private static readonly int TurnPoseId = Shader.PropertyToID("_FordTurnPose");
        private static readonly int TurnDeltaId = Shader.PropertyToID("_FordTurnDelta");

        internal Vector2 StartAt => startAt;
        /// <summary>
        /// Bearing the player asked for, kept in 0–7.
        /// </summary>
        internal int TargetBearing { get; private set; }
        /// <summary>
        /// Nearest whole bearing to CameraAngle; Choose selects cels with it.
        /// </summary>
        public int CurrentBearing { get; private set; }
        public float CameraAngle { get; private set; }
        public int DrawingCount => plates.Count;

        /// <summary>Behavioural witness that one deposited source drawing is present.</summary>
        public bool TryGetFrame(string asset, int bearing, out Sprite sprite)
        {
            // Cleared first so a missing drawing leaves the out value null.
            sprite = null;
            if (!plates.TryGetValue(asset, out var plate))
            {
                return false;
            }

            // The mask wraps any bearing into 0–7, e.g. 9 gives 1 and -1 gives 7; only phase-zero
            // cels are reachable here.
            sprite = plate.frames[bearing & 7];
            return true;
        }

        internal void Prepare(FordVillage.Drawing[] drawings, int pixelsPerUnit)
        {
            // Must be set before LoadAlbum, which compares each album's scale with it and slices
            // at this scale.
            ppu = pixelsPerUnit;
            edgeProperties = new MaterialPropertyBlock();
            var softInk = Resources.Load<TextAsset>("FordFlat/SoftInk");
            nativeSoftPaint.UnionWith(JsonUtility.FromJson<SoftInk>(softInk.text).drawings);
            // Buildings load before Objects; both go into the same name and sheet maps.
            LoadAlbum("Buildings");
            LoadAlbum("Objects");
            foreach (var drawing in drawings)
            {
                // Drawings without a directional plate keep their own sprites; only soft-listed
                // ones have their sheets recorded as billboards.
                if (!plates.TryGetValue(drawing.name, out var plate))
                {
                    if (nativeSoftPaint.Contains(drawing.name)
                        || (drawing.name.EndsWith("Winter") && nativeSoftPaint.Contains(drawing.name[..^6])))
                    {
                        softBillboardSheets.Add(drawing.still.texture);
                        foreach (var motion in drawing.motions)
                        {
                            foreach (var frame in motion.frames)
                            {
                                softBillboardSheets.Add(frame.texture);
                            }
                        }
                    }

                    continue;
                }

                // The still image is mapped with clip position 0, so it falls back to phase 0.
                MapSource(plate, drawing.still, 0);
                // Counts motion frames from 1, giving the fallback phase when a frame name has no
                // numeric suffix; frames already mapped neither remap nor advance the count.
                var clip = 1;
                foreach (var motion in drawing.motions)
                {
                    foreach (var frame in motion.frames)
                    {
                        if (!sourceFrames.ContainsKey(frame))
                        {
                            MapSource(plate, frame, clip++);
                        }
                    }
                }
            }
        }

        private void LoadAlbum(string section)
        {
            var prefix = "FordFlat/" + section + "/";
            var meta = Resources.Load<TextAsset>(prefix + "Drawings");
            if (!meta)
            {
                throw new InvalidOperationException("Missing directional drawings at " + prefix);
            }

            var album = JsonUtility.FromJson<Album>(meta.text);
            // A scale mismatch would size these cels differently from the map's own sprites, so it
            // stops loading.
            if (album.pixelsPerUnit != ppu)
            {
                throw new InvalidOperationException("Drawing scale differs from the village map in " + prefix);
            }

            foreach (var plate in album.views)
            {
                var file = prefix + plate.texture;
                plate.atlas = Resources.Load<Texture2D>(file);
                // Slice throws if the atlas failed to load, before any companion texture is read.
                plate.frames = Slice(plate, plate.atlas, plate.name);
                // The light-foot texture is optional, while the three turn textures below are
                // required.
                plate.lightFoot = Resources.Load<Texture2D>(file + "-LightFoot");
                plate.turnInk = Resources.Load<Texture2D>(file + "-TurnInk");
                plate.turnSite = Resources.Load<Texture2D>(file + "-TurnSite");
                plate.turnIndex = Resources.Load<Texture2D>(file + "-TurnIndex");
                if (!plate.turnInk || !plate.turnSite || !plate.turnIndex)
                {
                    throw new InvalidOperationException("Missing intermediate drawings at " + file);
                }

                // Emission textures are loaded only for buildings and the LampPost plate.
                if (section == "Buildings" || plate.name == "LampPost")
                {
                    plate.emission = Resources.Load<Texture2D>(file + "-Emission");
                }

                plate.nativeSoft = nativeSoftPaint.Contains(plate.name);
                plate.garden = plate.name is "HerbCottage" or "FerryHouse" or "Shrine";
                // Garden plates must carry exactly two phases.
                if (plate.garden && plate.phases != 2)
                {
                    throw new InvalidOperationException("Missing bare facade on " + plate.name);
                }

                if (plate.name is "Footbridge" or "RepairBridge")
                {
                    // With ?. a missing array yields null, which is not 4, so absent rail bounds
                    // throw too.
                    if (plate.northRailBounds?.Length != 4 || plate.southRailBounds?.Length != 4)
                    {
                        throw new InvalidOperationException("Missing rail footprints on " + plate.name);
                    }

                    // Rails are sliced with the body's cel size and phase count, so rail atlases
                    // must share the body atlas layout.
                    plate.northRail = Slice(plate,
                        Resources.Load<Texture2D>(file + "-NorthRail"), plate.name + " north rail");
                    plate.southRail = Slice(plate,
                        Resources.Load<Texture2D>(file + "-SouthRail"), plate.name + " south rail");
                }

                // Footprints are four values; CentreDepth and Configure read them as two corners.
                if (plate.footprint == null || plate.footprint.Length != 4)
                {
                    throw new InvalidOperationException("Missing ground footprint for " + plate.name);
                }
                // Add throws on a repeated name or texture, so no plate is registered twice.
                plates.Add(plate.name, plate);
                sheets.Add(plate.atlas, plate);
                if (plate.northRail != null)
                {
                    // Rail atlases point back to the same plate so Configure sees them as
                    // delivered rail textures.
                    sheets.Add(plate.northRail[0].texture, plate);
                    sheets.Add(plate.southRail[0].texture, plate);
                }
            }
        }

        private Sprite[] Slice(Plate plate, Texture2D atlas, string title)
        {
            if (!atlas)
            {
                throw new InvalidOperationException("Missing eight-bearing atlas for " + title);
            }

            // Eight cels per row when the atlas is eight cels wide, otherwise four per row and two
            // rows per phase: a 128-pixel cel in a 512-pixel atlas gives 4 columns and 2 rows.
            var columns = atlas.width == 8 * plate.width ? 8 : 4;
            var rows = 8 / columns;
            // The atlas must hold exactly phases sets of eight cels, and at least one set.
            if (plate.phases < 1 || atlas.width != columns * plate.width || atlas.height != rows * plate.height * plate.phases)
            {
                throw new InvalidOperationException($"{title}: atlas {atlas.width}×{atlas.height} cannot hold {plate.phases} sets of eight {plate.width}×{plate.height} cels.");
            }
            // Index layout is phase * 8 + bearing, the same formula Choose uses.
            var sprites = new Sprite[8 * plate.phases];
            // The pivot is given in pixels from the top-left, while Unity's is normalised from the
            // bottom: pivotY 96 of height 128 gives 0.25.
            var pivot = new Vector2(plate.pivotX / plate.width, 1f - plate.pivotY / plate.height);
            for (var i = 0; i < sprites.Length; i++)
            {
                // Cels are read left to right from the top row: with 4 columns, index 5 is column
                // 1 of the second row, at y = height - 2 * cel height.
                var rect = new Rect((i % columns) * plate.width, atlas.height - (i / columns + 1) * plate.height,
                    plate.width, plate.height);
                var sprite = Sprite.Create(atlas, rect, pivot, ppu, 0, SpriteMeshType.FullRect);
                // The name records the bearing in degrees and the phase, e.g. index 11 reads "135°
                // · 1".
                sprite.name = $"{title} {i % 8 * 45}° · {i / 8}";
                sprites[i] = sprite;
                // Kept so OnDestroy can free it, since Sprite.Create objects are not released with
                // the scene.
                allocated.Add(sprite);
            }
            return sprites;
        }

        private void MapSource(Plate plate, Sprite original, int inClip)
        {
            // Single-phase plates map every source sprite to phase 0.
            var phase = 0;
            if (plate.phases > 1)
            {
                var name = original.name;
                // The phase comes from a numeric suffix after the last underscore, so "Name_3"
                // gives 3; without one the clip position is used.
                var separator = name.LastIndexOf('_');
                if (separator < 0 || !int.TryParse(name[(separator + 1)..], out phase))
                {
                    phase = inClip;
                }
                // An out-of-range phase means the plate has no cels for this frame.
                if (phase < 0 || phase >= plate.phases)
                {
                    throw new InvalidOperationException("Unknown native animation cel " + plate.name + " / " + name);
                }
            }

            // Add throws if this sprite is already mapped.
            sourceFrames.Add(original, (plate, phase));
        }

        internal bool HasGarden(string name) => plates.TryGetValue(name, out var plate) && plate.garden;

        internal Sprite Resolve(SpriteRenderer ink, Sprite source)
        {
            // Sprites from other drawings pass through unchanged.
            if (!sourceFrames.TryGetValue(source, out var item))
            {
                return source;
            }

            if (!byRenderer.TryGetValue(ink, out var placed))
            {
                placed = new Placed { body = ink, plate = item.plate };
                byRenderer.Add(ink, placed);
            }
            // The phase follows the latest source sprite, so native animation drives which cel set
            // is shown.
            placed.phase = item.phase;
            return Choose(placed);
        }

        private Sprite Choose(Placed item)
        {
            // Flipped renderers mirror the bearing: -b & 7 turns 1 into 7 and 3 into 5, while 0
            // and 4 stay put.
            var bearing = item.body.flipX ? -CurrentBearing & 7 : CurrentBearing;
            // E.g. phase 1 at bearing 3 selects cel 11.
            var selected = item.phase * 8 + bearing;
            // Edges and rails are touched only when the cel changes; shown starts at -1, so the
            // first call always updates.
            if (selected != item.shown)
            {
                item.shown = selected;
                if (paintEdges.TryGetValue(item.body, out var edge))
                {
                    edge.sprite = item.plate.frames[selected];
                }
                if (item.northRail)
                {
                    item.northRail.sprite = item.plate.northRail[selected];
                    item.southRail.sprite = item.plate.southRail[selected];
                    // Rail edges exist because Attach's Rail helper gives each rail one.
                    paintEdges[item.northRail].sprite = item.northRail.sprite;
                    paintEdges[item.southRail].sprite = item.southRail.sprite;
                }
            }
            return item.plate.frames[selected];
        }

        internal bool Attach(SpriteRenderer ink, Vector2 position, FordVillage village)
        {
            // Only renderers Resolve has seen can be attached.
            if (!byRenderer.TryGetValue(ink, out var item))
            {
                return false;
            }
            // Kept in map pixels with y down; Pose converts it to world units.
            item.origin = position;
            placements.Add(item);
            // One block is shared by the body, any rails and their edges, so they receive the same
            // cel sources and origin.
            var properties = new MaterialPropertyBlock();
            // Rails are siblings of the body under its parent, not children, so Pose positions
            // them on their own.
            SpriteRenderer Rail(string name, Sprite frame)
            {
                var rail = new GameObject(name);
                rail.transform.SetParent(ink.transform.parent, false);
                var renderer = rail.AddComponent<SpriteRenderer>();
                village.SetFlatRail(renderer, frame);
                renderer.SetPropertyBlock(properties);
                // A cel foot remains the crossing's edge through the whole turn.
                AddPaintEdge(renderer, properties);
                return renderer;
            }

            // Its result fills both the last component of the paint origin and the cel-source
            // vector.
            var cel = village.FlatWindowSources(position, item.plate.footprint);
            // The origin goes in world units with y negated, as Pose does, with 1 in z.
            properties.SetVector("_FordPaintOrigin", new Vector4(
                position.x / ppu, -position.y / ppu, 1f, cel.x));
            properties.SetVector("_FordCelSources", cel);
            ink.SetPropertyBlock(properties);
            if (item.plate.northRail != null)
            {
                // shown was already set by the Choose call inside Resolve, so the rails start on
                // the body's current cel.
                item.northRail = Rail(ink.name + " north rail", item.plate.northRail[item.shown]);
                item.southRail = Rail(ink.name + " south rail", item.plate.southRail[item.shown]);
            }
            else
            {
                // Without rails the body itself gets the edge; bridge bodies get none.
                AddPaintEdge(ink, properties);
            }
            return true;
        }

        /// <summary>Keeps outline, cel sources and foot metadata synchronous with native props.</summary>
        private void AddPaintEdge(SpriteRenderer surface, MaterialPropertyBlock properties)
        {
            // A child of the surface, so it follows its transform, and on the same layer so the
            // same cameras draw it.
            var edgeObject = new GameObject("Paint edge");
            edgeObject.transform.SetParent(surface.transform, false);
            edgeObject.layer = surface.gameObject.layer;
            var edge = edgeObject.AddComponent<SpriteRenderer>();
            // Starts hidden; Sort and LateUpdate enable it only when needed.
            edge.enabled = false;
            edge.sprite = surface.sprite;
            edge.sharedMaterial = EdgeMaterial(surface.sharedMaterial);
            edge.SetPropertyBlock(properties);
            // Add throws if the surface already has an edge, which BindBillboard checks first.
            paintEdges.Add(surface, edge);
        }

        private Material EdgeMaterial(Material material)
        {
            // One copy per source material keeps the material count bounded.
            if (!edgeMaterials.TryGetValue(material, out var edge))
            {
                // DontSave keeps the runtime copy out of saved assets.
                edge = new Material(material) { hideFlags = HideFlags.DontSave };
                // Edge copies use ink pass 2 with depth writing off, while Configure sets pass 1
                // on the main material.
                edge.SetFloat("_FordInkPass", 2f);
                edge.SetInt("_FordDepthWrite", 0);
                edgeMaterials.Add(material, edge);
            }
            return edge;
        }

        /// <summary>
        /// Native clouds, kite trails and other free billboards do not receive SpriteShapes.
        /// LateUpdate makes their duplicate follow opacity changes made after Awake and
        /// removes it once its owner is destroyed.
        /// </summary>
        internal void BindBillboard(SpriteRenderer surface)
        {
            // Only sprites from soft-listed drawings without plates get an edge.
            if (!softBillboardSheets.Contains(surface.sprite.texture))
            {
                return;
            }

            // A second bind refreshes material and sprite instead of adding another edge.
            if (paintEdges.TryGetValue(surface, out var existing))
            {
                existing.sharedMaterial = EdgeMaterial(surface.sharedMaterial);
                existing.sprite = surface.sprite;
                return;
            }

            // The surface's current block is copied to the edge when it is created.
            surface.GetPropertyBlock(edgeProperties);
            AddPaintEdge(surface, edgeProperties);
            softBillboards.Add(surface);
        }

        private void LateUpdate()
        {
            // Walks backwards so RemoveAt does not skip the next entry.
            for (var i = softBillboards.Count - 1; i >= 0; i--)
            {
                var surface = softBillboards[i];
                // A destroyed renderer compares false, so its entries are dropped.
                if (!surface)
                {
                    paintEdges.Remove(surface);
                    softBillboards.RemoveAt(i);
                    continue;
                }

                var edge = paintEdges[surface];
                // The edge shows only while the surface is enabled and still uses a billboard
                // sheet.
                edge.enabled = surface.enabled && surface.sprite
                    && softBillboardSheets.Contains(surface.sprite.texture);
                if (!edge.enabled)
                {
                    continue;
                }

                SyncPaintEdge(surface, edge);
                // The block is copied every frame so opacity or other property changes reach the
                // edge.
                surface.GetPropertyBlock(edgeProperties);
                edge.SetPropertyBlock(edgeProperties);
            }
        }

        internal void Configure(Material material, Texture texture, HashSet<Texture> covers,
            HashSet<Texture> ground, HashSet<Texture> windows,
            Dictionary<string, FordVillage.Drawing> library)
        {
            // Textures from other drawings are left alone, except that soft billboards get ink
            // pass 1.
            if (!sheets.TryGetValue(texture, out var plate))
            {
                if (softBillboardSheets.Contains(texture))
                {
                    material.SetFloat("_FordInkPass", 1f);
                }
                return;
            }

            // The original still texture is the key into the cover, ground and window sets.
            var still = library[plate.name].still.texture;
            // Since sheets holds only body and rail atlases, a texture that is not the body atlas
            // is a rail atlas.
            var delivered = plate.atlas != texture;
            // A bridge body binds both rail atlases rather than taking the cel-depth path.
            var wholeFootprint = !delivered && plate.northRail != null;
            if (wholeFootprint)
            {
                material.SetTexture("_FordNorthRail", plate.northRail[0].texture);
                material.SetTexture("_FordSouthRail", plate.southRail[0].texture);
            }
            else
            {
                // Every other plate material, rails included, takes cel depth and ink pass 1.
                material.EnableKeyword("FORD_CEL_DEPTH");
                material.SetFloat("_FordInkPass", 1f);
            }
            // && binds tighter than ||, so rails are solid, and other plates are solid when their
            // still is a cover and they have no rails.
            material.SetFloat("_FordSolidCover",
                delivered || covers.Contains(still) && plate.northRail == null ? 1f : 0f);
            // Checked in order: LampPost 3, ground 1, window 2, otherwise 0.
            material.SetFloat("_FordSurface",
                plate.name == "LampPost" ? 3f : ground.Contains(still) ? 1f
                : windows.Contains(still) ? 2f : 0f);
            if (plate.lightFoot)
            {
                // The four footprint values travel as one vector.
                var b = plate.footprint;
                material.SetTexture("_FordLightFoot", plate.lightFoot);
                material.SetVector("_FordFootBounds", new Vector4(b[0], b[1], b[2], b[3]));
                material.SetFloat("_FordUseLightFoot", 1f);
            }
            material.SetTexture("_FordTurnInk", plate.turnInk);
            material.SetTexture("_FordTurnSite", plate.turnSite);
            material.SetTexture("_FordTurnIndex", plate.turnIndex);
            // Role 1 is the north rail, 2 the south rail, -1 a bridge body, 0 any other plate;
            // delivered implies rails exist, so index 0 is present.
            var role = delivered ? texture == plate.northRail[0].texture ? 1f : 2f
                : wholeFootprint ? -1f : 0f;
            material.SetVector("_FordTurnSize",
                new Vector4(plate.width, plate.height, 16f, role));
            // The first value is 1 for an eight-column atlas and 0.5 for a four-column one.
            material.SetVector("_FordAtlasPhases", new Vector4(
                texture.width / (8f * plate.width), plate.phases, 0f, 0f));
            // The first two values are the cel centre's offset from the pivot in world units; the
            // last two are cel size plus 32 pixels in 8-pixel blocks, e.g. width 100 gives 17.
            material.SetVector("_FordTurnLayout", new Vector4(
                (plate.width * 0.5f - plate.pivotX) / ppu,
                (plate.pivotY - plate.height * 0.5f) / ppu,
                Mathf.CeilToInt((plate.width + 32) / 8f),
                Mathf.CeilToInt((plate.height + 32) / 8f)));
            // Cel glass needs an emission texture and a window or LampPost drawing.
            material.SetFloat("_FordUseCelGlass",
                plate.emission && (windows.Contains(still) || plate.name == "LampPost") ? 1f : 0f);
            if (plate.emission)
            {
                material.SetTexture("_FordCelGlass", plate.emission);
            }
            if (plate.garden)
            {
                // Only the three garden plates get this offset.
                material.SetFloat("_FordGardenOffset", -.5f);
            }
        }

        /// <summary>Test probe that asks for the same eighth-bearing turn the player presses.</summary>
        public void RequestTurn(int step) => requestedStep += step;

        internal int TakeTurn(int keyStep, int held)
        {
            // A key press or a change of held direction restarts the delay, so a hold first
            // repeats 0.43 s after it begins.
            if (held != heldDirection || keyStep != 0)
            {
                nextHeldTurn = Time.unscaledTime + .43f;
                heldDirection = held;
            }
            else if (held != 0 && Time.unscaledTime >= nextHeldTurn)
            {
                // Further repeats come every 0.34 s while the direction stays held.
                nextHeldTurn = Time.unscaledTime + .34f;
                keyStep = held;
            }

            // Probe steps are added once and cleared.
            var step = keyStep + requestedStep;
            requestedStep = 0;
            // The mask wraps both ways: 7 + 1 gives 0 and 0 - 1 gives 7.
            TargetBearing = (TargetBearing + step) & 7;
            return step;
        }

        internal void SetAngle(float angle)
        {
            // Repeat keeps the angle in [0, 360).
            CameraAngle = Mathf.Repeat(angle, 360f);
            // Rounds to the nearest bearing: 100° gives 2.72, so 2; 350° gives 8.28, so 8, wrapped
            // to 0.
            CurrentBearing = Mathf.FloorToInt(CameraAngle / 45f + .5f) & 7;
            // Measures the angle in steps of 45/16°, i.e. 128 per turn: 100° gives 35.56, so cel
            // 35 with fraction 0.56.
            var half = CameraAngle * (16f / 45f);
            var turnCel = Mathf.FloorToInt(half);
            // Distance to the nearest bearing in the same steps: 100° lies 10° from 90°, giving
            // 3.56.
            var error = Mathf.Abs(Mathf.DeltaAngle(CameraAngle, 45f * CurrentBearing)) * (16f / 45f);
            // The tiny tolerance treats float noise at an exact bearing as on-bearing.
            betweenBearings = error > .00001f;
            // The last value eases from 0 to 1 over the first step away from a bearing and
            // saturates beyond it.
            Shader.SetGlobalVector(TurnPoseId, new Vector4(turnCel, half - turnCel,
                betweenBearings ? 1 : 0, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(error))));
            var radians = CameraAngle * Mathf.Deg2Rad;
            var cosine = Mathf.Cos(radians);
            var sine = Mathf.Sin(radians);
            // pi/64 radians is one step, so these are the directions of the two cels either side
            // of the camera.
            var cel0 = turnCel * (Mathf.PI / 64f);
            var cel1 = (turnCel + 1) * (Mathf.PI / 64f);
            Shader.SetGlobalVector(TurnDeltaId, new Vector4(
                cosine - Mathf.Cos(cel0), sine - Mathf.Sin(cel0),
                cosine - Mathf.Cos(cel1), sine - Mathf.Sin(cel1)));
        }

        internal void Zoom(Camera camera, float scroll, float dt)
        {
            // The first call adopts the camera's current size as the target.
            if (zoomTarget == 0f)
            {
                zoomTarget = camera.orthographicSize;
            }
            if (scroll != 0f)
            {
                // Each notch scales the target exponentially, with input clamped to ±1: scroll 10
                // multiplies it by exp(-0.15) ≈ 0.86; the result stays within 2.15–5.8.
                zoomTarget = Mathf.Clamp(
                    zoomTarget * Mathf.Exp(-Mathf.Clamp(scroll * .1f, -1f, 1f) * .15f),
                    2.15f, 5.8f);
            }
            // Frame-rate independent easing: at dt 0.016 it closes about 17.5% of the gap.
            camera.orthographicSize = Mathf.Lerp(camera.orthographicSize, zoomTarget,
                1f - Mathf.Exp(-12f * dt));
        }

        internal void Pose(float cosine, float sine, Quaternion upright)
        {
            foreach (var item in placements)
            {
                var ink = item.body;
                var mirrored = ink.flipX;
                // Blocks are rewritten only when the flip changes; mirror starts false, so
                // unflipped items skip the first write.
                if (item.mirror != mirrored)
                {
                    var properties = new MaterialPropertyBlock();
                    // The existing block is read first so values set in Attach survive.
                    ink.GetPropertyBlock(properties);
                    properties.SetFloat("_FordFootSign", mirrored ? -1f : 1f);
                    ink.SetPropertyBlock(properties);
                    if (paintEdges.TryGetValue(ink, out var edge))
                    {
                        edge.SetPropertyBlock(properties);
                    }
                    if (item.northRail)
                    {
                        item.northRail.SetPropertyBlock(properties);
                        item.southRail.SetPropertyBlock(properties);
                        paintEdges[item.northRail].SetPropertyBlock(properties);
                        paintEdges[item.southRail].SetPropertyBlock(properties);
                    }
                    item.mirror = mirrored;
                }
                // Runs every pose so bearing and phase changes reach the body, its edge and its
                // rails.
                ink.sprite = Choose(item);

                // Map pixels to world units, with y flipped because map y grows downward.
                var origin = new Vector3(item.origin.x / ppu, -item.origin.y / ppu, 0f);
                void PoseRail(SpriteRenderer rail, float[] bounds)
                {
                    rail.flipX = ink.flipX;
                    var depth = CentreDepth(item, cosine, sine, bounds);
                    Sort(rail, origin, upright, depth, item.plate.nativeSoft);
                }

                if (item.northRail)
                {
                    // Rails and body share the crossing's whole footprint. The north rail is
                    // therefore nearest in every turn and its south edge hides water.
                    ink.sortingOrder = -2100;
                    // The body is pushed back in z and given a fixed order, so its rails are
                    // sorted instead.
                    ink.transform.SetLocalPositionAndRotation(origin + Vector3.forward * 5f, upright);
                    PoseRail(item.northRail, item.plate.northRailBounds);
                    PoseRail(item.southRail, item.plate.southRailBounds);
                }
                else
                {
                    var foot = item.plate.footprint;
                    // Non-bridge placements sort by the centre of their ground footprint.
                    var depth = CentreDepth(item, cosine, sine, foot);
                    Sort(ink, origin, upright, depth, item.plate.nativeSoft);
                }
            }
        }

        private static float CentreDepth(Placed item, float cosine, float sine, float[] bounds)
        {
            // Bounds are read as two corners, x at 0 and 2, y at 1 and 3.
            var x = (bounds[0] + bounds[2]) * .5f;
            var y = (bounds[1] + bounds[3]) * .5f;
            // Projects the footprint centre onto the view direction, mirroring x for flipped
            // bodies; at 0°, sine is 0 and depth is origin.y plus the centre y.
            return sine * (item.origin.x + (item.body.flipX ? -x : x)) + cosine * (item.origin.y + y);
        }

        private void Sort(SpriteRenderer renderer, Vector3 origin, Quaternion upright,
            float depth, bool nativeSoft)
        {
            // Depth 412.6 gives order 3613 and z -0.413, so deeper items draw later and sit nearer
            // the camera.
            var order = 3200 + Mathf.RoundToInt(depth);
            origin.z = -(order - 3200) * .001f;
            renderer.transform.SetLocalPositionAndRotation(origin, upright);
            renderer.sortingOrder = order;
            var edge = paintEdges[renderer];
            // Edges show mid-turn, or always for soft-listed plates, and only while the renderer
            // is visible.
            edge.enabled = (betweenBearings || nativeSoft) && renderer.enabled;
            if (!edge.enabled)
            {
                return;
            }

            SyncPaintEdge(renderer, edge);
        }

        private static void SyncPaintEdge(SpriteRenderer renderer, SpriteRenderer edge)
        {
            edge.sortingLayerID = renderer.sortingLayerID;
            // The large offset draws the edge above the ordinary depth-sorted range.
            edge.sortingOrder = renderer.sortingOrder + 8000;
            edge.flipX = renderer.flipX;
            edge.flipY = renderer.flipY;
            edge.color = renderer.color;
        }

        private void OnDestroy()
        {
            // Runtime-created sprites and materials are destroyed here.
            foreach (var sprite in allocated)
            {
                Destroy(sprite);
            }
            foreach (var edge in edgeMaterials.Values)
            {
                if (edge)
                {
                    Destroy(edge);
                }
            }
        }

        /// <summary>
        /// JSON shape of an album's Drawings file.
        /// </summary>
        [Serializable]
        private sealed class Album
        {
            public int pixelsPerUnit;
            public Plate[] views;
        }

        [Serializable]
        private sealed class SoftInk
        {
            public string[] drawings;
        }

        [Serializable]
        private sealed class Plate
        {
            public string name;
            public string texture;
            public int width;
            public int height;
            /// <summary>
            /// Stays 1 when the JSON omits it.
            /// </summary>
            public int phases = 1;
            /// <summary>
            /// Pivot in pixels from the cel's top-left corner.
            /// </summary>
            public float pivotX;
            public float pivotY;
            /// <summary>
            /// Ground rectangle in map pixels relative to the origin, used for depth and the light
            /// foot.
            /// </summary>
            public float[] footprint;
            public float[] northRailBounds;
            public float[] southRailBounds;
            /// <summary>
            /// Runtime-only fields that LoadAlbum fills after parsing.
            /// </summary>
            [NonSerialized] public Sprite[] frames;
            [NonSerialized] public Sprite[] northRail;
            [NonSerialized] public Sprite[] southRail;
            [NonSerialized] public Texture2D atlas;
            [NonSerialized] public Texture2D emission;
            [NonSerialized] public Texture2D lightFoot;
            [NonSerialized] public Texture2D turnInk;
            [NonSerialized] public Texture2D turnSite;
            [NonSerialized] public Texture2D turnIndex;
            [NonSerialized] public bool garden;
            [NonSerialized] public bool nativeSoft;
        }

        /// <summary>
        /// Runtime state of one renderer: its plate, map position, rails and last-shown cel.
        /// </summary>
        private sealed class Placed
        {
            public Plate plate;
            public Vector2 origin;
            public SpriteRenderer body;
            public SpriteRenderer northRail;
            public SpriteRenderer southRail;
            public int phase;
            public bool mirror;
            /// <summary>
            /// -1 forces the first Choose to push a cel to the edge and rails.
            /// </summary>
            public int shown = -1;
        }
    }
}
