// Stand-in for Unity's engine (UnityEngine): Mesh data (vertices, normals, uv, colours, sub-meshes) with real bounds and normals.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering {
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine {
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object {
        sealed class SubMesh {
            public int[] indices = new int[0];
            public MeshTopology topology = MeshTopology.Triangles;
        }

        Vector3[] vertexArray = new Vector3[0];
        Vector3[] normalArray = new Vector3[0];
        Vector2[] uvArray = new Vector2[0];
        Color[] colorArray = new Color[0];
        readonly List<SubMesh> subMeshes = new List<SubMesh> { new SubMesh() };
        Rendering.IndexFormat format = Rendering.IndexFormat.UInt16;

        public Mesh() { }

        public Bounds bounds { get; set; }

        public Rendering.IndexFormat indexFormat {
            get => format;
            set => format = value;
        }

        public Vector3[] vertices {
            get => (Vector3[])vertexArray.Clone();
            set => SetVertexArray(value == null ? new Vector3[0] : (Vector3[])value.Clone());
        }

        public Vector3[] normals {
            get => (Vector3[])normalArray.Clone();
            set => normalArray = Channel(value, normalArray);
        }

        public Vector2[] uv {
            get => (Vector2[])uvArray.Clone();
            set => uvArray = Channel(value, uvArray);
        }

        public Color[] colors {
            get => (Color[])colorArray.Clone();
            set => colorArray = Channel(value, colorArray);
        }

        public int[] triangles {
            get => subMeshes.Where(s => s.topology == MeshTopology.Triangles).SelectMany(s => s.indices).ToArray();
            set {
                subMeshes.Clear();
                subMeshes.Add(new SubMesh());
                SetIndexArray(value, MeshTopology.Triangles, 0, true);
            }
        }

        public int subMeshCount {
            get => subMeshes.Count;
            set {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative.");
                while (subMeshes.Count > value) subMeshes.RemoveAt(subMeshes.Count - 1);
                while (subMeshes.Count < value) subMeshes.Add(new SubMesh());
            }
        }

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices == null ? null : inVertices.ToArray(); }
        public void SetNormals(List<Vector3> inNormals) { normals = inNormals == null ? null : inNormals.ToArray(); }
        public void SetColors(List<Color32> inColors) { colors = inColors == null ? null : inColors.Select(c => (Color)c).ToArray(); }

        public void SetUVs(int channel, List<Vector2> uvs) {
            // Only channel 0 is kept, and other channels are dropped without a message. Unity
            // stores them as further UV sets.
            if (channel != 0) return;
            uv = uvs == null ? null : uvs.ToArray();
        }

        public void SetTriangles(int[] triangles, int submesh) { SetIndexArray(triangles, MeshTopology.Triangles, submesh, true); }
        public void SetTriangles(List<int> triangles, int submesh) { SetIndexArray(triangles == null ? null : triangles.ToArray(), MeshTopology.Triangles, submesh, true); }

        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex) {
            int[] shifted = indices == null ? null : indices.Select(i => i + baseVertex).ToArray();
            SetIndexArray(shifted, topology, submesh, calculateBounds);
        }

        public int[] GetTriangles(int submesh) {
            SubMesh sub = Sub(submesh);
            return sub.topology == MeshTopology.Triangles ? (int[])sub.indices.Clone() : new int[0];
        }


        /// <summary>
        /// The empty body changes no mesh data. Unity's MarkDynamic is only a hint about how the
        /// mesh's buffers are used.
        /// </summary>
        public void MarkDynamic() { }

        // Vertex data and indices go; the sub-mesh slots stay, empty.
        public void Clear() {
            vertexArray = new Vector3[0]; normalArray = new Vector3[0]; uvArray = new Vector2[0]; colorArray = new Color[0];
            foreach (SubMesh sub in subMeshes) sub.indices = new int[0];
            bounds = default(Bounds);
        }

        public void RecalculateBounds() {
            if (vertexArray.Length == 0) { bounds = default(Bounds); return; }
            Vector3 min = vertexArray[0], max = vertexArray[0];
            for (int i = 1; i < vertexArray.Length; i++) { min = Vector3.Min(min, vertexArray[i]); max = Vector3.Max(max, vertexArray[i]); }
            var result = new Bounds();
            result.SetMinMax(min, max);
            bounds = result;
        }

        // Area-weighted face normals summed at each vertex index, as Unity does for the triangles of every sub-mesh.
        public void RecalculateNormals() {
            var sums = new Vector3[vertexArray.Length];
            foreach (SubMesh sub in subMeshes) {
                if (sub.topology != MeshTopology.Triangles) continue;
                for (int i = 0; i + 2 < sub.indices.Length; i += 3) {
                    int a = sub.indices[i], b = sub.indices[i + 1], c = sub.indices[i + 2];
                    Vector3 face = Vector3.Cross(vertexArray[b] - vertexArray[a], vertexArray[c] - vertexArray[a]);
                    sums[a] += face; sums[b] += face; sums[c] += face;
                }
            }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            normalArray = sums;
        }

        // Unity logs and ignores what it cannot take; it never throws from these setters.
        void SetVertexArray(Vector3[] value) {
            if (format == Rendering.IndexFormat.UInt16 && value.Length > 65535) {
                Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices.");
                return;
            }
            vertexArray = value;
            if (normalArray.Length != 0 && normalArray.Length != value.Length) normalArray = new Vector3[0];
            if (uvArray.Length != 0 && uvArray.Length != value.Length) uvArray = new Vector2[0];
            if (colorArray.Length != 0 && colorArray.Length != value.Length) colorArray = new Color[0];
        }

        T[] Channel<T>(T[] value, T[] current) {
            if (value == null || value.Length == 0) return new T[0];
            if (value.Length != vertexArray.Length) {
                Debug.LogError("Mesh channel is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return current;
            }
            return (T[])value.Clone();
        }

        void SetIndexArray(int[] indices, MeshTopology topology, int submesh, bool calculateBounds) {
            SubMesh sub = Sub(submesh);
            indices = indices == null ? new int[0] : (int[])indices.Clone();
            foreach (int index in indices)
                if (index < 0 || index >= vertexArray.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
            if (topology == MeshTopology.Triangles && indices.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
            sub.indices = indices;
            sub.topology = topology;
            if (calculateBounds) RecalculateBounds();
        }

        SubMesh Sub(int submesh) {
            if (submesh >= 0 && submesh < subMeshes.Count) return subMeshes[submesh];
            Debug.LogError("Failed getting triangles. Submesh index is out of bounds.");
            return new SubMesh();
        }
    }
}
