/*
 * Replaces the materials of eight landmark models with paint materials built from cel and depth
 * sheets, and adds a mesh of quads for brushed pixels that lie outside each depth silhouette. It
 * also builds a smoke quad mesh and provides components that free generated assets. Initialize
 * reads a JSON registration and finds each landmark under the world root. It then calls
 * CreatePaint to check the sheet sizes and build the material, and calls FordOrbitCelTrim.Add with
 * the same frame values. Last, it swaps every renderer's shared material and remembers the
 * previous one. Each component that creates meshes or materials destroys them in OnDestroy.
 */
#nullable disable
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Actor.Presentation.FordOrbit
{
    /// <summary>
    /// Attaches cel sheets to the supplementary landmarks. The landmarks' original
    /// materials are kept alongside the paint. Each cel/depth page holds four camera
    /// rotations in two rows around a shared pivot.
    /// </summary>
    public sealed class FordOrbitCels : MonoBehaviour
    {
        /// <summary>
        /// Resources path prefix shared by the registration, the cel sheets and their depth sheets,
        /// so texture names in the registration are relative to it.
        /// </summary>
        const string Folder = "FordOrbit/Cels/";
        /// <summary>
        /// Keyed by view name; Dictionary.Add throws on a repeated name, so registered names must
        /// be unique and Initialize can only run once.
        /// </summary>
        readonly Dictionary<string, Site> sites = new Dictionary<string, Site>();

#pragma warning disable CS0649
        /// <summary>
        /// Shape of the JSON read by JsonUtility; field names must match the JSON keys, and the
        /// CS0649 suppression exists because only deserialization assigns them.
        /// </summary>
        [Serializable]
        sealed class Drawings
        {
            public float pixelsPerUnit;
            public ViewSet[] views;
        }

        [Serializable]
        sealed class ViewSet
        {
            /// <summary>
            /// name is both the dictionary key and the child path under the world root; texture is
            /// the base name of the cel sheet and its "-Depth" partner.
            /// </summary>
            public string name, texture;
            /// <summary>
            /// Size of one view cell in pixels; the sheet must measure four cells across and two
            /// down.
            /// </summary>
            public int width, height;
            /// <summary>
            /// Pivot in pixels within a cell, with pivotY counted from the cell top, since both
            /// consumers flip it to height - pivotY.
            /// </summary>
            public float pivotX, pivotY;
        }
#pragma warning restore CS0649

        /// <summary>
        /// Per-landmark state; references is parallel to parts and keeps each renderer's material
        /// from before the paint was assigned.
        /// </summary>
        sealed class Site
        {
            public MeshRenderer[] parts;
            public Material[] references;
            public Material paint;
            public GameObject trim;
        }

        public int Count => sites.Count;
        /// <summary>
        /// Throws KeyNotFoundException for an unregistered name or before Initialize has run.
        /// </summary>
        public Material GetPaint(string landmark) => sites[landmark].paint;

        /// <param name="world">The already-authored landmark slabs and decorations.</param>
        public void Initialize(FordOrbitWorld world)
        {
            TextAsset registration = Resources.Load<TextAsset>(Folder + "Drawings");
            if (!registration) throw new InvalidOperationException("Missing Ford Orbit cel registration.");
            Drawings drawings = JsonUtility.FromJson<Drawings>(registration.text);
            // Exactly eight views and a positive scale are required; any other count fails before
            // any landmark is touched.
            if (drawings == null || drawings.views == null || drawings.views.Length != 8 || drawings.pixelsPerUnit <= 0f)
                throw new InvalidOperationException("Ford Orbit needs eight registered landmark drawings.");

            foreach (ViewSet view in drawings.views)
            {
                // The bridge is found under "Water meadow", and its anchor is the first renderer's
                // bounds centre dropped onto the terrain height, not the transform position.
                bool bridge = view.name == "Reeve's bridge";
                Transform site = world.Root.Find(bridge ? "Water meadow/" + view.name : view.name);
                if (!site) throw new InvalidOperationException("Missing model for cel " + view.name);
                // Collects active renderers on the site and its descendants; all of them receive
                // the same paint.
                MeshRenderer[] parts = site.GetComponentsInChildren<MeshRenderer>();
                if (parts.Length == 0) throw new InvalidOperationException("Empty support for " + view.name);
                Vector3 foot = site.position;
                if (bridge)
                {
                    foot = parts[0].bounds.center;
                    foot.y = world.Surface(foot.x, foot.z);
                }
                Material paint = CreatePaint(view.texture, view.name, view.width, view.height,
                    view.pivotX, view.pivotY, drawings.pixelsPerUnit);
                // The world-space anchor goes into the material and into the trim mesh, so cel and
                // trim line up on the same point.
                paint.SetVector("_Foot", foot);
                paint.SetFloat("_IsBridge", bridge ? 1 : 0);

                Site cel = new Site { parts = parts, references = new Material[parts.Length], paint = paint };
                // The trim is built from the same paint and frame; it may be null when no view has
                // brush strokes outside the depth surface.
                cel.trim = FordOrbitCelTrim.Add(site, foot, paint, view.width, view.height,
                    view.pivotX, view.pivotY, drawings.pixelsPerUnit);
                sites.Add(view.name, cel);
                // Original materials are recorded before being overwritten so that references[i]
                // matches parts[i].
                for (int part = 0; part < parts.Length; part++)
                {
                    cel.references[part] = parts[part].sharedMaterial;
                    parts[part].sharedMaterial = paint;
                }
            }
        }

        /// <summary>Loads one coded drawing page and assembles its convention-checked paint material.</summary>
        internal static Material CreatePaint(string texture, string label,
            int width, int height, float pivotX, float pivotY, float pixelsPerUnit)
        {
            Texture2D sheet = Resources.Load<Texture2D>(Folder + texture);
            Texture2D depth = Resources.Load<Texture2D>(Folder + texture + "-Depth");
            // Sheets are a 4×2 grid of cells, for example width 128 and height 96 require a
            // 512×192 cel sheet and a depth sheet of identical size.
            if (!sheet || !depth || sheet.width != width * 4 || sheet.height != height * 2 ||
                depth.width != sheet.width || depth.height != sheet.height)
                throw new InvalidOperationException("Cel/depth sheets disagree with registration for " + label);

            Material paint = new Material(Resources.Load<Shader>("FordOrbit/PaintedCels")) { name = label + " • Aseprite cels" };
            paint.mainTexture = sheet;
            paint.SetTexture("_ViewDepth", depth);
            paint.SetTexture("_Cutouts", Resources.Load<Texture2D>("FordOrbit/Workshop"));
            // The pivot's y is flipped to count from the cell bottom, for example height 96 and
            // pivotY 90 give 6.
            paint.SetVector("_Frame", new Vector4(width, height, pivotX, height - pivotY));
            paint.SetFloat("_PixelsPerUnit", pixelsPerUnit);
            return paint;
        }

        /// <summary>
        /// Only the paint materials are destroyed; the renderers are not switched back to their
        /// recorded originals.
        /// </summary>
        void OnDestroy()
        {
            foreach (Site site in sites.Values)
                if (site.paint) Destroy(site.paint);
            sites.Clear();
        }
    }

    /// <summary>
    /// Extends a painted page beyond the model's silhouette: for each of the eight
    /// views, every brushed pixel outside the depth surface gets a quad placed at
    /// the depth of its nearest surface pixel.
    /// </summary>
    public sealed class FordOrbitCelTrim : MonoBehaviour
    {
        /// <summary>
        /// Generated trim mesh, owned by this component and destroyed with it.
        /// </summary>
        Mesh mesh;

        /// <summary>
        /// GetPixels32 needs readable textures. The result is null when no view has a brushed pixel
        /// outside the depth surface.
        /// </summary>
        public static GameObject Add(Transform site, Vector3 foot, Material ink,
            int width, int height, float pivotX, float pivotY, float ppm)
        {
            Texture2D alpha = (Texture2D)ink.mainTexture;
            Texture2D surface = (Texture2D)ink.GetTexture("_ViewDepth");
            Color32[] alphaPixels = alpha.GetPixels32();   // public alpha is the edited cut mask;
            Color32[] surfaces = surface.GetPixels32();    // hidden outer pixels are nearest-fill only.
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var nearbySurfaces = new List<Vector4>();
            var triangles = new List<int>();
            // Scratch sized to one cell and reused for each view; closest holds, per pixel, the
            // index of the surface pixel it borrows depth from, or -1.
            int[] closest = new int[width * height];       // nearest-surface scratch
            int[] queue = new int[width * height];

            for (int view = 0; view < 8; view++)
            {
                // Views 0–3 sit in the upper row (oy = height) because texture rows run bottom-up;
                // for example view 5 with width 128 and height 96 gives ox 128, oy 0.
                int ox = view % 4 * width, oy = (1 - view / 4) * height;
                // Each view yaws 45° further at a fixed 43° pitch; the quad normal faces back
                // along the view direction, in site space.
                Quaternion world = Quaternion.Euler(43f, view * 45f, 0f);
                Vector3 worldNormal = world * Vector3.back;
                Vector3 localNormal = site.InverseTransformDirection(worldNormal);
                int head = 0, tail = 0;
                // Maps a cell-local index, row-major from the cell's bottom row, to an index in
                // the full sheet.
                int Atlas(int pixel) => ox + pixel % width + (oy + pixel / width) * surface.width;
                int outside = 0;

                // Surface pixels seed the fill and own themselves; brushed pixels outside the
                // surface are counted.
                for (int pixel = 0; pixel < closest.Length; pixel++)
                {
                    int atlas = Atlas(pixel);
                    closest[pixel] = -1;
                    if (surfaces[atlas].a >= 128)               // depth surface
                    {
                        closest[pixel] = pixel;
                        queue[tail++] = pixel;
                    }
                    else if (alphaPixels[atlas].a >= 128)       // artist's loose brush only
                        outside++;
                }
                // Skips views with nothing to extend or no surface to take depth from.
                if (outside == 0 || tail == 0) continue;

                // Multi-source breadth-first fill over four neighbours: each pixel takes the owner
                // of the neighbour that reached it first. Pixels are enqueued at most once, so a
                // cell-sized queue suffices.
                while (head < tail)
                {
                    int source = queue[head++];
                    int column = source % width;
                    // Column checks stop left and right steps from wrapping onto the neighbouring
                    // row.
                    if (column > 0) Visit(source - 1);
                    if (column + 1 < width) Visit(source + 1);
                    if (source >= width) Visit(source - width);
                    if (source + width < closest.Length) Visit(source + width);

                    void Visit(int candidate)
                    {
                        if (closest[candidate] >= 0) return;
                        closest[candidate] = closest[source];
                        queue[tail++] = candidate;
                    }
                }

                for (int pixel = 0; pixel < closest.Length; pixel++)
                {
                    int atlas = Atlas(pixel);
                    if (surfaces[atlas].a >= 128 || alphaPixels[atlas].a < 128) continue;
                    Color32 owner = surfaces[Atlas(closest[pixel])]; // R,G: centered signed distance.
                    // R and G form a 16-bit value mapped linearly onto -12..12; for example r 128,
                    // g 0 gives 32768 × 24 / 65535 - 12 ≈ 0.0002.
                    float separation = (owner.r * 256 + owner.g) * (24f / 65535f) - 12f;
                    float local = pixel % width, row = pixel / width;
                    // Places a pixel corner in the view plane in world units around the pivot,
                    // pushed along view depth by the borrowed separation, rotated, anchored at the
                    // foot, then moved into site space because the mesh is a child of the site.
                    Vector3 Corner(float dx, float dy)
                    {
                        return site.InverseTransformPoint(foot + world *
                            new Vector3((local + dx - pivotX) / ppm, (row + dy - (height - pivotY)) / ppm, separation));
                    }

                    int first = vertices.Count;
                    vertices.Add(Corner(0, 0)); vertices.Add(Corner(1, 0));
                    vertices.Add(Corner(1, 1)); vertices.Add(Corner(0, 1));
                    // All four vertices sample the same pixel centre, so each quad shows that
                    // single pixel's colour.
                    Vector2 cell = new Vector2((ox + local + .5f) / surface.width, (oy + row + .5f) / surface.height);
                    for (int vertex = 0; vertex < 4; vertex++)
                    {
                        uvs.Add(cell);
                        normals.Add(localNormal);
                        // The second UV channel carries the owner's blue byte and the view number
                        // offset by 100.
                        nearbySurfaces.Add(new Vector4(owner.b, 0, 0, 100 + view));
                    }
                    // Two triangles per quad, wound with the same order for every pixel.
                    triangles.Add(first); triangles.Add(first + 2); triangles.Add(first + 1);
                    triangles.Add(first); triangles.Add(first + 3); triangles.Add(first + 2);
                }
            }

            if (vertices.Count == 0) return null;
            GameObject trimObject = new GameObject("Paint beyond the silhouette");
            trimObject.transform.SetParent(site, false);
            FordOrbitCelTrim trim = trimObject.AddComponent<FordOrbitCelTrim>();
            trim.mesh = new Mesh { name = site.name + " – painted silhouette" };
            // Switches to 32-bit indices once the vertex count exceeds the 16-bit range.
            if (vertices.Count > ushort.MaxValue) trim.mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            trim.mesh.SetVertices(vertices);
            trim.mesh.SetNormals(normals);
            trim.mesh.SetUVs(0, uvs);
            trim.mesh.SetUVs(1, nearbySurfaces);
            trim.mesh.SetTriangles(triangles, 0);
            trimObject.AddComponent<MeshFilter>().sharedMesh = trim.mesh;
            MeshRenderer paint = trimObject.AddComponent<MeshRenderer>();
            // The trim shares the landmark's paint; this component frees only its mesh, and
            // FordOrbitCels destroys the material.
            paint.sharedMaterial = ink;
            paint.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            paint.receiveShadows = false;
            return trimObject;
        }

        void OnDestroy()
        {
            if (mesh) Destroy(mesh);
        }
    }

    /// <summary>Owns the generated workshop meshes and material and releases them with the object.</summary>
    public sealed class FordOrbitWorkshopAssets : MonoBehaviour
    {
        internal Material material;
        /// <summary>
        /// Filled by the code that creates the workshop assets; null entries and a null list are
        /// tolerated on destroy.
        /// </summary>
        internal List<Mesh> meshes;
        void OnDestroy()
        {
            if (meshes != null) foreach (Mesh mesh in meshes) if (mesh) Destroy(mesh);
            if (material) Destroy(material);
        }
    }

    public sealed class FordOrbitChimneys : MonoBehaviour
    {
        Mesh puffs;
        Material ink;

        /// <summary>Individually aged trails from the Station and the shrine hearth.</summary>
        public static void Place(FordOrbitWorld world)
        {
            FordOrbitChimneys stream = new GameObject("Hearth smoke").AddComponent<FordOrbitChimneys>();
            stream.transform.SetParent(world.Root, false);
            // Both emitters sit at fixed heights above terrain samples taken near, but not exactly
            // at, their own x and z.
            Vector3 station = new Vector3(-4.84f, world.Surface(-3.8f, 3.9f) + 4.045f, 4.4f);
            Vector3 shrine = new Vector3(5.461f, world.Surface(4.6f, 3.2f) + 3.475f,
                3.475f);
            // Twenty puffs of four vertices each give 80 vertices and 120 indices.
            const int count = 20, segments = 4;
            var points = new Vector3[count * segments];
            var corner = new Vector2[points.Length];
            var trail = new Vector2[points.Length];
            var quads = new int[(points.Length / 4) * 6];
            // Puffs 0–9 start at the Station and 10–19 at the shrine; the four vertices of a quad
            // coincide and are told apart only by corner UVs. For example puff 3 gets phase 0.437,
            // puff 13 gets 0.485, and uv2.y is i × 2.23.
            for (int i = 0; i < count; i++)
            {
                int vertex = i * 4;
                for (int p = 0; p < 4; p++)
                {
                    points[vertex + p] = i < 10 ? station : shrine;
                    corner[vertex + p] = new Vector2(p % 2, p / 2);
                    // Staggered phases keep the puffs of each stack apart; the shrine
                    // stack is offset slightly against the Station's.
                    trail[vertex + p] = new Vector2(Mathf.Repeat(.137f + (i % 10) * .1f +
                        (i < 10 ? 0f : .048f), 1), i * 2.23f);
                }
                int index = i * 6;
                quads[index] = vertex; quads[index + 1] = vertex + 2; quads[index + 2] = vertex + 1;
                quads[index + 3] = vertex + 2; quads[index + 4] = vertex + 3; quads[index + 5] = vertex + 1;
            }

            stream.puffs = new Mesh { name = "Hearth trails" };
            stream.puffs.vertices = points;
            stream.puffs.uv = corner;
            stream.puffs.uv2 = trail;
            stream.puffs.triangles = quads;
            // All vertices sit on the two emitter points, so the bounds are set by hand: the box
            // spanning both, grown by 5 in size, which is 2.5 units per side.
            Bounds bounds = new Bounds(station, Vector3.zero);
            bounds.Encapsulate(shrine);
            bounds.Expand(5);
            stream.puffs.bounds = bounds;
            stream.gameObject.AddComponent<MeshFilter>().sharedMesh = stream.puffs;
            MeshRenderer smokeRenderer = stream.gameObject.AddComponent<MeshRenderer>();
            stream.ink = new Material(Resources.Load<Shader>("FordOrbit/Smoke"));
            smokeRenderer.sharedMaterial = stream.ink;
            smokeRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        void OnDestroy()
        {
            if (puffs) Destroy(puffs);
            if (ink) Destroy(ink);
        }
    }
}
