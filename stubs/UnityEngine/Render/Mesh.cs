// Stand-in for the Unity engine: Mesh, MeshFilter and the renderers (Renderer, MeshRenderer, SkinnedMeshRenderer, LineRenderer,
// TrailRenderer, TextMesh, LODGroup). A mesh keeps the data set on it and really recalculates its normals and bounds;
// renderers keep their materials and settings; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Mesh stores each array as a private copy and hands out a fresh clone. The flat triangles
    /// property joins the per-submesh triangle lists in order. Renderers share one material array
    /// until a read of material or materials swaps in per-renderer copies.
    /// </summary>
    public enum TextAlignment { Left, Center, Right }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector4[] _tangents = new Vector4[0];
        private Vector2[] _uv = new Vector2[0];
        private Color[] _colors = new Color[0];
        private List<int[]> _subMeshes = new List<int[]> { new int[0] };

        private Matrix4x4[] _bindposes = new Matrix4x4[0];

        public IndexFormat indexFormat { get; set; }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])_bindposes.Clone(); set => _bindposes = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0]; }
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true here; a Unity mesh can be made unreadable, and then scripts cannot read its
        /// data.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => _vertices.Length;

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public Vector4[] tangents { get => (Vector4[])_tangents.Clone(); set => _tangents = value != null ? (Vector4[])value.Clone() : new Vector4[0]; }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = value != null ? (Color[])value.Clone() : new Color[0]; }

        public Color32[] colors32
        {
            get { var r = new Color32[_colors.Length]; for (int i = 0; i < r.Length; i++) r[i] = Texture.ToColor32(_colors[i]); return r; }
            set { _colors = new Color[value != null ? value.Length : 0]; for (int i = 0; i < _colors.Length; i++) _colors[i] = Texture.ToColor(value[i]); }
        }

        public int[] triangles
        {
            get { var all = new List<int>(); foreach (int[] s in _subMeshes) all.AddRange(s); return all.ToArray(); }
            // No index is checked against the vertex count, unlike Unity, which refuses indices
            // past the last vertex; such an index makes RecalculateNormals throw here.
            set { _subMeshes = new List<int[]> { value != null ? (int[])value.Clone() : new int[0] }; }
        }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set { while (_subMeshes.Count < value) _subMeshes.Add(new int[0]); if (value >= 0 && _subMeshes.Count > value) _subMeshes.RemoveRange(value, _subMeshes.Count - value); }
        }

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        /// <summary>
        /// Only channel 0 is kept; Unity keeps the other UV channels too.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) _uv = uvs.ToArray(); }
        public void SetTriangles(int[] triangles, int submesh) { if (submesh >= subMeshCount) subMeshCount = submesh + 1; _subMeshes[submesh] = (int[])triangles.Clone(); }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        public int[] GetTriangles(int submesh) => submesh >= 0 && submesh < _subMeshes.Count ? (int[])_subMeshes[submesh].Clone() : new int[0];

        /// <summary>
        /// Does nothing; in Unity it hints that the mesh will be updated often.
        /// </summary>
        public void MarkDynamic() { }

        public void Clear()
        {
            _vertices = new Vector3[0]; _normals = new Vector3[0]; _tangents = new Vector4[0]; _uv = new Vector2[0]; _colors = new Color[0];
            _subMeshes = new List<int[]> { new int[0] };
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds(new Vector3((min.x + max.x) / 2f, (min.y + max.y) / 2f, (min.z + max.z) / 2f), new Vector3(max.x - min.x, max.y - min.y, max.z - min.z));
        }

        // Each vertex gets the normalised sum of the face normals of the triangles that use it.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (int[] tris in _subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = _vertices[tris[i]], b = _vertices[tris[i + 1]], c = _vertices[tris[i + 2]];
                    float ux = b.x - a.x, uy = b.y - a.y, uz = b.z - a.z, vx = c.x - a.x, vy = c.y - a.y, vz = c.z - a.z;
                    var f = new Vector3(uy * vz - uz * vy, uz * vx - ux * vz, ux * vy - uy * vx);
                    for (int k = 0; k < 3; k++) { Vector3 s = n[tris[i + k]]; n[tris[i + k]] = new Vector3(s.x + f.x, s.y + f.y, s.z + f.z); }
                }
            for (int i = 0; i < n.Length; i++)
            {
                float len = (float)Math.Sqrt(n[i].x * n[i].x + n[i].y * n[i].y + n[i].z * n[i].z);
                n[i] = len > 1e-8f ? new Vector3(n[i].x / len, n[i].y / len, n[i].z / len) : new Vector3(0f, 0f, 0f);
            }
            _normals = n;
        }

        // Tangents are not used for anything here; each vertex gets a unit tangent along x.
        public void RecalculateTangents()
        {
            // Unity derives tangents from the normals and UVs instead.
            _tangents = new Vector4[_vertices.Length];
            for (int i = 0; i < _tangents.Length; i++) _tangents[i] = new Vector4(1f, 0f, 0f, 1f);
        }
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] private Mesh m_mesh;

        public Mesh sharedMesh { get => m_mesh; set => m_mesh = value; }
        /// <summary>
        /// Returns the shared mesh itself, whereas Unity's getter gives the filter its own copy on
        /// first read; here an edit made through mesh reaches every filter that holds that mesh.
        /// </summary>
        public Mesh mesh { get => m_mesh; set => m_mesh = value; }
    }

    public class Renderer : Component
    {
        [SerializeField] private bool m_enabled = true;
        [SerializeField] private Material[] m_materials = new Material[0];
        [SerializeField] private ShadowCastingMode m_shadowCastingMode = ShadowCastingMode.On;
        [SerializeField] private bool m_receiveShadows = true;
        [SerializeField] private int m_sortingOrder;
        private bool _instanced;
        private MaterialPropertyBlock _block;

        public bool enabled { get => m_enabled; set => m_enabled = value; }
        /// <summary>
        /// Always false here, unlike Unity, where it is true while any camera would draw the
        /// renderer.
        /// </summary>
        public bool isVisible => false;
        public ShadowCastingMode shadowCastingMode { get => m_shadowCastingMode; set => m_shadowCastingMode = value; }
        public bool receiveShadows { get => m_receiveShadows; set => m_receiveShadows = value; }
        public int sortingOrder { get => m_sortingOrder; set => m_sortingOrder = value; }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; }
        }

        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = value != null ? (Material[])value.Clone() : new Material[0]; }

        // The first read of material(s) gives this renderer its own copies, as the files expect.
        public Material material
        {
            get { Instance(); return sharedMaterial; }
            set { sharedMaterial = value; _instanced = true; }
        }

        public Material[] materials
        {
            get { Instance(); return sharedMaterials; }
            set { sharedMaterials = value; _instanced = true; }
        }

        private void Instance()
        {
            if (_instanced) return;
            _instanced = true;
            for (int i = 0; i < m_materials.Length; i++)
                if (m_materials[i] != null) m_materials[i] = new Material(m_materials[i]) { name = m_materials[i].name + " (Instance)" };
        }

        // The bounds of this object's mesh at its position (rotation and scale left out).
        public Bounds bounds
        {
            get
            {
                Mesh m = this is SkinnedMeshRenderer s ? s.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                Vector3 p = transform.position;
                if (m == null) return new Bounds(p, new Vector3(0f, 0f, 0f));
                Bounds b = m.bounds;
                return new Bounds(new Vector3(p.x + b.center.x, p.y + b.center.y, p.z + b.center.z), b.size);
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.values.Clear();
            if (_block != null) foreach (KeyValuePair<string, object> v in _block.values) properties.values[v.Key] = v.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block = new MaterialPropertyBlock();
            if (properties != null) foreach (KeyValuePair<string, object> v in properties.values) _block.values[v.Key] = v.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh m_sharedMesh;
        [SerializeField] private Transform m_rootBone;
        [SerializeField] private bool m_updateWhenOffscreen;

        public Mesh sharedMesh { get => m_sharedMesh; set => m_sharedMesh = value; }
        public Transform rootBone { get => m_rootBone; set => m_rootBone = value; }
        public bool updateWhenOffscreen { get => m_updateWhenOffscreen; set => m_updateWhenOffscreen = value; }
    }

    public class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] m_positions = new Vector3[0];
        [SerializeField] private bool m_useWorldSpace = true;
        [SerializeField] private bool m_loop;
        [SerializeField] private float m_startWidth = 1f;
        [SerializeField] private float m_endWidth = 1f;
        [SerializeField] private float m_widthMultiplier = 1f;
        [SerializeField] private Color m_startColor = new Color(1f, 1f, 1f, 1f);
        [SerializeField] private Color m_endColor = new Color(1f, 1f, 1f, 1f);
        [SerializeField] private int m_numCapVertices;

        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, Math.Max(0, value)); }
        public bool useWorldSpace { get => m_useWorldSpace; set => m_useWorldSpace = value; }
        public bool loop { get => m_loop; set => m_loop = value; }
        public float startWidth { get => m_startWidth; set => m_startWidth = value; }
        public float endWidth { get => m_endWidth; set => m_endWidth = value; }
        public float widthMultiplier { get => m_widthMultiplier; set => m_widthMultiplier = value; }
        public Color startColor { get => m_startColor; set => m_startColor = value; }
        public Color endColor { get => m_endColor; set => m_endColor = value; }
        public int numCapVertices { get => m_numCapVertices; set => m_numCapVertices = value; }

        public void SetPosition(int index, Vector3 position) { if (index >= 0 && index < m_positions.Length) m_positions[index] = position; }
        public Vector3 GetPosition(int index) => index >= 0 && index < m_positions.Length ? m_positions[index] : new Vector3(0f, 0f, 0f);

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < m_positions.Length; i++) m_positions[i] = positions[i];
        }
    }

    public class TrailRenderer : Renderer { }

    public class TextMesh : Component
    {
        [SerializeField] private string m_text = "";
        [SerializeField] private Font m_font;
        [SerializeField] private int m_fontSize;
        [SerializeField] private float m_characterSize = 1f;
        [SerializeField] private TextAnchor m_anchor;
        [SerializeField] private TextAlignment m_alignment;
        [SerializeField] private Color m_color = new Color(1f, 1f, 1f, 1f);

        public string text { get => m_text; set => m_text = value; }
        public Font font { get => m_font; set => m_font = value; }
        public int fontSize { get => m_fontSize; set => m_fontSize = value; }
        public float characterSize { get => m_characterSize; set => m_characterSize = value; }
        public TextAnchor anchor { get => m_anchor; set => m_anchor = value; }
        public TextAlignment alignment { get => m_alignment; set => m_alignment = value; }
        public Color color { get => m_color; set => m_color = value; }
    }

    public class LODGroup : Component { }
}
