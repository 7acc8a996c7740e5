/*
 * Builds a custom shoulder item by cloning the game's CapeFeather prefab and grafting hood visuals
 * from HelmetMage_Ashlands onto it, then hands the result to registration when ZNetScene or
 * ObjectDB wakes. BuildFeatherVariant does the work: it clones the feather cape under a hidden
 * holder and rewrites its stats, icons and translations. It then fixes the equip fall effect
 * through EnsureFeatherFall and adds the worn, hidden and on-ground hood parts.
 * TryBuildFeatherHoodPrefab stores the finished object in _registeredPrefab, which OnObjectDBAwake
 * checks before registering. The icon code composites two game icons on the GPU, and the
 * measurement helpers fit the ground hood onto the cape model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Eternal.WorldwalkerCape
{
    internal static partial class WorldwalkerCapeFeature
    {
        // ---- prefab build ---------------------------------------------------------------------

        private static void OnZNetSceneAwake(ZNetScene __instance)
        {
            // Everything is isolated per call - a failure here must not take the whole
            // Worldwalker cape feature down with it.
            try
            {
                // A null scene returns early, so neither the build nor RegisterInZNetScene sees
                // it; the try/catch turns any other failure into a log line.
                if (__instance == null)
                    return;
                // The build runs before registration so that registration works with whatever
                // prefab the build produced.
                EnsurePrefabBuilt(__instance);
                RegisterInZNetScene(__instance);
            }
            catch (Exception e)
            {
                _log?.LogError("WorldwalkerCape: ZNetScene registration failed: " + e);
            }
        }

        // Looks the prefab up in the scene first and falls back to the game's ObjectDB.
        private static GameObject FindGamePrefab(ZNetScene scene, string name)
        {
            // Each lookup has its own empty catch, so a throwing scene lookup still falls through
            // to the ObjectDB lookup; null comes back when neither source has the name.
            GameObject p = null;
            try { if (scene != null) p = scene.GetPrefab(name); } catch { }
            if (p == null)
            {
                try
                {
                    // _buildDb is the instance last passed to OnObjectDBAwake; ObjectDB.instance
                    // is used only while that field is still null.
                    ObjectDB db = _buildDb != null ? _buildDb : ObjectDB.instance;
                    if (db != null) p = db.GetItemPrefab(name);
                }
                catch { }
            }
            return p;
        }

        private static void OnObjectDBAwake(ObjectDB __instance)
        {
            try
            {
                if (__instance == null)
                    return;
                // Stored before the build so that FindGamePrefab, called during the build, can
                // already fall back to this database.
                _buildDb = __instance;
                // ObjectDB can initialize before ZNetScene.Awake; make sure the prefab exists
                // before registering it.
                if (_registeredPrefab == null)
                    EnsurePrefabBuilt(ZNetScene.instance);
                // Checked a second time because the build may have failed, for example when
                // CapeFeather or the hood helmet is missing; registration is then skipped instead
                // of working with a null prefab.
                if (_registeredPrefab == null)
                    return;
                RegisterInObjectDB(__instance);
            }
            catch (Exception e)
            {
                _log?.LogError("WorldwalkerCape: ObjectDB registration failed: " + e);
            }
        }

        /// <summary>
        /// Builds the normal, non-holy variant under ItemPrefabName. On failure it returns false
        /// and leaves _registeredPrefab and _featherBuilt as they were.
        /// </summary>
        private static bool TryBuildFeatherHoodPrefab(ZNetScene scene)
        {
            GameObject hooded = BuildFeatherVariant(scene, ItemPrefabName,
                "$item_eternal_worldwalker_cape", "$item_eternal_worldwalker_cape_desc",
                DisplayName,
                Description,
                false);
            if (hooded == null)
                return false;
            _registeredPrefab = hooded;
            _featherBuilt = true;
            return true;
        }

        // One custom cape: a CapeFeather clone with the HelmetMage_Ashlands hood attached, its own
        // stats, icons, translations and fall effect. holy=true builds the white version.
        private static GameObject BuildFeatherVariant(ZNetScene scene, string prefabName, string nameKey, string descKey, string displayName, string desc, bool holy)
        {
            try
            {
                // Both sources go through FindGamePrefab, so they come from the scene first and
                // from ObjectDB otherwise.
                GameObject featherSrc = FindGamePrefab(scene, "CapeFeather");
                GameObject hoodSrc = FindGamePrefab(scene, "HelmetMage_Ashlands");
                // One-time log of the hood-like helmet prefabs.
                try
                {
                    // The flag is set before the scan runs, so a throwing scan is not retried on
                    // later calls. The scan only runs when a scene with a prefab list is
                    // available. It logs Helmet-prefixed names containing hood, ashland, mage,
                    // fenring or asksvin, each in the form name(N skinned).
                    if (!_hoodListLogged && scene != null && scene.m_prefabs != null)
                    {
                        _hoodListLogged = true;
                        IEnumerable<string> scan = scene.m_prefabs
                            .Where(g => g != null && g.name.StartsWith("Helmet", StringComparison.Ordinal)
                                && (g.name.IndexOf("hood", StringComparison.OrdinalIgnoreCase) >= 0 || g.name.IndexOf("ashland", StringComparison.OrdinalIgnoreCase) >= 0
                                    || g.name.IndexOf("mage", StringComparison.OrdinalIgnoreCase) >= 0 || g.name.IndexOf("fenring", StringComparison.OrdinalIgnoreCase) >= 0
                                    || g.name.IndexOf("asksvin", StringComparison.OrdinalIgnoreCase) >= 0))
                            .Select(g => g.name + "(" + g.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length + " skinned)");
                        _log?.LogInfo("WorldwalkerCape: hood-like helmet prefabs: " + string.Join(", ", scan.ToArray()));
                    }
                }
                catch { }
                // Both the feather cape and the hood helmet are required; returning null lets the
                // caller keep its earlier cape.
                if (featherSrc == null || hoodSrc == null)
                {
                    _log?.LogWarning("WorldwalkerCape: feather+hood build skipped (CapeFeather=" + (featherSrc != null) + ", HelmetMage_Ashlands=" + (hoodSrc != null) + "); using the old custom cape.");
                    return null;
                }
                GameObject holder = new GameObject("Eternal_WorldwalkerCape_Holder");
                // The holder is deactivated before the clone is instantiated under it, so the
                // clone is inactive in the hierarchy and the engine does not run its Awake or
                // OnEnable. DontDestroyOnLoad keeps the holder, and the prefab with it, across
                // scene loads.
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                GameObject clone = UnityEngine.Object.Instantiate(featherSrc, holder.transform);
                // The rename replaces the "(Clone)" suffix that Instantiate adds.
                clone.name = prefabName;
                ItemDrop cloneDrop = clone.GetComponent<ItemDrop>();
                // Stats, icons and translations are only written when the clone has an ItemDrop
                // with item data and shared data; otherwise the clone keeps the feather cape's
                // values.
                if (cloneDrop != null && cloneDrop.m_itemData != null && cloneDrop.m_itemData.m_shared != null)
                {
                    ItemDrop.ItemData.SharedData shared = cloneDrop.m_itemData.m_shared;
                    shared.m_name = nameKey;
                    shared.m_description = descKey;
                    shared.m_itemType = ItemDrop.ItemData.ItemType.Shoulder;
                    shared.m_armor = 6f;
                    shared.m_armorPerLevel = 2f;
                    shared.m_maxQuality = 4;
                    shared.m_weight = 4f;
                    // The composited feather-plus-hood icon is preferred. GetOrCreateIcon is the
                    // fallback when the composite returns null because an icon is missing or the
                    // build threw.
                    Sprite icon = BuildFeatherHoodIcon(featherSrc.GetComponent<ItemDrop>(), hoodSrc.GetComponent<ItemDrop>()) ?? GetOrCreateIcon();
                    // The holy variant gets a single whitened icon and skips both multi-variant
                    // branches below.
                    if (holy)
                        icon = WhitenSprite(icon);
                    if (icon != null)
                        shared.m_icons = new Sprite[] { icon };
                    // Helmet-face style: four variants (normal/white pairs); holy style: normal + white.
                    if (!holy && HelmetFaceStyle && icon != null)
                    {
                        Sprite wh = WhitenSprite(icon);
                        shared.m_variants = 4;
                        shared.m_icons = new Sprite[] { icon, wh, icon, wh };
                    }
                    else if (!holy && HolyCape && icon != null)
                    {
                        shared.m_variants = 2;
                        shared.m_icons = new Sprite[] { icon, WhitenSprite(icon) };
                    }
                    // The translation entries are written only if Localization exists at build
                    // time.
                    if (Localization.instance != null)
                    {
                        // Write the name and description straight into the translation table.
                        try
                        {
                            // m_translations is read through reflection. If the field is missing
                            // or is not a string dictionary, dict is null and nothing is written.
                            System.Reflection.FieldInfo fi = AccessTools.Field(typeof(Localization), "m_translations");
                            var dict = fi?.GetValue(Localization.instance) as Dictionary<string, string>;
                            if (dict != null)
                            {
                                // The table keys drop the leading '$', so
                                // "$item_eternal_worldwalker_cape" is stored as
                                // "item_eternal_worldwalker_cape". Assigning by indexer overwrites
                                // an existing entry instead of throwing on a duplicate.
                                dict[nameKey.TrimStart('$')] = displayName;
                                dict[descKey.TrimStart('$')] = desc;
                            }
                        }
                        catch { }
                    }
                }
                // This runs even when the shared-data block above was skipped; EnsureFeatherFall
                // then returns at its own guard.
                if (cloneDrop != null)
                    EnsureFeatherFall(cloneDrop, featherSrc.GetComponent<ItemDrop>());

                // The count from AddHoodVisuals alone decides success at the check below. The
                // hidden and ground hoods are added first either way.
                int placed = AddHoodVisuals(clone, hoodSrc);
                // Hidden HelmetMage hood for the helmet-face styles.
                AddAltHood(clone, FindGamePrefab(scene, "HelmetMage"));
                // Hood on the model while the cape lies on the ground.
                AddDropHood(clone, hoodSrc);
                // The holy build is tinted with true. The normal build is tinted with false only
                // when HolyCape or HelmetFaceStyle is on, the same settings that add white icon
                // variants above.
                if (holy)
                    TintHoly(clone, true);
                else if (HolyCape || HelmetFaceStyle)
                    TintHoly(clone, false);
                // With no hood part placed, the clone and its holder are destroyed and null is
                // returned so the caller falls back. Object.Destroy takes effect at the end of the
                // frame.
                if (placed == 0)
                {
                    UnityEngine.Object.Destroy(clone);
                    UnityEngine.Object.Destroy(holder);
                    _log?.LogWarning("WorldwalkerCape: Hood of Embla has no attach children to copy; using the old custom cape.");
                    return null;
                }
                // Logs the prefab name, the count of hood parts placed, the bone name, and whether
                // this is the holy build.
                _log?.LogInfo("WorldwalkerCape: built prefab '" + prefabName + "' from CapeFeather + HelmetMage_Ashlands (" + placed + " hood part(s), bone '" + HoodBone + "'" + (holy ? ", holy white" : "") + ").");
                return clone;
            }
            catch (Exception e)
            {
                // Any exception during the build is logged and turned into a null return, which
                // the caller treats as a failed build.
                _log?.LogError("WorldwalkerCape: feather+hood build failed, using the old custom cape: " + e);
                return null;
            }
        }

        // ---- feather + hood: fall effect ------------------------------------------------------

        // Gives the clone the feather source's fall effect, or a built-in one when that effect has
        // no fall values.
        private static void EnsureFeatherFall(ItemDrop cloneDrop, ItemDrop originalDrop)
        {
            try
            {
                if (cloneDrop == null || cloneDrop.m_itemData == null || cloneDrop.m_itemData.m_shared == null)
                    return;
                ItemDrop.ItemData.SharedData shared = cloneDrop.m_itemData.m_shared;
                StatusEffect source = (originalDrop != null && originalDrop.m_itemData != null && originalDrop.m_itemData.m_shared != null)
                    ? originalDrop.m_itemData.m_shared.m_equipStatusEffect : null;
                // The source effect is copied only when the clone has no equip effect of its own.
                if (shared.m_equipStatusEffect == null && source != null)
                    shared.m_equipStatusEffect = source;
                SE_Stats featherFall = shared.m_equipStatusEffect as SE_Stats;
                // An effect counts as a fall effect when it is an SE_Stats that caps fall speed
                // (above 0) or reduces fall damage (below 0). Any other effect is replaced,
                // including a non-SE_Stats effect, for which featherFall is null. For example, an
                // SE_Stats with max fall speed 0 and modifier 0 is swapped for the built-in one.
                if (!(featherFall != null && (featherFall.m_maxMaxFallSpeed > 0f || featherFall.m_fallDamageModifier < 0f)))
                {
                    // Built-in fallback: fall-speed cap 5, fall damage -100%.
                    SE_Stats built = ScriptableObject.CreateInstance<SE_Stats>();
                    built.name = "SE_Eternal_WorldwalkerFeatherFall";
                    built.m_name = "Feather Fall";
                    built.m_tooltip = "Slows your fall and spares you fall damage.";
                    built.m_maxMaxFallSpeed = 5f;
                    built.m_fallDamageModifier = -1f;
                    // The replacement keeps the old effect's icon when one exists, so the status
                    // display still shows the feather icon.
                    if (featherFall != null && featherFall.m_icon != null)
                        built.m_icon = featherFall.m_icon;
                    shared.m_equipStatusEffect = built;
                    _log?.LogInfo("WorldwalkerCape: feather cape effect had no fall values (effect=" + (source != null ? source.name : "none") + "); added built-in feather fall.");
                }
                else
                {
                    _log?.LogInfo("WorldwalkerCape: feather fall inherited from '" + shared.m_equipStatusEffect.name + "' (max fall speed " + featherFall.m_maxMaxFallSpeed + ", fall damage modifier " + featherFall.m_fallDamageModifier + ").");
                }
            }
            catch (Exception e)
            {
                _log?.LogWarning("WorldwalkerCape: feather fall setup failed: " + e.Message);
            }
        }

        // ---- feather + hood: icon generation --------------------------------------------------

        private static Sprite FirstIcon(ItemDrop d)
        {
            // Each link of the chain is null-checked; a missing drop, missing data or an empty
            // icon array all yield null.
            Sprite[] icons = d != null && d.m_itemData != null && d.m_itemData.m_shared != null ? d.m_itemData.m_shared.m_icons : null;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        // GPU blit + ReadPixels: the icons are atlased Textures, not readable as Texture2D.
        private static Texture2D ReadSprite(Sprite sp)
        {
            Texture tex = sp != null ? sp.texture : null;
            if (tex == null)
                return null;
            Rect rect = sp.textureRect;
            // The whole texture is blitted into a same-size temporary target. The sprite's
            // textureRect is then read from it, so an atlased sprite yields only its own region,
            // truncated to whole pixels.
            RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
            RenderTexture previous = RenderTexture.active;
            try
            {
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                Texture2D result = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGBA32, false);
                result.ReadPixels(new Rect(rect.x, rect.y, rect.width, rect.height), 0, 0);
                result.Apply(false, false);
                return result;
            }
            finally
            {
                // The finally block restores the previously active render target and releases the
                // temporary one even when the read throws.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        /// <summary>
        /// Builds bounds in the local space of `space` from every included renderer's mesh, both
        /// skinned and filtered; skinned meshes contribute their sharedMesh bounds. It returns
        /// false when no included renderer has a mesh.
        /// </summary>
        private static bool TryGetMeshBounds(Transform space, Transform root, Func<Renderer, bool> include, out Bounds bounds)
        {
            bool any = false;
            bounds = default(Bounds);
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || !include(renderer))
                    continue;
                Mesh mesh = null;
                SkinnedMeshRenderer smr = renderer as SkinnedMeshRenderer;
                if (smr != null)
                    mesh = smr.sharedMesh;
                else
                {
                    MeshFilter mf = renderer.GetComponent<MeshFilter>();
                    if (mf != null)
                        mesh = mf.sharedMesh;
                }
                if (mesh == null)
                    continue;
                Bounds b = mesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // The bits of i pick the sign on each axis, so the loop visits all eight
                    // corners; i = 5 (binary 101) gives (+x, -y, +z) times the extents. Each
                    // corner goes to world space through the renderer's transform and back into
                    // `space`.
                    Vector3 world = renderer.transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    Vector3 local = space.InverseTransformPoint(world);
                    // The first corner seeds the bounds. Starting from default(Bounds) would pull
                    // the world origin into every result.
                    if (!any)
                    {
                        bounds = new Bounds(local, Vector3.zero);
                        any = true;
                    }
                    else
                        bounds.Encapsulate(local);
                }
            }
            return any;
        }

        // Blends the hood icon over the top of the feather icon.
        private static Sprite BuildFeatherHoodIcon(ItemDrop featherDrop, ItemDrop hoodDrop)
        {
            try
            {
                Texture2D feather = ReadSprite(FirstIcon(featherDrop));
                Texture2D hood = ReadSprite(FirstIcon(hoodDrop));
                if (feather == null || hood == null)
                {
                    _log?.LogWarning("WorldwalkerCape: feather/hood icons not available; keeping the old icon.");
                    return null;
                }
                // The result has the feather icon's size, and fg is indexed row by row as y * size
                // + x.
                int size = feather.width, axis = feather.height;
                Color32[] fg = feather.GetPixels32();
                // The hood keeps its aspect at 60% of the feather's width, centred, its top at 99%
                // of the icon's height.
                float w = size * 0.6f, h = w * hood.height / (float)hood.width;
                float top = axis * 0.99f;
                float x0 = (size - w) * 0.5f, y0 = top - h;
                for (int y = Mathf.Max(0, (int)y0); y < Mathf.Min(axis, (int)top + 1); y++)
                {
                    for (int x = Mathf.Max(0, (int)x0); x < Mathf.Min(size, (int)(x0 + w) + 1); x++)
                    {
                        Color h2 = hood.GetPixelBilinear((x - x0) / w, (y - y0) / h);
                        // Nearly transparent hood pixels leave the feather pixel untouched.
                        if (h2.a <= 0.01f)
                            continue;
                        // Hood alpha-blended on top of the cape's own depiction.
                        Color32 f = fg[y * size + x];
                        // Colour is a linear blend by hood alpha, and the output alpha takes the
                        // larger of the two. For example, hood red 1.0 at alpha 0.5 over feather
                        // red 100 gives 127.5 + 50 = 177.5, stored as byte 177.
                        float ha = h2.a;
                        fg[y * size + x] = new Color32(
                            (byte)Mathf.Clamp(h2.r * 255f * ha + f.r * (1f - ha), 0f, 255f),
                            (byte)Mathf.Clamp(h2.g * 255f * ha + f.g * (1f - ha), 0f, 255f),
                            (byte)Mathf.Clamp(h2.b * 255f * ha + f.b * (1f - ha), 0f, 255f),
                            (byte)Mathf.Clamp(Mathf.Max(f.a, h2.a * 255f), 0f, 255f));
                    }
                }
                Texture2D result = new Texture2D(size, axis, TextureFormat.RGBA32, false);
                result.name = "Eternal_WorldwalkerCape_FeatherHoodIcon";
                result.SetPixels32(fg);
                result.Apply(false, false);
                _log?.LogInfo("WorldwalkerCape: built feather-cape-with-hood icon (" + size + "x" + axis + ").");
                // The rectangle covers the whole composited texture, with a centred pivot and 100
                // pixels per unit.
                return Sprite.Create(result, new Rect(0f, 0f, size, axis), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e)
            {
                _log?.LogWarning("WorldwalkerCape: icon build failed, keeping the old icon: " + e.Message);
                return null;
            }
        }

        // ---- ground hood (hood on the cape model while on the ground) -------------------------

        private static bool UnderAttachOrDropHood(Transform t, Transform stop)
        {
            // Walks from t up the parents, stopping before `stop`. It returns true if t or any
            // ancestor is named "attach…" (case-insensitive) or is the ground hood node;
            // AddDropHood uses this to leave those parts out of the cape measurement.
            while (t != null && t != stop)
            {
                if (t.name.StartsWith("attach", StringComparison.OrdinalIgnoreCase) || t.name == "WorldwalkerCape_DropHood")
                    return true;
                t = t.parent;
            }
            return false;
        }

        // Copies the hood's model (outside its attach children) under the clone and fits it onto the
        // top of the cape.
        private static void AddDropHood(GameObject clone, GameObject hoodSrc)
        {
            try
            {
                // The node is created before anything is copied and is removed again below if it
                // ends up empty.
                GameObject dropHood = new GameObject("WorldwalkerCape_DropHood");
                dropHood.transform.SetParent(clone.transform, false);
                int placed = 0;
                MeshFilter mf = hoodSrc.GetComponent<MeshFilter>();
                MeshRenderer mr = hoodSrc.GetComponent<MeshRenderer>();
                // A mesh on the hood's root object is rebuilt as a plain "model" child that shares
                // the source mesh and materials.
                if (mf != null && mr != null && mf.sharedMesh != null)
                {
                    GameObject b = new GameObject("model");
                    b.transform.SetParent(dropHood.transform, false);
                    b.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                    b.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                    placed++;
                }
                // Copy the hood's non-attach model children.
                for (int i = 0; i < hoodSrc.transform.childCount; i++)
                {
                    Transform c = hoodSrc.transform.GetChild(i);
                    if (c.name.StartsWith("attach", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Children without any renderer are skipped. placed counts renderers, not
                    // children, so a child with three renderers adds 3.
                    if (c.GetComponentsInChildren<Renderer>(true).Length == 0)
                        continue;
                    GameObject copy = UnityEngine.Object.Instantiate(c.gameObject, dropHood.transform);
                    copy.transform.localPosition = c.localPosition;
                    copy.transform.localRotation = c.localRotation;
                    copy.transform.localScale = c.localScale;
                    // Colliders are stripped from each copy, so the copied parts bring no
                    // colliders of their own into the cape prefab.
                    foreach (Collider col in copy.GetComponentsInChildren<Collider>(true))
                        UnityEngine.Object.DestroyImmediate(col);
                    placed += copy.GetComponentsInChildren<Renderer>(true).Length;
                }
                if (placed == 0)
                {
                    // DestroyImmediate removes the empty node at once instead of at the end of the
                    // frame.
                    UnityEngine.Object.DestroyImmediate(dropHood);
                    _log?.LogWarning("WorldwalkerCape: Hood of Embla has no ground model to copy; the ground model stays a plain feather cape.");
                    return;
                }
                ApplyEyeMode(dropHood);
                // Measure the cape (without attach children and the ground hood) and the hood.
                Bounds cape;
                // The cape is measured in the clone's space and the hood in its own node's space.
                // Both agree because the node sits at the clone's origin with no rotation and unit
                // scale at this point.
                bool capeOk = TryGetMeshBounds(clone.transform, clone.transform, r => !UnderAttachOrDropHood(r.transform, clone.transform), out cape);
                Bounds tiny = default(Bounds);
                bool capeHoodOk = capeOk && TryGetMeshBounds(dropHood.transform, dropHood.transform, r => true, out tiny);
                if (!capeOk || !capeHoodOk)
                {
                    _log?.LogWarning("WorldwalkerCape: could not measure the ground models; hood left at the origin.");
                    return;
                }
                // Scale: the hood's width is 55% of the cape's, clamped to 0.1-3.
                float capeXY = Mathf.Max(cape.size.x, cape.size.z), tinyXY = Mathf.Max(tiny.size.x, tiny.size.z);
                // A hood with no horizontal extent would divide by zero, so it is left unscaled at
                // the origin.
                if (tinyXY <= 0.0001f)
                    return;
                // Worked example: a cape 1.2 wide and a hood 0.4 wide give 0.55 * 1.2 / 0.4 =
                // 1.65, inside the 0.1 to 3 clamp.
                float scale = Mathf.Clamp(0.55f * capeXY / tinyXY, 0.10f, 3.0f);
                dropHood.transform.localScale = Vector3.one * scale;
                // Hood base sits just below the cape's top.
                Vector3 targetBase = new Vector3(cape.center.x, cape.max.y - 0.10f * tiny.size.y * scale, cape.center.z);
                // Subtracting the scaled bottom-centre of the hood bounds makes that point land
                // exactly on targetBase.
                dropHood.transform.localPosition = targetBase - scale * new Vector3(tiny.center.x, tiny.min.y, tiny.center.z);
                _log?.LogInfo($"WorldwalkerCape: ground hood added ({placed} renderer(s), scale {scale:0.00}, cape size {cape.size}, hood size {tiny.size}).");
            }
            catch (Exception e)
            {
                _log?.LogWarning("WorldwalkerCape: ground hood failed: " + e.Message);
            }
        }

        // Copies the HelmetMage hood's skinned parts under the cape's attach_skin, hidden, for the
        // helmet-face styles.
        static void AddAltHood(GameObject clone, GameObject src)
        {
            try
            {
                if (src == null)
                {
                    _log?.LogInfo("WorldwalkerCape: Eitr-weave hood (HelmetMage) not found; the helmet-face styles use the built open hood.");
                    return;
                }
                // attach_skin is looked up as a direct child first, then anywhere in the clone,
                // including inactive objects.
                Transform attach = clone.transform.Find("attach_skin");
                if (attach == null)
                {
                    foreach (Transform t in clone.GetComponentsInChildren<Transform>(true))
                        if (t.name == "attach_skin") { attach = t; break; }
                }
                if (attach == null)
                {
                    _log?.LogInfo("WorldwalkerCape: no attach_skin on the cape; the Eitr-weave hood was not added.");
                    return;
                }
                int placed = 0;
                // Only skinned parts with a mesh are copied. Each copy keeps its source's local
                // transform, is named EitrHood plus an index plus AltMark, and has every renderer
                // disabled, so it stays invisible until something enables it.
                foreach (SkinnedMeshRenderer smr in src.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (smr == null || smr.sharedMesh == null)
                        continue;
                    GameObject c = UnityEngine.Object.Instantiate(smr.gameObject, attach);
                    c.name = "EitrHood" + placed + AltMark;
                    c.transform.localPosition = smr.transform.localPosition;
                    c.transform.localRotation = smr.transform.localRotation;
                    c.transform.localScale = smr.transform.localScale;
                    foreach (Renderer r in c.GetComponentsInChildren<Renderer>(true))
                        r.enabled = false;
                    placed++;
                }
                _log?.LogInfo("WorldwalkerCape: Eitr-weave hood added for the helmet-face styles (" + placed + " cloth part(s)).");
            }
            catch (Exception e)
            {
                _log?.LogWarning("WorldwalkerCape: Eitr-weave hood add failed: " + e.Message);
            }
        }

        // Average colour of a material: its tint times the alpha-weighted mean of its main texture,
        // sampled at 16x16 on the GPU.
        private static Color AverageColour(Material m)
        {
            // The tint comes from _Color, else _BaseColor, else white; a failing material lookup
            // also leaves it white.
            Color tint = Color.white;
            try
            {
                if (m.HasProperty("_Color"))
                    tint = m.GetColor("_Color");
                else if (m.HasProperty("_BaseColor"))
                    tint = m.GetColor("_BaseColor");
            }
            catch { }
            Texture tex = null;
            try { tex = m.mainTexture; } catch { }
            // Without a main texture the result is the tint with alpha forced to 1.
            if (tex == null)
                return new Color(tint.r, tint.g, tint.b, 1f);
            RenderTexture rt = null;
            RenderTexture previous = RenderTexture.active;
            try
            {
                // Blitting into a 16x16 linear target downsamples the texture on the GPU, giving
                // 256 samples to read back.
                rt = RenderTexture.GetTemporary(16, 16, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                Texture2D small = new Texture2D(16, 16, TextureFormat.RGBA32, false);
                small.ReadPixels(new Rect(0f, 0f, 16f, 16f), 0, 0);
                small.Apply();
                Color[] pixels = small.GetPixels();
                UnityEngine.Object.Destroy(small);
                float r = 0f, g = 0f, b = 0f, weight = 0f;
                foreach (Color p in pixels)
                {
                    // Each sample weighs at least 0.05, so transparent pixels still count a
                    // little. For example, a fully transparent pixel counts 0.05 against 1.0 for
                    // an opaque one. With 256 samples the total weight stays above zero.
                    float w = Mathf.Max(0.05f, p.a);
                    r += p.r * w;
                    g += p.g * w;
                    b += p.b * w;
                    weight += w;
                }
                if (weight <= 0f)
                    return tint;
                Color avg = new Color(r / weight, g / weight, b / weight, 1f);
                // The weighted mean is multiplied channel by channel by the tint, and alpha is
                // forced to 1.
                return new Color(avg.r * tint.r, avg.g * tint.g, avg.b * tint.b, 1f);
            }
            catch
            {
                // Any failure in the GPU read returns the bare tint, keeping the tint's own alpha.
                return tint;
            }
            finally
            {
                RenderTexture.active = previous;
                if (rt != null)
                    RenderTexture.ReleaseTemporary(rt);
            }
        }
    }
}
