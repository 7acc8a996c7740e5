/*
 * Fits the cape's hood to helmets and trims or hides helmet parts, adds the cape to Mistlands
 * loot, builds its recipe and registers its prefabs with the game. OnShoulderEquipped is the entry
 * point after an equipment change. It reads the shoulder fields of VisEquipment by reflection to
 * see whether the cape is worn and to collect its attach instances. It then hides or clips the
 * helmet and, once for each new attach instance, runs the hood fixes in a fixed order before
 * FinishHoodSwap. State is shared through static dictionaries keyed by the VisEquipment instance
 * ID, plus a no-glow material cache keyed by the source material's ID. RestoreHelmetClip undoes
 * the clip state for one key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BrareVia;
using HarmonyLib;
using UnityEngine;

namespace Eternal.WorldwalkerCape
{
    internal static partial class WorldwalkerCapeFeature
    {
        /// <summary>
        /// Face-style hood: widens the hood relative to the normal hood, cuts the face opening,
        /// builds the open hood, switches off pure eye parts and gives eye and glowing materials
        /// a shared copy without glow.
        /// </summary>
        private static void ApplyHelmetFaceStyle(List<GameObject> instances)
        {
            int eyeOff = 0, noGlow = 0;
            // The ratio scales the already widened hood on top of its current size. For example,
            // HelmetHoodWiden 1.3 with HoodWiden 1.1 gives about 1.18.
            float relative = HelmetHoodWiden / HoodWiden;
            foreach (GameObject g in instances)
            {
                if (g == null) continue;
                WidenSkinned(g, relative, onlyMarked: true);
                // The face opening is cut when the setting is unbound (null) as well as when it is
                // true.
                if (_faceOpening == null || _faceOpening.Value) CutFaceOpening(g);
                BuildOpenHood(g);
                // Passing true includes renderers on inactive children, so parts that are shown
                // later are handled too.
                foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    // The sharedMaterials getter returns an array copy, so edits only take effect
                    // once the array is assigned back below.
                    Material[] mats = r.sharedMaterials;
                    bool swapped = false;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        Material m = mats[i];
                        if (m == null) continue;
                        string name = m.name;
                        int inst = name.IndexOf(" (Instance)", StringComparison.Ordinal);
                        // The " (Instance)" suffix is removed so that suffix checks and the copy's
                        // name use the source name. A name that starts with that text (inst 0) is
                        // left as it is.
                        if (inst > 0) name = name.Substring(0, inst);
                        string suffix; string part = StripEyeSuffix(name, out suffix);
                        // A pure eye part is switched off as a whole.
                        if (IsPureEyePart(part, r)) { if (!r.enabled) break; r.enabled = false; eyeOff++; break; }
                        Color emis; string glowKey; Texture glowTex;
                        // Materials with a non-empty eye suffix are swapped even when they have no
                        // glow. Other materials are swapped only when GetGlow reports glow.
                        if (suffix.Length == 0 && !GetGlow(m, out glowKey, out glowTex, out _, out emis)) continue;
                        // Share one no-glow copy per source material.
                        int id = m.GetInstanceID();
                        Material copy;
                        // A cached copy that has since been destroyed compares equal to null under
                        // Unity's equality, so a new one is built and stored again.
                        if (!_noGlowCache.TryGetValue(id, out copy) || copy == null)
                        {
                            copy = new Material(m) { name = name + "_noglow" };
                            // Only the emission colour properties the shader actually has are set
                            // to black.
                            foreach (string p in new[] { "_EmissionColor", "_EmissiveColor", "_GlowColor" })
                                if (copy.HasProperty(p)) copy.SetColor(p, Color.black);
                            // Every texture property whose name contains "emis" or "glow" (in any
                            // case) is cleared. An exception here is swallowed, so the colour and
                            // keyword changes still apply.
                            try { foreach (string p in copy.GetTexturePropertyNames())
                                    if (p.IndexOf("emis", StringComparison.OrdinalIgnoreCase) >= 0
                                        || p.IndexOf("glow", StringComparison.OrdinalIgnoreCase) >= 0) copy.SetTexture(p, null); } catch { }
                            copy.DisableKeyword("_EMISSION");
                            _noGlowCache[id] = copy;
                        }
                        // The counter goes up for each slot swapped, so a cached copy reused on
                        // another renderer is counted again.
                        mats[i] = copy; swapped = true; noGlow++;
                    }
                    // The array is written back only when a slot changed, which leaves untouched
                    // renderers as they were.
                    if (swapped) r.sharedMaterials = mats;
                }
            }
            _log?.LogInfo($"WorldwalkerCape: helmet-face style applied (hood x{HelmetHoodWiden:0.00}, {eyeOff} eye part(s) off, {noGlow} material(s) without glow).");
        }

        /// <summary>
        /// Trims the worn helmet where it pokes out of the hood. Horns, antlers, crests and
        /// plumes and every part wholly above the cut are hidden; readable mesh parts that cross
        /// the cut get a copy without the triangles above it. The cut height is the top of the
        /// hood meshes less the configured margin.
        /// </summary>
        private static void ClipHelmetTop(VisEquipment ve, int key, List<GameObject> capeInstances)
        {
            try
            {
                // The FieldInfo is looked up once and cached for later calls.
                if (_helmetField == null) _helmetField = AccessTools.Field(typeof(VisEquipment), "m_helmetItemInstance");
                GameObject helmet = _helmetField?.GetValue(ve) as GameObject;
                if (helmet == null) return;

                // If Valheim has torn the helmet down and made a new one (helmet changed in the
                // inventory), the old clips are gone with it. Stop tracking and cut the new one.
                GameObject trackedGo;
                // RestoreHelmetClip also removes this key's throttle entry, so a replaced helmet
                // gets past the one-second check below and is cut at once.
                if (_clipHelmetGo.TryGetValue(key, out trackedGo) && trackedGo != helmet)
                    RestoreHelmetClip(key);
                _clipHelmetGo[key] = helmet;

                // Re-run at most once a second.
                float next;
                // Unscaled time is used, so the throttle keeps running while the game's time scale
                // is changed or zero.
                if (_nextClipAt.TryGetValue(key, out next) && Time.unscaledTime < next) return;
                _nextClipAt[key] = Time.unscaledTime + 1f;

                // The cut is measured in the space of the joint Valheim puts the helmet on.
                Transform jointT = AccessTools.Field(typeof(VisEquipment), "m_helmet")?.GetValue(ve) as Transform;
                if (jointT == null) return;
                // NaN marks that no hood renderer has been found yet.
                float cut = float.NaN;
                // The cut height is the highest world-space bounds top among the enabled skinned
                // renderers whose object name ends with HoodMark, taken across all cape instances.
                foreach (GameObject cap in capeInstances)
                {
                    if (cap == null) continue;
                    foreach (SkinnedMeshRenderer sr in cap.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        if (sr == null || !sr.enabled) continue;
                        if (sr.gameObject.name.EndsWith(HoodMark, StringComparison.Ordinal))
                            cut = float.IsNaN(cut) ? sr.bounds.max.y : Mathf.Max(cut, sr.bounds.max.y);
                    }
                }
                // With no enabled hood mesh there is nothing to measure against, so no change is
                // made.
                if (float.IsNaN(cut)) return;
                // The margin lowers the cut in world units, so the helmet is trimmed a little
                // below the hood's top edge.
                cut -= HelmetCutMargin;
                // The world height is turned into the joint's local y by using a point straight
                // above or below the joint. With an unrotated, unscaled joint at y 1.65 and a cut
                // of 1.80, cutLocal is 0.15.
                float cutLocal = jointT.InverseTransformPoint(new Vector3(
                    jointT.position.x, cut, jointT.position.z)).y;

                List<ClipRec> list;
                // The per-key list outlives each run, so the original mesh and the earlier enabled
                // state are remembered for restoring.
                if (!_clipped.TryGetValue(key, out list)) { list = new List<ClipRec>(); _clipped[key] = list; }
                // Horns, antlers, crests and plumes are hidden whole.
                string[] loosePart = { "horn", "antler", "crest", "plume" };
                int hiddenHair = 0, cutHead = 0, notReadable = 0;

                foreach (Renderer r in helmet.GetComponentsInChildren<Renderer>(true))
                {
                    // Particle, trail and line renderers have no mesh to cut or judge, so they are
                    // left alone.
                    if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                    // An existing record supplies the original mesh, because the filter may
                    // already hold a cut copy.
                    ClipRec rec = list.Find(x => x.R == r);
                    Mesh orig = rec != null ? rec.Orig
                        : (r.GetComponent<MeshFilter>() != null ? r.GetComponent<MeshFilter>().sharedMesh
                            : (r as SkinnedMeshRenderer != null) ? ((SkinnedMeshRenderer)r).sharedMesh : null);
                    // Without a mesh the name is empty, so only the renderer's own name is checked
                    // for the loose-part words.
                    string meshName = orig != null ? orig.name : "";
                    bool looseThing = false;
                    foreach (string p in loosePart)
                        if (r.name.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0
                            || meshName.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0) { looseThing = true; break; }
                    Bounds b = r.bounds;
                    // This test uses world bounds: a part whose lowest point is above the cut is
                    // wholly above it.
                    bool hair = b.min.y > cut;
                    // Loose parts and parts wholly above the cut are hidden, not cut.
                    if (looseThing || hair)
                    {
                        // The record stores WasOn before the renderer is hidden, so
                        // RestoreHelmetClip can set the state back.
                        if (rec == null)
                        {
                            rec = new ClipRec { R = r, F = r.GetComponent<MeshFilter>(), Orig = r.GetComponent<MeshFilter>() != null ? r.GetComponent<MeshFilter>().sharedMesh : null, WasOn = r.enabled };
                            list.Add(rec);
                        }
                        // Only renderers that were still on are counted, so repeated runs on an
                        // already hidden part do not log again.
                        if (r.enabled) { r.enabled = false; hiddenHair++; }
                    }
                    else if (b.max.y <= cut)
                    {
                        // Nothing to cut, and the bounds say so without building anything.
                    }
                    else if (!(r is MeshRenderer mr) || mr.GetComponent<MeshFilter>() == null || orig == null || !orig.isReadable)
                    {
                        // Skinned meshes, renderers without a MeshFilter and meshes without
                        // CPU-readable data cannot be cut here, so they are only counted.
                        notReadable++;
                    }
                    else
                    {
                        // A cut within 0.01 local units of the last one is skipped, which avoids
                        // building a new mesh every second.
                        if (rec != null && !float.IsNaN(rec.Cut) && Mathf.Abs(rec.Cut - cutLocal) < 0.01f) continue;
                        if (rec == null)
                        {
                            rec = new ClipRec { R = r, F = r.GetComponent<MeshFilter>(), Orig = orig, WasOn = r.enabled };
                            list.Add(rec);
                        }
                        // The earlier cut copy is kept aside so it can be destroyed after the new
                        // copy replaces it. Only copies carrying the "_nohorn" name from
                        // CutMeshAbove are destroyed, never the original.
                        Mesh oldCut = rec.F.sharedMesh;
                        rec.F.sharedMesh = CutMeshAbove(rec.Orig, r.transform, jointT, cutLocal, out _);
                        if (oldCut != null && oldCut != rec.Orig && oldCut.name.EndsWith("_nohorn", StringComparison.Ordinal)) UnityEngine.Object.Destroy(oldCut);
                        // The stored local cut height is what the 0.01 check compares against on
                        // later runs.
                        rec.Cut = cutLocal;
                        cutHead++;
                    }
                }
                // Log when something changed, and only once for pieces that could not be cut.
                if (hiddenHair > 0 || cutHead > 0 || notReadable > 0)
                {
                    // HashSet.Add returns true only the first time for a key, so a run where only
                    // unreadable pieces turn up is logged once per VisEquipment.
                    if (hiddenHair + cutHead > 0 || _clipNotReadableLogged.Add(key))
                        _log?.LogInfo($"WorldwalkerCape: helmet top trimmed ({hiddenHair} piece(s) hidden, {cutHead} mesh(es) cut, {notReadable} piece(s) could not be cut because the game's mesh is not readable).");
                }
            }
            catch (Exception e) { _log?.LogWarning($"WorldwalkerCape: helmet top trim failed: {e.Message}"); }
        }

        /// <summary>
        /// Returns a copy of the mesh without the triangles whose centre lies above the cut
        /// height in the joint's space; nothing is subdivided. Removed counts the dropped triangles.
        /// </summary>
        private static Mesh CutMeshAbove(Mesh src, Transform meshTr, Transform joint, float cutLocalY, out int removed)
        {
            removed = 0;
            Vector3[] v = src.vertices;
            // The matrix maps mesh-local points through world space into the joint's local space.
            Matrix4x4 toJoint = joint.worldToLocalMatrix * meshTr.localToWorldMatrix;
            var localY = new float[v.Length];
            // Each vertex's height in joint space is computed once here and then shared by every
            // triangle that uses it.
            for (int i = 0; i < v.Length; i++) localY[i] = toJoint.MultiplyPoint3x4(v[i]).y;

            // The copy keeps every vertex and attribute; only the index lists change, so vertices
            // above the cut remain in the copy but are no longer drawn.
            Mesh m = UnityEngine.Object.Instantiate(src);
            m.name = src.name + "_nohorn";
            // Each submesh is filtered on its own, so material slots stay matched to their
            // triangles.
            for (int sm = 0; sm < src.subMeshCount; sm++)
            {
                int[] t = src.GetTriangles(sm);
                var outT = new List<int>(t.Length);
                // The i + 2 bound stops at the last full triple if an index list length is not a
                // multiple of three.
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    // A triangle is judged by the mean height of its three corners. Corners at
                    // 0.10, 0.20 and 0.24 average 0.18, which is above a cut of 0.15, so the
                    // triangle is dropped. Triangles that cross the cut with a lower mean stay
                    // whole, so the edge follows the original triangles.
                    if ((localY[t[i]] + localY[t[i + 1]] + localY[t[i + 2]]) / 3f > cutLocalY) { removed++; continue; }
                    outT.Add(t[i]); outT.Add(t[i + 1]); outT.Add(t[i + 2]);
                }
                m.SetTriangles(outT, sm);
            }
            return m;
        }

        /// <summary>
        /// Undoes every hide and cut recorded for one VisEquipment key and forgets its tracking, so
        /// the next ClipHelmetTop call starts fresh.
        /// </summary>
        private static void RestoreHelmetClip(int key)
        {
            _clipHelmetGo.Remove(key);
            _nextClipAt.Remove(key);
            List<ClipRec> list;
            // Tracking is cleared even when no clip records exist.
            if (!_clipped.TryGetValue(key, out list)) return;
            _clipped.Remove(key);
            foreach (ClipRec rec in list)
            {
                if (rec == null || rec.R == null) continue;
                // The mesh is swapped back only for records that have both a filter and an
                // original mesh. Hidden skinned parts are only re-enabled.
                if (rec.F != null && rec.Orig != null)
                {
                    Mesh cutCopy = rec.F.sharedMesh;
                    rec.F.sharedMesh = rec.Orig;
                    if (cutCopy != null && cutCopy != rec.Orig && cutCopy.name.EndsWith("_nohorn", StringComparison.Ordinal)) UnityEngine.Object.Destroy(cutCopy);
                }
                // Each renderer gets back the enabled state it had before it was first hidden or
                // cut.
                rec.R.enabled = rec.WasOn;
            }
        }

        /// <summary>
        /// Switches off every further skinned mesh that repeats the same hood mesh on the same
        /// root bone, and logs the hood meshes found.
        /// </summary>
        private static void DedupeHoodMeshes(List<GameObject> instances)
        {
            try
            {
                var seen = new HashSet<string>();
                var sb = new StringBuilder("WorldwalkerCape: hood meshes:");
                int off = 0;
                foreach (GameObject g in instances)
                {
                    if (g == null) continue;
                    foreach (SkinnedMeshRenderer s in g.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        if (s == null || s.sharedMesh == null) continue;
                        // "_wide" is removed from the key, so a widened copy and its source mesh
                        // on the same root bone count as one.
                        string key = s.sharedMesh.name.Replace("_wide", "") + "|" + s.rootBone;
                        // The first renderer with a key stays on; later ones across all instances
                        // are marked as duplicates.
                        bool duplicate = !seen.Add(key);
                        sb.Append(" [" + s.name + " mesh=" + s.sharedMesh.name + (duplicate ? " DUPLICATE-off" : "") + "]");
                        // Only duplicates that are still enabled are switched off and counted.
                        if (duplicate && s.enabled) { s.enabled = false; off++; }
                    }
                }
                _log?.LogInfo(sb + " (" + off + " switched off)");
            }
            catch (Exception e) { _log?.LogWarning($"WorldwalkerCape: hood dedupe failed: {e.Message}"); }
        }

        // True when the position lies in the Mistlands.
        private static bool InMistlands(Vector3 pos)
        {
            // Any exception counts as not in the Mistlands, which makes both drop hooks skip.
            try { return WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(pos) == Heightmap.Biome.Mistlands; }
            catch { return false; }
        }

        /// <summary>Adds the cape, by chance, to the drops of a Mistlands creature; animals and wildlife are skipped.</summary>
        private static void OnCreatureDrops(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            // The __instance and __result parameter names follow Harmony's injection convention.
            // The ref result list is the drop list the hook appends to.
            try
            {
                // A null _dropEnabled means the config is not bound, and a chance of zero or below
                // turns creature drops off.
                if (__instance == null || __result == null || _dropEnabled == null || !_dropEnabled.Value
                    || _dropCreatureChance.Value <= 0f) return;
                ZNetScene zs = ZNetScene.instance;
                if (zs == null) return;
                string pn = Utils.GetPrefabName(__instance.gameObject);
                // Creatures without a prefab name, and those GlobalLootCurrency classes as animal
                // or wildlife, never drop the cape.
                if (string.IsNullOrEmpty(pn) || GlobalLootCurrency.IsAnimalOrWildlife(pn)) return;
                if (!InMistlands(__instance.transform.position)) return;

                // The chance is a percentage: Random.value times 100 gives 0 to 100. With a chance
                // of 2.5, a roll of 1.7 adds the cape and a roll of 3.1 does not.
                float roll = UnityEngine.Random.value * 100f;
                if (roll > _dropCreatureChance.Value) return;

                GameObject item = zs.GetPrefab(ItemPrefabName);
                // At most one cape is added per call.
                if (item != null) __result.Add(new KeyValuePair<GameObject, int>(item, 1));
            }
            catch (Exception e) { _log?.LogDebug($"WorldwalkerCape: creature drop failed: {e.Message}"); }
        }

        /// <summary>Adds the cape, by chance, to a Mistlands chest's default fill unless it already holds one.</summary>
        private static void OnChestDefaults(Container __instance)
        {
            try
            {
                if (__instance == null || _dropEnabled == null || !_dropEnabled.Value
                    || _dropChestChance.Value <= 0f) return;
                ZNetScene zs = ZNetScene.instance;
                if (zs == null) return;
                Inventory inv = __instance.GetInventory();
                if (inv == null) return;
                if (!InMistlands(__instance.transform.position)) return;

                // The roll uses the same percentage scale as creature drops, with the chest chance
                // setting.
                float roll = UnityEngine.Random.value * 100f;
                if (roll > _dropChestChance.Value) return;

                GameObject item = zs.GetPrefab(ItemPrefabName);
                if (item == null) return;
                // The duplicate check runs after the roll and compares each item's drop prefab
                // name with the cape's prefab name.
                var all = inv.GetAllItems();
                for (int i = 0; i < all.Count; i++)
                {
                    ItemDrop.ItemData d = all[i];
                    if (d?.m_dropPrefab != null && d.m_dropPrefab.name == ItemPrefabName) return;
                }
                inv.AddItem(item, 1);
            }
            catch (Exception e) { _log?.LogDebug($"WorldwalkerCape: chest drop failed: {e.Message}"); }
        }

        /// <summary>
        /// Builds requirements from a config list of entries such as "Feathers:10:5" (name, amount,
        /// optional recover amount), falling back to DefaultRecipe when the setting is unbound or
        /// blank.
        /// </summary>
        private static List<Piece.Requirement> BuildRecipe(ObjectDB odb)
        {
            var reqs = new List<Piece.Requirement>();
            string list = (_recipeList != null && !string.IsNullOrWhiteSpace(_recipeList.Value)) ? _recipeList.Value : DefaultRecipe;
            // Entries may be separated by commas or semicolons, and empty entries are dropped.
            string[] entries = list.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string entry in entries)
            {
                string[] p = entry.Trim().Split(':');
                if (p.Length < 2) continue;
                // An entry with an amount that does not parse or is zero or below is skipped
                // without a warning.
                if (!int.TryParse(p[1].Trim(), out int amt) || amt <= 0) continue;
                int recover = 0;
                // A negative recover amount becomes 0, and one that does not parse leaves it at 0.
                if (p.Length > 2 && int.TryParse(p[2].Trim(), out int rec)) recover = Math.Max(0, rec);
                int before = reqs.Count;
                AddReq(odb, reqs, p[0].Trim(), amt, recover);
                // AddReq reports nothing directly, so an unchanged list count is how a missing
                // item is detected.
                if (reqs.Count == before) _log?.LogWarning($"WorldwalkerCape: recipe item '{p[0].Trim()}' was not found and is left out.");
            }
            return reqs;
        }

        private static void OnEquipmentVisualsUpdated(VisEquipment __instance)
        {
            try
            {
                if (__instance == null) return;
                // Holding cape
                if (WearsOurCape(__instance))
                {
                    // This VisEquipment's stored pack-scan entry is removed before back items are
                    // nudged.
                    _nextPackScan.Remove(__instance.GetInstanceID());
                    NudgeBackItems(__instance, apply: true);
                }
            }
            catch (Exception e)
            {
                _log?.LogWarning($"WorldwalkerCape: layer update failed: {e.Message}");
            }
        }

        // Checks the shoulder slot after an equip change and applies the hood, helmet and
        // style fixes while the cape is worn.
        private static void OnShoulderEquipped(VisEquipment __instance)
        {
            try
            {
                if (__instance == null) return;
                // The shoulder-related fields of VisEquipment are found once by name and cached.
                // The loop below works by each field's runtime value type.
                if (_shoulderFields == null)
                    _shoulderFields = AccessTools.GetDeclaredFields(typeof(VisEquipment))
                        .Where(f => f != null && f.Name.IndexOf("shoulder", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();

                // Stable hashes of both prefab names are matched against int fields, and the names
                // themselves against string fields.
                int ourHash = ItemPrefabName.GetStableHashCode();
                int holyHash = HolyPrefabName.GetStableHashCode();
                bool ourCape = false;
                int variant = 0;
                GameObject firstInstance = null;
                var instances = new List<GameObject>();
                for (int i = 0; i < _shoulderFields.Length; i++)
                {
                    object val = _shoulderFields[i].GetValue(__instance);
                    if (val is int hash)
                    {
                        int h = (int)hash;
                        // An int field whose name contains "variant" gives the style variant and
                        // is not tested as a cape hash.
                        if (_shoulderFields[i].Name.IndexOf("variant", StringComparison.OrdinalIgnoreCase) >= 0) { variant = h; continue; }
                    }
                    // The attach instances come from either a single GameObject field or any
                    // enumerable of GameObjects, and the first one found is kept for the
                    // once-per-equip check.
                    if (val is int iv && (iv == ourHash || iv == holyHash)) ourCape = true;
                    else if (val is string s && (string.Equals(s, ItemPrefabName, StringComparison.Ordinal) || string.Equals(s, HolyPrefabName, StringComparison.Ordinal))) ourCape = true;
                    else if (val is GameObject single) { if (single != null) { instances.Add(single); if (firstInstance == null) firstInstance = single; } }
                    else if (val is System.Collections.IEnumerable en) foreach (object o in en) if (o is GameObject g && g != null) { instances.Add(g); if (firstInstance == null) firstInstance = g; }
                }

                int key = __instance.GetInstanceID();
                // Without the cape, all per-key helmet, clip and back-item changes are undone. The
                // Count checks skip these calls when nothing is tracked anywhere.
                if (!ourCape) { _shoulderSeen.Remove(key); if (_clipped.Count > 0) RestoreHelmetClip(key); if (_hiddenHelmet.Count > 0) RestoreHelmet(key); if (_nudgedBack.Count > 0) NudgeBackItems(__instance, false); return; }
                NudgeBackItems(__instance, apply: true);
                // The face style needs the config switch and a variant of 2 or more.
                bool faceStyle = HelmetFaceStyle && variant >= 2;
                // Hide only the helmet's visual while the cape is worn; with the face style the
                // helmet stays unless the face style is set to hide it.
                if (HideHelmet && (!faceStyle || FaceHidesHelmet)) HideHelmetFor(__instance, key, false);
                else if (_hiddenHelmet.Count > 0) RestoreHelmet(key);
                // Clipping runs only when the helmet stays visible in face style; otherwise any
                // earlier clip is undone.
                if (faceStyle && HelmetHideHorns && !FaceHidesHelmet) ClipHelmetTop(__instance, key, instances);
                else if (_clipped.Count > 0) RestoreHelmetClip(key);

                int inst = __instance.GetInstanceID();
                int firstId = firstInstance != null ? firstInstance.GetInstanceID() : 0;
                // The setup below runs once for each new first attach instance. The helmet
                // handling above still runs on every call.
                if (_shoulderSeen.TryGetValue(inst, out int prevId) && prevId == firstId) return;
                _shoulderSeen[inst] = firstId;
                // Past 64 entries the map is cleared to bound its size, which only causes a repeat
                // of the setup for visuals already seen.
                if (_shoulderSeen.Count > 64) _shoulderSeen.Clear();

                // The game creates the visual copy from an attach_<bone> or attach_skin child.
                // Do not parent it to the shoulder transform ourselves: VisEquipment owns that model.
                if (firstInstance == null)
                {
                    _log?.LogWarning("WorldwalkerCape: shoulder slot holds the cape but VisEquipment created no attach instances. The prefab needs an 'attach_<bone>' or 'attach_skin' child.");
                    return;
                }
                // Hood fix first, so the diagnostics below see and print the FINAL shape.
                try
                {
                    Transform helmetJoint = AccessTools.Field(typeof(VisEquipment), "m_helmet")?.GetValue(__instance) as Transform;
                    // If the reflected field is missing or empty, the joint is looked up by the
                    // child name "Helmet".
                    if (helmetJoint == null) helmetJoint = FindChildRecursive(__instance.transform, "Helmet");
                    _log?.LogInfo($"WorldwalkerCape: game helmet joint is '{(helmetJoint != null ? helmetJoint.name : "n/a")}' (config HoodBone={HoodBone}).");
                    // The steps run in order: joint fix, duplicate removal, holy style (variant 1,
                    // or variant 3 with the face style), then either the face style or the eye
                    // colour.
                    if (_featherBuilt) FixHoodJoint(helmetJoint, instances);
                    if (_featherBuilt) DedupeHoodMeshes(instances);
                    if (_featherBuilt) { if (variant == 1 || (HelmetFaceStyle && variant == 3)) ApplyHolyStyle(instances); }
                    if (_featherBuilt && faceStyle) ApplyHelmetFaceStyle(instances);
                    else if (_featherBuilt) ApplyEyeColor(__instance, instances);
                    if (_featherBuilt && faceStyle) LogHeadPieces(__instance, instances);
                }
                catch (Exception e) { _log?.LogWarning($"WorldwalkerCape: hood joint fix failed: {e.Message}"); }
                // Every renderer under the equip visual and the hood root is switched on, and the
                // count is logged.
                int renderers = 0;
                Transform mesh = FindChildRecursive(firstInstance.transform, EquipVisualName);
                if (mesh != null)
                {
                    foreach (Renderer r in mesh.GetComponentsInChildren<Renderer>(true)) { r.enabled = true; renderers++; }
                }
                Transform hoodRoot = FindChildRecursive(firstInstance.transform, "WorldwalkerCape_HoodRoot");
                if (hoodRoot != null)
                {
                    foreach (Renderer r in hoodRoot.GetComponentsInChildren<Renderer>(true)) { r.enabled = true; renderers++; }
                }
                // The holy flag uses the same variant test as the holy style step above.
                _holyNow = variant == 1 || (HelmetFaceStyle && variant == 3);
                if (_featherBuilt) FinishHoodSwap(instances, faceStyle, __instance);
                if (_featherBuilt && faceStyle) { try { LogHeadPieces(__instance, instances); } catch { } }
                // The log message depends on whether the equip visual child was found and whether
                // the feather cape was built.
                if (mesh == null && _featherBuilt)
                    _log?.LogInfo($"WorldwalkerCape: feather cape + hood equipped (parent '{firstInstance.name}').");
                else if (mesh == null)
                    _log?.LogError($"WorldwalkerCape: shoulder instance '{firstInstance.name}' does not contain '{EquipVisualName}'.");
                else
                    _log?.LogInfo($"WorldwalkerCape: equipped visual present on player shoulder (once per equip); renderers={renderers}, parent '{firstInstance.name}'.");
            }
            catch (Exception e)
            {
                _log?.LogError($"WorldwalkerCape: shoulder visual check failed: {e}");
            }
        }

        /// <summary>
        /// Depth-first search that checks a node before its children and returns the first exact,
        /// case-sensitive name match, or null.
        /// </summary>
        private static Transform FindChildRecursive(Transform root, string childName)
        {
            if (root == null) return null;
            if (string.Equals(root.name, childName, StringComparison.Ordinal)) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindChildRecursive(root.GetChild(i), childName);
                if (found != null) return found;
            }
            return null;
        }

        private static void RegisterInZNetScene(ZNetScene scene)
        {
            if (scene == null) return;
            RegisterOneInZNetScene(scene, _registeredPrefab);
            RegisterOneInZNetScene(scene, _holyPrefab);
        }
        private static void RegisterOneInZNetScene(ZNetScene scene, GameObject prefab)
        {
            if (prefab == null) return;
            int hash = prefab.name.GetStableHashCode();
            // The list entry is added only once, while the name-hash map is overwritten, so
            // lookups by the prefab name's hash find this prefab.
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            var named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs")?.GetValue(scene) as Dictionary<int, GameObject>;
            if (named != null) named[hash] = prefab;
        }

        private static void RegisterInObjectDB(ObjectDB odb)
        {
            if (odb == null) return;
            // Each prefab's recipe is named "Recipe_" plus its prefab name.
            RegisterOneInObjectDB(odb, _registeredPrefab, "Recipe_" + ItemPrefabName);
            RegisterOneInObjectDB(odb, _holyPrefab, "Recipe_" + HolyPrefabName);
        }

    }
}
