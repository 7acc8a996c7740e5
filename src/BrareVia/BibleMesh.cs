/*
 * Builds a Unity object that shows a book, using an OBJ model and a JPEG atlas that are both
 * embedded in the assembly. Create calls Load the first time, which turns the OBJ text into
 * triangles, sorts the named groups into six submeshes and computes texture coordinates. Create
 * then calls BuildMaterials, which crops the atlas into four textures and makes one material per
 * submesh. The mesh and materials are cached in static fields and shared by every object Create
 * returns. The submesh order in Load must match the material order in BuildMaterials.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace BrareVia
{
    // The book model and its pictures are embedded resources, so nothing is
    // fetched when the book is first shown.
    internal static class BibleMesh
    {
        /// <summary>
        /// Skip drops a group entirely; every other value selects the submesh, and so the material,
        /// that the group's triangles go into.
        /// </summary>
        private enum Kind { Skip, Pages, Front, Back, Leather, Trim, Ribbon }

        /// <summary>
        /// These are quarters cropped from the atlas in BuildMaterials and used as the main
        /// textures of the first four materials.
        /// </summary>
        private static Texture2D _leather;
        private static Texture2D _parchment;
        private static Texture2D _front;
        private static Texture2D _back;

        /// <summary>
        /// _mesh is assigned only at the end of a successful Load, so a failed load is attempted
        /// again on the next Create call.
        /// </summary>
        private static Mesh _mesh;
        private static Material[] _materials;
        /// <summary>
        /// These bounds are in unscaled mesh space; the scale passed to Create is not applied to
        /// them.
        /// </summary>
        internal static Bounds ModelBounds;

        // Sorts each group of the model by its name; decorations are skipped.
        private static Kind Classify(string name)
        {
            // A null name is treated as empty. Like any other unmatched name, it falls through to
            // Trim.
            string n = name ?? "";
            if (n.StartsWith("Page_Rule")) return Kind.Skip;
            if (n.StartsWith("Pages_Block")) return Kind.Pages;
            if (n.StartsWith("Spine_Band")) return Kind.Skip;
            if (n.StartsWith("Front_Leather_Cover")) return Kind.Front;
            if (n.StartsWith("Back_Leather_Cover")) return Kind.Back;
            if (n.StartsWith("Rounded_Spine")) return Kind.Leather;
            if (n.StartsWith("Bookmark_Ribbon")) return Kind.Skip;
            if (n.StartsWith("Tree_") || n.StartsWith("Triquetra") || n.StartsWith("Worldtree") ||
                n.StartsWith("Cover_Border") || n.StartsWith("Cover_Inset") || n.StartsWith("Blue_Rune") ||
                n.StartsWith("Raven_") || n.StartsWith("Corner_") || n.StartsWith("Bookmark_Sigil"))
                return Kind.Skip;
            if (n.StartsWith("Clasp_")) return Kind.Skip;
            return Kind.Trim;
        }

        private static float F(string s)
        {
            // The invariant culture makes "1.5" parse the same on machines whose locale uses a
            // decimal comma. Malformed text throws, and Create catches it.
            return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        internal static GameObject Create(Shader shader, float scale)
        {
            try
            {
                // The mesh must exist before the materials are built, so a missing or unreadable
                // model never loads the atlas.
                if (_mesh == null && !Load())
                    return null;
                if (_materials == null)
                    BuildMaterials(shader);

                GameObject g = new GameObject("EternalBibleModel");
                // The shared mesh and materials are attached rather than copied, so every returned
                // object draws the same cached data.
                g.AddComponent<MeshFilter>().sharedMesh = _mesh;
                g.AddComponent<MeshRenderer>().sharedMaterials = _materials;
                g.transform.localScale = Vector3.one * scale;
                return g;
            }
            catch (Exception e)
            {
                // This catch also covers exceptions from parsing in Load and from BuildMaterials;
                // the caller always gets null instead of an exception.
                BrareViaPlugin.Log?.LogWarning("Bible model failed, using a plain box: " + e.Message);
                return null;
            }
        }

        private static byte[] Resource(string name)
        {
            using (Stream s = typeof(BibleMesh).Assembly.GetManifestResourceStream(name))
            {
                // A null result means no embedded resource has that name.
                if (s == null)
                    return null;
                // The buffer is sized from the stream length. The loop is needed because Read may
                // return fewer bytes than requested.
                byte[] b = new byte[s.Length];
                int n = 0;
                while (n < b.Length)
                {
                    int r = s.Read(b, n, b.Length - n);
                    if (r <= 0)
                        break;
                    n += r;
                }
                return b;
            }
        }

        private static bool Load()
        {
            byte[] data = Resource("Eternal.Eternal_Bible_Book.obj");
            if (data == null)
            {
                BrareViaPlugin.Log?.LogWarning(
                    "Bible model: Eternal.Eternal_Bible_Book.obj is not in the mod.");
                return false;
            }
            List<Vector3> all = new List<Vector3>();
            List<KeyValuePair<string, List<int>>> groups = new List<KeyValuePair<string, List<int>>>();
            List<int> cur = null;

            // Splitting on '\n' and then trimming each row also removes the '\r' left by files
            // with Windows line endings.
            string[] rows = Encoding.UTF8.GetString(data).Split('\n');
            foreach (string raw in rows)
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                // Each "o" or "g" header starts a new group. Faces are added to the most recent
                // group, and two headers with the same name give two separate entries.
                if (line.StartsWith("o ") || line.StartsWith("g "))
                {
                    cur = new List<int>();
                    groups.Add(new KeyValuePair<string, List<int>>(line.Substring(2).Trim(), cur));
                }
                else if (line.StartsWith("v "))
                {
                    // Only the first three numbers are read; any extra component is ignored, and
                    // fewer than three throws.
                    string[] p = line.Substring(2).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    all.Add(new Vector3(F(p[0]), F(p[1]), F(p[2])));
                }
                else if (line.StartsWith("f "))
                {
                    // A face before any group header counts as part of the pages.
                    if (cur == null)
                    {
                        cur = new List<int>();
                        groups.Add(new KeyValuePair<string, List<int>>("Pages_Block", cur));
                    }
                    string[] t = line.Substring(2).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Polygons are split into a fan around their first corner. For example, "f 5 6
                    // 7 8" becomes the zero-based triangles (4,5,6) and (4,6,7). Only the position
                    // index before any '/' is used.
                    for (int i = 1; i + 1 < t.Length; i++)
                    {
                        cur.Add(int.Parse(t[0].Split('/')[0], CultureInfo.InvariantCulture) - 1);
                        cur.Add(int.Parse(t[i].Split('/')[0], CultureInfo.InvariantCulture) - 1);
                        cur.Add(int.Parse(t[i + 1].Split('/')[0], CultureInfo.InvariantCulture) - 1);
                    }
                }
            }
            // An empty model yields false, and Create then returns null.
            if (all.Count == 0 || groups.Count == 0) return false;

            // The cover pictures are stretched over the bounds of each cover.
            Bounds fb = new Bounds(), bb = new Bounds();
            bool haveF = false, haveB = false;
            // This first pass over the groups collects only cover vertices. The first vertex seeds
            // each bounds with zero size, so the bounds do not also stretch to include the origin.
            foreach (KeyValuePair<string, List<int>> g in groups)
            {
                Kind k = Classify(g.Key);
                if (k != Kind.Front && k != Kind.Back) continue;
                foreach (int i in g.Value)
                {
                    if (i < 0 || i >= all.Count) continue;
                    if (k == Kind.Front)
                    {
                        if (!haveF) { fb = new Bounds(all[i], Vector3.zero); haveF = true; }
                        else fb.Encapsulate(all[i]);
                    }
                    else
                    {
                        if (!haveB) { bb = new Bounds(all[i], Vector3.zero); haveB = true; }
                        else bb.Encapsulate(all[i]);
                    }
                }
            }

            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            Dictionary<Kind, List<int>> lists = new Dictionary<Kind, List<int>>();
            // Every non-skipped kind gets a list up front, so the lookup when adding indices never
            // misses.
            foreach (Kind k in new[] { Kind.Pages, Kind.Front, Kind.Back, Kind.Leather, Kind.Trim, Kind.Ribbon })
                lists[k] = new List<int>();
            bool any = false;

            foreach (KeyValuePair<string, List<int>> g in groups)
            {
                Kind kind = Classify(g.Key);
                if (kind == Kind.Skip) continue;
                // The index map is per group. A vertex shared within one group is reused, but one
                // used by two groups is duplicated, so each submesh gets its own UVs and normals.
                Dictionary<int, int> map = new Dictionary<int, int>();

                for (int t = 0; t + 2 < g.Value.Count; t += 3)
                {
                    int a = g.Value[t], b = g.Value[t + 1], c = g.Value[t + 2];
                    // A triangle with any corner outside the vertex list is dropped whole, so no
                    // index out of range reaches the mesh.
                    if (a < 0 || b < 0 || c < 0 || a >= all.Count || b >= all.Count || c >= all.Count) continue;
                    // Only the spine's outer faces are kept.
                    if (kind == Kind.Leather && (all[a].x > -0.3f || all[b].x > -0.3f || all[c].x > -0.3f)) continue;

                    foreach (int src in new[] { a, b, c })
                    {
                        int v;
                        if (!map.TryGetValue(src, out v))
                        {
                            v = verts.Count;
                            map[src] = v;
                            Vector3 pos = all[src];
                            verts.Add(pos);
                            Vector2 uv;
                            // Cover UVs span the cover bounds from 0 to 1. A front vertex halfway
                            // along x gets u = 0.5. The back cover's u is mirrored, so a vertex at
                            // bb.min.x gets u = 1. An axis with no extent gives 0.
                            if (kind == Kind.Front && haveF)
                                uv = new Vector2(Mathf.InverseLerp(fb.min.x, fb.max.x, pos.x),
                                                 Mathf.InverseLerp(fb.min.z, fb.max.z, pos.z));
                            else if (kind == Kind.Back && haveB)
                                uv = new Vector2(1f - Mathf.InverseLerp(bb.min.x, bb.max.x, pos.x),
                                                 Mathf.InverseLerp(bb.min.z, bb.max.z, pos.z));
                            else
                                uv = Vector2.zero;   // filled in below for the pages, the leather and the trims
                            uvs.Add(uv);
                        }
                        lists[kind].Add(v);
                        any = true;
                    }
                }
            }
            if (!any) return false;

            // Each submesh index equals the index of its material in _materials.
            Mesh mesh = new Mesh { name = "ED_bible_book" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = 6;
            mesh.SetTriangles(lists[Kind.Pages], 0);
            mesh.SetTriangles(lists[Kind.Front], 1);
            mesh.SetTriangles(lists[Kind.Back], 2);
            mesh.SetTriangles(lists[Kind.Leather], 3);
            mesh.SetTriangles(lists[Kind.Trim], 4);
            mesh.SetTriangles(lists[Kind.Ribbon], 5);
            // Normals must exist before the UV pass below, which reads them.
            mesh.RecalculateNormals();

            // The remaining faces are projected along the axis their normal points at most;
            // on the sides of the pages the height is squeezed.
            Vector3[] nrm = mesh.normals;
            // A set makes each vertex get its coordinates once. Cover vertices are left out, so
            // they keep their bounds-based UVs.
            HashSet<int> comps = new HashSet<int>();
            HashSet<int> pageVerts = new HashSet<int>(lists[Kind.Pages]);
            foreach (Kind k in new[] { Kind.Pages, Kind.Leather, Kind.Trim, Kind.Ribbon })
                foreach (int v in lists[k]) comps.Add(v);
            foreach (int v in comps)
            {
                Vector3 p = verts[v];
                Vector3 n = nrm[v];
                float ax = Mathf.Abs(n.x), ay = Mathf.Abs(n.y), az = Mathf.Abs(n.z);
                bool page = pageVerts.Contains(v);
                Vector2 c;
                // Ties go to y, then to x. For example, a page vertex at (1, 0.5, 2) whose normal
                // is mostly along x gets (2, 0.06) and then, after the 0.9 scale, (1.8, 0.054).
                // Values outside 0 to 1 tile, because the leather and parchment textures use
                // Repeat.
                if (ay >= ax && ay >= az)
                    c = new Vector2(p.x, p.z);
                else if (ax >= az)
                    c = new Vector2(p.z, page ? p.y * 0.12f : p.y);
                else
                    c = new Vector2(p.x, page ? p.y * 0.12f : p.y);
                uvs[v] = c * 0.9f;
            }
            // The UVs are uploaded again because the list was changed after the first SetUVs.
            mesh.SetUVs(0, uvs);
            mesh.RecalculateBounds();
            // The bounds are recalculated only after all vertices are in place, then published
            // through ModelBounds.
            ModelBounds = mesh.bounds;
            _mesh = mesh;
            return true;
        }

        private static Texture2D Crop(Texture2D atlas, int qx, int qy, TextureWrapMode wrap)
        {
            // Each crop is one quarter of the atlas. Integer division drops the last row or column
            // when a dimension is odd.
            int w = atlas.width / 2, h = atlas.height / 2;
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, true);
            t.wrapMode = wrap;
            t.filterMode = FilterMode.Trilinear;
            // GetPixels counts from the bottom-left corner, so qy = 1 selects the upper half of
            // the atlas.
            t.SetPixels(atlas.GetPixels(qx * w, qy * h, w, h));
            // This builds the mipmaps requested in the constructor and leaves the texture
            // readable.
            t.Apply(true, false);
            return t;
        }

        private static Material Make(Shader shader, Texture2D tex, Color tint)
        {
            // A null shader falls back to the built-in Standard shader.
            Material m = new Material(shader != null ? shader : Shader.Find("Standard"));
            if (tex != null)
                m.mainTexture = tex;
            m.color = tint;
            // The checks let shaders that lack these properties pass through without errors.
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.15f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            return m;
        }

        private static void BuildMaterials(Shader shader)
        {
            // The atlas holds four pictures, one per quarter: leather, parchment,
            // front cover and back cover.
            byte[] data = Resource("Eternal.bible_atlas.jpg");
            if (data == null)
                throw new InvalidDataException("Eternal.bible_atlas.jpg is not in the mod.");
            Texture2D atlas = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!InventoryLook.LoadPicture(atlas, data, false))
                throw new InvalidDataException("the Bible picture could not be read");

            // Leather and parchment repeat because their UVs come from positions and exceed 1. The
            // covers clamp because their UVs span exactly 0 to 1.
            _leather = Crop(atlas, 0, 1, TextureWrapMode.Repeat);
            _parchment = Crop(atlas, 1, 1, TextureWrapMode.Repeat);
            _front = Crop(atlas, 0, 0, TextureWrapMode.Clamp);
            _back = Crop(atlas, 1, 0, TextureWrapMode.Clamp);
            // The crops hold their own copies of the pixels, so the atlas can be destroyed here.
            UnityEngine.Object.Destroy(atlas);

            // The order must follow the submesh indices set in Load. The last two materials, used
            // for the trim and ribbon submeshes, have no texture and only a tint.
            _materials = new Material[]
            {
                Make(shader, _parchment, Color.white),
                Make(shader, _front, Color.white),
                Make(shader, _back, Color.white),
                Make(shader, _leather, Color.white),
                Make(shader, null, new Color(0.78f, 0.6f, 0.28f)),
                Make(shader, null, new Color(0.5f, 0.08f, 0.08f))
            };
        }
    }
}
