/*
 * Builds a water-meadow scene from a few analytic functions: a ground grid, a flat brook ribbon, a
 * plank footbridge and one mesh of cutout plants, each shown as a child renderer through Exhibit.
 * Populate is the entry point; it loads ink first because every Material call uses it. Bridge and
 * Vegetation also register solid boxes with the world. The same StreamCentre, StreamWidth, Shore,
 * LandHeight and DeckHeight functions drive both the meshes and the public Surface and CanWalk
 * queries, so actors stand on the drawn shapes. Every mesh and material made here is kept in
 * generated and destroyed with the component.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Actor.Presentation.FordOrbit
{
    /// <summary>
    /// A true 3D worn pasture and plank footbridge.  The brook is a shallows
    /// surface, the reeds are rooted cutouts, and no world geometry is
    /// merely pasted onto an invisible plane.
    /// </summary>
    public sealed class FordOrbitLandscape : MonoBehaviour
    {
        /// <summary>
        /// One frame in the Woodland atlas: u and v are its pixel origin, w and h its pixel size,
        /// and root is the fraction of the width, measured from the u edge, where the plant meets
        /// the ground.
        /// </summary>
        [System.Serializable] private class PlantType
        {
            public string name;
            public int u;
            public int v;
            public int w;
            public int h;
            public float root;
        }

        /// <summary>
        /// One placed instance from the Meadow JSON: k indexes Meadow.types, x and z are the foot
        /// position, h is the world height, and mirror flips the cutout sideways.
        /// </summary>
        [System.Serializable] private class Plant
        {
            public int k;
            public float x;
            public float z;
            public float h;
            public bool mirror;
        }

        /// <summary>
        /// Root object for JsonUtility, so its field names must match the JSON keys.
        /// </summary>
        [System.Serializable] private class Meadow
        {
            public PlantType[] types;
            public Plant[] plants;
        }

        /// <summary>
        /// Meshes and materials created here, so OnDestroy can free them; GameObjects are not
        /// listed because they are children of this transform.
        /// </summary>
        private readonly List<Object> generated = new List<Object>();
        /// <summary>
        /// Shader for every material built by Material; it must be set before any builder runs.
        /// </summary>
        private Shader ink;

        /// <summary>
        /// The deck spans these x values around z = BridgeZ; Surface, CanWalk, DeckHeight and
        /// Bridge all read this same span.
        /// </summary>
        private const float BridgeStart = 8.45f;
        private const float BridgeEnd = 15.10f;
        private const float BridgeZ = -1.50f;
        /// <summary>
        /// Brook surface height, above the channel floor of -0.72 that LandHeight produces.
        /// </summary>
        private const float WaterLevel = -0.378f;
        private const string Paint = "FordOrbit/Landscape/";

        /// <summary>
        /// x of the brook's midline at a given z, two sine wiggles around 11.82; at the bridge, z =
        /// -1.5, both sines are zero and the centre is exactly 11.82.
        /// </summary>
        private static float StreamCentre(float z)
        {
            return 11.82f +
                   0.95f * Mathf.Sin((z + 1.50f) * 0.16f) +
                   0.48f * Mathf.Sin((z + 1.50f) * 0.42f);
        }

        /// <summary>
        /// Half-width of the channel at z, between about 1.24 and 1.86; at z = -1.5 it is 1.55 +
        /// 0.10·cos(-1.185) ≈ 1.59.
        /// </summary>
        private static float StreamWidth(float z)
        {
            return 1.55f + 0.21f * Mathf.Sin((z + 1.50f) * 0.31f) +
                   0.10f * Mathf.Cos(z * 0.79f);
        }

        /// <summary>
        /// Signed distance from the bank line: negative inside the channel, zero on the bank,
        /// positive on land.
        /// </summary>
        private static float Shore(float x, float z)
        {
            return Mathf.Abs(x - StreamCentre(z)) - StreamWidth(z);
        }

        private static float LandHeight(float x, float z)
        {
            // Relief fades in with distance from the origin, none within radius 7 and full beyond
            // 16, so land near the origin is flat at 0.
            float horizon = Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(7f, 16f, Mathf.Sqrt(x * x + z * z)));
            float field = (0.21f + 0.29f * Mathf.Sin(x * 0.28f + z * 0.075f) +
                           0.23f * Mathf.Cos(z * 0.34f - 0.30f) +
                           0.22f * Mathf.Sin(x * 0.15f + z * 0.22f)) * horizon;
            // wet is 0 where Shore ≤ -0.42 and 1 where Shore ≥ 0.47, blending the channel floor
            // into land across the bank.
            float wet = Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(-0.42f, 0.47f, Shore(x, z)));
            // bridge is 1 within 1.1 of BridgeZ and 3.15 of x = 11.8, falling to 0 by 3.4 and
            // 5.65, which flattens an approach pad around the deck.
            float bridge = Mathf.SmoothStep(1f, 0f,
                Mathf.InverseLerp(1.1f, 3.4f, Mathf.Abs(z - BridgeZ))) *
                Mathf.SmoothStep(1f, 0f,
                Mathf.InverseLerp(3.15f, 5.65f, Mathf.Abs(x - 11.8f)));
            // Channel floor -0.72 where wet is 0; elsewhere field relief pulled toward 0.025 near
            // the bridge. At x = 11.82, z = -1.5, Shore ≈ -1.59, so wet = 0 and the ground under
            // the deck is -0.72.
            return Mathf.Lerp(-0.72f, Mathf.Lerp(field, 0.025f, bridge), wet);
        }

        private static float DeckHeight(float x)
        {
            // InverseLerp clamps, so t runs 0 to 1 across the span: the deck is 0.092 at both ends
            // and 0.272 at mid-span, x ≈ 11.78.
            float t = Mathf.InverseLerp(BridgeStart, BridgeEnd, x);
            return 0.092f + 0.18f * Mathf.Sin(t * Mathf.PI);
        }

        /// <summary>Public so scene actors obey the same surface.</summary>
        public static float Surface(float x, float z)
        {
            // The deck band here is ±1.02 about BridgeZ, the plank length in Bridge, wider than
            // the ±0.79 walkable band in CanWalk.
            if (x >= BridgeStart && x <= BridgeEnd && Mathf.Abs(z - BridgeZ) <= 1.02f)
                return DeckHeight(x);
            return LandHeight(x, z);
        }

        /// <summary>Only the worn lane/yards and plank deck stay out of the water.</summary>
        public static bool CanWalk(float x, float z)
        {
            // Anything beyond |x| 21 or |z| 17 is never walkable.
            if (Mathf.Abs(x) > 21f || Mathf.Abs(z) > 17f) return false;
            bool deck = x >= BridgeStart && x <= BridgeEnd &&
                        Mathf.Abs(z - BridgeZ) < 0.79f;
            // Off the deck, ground counts only if it lies more than 0.24 beyond the bank line,
            // which leaves out the channel and its wet slope; the deck band stops short of the
            // rails at ±0.925.
            return deck || Shore(x, z) > 0.24f;
        }

        public static void Populate(FordOrbitWorld world)
        {
            var landscape = new GameObject("Water meadow")
                .AddComponent<FordOrbitLandscape>();
            landscape.transform.SetParent(world.Root, false);
            landscape.ink = Resources.Load<Shader>(Paint + "FordOrbitPasture");
            landscape.Ground();
            landscape.Stream();
            landscape.Bridge(world);
            landscape.Vegetation(world);
        }

        /// <summary>
        /// kind reaches the shader as _SurfaceKind (0 ground, 1 plants, 2 water, 3 bridge in this
        /// class), and kinds 2 and up also get the BridgeShadows texture. A null texture leaves
        /// mainTexture unset, as for the brook.
        /// </summary>
        private Material Material(string label, string texture, int kind)
        {
            var material = new Material(ink) { name = label };
            if (texture != null)
                material.mainTexture = Resources.Load<Texture2D>(Paint + texture);
            if (kind >= 2)
                material.SetTexture("_BridgeShadow",
                    Resources.Load<Texture2D>(Paint + "BridgeShadows"));
            material.SetFloat("_SurfaceKind", kind);
            generated.Add(material);
            return material;
        }

        /// <summary>
        /// Names and tracks the mesh, then shows it on a new child object that receives shadows but
        /// casts none.
        /// </summary>
        private void Exhibit(string label, Mesh mesh, Material material)
        {
            mesh.name = label;
            generated.Add(mesh);
            var item = new GameObject(label);
            item.transform.SetParent(transform, false);
            item.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = item.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = true;
        }

        private void Ground()
        {
            const int cells = 192;
            // Grid 0.5 apart: 193 columns with x from -48 to 48 and 161 rows (cells·5/6 = 160
            // cells) with z from -40 to 40, each vertex lifted to LandHeight.
            Vector3[] vertices = new Vector3[(cells + 1) * (cells * 5 / 6 + 1)];
            Vector2[] uv = new Vector2[vertices.Length];
            Color32[] colors = new Color32[vertices.Length];
            // Six indices per cell: 192 × 160 × 6 = 184,320.
            int[] indices = new int[cells * (cells * 5 / 6) * 6];
            int at = 0;

            for (int iz = 0; iz <= cells * 5 / 6; iz++)
            {
                for (int ix = 0; ix <= cells; ix++)
                {
                    // Row-major index with a stride of cells + 1 vertices per row.
                    int i = ix + iz * (cells + 1);
                    float x = ix * 0.5f - cells * 0.25f;
                    float z = iz * 0.5f - cells * 5f / 24f;
                    vertices[i] = new Vector3(x, LandHeight(x, z), z);
                    uv[i] = new Vector2(ix / (float)cells, iz / (cells * 5f / 6f));
                    colors[i] = new Color32(255, 255, 255, 255);
                    // The last column and row only close cells begun earlier, so they add no
                    // triangles.
                    if (ix != cells && iz != cells * 5 / 6)
                    {
                        // Two triangles per cell, using the vertex one row up (i + cells + 1) and
                        // its neighbour.
                        indices[at++] = i;
                        indices[at++] = i + cells + 1;
                        indices[at++] = i + 1;
                        indices[at++] = i + 1;
                        indices[at++] = i + cells + 1;
                        indices[at++] = i + cells + 2;
                    }
                }
            }

            var mesh = new Mesh { vertices = vertices, uv = uv, colors32 = colors, triangles = indices };
            mesh.RecalculateNormals();
            Exhibit("Worn lane, yards and pastures", mesh,
                Material("Painted earth", "Pasture", 0));
        }

        private void Stream()
        {
            const int rows = 320;
            // A flat ribbon at WaterLevel that follows the brook from z = -40 to 40 in 0.25 steps,
            // with two vertices per row.
            Vector3[] vertices = new Vector3[(rows + 1) * 2];
            int[] indices = new int[rows * 6];
            for (int row = 0; row <= rows; row++)
            {
                float z = row * 0.25f - 40f;
                float centre = StreamCentre(z);
                // Each side reaches 0.36 past the bank line, onto ground that LandHeight is still
                // raising out of the channel, so the water's edge lies on the slope and not at the
                // bank line.
                float halfWater = StreamWidth(z) + 0.36f;
                vertices[row * 2] = new Vector3(centre - halfWater, WaterLevel, z);
                vertices[row * 2 + 1] = new Vector3(centre + halfWater, WaterLevel, z);
                if (row != rows)
                {
                    // Quad between this row's pair and the next pair, as in Ground.
                    int a = row * 6;
                    int i = row * 2;
                    indices[a] = i;
                    indices[a + 1] = i + 2;
                    indices[a + 2] = i + 1;
                    indices[a + 3] = i + 1;
                    indices[a + 4] = i + 2;
                    indices[a + 5] = i + 3;
                }
            }

            var mesh = new Mesh { vertices = vertices, triangles = indices };
            mesh.RecalculateNormals();
            Exhibit("Mill brook", mesh, Material("Shallows and moving ripple", null, 2));
        }

        private void Vegetation(FordOrbitWorld world)
        {
            var json = Resources.Load<TextAsset>(Paint + "Meadow");
            var meadow = JsonUtility.FromJson<Meadow>(json.text);
            var source = Resources.Load<Texture2D>(Paint + "Woodland");
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uv = new List<Vector2>();
            var leanUv = new List<Vector2>();
            var heightUv = new List<Vector2>();
            var colors = new List<Color32>();
            var indices = new List<int>();

            foreach (var plant in meadow.plants)
            {
                // plant.k must be a valid index into meadow.types.
                FordOrbitLandscape.PlantType type = meadow.types[plant.k];
                // Foot point on the ground, raised 0.009 so the base does not sit exactly in the
                // terrain surface.
                Vector3 feet = new Vector3(plant.x, LandHeight(plant.x, plant.z) + 0.009f,
                    plant.z);
                // World width keeps the frame's aspect: a 64 × 128 frame at height 3 is 1.5 wide.
                float width = plant.h * type.w / type.h;
                float face = plant.mirror ? -1f : 1f;
                // Boulders do not lean; other plants lean by 2% of their height at the top.
                float lean = type.name == "Boulder" ? 0f : plant.h * 0.020f;
                int first = vertices.Count;

                // Five rows at t = 0, 0.25 … 1 with two sides each, so ten vertices per plant.
                for (int row = 0; row <= 4; row++)
                {
                    float t = row / 4f;
                    for (int side = 0; side < 2; side++)
                    {
                        // Every vertex sits at the foot point; the cutout's shape is carried only
                        // in UV channels 1 and 2.
                        vertices.Add(feet);
                        normals.Add(Vector3.up);
                        // Atlas coordinates of the frame corner, normalised by the texture's pixel
                        // size.
                        uv.Add(new Vector2((type.u + side * type.w) /
                            (float)source.width, (type.v + t * type.h) / source.height));
                        // Offset from the foot in world units: side 0 lies root·width to one side
                        // and side 1 (1 − root)·width to the other, flipped when mirrored, and y
                        // rises to plant.h. With root 0.5 and width 1.5 the sides sit at -0.75 and
                        // 0.75.
                        leanUv.Add(new Vector2(face * (side - type.root) * width, t * plant.h));
                        // Lean grows with t², so the base stays put and the tip moves most.
                        heightUv.Add(new Vector2(lean * t * t, t));
                        colors.Add(new Color32(255, 255, 255, 255));
                    }
                    if (row != 4)
                    {
                        // Quad between this row and the next, counted from the plant's first
                        // vertex.
                        int i = first + row * 2;
                        indices.Add(i);
                        indices.Add(i + 2);
                        indices.Add(i + 1);
                        indices.Add(i + 1);
                        indices.Add(i + 2);
                        indices.Add(i + 3);
                    }
                }

                // Only type indices below 5, just within the walk limits, get a collider: a square
                // trunk 1.3 tall, centred 0.65 up so its bottom is at the foot, and clamped to
                // 0.22–0.43 wide. Height 3 gives 0.285.
                if (plant.k < 5 && Mathf.Abs(plant.x) < 21.5f && Mathf.Abs(plant.z) < 17.5f)
                {
                    float trunk = Mathf.Clamp(plant.h * 0.095f, 0.22f, 0.43f);
                    world.PlaceSolidBox(type.name + " trunk",
                        feet + Vector3.up * 0.65f,
                        new Vector3(trunk, 1.3f, trunk), 0f);
                }
            }

            var mesh = new Mesh();
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uv);
            mesh.SetUVs(1, heightUv);
            mesh.SetUVs(2, leanUv);
            mesh.SetColors(colors);
            mesh.SetTriangles(indices, 0);
            // Because every vertex is at a foot point, the computed bounds enclose only the roots;
            // growing them by 12 keeps the combined mesh from being culled too early.
            Bounds bounds = mesh.bounds;
            bounds.Expand(12f);
            mesh.bounds = bounds;
            Exhibit("Rooted woodland and river reeds", mesh,
                Material("Woodland cutouts", "Woodland", 1));
        }

        private void Bridge(FordOrbitWorld world)
        {
            // Builds the footbridge from boxes in one Joinery mesh: 21 planks over the arched deck
            // with iron strips between them, then on each side five posts, the rails between them
            // and a solid parapet box.
            var wood = new Joinery();
            Color32 cutWhite = new Color32(248, 239, 226, 255);
            Color32 iron = new Color32(167, 164, 172, 255);
            Color32 cask = new Color32(112, 128, 148, 255);
            Color32 oak = new Color32(210, 180, 137, 255);
            const int planks = 21;
            // 6.65 / 21 ≈ 0.317 along x per plank.
            const float module = (BridgeEnd - BridgeStart) / planks;
            for (int i = 0; i < planks; i++)
            {
                float x = BridgeStart + (i + 0.5f) * module;
                // The plank centre sits 0.053 below the deck, so with its 0.105 depth its upper
                // face meets DeckHeight.
                float top = DeckHeight(x) - 0.053f;
                // Fixed per-plank jitter of at most 0.008 in z, and a per-plank shade, both from i
                // so the pattern repeats exactly on every build.
                float skew = 0.008f * Mathf.Sin(i * 13.7f);
                Color32 white = Color32.Lerp(new Color32(173, 170, 175, 255), cutWhite,
                    0.56f + 0.40f * Mathf.Sin(i * 4.02f));
                // Planks run z -2.52 to -0.48, BridgeZ ± 1.02, and are 0.015 narrower than the
                // module, which leaves gaps.
                wood.Beam(new Vector3(x, top, -2.52f + skew),
                    new Vector3(x, top, -0.48f + skew), module - 0.015f, 0.105f, white);
                // A thin iron strip under each joint, half a module along.
                wood.Beam(new Vector3(x + module * 0.5f, top - 0.053f, -2.49f),
                    new Vector3(x + module * 0.5f, top - 0.053f, -0.51f), 0.040f,
                    0.045f, iron);
                // Every third plank (i = 0, 3 … 18, seven in all) gets a small cask-coloured piece
                // on each side, 0.65 from centre.
                if (i % 3 == 0)
                {
                    foreach (int side in new[] { -1, 1 })
                    {
                        float z = BridgeZ + side * 0.650f;
                        wood.Beam(new Vector3(x - 0.022f, top + 0.054f, z),
                            new Vector3(x + 0.022f, top + 0.054f, z), 0.036f, 0.015f,
                            cask);
                    }
                }
            }

            foreach (int side in new[] { -1, 1 })
            {
                // Rails stand 0.925 each side of the deck centre, outside the walkable ±0.79.
                float railZ = BridgeZ + side * 0.925f;
                for (int i = 0; i <= 4; i++)
                {
                    // Five posts, 0.12 in from each end and about 1.60 apart.
                    float x = Mathf.Lerp(BridgeStart + 0.12f, BridgeEnd - 0.12f, i / 4f);
                    float deck = DeckHeight(x);
                    // End posts rise 0.88 above the deck instead of 0.74 and get two oak bands.
                    bool stepped = i == 0 || i == 4;
                    float railHeight = stepped ? 0.88f : 0.74f;
                    // Posts reach down to y -0.78, below the channel floor of -0.72; being
                    // vertical, their width lies along x and their depth along z.
                    wood.Beam(new Vector3(x, -0.78f, railZ),
                        new Vector3(x, deck + railHeight, railZ), 0.19f, 0.195f,
                        cutWhite);
                    // Iron band, then pale cap, stacked on the post top and slightly wider than
                    // the post.
                    wood.Beam(new Vector3(x, deck + railHeight - 0.090f, railZ),
                        new Vector3(x, deck + railHeight - 0.055f, railZ), 0.212f,
                        0.216f, iron);
                    wood.Beam(new Vector3(x, deck + railHeight - 0.055f, railZ),
                        new Vector3(x, deck + railHeight + 0.005f, railZ), 0.218f,
                        0.222f, new Color32(236, 227, 216, 255));
                    wood.Beam(new Vector3(x, deck + 0.535f, railZ),
                        new Vector3(x, deck + 0.605f, railZ), 0.202f, 0.207f, cask);
                    if (stepped)
                    {
                        for (int band = 0; band < 2; band++)
                        {
                            float at = deck + 0.42f + band * 0.054f;
                            wood.Beam(new Vector3(x, at, railZ),
                                new Vector3(x, at + 0.032f, railZ), 0.203f, 0.211f, oak);
                        }
                    }
                    // Rails between post i and i + 1 use each end's own deck height, so they
                    // follow the arch.
                    if (i != 4)
                    {
                        float next = Mathf.Lerp(BridgeStart + 0.12f, BridgeEnd - 0.12f,
                            (i + 1) / 4f);
                        float nextDeck = DeckHeight(next);
                        wood.Beam(new Vector3(x, deck + 0.590f, railZ),
                            new Vector3(next, nextDeck + 0.590f, railZ), 0.127f,
                            0.142f, cutWhite);
                        wood.Beam(new Vector3(x, deck + 0.666f, railZ - side * 0.015f),
                            new Vector3(next, nextDeck + 0.666f, railZ - side * 0.015f),
                            0.082f, 0.014f, new Color32(242, 230, 217, 255));
                        wood.Beam(new Vector3(x, deck + 0.250f, railZ),
                            new Vector3(next, nextDeck + 0.250f, railZ), 0.075f,
                            0.091f, iron);
                        // Lower iron stringer, set 0.12 in toward the deck.
                        wood.Beam(new Vector3(x, deck - 0.215f, railZ - side * 0.12f),
                            new Vector3(next, nextDeck - 0.215f, railZ - side * 0.12f),
                            0.22f, 0.235f, iron);
                        // Diagonal brace from low at post i to higher at the next post.
                        wood.Beam(new Vector3(x, deck - 0.650f, railZ),
                            new Vector3(next, nextDeck - 0.210f, railZ), 0.105f,
                            0.130f, iron);
                    }
                }

                // One collider per side, centred at y 0.41 with height 0.94, so it spans y -0.06
                // to 0.88 along the span less 0.06.
                world.PlaceSolidBox("Bridge parapet",
                    new Vector3((BridgeStart + BridgeEnd) * 0.5f, 0.41f, railZ),
                    new Vector3(BridgeEnd - BridgeStart - 0.06f, 0.94f, 0.156f), 0f);
            }

            Exhibit("Reeve's bridge", wood.Finish(),
                Material("Seasoned bridge oak", "FootbridgeOak", 3));
        }

        private void OnDestroy()
        {
            // Frees the tracked meshes and materials; the child GameObjects are destroyed along
            // with this object.
            foreach (Object item in generated) Destroy(item);
        }

        /// <summary>
        /// Collects boxes into shared lists; Finish turns them into one mesh.
        /// </summary>
        private class Joinery
        {
            private readonly List<Vector3> vertices = new List<Vector3>();
            private readonly List<Vector3> normals = new List<Vector3>();
            private readonly List<Vector2> uv = new List<Vector2>();
            private readonly List<Color32> colors = new List<Color32>();
            private readonly List<int> indices = new List<int>();

            public void Beam(Vector3 a, Vector3 b, float width, float height,
                             Color32 tint)
            {
                // Box whose centre line runs from a to b, with its width across right and its
                // height across up; each face gets its own four vertices, so normals stay flat.
                Vector3 along = (b - a).normalized;
                // Nearly vertical beams cross with forward, because up would be almost parallel;
                // for a vertical post, right becomes +x and up +z.
                Vector3 right = Vector3.Cross(along,
                    Mathf.Abs(along.y) > 0.94f ? Vector3.forward : Vector3.up)
                            .normalized * width * 0.5f;
                // Perpendicular to right and along; a beam along x gets its width in z and its
                // height in y.
                Vector3 up = Vector3.Cross(right.normalized, along) * height * 0.5f;
                // p[0..3] are the lower corners and p[4..7] the upper ones, in the same order at a
                // and b.
                Vector3[] p =
                {
                    a - right - up, b - right - up, b + right - up, a + right - up,
                    a - right + up, b - right + up, b + right + up, a + right + up
                };
                Face(p[4], p[5], p[6], p[7], up, tint);
                Face(p[3], p[2], p[1], p[0], -up, tint);
                Face(p[0], p[1], p[5], p[4], -right, tint);
                Face(p[7], p[6], p[2], p[3], right, tint);
                Face(p[3], p[0], p[4], p[7], -along, tint);
                Face(p[1], p[2], p[6], p[5], along, tint);
            }

            private void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
                              Vector3 normal, Color32 tint)
            {
                // UVs start at an offset taken from the first corner's position and grow with the
                // edge lengths, so texture scale follows beam size.
                int start = vertices.Count;
                float u0 = (a.x + a.y) * 0.18f;
                float v0 = (a.z + a.y) * 0.41f;
                float u = Vector3.Distance(a, b) * 0.43f;
                float v = Vector3.Distance(b, c) * 0.86f;
                vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
                for (int i = 0; i < 4; i++)
                {
                    normals.Add(normal.normalized);
                    colors.Add(tint);
                }
                uv.Add(new Vector2(u0, v0));
                uv.Add(new Vector2(u0 + u, v0));
                uv.Add(new Vector2(u0 + u, v0 + v));
                uv.Add(new Vector2(u0, v0 + v));
                indices.Add(start); indices.Add(start + 1); indices.Add(start + 2);
                indices.Add(start); indices.Add(start + 2); indices.Add(start + 3);
            }

            public Mesh Finish()
            {
                // Copies the collected lists into a new mesh; Bridge calls this once, after all
                // beams are added.
                var mesh = new Mesh();
                mesh.SetVertices(vertices);
                mesh.SetNormals(normals);
                mesh.SetUVs(0, uv);
                mesh.SetColors(colors);
                mesh.SetTriangles(indices, 0);
                return mesh;
            }
        }
    }
}
