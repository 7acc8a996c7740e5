using System;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    /// <summary> A solid-black overlay that fades over the whole screen to hide the harsh
    /// scene change when you step through a portal, then fades away once the new area is
    /// loaded. It always belongs to the local player's UI only - another player in the same
    /// dungeon never sees it, because this is local rendering, not a world object. </summary>
    internal sealed class EntryScreen : MonoBehaviour
    {
        static EntryScreen _inst;
        CanvasGroup _group;
        float _target; // 0 hidden, 1 black
        float _rate = 4f; // alpha units per second
        static float _loadSeen = -1f; // when the local player was last seen teleporting

        // The travel lines - picked at random each time.
        static readonly string[] Lines = { "The portal pulls you through...", "You fade away into the rift...", "The runes carry you onward..." };
        static readonly string[] BlueLines = { "The portal opens...", "Stepping through the light...", "The way is open..." };
        // false: a single flat spinning vortex instead of the tunnel.
        static readonly bool UseTunnel = false;
        static bool _mine; // the currently shown screen is the travel one

        /// <summary>
        /// When the setting hasn't been bound yet, the screen counts as disabled.
        /// </summary>
        public static bool Enabled => BrareViaPlugin.EntryScreenEnabled != null && BrareViaPlugin.EntryScreenEnabled.Value;

        /// <summary> Fade the screen to black with a message. </summary>
        /// <param name="seconds"> How long a 0-to-1 fade takes. </param>
        public static void Show(string message, float seconds = 0.25f, bool blue = false)
        {
            if (!Enabled) return;
            try
            {
                // The overlay is built once, on first use, and kept across scene loads. A throw
                // here lands in the catch below, so a failed show only logs and never reaches the
                // caller.
                if (_inst == null) _inst = Build();
                if (_inst == null) return;
                _inst.SetMessage(message);
                _inst.SetBlue(blue);
                _inst._target = 1f;
                // Converts the fade time into alpha units per second, so a 0.25 s fade gives 4 per
                // second. The 0.01 floor keeps zero or negative times from dividing by zero: 0 s
                // becomes 100 per second, about a 10 ms fade.
                _inst._rate = 1f / Mathf.Max(0.01f, seconds);
                // Input is blocked while the overlay is up. Update releases it only after a
                // fade-out has fully finished.
                _inst._group.blocksRaycasts = true;
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Entry screen could not be shown: " + e.Message);
            }
        }

        /// <summary> The full-screen overlay itself, so others (the clear banner) can live on the
        /// same layer of UI - for example in front of the loot screen. </summary>
        public static RectTransform Root => _inst != null ? _inst.transform as RectTransform : null;

        /// <summary> True while the screen is up or still fading. </summary>
        public static bool Showing => _inst != null && _inst._target > 0f;

        /// <summary> True while any of the screen can still be seen. </summary>
        public static bool Visible => _inst != null && _inst._group != null && _inst._group.alpha > 0.01f;

        /// <summary> Called every frame: puts the travel screen up while the local player
        /// teleports and takes it down again shortly after. </summary>
        public static void TickTravel()
        {
            bool blue = PortalFrameless.BlueTravel != null && PortalFrameless.BlueTravel.Value;
            // Blue travel runs even when the portal-screen setting is off. Only when both are off
            // does travel show nothing.
            if (!Enabled || (!blue && (BrareViaPlugin.PortalScreen == null || !BrareViaPlugin.PortalScreen.Value))) return;
            var player = Player.m_localPlayer;
            // Build the blue screen ahead of time, once the game has settled.
            if (blue && _inst == null && player != null && Time.unscaledTime > 8f)
            {
                try
                {
                    _inst = Build();
                }
                catch
                {
                }
            }
            string message = null;
            if (player != null && player.IsTeleporting())
                message = blue ? BlueLines[UnityEngine.Random.Range(0, BlueLines.Length)] : TravelMessage();
            if (message != null)
            {
                // This is refreshed on every teleport frame, so the hide delay below counts from
                // the last frame the player was still teleporting.
                _loadSeen = Time.unscaledTime;
                // The screen is started only when nothing is up. This keeps a new random line from
                // replacing the message on every teleport frame, and leaves any screen another
                // caller showed untouched.
                if (!Showing)
                {
                    Show(message, 0.2f, blue);
                    // Marks the screen as owned by travel. Only an owned screen is taken down
                    // below, so travel never hides a screen it didn't put up.
                    _mine = true;
                    return;
                }
            }
            else if (_mine && Time.unscaledTime - _loadSeen > 0.35f)
            {
                // A 0.35 s grace after teleporting ends, so a single frame where IsTeleporting
                // reads false doesn't drop the screen. After that it fades out over 0.6 s.
                _mine = false;
                Hide(0.6f);
            }
        }

        /// <summary> True while the game's own loading screen is up. </summary>
        static bool GameLoading()
        {
            try
            {
                var hud = Hud.instance;
                if (hud != null)
                {
                    object loading = Fast.Field<object>(hud, "m_loadingScreen");
                    if (loading is CanvasGroup group && group.gameObject.activeInHierarchy && group.alpha > 0.3f) return true;
                    if (loading is GameObject loadingGo && loadingGo.activeInHierarchy) return true;
                }
                var startup = FejdStartup.instance;
                if (startup != null)
                {
                    var startLoading = Fast.Field<GameObject>(startup, "m_loading");
                    if (startLoading != null && startLoading.activeInHierarchy) return true;
                }
            }
            catch
            {
            }
            return false;
        }

        static string TravelMessage()
        {
            return Lines[UnityEngine.Random.Range(0, Lines.Length)];
        }

        /// <summary> Fade the screen away again. </summary>
        public static void Hide(float seconds = 0.6f)
        {
            // Does nothing when already hidden or fading out, so a repeated Hide can't change the
            // rate of a fade that is already running.
            if (_inst == null || _inst._target <= 0f) return;
            _inst._target = 0f;
            _inst._rate = 1f / Mathf.Max(0.01f, seconds);
        }

        // The blue travel layers; hidden unless the blue screen is asked for.
        RectTransform _blueRoot;

        // Fallback tunnel: concentric swirl layers that grow towards the viewer.
        const int TunN = 6; // concentric swirl layers
        RectTransform[] _tun;
        RawImage[] _tunImg;
        // The single flat vortex, used when the tunnel is off.
        RectTransform _flatVortex;

        // 3D mode: the tunnel is rendered by its own camera into a RenderTexture,
        // then shown on the screen as a RawImage layer.
        Camera _cam3d;
        Material _tunMat;
        static RenderTexture _rt3d;

        RectTransform _textRt;


        static void BuildBlueLayers(EntryScreen screen, Transform parent)
        {
            try
            {
                if (_vortexTex == null) _vortexTex = MakeVortex(false);
                if (_vortex2Tex == null) _vortex2Tex = MakeVortex(true);
                var bg = new GameObject("BluePortalScreen", typeof(RectTransform));
                bg.transform.SetParent(parent, false);
                var rt = (RectTransform)bg.transform;
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;

                if (!UseTunnel)
                {
                    screen._flatVortex = Layer("Vortex", bg.transform, _vortexTex, 800f);
                }
                else if (!BuildTunnel3D(screen, bg.transform))
                {
                    screen._tun = new RectTransform[TunN];
                    screen._tunImg = new RawImage[TunN];
                    for (int i = 0; i < TunN; i++)
                    {
                        screen._tun[i] = Layer("Tunnel" + i, bg.transform, i % 2 == 0 ? _vortexTex : _vortex2Tex, 900f);
                        screen._tunImg[i] = screen._tun[i].GetComponent<RawImage>();
                    }
                }
                screen._blueRoot = rt;
                // The blue layers stay hidden until SetBlue(true) turns them on.
                bg.SetActive(false);
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Blue travel screen: " + e.Message);
            }
        }

        static Texture2D _vortexTex, _vortex2Tex;

        void SetMessage(string message)
        {
            // A null message clears the text.
            if (_text != null) _text.text = message ?? "";
        }

        Text _text;

        void Update()
        {
            if (_group == null) return;
            AnimateBlue();
            // Unscaled time keeps fades running while the game's time scale is zero. MoveTowards
            // never overshoots the target.
            _group.alpha = Mathf.MoveTowards(_group.alpha, _target, Time.unscaledDeltaTime * _rate);
            // The overlay stops blocking input only once a fade-out is complete. If the target is
            // raised again mid-fade, blocking stays on.
            if (_target <= 0f && _group.alpha <= 0.001f)
            {
                _group.alpha = 0f;
                _group.blocksRaycasts = false;
            }
        }

        void AnimateBlue()
        {
            if (_blueRoot == null || !_blueRoot.gameObject.activeInHierarchy) return;
            float t = Time.unscaledTime;
            // The flat vortex turns slowly and breathes a little.
            if (_flatVortex != null)
            {
                // Turns at 14 degrees per second, about one full turn every 25.7 s. The scale
                // breathes by ±2% with a period of about 3.9 s.
                _flatVortex.localRotation = Quaternion.Euler(0f, 0f, -t * 14f);
                float pulse = 1f + Mathf.Sin(t * 1.6f) * 0.02f;
                _flatVortex.localScale = new Vector3(pulse, pulse, 1f);
            }
            // The 3D tunnel's texture scrolls towards the camera.
            if (_tunMat != null)
                _tunMat.mainTextureOffset = new Vector2(t * 0.05f, -t * 1.1f);
            if (_tun != null) for (int i = 0; i < TunN; i++)
            {
                // Each layer is offset by 1/6 of the cycle, and a full cycle takes 1 / 0.16 = 6.25
                // s. Squaring u makes the growth speed up. For example, u = 0.5 gives scale 0.1 +
                // 2.2 * 0.25 = 0.65.
                float u = Mathf.Repeat(t * 0.16f + i / (float)TunN, 1f);
                float s = Mathf.Lerp(0.1f, 2.3f, u * u);
                _tun[i].localScale = new Vector3(s, s, 1f);
                // Neighbouring layers turn in opposite directions.
                _tun[i].localRotation = Quaternion.Euler(0f, 0f, (i % 2 == 0 ? -1f : 1f) * (t * 22f + u * 70f));
                // The alpha is zero at u = 0 and u = 1, so the jump from scale 2.3 back to 0.1
                // can't be seen. The clamp also fades each layer in over the first sixth of its
                // cycle.
                float a = Mathf.Sin(u * Mathf.PI);
                a *= Mathf.Clamp01(u * 6f);
                if (_tunImg[i] != null) _tunImg[i].color = new Color(1f, 1f, 1f, a * 0.95f);
            }
        }

        void SetBlue(bool on)
        {
            if (_blueRoot != null) _blueRoot.gameObject.SetActive(on);
            // The tunnel camera renders only while the blue screen is on. Otherwise its render
            // texture is not updated.
            if (_cam3d != null) _cam3d.enabled = on;
            if (_textRt != null)
            {
                // Blue: the thin text slot lower down. Black: middle.
                if (on)
                {
                    // Anchors are fractions of the screen height. This is a 10% band low on the
                    // screen. Zeroing the offsets makes the rect match the anchors exactly.
                    _textRt.anchorMin = new Vector2(0f, 0.17f); _textRt.anchorMax = new Vector2(1f, 0.27f);
                }
                else
                {
                    _textRt.anchorMin = new Vector2(0f, 0.38f); _textRt.anchorMax = new Vector2(1f, 0.62f);
                }
                _textRt.offsetMin = _textRt.offsetMax = Vector2.zero;
            }
        }

        // ---- Bitmap art (procedural, no asset files) ----

        static Texture2D MakeBackground()
        {
            int w = 480, h = 270;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.name = "EternalBlueScreenBg";
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float nx = (x + 0.5f) / w * 2f - 1f;
                    float ny = ((y + 0.5f) / h * 2f - 1f) * 0.9f; // wider than tall
                    // Oval radius: 0 in the middle, 1 at the edges.
                    float r = Mathf.Sqrt(nx * nx * 0.6f + ny * ny);
                    float glow = Mathf.Clamp01(1f - r * 0.95f);
                    glow = glow * glow;
                    float dither = ((x * 73856093 ^ y * 19349663) & 255) / 255f - 0.5f;
                    // Dark at the edges, portal blue in the middle.
                    float R = (0.002f + 0.030f * glow) * 255f + dither * 1.6f;
                    float G = (0.012f + 0.160f * glow) * 255f + dither * 1.6f;
                    float B = (0.050f + 0.520f * glow) * 255f + dither * 1.6f;
                    px[y * w + x] = new Color32(
                        (byte)Mathf.Clamp(R, 0f, 255f),
                        (byte)Mathf.Clamp(G, 0f, 255f),
                        (byte)Mathf.Clamp(B, 0f, 255f),
                        255);
                }
            }
            t.SetPixels32(px);
            t.Apply(false, true);
            return t;
        }

        static Texture2D MakeVortex(bool second)
        {
            int s = 768;
            var t = new Texture2D(s, s, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.name = "EternalBlueScreenVortex";
            var px = new Color32[s * s];
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float nx = (x + 0.5f) / s * 2f - 1f;
                    float ny = (y + 0.5f) / s * 2f - 1f;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    // Pixels outside the unit circle are fully transparent, so the square texture
                    // shows as a disc.
                    if (r >= 1f) { px[y * s + x] = new Color32(0, 0, 0, 0); continue; }
                    float ang = Mathf.Atan2(ny, nx);
                    if (!second)
                    {
                        // One spiral made of a broad band with a finer one laid over it.
                        float a = 0.5f + 0.5f * Mathf.Sin(ang * 3f + r * 11f);
                        float b = 0.5f + 0.5f * Mathf.Sin(ang * 7f - r * 19f);
                        float band = Mathf.Clamp01(a * 0.75f + b * 0.25f);
                        // Smoothstep sharpens the bands while keeping them in 0..1.
                        band = band * band * (3f - 2f * band);
                        // Fades out over the outer 0.28 of the radius and dims the centre to 45%,
                        // so neither the edge nor the middle draws a hard line.
                        float aa = Mathf.Clamp01((1f - r) / 0.28f);
                        float inner = Mathf.Clamp01(r / 0.35f);
                        float alpha = (0.10f + 0.62f * band) * aa * (0.45f + 0.55f * inner);
                        Color c = Color.Lerp(new Color(0.02f, 0.18f, 0.80f), new Color(0.55f, 0.90f, 1.0f), band * band);
                        px[y * s + x] = new Color32((byte)(c.r * 255), (byte)(c.g * 255), (byte)(c.b * 255), (byte)(Mathf.Clamp01(alpha) * 255));
                    }
                    else
                    {
                        float dir = second ? -1f : 1f;
                        // A few wide ribbons turning the other way.
                        float arms = 0.5f + 0.5f * Mathf.Sin(ang * (second ? 3f : 2f) + dir * (r * (second ? 12f : 9f)) + (second ? 1.7f : 0f));
                        arms = arms * arms * (3f - 2f * arms);
                        // Fades out toward the edge of the circle, and lightly near
                        // the middle, so the screen centre stays clear.
                        float aa2 = Mathf.Clamp01((1f - r) / 0.55f);
                        aa2 *= aa2;
                        // This term is zero at the exact centre, so the middle of the screen stays
                        // clear.
                        float inner2 = Mathf.Clamp01(r / 0.18f);
                        float alpha2 = (second ? 0.10f + 0.40f * arms : 0.14f + 0.62f * arms) * aa2 * inner2;
                        Color c2 = Color.Lerp(new Color(0.02f, 0.16f, 0.75f), new Color(0.50f, 0.88f, 1.0f), arms * arms);
                        px[y * s + x] = new Color32((byte)(c2.r * 255), (byte)(c2.g * 255), (byte)(c2.b * 255), (byte)(Mathf.Clamp01(alpha2) * 255));
                    }
                }
            }
            t.SetPixels32(px);
            // Passing true frees the CPU copy of the pixels. After this the texture can't be read
            // or written from script again.
            t.Apply(false, true);
            return t;
        }

        /// <summary> The portal frame ring: a thin bright rim with a soft halo, a fainter
        /// line inside it and short flares just outside. </summary>
        static Texture2D MakeRing()
        {
            int s = 1280;                 // large for an extremely smooth rim
            var t = new Texture2D(s, s, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.name = "EternalBlueScreenRing";
            var px = new Color32[s * s];
            float inner = 0.8f; // radius of the bright rim
            // A sharp bright line at the rim, a soft halo around it, a thin
            // fainter line further in, and a few sharp flares.
            float core = 0.006f;  // nearly a 1px line
            float halo = 0.06f;   // soft fade around it
            float black = 0.45f;  // halo strength
            float lineW = 0.003f; // the inner line
            int flarecount = 48;
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float nx = (x + 0.5f) / s * 2f - 1f;
                    float ny = (y + 0.5f) / s * 2f - 1f;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    if (r > 1f) { px[y * s + x] = new Color32(0, 0, 0, 0); continue; }
                    // How close to the rim: 1 right on it, 0 far away.
                    float d = (r - inner) / core;
                    float bright = Mathf.Exp(-d * d);
                    float wd = (r - inner) / halo;
                    float glow = Mathf.Exp(-wd * wd) * black;
                    float ld = (r - 0.71f) / lineW;
                    float line = Mathf.Exp(-ld * ld) * 0.55f;
                    // Sharp flares in a narrow band outside the rim.
                    float flare = 0f;
                    if (r > 0.845f && r < 0.885f)
                    {
                        float fa = Mathf.Atan2(ny, nx) / (2f * Mathf.PI) * flarecount;
                        float frac = fa - Mathf.Floor(fa);
                        if (frac < 0.07f) flare = 0.6f;
                    }
                    float a = Mathf.Clamp01(bright + glow + line + flare);
                    float white = Mathf.Clamp01(bright * 0.9f);
                    px[y * s + x] = new Color32(
                        (byte)((0.35f + 0.65f * white) * 255),
                        (byte)((0.75f + 0.25f * white) * 255),
                        (byte)(255),
                        (byte)(a * 255));
                }
            }
            t.SetPixels32(px);
            t.Apply(false, true);
            return t;
        }

        /// <summary> The tileable inside of the 3D tunnel: two crossing blue bands. </summary>
        static Texture2D MakeTunnelTex()
        {
            int s = 256;
            var t = new Texture2D(s, s, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            t.name = "EternalTunnelTex";
            var px = new Color32[s * s];
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float u = (x + 0.5f) / s;
                    float v = (y + 0.5f) / s;
                    float tau = 2f * Mathf.PI;
                    // Whole-number frequencies in u and v make the pattern repeat exactly at the
                    // texture edges, so it tiles without a seam.
                    float a = 0.5f + 0.5f * Mathf.Sin(tau * (3f * u + v));
                    float b = 0.5f + 0.5f * Mathf.Sin(tau * (2f * u - 2f * v));
                    a = a * a * (3f - 2f * a);
                    b = b * b * (3f - 2f * b);
                    float band = Mathf.Clamp01(Mathf.Max(a, b * 0.6f));
                    Color c = Color.Lerp(new Color(0.01f, 0.07f, 0.45f), new Color(0.50f, 0.88f, 1.0f), band * band);
                    px[y * s + x] = new Color32((byte)(c.r * 255), (byte)(c.g * 255), (byte)(c.b * 255), 255);
                }
            }
            t.SetPixels32(px);
            // Builds mipmaps for the trilinear filter, then frees the CPU copy.
            t.Apply(true, true);
            return t;
        }

        /// <summary> An open tube along +Z, faded in near the camera and out at the far end
        /// through its vertex colours. </summary>
        static Mesh MakeTunnelMesh()
        {
            const int rings = 60, segs = 40;
            const float length = 40f, radius = 2f;
            // One extra ring and one extra column of vertices repeat the seam, so u can run from 0
            // to 1 without wrapping. That gives 61 * 41 = 2501 vertices.
            var verts = new Vector3[(rings + 1) * (segs + 1)];
            var uv = new Vector2[verts.Length];
            var colors = new Color[verts.Length];
            for (int r = 0; r <= rings; r++)
            {
                for (int s = 0; s <= segs; s++)
                {
                    int i = r * (segs + 1) + s;
                    float z = length * r / rings;
                    float ang = 2f * Mathf.PI * s / segs;
                    verts[i] = new Vector3(Mathf.Cos(ang) * radius, Mathf.Sin(ang) * radius, z);
                    // v = z * 0.25 repeats the texture 10 times along the 40-unit tube.
                    uv[i] = new Vector2(s / (float)segs, z * 0.25f);
                    // The near term ramps in over the first 4 units, and the far term fades out
                    // from z = 16 to z = 40. The dark vertex colours at both ends tint the sprite
                    // shader's output toward black.
                    float near = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(z / 4f));
                    float far = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((z - 16f) / 24f));
                    float k = near * far;
                    colors[i] = new Color(k, k, k, 1f);
                }
            }
            // 60 * 40 quads of two triangles each gives 14400 indices.
            var tris = new int[rings * segs * 6];
            int n = 0;
            for (int r = 0; r < rings; r++)
            {
                for (int s = 0; s < segs; s++)
                {
                    int a = r * (segs + 1) + s;
                    int b = a + 1;
                    int c = a + segs + 1;
                    int d = c + 1;
                    tris[n++] = a;
                    tris[n++] = c;
                    tris[n++] = b;
                    tris[n++] = b;
                    tris[n++] = c;
                    tris[n++] = d;
                }
            }
            var mesh = new Mesh { name = "EternalTunnel", vertices = verts, uv = uv, colors = colors, triangles = tris };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary> Builds the 3D tunnel far below the world with its own camera, and shows
        /// what that camera sees as a layer. False when it can't, so the flat layers are used. </summary>
        static bool BuildTunnel3D(EntryScreen screen, Transform parent)
        {
            try
            {
                var shader = Shader.Find("Sprites/Default");
                if (shader == null) return false;
                const int layer = 31;
                // The tube sits far below the world, and its camera draws only layer 31, so it
                // sees the tube alone.
                var origin = new Vector3(0f, -10000f, 0f);
                var tube = new GameObject("EternalTunnel3D");
                // Both objects survive scene loads along with the overlay canvas.
                UnityEngine.Object.DontDestroyOnLoad(tube);
                tube.layer = layer;
                tube.transform.position = origin;
                tube.AddComponent<MeshFilter>().sharedMesh = MakeTunnelMesh();
                screen._tunMat = new Material(shader) { mainTexture = MakeTunnelTex(), name = "EternalTunnelMat" };
                var mr = tube.AddComponent<MeshRenderer>();
                mr.sharedMaterial = screen._tunMat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;

                var camGo = new GameObject("EternalTunnelCam");
                UnityEngine.Object.DontDestroyOnLoad(camGo);
                camGo.layer = layer;
                // With the camera at the tube's origin and no rotation, it looks along +Z straight
                // down the tube. The 60-unit far plane covers the whole 40-unit length.
                camGo.transform.SetParent(tube.transform, false);
                camGo.transform.localPosition = Vector3.zero;
                camGo.transform.localRotation = Quaternion.identity;
                var cam = camGo.AddComponent<Camera>();
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = Color.black;
                cam.cullingMask = 1 << layer;
                cam.fieldOfView = 80f;
                cam.nearClipPlane = 0.05f;
                cam.farClipPlane = 60f;
                cam.allowHDR = false;
                cam.allowMSAA = false;
                cam.depth = -50f;
                // The render texture is static, so it is created once and reused by any later
                // build.
                if (_rt3d == null)
                {
                    _rt3d = new RenderTexture(1024, 1024, 16, RenderTextureFormat.ARGB32) { name = "EternalTunnelRT" };
                    _rt3d.Create();
                }
                cam.targetTexture = _rt3d;
                // The camera stays off until SetBlue turns it on.
                cam.enabled = false;
                screen._cam3d = cam;

                var view = Layer("Tunnel3D", parent, _rt3d, 1000f);
                BrareViaPlugin.Log.LogInfo("Portal screen: the 3D tunnel is built (shader " + shader.name + ", layer " + layer + ").");
                // A false result makes the caller fall back to the flat layered tunnel.
                return view != null;
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("3D tunnel screen: " + e.Message + " (the layered one is used)");
                return false;
            }
        }


        static RectTransform Layer(string name, Transform parent, Texture tex, float size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(RawImage));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<RawImage>();
            img.texture = tex;
            img.raycastTarget = false;
            var rt = (RectTransform)go.transform;
            // A size of zero or less stretches the layer over its parent. Any other size is a
            // centred square, measured in pixels of the 1920x1080 reference resolution.
            if (size <= 0f)
            {
                // Stretch to fill the whole screen.
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
            }
            else
            {
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(size, size);
                rt.anchoredPosition = Vector2.zero;
            }
            return rt;
        }

        static EntryScreen Build()
        {
            // A full-screen canvas on top of everything.
            var go = new GameObject("EndlessEntryScreen");
            UnityEngine.Object.DontDestroyOnLoad(go);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // This order is close to the canvas limit of 32767, so the overlay draws above
            // ordinary canvases.
            canvas.sortingOrder = 32000;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Scaling follows width and height equally.
            scaler.matchWidthOrHeight = 0.5f;
            var screen = go.AddComponent<EntryScreen>();
            screen._group = go.AddComponent<CanvasGroup>();
            // The overlay starts invisible and doesn't catch input.
            screen._group.alpha = 0f;
            screen._group.interactable = false;
            screen._group.blocksRaycasts = false;

            // Black fills the whole screen.
            var inner = new GameObject("Black", typeof(RectTransform), typeof(Image));
            inner.transform.SetParent(go.transform, false);
            var img = inner.GetComponent<Image>();
            img.color = Color.black;
            var irt = img.rectTransform;
            irt.anchorMin = Vector2.zero; irt.anchorMax = Vector2.one;
            irt.offsetMin = irt.offsetMax = Vector2.zero;

            // Later siblings draw on top, so the order is black, then the blue layers, then the
            // message.
            BuildBlueLayers(screen, go.transform);

            // If the message can't be built, the overlay still works as plain black. SetMessage
            // and SetBlue check for the missing text.
            try
            {
                var tgo = new GameObject("Message", typeof(RectTransform), typeof(Text));
                tgo.transform.SetParent(go.transform, false);
                var text = tgo.GetComponent<Text>();
                text.font = VikingStyle.Font();
                text.fontSize = 32;
                text.alignment = TextAnchor.MiddleCenter;
                text.color = new Color(0.78f, 0.90f, 1f, 0.90f);
                text.raycastTarget = false;
                var rt = text.rectTransform;
                rt.anchorMin = new Vector2(0f, 0.38f);
                rt.anchorMax = new Vector2(1f, 0.62f);
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                screen._text = text;
                screen._textRt = rt;
            }
            catch (Exception e)
            {
                // Even a cosmetic screen must never take the game down.
                BrareViaPlugin.Log.LogWarning("Entry screen: no message text (" + e.Message + "); showing plain black.");
            }
            return screen;
        }
    }
}
