// Stand-in for UnityEngine's Shader, Material and MaterialPropertyBlock (not Unity's code): named shaders and property values held as data.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // A shader is a name; Find hands out one object per name. Property ids are stable per name for the whole process.
    public sealed class Shader : Object
    {
        private Shader() { }
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Shader> s_byName = new Dictionary<string, Shader>(StringComparer.Ordinal);

        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (s_byName.TryGetValue(name, out Shader s) && s != null) return s;
            s = new Shader { name = name };
            s_byName[name] = s;
            return s;
        }

        public static int PropertyToID(string name)
        {
            name = name ?? "";
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id)) { id = s_ids.Count + 1; s_ids[name] = id; }
                return id;
            }
        }
    }

    // Property values by id, kept in a list so that an engine copy (Instantiate) gets its own values.
    internal sealed class PropertyValues
    {
        internal sealed class Entry { internal int Id; internal object Value; }
        internal List<Entry> m_entries = new List<Entry>();

        internal bool TryGet(int id, out object value)
        {
            foreach (Entry e in m_entries) if (e.Id == id) { value = e.Value; return true; }
            value = null;
            return false;
        }

        internal void Set(int id, object value)
        {
            foreach (Entry e in m_entries) if (e.Id == id) { e.Value = value; return; }
            m_entries.Add(new Entry { Id = id, Value = value });
        }

        internal T Get<T>(int id, T fallback) { return TryGet(id, out object v) && v is T t ? t : fallback; }

        internal PropertyValues Copy()
        {
            PropertyValues c = new PropertyValues();
            foreach (Entry e in m_entries) c.m_entries.Add(new Entry { Id = e.Id, Value = e.Value });
            return c;
        }
    }

    // A material: shader, property values, keywords and queue. Stand-in shaders declare every property,
    // so HasProperty holds for any name once a shader is set; unset values read as their type's default.
    public class Material : Object
    {
        private static readonly int s_color = Shader.PropertyToID("_Color");
        private static readonly int s_mainTex = Shader.PropertyToID("_MainTex");

        internal PropertyValues m_values = new PropertyValues();
        internal List<string> m_keywords = new List<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            if (source == null) return;
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            m_values = source.m_values.Copy();
            m_keywords = new List<string>(source.m_keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get { return GetColor(s_color); } set { SetColor(s_color, value); } }
        public Texture mainTexture { get { return GetTexture(s_mainTex); } set { m_values.Set(s_mainTex, value); } }

        public bool HasProperty(string name) { return shader != null || m_values.TryGet(Shader.PropertyToID(name), out _); }

        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { m_values.Set(nameID, value); }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public Color GetColor(int nameID) { return m_values.Get(nameID, default(Color)); }
        public void SetFloat(string name, float value) { m_values.Set(Shader.PropertyToID(name), value); }
        public void SetInt(string name, int value) { m_values.Set(Shader.PropertyToID(name), (float)value); }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        private Texture GetTexture(int nameID) { Texture t = m_values.Get<Texture>(nameID, null); return t != null ? t : null; }

        public void EnableKeyword(string keyword) { if (!m_keywords.Contains(keyword)) m_keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_keywords.Remove(keyword); }
    }

    // Per-renderer overrides of material properties.
    public sealed class MaterialPropertyBlock
    {
        internal PropertyValues m_values = new PropertyValues();

        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { m_values.Set(nameID, value); }
        public void Clear() { m_values = new PropertyValues(); }
    }
}
