using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>"Sheet" portal style (config, on by default). The portal's frame mesh gets an animated magic sheet
    /// in its opening, drawn as a 3D disc (or a flat grid if the disc cannot be built), scaled to match the Stone Portal
    /// and lifted above the ground. An optional <c>portal_sheet.png</c> replaces the generated frames.</summary>
    internal sealed class PortalSheet : MonoBehaviour
    {
        /// <summary>
        /// At 90 ms per frame, the 8 frames cycle every 0.72 s.
        /// </summary>
        private const int Frames = 8;
        private const int Size = 192;
        private static Texture2D[] _frames;
        private static bool _custom;        // a picture drop-in (optional) file in use

        // Shared, never dropped: many portals may be open at once.
        private static Material _mat;
        private Material _own;
        private float _next;
        private bool _near = true;          // Player in range (skip re-drawing if no)
        private int _i;
        private TeleportWorld _tw;
        private Vector3 _basePos;
        private Vector3 _baseScale;
        private float _shudderUntil;
        private float _shudderLen = 0.7f;
        private bool _shuddering;
        private bool _openAfter; // the portal list will be opened when the shudder ends
        private float _match = 1f;       // scaling factor matched to the Stone Portal's height
        private float _k = -1f;          // last applied sheet scale (compared with the slider)
        private float _sizeCheck;
        private const int GridN = 36; // grid divisions of the bendable flat sheet

        private Mesh _mesh;             // own grid mesh
        private Vector3[] _flat;        // the flat vertex positions
        private Vector3[] _bent;        // reusable buffer

        // 3D disc

        private const int DiscS = 56;        // angular segments
        private const int DiscR = 16;        // circular divisions
        private const float DiscHalf = 0.13f; // half-thickness at the centre
        private Mesh _disc;
        private MeshRenderer _discRend;
        private MeshRenderer _flatRend;
        private Vector3[] _dV;
        private Vector2[] _dUV;
        private Vector2[] _dUV0;     // base UVs (never touched: each frame offsets from here)
        private float[] _dX, _dY, _dZ, _dRho;   // plane coords + base depth per vertex (computed once)
        private Color[] _dCol;       // per-vertex colour (only set during the crack, then restored)
        private bool _colDirty;
        private bool _isBent;
        private static Mesh _ringQuad;
        private Transform _frame;   // gate frame
        private Bounds _b;          // frame limits

        // Crack-open pulse: expanding rings

        private const int RingCount = 3;
        private const float RingPeriod = 0.5f;  // life of each ring (s)
        private const float RingGap = 0.16f;    // delay between rings (s)
        private static Texture2D _ringTex;
        private Transform[] _rings;
        private Material[] _ringMats;
        private string _ringsFor;     // colour the rings were tinted for (rebuild on colour change)
        internal static bool Shudder(TeleportWorld tw, float seconds, bool openMenu)
        {
            // Returns false when the portal has no sheet with a material. Durations below 0.1 s
            // are raised to 0.1 s, and a new call restarts the crack from now.
            var s = tw != null ? tw.GetComponentInChildren<PortalSheet>(true) : null;
            if (s == null || s._own == null) return false;
            s._shudderLen = Mathf.Max(0.1f, seconds);
            s._shudderUntil = Time.time + s._shudderLen;
            s._shuddering = true;
            s._openAfter = openMenu;
            return true;
        }

        /// <summary>
        /// When no style setting exists, the Sheet style counts as on.
        /// </summary>
        internal static bool On => PortalFrameless.Style == null ||
                                   string.Equals(PortalFrameless.Style.Value, "Sheet", StringComparison.OrdinalIgnoreCase);

        /// <summary>Builds the sheet inside the portal's frame mesh.</summary>
        internal static void Build(TeleportWorld tw)
        {
            // One sheet per portal. Inactive children are searched too, so a repeated call does
            // nothing.
            if (tw == null || tw.GetComponentInChildren<PortalSheet>(true) != null) return;
            try
            {
                // The frame mesh ("small_portal")

                Transform frame = null; Mesh mesh = null;
                // The frame is found by its mesh name, and the first match is used.
                foreach (var cand in tw.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (cand != null && cand.sharedMesh != null &&
                        cand.name.ToLowerInvariant().Contains("small_portal"))
                    { frame = cand.transform; mesh = cand.sharedMesh; break; }
                }
                if (frame == null)
                {
                    BrareViaPlugin.Log.LogInfo("Portals: Sheet style: the frame mesh was not found; the swirl stays.");
                    return;
                }

                var go = new GameObject("EternalPortalSheet");
                go.transform.SetParent(frame, false);
                var b = mesh.bounds;
                go.transform.localPosition = b.center;
                go.transform.localRotation = Quaternion.identity;
                float k = PortalFrameless.SheetScale != null ? PortalFrameless.SheetScale.Value : 0.88f;
                var match = StoneMatch(tw, frame, b.size.y);
                // Example: a 2 m tall, 1.6 m wide frame with k = 0.88 and match = 1 gives h = 2 *
                // 0.86 * 0.88 = 1.51 m. The width is w = min(1.6 * 0.82 * 0.88 = 1.15, 1.51 * 0.52
                // = 0.79) = 0.79 m. The width is capped at 0.52 of the height and kept at least
                // 0.3 m; the height is at least 0.5 m.
                float h = Mathf.Max(0.5f, b.size.y * 0.86f * k * match);
                float w = Mathf.Min(b.size.x * 0.82f * k * match, h * 0.52f);
                if (w < 0.3f) w = 0.3f;
                // One plane (Y = h, X = w, Z = 1): its thickness is invisible.

                go.transform.localScale = new Vector3(w, h, 1f);
                // The foot sits 3 % of the frame height above the frame's bottom, and the centre
                // is half the sheet height above that.
                go.transform.localPosition = new Vector3(b.center.x, b.min.y + b.size.y * 0.03f + h * 0.5f, b.center.z);
                LiftAboveGround(tw, frame, go.transform);  // always on top of the ground the portal stands
                var mesh2 = MakeGrid(GridN);
                go.AddComponent<MeshFilter>().sharedMesh = mesh2;
                var r = go.AddComponent<MeshRenderer>();
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;

                var shader = ParticleShader(tw);
                if (shader == null)
                {
                    UnityEngine.Object.Destroy(go);
                    BrareViaPlugin.Log.LogInfo("Portals: Sheet style: no suitable shader found; the swirl stays.");
                    return;
                }
                // Shared per-shader base; a per-instance copy for ownership.

                if (_mat == null || _mat.shader != shader)
                    _mat = new Material(shader) { name = "EternalPortalSheet" };
                var mat = new Material(_mat);
                // neutral grey tint: the texture carries the colour.
                if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                r.sharedMaterial = mat;

                var s = go.AddComponent<PortalSheet>();
                s._frame = frame;
                s._b = b;
                s._match = match;
                s._k = k;
                s._tw = tw;
                s._basePos = go.transform.localPosition;
                s._baseScale = go.transform.localScale;
                s._mesh = mesh2;
                s._flat = mesh2.vertices;
                s._bent = new Vector3[s._flat.Length];
                s._own = mat;
                // The first frame is put on the material before BuildDisc hands the same material
                // to the disc renderer.
                s.Next();
                // If the disc cannot be built, the flat grid renderer stays enabled.
                s.BuildDisc(r);
                // the prefab's own effects that would show through the sheet: "black_suck" and "blue flames".
                foreach (var t in tw.GetComponentsInChildren<Transform>(true))
                {
                    var n = t.name.ToLowerInvariant();
                    if (n == "black_suck" || n == "blue flames") t.gameObject.SetActive(false);
                }
                BrareViaPlugin.Log.LogInfo($"Portals: Sheet style built ({go.transform.localScale.x:0.0} x {go.transform.localScale.y:0.0} m).");
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Portals: Sheet style failed: " + e.Message);
            }
        }
        private void Bend(float t, float len)
        {
            if (_mesh == null || _flat == null) return;
            float u = Mathf.Clamp01(t / Mathf.Max(0.1f, len));
            // R runs from 0 to 1.25 sheet units. The farthest corner is about 0.83 from the pulse
            // centre (0, -0.16), so the wave has left the sheet before the end.
            float R = 1.25f * u;                    // the pulse's diameter stops together with the shudder
            // The amplitude falls from 1 at u = 0 to 0.4 at u = 0.5 and to 0 at u = 1, so the
            // sheet is flat again when the shudder ends.
            float amp = (1f - u) * (1f - u) * 0.4f + (1f - u) * 0.6f;
            for (int i = 0; i < _flat.Length; i++)
            {
                var p = _flat[i];
                float dx = p.x - 0f;                 // centre of the bend: the sheet's own centre
                float dy = p.y - -0.16f;
                float radius = Mathf.Sqrt(dx * dx + dy * dy);
                float e = radius - R;
                // Gaussian band around radius R: at |e| = 0.21 it is down to about 37 %. Sin(e *
                // 26) gives a wavelength of about 0.24, so push and pull alternate inside the
                // band.
                float gauss = Mathf.Exp(-e * e / 0.045f) * amp;
                float osc = Mathf.Sin(e * 26f) * gauss;          // two rings, the second behind
                float inv = radius > 0.0001f ? 1f / radius : 0f;
                float rim = 0.05f * osc;                       // paired ring: alternating push / pull
                _bent[i] = new Vector3(
                    p.x + dx * inv * rim * 0.6f,      // radial
                    p.y + dy * inv * rim,
                    0.07f * osc);                 // ring depth
            }
            _mesh.vertices = _bent;
            _mesh.RecalculateBounds();
            _isBent = true;
        }

        private void Flatten()
        {
            if (!_isBent || _mesh == null) return;
            _mesh.vertices = _flat;
            _mesh.RecalculateBounds();
            _isBent = false;
        }
        private static UnityEngine.Mesh RingQuad()
        {
            if (_ringQuad != null) return _ringQuad;
            var q = new UnityEngine.Mesh { name = "EternalSheetRingQuad" };
            q.vertices = new[]
            {
                new UnityEngine.Vector3(-0.5f, -0.5f, 0f), new UnityEngine.Vector3(0.5f, -0.5f, 0f),
                new UnityEngine.Vector3(-0.5f,  0.5f, 0f), new UnityEngine.Vector3(0.5f,  0.5f, 0f),
            };
            q.uv = new[] { new UnityEngine.Vector2(0f, 0f), new UnityEngine.Vector2(1f, 0f),
                           new UnityEngine.Vector2(0f, 1f), new UnityEngine.Vector2(1f, 1f) };
            q.triangles = new[] { 0, 2, 1, 2, 3, 1, 0, 1, 2, 2, 1, 3 };  // both windings: visible from either side
            q.RecalculateNormals();
            return _ringQuad = q;
        }

        private static UnityEngine.Mesh MakeGrid(int n)
        {
            var m = new UnityEngine.Mesh { name = "EternalSheetGrid" };
            var verts = new UnityEngine.Vector3[(n + 1) * (n + 1)];
            var uv = new UnityEngine.Vector2[verts.Length];
            for (int j = 0; j <= n; j++)
                for (int i = 0; i <= n; i++)
                {
                    float x = i / (float)n, y = j / (float)n;
                    verts[j * (n + 1) + i] = new UnityEngine.Vector3(x - 0.5f, y - 0.5f, 0f);
                    uv[j * (n + 1) + i] = new UnityEngine.Vector2(x, y);
                }
            var tris = new int[n * n * 12];   // both windings: visible from either side
            int t = 0;
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    // a is the lower-left vertex of cell (i, j), bx its right neighbour, c the
                    // vertex above and d the upper-right. Each cell gets two triangles per
                    // winding, 12 indices.
                    int a = j * (n + 1) + i, bx = a + 1, c = a + n + 1, d = c + 1;
                    tris[t++] = a; tris[t++] = c; tris[t++] = bx;
                    tris[t++] = c; tris[t++] = d; tris[t++] = bx;
                    tris[t++] = a; tris[t++] = bx; tris[t++] = c;
                    tris[t++] = c; tris[t++] = bx; tris[t++] = d;
                }
            m.MarkDynamic();   // the vertices are rewritten while bending
            m.vertices = verts; m.uv = uv; m.triangles = tris;
            m.RecalculateNormals();
            return m;
        }
        /// <summary>Scale factor (1 to 3) that makes this portal's frame as tall as the Stone Portal, measured once from its prefab.</summary>
        private static float StoneMatch(TeleportWorld tw, Transform frame, float frameLocalHeight)
        {
            try
            {
                if (_stoneHeight < 0f)
                {
                    var szn = ZNetScene.instance;
                    var stone = szn != null ? szn.GetPrefab("portal_stone") : null;
                    // Without the prefab nothing is cached, so a later call measures again.
                    if (stone == null) return 1f;
                    float lo = float.PositiveInfinity, hi = float.NegativeInfinity;
                    foreach (var f in stone.GetComponentsInChildren<MeshFilter>(true))
                    {
                        if (f == null || f.sharedMesh == null) continue;
                        // This maps each mesh's local space into the prefab root's space, so all
                        // child meshes are measured on one Y axis.
                        var m = stone.transform.worldToLocalMatrix * f.transform.localToWorldMatrix;
                        var bb = f.sharedMesh.bounds;
                        for (int i = 0; i < 8; i++)
                        {
                            // Bits 0, 1 and 2 of i pick the sign on X, Y and Z, visiting the 8
                            // corners of the mesh bounds.
                            var c = bb.center + Vector3.Scale(bb.extents, new Vector3((i & 1) == 0 ? -1 : 1,
                                (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                            float y = m.MultiplyPoint3x4(c).y;
                            if (y < lo) lo = y;
                            if (y > hi) hi = y;
                        }
                    }
                    _stoneHeight = hi > lo ? hi - lo : 0f;
                    BrareViaPlugin.Log.LogInfo($"Portals: the Stone Portal is {_stoneHeight:0.0} m tall (the Sheet portals are scaled to match it).");
                }
                if (_stoneHeight <= 0f) return 1f;
                // This is the frame's height in the portal's own scale, so a scaled portal
                // instance compares like for like with the prefab.
                float mine = frameLocalHeight * Mathf.Abs(frame.lossyScale.y / Mathf.Max(0.0001f, tw.transform.lossyScale.y));
                if (mine <= 0.01f) return 1f;
                // Example: a 3 m Stone Portal and a 1.5 m frame give 2. The factor never shrinks a
                // sheet and is capped at 3.
                return Mathf.Clamp(_stoneHeight / mine, 1f, 3f);
            }
            catch { return 1f; }
        }
        /// <summary>Lifts the sheet so its foot stays 5 cm above the ground under it: raycasts down from just above the foot
        /// (Default/static_solid/terrain/piece, ignoring the portal itself) and takes the terrain height too.</summary>
        private static void LiftAboveGround(TeleportWorld tw, Transform frame, Transform sheet)
        {
            try
            {
                // The sheet's quad spans -0.5 to 0.5 in local Y, so this point is its bottom edge
                // in world space.
                var foot = sheet.TransformPoint(new Vector3(0f, -0.5f, 0f));
                float height = float.NegativeInfinity;
                var mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
                // The ray starts 1.5 m above the foot and runs 4 m, so it finds ground from 1.5 m
                // above to 2.5 m below the foot; the highest hit wins.
                foreach (var h in Physics.RaycastAll(foot + Vector3.up * 1.5f, Vector3.down, 4f, mask, QueryTriggerInteraction.Ignore))
                {
                    // The portal's own colliders would otherwise count as ground.
                    if (h.collider == null || h.collider.transform.IsChildOf(tw.transform)) continue;
                    if (h.point.y > height) height = h.point.y;
                }
                if (ZoneSystem.instance != null) height = Mathf.Max(height, ZoneSystem.instance.GetGroundHeight(foot));
                // With neither a raycast hit nor a terrain height, the sheet stays where the frame
                // put it.
                if (float.IsNegativeInfinity(height)) return;
                float need = height + 0.05f - foot.y;
                // The sheet's localPosition is in the frame's space, so the world-space lift is
                // converted through the frame's rotation and scale. The sheet is only ever raised,
                // never lowered.
                if (need > 0f) sheet.localPosition += frame.InverseTransformVector(Vector3.up * need);
            }
            catch { /* no ground reference: rest on the frame */ }
        }

        /// <summary>An alpha-blended particle shader borrowed from the portal's own particle renderers.</summary>
        private static UnityEngine.Shader ParticleShader(TeleportWorld tw)
        {
            foreach (var pr in tw.GetComponentsInChildren<UnityEngine.ParticleSystemRenderer>(true))
            {
                var mat = pr != null ? pr.sharedMaterial : null;
                if (mat != null && mat.shader != null &&
                    mat.shader.name.IndexOf("Alpha Blended", StringComparison.OrdinalIgnoreCase) >= 0)
                    return mat.shader;
            }
            return null;
        }

        /// <summary>Applies the size (slider): sheet scale and lifted position, as in <see cref="Build"/>. </summary>
        private void ResizeNow(float k)
        {
            try
            {
                _k = k;
                float h = Mathf.Max(0.5f, _b.size.y * 0.86f * k * _match);
                float w = Mathf.Min(_b.size.x * 0.82f * k * _match, h * 0.52f);
                if (w < 0.3f) w = 0.3f;
                transform.localScale = new Vector3(w, h, 1f);   // as in Build(): one plane, its thickness invisible
                transform.localPosition =
                    new Vector3(_b.center.x, _b.min.y + _b.size.y * 0.03f + h * 0.5f, _b.center.z);
                if (_tw != null && _frame != null) LiftAboveGround(_tw, _frame, transform);
                _basePos = transform.localPosition;
                _baseScale = transform.localScale;
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Portals: Sheet resize: " + e.Message); }
        }

        private void Update()
        {
            // Slider refresh (~3 times/second)

            if (Time.time >= _sizeCheck)
            {
                _sizeCheck = Time.time + 0.3f;
                // Resizing waits until the crack has ended. Mathf.Approximately keeps float noise
                // in the slider value from triggering a resize.
                if (PortalFrameless.SheetScale != null && _frame != null && !_shuddering
                    && !Mathf.Approximately(PortalFrameless.SheetScale.Value, _k))
                    ResizeNow(PortalFrameless.SheetScale.Value);
            }

            // 3D disc: animated every frame while the player is within range (_near is set below).
            if (_near) DiscAnimate();

            // Crack open: without the 3D disc the flat grid bends and rings ripple (the disc animates it itself).
            // When it ends, the portal list is opened if asked for.

            if (_shuddering)
            {
                float st = Time.time;
                if (st < _shudderUntil)
                {
                    // Seconds since the crack started, from 0 up to _shudderLen.
                    float s = st - (_shudderUntil - _shudderLen);
                    if (_disc == null) Bend(s, _shudderLen);
                    if (_disc == null) RippleRings(s);   // without the 3D disc: expanding rings
                    if (st >= _next) { _next = st + 0.09f; Next(); }
                    // While the crack runs, the distance check and normal frame pacing below are
                    // skipped; the frames still advance every 90 ms.
                    return;
                }
                // The rings are hidden and the grid flattened before the list opens, so the menu
                // appears over a resting sheet.
                _shuddering = false;
                HideRings();
                Flatten();
                if (_openAfter)
                {
                    _openAfter = false;
                    try { PortalMenu.Show(_tw); } catch (Exception e) { BrareViaPlugin.Log.LogWarning("Portals: list: " + e.Message); }
                }
            }
            if (Time.time < _next) return;
            var p = Player.m_localPlayer;
            // The squared distance avoids a square root; within 70 m the sheet animates. With no
            // local player the sheet counts as near.
            _near = p == null || (p.transform.position - transform.position).sqrMagnitude <= 70f * 70f;
            // Far away, the next check is in 0.5 s and the texture frame does not advance.
            if (!_near) { _next = Time.time + 0.5f; return; }
            _next = Time.time + 0.09f;         // ~90 ms per frame
            Next();
        }
        /// <summary>Builds the 3D disc (front face, back face, rim) that replaces the flat sheet.</summary>
        private void BuildDisc(MeshRenderer flatRend)
        {
            try
            {
                // Vertex layout: n front vertices, then n back vertices, then DiscS front rim and
                // DiscS back rim vertices. That is 2 * 952 + 2 * 56 = 2016 in all, within a 16-bit
                // index buffer. DiscAnimate relies on this order to tell front, back and rim
                // apart.
                int n = (DiscR + 1) * DiscS;            // vertices per face (17 * 56 = 952)
                int total = n * 2 + DiscS * 2;
                _dV = new Vector3[total]; _dUV = new Vector2[total]; _dUV0 = new Vector2[total];
                _dX = new float[total]; _dY = new float[total]; _dZ = new float[total]; _dRho = new float[total];

                for (int i = 0; i <= DiscR; i++)
                    for (int s = 0; s < DiscS; s++)
                    {
                        float a = 6.2831855f * s / DiscS, rho = i / (float)DiscR;
                        float r = 0.5f * rho;
                        float x = Mathf.Cos(a) * r, y = Mathf.Sin(a) * r;
                        // Lens profile: the half-thickness is 0.13 at the centre and falls to 0.55
                        // * 0.13 = 0.0715 at the edge. The rim vertices use the same depth, so the
                        // faces meet the rim without a gap.
                        float z = DiscHalf * (0.55f + 0.45f * (1f - rho * rho));
                        // Vertex f is ring i, segment s of the front face. The back face copies it
                        // at offset n with the depth negated, so both faces share plane
                        // coordinates and UVs.
                        int f = i * DiscS + s, back = n + f;
                        _dX[f] = _dX[back] = x; _dY[f] = _dY[back] = y; _dRho[f] = _dRho[back] = rho;
                        _dZ[f] = z; _dZ[back] = -z;
                        _dUV0[f] = _dUV0[back] = new Vector2(0.5f + x, 0.5f + y);
                    }
                for (int s = 0; s < DiscS; s++)        // rim: plane vertices with the two faces' UVs
                {
                    float a = 6.2831855f * s / DiscS;
                    float cosx = Mathf.Cos(a), cosy = Mathf.Sin(a);
                    int f = n * 2 + s, back = f + DiscS;
                    _dX[f] = _dX[back] = cosx * 0.5f; _dY[f] = _dY[back] = cosy * 0.5f;
                    _dRho[f] = _dRho[back] = 1f;
                    _dZ[f] = DiscHalf * 0.55f; _dZ[back] = -DiscHalf * 0.55f;
                    // A UV radius of 0.44 lands on the bright band the generated frames draw at
                    // rho 0.88. The rim therefore shows the glowing edge rather than the
                    // transparent border.
                    _dUV0[f] = _dUV0[back] = new Vector2(0.5f + cosx * 0.44f, 0.5f + cosy * 0.44f);
                }
                var tri = new List<int>();
                void Quad(int a, int b, int c, int d)
                {
                    tri.Add(a); tri.Add(c); tri.Add(b); tri.Add(b); tri.Add(c); tri.Add(d);
                    tri.Add(a); tri.Add(b); tri.Add(c); tri.Add(c); tri.Add(b); tri.Add(d);
                }
                for (int faces = 0; faces < 2; faces++)   // front and back faces
                    for (int rr = 0; rr < DiscR; rr++)
                        for (int cc = 0; cc < DiscS; cc++)
                        {
                            // The segment index wraps, so the last quad of each ring joins the
                            // first.
                            int cNext = (cc + 1) % DiscS, root = faces * n;
                            Quad(root + rr * DiscS + cc, root + rr * DiscS + cNext,
                                 root + (rr + 1) * DiscS + cc, root + (rr + 1) * DiscS + cNext);
                        }
                for (int s = 0; s < DiscS; s++)
                {
                    int t = (s + 1) % DiscS, rim = n * 2;
                    // These quads join the front rim vertices to the back rim vertices, closing
                    // the disc's edge.
                    Quad(rim + s, rim + t, rim + DiscS + s, rim + DiscS + t);
                }
                _disc = new Mesh { name = "EternalPortalDisc" };
                _disc.MarkDynamic();
                _disc.vertices = _dV; _disc.uv = _dUV0; _disc.triangles = tri.ToArray();
                _dUV0.CopyTo(_dUV, 0);
                _dCol = new Color[total];
                for (int i = 0; i < total; i++) _dCol[i] = Color.white;

                // The child keeps an identity transform, so it inherits the sheet's w x h scale
                // and the unit disc becomes an ellipse the size of the sheet.
                var sub = new GameObject("EternalPortalDisc");
                sub.transform.SetParent(transform, false);     // local = the sheet's plane
                sub.AddComponent<MeshFilter>().sharedMesh = _disc;
                _discRend = sub.AddComponent<MeshRenderer>();
                _discRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _discRend.receiveShadows = false;
                _discRend.sharedMaterial = _own;               // the same texture animation

                _flatRend = flatRend;
                if (_flatRend != null) _flatRend.enabled = false;
                DiscAnimate();
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning($"Portals: 3D disc failed: {e.Message} (the flat sheet stays)");
                _disc = null;     // the flat sheet is used instead
                if (_flatRend != null) _flatRend.enabled = true;
            }
        }

        /// <summary>Animates the disc while it is visible: a swell travelling outward on both faces, with matching UV drift.
        /// During the shudder, an expanding pulse bends it and tints its crests.</summary>
        private void DiscAnimate()
        {
            if (_disc == null || _dV == null) return;
            // Off-screen discs skip the per-vertex work, except while the crack runs.
            if (_discRend != null && !_discRend.isVisible && !_shuddering) return;
            float phase = Time.time * 3f;
            bool shudder = _shuddering;
            float u = 0f, R = 0f, amp = 0f;
            if (shudder)
            {
                u = Mathf.Clamp01((Time.time - (_shudderUntil - _shudderLen)) / Mathf.Max(0.1f, _shudderLen));
                R = 1.25f * u;
                amp = (1f - u) * (1f - u) * 0.4f + (1f - u) * 0.6f;
            }
            int n = (DiscR + 1) * DiscS;
            bool coloured = false;
            for (int v = 0; v < _dV.Length; v++)
            {
                float x = _dX[v], y = _dY[v], rho = _dRho[v], z = _dZ[v];
                bool back = v >= n && v < n * 2;
                bool rim = v >= n * 2;
                float weight = 0.35f + 0.65f * rho;
                float wave = Mathf.Sin(rho * 13f - phase + (back ? 1.3f : 0f)) * weight;
                float dz = rim ? 0f : 0.03f * wave * (back ? -1f : 1f);
                float du = 0f, dv = 0f;
                if (!rim && rho > 0.001f)
                {
                    // The UV shift along the radius is 0.5 * rho * s = 0.02 * wave, the same at
                    // every radius. The rho guard avoids dividing by zero at the centre vertices.
                    float s = 0.02f * wave / (rho * 0.5f);
                    du = x * s; dv = y * s;
                }
                if (shudder)
                {
                    // Same pulse shape and centre as Bend, with stronger radial and depth
                    // displacement.
                    float dx = x, dy = y + 0.16f;          // pulse centre slightly below the middle
                    float radius = Mathf.Sqrt(dx * dx + dy * dy);
                    float e = radius - R;
                    float gauss = Mathf.Exp(-e * e / 0.045f) * amp;
                    float osc = Mathf.Sin(e * 26f) * gauss;
                    float inv = radius > 0.0001f ? 1f / radius : 0f;
                    x += dx * inv * 0.07f * osc * 0.6f;
                    y += dy * inv * 0.07f * osc;
                    dz += 0.16f * osc;
                    // The tint is 0 outside the pulse band and clamped to 1. At full strength the
                    // colour is (0.28, 0.28, 0.65), so the crests darken towards blue.
                    float crest = Mathf.Clamp01(gauss * (0.5f - 0.5f * Mathf.Cos(e * 26f)) * 2.2f);
                    float shade = 1f - 0.72f * crest;
                    _dCol[v] = new Color(shade, shade, 1f - 0.35f * crest, 1f);
                    coloured = true;
                }
                else if (_colDirty) _dCol[v] = Color.white;
                _dV[v] = new Vector3(x, y, z + dz);
                _dUV[v] = new Vector2(_dUV0[v].x + du, _dUV0[v].y + dv);
            }
            // _colDirty records whether the last pass tinted vertices. The first pass after the
            // crack writes white once and clears it; later passes skip the colour upload. If the
            // disc is off-screen when the crack ends, the reset waits until it is drawn again.
            if (coloured || _colDirty) _disc.colors = _dCol;
            _colDirty = coloured;
            _disc.vertices = _dV;
            _disc.uv = _dUV;
            _disc.RecalculateBounds();
        }

        private static Texture2D RingTexture()
        {
            if (_ringTex != null) return _ringTex;
            var ring = new Texture2D(128, 128, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "EternalSheetRing"
            };

            var pixels = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float nx = (x + 0.5f) / 128f * 2f - 1f, ny = (y + 0.5f) / 128f * 2f - 1f;
                    float rho = Mathf.Sqrt(nx * nx + ny * ny);
                    // A soft ring close to the rim, tinted with the sheet colour and premultiplied.
                    float d = (rho - 0.86f) / 0.1f;
                    // The ring peaks at rho 0.86. The second factor takes it to zero over the last
                    // 0.08 of the radius, so it never reaches the texture edge.
                    float ring0 = Mathf.Exp(-d * d) * Mathf.Clamp01((1f - rho) / 0.08f);
                    var u = Tint(0.03f, RingGap, 0.5f);
                    pixels[y * 128 + x] = new Color32(
                        (byte)(u.r * ring0 * 255), (byte)(u.g * ring0 * 255), (byte)(u.b * ring0 * 255), (byte)(ring0 * 255));
                }
            ring.SetPixels32(pixels);
            ring.Apply(false, true);
            return _ringTex = ring;
        }

        private void EnsureRings()
        {
            if (_rings != null) return;
            _rings = new Transform[RingCount];
            _ringMats = new Material[RingCount];
            for (int i = 0; i < RingCount; i++)
            {
                var go = new GameObject("EternalSheetRing" + i);
                go.transform.SetParent(transform, false);      // the sheet's plane, as the disc
                go.AddComponent<MeshFilter>().sharedMesh = RingQuad();
                var r = go.AddComponent<MeshRenderer>();
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                var mat = new Material(_own) { mainTexture = RingTexture() };     // the portal's own alpha-blended/tint shader: honours its tint
                r.sharedMaterial = mat;
                _rings[i] = go.transform;
                _ringMats[i] = mat;
                go.SetActive(false);
            }
        }

        /// <summary>Ring i starts RingGap after ring i-1, grows from the centre to the whole sheet over RingPeriod and fades out.</summary>
        private void RippleRings(float elapsed)
        {
            if (_own == null) return;
            EnsureRings();
            for (int i = 0; i < RingCount; i++)
            {
                // Ring i is alive from i * 0.16 s to i * 0.16 + 0.5 s, so the third ring ends at
                // 0.82 s. Rings still alive when the crack ends are hidden by HideRings.
                float u = (elapsed - i * RingGap) / RingPeriod;
                bool alive = u >= 0f && u <= 1f;
                if (_rings[i].gameObject.activeSelf != alive) _rings[i].gameObject.SetActive(alive);
                if (!alive) continue;
                // Ease-out: the ring grows fast at first and slows to a stop at u = 1.
                float grow = 1f - (1f - u) * (1f - u);
                float scale = 0.08f + 0.82f * grow;            // from the centre to the whole frame
                // The centre rises from the pulse centre at -0.16 to 0.08 as the ring grows, just
                // off the sheet's plane.
                _rings[i].localPosition = new Vector3(0f, -0.16f + 0.24f * grow, -0.004f);
                _rings[i].localScale = new Vector3(scale, scale, 1f);
                float bright = 0.9f * (1f - u);                // fades at the end
                if (_ringMats[i].HasProperty("_TintColor")) _ringMats[i].SetColor("_TintColor", new Color(bright, bright, bright, bright));
            }
        }

        private void HideRings()
        {
            if (_rings == null) return;
            foreach (var ring in _rings) if (ring != null && ring.gameObject.activeSelf) ring.gameObject.SetActive(false);
        }
        private void Next()
        {
            if (_own == null) return;
            EnsureFrames();
            // Ring materials get the new texture when the frames were rebuilt for another colour.
            if (_ringMats != null && _ringsFor != _builtColour)   // rings follow the chosen colour
            {
                _ringsFor = _builtColour;
                foreach (var rm in _ringMats) if (rm != null) rm.mainTexture = RingTexture();
            }
            // _count is 1 for the drop-in, so the index stays at 0.
            _i = (_i + 1) % _count;
            _own.mainTexture = _frames[_i];
            if (_custom && _own.HasProperty("_TintColor"))
            {
                // A static drop-in picture gets a gentle brightness pulse around the neutral grey tint.
                float d = 0.46f + 0.04f * Mathf.Sin(Time.time * 2.2f);
                _own.SetColor("_TintColor", new Color(d, d, d, d));
            }
        }

        /// <summary>The optional <c>portal_sheet.png</c> drop-in, alpha-premultiplied, or null to use the generated frames.
        /// Loaded through <c>UnityEngine.ImageConversion</c> by reflection, as not every game version has it.</summary>
        private static Texture2D LoadCustom()
        {
            try
            {
                var path = System.IO.Path.Combine(EternalPaths.Dir, "portal_sheet.png");
                if (!System.IO.File.Exists(path)) return null;   // no file: the generated animated frames
                var ic = AccessTools.TypeByName("UnityEngine.ImageConversion");
                var load = ic != null
                    ? AccessTools.Method(ic, "LoadImage", new[] { typeof(Texture2D), typeof(byte[]) }) : null;
                if (load == null)
                {
                    BrareViaPlugin.Log.LogWarning(
                        "Portals: could not load portal_sheet.png (no image loader in this game version); the generated sheet is used.");
                    return null;
                }
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "EternalPortalSheetCustom"
                };
                // LoadImage replaces the 2x2 placeholder with the file's size. A false result
                // leaves the generated frames in use.
                if (!(bool)load.Invoke(null, new object[] { tex, System.IO.File.ReadAllBytes(path) })) return null;
                // premultiply alpha so transparent areas fade to nothing.
                var px = tex.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                {
                    // Example: (200, 100, 50, 128) becomes (100, 50, 25, 128).
                    float a = px[i].a / 255f;
                    px[i] = new Color32((byte)(px[i].r * a), (byte)(px[i].g * a), (byte)(px[i].b * a), px[i].a);
                }
                tex.SetPixels32(px);
                tex.Apply(false, true);
                BrareViaPlugin.Log.LogInfo($"Portals: using your picture portal_sheet.png ({tex.width} x {tex.height}).");
                return tex;
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Portals: portal_sheet.png failed: " + e.Message);
                return null;   // generated sheet: never break the portal
            }
        }

        // ---- Sheet color -------------------------------------------------------------------------------------

        /// <summary>Recolours a generated colour with the hue of the configured sheet colour, scaling its saturation.</summary>
        private static UnityEngine.Color Tint(float r, float g, float b)
        {
            UnityEngine.Color baseTint;
            if (!UnityEngine.ColorUtility.TryParseHtmlString(PortalFrameless.SheetColour?.Value ?? "", out baseTint))
                baseTint = new UnityEngine.Color(0.35f, 0.65f, 1f);
            UnityEngine.Color.RGBToHSV(baseTint, out var hue, out var satB, out var valB);
            UnityEngine.Color.RGBToHSV(new UnityEngine.Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b)),
                out _, out var satT, out var valT);
            // The hue comes from the configured colour and the value from the generated colour.
            // The default colour has saturation 0.65, so it leaves saturation unchanged; a colour
            // with saturation 0.325 halves it.
            return UnityEngine.Color.HSVToRGB(hue, Mathf.Clamp01(satT * satB / 0.65f), valT);
        }

        private static string WantColour => PortalFrameless.SheetColour?.Value ?? "";

        private static void EnsureFrames()
        {
            string want = WantColour;
            // A colour change rebuilds the generated frames and the ring texture; a drop-in
            // picture is kept as it is.
            if (_frames != null && !_custom && _builtColour != want)
            {
                foreach (var t in _frames) if (t != null) UnityEngine.Object.Destroy(t);
                _frames = null;
                if (_ringTex != null) { UnityEngine.Object.Destroy(_ringTex); _ringTex = null; }
            }
            if (_frames != null) return;
            _builtColour = want;
            var custom = LoadCustom();
            // The drop-in replaces all generated frames with one static texture.
            if (custom != null) { _frames = new[] { custom }; _count = 1; _custom = true; return; }
            _frames = new Texture2D[Frames];
            for (int f = 0; f < Frames; f++)
            {
                float phase = f / (float)Frames * Mathf.PI * 2f;
                var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "EternalSheet" + f
                };
                var pixels = new Color32[Size * Size];
                for (int y = 0; y < Size; y++)
                    for (int x = 0; x < Size; x++)
                    {
                        float nx = (x + 0.5f) / Size * 2f - 1f, ny = (y + 0.5f) / Size * 2f - 1f;
                        float rho = Mathf.Sqrt(nx * nx + ny * ny);
                        // Alpha fades to 0 across the outer 12 % of the radius, from rho 0.88 to
                        // 1, leaving a round disc in the square texture.
                        float alpha = Mathf.Clamp01((1f - rho) / 0.12f);          // disk inside quad
                        // A bright band peaking at rho 0.88, reaching 0.1 to each side.
                        float ring = Mathf.Clamp01(1f - Mathf.Abs(rho - 0.88f) / 0.1f);
                        float swirl = 0.5f + 0.5f * Mathf.Sin(rho * 14f - phase) * (1f - rho * 0.5f);
                        float fold = 0.5f + 0.5f * Mathf.Sin(Mathf.Atan2(ny, nx) * 3f + rho * 6f + phase);
                        float glow = Mathf.Clamp01((0.45f + 0.3f * swirl + 0.15f * fold) * 0.8f + ring * 0.6f) * alpha;
                        float rn = 0.35f + 0.5f * ring + 0.15f * swirl, gn = 0.65f + 0.3f * ring, bn = 1f;
                        var col = Tint(rn, gn, bn);
                        // Premultiplied: the colour channels are scaled by glow, matching the
                        // alpha.
                        pixels[y * Size + x] = new Color32(
                            (byte)(col.r * glow * 255), (byte)(col.g * glow * 255), (byte)(col.b * glow * 255), (byte)(glow * 255));
                    }
                tex.SetPixels32(pixels);
                tex.Apply(false, true);
                _frames[f] = tex;
            }
        }
        private static int _count = Frames;           // frames in use (1 = static drop-in)
        private static float _stoneHeight = -1f;      // measured once; negative = not measured yet
        private static string _builtColour = "";      // colour the shared frames were made for
    }
}
