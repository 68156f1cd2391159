// Stand-in for UnityEngine's renderer components (not Unity's code): materials, draw settings and world bounds as data; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Object, ForceNoMotion }
    public enum LineAlignment { View }

    public class Renderer : Component
    {
        internal Material[] m_materials = new Material[0];
        // Materials handed out by material/materials are this renderer's own copies.
        internal bool m_ownMaterials;
        // Property block for the whole renderer (index -1) and per material slot, stored as copies.
        internal List<int> m_blockSlots = new List<int>();
        internal List<PropertyValues> m_blocks = new List<PropertyValues>();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public bool allowOcclusionWhenDynamic { get; set; } = true;

        public Material sharedMaterial
        {
            get { return m_materials.Length > 0 ? m_materials[0] : null; }
            set { SetSlot0(value); m_ownMaterials = false; }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_materials.Clone(); }
            set { m_materials = value != null ? (Material[])value.Clone() : new Material[0]; m_ownMaterials = false; }
        }

        // The first access replaces the shared materials with copies owned by this renderer.
        public Material material
        {
            get { OwnMaterials(); return sharedMaterial; }
            set { SetSlot0(value); }
        }

        public Material[] materials
        {
            get { OwnMaterials(); return (Material[])m_materials.Clone(); }
            set { m_materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        private void SetSlot0(Material value)
        {
            if (m_materials.Length == 0) m_materials = new Material[] { value };
            else m_materials[0] = value;
        }

        private void OwnMaterials()
        {
            if (m_ownMaterials) return;
            for (int i = 0; i < m_materials.Length; i++)
            {
                Material m = m_materials[i];
                if (m == null) continue;
                m_materials[i] = new Material(m) { name = m.name + " (Instance)" };
            }
            m_ownMaterials = true;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) { GetBlock(properties, -1); }
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { GetBlock(properties, materialIndex); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { SetBlock(properties, -1); }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { SetBlock(properties, materialIndex); }

        private void GetBlock(MaterialPropertyBlock properties, int slot)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            int i = m_blockSlots.IndexOf(slot);
            properties.m_values = i >= 0 ? m_blocks[i].Copy() : new PropertyValues();
        }

        private void SetBlock(MaterialPropertyBlock properties, int slot)
        {
            int i = m_blockSlots.IndexOf(slot);
            if (i >= 0) { m_blockSlots.RemoveAt(i); m_blocks.RemoveAt(i); }
            if (properties == null) return;
            m_blockSlots.Add(slot);
            m_blocks.Add(properties.m_values.Copy());
        }

        // The geometry's own box (before the transform); none for renderers without geometry.
        internal virtual Bounds? LocalGeometryBounds() { return null; }

        public Bounds localBounds { get { return LocalGeometryBounds() ?? new Bounds(Vector3.zero, Vector3.zero); } }

        // World-space box around the geometry, as placed by the transform.
        public virtual Bounds bounds
        {
            get
            {
                Bounds? local = LocalGeometryBounds();
                if (local == null) return new Bounds(transform.position, Vector3.zero);
                return TransformBounds(local.Value, transform.localToWorldMatrix);
            }
        }

        internal static Bounds TransformBounds(Bounds local, Matrix4x4 m)
        {
            Vector3 min = local.min, max = local.max;
            Bounds result = new Bounds(m.MultiplyPoint3x4(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                result.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return result;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    // Draws the mesh of the MeshFilter on the same object.
    public sealed class MeshRenderer : Renderer
    {
        internal override Bounds? LocalGeometryBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            return mesh != null ? mesh.bounds : (Bounds?)null;
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];

        /// <summary>
        /// The box is placed by this object's own transform and rootBone is ignored, while Unity
        /// places a skinned renderer's bounds relative to its root bone.
        /// </summary>
        internal override Bounds? LocalGeometryBounds() { return sharedMesh != null ? sharedMesh.bounds : (Bounds?)null; }

        // Bones never move here, so the current pose is the bind pose: a copy of the shared mesh.
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            Mesh src = sharedMesh;
            if (src == null) { mesh.m_vertices = new Vector3[0]; mesh.m_normals = new Vector3[0]; mesh.m_tangents = new Vector4[0]; mesh.m_subMeshes = new List<int[]> { new int[0] }; }
            else
            {
                mesh.m_vertices = (Vector3[])src.m_vertices.Clone();
                mesh.m_normals = (Vector3[])src.m_normals.Clone();
                mesh.m_tangents = (Vector4[])src.m_tangents.Clone();
                mesh.m_subMeshes = new List<int[]>();
                foreach (int[] s in src.m_subMeshes) mesh.m_subMeshes.Add((int[])s.Clone());
            }
            mesh.RecalculateBounds();
        }
    }

    // A polyline through its points, in world space or the object's space.
    public sealed class LineRenderer : Renderer
    {
        internal Vector3[] m_positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get { return m_positions.Length; }
            set { Array.Resize(ref m_positions, Math.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_positions.Length) throw new ArgumentOutOfRangeException(nameof(index));
            m_positions[index] = position;
        }

        public override Bounds bounds
        {
            get
            {
                if (m_positions.Length == 0) return new Bounds(transform.position, Vector3.zero);
                Matrix4x4 m = useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
                Bounds b = new Bounds(m.MultiplyPoint3x4(m_positions[0]), Vector3.zero);
                foreach (Vector3 p in m_positions) b.Encapsulate(m.MultiplyPoint3x4(p));
                b.Expand(widthMultiplier);
                return b;
            }
        }
    }

    /// <summary>
    /// No trail points are kept, so bounds falls back to a zero-size box at the transform's
    /// position, while Unity's trail renderer bounds cover the trail it has emitted.
    /// </summary>
    public sealed class TrailRenderer : Renderer { }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    // Levels of detail: which renderers draw at which level; ForceLOD pins one level.
    public sealed class LODGroup : Component
    {
        internal LOD[] m_lods = new LOD[0];
        internal int m_forced = -1;

        public bool enabled { get; set; } = true;
        public LOD[] GetLODs() { return (LOD[])m_lods.Clone(); }
        public void ForceLOD(int index) { m_forced = index; }
    }

    public enum LightType { Point, Directional }
    public enum LightShadows { None, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public enum TextAlignment { Left, Center }

    // 3D text; drawn through the MeshRenderer it brings along.
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public FontStyle fontStyle { get; set; }
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
        public bool richText { get; set; } = true;

        private void Awake() { if (GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>(); }
    }

    public enum FogMode { Exponential }

    // The scene's lighting and fog settings.
    public static class RenderSettings
    {
        static RenderSettings() { Host.Resetting += Reset; Reset(); }

        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static FogMode fogMode { get; set; }
        public static float fogDensity { get; set; }
        public static Color ambientLight { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static Light sun { get; set; }

        private static void Reset()
        {
            fog = false; fogColor = Color.gray; fogMode = FogMode.Exponential; fogDensity = 0.01f;
            ambientLight = ambientSkyColor = ambientEquatorColor = ambientGroundColor = new Color(0.2f, 0.2f, 0.2f, 1f);
            sun = null;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum BlendMode { One, SrcAlpha, OneMinusSrcAlpha }
    public enum CompareFunction { Always }
    public enum CullMode { Off }
}
