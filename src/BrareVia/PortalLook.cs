/*
 * Recolours the game's portal prefabs and built portals to a configured hue, and can put them
 * back. Init binds the settings, and Apply hooks a postfix onto ZNetScene.Awake. That postfix
 * first snapshots each portal prefab's particle, light and TeleportWorld colours once. When
 * Active, it then recolours each prefab once: particle, light and component colours are
 * hue-shifted in place, and materials and pictures are swapped for cached " (ice)" copies.
 * RecolourLive restores a single built portal from the snapshot and recolours it, and
 * EnsureVanillaPrefabs restores every prefab. The caches are shared state, and TakeSettings drops
 * them whenever the colour, Strength, Glow or front colour changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Switchable look for portals: optional ICE BLUE recolour of the swirl effects and portals.
    /// </summary>
    internal static class PortalLook
    {
        /// <summary>
        /// These entries stay null until Init runs, and the getters below fall back to defaults
        /// while they are null.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> Colour;
        internal static ConfigEntry<float> Strength;
        internal static ConfigEntry<float> Glow;
        internal static ConfigEntry<float> Centre;
        internal static ConfigEntry<string> FrontColour;
        /// <summary>
        /// The front colour that TakeSettings last recorded; it is compared with CurFront to decide
        /// whether the caches are stale.
        /// </summary>
        private static string _appliedFront;
        /// <summary>
        /// Mode flag read by Shift rather than passed to it, so Recolour sets it around each loop
        /// and resets it afterwards; Shift's output depends on which loop calls it.
        /// </summary>
        private static bool _exact;
        /// <summary>
        /// While true, Shift skips the Strength brightness boost; Recolour sets it only for lights.
        /// </summary>
        private static bool _noLift;
        /// <summary>
        /// Set once no graphics device is found; from then on IceTexture hands back source pictures
        /// unchanged for the rest of the session.
        /// </summary>
        private static bool _noGpuCopy;
        /// <summary>
        /// The sheet colour wins only when PortalSheet.On is set and its entry exists; otherwise
        /// EffectColour is used, or an empty string before Init, which later fails to parse and
        /// falls back to the built-in light blue.
        /// </summary>
        internal static string CurColour { get { return PortalSheet.On && PortalFrameless.SheetColour != null ? PortalFrameless.SheetColour.Value : (Colour == null ? "" : Colour.Value); } }
        internal static string CurFront
        {
            get
            {
                // A null value here falls through to CurColour, just like an empty one.
                string v = FrontColour != null ? FrontColour.Value : null;
                Color _c;
                // The front colour is used only if it is non-empty, does not start with "Same"
                // (any case, so "same as portal" also counts) and parses as an HTML colour. For
                // example, "#FF4000" is returned as-is, while "Same" or "xyz" return CurColour.
                return !string.IsNullOrEmpty(v) && !v.StartsWith("Same", System.StringComparison.OrdinalIgnoreCase) && ColorUtility.TryParseHtmlString(v, out _c) ? v : CurColour;
            }
        }
        /// <summary>
        /// Strength is formatted to one decimal and Glow to two, so smaller changes leave the key
        /// unchanged, e.g. "#8FD0FF|2.0|1.00|Same-resolved front".
        /// </summary>
        internal static string FxKey { get { return CurColour + "|" + S.ToString("0.0") + "|" + G.ToString("0.00") + "|" + CurFront; } }
        /// <summary>
        /// Compares names lower-cased. Only names containing "black_suck" or "blue flames" count as
        /// the Swirl itself; every other particle system is treated as front and takes the front
        /// colour exactly.
        /// </summary>
        private static bool IsFront(string name)
        {
            string n = (name ?? "").ToLowerInvariant();
            return n.Contains("black_suck") || n.Contains("blue flames") ? false : true;
        }
        /// <summary>
        /// Glow clamped to 0.2–2, with 1 when unbound; it scales TintK for the swapped flame
        /// shader.
        /// </summary>
        private static float G { get { return Glow == null ? 1f : Mathf.Clamp(Glow.Value, 0.2f, 2f); } }

        /// <summary>
        /// Strength clamped to 1–3, with 2 when unbound. Shift and IceTexture use K = S − 1, which
        /// is 0 to 2.
        /// </summary>
        private static float S { get { return Strength == null ? 2f : Mathf.Clamp(Strength.Value, 1f, 3f); } }
        internal static bool Active
        {
            // Needs IceBlueEffects on. If a Style entry exists, the style must also not be "Red
            // Swirl" (any case), and PortalFrameless must not report vanilla.
            get { return Enabled != null && Enabled.Value && (PortalFrameless.Style == null || (!string.Equals(PortalFrameless.Style.Value, "Red Swirl", System.StringComparison.OrdinalIgnoreCase) && !PortalFrameless.IsVanilla)); }
        }

        /// <summary>Binds the settings.</summary>
        public static void Init(ConfigFile cfg)
        {
            // All entries live in the "Portals" section; the ranges on SwirlStrength, SwirlGlow
            // and SwirlCentre are also enforced by the S and G clamps above.
            Enabled = cfg.Bind<bool>(
                "Portals", "IceBlueEffects", true, EternalLocalization.ConfigText("Portal swirl, particles, glow and light in ice blue (shapes unchanged). Takes effect after a game restart."));
            Colour = cfg.Bind<string>(
                "Portals", "EffectColour", "#8FD0FF", EternalLocalization.ConfigText("The colour the portal effects take (#RRGGBB). Takes effect after a game restart."));
            Strength = cfg.Bind<float>(
                "Portals", "SwirlStrength", 2f, new ConfigDescription(EternalLocalization.ConfigText("How strong the Swirl colour is (1 = soft, 3 = very strong): more colour and brighter. Applies at once."), new AcceptableValueRange<float>(1f, 3f)));
            Glow = cfg.Bind<float>("Portals", "SwirlGlow", 1f, new ConfigDescription(EternalLocalization.ConfigText("How bright the Swirl's flames and ring are, apart from their colour (0.2 = faint, 1 = normal, 2 = very bright). Applies at once."), new AcceptableValueRange<float>(0.2f, 2f)));
            FrontColour = cfg.Bind<string>(
                "Portals", "EffectsColour", "Same", EternalLocalization.ConfigText("The colour (#RRGGBB) of the sparks and particles in front of the portal. Same = the portal's own colour (Sheet colour or Swirl colour). Applies at once."));
            Centre = cfg.Bind<float>("Portals", "SwirlCentre", 1f, new ConfigDescription(EternalLocalization.ConfigText("How big the dark cloud in the middle of the Swirl is (0 = none, 1 = normal, 2 = double). Applies at once."), new AcceptableValueRange<float>(0f, 2f)));
        }

        public static void Apply(Harmony h)
        {
            // If Awake cannot be found, nothing is patched and no recolour ever happens through
            // this path. The postfix is found by its name via reflection, so it must stay public
            // static and keep that name.
            MethodInfo awake = AccessTools.Method(typeof(ZNetScene), "Awake");
            if (awake != null)
                h.SafePatch(awake, null, new HarmonyMethod(typeof(PortalLook).GetMethod("ZNetAwakePostfix")) { priority = Priority.Last }, null);
        }

        /// <summary>
        /// Set when the postfix recoloured at least one prefab; it tells EnsureVanillaPrefabs there
        /// is something to undo.
        /// </summary>
        private static bool _prefabsRecoloured; // the world's portals' materials changed in place - must be restored
        /// <summary>
        /// Instance IDs of prefabs recoloured since the last EnsureVanillaPrefabs; they guard
        /// against shifting a prefab twice.
        /// </summary>
        private static readonly HashSet<int> _done = new HashSet<int>();
        public static void ZNetAwakePostfix(ZNetScene __instance)
        {
            // Snapshotting runs even when the look is off, so restore data exists whichever way
            // the settings later change.
            if (__instance == null) return;
            // remember the portal prefabs as the game made them (before any recolour) so the colours can be put back exactly
            foreach (GameObject pr in __instance.m_prefabs)
            {
                // The Contains check keeps repeated Awake calls from listing a prefab twice;
                // Snapshot also ignores a key it has already seen. Snapshot failures are
                // swallowed, which leaves that prefab without restore data.
                if (pr != null && pr.GetComponent<TeleportWorld>() != null && !_prefabList.Contains(pr))
                {
                    _prefabList.Add(pr);
                    try { Snapshot(pr); } catch { }
                }
            }
            if (!Active) return;
            // Must run before any copy is made, so stale copies from other settings are not
            // reused.
            TakeSettings();
            Color c;
            // The fallback is close to the default #8FD0FF, e.g. 0x8F/255 ≈ 0.56.
            if (!ColorUtility.TryParseHtmlString(CurColour ?? "", out c)) c = new Color(0.56f, 0.82f, 1f);
            // Only hue and saturation are passed on; each colour keeps its own brightness, worked
            // in Shift.
            float hue, sat, bri; Color.RGBToHSV(c, out hue, out sat, out bri);
            int done = 0;
            try
            {
                foreach (GameObject pr in __instance.m_prefabs)
                {
                    if (pr == null || pr.GetComponent<TeleportWorld>() == null) continue;
                    if (!_done.Add(pr.GetInstanceID())) continue; // already recoloured - a re-apply must not go from ice blue to ice blue of ice blue
                    Recolour(pr, hue, sat);
                    done++;
                }
                if (done > 0) _prefabsRecoloured = true;
                // The picture count is the number of entries in the ice texture cache, which may
                // include pictures from earlier recolours made under the same settings.
                if (done > 0) BrareViaPlugin.Log.LogInfo(string.Format("Portals: effects of {0} portal type(s) turned ice blue ({1}); {2} picture(s) recoloured.", done, CurColour, _iceTextures.Count));
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Portals: could not recolour the effects: " + e.Message); }
        }

        // Recolours one built portal in the world. When a setting changed since the last recolour,
        // the cached material and picture copies are dropped so they are rebuilt with the new values.
        internal static void RecolourLive(UnityEngine.GameObject portal)
        {
            try
            {
                // Built portals without a TeleportWorld, or any portal while the look is off, are
                // left alone.
                if (portal == null || !Active || portal.GetComponent<TeleportWorld>() == null) return;
                TakeSettings();
                Color c;
                if (!ColorUtility.TryParseHtmlString(CurColour ?? "", out c)) c = new Color(0.56f, 0.82f, 1f);
                float h, s, v; Color.RGBToHSV(c, out h, out s, out v);
                // Restoring first matters because Recolour shifts whatever colours it finds;
                // starting from already shifted colours would compound the shift.
                Restore(portal); // from the snapshot: a portal built from a recoloured prefab is already ice blue
                Recolour(portal, h, s);
                // Logged only on the first live recolour of the session.
                if (!_liveLogged) { _liveLogged = true; BrareViaPlugin.Log.LogInfo("Portals: a built portal's effects were recoloured again in the world (" + CurColour + ")."); }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Portals: live recolour failed: " + e.Message); }
        }
        private static bool _liveLogged;

        // Notes the settings a recolour uses. When one changed since the cached copies were made,
        // or the prefabs were restored since, the copies are dropped so they are built afresh.
        private static void TakeSettings()
        {
            // Exact float comparison works because S and G are clamped config values. On the first
            // call, a null _appliedColour always differs, so the caches start empty.
            if (_appliedColour != CurColour || _appliedStrength != S || _appliedGlow != G || _appliedFront != CurFront)
            {
                _appliedColour = CurColour; _appliedStrength = S; _appliedGlow = G; _appliedFront = CurFront;
                // _icedFrom is not cleared, so copies made under old settings still map back to
                // their source materials in UnIce and Copies.
                _copies.Clear(); _glowCopies.Clear(); _iceTextures.Clear();
            }
        }

        /// <summary>
        /// Strips "(Clone)" so a built portal finds its prefab's snapshot, e.g.
        /// "portal_wood(Clone)" becomes "portal_wood".
        /// </summary>
        private static string Key(GameObject go) { return (go.name ?? "").Replace("(Clone)", "").Trim(); }
        /// <summary>
        /// Walks from the child up to root, prefixing each step with its sibling index so
        /// same-named siblings stay apart. For example, root → Effects (index 2) → Sparks (index 0)
        /// gives "/2Effects/0Sparks", and root itself gives "".
        /// </summary>
        private static string PathOf(Transform t, Transform root)
        {
            StringBuilder sb = new StringBuilder();
            while (t != null && t != root) { sb.Insert(0, "/" + t.GetSiblingIndex() + t.name); t = t.parent; }
            return sb.ToString();
        }
        /// <summary>
        /// The enabled flags let Restore write back only the modules that were on when the snapshot
        /// was taken.
        /// </summary>
        private struct PsRec { public ParticleSystem.MinMaxGradient Start, Col, Spd; public bool ColOn, SpdOn; }
        /// <summary>
        /// Outer key is the prefab Key; inner key is the PathOf path of each particle system, light
        /// or field under it.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, PsRec>> _psSnap = new Dictionary<string, Dictionary<string, PsRec>>();
        private static readonly Dictionary<string, Dictionary<string, Color>> _lightSnap = new Dictionary<string, Dictionary<string, Color>>();
        private static readonly Dictionary<string, Dictionary<string, Color>> _twSnap = new Dictionary<string, Dictionary<string, Color>>();
        private static readonly List<GameObject> _prefabList = new List<GameObject>();
        /// <summary>
        /// Both spellings are listed; whichever one TeleportWorld lacks is skipped through
        /// FieldExists.
        /// </summary>
        private static readonly string[] TwColourFields = new[] { "m_colorTargetfound", "m_colorUnconnected", "m_colorTargetFound" };
        private static void Snapshot(GameObject prefab)
        {
            string key = Key(prefab);
            // The first snapshot for a key is kept, and since the postfix snapshots before
            // recolouring, it holds the game's own colours.
            if (_psSnap.ContainsKey(key)) return;
            Dictionary<string, PsRec> ps = new Dictionary<string, PsRec>();
            Dictionary<string, Color> lights = new Dictionary<string, Color>(), tws = new Dictionary<string, Color>();
            foreach (ParticleSystem p in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                var mm = p.main; var col = p.colorOverLifetime; var spd = p.colorBySpeed;
                ps[PathOf(p.transform, prefab.transform)] = new PsRec { Start = mm.startColor, ColOn = col.enabled, Col = col.color, SpdOn = spd.enabled, Spd = spd.color };
            }
            foreach (Light l in prefab.GetComponentsInChildren<Light>(true)) lights[PathOf(l.transform, prefab.transform)] = l.color;
            Traverse tw = Traverse.Create(prefab.GetComponent<TeleportWorld>());
            // Only fields that exist and hold a Color are stored.
            foreach (string f in TwColourFields) if (tw.Field(f).FieldExists()) { object v = tw.Field(f).GetValue(); if (v is Color) tws[f] = (Color)v; }
            _psSnap[key] = ps; _lightSnap[key] = lights; _twSnap[key] = tws;
        }
        // a shared/readonly material object may itself have been REPLACED ('* (ice)' copy) - always work out
        // what is really on the object before deciding whether to write it back.
        private static Material UnIce(Material m) { if (m == null) return null; Material o; if (_icedFrom.TryGetValue(m, out o)) return o; int i = m.name.IndexOf(" (ice)", System.StringComparison.Ordinal); if (i < 0) return m; string nm = m.name.Substring(0, i); foreach (Material k in _copies.Keys) if (k != null && k.name == nm) return k; foreach (Material k in _glowCopies.Keys) if (k != null && k.name == nm) return k; return m; }
        /// <summary>
        /// Runs each slot through the single-material UnIce above, which prefers the _icedFrom
        /// record and otherwise matches the stem of a " (ice)" name against cached sources. It
        /// returns a new array and sets changed only when some slot differs, so callers write back
        /// only when needed; a null array comes back with changed false.
        /// </summary>
        private static Material[] UnIce(Material[] a, out bool changed) { changed = false; if (a == null) return a; Material[] r = new Material[a.Length]; for (int i = 0; i < a.Length; i++) { r[i] = UnIce(a[i]); if (r[i] != a[i]) changed = true; } return r; }
        internal static void Restore(GameObject root)
        {
            try
            {
        if (root == null) return;
                string key = Key(root);
                Dictionary<string, PsRec> ps;
                // Without a snapshot for this key nothing is restored, materials included.
                if (!_psSnap.TryGetValue(key, out ps)) return;
                foreach (ParticleSystem p in root.GetComponentsInChildren<ParticleSystem>(true))
                {
                    PsRec rec;
                    // Colours come back only for paths found in the snapshot, but materials are
                    // still mapped back for every particle renderer below.
                    if (ps.TryGetValue(PathOf(p.transform, root.transform), out rec))
                    {
                        var mm = p.main; mm.startColor = rec.Start;
                        // A module that was off at snapshot time keeps its current colour; its
                        // enabled state is not touched.
                        if (rec.ColOn) { var col = p.colorOverLifetime; col.color = rec.Col; }
                        if (rec.SpdOn) { var spd = p.colorBySpeed; spd.color = rec.Spd; }
                    }
                    var pr = p.GetComponent<ParticleSystemRenderer>();
                    if (pr != null) { bool ch; Material[] mm2 = UnIce(pr.sharedMaterials, out ch); if (ch) pr.sharedMaterials = mm2; if (pr.trailMaterial != null) { Material t = UnIce(pr.trailMaterial); if (t != pr.trailMaterial) pr.trailMaterial = t; } }
                }
                Dictionary<string, Color> lights;
                if (_lightSnap.TryGetValue(key, out lights))
                    foreach (Light l in root.GetComponentsInChildren<Light>(true))
                    { Color lc; if (lights.TryGetValue(PathOf(l.transform, root.transform), out lc)) l.color = lc; }
                TeleportWorld tw = root.GetComponent<TeleportWorld>();
                Dictionary<string, Color> tws;
                if (tw != null && _twSnap.TryGetValue(key, out tws))
                {
                    Traverse t = Traverse.Create(tw);
                    // Writes the saved TeleportWorld colours back only where the field still
                    // exists.
                    foreach (KeyValuePair<string, Color> kv in tws) if (t.Field(kv.Key).FieldExists()) t.Field(kv.Key).SetValue(kv.Value);
                }
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                {
                    // These skips match Recolour's: particle renderers were handled above, and
                    // "eternal"-named renderers and sheet children were never recoloured.
                    if (r == null || r is ParticleSystemRenderer || r.name.ToLowerInvariant().StartsWith("eternal") || r.GetComponentInParent<PortalSheet>() != null) continue;
                    bool ch; Material[] mm = UnIce(r.sharedMaterials, out ch); if (ch) r.sharedMaterials = mm;
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Portals: back to the game's colours failed: " + e.Message); }
        }
        // The game's portal prefabs still hold the recoloured materials after a recolour; this puts every
        // remembered prefab back to the game's own colours and lets the next recolour start afresh.
        internal static void EnsureVanillaPrefabs()
        {
            // The flag is cleared before restoring, so a second call without a new recolour does
            // nothing.
            if (!_prefabsRecoloured) return;
            _prefabsRecoloured = false;
            foreach (GameObject pr in _prefabList) Restore(pr);
            // With _done empty, the next ZNetScene.Awake recolours the prefabs again. A null
            // _appliedColour makes that recolour, or the next RecolourLive, drop its caches.
            _done.Clear();
            _appliedColour = null;
        }
        /// <summary>
        /// The settings the current cached copies were built with; TakeSettings compares them
        /// against the live values.
        /// </summary>
        private static string _appliedColour;
        private static float _appliedStrength;
        private static float _appliedGlow;

        /// <summary>
        /// Target hue and saturation come from the caller; brightness comes from the colour itself,
        /// lifted by Strength.
        /// </summary>
        private static Color Shift(Color c, float hue, float sat)
        {
            float m = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            // Black, including HDR black, is returned unchanged, so a dark part never gains a
            // tint.
            if (m <= 0.0001f) return c; // stay black - no flash
            // HDR colours are scaled down into the 0–1 range for the HSV conversion and scaled
            // back afterwards. For example, (2, 1, 0.5) gives norm 2, s0 0.75 and v 1.
            float norm = m > 1f ? m : 1f;
            float h, s0, v, K = S - 1f;
            Color.RGBToHSV(new Color(c.r / norm, c.g / norm, c.b / norm, c.a), out h, out s0, out v);
            // Exact mode uses the target saturation, or 70% of it for near-grey colours. Otherwise
            // near-grey stays grey, and others get the target plus K·0.2. Tracing #8FD0FF (sat ≈
            // 0.44) at S = 2 gives 0.44 + 0.2 = 0.64.
            float newSat = _exact ? Mathf.Clamp01(s0 < 0.02f ? sat * 0.7f : sat) : (s0 < 0.04f ? s0 : Mathf.Clamp01(Mathf.Max(sat, Mathf.Min(s0, sat)) + K * 0.2f));
            // Brightness is lifted by K·0.25 but clamped to 1, so at S = 2, v = 0.9 becomes 1.
            Color n = Color.HSVToRGB(hue, newSat, Mathf.Clamp01(v * (1f + K * 0.25f)), true);
            // The extra lift can exceed 1 on purpose, since the HSV result is scaled back to HDR;
            // at S = 3 the boost is 1.3. Alpha is always kept.
            float boost = _noLift ? 1f : 1f + K * 0.15f;
            return new Color(n.r * norm * boost, n.g * norm * boost, n.b * norm * boost, c.a);
        }
        /// <summary>
        /// Builds a new Gradient with shifted colour keys, the same alpha keys and the same blend
        /// mode; a null gradient returns null.
        /// </summary>
        private static Gradient Shift(Gradient g, float hue, float sat)
        {
            if (g == null) return null;
            GradientColorKey[] keys = g.colorKeys;
            for (int i = 0; i < keys.Length; i++) keys[i].color = Shift(keys[i].color, hue, sat);
            Gradient ng = new Gradient { mode = g.mode };
            ng.SetKeys(keys, g.alphaKeys);
            return ng;
        }
        /// <summary>
        /// Each MinMaxGradient mode is rebuilt with its colours shifted.
        /// </summary>
        private static ParticleSystem.MinMaxGradient Shift(ParticleSystem.MinMaxGradient m, float hue, float sat)
        {
            switch (m.mode)
            {
                case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(Shift(m.color, hue, sat));
                case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(Shift(m.colorMin, hue, sat), Shift(m.colorMax, hue, sat));
                case ParticleSystemGradientMode.Gradient: return new ParticleSystem.MinMaxGradient(Shift(m.gradient, hue, sat));
                case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(Shift(m.gradientMin, hue, sat), Shift(m.gradientMax, hue, sat));
                // The gradient constructor yields Gradient mode, so RandomColor has to be set
                // again afterwards. Unknown modes are returned unchanged.
                case ParticleSystemGradientMode.RandomColor: return new ParticleSystem.MinMaxGradient(Shift(m.gradient, hue, sat)) { mode = ParticleSystemGradientMode.RandomColor };
                default: return m;
            }
        }
        /// <summary>
        /// Scales the swapped flame shader's tint: at S = 2 and G = 1 it is 0.92, and at S = 3 and
        /// G = 2 it is 2.08.
        /// </summary>
        private static float TintK { get { return (0.8f + (S - 1f) * 0.12f) * G; } }
        private static Shader _fallbackShader;
        /// <summary>
        /// Picks the first particle material with a _TintColor that is not a gradient-mapped
        /// shader. Once found, it stays for the whole session and later prefabs are not searched.
        /// </summary>
        private static void FindFallback(GameObject prefab)
        {
            if (_fallbackShader != null) return;
            foreach (ParticleSystemRenderer pr in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                foreach (Material m in pr.sharedMaterials)
                {
                    if (m == null || m.shader == null || !m.HasProperty("_TintColor")) continue;
                    string n = m.shader.name;
                    if (n.IndexOf("Gradient Mapped", StringComparison.OrdinalIgnoreCase) < 0) { _fallbackShader = m.shader; BrareViaPlugin.Log.LogInfo("Portals: flame colour shader: " + n); return; }
                }
        }
        /// <summary>
        /// hue and sat equal hue0 and sat0; the unsuffixed pair is used for the component colours,
        /// the model and other renderers.
        /// </summary>
        private static void Recolour(GameObject prefab, float hue0, float sat0)
        {
            float hue = hue0, sat = sat0;
            FindFallback(prefab); // first look for a usable colour shader anywhere in the prefab
            // the front of the portal (sparks and particles) takes the FrontColour; its colour stays exact.
            Color fc; if (!ColorUtility.TryParseHtmlString(CurFront, out fc)) fc = Color.HSVToRGB(hue0, sat0, 1f);
            float fh, fs, fv; Color.RGBToHSV(fc, out fh, out fs, out fv);
            foreach (ParticleSystem p in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                bool front = IsFront(p.name);
                // Front systems take the front hue and saturation; Swirl systems take the main
                // colour.
                float th = front ? fh : hue0, ts = front ? fs : sat0;
                _exact = front; // a hand-picked colour stays exact; the Swirl keeps its colour worked
                var main = p.main; main.startColor = Shift(main.startColor, th, ts);
                var col = p.colorOverLifetime; if (col.enabled) col.color = Shift(col.color, th, ts);
                var spd = p.colorBySpeed; if (spd.enabled) spd.color = Shift(spd.color, th, ts);
                var pr = p.GetComponent<ParticleSystemRenderer>();
                // Renderers get copies, never edited originals. A trail material goes through
                // Copies as a one-slot array.
                if (pr != null) { pr.sharedMaterials = Copies(pr.sharedMaterials, th, ts); if (pr.trailMaterial != null) pr.trailMaterial = Copies(new[] { pr.trailMaterial }, th, ts)[0]; }
            }
            // Reset before lights and renderers, so only particle systems are shifted in exact
            // mode.
            _exact = false;
            _noLift = true; // lights take the colour without the Strength brightness lift
            // Lights always take the main hue, not the front colour.
            foreach (Light l in prefab.GetComponentsInChildren<Light>(true)) l.color = Shift(l.color, hue0, sat0);
            _noLift = false;
            Traverse tw = Traverse.Create(prefab.GetComponent<TeleportWorld>());
            // These are the component's own colour fields; Snapshot stored them beforehand, so
            // Restore can put them back.
            foreach (string f in new[] { "m_colorTargetfound", "m_colorUnconnected", "m_colorTargetFound" })
            {
                if (tw.Field(f).FieldExists()) { object v = tw.Field(f).GetValue(); if (v is Color) tw.Field(f).SetValue(Shift((Color)v, hue, sat)); }
            }
            // The portal's model gets glow-only copies: only _EmissionColor and emission or glow
            // pictures change, so wood and stone keep their look.
            Renderer model = tw.Field("m_model").FieldExists() ? tw.Field("m_model").GetValue() as Renderer : null;
            if (model != null) model.sharedMaterials = Copies(model.sharedMaterials, hue, sat, true); // glow bands and ring only
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                if (r != null && !(r is ParticleSystemRenderer) && r != model)
                {
                    string nm = r.name.ToLowerInvariant();
                    // Substring match on the lower-cased name, so "Stone_base" or "frame_top" are
                    // skipped, as are names starting with "eternal".
                    if (nm.Contains("model") || nm.Contains("frame") || nm.Contains("wood") || nm.Contains("stone") || nm.Contains("base") || nm.StartsWith("eternal")) continue;
                    if (r.GetComponentInParent<PortalSheet>() != null) continue; // the sheet keeps its own colour
                    r.sharedMaterials = Copies(r.sharedMaterials, hue, sat);
                }
        }
        /// <summary>
        /// Fallback list for shaders that do not report these properties as colours or vectors.
        /// </summary>
        private static readonly string[] ColourProps = { "_Color", "_TintColor", "_EmissionColor", "_BaseColor" };
        /// <summary>
        /// Source material → ice copy. Copies hold the settings they were built with, until
        /// TakeSettings clears them.
        /// </summary>
        private static readonly Dictionary<Material, Material> _copies = new Dictionary<Material, Material>();
        /// <summary>
        /// Kept apart from _copies because the same source material gives a different copy in
        /// glow-only mode.
        /// </summary>
        private static readonly Dictionary<Material, Material> _glowCopies = new Dictionary<Material, Material>(); // colour-mapped particles: glow only
        /// <summary>
        /// Source picture → recoloured copy, shared by every material that uses the same picture.
        /// </summary>
        private static readonly Dictionary<Texture, Texture2D> _iceTextures = new Dictionary<Texture, Texture2D>();
        /// <summary>
        /// Picture names already warned about, so each warning appears once.
        /// </summary>
        private static readonly HashSet<string> _warned = new HashSet<string>();
        /// <summary>
        /// Material names already described in the log, plus the "noshader" marker for the
        /// missing-shader warning.
        /// </summary>
        private static readonly HashSet<string> _logged = new HashSet<string>();
        private static readonly Dictionary<Material, Material> _icedFrom = new Dictionary<Material, Material>(); // ice copy -> the original that was copied
        /// <summary>
        /// Decides from the property name alone whether a picture is recoloured.
        /// </summary>
        private static bool ColourTexture(string prop, bool glowOnly)
        {
            if (string.IsNullOrEmpty(prop)) return false;
            string p = prop.ToLowerInvariant();
            // detail maps, noise and bump data read as colour even when tagged sRGB - recolouring them is what
            // turns the model black, so they always pass through untouched.
            if (p.Contains("bump") || p.Contains("normal") || p.Contains("mask") || p.Contains("noise") || p.Contains("dissolve") || p.Contains("height") || p.Contains("occlusion") || p.Contains("metal") || p.Contains("detail")) return false;
            // In glow-only mode, only emission or glow pictures qualify.
            if (glowOnly) return p.Contains("emission") || p.Contains("emissive") || p.Contains("glow");
            // ramps and gradient lookups drive the Swirl's own colours, so they are recoloured too
            return p == "_maintex" || p.Contains("albedo") || p.Contains("basemap") || p.Contains("basecolor") || p.Contains("emission") || p.Contains("emissive") || p.Contains("glow") || p.Contains("tint") || p.Contains("ramp") || p.Contains("gradient");
        }
        /// <summary>
        /// Only hue is passed in, because each pixel keeps its own saturation and brightness.
        /// </summary>
        private static Texture IceTexture(Texture src, float hue)
        {
            if (!(src is Texture2D) || _noGpuCopy)
            {
                // Non-2D textures and the no-GPU case are warned about once per picture name and
                // passed through uncached.
                if (src != null && _warned.Add(src.name)) BrareViaPlugin.Log.LogWarning(string.Format("Portals: picture '{0}' ({1}) was not recoloured (not a plain 2D picture, or no graphics).", src.name, src.GetType().Name));
                return src;
            }
            Texture2D cached;
            if (_iceTextures.TryGetValue(src, out cached)) return cached;
            // A null graphics device means no copy can be drawn, so the flag stops every later
            // attempt.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) { _noGpuCopy = true; return src; }
            // copy the picture through the graphics card, then read it back and recolour every pixel
            int w = src.width, h = src.height;
            // Empty pictures, or pictures larger than 2048 on either side, are returned unchanged,
            // without a warning or caching.
            if (w <= 0 || h <= 0 || w > 2048 || h > 2048) return src;
            RenderTexture prev = RenderTexture.active;
            // Drawing into a render texture and reading it back works even when the source picture
            // is not CPU-readable.
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Texture2D tex;
            try
            {
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                tex = new Texture2D(w, h, TextureFormat.RGBA32, true, false);
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            }
            finally { RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt); }
            Color32[] px = tex.GetPixels32();
            for (int i = 0; i < px.Length; i++)
            {
                Color32 pc = px[i];
                int mx = Math.Max(pc.r, Math.Max(pc.g, pc.b)), mn = Math.Min(pc.r, Math.Min(pc.g, pc.b));
                // Skips black pixels and pixels whose channels differ by less than 6 of 255.
                if (mx == 0 || mx - mn < 6) continue; // transparent or grey
                float pH, pS, pV; Color.RGBToHSV(pc, out pH, out pS, out pV);
                float K = S - 1f;
                // each coloured pixel takes the new hue and keeps its own saturation and brightness, lifted with Strength
                Color32 n = (Color32)Color.HSVToRGB(hue, Mathf.Clamp01(pS * (1f + K * 0.4f) + K * 0.08f), Mathf.Clamp01(pV * (1f + K * 0.15f)));
                px[i] = new Color32(n.r, n.g, n.b, pc.a);
            }
            tex.SetPixels32(px);
            // Rebuilds mipmaps and drops the CPU-side copy, so the picture cannot be read or
            // edited afterwards.
            tex.Apply(true, true);
            tex.name = src.name + " (ice)";
            tex.wrapMode = src.wrapMode; tex.filterMode = src.filterMode; tex.anisoLevel = src.anisoLevel;
            // Keeps the copy alive when unused assets are unloaded, because it is only referenced
            // through this cache and the copied materials.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _iceTextures[src] = tex;
            return tex;
        }
        /// <summary>
        /// Returns a new array and never edits the slots of the array passed in. Null slots stay
        /// null, and copies come from _copies, or from _glowCopies when glowOnly, built once per
        /// source under the current settings.
        /// </summary>
        private static Material[] Copies(Material[] mats, float hue, float sat, bool glowOnly = false)
        {
            if (mats == null) return mats;
            Material[] outM = new Material[mats.Length];
            for (int i = 0; i < mats.Length; i++)
            {
                Material m = mats[i];
                if (m == null) { outM[i] = null; continue; }
                Material orig;
                // Without the _icedFrom step, a re-apply would copy an ice copy and shift the
                // colours twice.
                if (_icedFrom.TryGetValue(m, out orig)) m = orig; // never restructure an ice copy - only its source
                else if (m.name.Contains(" (ice)")) { outM[i] = m; continue; }
                Dictionary<Material, Material> pool = glowOnly ? _glowCopies : _copies;
                Material c;
                if (!pool.TryGetValue(m, out c))
                {
                    // The new material starts as a full copy of the source; only the copy is
                    // changed below.
                    c = new Material(m) { name = m.name + " (ice)" };
                    HashSet<string> done = new HashSet<string>();
                    // colour properties: mark as visited so the later pass does not touch them again
                    try
                    {
                        Shader sh = c.shader;
                        // In glow-only mode, only _EmissionColor among the colour properties is
                        // shifted.
                        for (int i2 = 0; sh != null && i2 < sh.GetPropertyCount(); i2++) if (sh.GetPropertyType(i2) == UnityEngine.Rendering.ShaderPropertyType.Color)
                        {
                            string pn = sh.GetPropertyName(i2);
                            if (!glowOnly || pn == "_EmissionColor") { c.SetColor(pn, Shift(c.GetColor(pn), hue, sat)); done.Add(pn); }
                        }
                    }
                    catch { }
                    // vector properties named as colours (e.g. _TintColor on some particle shaders)
                    try
                    {
                        Shader sh = c.shader;
                        for (int i2 = 0; sh != null && i2 < sh.GetPropertyCount(); i2++) if (sh.GetPropertyType(i2) == UnityEngine.Rendering.ShaderPropertyType.Vector)
                        {
                            string pn = sh.GetPropertyName(i2); string ln = pn.ToLowerInvariant();
                            // Vector properties count as colours only if their names contain
                            // colour, color or tint; glow-only mode skips them all.
                            if (glowOnly || !(ln.Contains("colour") || ln.Contains("color") || ln.Contains("tint"))) continue;
                            Vector4 v = c.GetVector(pn); c.SetColor(pn, Shift(new Color(v.x, v.y, v.z, v.w), hue, sat)); done.Add(pn);
                        }
                    }
                    catch { }
                    // the flames of a Swirl use a shader which colours through a gradient-mapping texture instead
                    // of any colour property - swap it for a stock additive shader tinted with the new colour
                    try
                    {
                        if (!glowOnly && c.shader != null && c.shader.name.IndexOf("Gradient Mapped", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Shader lookup order: legacy additive, then the older additive name,
                            // then the fallback shader found in the prefab.
                            Shader add = Shader.Find("Legacy Shaders/Particles/Additive");
                            if (add == null) add = Shader.Find("Particles/Additive");
                            if (add == null) add = _fallbackShader;
                            if (add == null && _logged.Add("noshader")) BrareViaPlugin.Log.LogWarning("Portals: no particle shader found to recolour the flames.");
                            if (add != null)
                            {
                                // The main picture is read before the swap and set again
                                // afterwards, so the flame picture stays on the material.
                                Texture tex = c.HasProperty("_MainTex") ? c.GetTexture("_MainTex") : null;
                                c.shader = add;
                                // _TintColor multiplies the texture output, so it must stay a muted tint
                                Color rgb = Color.HSVToRGB(hue, Mathf.Clamp01(sat), 1f);
                                // For #8FD0FF at S = 2 and G = 1, rgb ≈ (0.56, 0.82, 1) times 0.5
                                // × 0.92 gives a tint of about (0.26, 0.38, 0.46), with alpha 0.5.
                                if (c.HasProperty("_TintColor")) c.SetColor("_TintColor", new Color(rgb.r * 0.5f * TintK, rgb.g * 0.5f * TintK, rgb.b * 0.5f * TintK, 0.5f));
                                if (tex != null && c.HasProperty("_MainTex")) c.SetTexture("_MainTex", tex);
                                done.Add("(additive, tinted)");
                            }
                        }
                    }
                    catch { }
                    // any colour properties the shader did not advertise as colours
                    foreach (string prop in ColourProps) if (!done.Contains(prop)) { if (glowOnly && prop != "_EmissionColor") continue; if (c.HasProperty(prop)) c.SetColor(prop, Shift(c.GetColor(prop), hue, sat)); }
                    // Each source material name is described once; the logged pictures are those
                    // ColourTexture would accept, marked with *.
                    if (_logged.Add(m.name))
                    {
                        List<string> named = new List<string>(done);
                        List<string> texs = new List<string>();
                        try { foreach (string tp in c.GetTexturePropertyNames()) texs.Add(tp + (ColourTexture(tp, glowOnly) ? "*" : "")); } catch { }
                        BrareViaPlugin.Log.LogInfo("Portals: material '" + m.name + "' (" + (m.shader != null ? m.shader.name : "?") + "): colours " + string.Join("/", named.ToArray()) + "; pictures " + string.Join(", ", texs.ToArray()) + " (* = recoloured)");
                    }
                    // picture layers: every colour layer is recoloured as a copy - never changing the original the game's prefab uses.
                    // Normal maps, masks and noise are never touched (recolouring them is what blacks the model out).
                    try
                    {
                        // Each accepted picture goes through IceTexture and is set only when a
                        // different texture comes back, so passed-through pictures stay as they
                        // were.
                        foreach (string tp in c.GetTexturePropertyNames())
                        {
                            if (!ColourTexture(tp, glowOnly)) continue;
                            Texture tx = c.GetTexture(tp);
                            Texture ice = IceTexture(tx, hue);
                            if (ice != null && ice != tx) c.SetTexture(tp, ice);
                        }
                    }
                    catch (Exception te) { BrareViaPlugin.Log.LogWarning("Portals: picture of '" + m.name + "' could not be recoloured and was kept: " + te.Message); }
                    c.hideFlags = HideFlags.DontUnloadUnusedAsset; // kept when unused assets are unloaded
                    // The forward entry lets later calls reuse the copy; the reverse entry lets
                    // UnIce and Copies find the source again.
                    pool[m] = c;
                    _icedFrom[c] = m;
                }
                // Cached copies are reused as-is; they were built under the settings TakeSettings
                // last recorded.
                outM[i] = c;
            }
            return outM;
        }
    }
}
