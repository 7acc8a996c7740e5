/*
 * Adds two new staff items to the game by cloning existing staff prefabs, then registers them and
 * a workbench recipe for each in the game's prefab and item databases. Init must run first: it
 * binds the configuration and installs Harmony postfixes on ZNetScene.Awake, ObjectDB.Awake and
 * ObjectDB.CopyOtherDB, and each hook returns early while the settings are unbound or disabled.
 * Each hook calls Build, which clones the sources once into an inactive, persistent holder, edits
 * the clones' shared item data, and darkens wood-coloured texels in their icons and model
 * textures. The hooks then add the cached clones to the scene or database without creating
 * duplicates. FireCastMul, EitrBonus, TapOn and TapSeconds expose per-player values derived from
 * the same settings and from the item in the right hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Eternal.EarlyStaffs
{
    /// <summary>
    /// Two more staves of the young mage: the Skull Summoner (the Dead Raiser's clone)
    /// and the Staff of Fire (the Staff of Embers' clone), with configurable early-game
    /// recipes and darkened wood. Injects them into ZNetScene and ObjectDB.
    /// </summary>
    internal static class EarlyStaffsFeature
    {
        /// <summary>
        /// These prefab names are what FireCastMul and EitrBonus compare against m_dropPrefab.name.
        /// Their "Eternal_" prefix also makes FindByDisplayName skip the clones.
        /// </summary>
        internal const string SkullName = "Eternal_SkullSummoner";
        internal const string FireName = "Eternal_StaffFire";

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<string> _skullRecipe;
        private static ConfigEntry<string> _fireRecipe;
        private static ConfigEntry<float> _fireDamage;
        private static ConfigEntry<float> _firePerLevel;
        private static ConfigEntry<float> _eitrBonus;
        private static ConfigEntry<float> _fireCastSpeed;
        private static ConfigEntry<float> _fireProjSpeed;
        private static ConfigEntry<float> _skullEitr;
        private static ConfigEntry<bool> _oneHanded;
        private static ConfigEntry<bool> _tapOn;
        private static ConfigEntry<float> _tapSeconds;
        /// <summary>
        /// This is false until Init has bound both settings, and it is also false while the feature
        /// as a whole is disabled.
        /// </summary>
        internal static bool TapOn => _tapOn != null && _tapOn.Value && _enabled != null && _enabled.Value;
        /// <summary>
        /// Before Init runs, this falls back to 0.2 seconds, which matches the configured default.
        /// </summary>
        internal static float TapSeconds => _tapSeconds == null ? 0.2f : _tapSeconds.Value;
        /// <summary>
        /// The holder is the inactive parent of both clones. While it exists, the clones stay
        /// inactive and outside any scene.
        /// </summary>
        private static GameObject _holder;
        private static GameObject _skull;
        private static GameObject _fire;
        /// <summary>
        /// This is the ObjectDB being filled by the current hook. Lookups prefer it over
        /// ObjectDB.instance, so they search the database that receives the items.
        /// </summary>
        private static ObjectDB _buildDb;

        // darkened textures by key
        private static readonly Dictionary<string, Texture2D> _texCache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// This is a reflection handle to the protected right-hand slot. If it is null, RightItem
        /// returns null, and both per-player bonuses fall back to their neutral values.
        /// </summary>
        private static readonly FieldInfo _rightItemF = AccessTools.Field(typeof(Humanoid), "m_rightItem");

        internal static void Init(Harmony harmony, ManualLogSource log, ConfigFile cfg)
        {
            _log = log;
            _enabled = cfg.Bind("EarlyStaffs", "Enabled", true,
                "Adds the Skull Summoner (a copy of the Dead Raiser) and the Staff of Fire (a copy of the Staff of Embers) with early-game recipes and dark wood.");
            _skullRecipe = cfg.Bind("EarlyStaffs", "SkullSummonerRecipe", "Wood:8,BoneFragments:10,Resin:4,AncientSeed:2",
                "Materials of the Skull Summoner as Item:Amount, separated by commas (workbench, level 2). Names are item prefab names.");
            _fireRecipe = cfg.Bind("EarlyStaffs", "StaffOfFireRecipe", "Wood:8:4,Resin:6:2,GreydwarfEye:4:2,Amber:3:1",
                "Materials of the Staff of Fire as Item:Amount:ExtraPerUpgrade, separated by commas (workbench, level 2; upgrades need a higher workbench). Names are item prefab names.");
            // A stored value that still equals the earlier default string is replaced by the
            // current default, which adds per-upgrade amounts. Any value the user typed is kept.
            if (_fireRecipe.Value == "Wood:8,Resin:6,GreydwarfEye:4,Amber:3") // the old default
            {
                _fireRecipe.Value = (string)_fireRecipe.DefaultValue;
            }
            _fireDamage = cfg.Bind("EarlyStaffs", "StaffOfFireDamage", 18f,
                new ConfigDescription("Fire damage of the Staff of Fire, about that of a Meadows weapon (a club is 20, a flint spear 22, a wooden bow arrow about 14). The Staff of Embers itself is left as the game made it.",
                    new AcceptableValueRange<float>(1f, 200f)));
            _firePerLevel = cfg.Bind("EarlyStaffs", "StaffOfFireDamagePerUpgrade", 31.7f,
                new ConfigDescription("Fire damage added by each upgrade of the Staff of Fire (4 qualities). 31.7 takes it from 18 to about 113 at the top, the level of a maxed Blackmetal Sword from the Plains.",
                    new AcceptableValueRange<float>(0f, 50f)));
            // This does the same for the per-upgrade damage: a stored 8 becomes the current
            // default of 31.7.
            if (Mathf.Approximately(_firePerLevel.Value, 8f)) // the old default
            {
                _firePerLevel.Value = (float)_firePerLevel.DefaultValue;
            }
            _fireCastSpeed = cfg.Bind("EarlyStaffs", "FireCastSpeed", 2f,
                new ConfigDescription("How much faster the Staff of Fire casts (2 = twice as fast, 1 = like the Staff of Embers). Takes effect for your own casts.",
                    new AcceptableValueRange<float>(1f, 4f)));
            _fireProjSpeed = cfg.Bind("EarlyStaffs", "FireProjectileSpeed", 2f,
                new ConfigDescription("How much faster the Staff of Fire's fireball flies (2 = 100% faster, 1 = like the Staff of Embers). Takes effect after a restart.",
                    new AcceptableValueRange<float>(1f, 5f)));
            _tapOn = cfg.Bind("EarlyStaffs", "TapToSummon", true,
                "While a Skull Summoner is in either hand, a quick tap of Block (right mouse button) raises skeletons (with the summon animation, same rules as the summon key: Bone Fragments, tier limit); holding Block blocks as usual. Because of this, Block starts a moment later while you hold a Skull Summoner.");
            _tapSeconds = cfg.Bind("EarlyStaffs", "TapSeconds", 0.2f,
                new ConfigDescription("How long Block can be held and still count as a tap (seconds). Holding it longer blocks.",
                    new AcceptableValueRange<float>(0.1f, 0.5f)));
            _oneHanded = cfg.Bind("EarlyStaffs", "OneHanded", true,
                "The Skull Summoner and the Staff of Fire are held in one hand, so you can hold the Staff of Fire in one hand and the Skull Summoner in the other (equip one, then the other: the second goes to the free hand), or hold either with a shield. Off: two-handed like the Dead Raiser and the Staff of Embers. Takes effect after a restart.");
            _skullEitr = cfg.Bind("EarlyStaffs", "SkullSummonerEitr", 20f,
                new ConfigDescription("Eitr one cast of the Skull Summoner costs (the Dead Raiser it is copied from costs more). It is only ever lowered to this, never raised. 0 = leave as the Dead Raiser. Takes effect after a restart.",
                    new AcceptableValueRange<float>(0f, 100f)));
            _eitrBonus = cfg.Bind("EarlyStaffs", "EitrBonus", 40f,
                new ConfigDescription("Maximum Eitr you get while holding the Skull Summoner or the Staff of Fire, so a young mage can cast before Mistlands (the game gives Eitr only from Mistlands food). Adds to the Mage tree's Eitr. 0 = none.",
                    new AcceptableValueRange<float>(0f, 500f)));

            // Each hook is patched only if its target method is found. All three are postfixes, so
            // they run after the game's own method has filled the scene or database.
            try
            {
                MethodInfo m = AccessTools.Method(typeof(ZNetScene), "Awake");
                if (m != null)
                {
                    harmony.Patch(m, null, new HarmonyMethod(typeof(EarlyStaffsFeature), nameof(OnZNetSceneAwake)), null, null);
                }
                MethodInfo m2 = AccessTools.Method(typeof(ObjectDB), "Awake");
                if (m2 != null)
                {
                    harmony.Patch(m2, null, new HarmonyMethod(typeof(EarlyStaffsFeature), nameof(OnObjectDBAwake)), null, null);
                }
                // A database filled by copying another one gets the same postfix, so it also
                // receives the items and the recipes.
                MethodInfo m3 = AccessTools.Method(typeof(ObjectDB), "CopyOtherDB");
                if (m3 != null)
                {
                    harmony.Patch(m3, null, new HarmonyMethod(typeof(EarlyStaffsFeature), nameof(OnObjectDBAwake)), null, null);
                }
            }
            catch (Exception e)
            {
                _log?.LogError("EarlyStaffs: hooks failed: " + e);
            }
        }

        private static ItemDrop.ItemData RightItem(Player p)
        {
            return p != null && _rightItemF != null ? _rightItemF.GetValue(p) as ItemDrop.ItemData : null;
        }

        /// <summary>Casting-speed multiplier for this cast (only the Staff of Fire is faster, only for our own casts).</summary>
        internal static float FireCastMul(Player p)
        {
            try
            {
                // Values up to 1.001 count as no speed-up. Only the local player is sped up, which
                // keeps remote players at the normal speed.
                if (_fireCastSpeed == null || _fireCastSpeed.Value <= 1.001f || !_enabled.Value || p == null || p != Player.m_localPlayer)
                {
                    return 1f;
                }
                ItemDrop.ItemData it = RightItem(p);
                // Only the item in the right hand is checked. For example, with FireCastSpeed 2, a
                // Staff of Fire there gives 2, while a Skull Summoner gives 1. Any exception also
                // yields the neutral 1.
                return it != null && it.m_dropPrefab != null && it.m_dropPrefab.name == FireName ? _fireCastSpeed.Value : 1f;
            }
            catch { return 1f; }
        }

        /// <summary>Maximum Eitr lent while the local player holds one of these staves in the right hand.</summary>
        internal static float EitrBonus(Player p)
        {
            try
            {
                // A bonus of 0 or less, a disabled feature, a null player or a non-local player
                // all give no extra Eitr.
                if (_eitrBonus == null || _eitrBonus.Value <= 0f || !_enabled.Value || p == null || p != Player.m_localPlayer)
                {
                    return 0f;
                }
                ItemDrop.ItemData it = RightItem(p);
                string n = it != null && it.m_dropPrefab != null ? it.m_dropPrefab.name : null;
                // With the default of 40, either staff in the right hand gives 40. A staff held
                // only in the left hand gives 0, because only the right slot is read.
                return n == SkullName || n == FireName ? _eitrBonus.Value : 0f;
            }
            catch { return 0f; }
        }

        private static void OnZNetSceneAwake(ZNetScene __instance)
        {
            try
            {
                if (_enabled == null || !_enabled.Value || __instance == null)
                {
                    return;
                }
                // Build runs first so that _skull and _fire exist. Register ignores a null prefab,
                // so a staff whose clone failed is simply skipped.
                Build(__instance);
                Register(__instance, _skull);
                Register(__instance, _fire);
            }
            catch (Exception e)
            {
                _log?.LogError("EarlyStaffs: ZNetScene registration failed: " + e);
            }
        }

        private static void OnObjectDBAwake(ObjectDB __instance)
        {
            try
            {
                if (_enabled == null || !_enabled.Value || __instance == null)
                {
                    return;
                }
                // This is set before Build so that FindPrefab and FindByDisplayName search this
                // database when the scene has no prefab or is null.
                _buildDb = __instance;
                // ZNetScene.instance may be null at this point. FindPrefab then falls back to the
                // database.
                Build(ZNetScene.instance);
                // An unbound recipe setting becomes an empty string, which gives a recipe with no
                // materials parsed.
                RegisterItem(__instance, _skull, "Recipe_Eternal_SkullSummoner", _skullRecipe != null ? _skullRecipe.Value : "");
                RegisterItem(__instance, _fire, "Recipe_Eternal_StaffFire", _fireRecipe != null ? _fireRecipe.Value : "");
            }
            catch (Exception e)
            {
                _log?.LogError("EarlyStaffs: ObjectDB registration failed: " + e);
            }
        }

        /// <summary>
        /// This looks in the scene first, then in the database, and swallows exceptions in both. A
        /// null result means the prefab was not found in either place.
        /// </summary>
        private static GameObject FindPrefab(ZNetScene scene, string name)
        {
            GameObject p = null;
            try
            {
                if (scene != null)
                {
                    p = scene.GetPrefab(name);
                }
            }
            catch { }
            if (p == null)
            {
                try
                {
                    ObjectDB db = _buildDb != null ? _buildDb : ObjectDB.instance;
                    if (db != null)
                    {
                        p = db.GetItemPrefab(name);
                    }
                }
                catch { }
            }
            return p;
        }

        private static void Build(ZNetScene scene)
        {
            // The early return happens only when both clones exist. A staff whose clone failed is
            // tried again on the next hook.
            if (_skull != null && _fire != null)
            {
                return;
            }
            if (_holder == null)
            {
                // The holder is created inactive and survives scene loads. This keeps the static
                // clone references valid across scene changes and keeps the clones from acting in
                // the world.
                _holder = new GameObject("Eternal_EarlyStaffs_Holder");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            if (_skull == null)
            {
                _skull = Clone(scene, "StaffSkeleton", SkullName, "Skull Summoner",
                    "A dark wood staff for a young mage. It raises skeletons to fight for you, like the Dead Raiser, but is made from early-game materials.");
            }
            if (_fire == null)
            {
                _fire = Clone(scene, "StaffFireball", FireName, "Staff of Fire",
                    "A dark wood staff for a young mage. It shoots fireballs, like the Staff of Embers, but is made from early-game materials.");
            }
        }

        /// <summary>
        /// This is a fallback for when the internal name is missing. It compares localized item
        /// names, case-insensitively, with an English display name. It needs Localization.instance
        /// and returns null on any failure.
        /// </summary>
        private static GameObject FindByDisplayName(string display)
        {
            try
            {
                ObjectDB db = _buildDb != null ? _buildDb : ObjectDB.instance;
                if (db == null || Localization.instance == null)
                {
                    return null;
                }
                foreach (GameObject p in db.m_items)
                {
                    ItemDrop d = p != null ? p.GetComponent<ItemDrop>() : null;
                    if (d == null || d.m_itemData == null || d.m_itemData.m_shared == null || p.name.StartsWith("Eternal_"))
                    {
                        continue;
                    }
                    if (string.Equals(Localization.instance.Localize(d.m_itemData.m_shared.m_name), display, StringComparison.OrdinalIgnoreCase))
                    {
                        return p;
                    }
                }
            }
            catch { }
            return null;
        }

        private static GameObject Clone(ZNetScene scene, string source, string newName, string title, string description)
        {
            GameObject srcPrefab = FindPrefab(scene, source);
            if (srcPrefab == null)
            {
                // Only the two known sources are mapped here; any other source name falls to
                // "Staff of Embers".
                srcPrefab = FindByDisplayName(source == "StaffSkeleton" ? "Dead Raiser" : "Staff of Embers");
            }
            if (srcPrefab == null)
            {
                _log?.LogWarning("EarlyStaffs: the vanilla '" + source + "' was not found; '" + newName + "' is not added.");
                return null;
            }

            // Instantiating under the inactive holder keeps the copy inactive. Renaming it
            // replaces Unity's "(Clone)" suffix, and the new name is what the hash registration
            // and the bonus checks use.
            GameObject clone = UnityEngine.Object.Instantiate(srcPrefab, _holder.transform);
            clone.name = newName;
            ItemDrop itemDrop = clone.GetComponent<ItemDrop>();
            if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
            {
                _log?.LogWarning("EarlyStaffs: '" + source + "' has no item data; '" + newName + "' is not added.");
                UnityEngine.Object.Destroy(clone);
                return null;
            }
            // The item's drop prefab must point to the clone, not the source, so the bonus checks
            // recognise items made from it by the clone's name.
            itemDrop.m_itemData.m_dropPrefab = clone;
            ItemDrop.ItemData.SharedData sh = itemDrop.m_itemData.m_shared;
            sh.m_name = title;
            sh.m_description = description;
            // The Staff of Fire gets 8 quality levels. The Skull Summoner gets 1, so it cannot be
            // upgraded.
            sh.m_maxQuality = newName == FireName ? 8 : 1;
            // One-handed, so a shield or the other staff fits in the other hand.
            if (_oneHanded != null && _oneHanded.Value)
            {
                sh.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            }
            // The summon cost is only ever lowered to the configured Eitr.
            if (newName == SkullName && _skullEitr != null && _skullEitr.Value > 0f)
            {
                try
                {
                    FieldInfo ea = AccessTools.Field(typeof(Attack), "m_attackEitr");
                    // The cost is only ever lowered. A source cost of 80 with the setting at 20
                    // becomes 20, while a source cost of 10 stays 10.
                    if (ea != null && sh.m_attack != null && Convert.ToSingle(ea.GetValue(sh.m_attack)) > _skullEitr.Value)
                    {
                        ea.SetValue(sh.m_attack, _skullEitr.Value);
                    }
                }
                catch (Exception e)
                {
                    _log?.LogDebug("EarlyStaffs: summon Eitr: " + e.Message);
                }
            }
            if (newName == FireName && _fireDamage != null)
            {
                // This replaces the whole damage set with fire only, so any other damage type the
                // source had is dropped.
                sh.m_damages = new HitData.DamageTypes { m_fire = _fireDamage.Value };
                sh.m_damagesPerLevel = new HitData.DamageTypes { m_fire = _firePerLevel != null ? _firePerLevel.Value : 31.7f };
                try
                {
                    // The fireball flies faster.
                    float mul = _fireProjSpeed != null ? _fireProjSpeed.Value : 2f;
                    if (sh.m_attack != null && mul > 1.001f)
                    {
                        // Both velocity bounds are scaled by the same factor; at 2, both are
                        // doubled. This happens once, at build time, so a changed setting needs a
                        // restart.
                        sh.m_attack.m_projectileVel *= mul;
                        sh.m_attack.m_projectileVelMin *= mul;
                    }
                }
                catch (Exception e)
                {
                    _log?.LogDebug("EarlyStaffs: fireball speed: " + e.Message);
                }
            }

            // Icon and model darkening are wrapped separately, so a failure in either one still
            // leaves a usable clone with its original look.
            try
            {
                DarkenIcons(sh, newName);
            }
            catch (Exception e)
            {
                _log?.LogDebug("EarlyStaffs: icon: " + e.Message);
            }
            try
            {
                DarkenModel(clone, newName);
            }
            catch (Exception e)
            {
                _log?.LogDebug("EarlyStaffs: model: " + e.Message);
            }
            _log?.LogInfo("EarlyStaffs: '" + title + "' built from '" + source + "'.");
            return clone;
        }

        /// <summary>Darkens a brown, wood-like texel; leaves everything else as it is.</summary>
        private static Color32 Darken(Color32 c)
        {
            Color.RGBToHSV(c, out float h, out float s, out float v);
            // Only visible texels whose hue lies in 0.02–0.15 (orange to brown on Unity's 0–1 hue
            // scale), with saturation of at least 0.18 and brightness of at most 0.95, count as
            // wood.
            if (c.a > 0 && h >= 0.02f && h <= 0.15f && s >= 0.18f && v <= 0.95f)
            {
                s *= 0.45f;
                // For example, h 0.08, s 0.6, v 0.5 becomes s 0.27, v 0.15, giving a desaturated
                // dark brown. Alpha is kept, and the byte casts truncate.
                v *= 0.3f;
                Color rgb = Color.HSVToRGB(h, s, v);
                return new Color32((byte)(rgb.r * 255f), (byte)(rgb.g * 255f), (byte)(rgb.b * 255f), c.a);
            }
            return c;
        }

        /// <summary>Copies a texture region through the GPU, so it works even if the original is not readable.</summary>
        private static Texture2D ReadableCopy(Texture src, Rect rect)
        {
            // The region size is rounded and never less than 1 pixel on either side.
            int w = Mathf.Max(1, Mathf.RoundToInt(rect.width));
            int h = Mathf.Max(1, Mathf.RoundToInt(rect.height));
            // The whole source texture is blitted into a temporary render texture. ReadPixels then
            // copies only the requested region from the active target.
            RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
            RenderTexture prev = RenderTexture.active;
            try
            {
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
                t.ReadPixels(new Rect(rect.x, rect.y, w, h), 0, 0);
                t.Apply();
                return t;
            }
            finally
            {
                // The previous render target is restored and the temporary texture released even
                // if the read throws.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        private static Texture2D DarkTexture(Texture src, Rect rect, string key)
        {
            if (src == null)
            {
                return null;
            }
            // Unity reports a destroyed texture as null, so such an entry is rebuilt instead of
            // returned.
            if (_texCache.TryGetValue(key, out Texture2D cached) && cached != null)
            {
                return cached;
            }
            Texture2D t = ReadableCopy(src, rect);
            Color32[] px = t.GetPixels32();
            for (int i = 0; i < px.Length; i++)
            {
                px[i] = Darken(px[i]);
            }
            t.SetPixels32(px);
            t.Apply();
            t.name = key;
            _texCache[key] = t;
            return t;
        }

        private static void DarkenIcons(ItemDrop.ItemData.SharedData sh, string name)
        {
            if (sh.m_icons == null)
            {
                return;
            }
            // Null sprites and sprites without a texture are carried over unchanged at their
            // index.
            Sprite[] outDark = new Sprite[sh.m_icons.Length];
            for (int i = 0; i < outDark.Length; i++)
            {
                Sprite s = sh.m_icons[i];
                if (s == null || s.texture == null)
                {
                    outDark[i] = s;
                    continue;
                }
                Rect r = s.textureRect;
                Texture2D dark = DarkTexture(s.texture, r, name + "_icon" + i);
                // Each new sprite covers the whole darkened copy, with a centred pivot and the
                // source's pixels-per-unit, so it appears at the same size.
                outDark[i] = dark != null
                    ? Sprite.Create(dark, new Rect(0, 0, dark.width, dark.height), new Vector2(0.5f, 0.5f), s.pixelsPerUnit)
                    : s;
            }
            sh.m_icons = outDark;
        }

        private static void DarkenModel(GameObject root, string name)
        {
            // Inactive children are included, which is needed because the whole clone sits under
            // an inactive holder.
            Renderer[] rends = root.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in rends)
            {
                // Particle renderers are skipped, so effects keep their colours.
                if (r == null || r is ParticleSystemRenderer)
                {
                    continue;
                }
                // Unity returns a copy of this array, so the edited array has to be assigned back
                // below. Each darkened slot gets a new Material copy, so the material assets the
                // clone shares with its source are never altered.
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null || !m.HasProperty("_MainTex") || m.mainTexture == null)
                    {
                        continue;
                    }
                    Texture src = m.mainTexture;
                    // The key joins the item name with the texture name, so a texture used by
                    // several materials of one staff is darkened only once.
                    Texture2D dark = DarkTexture(src, new Rect(0, 0, src.width, src.height), name + "_" + src.name);
                    if (dark == null)
                    {
                        continue;
                    }
                    Material nm = new Material(m) { name = m.name + "_Dark" };
                    nm.mainTexture = dark;
                    mats[i] = nm;
                    changed = true;
                }
                if (changed)
                {
                    r.sharedMaterials = mats;
                }
            }
        }

        /// <summary>
        /// Both steps can be repeated safely: the prefab is added to the list once, and its
        /// name-hash entry is set, if the dictionary exists, so lookups by name find it.
        /// </summary>
        private static void Register(ZNetScene scene, GameObject prefab)
        {
            if (scene == null || prefab == null)
            {
                return;
            }
            if (!scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
            }
            // The dictionary is reached by reflection. If the field is absent, only the list is
            // updated.
            if (AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs")?.GetValue(scene) is Dictionary<int, GameObject> byHash)
            {
                byHash[prefab.name.GetStableHashCode()] = prefab;
            }
        }

        /// <summary>
        /// Registration and the recipe are both guarded against duplicates. The recipe is skipped
        /// when one with the same name exists, so several hooks on one database add it only once.
        /// </summary>
        private static void RegisterItem(ObjectDB odb, GameObject prefab, string recipeName, string materials)
        {
            if (prefab == null)
            {
                return;
            }
            if (!odb.m_items.Contains(prefab))
            {
                odb.m_items.Add(prefab);
            }
            if (AccessTools.Field(typeof(ObjectDB), "m_itemByHash")?.GetValue(odb) is Dictionary<int, GameObject> byHash)
            {
                byHash[prefab.name.GetStableHashCode()] = prefab;
            }
            // With no recipe list, the item is still registered but gets no recipe.
            if (odb.m_recipes == null || odb.m_recipes.Any(r => r != null && r.name == recipeName))
            {
                return;
            }
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = recipeName;
            recipe.m_item = prefab.GetComponent<ItemDrop>();
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_minStationLevel = 2;
            // The workbench is found among the build pieces of the Hammer item. If it is not
            // found, the recipe is added with no crafting station.
            CraftingStation station =
                (odb.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces?.m_pieces
                    ?.FirstOrDefault(p => p != null && p.name == "piece_workbench"))?.GetComponent<CraftingStation>();
            if (station != null)
            {
                recipe.m_craftingStation = station;
            }

            List<Piece.Requirement> mats = new List<Piece.Requirement>();
            // Entries are split on commas or semicolons and read as Item:Amount[:PerUpgrade]. For
            // example, "Wood:8:4" means 8 wood plus 4 more per upgrade level.
            foreach (string entry in (materials ?? "").Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = entry.Trim().Split(':');
                // An entry without an amount, or with a non-numeric, zero or negative amount, is
                // skipped without a warning.
                if (kv.Length < 2 || !int.TryParse(kv[1].Trim(), out int amount) || amount <= 0)
                {
                    continue;
                }
                ItemDrop res = odb.GetItemPrefab(kv[0].Trim())?.GetComponent<ItemDrop>();
                if (res == null)
                {
                    _log?.LogWarning("EarlyStaffs: recipe item '" + kv[0].Trim() + "' was not found and is left out.");
                    continue;
                }
                // A missing or non-numeric per-upgrade amount becomes 0, and a negative one is
                // clamped to 0.
                int per = kv.Length > 2 && int.TryParse(kv[2].Trim(), out int p) ? Math.Max(0, p) : 0;
                mats.Add(new Piece.Requirement { m_resItem = res, m_amount = amount, m_amountPerLevel = per, m_recover = true });
            }
            // If no entry parsed, m_resources keeps the Recipe's own default, and the recipe is
            // still added.
            if (mats.Count > 0)
            {
                recipe.m_resources = mats.ToArray();
            }
            odb.m_recipes.Add(recipe);
            _log?.LogInfo("EarlyStaffs: recipe '" + recipeName + "' = " + mats.Count + " material(s) at " + (station != null ? "the workbench" : "no station"));
        }

    }
}
