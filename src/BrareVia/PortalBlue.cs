/*
 * Replaces a teleport portal's stock swirl with a procedurally built blue vortex, braided rims,
 * runes, lightning, a ground sigil, particles and a point light. Build reads the portal's frame
 * mesh to size and orient a new child object, creates the shared textures, materials and meshes
 * once per process, then calls BuildContent to assemble the per-portal pieces. Update then
 * animates those pieces every frame and hides them when the local player is far away. Shared
 * statics mean every blue portal uses the same materials, so a change to one material shows on all
 * of them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Random = UnityEngine.Random;
using UnityEngine;

namespace BrareVia
{
    // The blue dragon temple's portal, rebuilt in its own language:
    // a swirling vortex inside braided rims and a storm of blue lightning.
    internal sealed class PortalBlue : MonoBehaviour
    {
        /// <summary>
        /// Palette from darkest to brightest; the vortex texture, materials, lines and particle
        /// gradients all blend between these four.
        /// </summary>
        private static readonly Color DeepNavy = new Color(0.002f, 0.006f, 0.035f, 1f);
        private static readonly Color PortalBlueC = new Color(0.015f, 0.19f, 0.85f, 1f);
        private static readonly Color ElectricBlue = new Color(0.035f, 0.42f, 1f, 1f);
        private static readonly Color IceBlue = new Color(0.48f, 0.88f, 1f, 1f);

        /// <summary>
        /// Process-wide caches filled by FindShader and EnsureShared and reused by every portal
        /// instance; nothing here clears them.
        /// </summary>
        private static Shader _shader;
        private static Texture2D _vortexTex;
        private static Texture2D _softTex;
        private static Material _vortexMat, _energyMat, _particleMat;
        private static Mesh _discMesh, _torusMesh, _torusThinMesh, _beadsMesh;

        /// <summary>
        /// Per-portal pieces that Update rotates or toggles; _content is the scaled parent of
        /// everything except the light.
        /// </summary>
        private Transform _content, _vortex, _rings, _runes;
        private readonly List<Transform> _ringList = new List<Transform>();
        private readonly List<LineRenderer> _lightning = new List<LineRenderer>();
        private Light _light;
        private float _lightBase;
        /// <summary>
        /// _farCheck starts at zero, so the first Update runs the distance check at once;
        /// _lightningUntil is the time the current flash ends.
        /// </summary>
        private float _lightningClock, _lightningUntil, _lightningRate = 0.65f, _farCheck;
        private Transform _player;

        /// <summary>
        /// True only when the Style setting exists and equals "Blue" ignoring case; a missing
        /// setting gives false.
        /// </summary>
        internal static bool On => PortalFrameless.Style != null
            && string.Equals(PortalFrameless.Style.Value, "Blue", StringComparison.OrdinalIgnoreCase);

        // Detail levels: Low keeps the vortex, rims and sparks; Medium adds beads, runes,
        // lightning, the ground sigil, mist and embers; High adds more lightning and dust.
        internal static string Detail => PortalFrameless.BlueDetail != null
            ? PortalFrameless.BlueDetail.Value
            : "Medium";

        /// <summary>
        /// Maps the detail text to 0 for Low and 2 for High; any other text, including a
        /// misspelling, gives 1 (Medium).
        /// </summary>
        private static int Level => string.Equals(Detail, "Low", StringComparison.OrdinalIgnoreCase)
            ? 0
            : string.Equals(Detail, "High", StringComparison.OrdinalIgnoreCase) ? 2 : 1;

        /// <summary>
        /// Entry point for one portal; it creates nothing unless both a shader and a frame mesh are
        /// found.
        /// </summary>
        internal static void Build(TeleportWorld tw)
        {
            // Searching inactive children too means a second call on the same portal finds the
            // earlier component and returns, so effects are never stacked.
            if (tw == null || tw.GetComponentInChildren<PortalBlue>(true) != null) return;
            try
            {
                Shader sh = FindShader(tw);
                if (sh == null)
                {
                    BrareViaPlugin.Log.LogInfo("Portals: Blue style: the portal's particle " +
                                                      "shader was not found; the swirl stays.");
                    return;
                }
                Vector3 center; float height, width; bool facesX;
                if (!ReadOpening(tw, out center, out height, out width, out facesX))
                {
                    BrareViaPlugin.Log.LogInfo("Portals: Blue style: the frame mesh was not found; " +
                                                      "the swirl stays.");
                    return;
                }
                EnsureShared(sh);

                GameObject go = new GameObject("Eternal_BluePortal_VFX");
                go.transform.SetParent(tw.transform, false);
                go.transform.localPosition = center;
                // When the frame is thinner along x, the opening lies in the local YZ plane, so
                // the child is turned to face +x; otherwise the XY-plane content already fits.
                go.transform.localRotation = facesX
                    ? Quaternion.LookRotation(Vector3.right, Vector3.up) : Quaternion.identity;
                PortalBlue pb = go.AddComponent<PortalBlue>();
                // Worked example with the defaults height 3 and width 2: radius = max(0.6, 1.38) =
                // 1.38, and widthScale = clamp(2 * 0.46 / 1.38, 0.5, 1.15) = 0.667, which squeezes
                // the circle into an oval.
                float radius = Mathf.Max(0.6f, height * 0.5f * 0.92f);
                float widthScale = Mathf.Clamp(width * 0.46f / radius, 0.5f, 1.15f);
                pb.BuildContent(radius, widthScale, center.y);

                // The stock swirl is only hidden after BuildContent returns, so an exception while
                // building leaves it visible.
                DisableOldSwirl(tw);

                BrareViaPlugin.Log.LogInfo(string.Format(
                    "Portals: Blue style built (opening {0:0.0} x {1:0.0} m, faces {2}, detail {3}).",
                    width, height, facesX ? "x" : "z", Detail));
            }
            catch (Exception e)
            {
                // Any failure is logged as a warning and swallowed, so one portal's error does not
                // stop the caller.
                BrareViaPlugin.Log.LogWarning("Portals: Blue style failed: " + e.Message);
            }
        }

        // Hides the game's own swirl effect.
        private static void DisableOldSwirl(TeleportWorld tw)
        {
            // Reads a private field of the game component by name through Harmony's Traverse; its
            // value may be a GameObject or a Component, and anything else, including null, leaves
            // the swirl alone.
            object o = Traverse.Create(tw).Field("m_target_found").GetValue();
            GameObject holder = o as GameObject ?? (o as Component)?.gameObject;
            if (holder != null) holder.SetActive(false);
        }

        // A particle shader from the portal, preferring the premultiplied alpha-blended one;
        // cached once found.
        private static Shader FindShader(TeleportWorld tw)
        {
            // A cached shader is returned from the first portal onward; if none was ever found,
            // the cache stays null and the next call searches again.
            if (_shader != null) return _shader;
            Shader found = null;
            foreach (ParticleSystemRenderer psr in tw.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                Material m = psr != null ? psr.sharedMaterial : null;
                if (m == null || m.shader == null) continue;
                // A premultiplied match ends the search at once; otherwise the first plain
                // alpha-blended shader seen is kept as the fallback.
                if (m.shader.name.IndexOf("Alpha Blended Premultiply", StringComparison.OrdinalIgnoreCase) >= 0)
                    { _shader = m.shader; return _shader; }
                if (found == null && m.shader.name.IndexOf("Alpha Blended", StringComparison.OrdinalIgnoreCase) >= 0)
                    found = m.shader;
            }
            _shader = found;
            return _shader;
        }

        // The opening of the portal's frame mesh (skipping destruction meshes),
        // in the portal's local space.
        private static bool ReadOpening(TeleportWorld tw, out Vector3 center,
                                        out float height, out float width,
                                        out bool facesX)
        {
            // Defaults are written first because out parameters must be set even when no mesh
            // matches and false is returned.
            center = Vector3.zero; height = 3f; width = 2f; facesX = false;
            foreach (MeshFilter mf in tw.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                string n = mf.name.ToLowerInvariant();
                // Only the first mesh whose name contains "small_portal" and not "destruction" is
                // measured; later matches are ignored.
                if (n.Contains("destruction") || !n.Contains("small_portal")) continue;
                Bounds b = mf.sharedMesh.bounds;
                Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 hi = -lo;
                // Transforms all eight corners of the mesh bounds into the portal's space, then
                // takes the box around them, so any rotation or scale on the mesh's object is
                // accounted for.
                for (int c = 0; c < 8; c++)
                {
                    Vector3 pt = b.center + Vector3.Scale(b.extents, new Vector3(
                        (c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    Vector3 local = tw.transform.InverseTransformPoint(
                        mf.transform.TransformPoint(pt));
                    lo = Vector3.Min(lo, local);
                    hi = Vector3.Max(hi, local);
                }
                Vector3 size = hi - lo;
                center = (lo + hi) * 0.5f;
                height = Mathf.Max(1f, size.y);
                // The thinnest horizontal axis is taken as the depth; for example a size of (0.4,
                // 3, 2.2) gives facesX true and width 2.2.
                facesX = size.x < size.z;
                width = Mathf.Max(0.8f, facesX ? size.z : size.x);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Creates each shared asset only if it is still null, so repeated calls are cheap and
        /// later portals reuse the first portal's assets.
        /// </summary>
        private static void EnsureShared(Shader sh)
        {
            if (_vortexTex == null) _vortexTex = MakeVortexTexture(256);
            if (_softTex == null) _softTex = MakeSoftTexture(64);
            if (_vortexMat == null) _vortexMat = MakeMat(sh, Color.white, 1.0f, _vortexTex);
            if (_energyMat == null) _energyMat = MakeMat(sh, IceBlue, 1.6f, null);
            if (_particleMat == null) _particleMat = MakeMat(sh, IceBlue, 1.4f, _softTex);
            // Disc radius 0.91 with 72 steps around and 24 rings sits just inside the unit-radius
            // tori, which the content scale then stretches to the opening.
            if (_discMesh == null) _discMesh = BuildDisc(0.91f, 72, 24);
            if (_torusMesh == null) _torusMesh = MakeTorus(1.0f, 0.063f, 120, 10, 0f);
            // The thin torus gets a braid of 0.013, so its tube swings between 0.017 and 0.043
            // thick.
            if (_torusThinMesh == null) _torusThinMesh = MakeTorus(1.0f, 0.030f, 120, 8, 0.013f);
            if (_beadsMesh == null) _beadsMesh = BuildBeads(40);
        }

        // The alpha-blended shader doubles its _TintColor, so the tint is halved here.
        private static Material MakeMat(Shader sh, Color c, float intensity, Texture tex)
        {
            // Each call makes a new Material, so the three materials are distinct even though they
            // share one shader.
            Material m = new Material(sh) { name = "Eternal_BluePortal" };
            // Worked example for the energy material: IceBlue times 0.5 times 1.6 gives about
            // (0.38, 0.70, 0.80), each clamped to 1, with a fixed alpha of 0.5.
            if (m.HasProperty("_TintColor"))
                m.SetColor("_TintColor", new Color(
                    Mathf.Clamp01(c.r * 0.5f * intensity), Mathf.Clamp01(c.g * 0.5f * intensity),
                    Mathf.Clamp01(c.b * 0.5f * intensity), 0.5f));
            if (tex != null && m.HasProperty("_MainTex")) m.mainTexture = tex;
            // Queue 3000 is Unity's Transparent queue, so these pieces draw after opaque geometry.
            m.renderQueue = 3000;
            return m;
        }

        // A round soft falloff for the particles.
        private static Texture2D MakeSoftTexture(int n)
        {
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                    // Brightness falls from 1 at the centre to 0 at the inscribed circle's edge;
                    // the corners clamp to 0, and the 2.2 power makes the falloff sharper near the
                    // rim.
                    float r = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v));
                    byte val = (byte)(Mathf.Pow(r, 2.2f) * 255f);
                    // All four channels carry the same value, which keeps the texture
                    // premultiplied for the particle shader.
                    px[y * n + x] = new Color32(val, val, val, val);
                }
            tex.SetPixels32(px);
            // Apply(false, true) skips mipmap updates and frees the CPU copy, so the pixels can't
            // be read or edited after this.
            tex.Apply(false, true);
            return tex;
        }

        // Swirling strands around a dark core, brightening to electric and ice blue.
        private static Texture2D MakeVortexTexture(int n)
        {
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            // Repeat wrapping is needed because Update scrolls this texture's offset continuously.
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                    // u and v run from -1 to 1, so r is the distance from the centre and a the
                    // angle; r = 1 is the inscribed circle's edge.
                    float r = Mathf.Sqrt(u * u + v * v), a = Mathf.Atan2(v, u);
                    // Three sine spirals mixing angle and radius at different frequencies make the
                    // swirling strands, and Perlin noise below breaks up their regularity.
                    float swirl = Mathf.Sin(a * 4.5f + r * 25f) * 0.5f
                                + Mathf.Sin(a * 8f - r * 17f) * 0.22f
                                + Mathf.Sin(a * 2f + r * 39f) * 0.13f;
                    float noise = Mathf.PerlinNoise((u + 1f) * 3.2f, (v + 1f) * 3.2f);
                    float strand = Mathf.Pow(Mathf.Clamp01(swirl + noise * 0.75f + 0.25f), 2.2f);
                    // Alpha is full out to r about 0.897, falls to zero at r = 1.04, and the
                    // corners beyond stay transparent.
                    float fade = Mathf.Clamp01((1.04f - r) * 7f);
                    // The mask is 0 at the centre and reaches 1 at r about 0.61, so colour
                    // brightening grows towards the outside.
                    float mask = Mathf.Clamp01(r * 1.65f);
                    Color col = Color.Lerp(DeepNavy, PortalBlueC, strand * mask);
                    col = Color.Lerp(col, ElectricBlue, Mathf.Clamp01((strand - 0.48f) * 1.8f) * mask);
                    col = Color.Lerp(col, IceBlue, Mathf.Clamp01((strand - 0.83f) * 3f) * mask);
                    // Inside r = 0.18 the colour is forced to the darkest navy, giving a solid
                    // dark core at nearly full alpha (0.98).
                    if (r < 0.18f) col = DeepNavy;
                    float alpha = fade * (r < 0.18f ? 0.98f : 0.88f);
                    // Colour is multiplied by alpha before storing, so the texture is
                    // premultiplied.
                    px[y * n + x] = new Color32(
                        (byte)(col.r * alpha * 255f), (byte)(col.g * alpha * 255f),
                        (byte)(col.b * alpha * 255f), (byte)(alpha * 255f));
                }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// A flat disc in the XY plane: one centre vertex plus rings of evenly spaced vertices,
        /// e.g. 1 + 72 * 24 = 1729 vertices for the shared vortex disc.
        /// </summary>
        private static Mesh BuildDisc(float radius, int around, int radial)
        {
            List<Vector3> verts = new List<Vector3> { Vector3.zero };
            List<Vector2> uvs = new List<Vector2> { new Vector2(0.5f, 0.5f) };
            List<int> tris = new List<int>();
            for (int ring = 1; ring <= radial; ring++)
            {
                float rr = radius * ring / radial;
                for (int a = 0; a < around; a++)
                {
                    float ang = a * Mathf.PI * 2f / around;
                    float x = Mathf.Cos(ang) * rr, y = Mathf.Sin(ang) * rr;
                    verts.Add(new Vector3(x, y, 0f));
                    // UVs map the disc's rim to the texture's inscribed circle, so the outer edge
                    // lands on r = 1, where the vortex texture's fade already lowers alpha.
                    uvs.Add(new Vector2(0.5f + x / (radius * 2f), 0.5f + y / (radius * 2f)));
                }
            }
            for (int a = 0; a < around; a++)
                tris.AddRange(new[] { 0, 1 + a, 1 + (a + 1) % around });
            for (int ring = 0; ring < radial - 1; ring++)
            {
                int i0 = 1 + ring * around, i1 = i0 + around;
                for (int a = 0; a < around; a++)
                {
                    int a2 = (a + 1) % around;
                    // Each pair of neighbouring rings is joined with two triangles per step
                    // around.
                    tris.AddRange(new[] { i0 + a, i1 + a, i1 + a2, i0 + a, i1 + a2, i0 + a2 });
                }
            }
            Mesh m = new Mesh { name = "Eternal_BlueVortexDisc" };
            m.SetVertices(verts);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            return m;
        }

        // A braid above zero makes the tube's thickness wave around the ring.
        private static Mesh MakeTorus(float major, float minor, int majorSteps, int minorSteps, float braid)
        {
            // Each loop runs one step past the last index, so the seam vertices are duplicated and
            // the UVs run cleanly from 0 to 1 without wrapping.
            Vector3[] verts = new Vector3[(majorSteps + 1) * (minorSteps + 1)];
            Vector2[] uvs = new Vector2[verts.Length];
            int[] tris = new int[majorSteps * minorSteps * 6];
            for (int i = 0; i <= majorSteps; i++)
            {
                float u = i / (float)majorSteps * Mathf.PI * 2f;
                for (int j = 0; j <= minorSteps; j++)
                {
                    float v = j / (float)minorSteps * Mathf.PI * 2f;
                    // Sin(u * 12) gives twelve thickness waves around the ring; a braid of exactly
                    // zero keeps a plain tube.
                    float canal = braid == 0f ? 0f : Mathf.Sin(u * 12f) * braid;
                    float rr = major + (minor + canal) * Mathf.Cos(v);
                    int idx = i * (minorSteps + 1) + j;
                    // The ring lies in the XY plane with radius major, and the tube's
                    // cross-section bulges along z.
                    verts[idx] = new Vector3(rr * Mathf.Cos(u), rr * Mathf.Sin(u),
                        (minor + canal) * Mathf.Sin(v));
                    uvs[idx] = new Vector2(i / (float)majorSteps, j / (float)minorSteps);
                }
            }
            int t = 0;
            for (int i = 0; i < majorSteps; i++)
                for (int j = 0; j < minorSteps; j++)
                {
                    // a and b are the same tube step on two neighbouring ring steps; the two
                    // triangles fill the quad between them.
                    int a = i * (minorSteps + 1) + j, b = (i + 1) * (minorSteps + 1) + j;
                    tris[t++] = a; tris[t++] = b; tris[t++] = a + 1;
                    tris[t++] = b; tris[t++] = b + 1; tris[t++] = a + 1;
                }
            Mesh m = new Mesh { name = "Eternal_BlueTorus", vertices = verts, uv = uvs, triangles = tris };
            m.RecalculateNormals();
            return m;
        }

        /// <summary>
        /// Each bead is a small octahedron of 6 vertices and 8 triangles on the unit circle, set
        /// 0.06 along -z from the rims.
        /// </summary>
        private static Mesh BuildBeads(int count)
        {
            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            for (int i = 0; i < count; i++)
            {
                float a = i * Mathf.PI * 2f / count;
                // Every fourth bead is larger, so 40 beads give 10 large ones of half-size 0.05
                // and 30 small ones of 0.027.
                float s = i % 4 == 0 ? 0.05f : 0.027f;
                Vector3 b = new Vector3(Mathf.Cos(a), Mathf.Sin(a), -0.06f);
                int v = verts.Count;
                verts.Add(b + new Vector3(s, 0, 0)); verts.Add(b + new Vector3(-s, 0, 0));
                verts.Add(b + new Vector3(0, s, 0)); verts.Add(b + new Vector3(0, -s, 0));
                verts.Add(b + new Vector3(0, 0, s)); verts.Add(b + new Vector3(0, 0, -s));
                tris.AddRange(new[] {
                    v, v + 2, v + 4, v + 2, v + 1, v + 4, v + 1, v + 3, v + 4, v + 3, v, v + 4,
                    v + 2, v, v + 5, v + 1, v + 2, v + 5, v + 3, v + 1, v + 5, v, v + 3, v + 5 });
            }
            Mesh m = new Mesh { name = "Eternal_BlueBeads" };
            m.SetVertices(verts);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            return m;
        }

        // ---------------------------------------------------------------- content

        private void BuildContent(float R, float wx, float centerY)
        {
            // Level is read once here, so a detail change only applies to portals built
            // afterwards.
            int level = Level;
            GameObject c = new GameObject("Content");
            c.transform.SetParent(transform, false);
            // All children are modelled around a unit circle; scaling by R, with x narrowed by wx,
            // fits them to the opening, e.g. (0.92, 1.38, 1.38) for the defaults.
            c.transform.localScale = new Vector3(R * wx, R, R);
            _content = c.transform;

            _vortex = Piece("Vortex", _content, _discMesh, _vortexMat).transform;

            // Braided torus rim (the third one thin and wavy), beads.
            _rings = new GameObject("BraidedRim").transform;
            _rings.SetParent(_content, false);
            for (int i = 0; i < 3; i++)
            {
                GameObject g = Piece("Braid_" + i, _rings, i == 2 ? _torusThinMesh : _torusMesh, _energyMat);
                // The three rims sit at z -0.026, 0 and +0.026 and are turned 0, 60 and 120
                // degrees, so their braid waves do not line up.
                g.transform.localPosition = new Vector3(0f, 0f, (i - 1) * 0.026f);
                g.transform.localRotation = Quaternion.Euler(0f, 0f, i * 60f);
                _ringList.Add(g.transform);
            }
            if (level >= 1) Piece("Beads", _rings, _beadsMesh, _energyMat);

            // Runes around the rim, turning slowly.
            if (level >= 1) BuildRunes();

            // Lightning arcs off the rim, flashing in short bursts.
            int arcs = level == 0 ? 0 : (level == 1 ? 4 : 8);
            BuildLightning(arcs);
            // Only Medium and High have arcs, so this rate is unused on Low, where Update skips
            // lightning entirely.
            _lightningRate = level == 2 ? 0.65f : 0.45f;

            // A sigil on the ground below the portal.
            BuildGroundSigil(-centerY / Mathf.Max(0.01f, R), level);

            // Particle vocabulary by level.
            BuildParticles(R, centerY, level);

            // A blue point light.
            GameObject lg = new GameObject("Light");
            // The light hangs from the portal object rather than from _content, so it keeps its
            // unscaled offset and Update must toggle it separately from the content.
            lg.transform.SetParent(transform, false);
            lg.transform.localPosition = new Vector3(0f, 0f, -0.3f);
            _light = lg.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = ElectricBlue;
            // Range follows the opening, e.g. 1.38 * 4.5 = 6.2 for the default radius.
            _light.range = R * 4.5f;
            _light.intensity = _lightBase = 1.6f;
            _light.shadows = LightShadows.None;
        }

        /// <summary>
        /// Creates one mesh object sharing the given mesh and material, with no shadows cast or
        /// received.
        /// </summary>
        private static GameObject Piece(string name, Transform parent, Mesh mesh, Material mat)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = g.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return g;
        }

        /// <summary>
        /// Every line uses the shared energy material and local coordinates, so it moves, turns and
        /// scales with its parent.
        /// </summary>
        private LineRenderer Line(string name, Transform parent, int points, float width, Color a, Color b)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent, false);
            LineRenderer lr = g.AddComponent<LineRenderer>();
            lr.useWorldSpace = false;
            lr.positionCount = points;
            lr.widthMultiplier = width;
            lr.sharedMaterial = _energyMat;
            lr.startColor = a;
            lr.endColor = b;
            lr.numCapVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        private void BuildRunes()
        {
            _runes = new GameObject("Runes").transform;
            _runes.SetParent(_content, false);
            // Each glyph has exactly 7 points to match the 7 positions the rune lines are created
            // with.
            Vector3[][] shapes =
            {
                new[] { new Vector3(0f, -0.10f), new Vector3(0f, 0.11f), new Vector3(0.07f, 0.04f), new Vector3(0f, 0.01f), new Vector3(-0.06f, -0.04f), new Vector3(0f, -0.10f), new Vector3(0.06f, -0.10f) },
                new[] { new Vector3(-0.07f, -0.10f), new Vector3(0f, 0.10f), new Vector3(0.07f, -0.10f), new Vector3(0f, -0.02f), new Vector3(0f, 0.10f), new Vector3(0f, -0.10f), new Vector3(0.07f, -0.10f) },
                new[] { new Vector3(-0.07f, 0.08f), new Vector3(0.07f, 0.08f), new Vector3(-0.05f, -0.08f), new Vector3(0.06f, -0.08f), new Vector3(0f, 0.08f), new Vector3(0f, -0.10f), new Vector3(0.06f, -0.10f) }
            };
            const int count = 12;
            for (int i = 0; i < count; i++)
            {
                float a = i * Mathf.PI * 2f / count;
                LineRenderer lr = Line("Rune_" + i, _runes, 7, 0.022f, IceBlue, ElectricBlue);
                // Twelve runes are evenly spaced at radius 0.83, just inside the rims, and turned
                // by angle plus 90 degrees so each glyph's up axis runs along the circle; the
                // three shapes repeat four times.
                lr.transform.localPosition = new Vector3(Mathf.Cos(a) * 0.83f, Mathf.Sin(a) * 0.83f, -0.10f);
                lr.transform.localRotation = Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg + 90f);
                lr.SetPositions(shapes[i % shapes.Length]);
            }
        }

        private void BuildLightning(int n)
        {
            for (int i = 0; i < n; i++)
            {
                LineRenderer lr = Line("Lightning_" + i, _content, 5, 0.024f, IceBlue,
                    new Color(ElectricBlue.r, ElectricBlue.g, ElectricBlue.b, 0f));
                // Arcs start hidden; only Flash gives them points and turns them on.
                lr.enabled = false;
                _lightning.Add(lr);
            }
        }

        // A circle on the ground with jagged traces running out from it; more traces on High.
        private void BuildGroundSigil(float groundY, int level)
        {
            if (level < 1) return;
            GameObject g = new GameObject("GroundSigil");
            g.transform.SetParent(_content, false);
            g.transform.localPosition = new Vector3(0f, groundY, 0f);
            // A 90 degree turn about x lays the XY-plane circle and traces flat on the ground.
            g.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);

            LineRenderer ring = Line("Circle", g.transform, 96, 0.040f, ElectricBlue, IceBlue);
            ring.loop = true;
            for (int i = 0; i < 96; i++)
            {
                float a = i * Mathf.PI * 2f / 96f;
                // The circle's radius is 1.25 content units, wider than the rims, and it still
                // takes the content's x squeeze.
                ring.SetPosition(i, new Vector3(Mathf.Cos(a) * 1.25f, Mathf.Sin(a) * 1.25f, 0f));
            }
            int traces = level == 2 ? 10 : 6;
            for (int k = 0; k < traces; k++)
            {
                float a = k * Mathf.PI * 2f / traces;
                LineRenderer lr = Line("Trace_" + k, g.transform, 5, 0.020f, ElectricBlue,
                    new Color(IceBlue.r, IceBlue.g, IceBlue.b, 0f));
                Vector3[] pts = new Vector3[5];
                for (int i = 0; i < 5; i++)
                {
                    float s = a + Random.Range(-0.16f, 0.16f);
                    // The radius grows along each trace; for example the first point lands 0.19 to
                    // 0.48 from the centre and the last 0.74 to 1.86, with angle jitter of up to
                    // 0.16 rad, so traces differ on each build.
                    float rr = Random.Range(0.55f, 1.38f) * ((i / 4f) + 0.35f);
                    pts[i] = new Vector3(Mathf.Cos(s) * rr, Mathf.Sin(s) * rr, 0f);
                }
                lr.SetPositions(pts);
            }
        }

        // `level` Low/Medium/High; sparks on every level, fewer on Low.
        private void BuildParticles(float R, float centerY, int level)
        {
            // Same conversion as the ground sigil: in content units this is ground level below the
            // opening.
            float wallY = -centerY / Mathf.Max(0.01f, R);
            Particles("Sparks", level == 0 ? 20f : 40f, 0.25f, 1.5f, 0.025f, 0.070f, ParticleSystemShapeType.Circle, 0.82f, new Vector3(0f, 0f, -0.2f), 1.0f, R);
            if (level >= 1)
                Particles("Mist", 10f, 1.2f, 3.2f, 0.16f, 0.50f, ParticleSystemShapeType.Circle, 0.95f, new Vector3(0f, wallY * 0.3f, 0.1f), 0.18f, R);
            if (level >= 1)
                Particles("Embers", 22f, 0.35f, 1.1f, 0.030f, 0.090f, ParticleSystemShapeType.Circle, 1.15f, new Vector3(0f, wallY, -0.05f), 0.8f, R);
            if (level >= 2)
                Particles("Dust", 18f, 0.6f, 2.1f, 0.020f, 0.055f, ParticleSystemShapeType.Sphere, 0.65f, Vector3.zero, 0.55f, R);
        }

        private void Particles(string name, float rate, float lifeMin, float lifeMax, float sizeMin, float sizeMax,
                               ParticleSystemShapeType shapeType, float shapeRadius, Vector3 localPos, float speed, float R)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(_content, false);
            g.transform.localPosition = localPos;
            ParticleSystem ps = g.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true;
            main.duration = 6f;
            // Hierarchy scaling lets the content's scale resize the particles and emitter shapes
            // along with the rest of the portal.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.15f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startColor = new ParticleSystem.MinMaxGradient(IceBlue, ElectricBlue);
            // Each system is capped at 160 live particles.
            main.maxParticles = 160;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;

            var emission = ps.emission;
            emission.rateOverTime = rate;
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = shapeType;
            shape.radius = shapeRadius;

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(0f);
            vel.y = new ParticleSystem.MinMaxCurve(0f);
            vel.z = new ParticleSystem.MinMaxCurve(0f);
            // Circle emitters push particles outward at 0.12 to 0.4 per second; the sphere-shaped
            // Dust only drifts between -0.08 and 0.08 in or out.
            vel.radial = new ParticleSystem.MinMaxCurve(
                shapeType == ParticleSystemShapeType.Circle ? 0.12f : -0.08f,
                shapeType == ParticleSystemShapeType.Circle ? 0.4f : 0.08f);

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(IceBlue, 0f), new GradientColorKey(ElectricBlue, 0.5f), new GradientColorKey(PortalBlueC, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.85f, 0.18f), new GradientAlphaKey(0.5f, 0.72f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);

            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = _particleMat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play();
        }

        private void Update()
        {
            if (Time.time >= _farCheck)
            {
                // The distance check runs only every half second.
                _farCheck = Time.time + 0.5f;
                // Adopt the local player lazily, then hide the effect while the player is far away.
                if (_player == null && Player.m_localPlayer != null)
                    _player = Player.m_localPlayer.transform;
                if (_player != null && _content != null)
                {
                    // 4900 is 70 squared, so the content shows only within 70 units of the player;
                    // it is toggled only when the state changes.
                    bool near = (_player.position - transform.position).sqrMagnitude < 4900f;
                    if (_content.gameObject.activeSelf != near)
                    {
                        _content.gameObject.SetActive(near);
                        if (_light != null) _light.enabled = near;
                    }
                }
            }
            // Everything below animates the content, so nothing runs while it is hidden or
            // missing.
            if (_content == null || !_content.gameObject.activeSelf) return;

            // The disc turns 23.2 degrees per second about its own z axis.
            if (_vortex != null) _vortex.Rotate(0f, 0f, 232f * Time.deltaTime * 0.10f, Space.Self);
            if (_vortexMat != null && _vortexMat.HasProperty("_MainTex"))
                _vortexMat.mainTextureOffset = new Vector2(Time.time * 0.035f, -Time.time * 0.021f);

            for (int i = 0; i < _ringList.Count; i++)
                if (_ringList[i] != null)
                    _ringList[i].Rotate(0f, 0f, (i % 2 == 0 ? 1f : -1f) * (13f * (1f + i * 0.13f)) * Time.deltaTime);
            if (_runes != null) _runes.Rotate(0f, 0f, -2.5f * Time.deltaTime);

            // Lightning: a chance of a flash every 0.09 s; the arcs go dark once the flash ends.
            if (_lightning.Count > 0)
            {
                _lightningClock += Time.deltaTime;
                if (_lightningClock > 0.09f)
                {
                    _lightningClock = 0f;
                    // Each 0.09 s tick flashes with chance rate * 0.45: about 0.20 on Medium and
                    // 0.29 on High.
                    if (Random.value < _lightningRate * 0.09f * 5f) Flash();
                }
                // Arcs go dark once the flash time has passed; a new flash in the meantime extends
                // it.
                if (Time.time > _lightningUntil)
                    foreach (LineRenderer lr in _lightning)
                        if (lr != null) lr.enabled = false;
            }
            if (_light != null)
                _light.intensity = _lightBase * (1f + Mathf.Sin(Time.time * 2.4f) * 0.09f);
        }

        private void Flash()
        {
            // A flash lasts between 0.055 and 0.14 seconds and gives every arc a new random path
            // at once.
            _lightningUntil = Time.time + Random.Range(0.055f, 0.14f);
            foreach (LineRenderer lr in _lightning)
            {
                if (lr == null) continue;
                float a = Random.value * Mathf.PI * 2f;
                // Each arc starts at a random angle, 0.72 to 0.94 from the centre (its z offset
                // scaled the same way), and ends 1.08 to 1.30 times further out, past the rims.
                Vector3 from = new Vector3(Mathf.Cos(a), Mathf.Sin(a), -0.18f) * Random.Range(0.72f, 0.94f);
                Vector3[] pts = new Vector3[5];
                pts[0] = from;
                for (int i = 1; i < 4; i++)
                    pts[i] = Vector3.Lerp(from, from * Random.Range(1.05f, 1.35f), i / 4f)
                           + new Vector3(Random.Range(-0.22f, 0.22f), Random.Range(-0.22f, 0.22f), 0f);
                pts[4] = from * Random.Range(1.08f, 1.30f);
                lr.SetPositions(pts);
                lr.enabled = true;
            }
        }
    }
}
