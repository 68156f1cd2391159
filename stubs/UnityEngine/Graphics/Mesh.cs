// Stand-in for UnityEngine's Mesh and CombineInstance (not Unity's code): vertex data, submesh indices, bounds and normals computed from them.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        internal Vector3[] m_vertices = new Vector3[0];
        internal Vector3[] m_normals = new Vector3[0];
        internal Vector4[] m_tangents = new Vector4[0];
        internal List<int[]> m_subMeshes = new List<int[]> { new int[0] };

        public Mesh() { }

        /// <summary>
        /// The value is stored but never consulted, so it puts no limit on vertex count here, while
        /// Unity limits a mesh with 16-bit indices to 65535 vertices.
        /// </summary>
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        // Every stand-in mesh keeps its data on the CPU side.
        public bool isReadable { get { return true; } }
        public Bounds bounds { get; set; }
        public int subMeshCount { get { return m_subMeshes.Count; } }

        public Vector3[] vertices
        {
            get { return (Vector3[])m_vertices.Clone(); }
            set { m_vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])m_normals.Clone(); }
            set { m_normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Vector4[] tangents
        {
            get { return (Vector4[])m_tangents.Clone(); }
            set { m_tangents = value != null ? (Vector4[])value.Clone() : new Vector4[0]; }
        }

        // All submeshes' triangles in order; setting makes a single submesh and refits the bounds.
        public int[] triangles
        {
            get { List<int> all = new List<int>(); foreach (int[] s in m_subMeshes) all.AddRange(s); return all.ToArray(); }
            set
            {
                int[] t = value != null ? (int[])value.Clone() : new int[0];
                CheckIndices(t);
                m_subMeshes = new List<int[]> { t };
                RecalculateBounds();
            }
        }

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices != null ? inVertices.ToArray() : null; }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0) throw new ArgumentOutOfRangeException(nameof(submesh));
            int[] t = triangles != null ? triangles.ToArray() : new int[0];
            CheckIndices(t);
            while (m_subMeshes.Count <= submesh) m_subMeshes.Add(new int[0]);
            // Submeshes past the current count are added as empty ones here, while Unity rejects
            // such an index until subMeshCount has been raised.
            m_subMeshes[submesh] = t;
            if (calculateBounds) RecalculateBounds();
        }

        private void CheckIndices(int[] t)
        {
            if (t.Length % 3 != 0) throw new ArgumentException("The number of triangle indices must be a multiple of 3.");
            foreach (int i in t)
                if (i < 0 || i >= m_vertices.Length) throw new ArgumentException("Triangle index " + i + " is out of bounds (" + m_vertices.Length + " vertices).");
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = m_vertices[0], max = m_vertices[0];
            foreach (Vector3 v in m_vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            Bounds b = new Bounds();
            b.SetMinMax(min, max);
            bounds = b;
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[m_vertices.Length];
            foreach (int[] s in m_subMeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 a = m_vertices[s[i]], b = m_vertices[s[i + 1]], c = m_vertices[s[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    n[s[i]] += face; n[s[i + 1]] += face; n[s[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }

        // Appends each instance's vertices (moved by its matrix when useMatrices) and the indices of its
        // submesh; one submesh in all, or one per instance.
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            // hasLightmapData is ignored because this mesh keeps no UVs, so Unity's scaling and
            // offsetting of lightmap UVs has no counterpart here.
            List<Vector3> verts = new List<Vector3>();
            List<Vector3> norms = new List<Vector3>();
            List<Vector4> tans = new List<Vector4>();
            bool allNormals = true, allTangents = true;
            List<int[]> subs = new List<int[]>();
            List<int> merged = new List<int>();
            foreach (CombineInstance ci in combine ?? new CombineInstance[0])
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                if (ci.subMeshIndex < 0 || ci.subMeshIndex >= m.m_subMeshes.Count)
                    throw new ArgumentOutOfRangeException(nameof(combine), "Submesh index " + ci.subMeshIndex + " is out of range for mesh " + m.name + ".");
                Matrix4x4 mat = useMatrices ? ci.transform : Matrix4x4.identity;
                Matrix4x4 normalMat = mat.inverse.transpose;
                float handedness = Vector3.Dot(Vector3.Cross(mat.GetColumn(0), mat.GetColumn(1)), mat.GetColumn(2)) < 0f ? -1f : 1f;
                int offset = verts.Count;
                foreach (Vector3 v in m.m_vertices) verts.Add(mat.MultiplyPoint3x4(v));
                allNormals &= m.m_normals.Length == m.m_vertices.Length;
                allTangents &= m.m_tangents.Length == m.m_vertices.Length;
                if (allNormals) foreach (Vector3 n in m.m_normals) norms.Add(normalMat.MultiplyVector(n).normalized);
                if (allTangents)
                    foreach (Vector4 t in m.m_tangents)
                    {
                        Vector3 d = mat.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized;
                        tans.Add(new Vector4(d.x, d.y, d.z, t.w * handedness));
                    }
                int[] src = m.m_subMeshes[ci.subMeshIndex];
                int[] shifted = new int[src.Length];
                for (int i = 0; i < src.Length; i++) shifted[i] = src[i] + offset;
                if (mergeSubMeshes) merged.AddRange(shifted); else subs.Add(shifted);
            }
            if (mergeSubMeshes || subs.Count == 0) subs = new List<int[]> { merged.ToArray() };
            m_vertices = verts.ToArray();
            m_normals = allNormals ? norms.ToArray() : new Vector3[0];
            m_tangents = allTangents ? tans.ToArray() : new Vector4[0];
            m_subMeshes = subs;
            RecalculateBounds();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}
