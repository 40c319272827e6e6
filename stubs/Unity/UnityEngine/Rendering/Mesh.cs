// Stand-in for Unity's Mesh and MeshFilter, written from the scripts' calls and Unity's public docs: plain vertex data, nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum PrimitiveType { Quad = 5 }

    public class Mesh : Object
    {
        private readonly List<Vector4>[] uvs = { new(), new(), new(), new(), new(), new(), new(), new() };
        private readonly List<List<int>> submeshes = new() { new() };

        public Vector3[] vertices { get; set; } = new Vector3[0];
        internal Vector3[] normals = new Vector3[0];
        public Color[] colors { get; set; }
        public Color32[] colors32 { get; set; }
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// The setter makes one submesh and does not check indices against the vertex count,
        /// whereas Unity rejects indices that point past the vertices.
        /// </summary>
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (List<int> part in submeshes) all.AddRange(part); return all.ToArray(); }
            set { submeshes.Clear(); submeshes.Add(new List<int>(value)); }
        }
        public Vector2[] uv { get => UV(0); set => SetUVs(0, new List<Vector2>(value)); }
        public Vector2[] uv2 { get => UV(1); set => SetUVs(1, new List<Vector2>(value)); }

        private Vector2[] UV(int channel) => uvs[channel].ConvertAll(v => new Vector2(v.x, v.y)).ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => this.uvs[channel] = uvs.ConvertAll(v => new Vector4(v.x, v.y, 0f, 0f));
        public void SetUVs(int channel, List<Vector4> uvs) => this.uvs[channel] = new List<Vector4>(uvs);
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles, submesh, true);
        /// <summary>
        /// A submesh index at or past the current count makes the list grow here, whereas Unity
        /// reports an out-of-bounds submesh error and sets nothing.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds)
        {
            while (submeshes.Count <= submesh) submeshes.Add(new List<int>());
            submeshes[submesh] = new List<int>(triangles);
            if (calculateBounds) RecalculateBounds();
        }
        public void Clear(bool keepVertexLayout)
        {
            vertices = normals = new Vector3[0]; colors = null; colors32 = null;
            foreach (List<Vector4> channel in uvs) channel.Clear();
            submeshes.Clear(); submeshes.Add(new List<int>());
            bounds = default;
        }
        public void MarkDynamic() { }
        /// <summary>
        /// This does nothing, so with true the mesh stays readable, while in Unity the data can no
        /// longer be read afterwards.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var sum = new Vector3[vertices.Length];
            int[] t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 n = Vector3.Cross(vertices[t[i + 1]] - vertices[t[i]], vertices[t[i + 2]] - vertices[t[i]]);
                sum[t[i]] += n; sum[t[i + 1]] += n; sum[t[i + 2]] += n;
            }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            normals = sum;
        }

        internal static Mesh Primitive(PrimitiveType type) => new()
        {
            name = type.ToString(),
            vertices = new[] { new Vector3(-.5f, -.5f, 0f), new Vector3(.5f, -.5f, 0f), new Vector3(-.5f, .5f, 0f), new Vector3(.5f, .5f, 0f) },
            uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) },
            triangles = new[] { 0, 3, 1, 3, 0, 2 },
            bounds = new Bounds(Vector3.zero, new Vector3(1f, 1f, 0f)),
        };
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}

namespace UnityEngine.StandIn
{
    // GameObject.CreatePrimitive's parts: mesh, renderer and collider as Unity adds them.
    internal static class Primitives
    {
        internal static void Build(GameObject owner, PrimitiveType type)
        {
            owner.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            owner.AddComponent<MeshRenderer>();
            owner.AddComponent<MeshCollider>();
        }
    }
}
