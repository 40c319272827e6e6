/*
 * Builds three tripod oil braziers under the world's root object and feeds their flame positions,
 * plus registered window and house-lamp lights, to shaders as global arrays. RegisterWindow,
 * RegisterLamp and Place all go through For, which reuses or adds a single component on the
 * owner's Root, so they fill the same arrays. Build runs once and publishes every window and lamp
 * registered before it. After Build, Update animates each flame and rewrites the brazier array
 * every frame, and the F key toggles the stand within reach of the player. OnDisable zeroes the
 * brazier array and both light counts, and OnEnable publishes everything again.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using System;
using System.Collections.Generic;

namespace Actor.Presentation.FordOrbit
{
    public sealed class FordOrbitTorches : MonoBehaviour
    {
        const int Stands = 3;
        public const int StandPixelsPerUnit = 32;
        public const int StandWidth = 32;
        public const int StandHeight = 44;
        public const int StandPivotX = 16;
        public const int StandPivotY = 34;
        const float Reach = 1.6f;
        const float BowlHeight = 0.963f;
        const int FireFrames = 12;

        /// <summary>
        /// Per stand: xyz is the flame tip and w is the flame scale, or 0 while unlit.
        /// </summary>
        readonly Vector4[] braziers = new Vector4[Stands];
        /// <summary>
        /// Eight slots: xyz is the window centre and w its scale. Each pairs by index with
        /// windowNormals, and windowCount tells how many are filled.
        /// </summary>
        readonly Vector4[] windows = new Vector4[8];
        readonly Vector4[] windowNormals = new Vector4[8];
        readonly Vector4[] lamps = new Vector4[2];
        readonly SpriteRenderer[] flames = new SpriteRenderer[Stands];
        readonly MeshRenderer[] irons = new MeshRenderer[Stands];
        readonly bool[] burning = new bool[Stands];
        readonly Sprite[] frames = new Sprite[FireFrames];
        static readonly int FireId = Shader.PropertyToID("_FordOrbitBraziers");
        static readonly int WindowId = Shader.PropertyToID("_FordOrbitWindows");
        static readonly int NormalId = Shader.PropertyToID("_FordOrbitWindowNormals");
        static readonly int LampId = Shader.PropertyToID("_FordOrbitHouseLamps");
        static readonly int WindowCountId = Shader.PropertyToID("_FordOrbitWindowCount");
        static readonly int LampCountId = Shader.PropertyToID("_FordOrbitLampCount");
        static readonly int KindleId = Shader.PropertyToID("_Kindle");

        MaterialPropertyBlock properties;
        int windowCount;
        int lampCount;
        FordOrbitWorld world;
        Mesh ironwork;
        Material ironInk;
        Material flameInk;
        Material standPaint;
        bool placed;

        /// <summary>
        /// Zero until Build has run, so callers that loop over stands see none before placement.
        /// </summary>
        public int Count => placed ? Stands : 0;
        public bool IsLit(int index) => burning[index];
        /// <summary>
        /// The flame sprite sits BowlHeight above its stand, so this gives the bowl's world
        /// position.
        /// </summary>
        public Vector3 Wick(int index) => flames[index].transform.position;
        public SpriteRenderer Flame(int index) => flames[index];
        public MeshRenderer StandRenderer(int index) => irons[index];

        /// <summary>
        /// Swaps all three stands to a generated paint. The irons entries are null before Build, so
        /// this needs Place to have run first.
        /// </summary>
        internal void UseStandDrawings()
        {
            standPaint = FordOrbitCels.CreatePaint("BrazierStand", "Blacksmith’s tripod", StandWidth,
                StandHeight, StandPivotX, StandPivotY, StandPixelsPerUnit);
            standPaint.SetFloat("_LocalStand", 1f);
            foreach (MeshRenderer renderer in irons) renderer.sharedMaterial = standPaint;
        }

        /// <summary>
        /// Compares squared distance on x and z only, so height is ignored. A wick at offset (1.2,
        /// 0.9) gives 2.25, which is within Reach² of 2.56. Because the test is &lt;=, an exact tie
        /// goes to the later stand. The result is -1 before placement, with no player, or when
        /// nothing is in reach.
        /// </summary>
        public int NearestIndex
        {
            get
            {
                if (!placed || !world.Player) return -1;
                Vector3 player = world.Player.position;
                float best = Reach * Reach;
                int nearest = -1;
                for (int i = 0; i < Stands; i++)
                {
                    Vector3 delta = Wick(i) - player;
                    float d = delta.x * delta.x + delta.z * delta.z;
                    if (d <= best) { best = d; nearest = i; }
                }
                return nearest;
            }
        }

        /// <summary>
        /// world is assigned only when the component is first added, so an existing component keeps
        /// its first owner.
        /// </summary>
        static FordOrbitTorches For(FordOrbitWorld owner)
        {
            var fires = owner.Root.GetComponent<FordOrbitTorches>();
            if (!fires)
            {
                fires = owner.Root.gameObject.AddComponent<FordOrbitTorches>();
                fires.world = owner;
            }
            return fires;
        }

        public static void RegisterWindow(FordOrbitWorld owner, Vector3 centre,
                                          Vector3 outward, float scale)
        {
            FordOrbitTorches fires = For(owner);
            // Once all eight slots are full, further windows are dropped with a warning.
            if (fires.windowCount == fires.windows.Length)
            {
                Debug.LogWarning("All orbit window light slots are occupied.", owner);
                return;
            }
            int index = fires.windowCount++;
            fires.windows[index] = new Vector4(centre.x, centre.y, centre.z, scale);
            // The normal becomes a Vector4 with w = 0.
            fires.windowNormals[index] = outward;
        }

        public static void RegisterLamp(FordOrbitWorld owner, Vector3 wick)
        {
            FordOrbitTorches fires = For(owner);
            // Only two lamp slots exist, and extra lamps are dropped with a warning.
            if (fires.lampCount == fires.lamps.Length)
            {
                Debug.LogWarning("All orbit house lantern light slots are occupied.", owner);
                return;
            }
            fires.lamps[fires.lampCount++] = wick;
        }

        public static FordOrbitTorches Place(FordOrbitWorld owner)
        {
            FordOrbitTorches fires = For(owner);
            fires.Build();
            return fires;
        }

        /// <summary>
        /// The order matters. properties, frames and ironwork must exist before Stand calls SetLit
        /// and assigns the mesh. placed is set before publishing so that Update and OnEnable start
        /// working.
        /// </summary>
        void Build()
        {
            if (placed) return;
            properties = new MaterialPropertyBlock();
            Shader shader = Resources.Load<Shader>("FordOrbit/BrazierInk");
            ironInk = new Material(shader) { name = "Riveted oil bowls" };
            flameInk = new Material(shader) { name = "Wicks and drifting embers" };
            flameInk.SetFloat("_IsFlame", 1f);
            Texture2D flame = Resources.Load<Texture2D>("FordOrbit/BrazierFlame");
            for (int i = 0; i < FireFrames; i++)
            {
                // The flame texture is a strip of twelve 32×20 cells side by side, so it needs at
                // least 384 pixels of width. The pivot sits at the bottom, just right of centre.
                frames[i] = Sprite.Create(flame, new Rect(i * 32, 0, 32, 20),
                    new Vector2(33f / 64f, 0f), 26f);
            }
            ironwork = BrazierMesh();
            // Each stand has a fixed x and z, a yaw in degrees and a starting lit state.
            Stand(0, "Crossroads", 1.32f, -0.77f, 17f, true);
            Stand(1, "Inn forecourt", -2.66f, 1.39f, 48f, true);
            Stand(2, "Bridge approach", 8.45f, -2.9f, 96f, false);
            placed = true;
            PublishLights();
        }

        /// <summary>
        /// On the first enable placed is still false, so Build does the first publish instead.
        /// </summary>
        void OnEnable()
        {
            if (placed) PublishLights();
        }

        void PublishLights()
        {
            Shader.SetGlobalVectorArray(WindowId, windows);
            Shader.SetGlobalVectorArray(NormalId, windowNormals);
            Shader.SetGlobalVectorArray(LampId, lamps);
            Shader.SetGlobalInteger(WindowCountId, windowCount);
            Shader.SetGlobalInteger(LampCountId, lampCount);
            Refresh();
        }

        /// <summary>
        /// The stand's height comes from world.Surface at x and z. The solid box is 0.92 tall and
        /// centred 0.46 up, so it rests on the ground.
        /// </summary>
        void Stand(int i, string site, float x, float z, float yaw, bool lit)
        {
            Vector3 stand = new(x, world.Surface(x, z), z);
            var root = new GameObject(site + " oil brazier");
            root.transform.SetParent(transform, false);
            root.transform.SetPositionAndRotation(stand, Quaternion.Euler(0f, yaw, 0f));
            var mesh = root.AddComponent<MeshFilter>();
            mesh.sharedMesh = ironwork;
            irons[i] = root.AddComponent<MeshRenderer>();
            irons[i].sharedMaterial = ironInk;
            irons[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            world.PlaceSolidBox(site + " brazier feet",
                stand + Vector3.up * 0.46f, new Vector3(0.36f, 0.92f, 0.36f), yaw);
            // The emitter is parented without keeping its world position, so its local offset is
            // measured from the stand root.
            var emitter = new GameObject("Flame and embers");
            SpriteRenderer front = emitter.AddComponent<SpriteRenderer>();
            front.transform.SetParent(root.transform, false);
            front.transform.localPosition = Vector3.up * BowlHeight;
            front.sharedMaterial = flameInk;
            world.FaceCamera(front.transform);
            flames[i] = front;
            SetLit(i, lit);
        }

        /// <summary>
        /// Returns false when no stand is in reach. Otherwise it flips that stand and refreshes the
        /// shader array straight away.
        /// </summary>
        public bool TryToggleNearest()
        {
            int index = NearestIndex;
            if (index < 0) return false;
            SetLit(index, !burning[index]);
            Refresh();
            return true;
        }

        /// <summary>
        /// One property block serves every stand. _Kindle is set right before each
        /// SetPropertyBlock, so every renderer gets its own value.
        /// </summary>
        void SetLit(int i, bool lit)
        {
            burning[i] = lit;
            flames[i].enabled = lit;
            properties.SetFloat(KindleId, lit ? 1f : 0f);
            irons[i].SetPropertyBlock(properties);
        }

        void Update()
        {
            if (!placed) return;
            // The null-conditional covers a missing keyboard. A successful toggle has already
            // refreshed, so the second Refresh is skipped.
            if (Keyboard.current?.fKey.wasPressedThisFrame == true && TryToggleNearest())
                return; // Refresh is part of toggling
            Refresh();
        }

        /// <summary>
        /// Each stand runs on a slightly different clock and offset so the flames don't flicker in
        /// step. At time 2, stand 1 has phase 2·1.034 + 0.41 = 2.478, so frame floor(24.78) % 12 =
        /// 0. That works out to about ten frames a second.
        /// </summary>
        void Refresh()
        {
            float time = Time.time;
            for (int i = 0; i < Stands; i++)
            {
                float phase = time * (1f + i * 0.034f) + i * 0.41f;
                flames[i].sprite = frames[Mathf.FloorToInt(phase * 10f) % FireFrames];
                // Two sine wobbles keep the scale within 1.5 ± 0.081.
                float scale = 1.5f + 0.052f * Mathf.Sin(phase * 8.7f)
                            + 0.029f * Mathf.Sin(phase * 14.2f);
                Vector3 tip = Wick(i) + Vector3.up * 0.16f;
                // Unlit stands still take their slot but with w = 0.
                braziers[i] = new Vector4(tip.x, tip.y, tip.z, burning[i] ? scale : 0f);
            }
            Shader.SetGlobalVectorArray(FireId, braziers);
        }

        /// <summary>
        /// Window and lamp vectors stay in place, but their counts are zeroed, so shaders stop
        /// reading them.
        /// </summary>
        void OnDisable()
        {
            if (!placed) return;
            Array.Clear(braziers, 0, braziers.Length);
            Shader.SetGlobalVectorArray(FireId, braziers);
            Shader.SetGlobalInteger(WindowCountId, 0);
            Shader.SetGlobalInteger(LampCountId, 0);
        }

        /// <summary>
        /// Sprites, mesh and materials made at runtime are destroyed here. standPaint exists only
        /// if UseStandDrawings ran.
        /// </summary>
        void OnDestroy()
        {
            foreach (Sprite frame in frames) if (frame) Destroy(frame);
            if (ironwork) Destroy(ironwork);
            if (ironInk) Destroy(ironInk);
            if (standPaint) Destroy(standPaint);
            if (flameInk) Destroy(flameInk);
        }

        /// <summary>
        /// Every triangle gets its own three vertices, so RecalculateNormals gives flat shading.
        /// Each vertex's colour is also mapped to a palette code stored in UV channel 1.
        /// </summary>
        static Mesh BrazierMesh()
        {
            var vertices = new List<Vector3>();
            var colors = new List<Color32>();
            var tris = new List<int>();
            void Triangle(Vector3 a, Vector3 b, Vector3 c, Color32 tint)
            {
                int first = vertices.Count;
                vertices.Add(a);
                vertices.Add(b);
                vertices.Add(c);
                colors.Add(tint);
                colors.Add(tint);
                colors.Add(tint);
                tris.Add(first);
                tris.Add(first + 1);
                tris.Add(first + 2);
            }
            // Builds a tapered tube from radius r1 at from to r2 at to. Flipping along so that it
            // points upward gives the same side basis whichever way the segment runs. Ray(sides)
            // wraps round to Ray(0), which closes the tube.
            void Spool(Vector3 from, Vector3 to, float r1, float r2,
                       int sides, Color32 tint)
            {
                Vector3 along = (to - from).normalized;
                if (along.y < 0f) along = -along;
                Vector3 left = Vector3.Cross(along, Vector3.forward).normalized;
                Vector3 away = Vector3.Cross(left, along);
                Vector3 Ray(int i)
                {
                    float a = i * Mathf.PI * 2f / sides;
                    return left * Mathf.Cos(a) + away * Mathf.Sin(a);
                }
                for (int i = 0; i < sides; i++)
                {
                    Vector3 v1 = Ray(i), v2 = Ray(i + 1);
                    Vector3 a1 = from + v1 * r1, a2 = from + v2 * r1;
                    Vector3 b1 = to + v2 * r2, b2 = to + v1 * r2;
                    Triangle(a1, b2, b1, tint);
                    Triangle(a1, b1, a2, tint);
                }
            }
            // A ten-sided section around the vertical axis between two heights, changing radius
            // from near to far.
            void Ring(float lower, float upper, float near, float far, Color32 color)
            {
                Spool(Vector3.up * lower, Vector3.up * upper, near, far, 10, color);
            }
            // All six colours must differ in some channel, because the palette lookup uses them as
            // keys. The alpha of 235 on light is what sets it apart.
            Color32 ash = new(53, 43, 51, 0);
            Color32 contour = new(92, 75, 76, 0);
            Color32 brightRib = new(150, 129, 113, 0);
            Color32 tipLow = new(114, 78, 62, 0);
            Color32 copper = new(164, 116, 80, 0);
            Color32 light = new(63, 43, 45, 235);

            // Three legs stand 120° apart, with feet at radius 0.237. They lean inward to meet
            // near the axis at height 0.806.
            for (int d = 0; d < 3; ++d)
            {
                float angle = d * Mathf.PI * 2f / 3f;
                Vector3 foot = new(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 leg = foot * 0.237f;
                Vector3 pivot = foot * 0.087f + Vector3.up * 0.806f;
                Spool(leg, pivot, 0.048f, 0.062f, 4, tipLow);
                Spool(leg - Vector3.up * 0.015f, Vector3.Lerp(leg, pivot, 0.1f),
                      0.063f, 0.052f, 5, contour);
                Spool(Vector3.Lerp(leg, pivot, 0.54f),
                      Vector3.Lerp(leg, pivot, 0.61f),
                      0.067f, 0.065f, 5, brightRib);
                // Each brace runs from partway up one leg to a point 0.66 high under the next
                // leg's direction, 120° round.
                Vector3 knob = Quaternion.Euler(0f, 120f, 0f) * foot
                               * 0.110f + Vector3.up * 0.66f;
                Spool(Vector3.Lerp(leg, pivot, 0.39f), knob,
                      0.023f, 0.023f, 4, contour);
            }
            // These sections stack from bottom to top: a lower collar, a neck and then a bowl that
            // flares out to 0.302.
            Ring(0.430f, 0.480f, 0.163f, 0.154f, contour);
            Ring(0.720f, 0.770f, 0.118f, 0.126f, copper);
            Ring(0.770f, 0.840f, 0.111f, 0.166f, ash);
            Ring(0.840f, 0.954f, 0.166f, 0.295f, contour);
            Ring(0.954f, 0.982f, 0.295f, 0.302f, brightRib);
            Ring(0.982f, 0.991f, 0.302f, 0.257f, copper);
            // This section runs downward from 0.991 to 0.951, turning the rim inward. The last one
            // shrinks to radius 0 and closes the bowl's top with the light colour.
            Ring(0.991f, 0.951f, 0.257f, 0.198f, ash);
            Ring(0.951f, 0.952f, 0.198f, 0f, light);

            var mesh = new Mesh { name = "Blacksmith's tripod with riveted oil bowl" };
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            var code = new Dictionary<Color32, int>
            {
                [ash] = 26, [contour] = 27, [brightRib] = 28,
                [tipLow] = 29, [copper] = 30, [light] = 31
            };
            var atlasUvs = new List<Vector2>(colors.Count);
            // A colour missing from code would throw KeyNotFoundException, so every tint passed to
            // Spool has to be one of these six.
            foreach (Color32 colour in colors) atlasUvs.Add(new Vector2(code[colour], 0f));
            mesh.SetUVs(1, atlasUvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
