/*
 * Builds and registers the Worldwalker cape's assets. It adds the prefab and a crafting recipe to
 * ObjectDB, builds the cloak and wolf-fur materials by cloning a vanilla renderer material and
 * overriding its textures and render state, makes the inventory icon, and parses an embedded OBJ
 * into a Mesh. Embedded resources are read by ReadEmbeddedBytes, which feeds both
 * LoadEmbeddedTexture and LoadOrBuildMesh. Materials, icon and meshes are cached in static fields
 * or ref caches only on success, so a failed load is tried again on the next call. The class also
 * declares static dictionaries and two small nested types shared across the class.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using BrareVia;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Eternal.WorldwalkerCape
{
    internal static partial class WorldwalkerCapeFeature
    {
        // --------------------------------------------------------------------- assets / prefab

        private static void RegisterOneInObjectDB(ObjectDB odb, GameObject prefab, string recipeName)
        {
            // A null prefab returns at once, before anything is registered and before the
            // confirmation log.
            if (prefab == null) return;
            // The stable hash of the prefab name is the key used for the name-hash index; it is
            // computed once and reused for indexing and for the final log.
            var hash = prefab.name.GetStableHashCode();
            // The Contains check keeps repeated registration from listing the prefab twice in
            // m_items.
            if (!odb.m_items.Contains(prefab)) odb.m_items.Add(prefab);
            // m_itemByHash is read by reflection. If the field is not found or is not this
            // dictionary type, the prefab is only listed and not hash-indexed. Assigning by key
            // replaces any earlier prefab with the same hash.
            var itemByHash = HarmonyLib.AccessTools.Field(typeof(ObjectDB), "m_itemByHash")?.GetValue(odb) as Dictionary<int, GameObject>;
            if (itemByHash != null) itemByHash[hash] = prefab;

            // Recipes are de-duplicated by name, so a second call on the same ObjectDB adds no
            // second recipe. A null recipe list skips recipe creation entirely.
            if (odb.m_recipes != null && !System.Linq.Enumerable.Any(odb.m_recipes, r => r != null && r.name == recipeName))
            {
                var recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = recipeName;
                recipe.m_item = prefab.GetComponent<ItemDrop>();
                recipe.m_amount = 1;
                recipe.m_enabled = true;
                // Level 2 only survives if no later branch replaces the station; both branches
                // below overwrite the station and its level.
                recipe.m_minStationLevel = 2;
                // The workbench is found by searching the Hammer's build pieces for the piece
                // named piece_workbench. Any missing link in the chain yields null, and the recipe
                // then keeps no station.
                var workbenchForFallback = odb.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces?.m_pieces?
                    .FirstOrDefault(p => p != null && p.name == "piece_workbench")?.GetComponent<CraftingStation>();
                if (workbenchForFallback != null) recipe.m_craftingStation = workbenchForFallback;

                // Preferred station: Artisan Table at level 1.
                var realCost = BuildRecipe(odb);
                CraftingStation realStation = null;
                // Any exception during the Artisan Table lookup is swallowed and leaves
                // realStation null, so the Feather Cape branch is tried instead.
                try
                {
                    realStation = odb.GetItemPrefab("Hammer")
                        ?.GetComponent<ItemDrop>()
                        ?.m_itemData?.m_shared?.m_buildPieces?.m_pieces
                        .FirstOrDefault(p => p != null && p.name == "piece_artisanstation")
                        ?.GetComponent<CraftingStation>();
                }
                catch { }

                // Fallback station: whatever the Feather Cape is crafted at.
                var featherRecipe = odb.m_recipes.FirstOrDefault(r =>
                    r != null && r.m_item != null && r.m_item.name == "CapeFeather");

                // Order of choice: Artisan Table at level 1, else the Feather Cape's station and
                // level, else the workbench at level 2 from above, else no station. Example: with
                // no Artisan Table and a Feather Cape recipe at a level-3 station, the cape uses
                // that station at level 3.
                if (realStation != null)
                {
                    recipe.m_craftingStation = realStation;
                    recipe.m_minStationLevel = 1;
                }
                else if (featherRecipe != null && featherRecipe.m_craftingStation != null)
                {
                    recipe.m_craftingStation = featherRecipe.m_craftingStation;
                    recipe.m_minStationLevel = featherRecipe.m_minStationLevel;
                    _log?.LogWarning("WorldwalkerCape: Artisan Table not found; using the Feather Cape's station.");
                }

                _log?.LogInfo($"WorldwalkerCape: recipe '{recipeName}' = {realCost.Count} material(s) at {(recipe.m_craftingStation != null ? recipe.m_craftingStation.name : "no station")}.");

                // With an empty cost, m_resources keeps whatever CreateInstance gave the new
                // Recipe.
                if (realCost.Count > 0) recipe.m_resources = realCost.ToArray();

                // The recipe joins the list only after every field is set.
                odb.m_recipes.Add(recipe);
            }

            // Logging both the list entry and the hash entry shows at runtime whether the
            // reflected index was reachable.
            _log?.LogInfo($"WorldwalkerCape: ObjectDB registration confirmed. Listed={odb.m_items.Contains(prefab)}, " +
                $"nameHashIndexed={(itemByHash != null && itemByHash.ContainsKey(hash))}, prefab={prefab.name}.");
        }

        /// <summary>
        /// Looks up an item prefab by name and appends a requirement only if that prefab has an
        /// ItemDrop. Unknown names are skipped silently, so the list can end up shorter than the
        /// number of calls.
        /// </summary>
        private static void AddReq(ObjectDB odb, List<Piece.Requirement> list, string itemName, int amount, int perLevel)
        {
            var v = odb.GetItemPrefab(itemName);
            var drop = v != null ? v.GetComponent<ItemDrop>() : null;
            if (drop != null) list.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_amountPerLevel = perLevel, m_recover = true });
        }

        // --- materials: borrow a vanilla material to clone from. Looks at the base cape, then its
        // drop prefab, then falls back to the first usable material among the ZNetScene prefabs.
        private static UnityEngine.Material FindVanillaCapeMaterial(GameObject baseCape)
        {
            // A null base cape returns null without scanning the scene prefabs.
            if (baseCape == null) return null;
            var m = FindRendererMaterial(baseCape);
            if (m != null) return m;
            var item = baseCape.GetComponent<ItemDrop>();
            m = FindRendererMaterial(item != null && item.m_itemData != null ? item.m_itemData.m_dropPrefab : null);
            if (m != null) return m;
            // This last resort walks every ZNetScene prefab in list order and takes the first
            // usable material. The result therefore depends on prefab order and need not come from
            // a cape.
            if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
                foreach (var p in ZNetScene.instance.m_prefabs)
                {
                    m = FindRendererMaterial(p);
                    if (m != null) return m;
                }
            return null;
        }

        // First shared material with a shader on any renderer below root (inactive ones included).
        private static UnityEngine.Material FindRendererMaterial(GameObject root)
        {
            if (root == null) return null;
            // Passing true includes inactive children, so renderers on disabled objects still
            // supply a material.
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                var mats = r.sharedMaterials;
                if (mats == null) continue;
                // Null slots and materials without a shader are skipped; the first remaining
                // material in renderer order wins.
                foreach (var m in mats)
                    if (m != null && m.shader != null) return m;
            }
            return null;
        }

        // Cloak material: a clone of the vanilla material with our own darkened albedo, the weave
        // normal map and, when present, the embedded emission map. Found once, cached.
        private static UnityEngine.Material GetOrCreateCapeMaterial(GameObject baseCape)
        {
            // The cache is set only at the very end, so every early null return below leads to a
            // fresh attempt on the next call.
            if (_capeMaterial != null) return _capeMaterial;

            var tex = LoadEmbeddedTexture("worldwalker_cape_albedo.png", false);
            // Without the albedo texture no material is built, and the error is logged.
            if (tex == null) { _log?.LogError("WorldwalkerCape: embedded cape albedo texture could not be loaded (Eternal.worldwalker_cape_albedo.png)."); return null; }
            // Example with k = 0.42: a pixel (200, 200, 200, 128) becomes (84, 84, 75, 255), since
            // blue is also multiplied by 0.9 (200 × 0.42 × 0.9 = 75.6, truncated to 75).
            DarkenOpaque(ref tex, 0.42f);
            var bump = LoadEmbeddedTexture("worldwalker_cape_normal.png", true);
            Texture2D metal = null; // disabled
            // The emission texture is optional; when it is missing, the emission block below is
            // skipped.
            var emission = LoadEmbeddedTexture("worldwalker_cape_emission.png", false);

            var vanillaCapeMaterial = FindVanillaCapeMaterial(baseCape);
            // The shader comes from the vanilla material when one is found; otherwise it is the
            // first of Custom/Creature and Standard that Shader.Find returns.
            var shader = vanillaCapeMaterial != null ? vanillaCapeMaterial.shader
                                                    : (Shader.Find("Custom/Creature") ?? Shader.Find("Standard"));
            if (shader == null) { _log?.LogError("WorldwalkerCape: vanilla cape prefab has no usable renderer material; refusing to register an invisible cape."); return null; }

            // The copy constructor keeps the vanilla material's properties and keywords, so every
            // setting below is applied on top of the borrowed state.
            var mat = vanillaCapeMaterial != null ? new Material(vanillaCapeMaterial)
                                                  : new Material(shader);
            mat.name = "mat_worldwalker_cape";
            mat.mainTexture = tex;
            // The _NORMALMAP keyword selects the shader variant that samples _BumpMap; setting the
            // texture alone would not be enough.
            if (bump != null) { mat.SetTexture("_BumpMap", bump); mat.EnableKeyword("_NORMALMAP"); }
            if (metal != null) mat.SetTexture("_MetallicGlossMap", metal);
            if (emission != null)
            {
                mat.SetTexture("_EmissionMap", emission);
                mat.EnableKeyword("_EMISSION");
                // The tint times 0.55 gives (0.0825, 0.2475, 0.55), a dim blue glow; the alpha is
                // scaled to 0.55 as well.
                mat.SetColor("_EmissionColor", new Color(0.15f, 0.45f, 1f, 1f) * 0.55f);
            }
            // No metallic map: keep the cloth fully diffuse, no sheen.
            mat.SetTexture("_MetallicGlossMap", null);
            mat.DisableKeyword("_METALLICGLOSSMAP");
            // Each HasProperty guard lets the same code run on whichever shader was borrowed;
            // properties that shader lacks are simply skipped.
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", new Color(0.5f, 0.5f, 0.55f, 1f));
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.02f);   // Standard
            if (mat.HasProperty("_GlossMapScale")) mat.SetFloat("_GlossMapScale", 0.02f);
            if (mat.HasProperty("_SpecColor")) mat.SetColor("_SpecColor", new Color(0.01f, 0.01f, 0.012f, 1f));
            if (mat.HasProperty("_SpecularHighlights")) mat.SetFloat("_SpecularHighlights", 0f);
            if (mat.HasProperty("_GlossyReflections")) mat.SetFloat("_GlossyReflections", 0f); // no sky/env reflection at all
            // This cloak is fully OPAQUE.
            if (mat.HasProperty("_Mode")) mat.SetFloat("_Mode", 0f);
            if (mat.HasProperty("_SrcBlend")) mat.SetInt("_SrcBlend", 1);              // One
            if (mat.HasProperty("_DstBlend")) mat.SetInt("_DstBlend", 0);              // Zero
            if (mat.HasProperty("_ZWrite")) mat.SetInt("_ZWrite", 1);
            // A _Cull value of 0 is CullMode.Off, so both sides of the cloth render.
            if (mat.HasProperty("_Cull")) mat.SetInt("_Cull", 0);                      // full Cull=Off double-sided
            if (mat.HasProperty("_Cutoff")) mat.SetFloat("_Cutoff", 0f);
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.DisableKeyword("_ALPHABLEND_ON");
            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            // Draw WITH depth testing (LEqual), so anything in front of the wearer still hides the cloak.
            if (mat.HasProperty("_ZTest")) mat.SetInt("_ZTest", 4);                     // CompareFunction.LessEqual
            // Queue 2010 lies just after Geometry (2000) and before AlphaTest (2450), so the cloak
            // draws with the opaque objects.
            mat.renderQueue = 2010;                                                      // opaque range
            try { mat.SetOverrideTag("RenderType", "Opaque"); } catch { }
            // Log the material's live state so the applied render settings can be checked at runtime.
            try
            {
                // Wrapped in try so that a logging failure cannot stop the material from being
                // cached below.
                _log?.LogInfo($"WorldwalkerCape: cape material shader='{(mat.shader != null ? mat.shader.name : "null")}' " +
                    $"queue={mat.renderQueue} _ZWrite={(mat.HasProperty("_ZWrite") ? mat.GetInt("_ZWrite").ToString() : "n/a")} " +
                    $"_ZTest={(mat.HasProperty("_ZTest") ? mat.GetInt("_ZTest").ToString() : "n/a")} " +
                    $"_Cull={(mat.HasProperty("_Cull") ? mat.GetInt("_Cull").ToString() : "n/a")} " +
                    $"vanillaQueue={(vanillaCapeMaterial != null ? vanillaCapeMaterial.renderQueue.ToString() : "n/a")} " +
                    $"vanillaShader='{(vanillaCapeMaterial != null && vanillaCapeMaterial.shader != null ? vanillaCapeMaterial.shader.name : "n/a")}'");
            }
            catch { }
            _capeMaterial = mat;
            return _capeMaterial;
        }

        // Darken a texture by multiplying every pixel's colour (blue a little more) and make it
        // fully opaque (alpha 255). The original texture is destroyed and replaced.
        private static void DarkenOpaque(ref Texture2D tex, float k)
        {
            // A null texture is left untouched.
            if (tex == null) return;
            // GetPixels32 needs a CPU-readable texture; LoadEmbeddedTexture keeps its textures
            // readable by calling Apply with false for makeNoLongerReadable.
            var px = tex.GetPixels32();
            for (int i = 0; i < px.Length; i++)
            {
                px[i].r = (byte)(px[i].r * k);
                px[i].g = (byte)(px[i].g * k);
                px[i].b = (byte)(px[i].b * k * 0.9f);
                px[i].a = 255;
            }
            // The replacement is RGBA32 with mipmaps and sRGB sampling (linear false), matching
            // albedo use.
            var t2 = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, true, false);
            t2.name = tex.name;
            t2.SetPixels32(px);
            // Apply(true, false) uploads the pixels, rebuilds the mip chain and keeps the texture
            // readable.
            t2.Apply(true, false);
            // The source texture is destroyed and the ref is updated, so the caller only ever
            // holds the darkened copy.
            UnityEngine.Object.Destroy(tex);
            tex = t2;
        }

        private static UnityEngine.Material GetOrCreateWolfFurMaterial(GameObject baseCape)
        {
            // As with the cloak, the cache is filled only on success, so a null result leads to
            // another try on the next call.
            if (_wolfFurMaterial != null) return _wolfFurMaterial;

            var tex = LoadEmbeddedTexture("wolf_fur_albedo_2k.png", false);
            // Without the fur albedo there is no fur material, and nothing is logged.
            if (tex == null) return null;
            var normal = LoadEmbeddedTexture("wolf_fur_normal_2k.png", true);
            var gloss = LoadEmbeddedTexture("wolf_fur_roughness_2k.png", true);
            var cutout = LoadEmbeddedTexture("wolf_fur_alpha_cards_1k.png", true);
            // Keep the fur albedo and put the cutout coverage into its ALPHA channel.
            if (cutout != null)
            {
                // The cutout may differ in size from the albedo, so coverage is sampled
                // nearest-neighbour. Example: for a 2048 albedo and a 1024 cutout, albedo pixel
                // (101, 100) reads cutout row 100×1024/2048 = 50, column 101×1024/2048 = 50.
                int aw = tex.width, ah = tex.height, cw = cutout.width, ch = cutout.height;
                var pb = tex.GetPixels32();     // albedo
                var pc = cutout.GetPixels32();  // coverage (grayscale)
                for (int y = 0; y < ah; y++)
                {
                    // Integer division runs before the multiply by cw, so cy is the start index of
                    // a whole cutout row.
                    int cy = y * ch / ah * cw;
                    for (int x = 0; x < aw; x++)
                        pb[y * aw + x].a = pc[cy + x * cw / aw].r;  // coverage -> opacity
                }
                // The combined texture is built new because pb now carries alpha from the cutout's
                // red channel.
                var fur = new Texture2D(aw, ah, TextureFormat.RGBA32, true, false);
                fur.SetPixels32(pb);
                fur.Apply(true, false);
                UnityEngine.Object.Destroy(tex);
                tex = fur;
            }

            // Transparent areas are alpha-TESTED, not alpha-blended.
            var vanillaCapeMaterial = FindVanillaCapeMaterial(baseCape);
            var shader = vanillaCapeMaterial != null ? vanillaCapeMaterial.shader
                                                    : (Shader.Find("Custom/Creature") ?? Shader.Find("Standard"));
            // Only a warning is logged here, since the fur is an extra layer; the caller gets
            // null.
            if (shader == null) { _log?.LogWarning("WorldwalkerCape: no vanilla shader could be borrowed for the fur mantle; fur visual is skipped, but the cape remains usable."); return null; }
            var mat = vanillaCapeMaterial != null ? new Material(vanillaCapeMaterial)
                                                  : new Material(shader);
            mat.name = "mat_worldwalker_wolf_fur";
            mat.mainTexture = tex;
            // The cutout settings apply only when coverage exists; without it, the material keeps
            // the vanilla blend mode.
            if (cutout != null)
            {
                mat.SetFloat("_Mode", 1f);            // Cutout
                mat.SetInt("_SrcBlend", 1);
                mat.SetInt("_DstBlend", 0);
                mat.SetInt("_ZWrite", 1);
                mat.EnableKeyword("_ALPHATEST_ON");
                // Pixels whose alpha is below 0.35 (about 89 of 255) are discarded, not blended,
                // so the fur edges stay sorted by depth.
                mat.SetFloat("_Cutoff", 0.35f);
                // 2450 is the AlphaTest queue, drawn after the opaque cloak at 2010.
                mat.renderQueue = 2450;
            }
            if (normal != null) { mat.SetTexture("_BumpMap", normal); mat.EnableKeyword("_NORMALMAP"); }
            if (gloss != null) mat.SetFloat("_GlossMapScale", 0.35f);
            _wolfFurMaterial = mat;
            return _wolfFurMaterial;
        }

        private static Sprite GetOrCreateIcon()
        {
            // The icon is created once and reused; a missing texture returns null and is retried
            // next time.
            if (_capeIcon != null) return _capeIcon;
            var tex = LoadEmbeddedTexture("icon_worldwalker_cape.png", false);
            if (tex == null) return null;
            // The sprite covers the whole texture, with its pivot at the centre.
            _capeIcon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            return _capeIcon;
        }

        private static Texture2D LoadEmbeddedTexture(string fileName, bool linear)
        {
            // Resource names are ResPrefix followed by the file name; a missing or empty resource
            // yields null.
            var bytes = ReadEmbeddedBytes(ResPrefix + fileName);
            if (bytes == null || bytes.Length == 0) return null;
            // The linear flag chooses linear or sRGB sampling. Normal, roughness and coverage maps
            // are loaded with true, and colour images with false.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
            // If the picture loader reports failure, this returns null.
            if (!BrareVia.InventoryLook.LoadPicture(tex, bytes, false)) return null;
            tex.name = Path.GetFileNameWithoutExtension(fileName);
            // Mipmaps are regenerated, and the texture stays readable so that pixel edits such as
            // DarkenOpaque still work.
            tex.Apply(true, false);
            return tex;
        }

        private static Mesh LoadOrBuildMesh(string objFileName, string meshName, ref Mesh cache, string onlyGroup = null, string excludeGroup = null)
        {
            // The cache is checked before the group filters, so a cached mesh is returned whatever
            // onlyGroup or excludeGroup say. Each cache field must therefore be used with just one
            // filter combination.
            if (cache != null) return cache;

            var data = ReadEmbeddedBytes(ResPrefix + objFileName);
            if (data == null || data.Length == 0) return null;

            string text = System.Text.Encoding.UTF8.GetString(data);
            var positions = new List<Vector3>();
            var uvs = new List<Vector2>();
            var normals = new List<Vector3>();
            // Faces before the first g line belong to the empty group, so they fail any onlyGroup
            // test.
            string activeGroup = string.Empty;
            // This counts triangles, not indices: it only feeds the hood log message.
            int hoodTriangleIndexCount = 0;

            var texcoords = new List<Vector2>();
            var triangles = new List<int>();
            // The Hood group's triangles, kept separately so they can be drawn a second time.
            var hoodSoupTris = new List<int>();

            // Maps each distinct position/uv index pair to one output vertex, so faces reuse
            // vertices that share both indices.
            var rawVertexByIndex = new Dictionary<long, int>();

            using (var reader = new StringReader(text))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    // Blank lines and # comment lines are skipped; other unknown keywords fall
                    // through every branch below.
                    if (line.Length == 0 || line[0] == '#') continue;
                    var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0) continue;

                    if (parts[0] == "g" && parts.Length >= 2)
                        activeGroup = parts[1];
                    else if (parts[0] == "v" && parts.Length >= 4)
                    {
                        // The invariant culture makes '.' the decimal point regardless of the
                        // system locale.
                        positions.Add(new Vector3(float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture),
                                                  float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture),
                                                  float.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture)));
                    }
                    else if (parts[0] == "vt" && parts.Length >= 3)
                    {
                        uvs.Add(new Vector2(float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture),
                                            float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture)));
                    }
                    else if (parts[0] == "f" && parts.Length >= 4)
                    {
                        // Both filters compare group names case-insensitively: onlyGroup keeps
                        // just that group, and excludeGroup drops just that one.
                        if (onlyGroup != null && !string.Equals(activeGroup, onlyGroup, StringComparison.OrdinalIgnoreCase)) continue;
                        if (excludeGroup != null && string.Equals(activeGroup, excludeGroup, StringComparison.OrdinalIgnoreCase)) continue;

                        // A face with n vertices has n+1 tokens and fans into n−2 triangles, hence
                        // Length − 3. Example: a quad, "f a b c d", adds 2.
                        if (string.Equals(activeGroup, "Hood", StringComparison.OrdinalIgnoreCase)) hoodTriangleIndexCount += parts.Length - 3;

                        var indices = new int[parts.Length - 1];
                        for (int i = 1; i < parts.Length; i++)
                        {
                            var v = parts[i].Split('/');
                            // OBJ indices are 1-based. Only the position and uv slots are read; a
                            // third, normal slot is ignored because normals are recomputed later.
                            int vi = int.Parse(v[0]) - 1;
                            int ti = v.Length > 1 && v[1].Length > 0 ? int.Parse(v[1]) - 1 : -1;
                            // Packs the position index into the high 32 bits and uv+1 into the low
                            // bits. Example: "3/5" gives vi 2 and ti 4, so the key is (2<<32)|5.
                            // "3" with no uv gives low bits 0, which is distinct from every real
                            // uv.
                            long key = (((long)vi) << 32) | (uint)(ti + 1);
                            if (!rawVertexByIndex.TryGetValue(key, out int outIndex))
                            {
                                // The list named normals collects the output vertex positions, and
                                // its current count becomes the new vertex's index.
                                outIndex = normals.Count;
                                // Indices outside the parsed lists fall back to zero vectors
                                // instead of throwing.
                                normals.Add(vi >= 0 && vi < positions.Count ? positions[vi] : Vector3.zero);
                                texcoords.Add(ti >= 0 && ti < uvs.Count ? uvs[ti] : Vector2.zero);
                                rawVertexByIndex[key] = outIndex;
                            }
                            indices[i - 1] = outIndex;
                        }

                        // Fan triangulation: vertices a, b, c, d become triangles (a, b, c) and
                        // (a, c, d).
                        for (int i = 1; i + 1 < indices.Length; i++)
                        {
                            triangles.Add(indices[0]); triangles.Add(indices[i]); triangles.Add(indices[i + 1]);
                            if (string.Equals(activeGroup, "Hood", StringComparison.OrdinalIgnoreCase))
                            {
                                hoodSoupTris.Add(indices[0]); hoodSoupTris.Add(indices[i]); hoodSoupTris.Add(indices[i + 1]);
                            }
                        }
                    }
                }
            }

            // Double-sided Hood: draw every Hood triangle a second time with reversed winding
            // against DUPLICATE vertices, so the back faces get their own normals.
            if (hoodSoupTris.Count > 0)
            {
                // remap copies each Hood vertex once, so back-face triangles that share a vertex
                // share its duplicate too.
                var remap = new Dictionary<int, int>();
                for (int i = 0; i < hoodSoupTris.Count; i += 3)
                {
                    var tri = new int[3];
                    for (int k = 0; k < 3; k++)
                    {
                        int vi = hoodSoupTris[i + k];
                        if (!remap.TryGetValue(vi, out int dup))
                        {
                            dup = normals.Count;
                            // The duplicate copies the position; the earlier Contains-free index
                            // check is not needed because vi always came from this mesh.
                            normals.Add(normals[vi]);
                            texcoords.Add(vi < texcoords.Count ? texcoords[vi] : Vector2.zero);
                            remap[vi] = dup;
                        }
                        tri[k] = dup;
                    }
                    // Listing the indices in reverse flips the winding. Because the duplicates are
                    // not shared with the front faces, RecalculateNormals gives them
                    // opposite-facing normals.
                    triangles.Add(tri[2]); triangles.Add(tri[1]); triangles.Add(tri[0]);
                }
            }

            var mesh = new Mesh();
            mesh.name = meshName;
            // The list of collected positions becomes the mesh's vertices.
            mesh.SetVertices(normals);
            if (texcoords.Count > 0) mesh.SetUVs(0, texcoords);
            mesh.SetTriangles(triangles, 0);
            // Normals come from triangle winding; vertices shared between faces get averaged
            // normals.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            // The hood check only runs for the full, unfiltered cape OBJ, where hood geometry is
            // expected.
            if (string.Equals(objFileName, "worldwalker_cape.obj", StringComparison.OrdinalIgnoreCase) && onlyGroup == null && excludeGroup == null)
            {
                if (hoodTriangleIndexCount <= 0)
                    _log?.LogError("WorldwalkerCape: hood geometry was not found in the embedded cape OBJ; the cape will not have its hood.");
                else
                    _log?.LogInfo($"WorldwalkerCape: loaded hood geometry ({hoodTriangleIndexCount} hood triangles) into the cape mesh.");
            }

            // The mesh is written through the ref, so the caller's cache field holds it for later
            // calls.
            cache = mesh;
            return cache;
        }

        private static byte[] ReadEmbeddedBytes(string resourceName)
        {
            // GetManifestResourceStream returns null for an unknown name, which this turns into a
            // null result.
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null) return null;
                // Stream.Length requires a seekable stream; manifest resource streams are
                // seekable.
                var buffer = new byte[stream.Length];
                int read, offset = 0;
                while (offset < buffer.Length && (read = stream.Read(buffer, offset, buffer.Length - offset)) > 0) offset += read;
                return buffer;
            }
        }
        /// <summary>
        /// These static readonly dictionaries live for the whole process and are shared by every
        /// caller, keyed by integer ids or string names.
        /// </summary>
        private static readonly Dictionary<int, Material> _altDark = new Dictionary<int, Material>();

        private static readonly Dictionary<string, Mesh> _widenCache = new Dictionary<string, Mesh>();

        private static readonly Dictionary<string, Mesh> _openCache = new Dictionary<string, Mesh>();

        private static readonly Dictionary<int, Texture2D> _grayTextures = new Dictionary<int, Texture2D>();
        private static readonly Dictionary<int, Texture2D> _holyTextures = new Dictionary<int, Texture2D>();
        private static readonly Dictionary<int, Material> _holyMaterials = new Dictionary<int, Material>();
        private static readonly Dictionary<string, Material> _holyByName = new Dictionary<string, Material>();
        private static readonly Dictionary<int, Texture2D> _swappedTextures = new Dictionary<int, Texture2D>();
        private static readonly Dictionary<int, float> _nextPackScan = new Dictionary<int, float>();
        private static readonly Dictionary<int, KeyValuePair<GameObject, Vector3>> _nudgedBack = new Dictionary<int, KeyValuePair<GameObject, Vector3>>();
        private static readonly Dictionary<int, int> _nudgedOwner = new Dictionary<int, int>();
        private static readonly Dictionary<int, GameObject> _hiddenHelmet = new Dictionary<int, GameObject>();

        private static readonly Dictionary<int, Material> _noGlowCache = new Dictionary<int, Material>();

        /// <summary>
        /// Runs in LateUpdate, after animation has posed the skeleton, and copies the joint's pose.
        /// The rotation is the joint's rotation times Rot, and Offset is applied in that rotated
        /// frame. A null Joint leaves the transform where it is.
        /// </summary>
        private sealed class CowlFollow : MonoBehaviour
        {
            public Transform Joint;
            public Quaternion Rot;
            public Vector3 Offset;
            private void LateUpdate()
            {
                if (Joint == null) return;
                transform.rotation = Joint.rotation * Rot;
                transform.position = Joint.position + transform.rotation * Offset;
            }
        }
        /// <summary>
        /// Holds a renderer, its mesh filter, the original mesh and the earlier enabled flag. Cut
        /// starts as NaN, and because NaN is unequal to every value, including itself, any equality
        /// test against a real cut value fails.
        /// </summary>
        private sealed class ClipRec
        {
            public Renderer R;
            public MeshFilter F;
            public Mesh Orig;
            public bool WasOn;
            public float Cut = float.NaN;
        }
        private static readonly Dictionary<int, List<ClipRec>> _clipped = new Dictionary<int, List<ClipRec>>();
        private static readonly Dictionary<int, float> _nextClipAt = new Dictionary<int, float>();
        private static readonly Dictionary<int, GameObject> _clipHelmetGo = new Dictionary<int, GameObject>();
        /// <summary>
        /// HashSet.Add returns false for an id already present, which allows a per-id once-only
        /// check.
        /// </summary>
        private static readonly HashSet<int> _clipNotReadableLogged = new HashSet<int>();

        private static readonly Dictionary<int, int> _shoulderSeen = new Dictionary<int, int>();
    }
}
