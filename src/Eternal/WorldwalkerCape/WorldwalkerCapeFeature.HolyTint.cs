/*
 * Restyles the renderers and materials of a cape or hood hierarchy. It strips or recolours glowing
 * eye parts, makes eye materials tintable, builds whitened "holy" copies and applies a per-player
 * eye colour. Each change clones a material with new Material(m) and writes the clone back into
 * the renderer's slot array, so the source material keeps its look. Generated textures and holy
 * materials are cached by source instance ID, and TintHoly also records holy materials by source
 * material name, which ApplyHolyStyle later reads to swap slots on worn copies. Name suffixes such
 * as "_eyetint", "_blue" and "_holy" carry state between steps: TintHoly strips and re-appends
 * them, and ApplyEyeColor only touches renderers whose material ends in "_eyetint".
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Eternal.WorldwalkerCape
{
    internal static partial class WorldwalkerCapeFeature
    {
        /// <summary>
        /// Finds how a material glows. It takes the first texture property whose name contains
        /// "emis" or "glow" (ignoring case) and actually holds a texture, and the first of three
        /// emission colour properties brighter than 0.05 in its strongest channel. Returns true if
        /// either was found; the out values stay null or black for the part not found.
        /// </summary>
        private static bool GetGlow(Material m, out string texProp, out Texture tex, out string colProp, out Color col)
        {
            texProp = null;
            tex = null;
            colProp = null;
            col = Color.black;
            try
            {
                foreach (string prop in m.GetTexturePropertyNames())
                {
                    if (prop.IndexOf("emis", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        prop.IndexOf("glow", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Texture t = m.GetTexture(prop);
                        if (t != null) { texProp = prop; tex = t; break; }
                    }
                }
                string[] colourProps = { "_EmissionColor", "_EmissiveColor", "_GlowColor" };
                foreach (string p in colourProps)
                {
                    if (m.HasProperty(p))
                    {
                        Color c = m.GetColor(p);
                        // The 0.05 floor treats near-black emission as no glow: for example (0.04,
                        // 0.02, 0) is skipped and the next property name is tried.
                        if (c.maxColorComponent > 0.05f) { colProp = p; col = c; break; }
                    }
                }
            }
            catch { }
            // Any exception from the material queries is swallowed above, and whatever was found
            // before it is still returned.
            return tex != null || colProp != null;
        }

        /// <summary>
        /// True if "eye", "glow" or "void" appears, ignoring case, in the material name, the
        /// renderer's object name or its parent's name. A null material still lets the renderer and
        /// parent names decide; the renderer itself must not be null.
        /// </summary>
        private static bool IsEyeName(Material m, Renderer r)
        {
            string[] names = { "eye", "glow", "void" };
            foreach (string n in names)
            {
                if ((m != null && m.name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)
                    || r.name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0
                    || (r.transform.parent != null && r.transform.parent.name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Turns off the hood's glow. Renderers with an eye-like name are disabled outright, while
        /// glowing materials on other renderers are replaced by non-emissive clones. Every slot is
        /// also appended to one diagnostic log line.
        /// </summary>
        private static void RemoveHoodGlow(GameObject root)
        {
            int offChild = 0;
            int dimmed = 0;
            var sb = new StringBuilder("WorldwalkerCape: hood renderers:");
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                // sharedMaterials returns a copy of the slot array, so edits to mats only take
                // effect when the array is assigned back below.
                Material[] mats = r.sharedMaterials;
                bool any = false, eyeMesh = false, changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null) continue;
                    string tex;
                    Texture t;
                    string colProp;
                    Color col;
                    bool hasGlow = GetGlow(m, out tex, out t, out colProp, out col);
                    bool eye = IsEyeName(m, r);
                    sb.Append(" [" + r.name + "/" + m.name + (hasGlow ? " glow" : "")
                        + (eye ? " eye-name" : "") + "]");
                    // eyeMesh is set before the glow check, so a non-glowing material on an
                    // eye-named renderer still gets that whole renderer disabled.
                    if (eye) eyeMesh = true;
                    if (!hasGlow) continue;
                    any = true;
                    // A clone is edited instead of m so that other users of the same shared
                    // material keep their emission.
                    var clone = new Material(m) { name = m.name + "_noglow" };
                    // tex here is the property name found by GetGlow; clearing that slot removes
                    // the glow map.
                    if (tex != null) clone.SetTexture(tex, null);
                    string[] colourProps = { "_EmissionColor", "_EmissiveColor", "_GlowColor" };
                    foreach (string p in colourProps)
                        if (clone.HasProperty(p)) clone.SetColor(p, Color.black);
                    // Blackening the colours may leave the emission pass on; disabling the
                    // _EMISSION keyword also turns off that variant in shaders that compile one.
                    clone.DisableKeyword("_EMISSION");
                    mats[i] = clone;
                    changed = true;
                }
                if (changed) r.sharedMaterials = mats;
                // An eye renderer counts as switched off even if some of its slots were also
                // dimmed; a non-eye renderer with glow counts once toward dimmed, however many of
                // its slots were cloned.
                if (eyeMesh)
                {
                    r.enabled = false; offChild++;
                }
                else if (any) dimmed++;
            }
            _log?.LogInfo("WorldwalkerCape: hood glow removed (" + offChild + " part(s) switched off, " + dimmed + " material(s) dimmed). " + sb);
        }

        /// <summary>
        /// Copies any texture into a new readable RGBA32 texture with mipmaps and runs map on each
        /// pixel. The source is first drawn with Graphics.Blit into a temporary render texture, and
        /// ReadPixels then reads it back from the active render target, so the source itself does
        /// not need to be CPU-readable.
        /// </summary>
        private static Texture2D MapTexture(Texture src, string suffix, Func<Color32, Color32> map)
        {
            var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
            // The previous active render target is saved and restored in finally, so the caller's
            // rendering state is unchanged even if reading fails; the temporary texture is
            // released there too.
            var prev = RenderTexture.active;
            try
            {
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true);
                tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
                Color32[] px = tex.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                    px[i] = map(px[i]);
                tex.SetPixels32(px);
                // Apply(true, false) rebuilds the mipmaps from the mapped pixels and keeps the
                // texture readable.
                tex.Apply(true, false);
                tex.name = src.name + suffix;
                return tex;
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        /// <summary>
        /// Returns a grey copy of src, cached by its instance ID. A cached texture that has since
        /// been destroyed compares equal to null under Unity's overloaded operator and is rebuilt.
        /// </summary>
        private static Texture2D GrayTexture(Texture src)
        {
            int id = src.GetInstanceID();
            Texture2D cached;
            if (_grayTextures.TryGetValue(id, out cached) && cached != null) return cached;
            Texture2D tex = MapTexture(src, "_gray", p =>
            {
                // Uses the brightest channel rather than luminance, so saturated colours stay
                // bright: (200, 50, 10) becomes (200, 200, 200) with alpha kept.
                byte v = (byte)Mathf.Max(p.r, Mathf.Max(p.g, p.b));
                return new Color32(v, v, v, p.a);
            });
            _grayTextures[id] = tex;
            return tex;
        }

        /// <summary>
        /// Returns a warm off-white copy of src that keeps only its brightness pattern, cached by
        /// instance ID like GrayTexture.
        /// </summary>
        private static Texture2D HolyTexture(Texture src)
        {
            int id = src.GetInstanceID();
            Texture2D cached;
            if (_holyTextures.TryGetValue(id, out cached) && cached != null) return cached;
            Texture2D tex = MapTexture(src, "_holy", p =>
            {
                // Rec. 601 luma weights give lum in 0..1. v is then squeezed into 0.5..0.8, and
                // green and blue are scaled by 252 and 246 instead of 255. Because the byte casts
                // truncate, black gives (127, 126, 123), white gives (204, 201, 196) and pure red
                // gives (150, 148, 145).
                float lum = (0.299f * p.r + 0.587f * p.g + 0.114f * p.b) / 255f;
                float v = 0.5f + 0.3f * lum;
                return new Color32((byte)Mathf.Clamp(v * 255f, 0f, 255f), (byte)Mathf.Clamp(v * 252f, 0f, 255f), (byte)Mathf.Clamp(v * 246f, 0f, 255f), p.a);
            });
            _holyTextures[id] = tex;
            return tex;
        }

        /// <summary>
        /// Removes one trailing "_eyetint" or "_blue" marker, checked in that order and
        /// case-sensitively, and returns it through suffix, or "" when neither is present. For
        /// example "Hood_eyetint" gives "Hood" with suffix "_eyetint"; only one marker is removed.
        /// </summary>
        private static string StripEyeSuffix(string name, out string suffix)
        {
            string[] suffixes = { "_eyetint", "_blue" };
            foreach (string s in suffixes)
            {
                if (name.EndsWith(s, StringComparison.Ordinal))
                {
                    suffix = s;
                    return name.Substring(0, name.Length - s.Length);
                }
            }
            suffix = "";
            return name;
        }

        /// <summary>
        /// Applies the same name test as IsEyeName, but against a material name with its marker
        /// suffix stripped, so the check sees the name the material was cloned from.
        /// </summary>
        private static bool IsPureEyePart(string baseMaterialName, Renderer r)
        {
            string[] names = { "eye", "glow", "void" };
            foreach (string n in names)
            {
                if (baseMaterialName.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0
                    || r.name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0
                    || (r.transform.parent != null && r.transform.parent.name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a holy-white copy of every non-eye material in the hierarchy and records it in
        /// two lookups. One is keyed by source material instance ID, so each copy is built once;
        /// the other is keyed by source material name for ApplyHolyStyle. With replace false, the
        /// slots are left alone and only the lookups are filled.
        /// </summary>
        private static void TintHoly(GameObject root, bool replace = true)
        {
            int done = 0;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null) continue;
                    string suffix;
                    string baseName = StripEyeSuffix(m.name, out suffix);
                    // Eye parts keep their own material, so their colour or glow is not whitened.
                    if (IsPureEyePart(baseName, r)) continue;
                    string tex;
                    Texture t;
                    string colProp;
                    Color col;
                    // A material carrying an "_eyetint" or "_blue" marker counts as glowing
                    // without calling GetGlow, because those copies are only made from glowing or
                    // eye-named materials.
                    bool glowing = suffix.Length > 0 || GetGlow(m, out tex, out t, out colProp, out col);
                    int id = m.GetInstanceID();
                    Material holy;
                    if (!_holyMaterials.TryGetValue(id, out holy) || holy == null)
                    {
                        // The marker is re-appended after "_holy", so "Hood_eyetint" becomes
                        // "Hood_holy_eyetint". ApplyEyeColor can then still find the "_eyetint"
                        // ending and tell from "_holy" that the slot is whitened.
                        holy = new Material(m) { name = baseName + "_holy" + suffix };
                        try
                        {
                            if (holy.HasProperty("_MainTex") && holy.GetTexture("_MainTex") != null)
                                holy.SetTexture("_MainTex", HolyTexture(holy.GetTexture("_MainTex")));
                            if (holy.HasProperty("_Color"))
                                holy.SetColor("_Color", HolyColor(holy.GetColor("_Color").a));
                            // Materials that did not glow get a faint grey emission of 0.03 per
                            // channel with the _EMISSION keyword on; glowing ones keep their
                            // copied emission.
                            if (!glowing && holy.HasProperty("_EmissionColor"))
                            {
                                holy.SetColor("_EmissionColor", new Color(0.03f, 0.03f, 0.03f, 1f));
                                holy.EnableKeyword("_EMISSION");
                            }
                        }
                        catch (Exception e)
                        {
                            _log?.LogWarning("WorldwalkerCape: holy tint of material '" + m.name + "' failed: " + e.Message);
                        }
                        // If tinting throws partway, the warning is logged and the partly tinted
                        // copy is still cached and used, so that material is not retried on later
                        // calls.
                        _holyMaterials[id] = holy;
                    }
                    // Keyed by the current material name, which includes any marker, so
                    // ApplyHolyStyle matches worn slots that carry the same name.
                    _holyByName[m.name] = holy;
                    if (replace)
                    {
                        mats[i] = holy;
                        changed = true;
                    }
                    // done counts every processed slot, including when replace is false and
                    // nothing is swapped.
                    done++;
                }
                if (changed) r.sharedMaterials = mats;
            }
            _log?.LogInfo("WorldwalkerCape: holy white " + (replace ? "applied to " : "prepared for ") + done + " material slot(s).");
        }

        /// <summary>
        /// Writes one diagnostic line describing the equipped helmet object and, for each cape
        /// instance, its renderers: skinned or static, enabled, and first material. The helmet is
        /// read through the private field m_helmetItemInstance by reflection and is reported as
        /// none if that field is absent. Any exception is swallowed, so logging never interrupts
        /// the caller.
        /// </summary>
        private static void LogHeadPieces(VisEquipment ve, List<GameObject> instances)
        {
            try
            {
                var sb = new StringBuilder("WorldwalkerCape: head pieces. Helmet instance: ");
                FieldInfo f = AccessTools.Field(typeof(VisEquipment), "m_helmetItemInstance");
                var helmet = f != null ? f.GetValue(ve) as GameObject : null;
                if (helmet == null) sb.Append("none");
                else
                {
                    sb.Append("'" + helmet.name + "' active=" + helmet.activeSelf);
                    foreach (Renderer r in helmet.GetComponentsInChildren<Renderer>(true))
                        sb.Append(" [" + r.name + " on=" + r.enabled + "]");
                }
                sb.Append(". Cape instances:");
                foreach (GameObject go in instances)
                {
                    if (go == null) continue;
                    sb.Append(" {" + go.name + " parent=" + (go.transform.parent != null ? go.transform.parent.name : "none") + ":");
                    foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                    {
                        Material[] mt = r.sharedMaterials;
                        sb.Append(" [" + r.name + (r is SkinnedMeshRenderer ? " skinned" : " static") + " on=" + r.enabled + " mat=" + (mt.Length > 0 && mt[0] != null ? mt[0].name : "-") + "]");
                    }
                    sb.Append("}");
                }
                _log?.LogInfo(sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// The material slots of a worn instance are copies, not our prefab's
        /// material objects, so they are matched by the source material name
        /// they were cloned from.
        /// </summary>
        private static void ApplyHolyStyle(List<GameObject> instances)
        {
            int replaced = 0;
            foreach (GameObject go in instances)
            {
                if (go == null) continue;
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                {
                    Material[] mats = r.sharedMaterials;
                    bool any = false;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        if (mats[i] == null) continue;
                        string name = mats[i].name;
                        // Unity appends " (Instance)" to the per-renderer copies it makes of a
                        // material. Cutting at that marker, so that "Cape (Instance)" becomes
                        // "Cape", restores the source name TintHoly used as the key. A marker at
                        // position 0 is not cut.
                        int inst = name.IndexOf(" (Instance)", StringComparison.Ordinal);
                        if (inst > 0) name = name.Substring(0, inst);
                        Material holy;
                        // Slots with no recorded holy material, or whose holy copy was destroyed,
                        // are left untouched.
                        if (_holyByName.TryGetValue(name, out holy) && holy != null)
                        {
                            mats[i] = holy;
                            any = true;
                            replaced++;
                        }
                    }
                    if (any) r.sharedMaterials = mats;
                }
            }
            _log?.LogInfo("WorldwalkerCape: holy style applied to " + replaced + " material slot(s).");
        }

        /// <summary>
        /// Returns a new sprite whose pixels map the icon's brightness to warm off-white, with
        /// alpha kept. On any failure, or if ReadSprite gives null, the original icon is returned.
        /// </summary>
        private static Sprite WhitenSprite(Sprite icon)
        {
            try
            {
                Texture2D src = ReadSprite(icon);
                if (src == null) return icon;
                Color32[] px = src.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                {
                    float lum = (0.299f * px[i].r + 0.587f * px[i].g + 0.114f * px[i].b) / 255f;
                    // This is a lighter range than in HolyTexture: v runs from 0.58 to 0.9, so
                    // black becomes (147, 146, 142) and white becomes (229, 226, 221).
                    float v = 0.58f + 0.32f * lum;
                    px[i] = new Color32((byte)Mathf.Clamp(v * 255f, 0f, 255f), (byte)Mathf.Clamp(v * 252f, 0f, 255f), (byte)Mathf.Clamp(v * 246f, 0f, 255f), px[i].a);
                }
                src.SetPixels32(px);
                src.Apply(false, false);
                src.name = "Eternal_WorldwalkerCape_HolyIcon";
                // The new sprite covers the whole texture, with a centred pivot and 100 pixels per
                // unit.
                return Sprite.Create(src, new Rect(0, 0, src.width, src.height), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e) { _log?.LogWarning("WorldwalkerCape: holy icon failed: " + e.Message); return icon; }
        }

        /// <summary>
        /// Replaces each glowing or eye-named material with a neutral copy marked "_eyetint", so a
        /// colour set later on each renderer decides the hue. Materials already ending in
        /// "_eyetint" are skipped, so running this twice does not stack copies.
        /// </summary>
        private static void MakeEyesTintable(GameObject root)
        {
            int done = 0;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null) continue;
                    if (m.name.EndsWith("_eyetint")) continue;
                    string tex;
                    Texture t;
                    string colProp;
                    Color col;
                    bool hasGlow = GetGlow(m, out tex, out t, out colProp, out col);
                    bool eye = IsEyeName(m, r);
                    if (!hasGlow && !eye) continue;
                    var clone = new Material(m) { name = m.name + "_eyetint" };
                    // The glow map is swapped for its grey version so the tint colour is not mixed
                    // with the original hue.
                    if (tex != null && t != null) clone.SetTexture(tex, GrayTexture(t));
                    if (colProp != null)
                    {
                        // Above 1 so the glow still blooms, gently; the per-player
                        // Eyecolor will replace this value entirely.
                        float boost = Mathf.Max(1f, col.maxColorComponent);
                        clone.SetColor(colProp, new Color(boost, boost, boost, 1f));
                    }
                    if (eye)
                    {
                        // Eye-named parts also get a white base colour and a grey main texture, so
                        // their base does not keep the old hue either.
                        if (clone.HasProperty("_Color")) clone.SetColor("_Color", Color.white);
                        if (clone.mainTexture != null) clone.mainTexture = GrayTexture(clone.mainTexture);
                    }
                    mats[i] = clone;
                    changed = true;
                    done++;
                }
                if (changed) r.sharedMaterials = mats;
            }
            _log?.LogInfo("WorldwalkerCape: " + done + " hood eye material(s) made tintable.");
        }

        /// <summary>
        /// Resolves the eye colour in this order: a colour pinned in the settings text; then the
        /// first field or property with "eye" in its name, holding a colour-like value, on scripts
        /// of this object and of its owning Player; then saved vectors on the network object under
        /// several key spellings; and finally a fixed blue. source names where the colour came
        /// from, for the log.
        /// </summary>
        private static Color GetPlayerEyeColor(VisEquipment ve, out string source)
        {
            source = "setting";
            // A leading '#' in the setting is optional; an empty or unparsable value falls through
            // to the lookups below.
            string pinned = EyeColorText.TrimStart('#');
            Color parsed;
            if (pinned.Length > 0 && ColorUtility.TryParseHtmlString("#" + pinned, out parsed))
                return parsed;

            try
            {
                var scripts = new List<Component>();
                if (ve != null)
                {
                    scripts.AddRange(ve.GetComponents<MonoBehaviour>());
                    var player = ve.GetComponentInParent<Player>();
                    if (player != null) scripts.AddRange(player.GetComponents<MonoBehaviour>());
                }
                foreach (Component c in scripts)
                {
                    if (c == null) continue;
                    Type type = c.GetType();
                    // Fields are scanned before properties on each script and the first match
                    // wins, so the order GetComponents returns decides between several candidates.
                    foreach (FieldInfo f in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    {
                        Color col;
                        if (f.Name.IndexOf("eye", StringComparison.OrdinalIgnoreCase) >= 0
                            && TryAsColor(f.GetValue(c), out col))
                        { source = type.Name + "." + f.Name; return col; }
                    }
                    foreach (PropertyInfo p in type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    {
                        if (p.Name.IndexOf("eye", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // Write-only and indexed properties are skipped because they cannot be
                        // read without arguments; a getter that throws is ignored.
                        if (!p.CanRead || p.GetIndexParameters().Length != 0) continue;
                        object v = null;
                        try { v = p.GetValue(c, null); } catch { }
                        Color col;
                        if (TryAsColor(v, out col)) { source = type.Name + "." + p.Name; return col; }
                    }
                }

                ZDO z = ve != null ? ve.GetComponentInParent<ZNetView>()?.GetZDO() : null;
                if (z != null)
                {
                    string[] keys = { "EyeColor", "eyeColor", "eye_color", "EyeColour", "PlayerEyeColor" };
                    foreach (string k in keys)
                    {
                        // (-9, -9, -9) is a sentinel default, so any x above -8 is taken to mean
                        // the key holds a value.
                        Vector3 v = z.GetVec3(k, new Vector3(-9, -9, -9));
                        if (v.x > -8f) { source = "saved value '" + k + "'"; return new Color(v.x, v.y, v.z, 1f); }
                    }
                }
            }
            catch (Exception er) { _log?.LogWarning("WorldwalkerCape: eye colour lookup failed: " + er.Message); }
            // Reached when nothing matched or a lookup threw; the result is light blue (0.35,
            // 0.65, 1).
            source = "none found (blue)";
            return new Color(0.35f, 0.65f, 1f, 1f);
        }

        /// <summary>
        /// Accepts Color, Color32 (converted to 0..1 floats), and Vector3 or Vector4 read as RGB
        /// with alpha forced to 1. Anything else, including null, gives false with c left white.
        /// </summary>
        private static bool TryAsColor(object v, out Color c)
        {
            c = Color.white;
            if (v is Color) { c = (Color)v; return true; }
            if (v is Color32) { c = (Color32)v; return true; }
            if (v is Vector3) { var vv = (Vector3)v; c = new Color(vv.x, vv.y, vv.z, 1f); return true; }
            if (v is Vector4) { var vv = (Vector4)v; c = new Color(vv.x, vv.y, vv.z, 1f); return true; }
            return false;
        }

        private static void ApplyEyeColor(VisEquipment ve, List<GameObject> instances)
        {
            // Only runs when the HoodEyes setting is "Player" in any case. Each renderer that has
            // an "_eyetint" material is tinted through a MaterialPropertyBlock, so the shared
            // materials stay unchanged and each renderer can differ.
            if (!string.Equals(HoodEyes, "Player", StringComparison.OrdinalIgnoreCase)) return;
            Color eye = GetPlayerEyeColor(ve, out string source);
            // Doubling lets the emission exceed 1, so the fallback blue (0.35, 0.65, 1) becomes
            // (0.7, 1.3, 2).
            var glow = new Color(eye.r * 2f, eye.g * 2f, eye.b * 2f, 1f);
            var block = new MaterialPropertyBlock();
            int objs = 0;
            foreach (GameObject go in instances)
            {
                if (go == null) continue;
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                {
                    bool tintable = false, holy = false;
                    foreach (Material m in r.sharedMaterials)
                        if (m != null && m.name.EndsWith("_eyetint"))
                        { tintable = true; holy = m.name.Contains("_holy"); break; }
                    if (!tintable) continue;
                    // Reading the renderer's current block first keeps any other overrides already
                    // set on it.
                    r.GetPropertyBlock(block);
                    // All three emission property names that GetGlow looks for are set, so
                    // whichever one the shader reads gets the colour.
                    block.SetColor("_EmissionColor", glow);
                    block.SetColor("_EmissiveColor", glow);
                    block.SetColor("_GlowColor", glow);
                    // Whitened slots keep the holy base colour, so only their glow takes the eye
                    // hue; other slots take the eye colour as their base too. The first "_eyetint"
                    // material on the renderer decides which case applies.
                    if (holy) block.SetColor("_Color", HolyColor(1f));
                    else block.SetColor("_Color", eye);
                    r.SetPropertyBlock(block);
                    objs++;
                }
            }
            // The colour and its source are logged only on the first call.
            if (!_eyeSourceLogged)
            {
                _eyeSourceLogged = true;
                _log?.LogInfo("WorldwalkerCape: eye colour " + eye + " from " + source + "; applied to " + objs + " renderer(s).");
            }
        }

        /// <summary>
        /// Clones each glowing or eye-named material as "_blue", with red and blue swapped in its
        /// glow map and glow colour, and for eye-named parts also in the base colour and main
        /// texture. Unlike MakeEyesTintable, it does not skip materials that are already marked.
        /// </summary>
        private static void RecolorEyesBlue(GameObject root)
        {
            int done = 0;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null) continue;
                    string tex;
                    Texture t;
                    string colProp;
                    Color col;
                    bool hasGlow = GetGlow(m, out tex, out t, out colProp, out col);
                    bool eye = IsEyeName(m, r);
                    if (!hasGlow && !eye) continue;
                    var clone = new Material(m) { name = m.name + "_blue" };
                    if (tex != null) clone.SetTexture(tex, SwapRedBlue(t));
                    // A red glow of (1, 0.1, 0) becomes (0, 0.1, 1); green and alpha are kept.
                    if (colProp != null) clone.SetColor(colProp, new Color(col.b, col.g, col.r, col.a));
                    if (eye)
                    {
                        if (clone.HasProperty("_Color")) { Color c = clone.GetColor("_Color"); clone.SetColor("_Color", new Color(c.b, c.g, c.r, c.a)); }
                        Texture mt = clone.mainTexture;
                        if (mt != null) clone.mainTexture = SwapRedBlue(mt);
                    }
                    mats[i] = clone;
                    changed = true; done++;
                }
                if (changed) r.sharedMaterials = mats;
            }
            _log?.LogInfo("WorldwalkerCape: recoloured " + done + " hood material(s) from red to blue.");
        }

        /// <summary>
        /// Returns a copy of src with red and blue exchanged in every pixel, cached by instance ID,
        /// or null for a null source. It reads the pixels through a temporary render texture as
        /// MapTexture does, so unreadable sources work too.
        /// </summary>
        private static Texture2D SwapRedBlue(Texture src)
        {
            if (src == null) return null;
            int id = src.GetInstanceID();
            Texture2D cached;
            if (_swappedTextures.TryGetValue(id, out cached) && cached != null) return cached;
            var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
            var prev = RenderTexture.active;
            try
            {
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true);
                tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
                Color32[] px = tex.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                {
                    // A pixel of (200, 30, 10) becomes (10, 30, 200); green and alpha are
                    // untouched.
                    byte rr = px[i].r;
                    px[i].r = px[i].b;
                    px[i].b = rr;
                }
                tex.SetPixels32(px);
                tex.Apply(true, false);
                tex.name = src.name + "_blue";
                _swappedTextures[id] = tex;
                return tex;
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }
    }
}
