using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Eternal.WorldwalkerCape
{
    // ============================================================
    // Worldwalker Cape.
    //
    // Built as a clone of a vanilla cape, equipped in the shoulder slot,
    // with custom cape, wolf-fur and hood visuals plus a custom ground-drop model.
    // ============================================================
    internal static partial class WorldwalkerCapeFeature
    {
        private static void EnsurePrefabBuilt(ZNetScene scene)
{
    if (_registeredPrefab != null) return;

    var baseCape = FindGamePrefab(scene, "CapeLinen")
                   ?? FindGamePrefab(scene, "CapeDeerHide")
                   ?? FindGamePrefab(scene, "CapeTrollHide");
    // _registeredPrefab stays null here, so a later call retries the build.
    if (baseCape == null)
    {
        _log?.LogWarning("WorldwalkerCape: no vanilla base cape prefab found yet; will retry on ObjectDB.Awake.");
        return;
    }

    // Feather hood style builds its own prefab; when it succeeds the OBJ cape path is skipped.
    if (UseFeatherHood && TryBuildFeatherHoodPrefab(scene)) return;

    var capeMesh  = LoadOrBuildMesh("worldwalker_cape.obj", "Eternal_WorldwalkerCape_Mesh", ref _cachedCapeMesh);
    var capeMat   = GetOrCreateCapeMaterial(baseCape);
    var bodyMesh  = LoadOrBuildMesh("worldwalker_cape.obj", "Eternal_WorldwalkerCape_Body", ref _cachedBodyMesh, excludeGroup: "Hood");
    var hoodMesh  = LoadOrBuildMesh("worldwalker_cape.obj", "Eternal_WorldwalkerCape_Hood", ref _cachedHoodMesh, onlyGroup: "Hood");
    var furMesh   = LoadOrBuildMesh("worldwalker_wolf_fur_mantle.obj", "Eternal_WorldwalkerWolfFur_Mesh", ref _cachedFurMesh);
    var furMat    = GetOrCreateWolfFurMaterial(baseCape);
    var icon      = GetOrCreateIcon();

    // These returns come before the holder exists, so a failed attempt leaves nothing behind and
    // can be retried. The body, hood and fur meshes may be null and are handled downstream.
    if (capeMesh == null) { _log?.LogError("WorldwalkerCape: embedded cape OBJ could not be loaded (Eternal.worldwalker_cape.obj)."); return; }
    if (capeMat == null) { _log?.LogError("WorldwalkerCape: cape material could not be created. Check embedded albedo and the vanilla cape shader source."); return; }

    // Parent-building trick keeps the prefab inactive while nested objects build.
    var holder = new GameObject("Eternal_WorldwalkerCape_Holder");
    holder.SetActive(false);
    // This keeps the template alive across scene loads, since _registeredPrefab stays set and the
    // build never repeats.
    Object.DontDestroyOnLoad(holder);

    // The clone is created under the inactive holder, so it never becomes active in the hierarchy
    // while being modified.
    var prefab = Object.Instantiate(baseCape, holder.transform);
    // WearsOurCape matches the worn item by this name or its hash, so it must equal ItemPrefabName
    // rather than the clone's default name.
    prefab.name = ItemPrefabName;

    var drop = prefab.GetComponent<ItemDrop>();
    if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
    {
        var s = drop.m_itemData.m_shared;
        s.m_name = "$item_eternal_worldwalker_cape";
        s.m_description = "$item_eternal_worldwalker_cape_desc";
        s.m_itemType = ItemDrop.ItemData.ItemType.Shoulder;
        s.m_armor = 6f;
        s.m_armorPerLevel = 2f;
        s.m_maxQuality = 4;
        s.m_weight = 4f;
        if (icon != null) s.m_icons = new[] { icon };

        // Register the name/description texts under the item's localization keys
        // (looked up without the leading '$').
        if (Localization.instance != null)
        {
            try
            {
                // m_translations is a private field read by reflection; if it is absent, the texts
                // are simply not registered and the item shows raw keys.
                var dict = AccessTools.Field(typeof(Localization), "m_translations")
                              ?.GetValue(Localization.instance) as Dictionary<string, string>;
                if (dict != null)
                {
                    dict["item_eternal_worldwalker_cape"]      = DisplayName;
                    dict["item_eternal_worldwalker_cape_desc"] = Description;
                }
            }
            catch { }
        }
    }

    // This must run before the lookup below, because it creates the WorldwalkerCape_DropVisual
    // child.
    ApplyVisualsToClone(prefab, capeMesh, bodyMesh, hoodMesh, capeMat, furMesh, furMat);

    // The GROUND-DROP model: swap in our custom worldwalker_cape.obj + wolf fur
    // so a fallen cape no longer shows the inherited vanilla drop model.
    if (drop != null && drop.m_itemData != null)
    {
        var dropViz = prefab.transform.Find("WorldwalkerCape_DropVisual");
        if (dropViz != null)
        {
            dropViz.localScale = Vector3.one * 0.32f;
            // The drop prefab is this item prefab itself, so it carries the ItemDrop and the
            // registered name; the drop visual child shows the custom model on the ground.
            drop.m_itemData.m_dropPrefab = prefab;
            _log?.LogInfo("WorldwalkerCape: assigned custom ground-drop visual (cape + fur).");
        }
        else _log?.LogWarning("WorldwalkerCape: custom ground-drop visual was not found; inherited drop model remains assigned.");
    }

    _registeredPrefab = prefab;
    _log?.LogInfo($"WorldwalkerCape: built prefab '{ItemPrefabName}' from base '{baseCape.name}'.");
}

        /// <summary>
        /// Replaces the cloned cape's vanilla visuals with our custom worldwalker_cape.obj:
        /// the vanilla "attach" children are removed and the remaining vanilla renderers hidden,
        /// then a ground-drop visual and an equipped visual (body, fur, hood, optional face and
        /// back cover) are built.
        /// </summary>
        private static void ApplyVisualsToClone(GameObject root, Mesh capeMesh, Mesh bodyMesh, Mesh hoodMesh, Material capeMat,
                                                Mesh furMesh, Material furMat)
        {
            // Remove the shoulder's vanilla attach_* children so the cloth body/hood never
            // render on our equipped clone.
            for (int c = root.transform.childCount - 1; c >= 0; c--)
            {
                // The loop iterates backwards because destroying a child shifts the indexes of the
                // ones after it.
                var ch = root.transform.GetChild(c);
                if (ch.name.StartsWith("attach", StringComparison.OrdinalIgnoreCase))
                {
                    _log?.LogInfo($"WorldwalkerCape: removed vanilla '{ch.name}' from the cloned cape prefab.");
                    // DestroyImmediate is used because a deferred Destroy would leave the object
                    // visible to the renderer sweep just below.
                    Object.DestroyImmediate(ch.gameObject);
                }
            }
            // The sweep runs before any custom object is added, so only inherited renderers are
            // considered.
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                // Keep our custom Worldwalker renderers; disable all vanilla.
                if (r.gameObject.name.IndexOf("Worldwalker", StringComparison.OrdinalIgnoreCase) < 0)
                    r.enabled = false;
            }

            // 1) GROUND-DROP visual.
            var drop = new GameObject("WorldwalkerCape_DropVisual");
            drop.transform.SetParent(root.transform, false);
            drop.transform.localPosition = new Vector3(0f, 0.15f, 0f);
            // This is the same rotation the equipped body and hood use, so the OBJ's axes map the
            // same way on the ground.
            drop.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            drop.AddComponent<MeshFilter>().sharedMesh = capeMesh;
            drop.AddComponent<MeshRenderer>().sharedMaterial = capeMat;

            // Ground drop: wolf fur hanging over the cape's shoulders.
            if (furMesh != null && furMat != null)
            {
                var dropFur = new GameObject("WorldwalkerCape_DropFur");
                dropFur.transform.SetParent(drop.transform, false);
                dropFur.AddComponent<MeshFilter>().sharedMesh = furMesh;
                dropFur.AddComponent<MeshRenderer>().sharedMaterial = furMat;
            }

            // 2) EQUIPPED visual: an anchor holding the offset cape body.
            var anchor = new GameObject(EquipAnchorName);
            anchor.transform.SetParent(root.transform, false);
            var attach = anchor.transform;
            var holderMf = new GameObject(EquipVisualName);
            holderMf.transform.SetParent(attach, false);
            holderMf.transform.localPosition = new Vector3(0f, -CapeDown, -CapeBack);
            holderMf.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            // The 0.65 scale is shared with the hood (hs = 0.65 × HoodScale), so at HoodScale 1
            // the hood matches the body.
            holderMf.transform.localScale = Vector3.one * 0.65f;
            // The mesh is the BODY-ONLY part (hood removed) when both parts exist, so the hood
            // can be lengthened separately; otherwise the whole cape mesh.
            var holderMesh = (bodyMesh != null && hoodMesh != null) ? bodyMesh : capeMesh;
            var mf = holderMf.AddComponent<MeshFilter>();
            mf.sharedMesh = holderMesh;
            holderMf.AddComponent<MeshRenderer>().sharedMaterial = capeMat;

            // Equipped wolf fur, parented on the cape.
            if (furMesh != null && furMat != null)
            {
                var equipFur = new GameObject("WorldwalkerCape_EquipFur");
                // The fur inherits the body's offset, rotation and 0.65 scale through its parent.
                equipFur.transform.SetParent(holderMf.transform, false);
                equipFur.AddComponent<MeshFilter>().sharedMesh = furMesh;
                equipFur.AddComponent<MeshRenderer>().sharedMaterial = furMat;
            }

            // Hood as its OWN child of the anchor, so it can be made longer
            // independently without changing the body.
            if (bodyMesh != null && hoodMesh != null)
            {
                var hoodUp = new Vector3(0f, 0.37699997f + HoodUp - HoodLower, 0.0325f + HoodForward);
                var hoodRoot = new GameObject("WorldwalkerCape_HoodRoot");
                hoodRoot.transform.SetParent(attach, false);
                hoodRoot.transform.localPosition = hoodUp;
                // For example, HoodScale 1 gives hs 0.65.
                float hs = 0.65f * HoodScale;
                var hood = new GameObject("WorldwalkerCape_Hood");
                hood.transform.SetParent(hoodRoot.transform, false);
                hood.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);   // axis+Y into +Z
                hood.transform.localScale = new Vector3(hs, hs, hs * HoodLength); // longer downward
                // Push the mesh so extra length grows DOWNWARD past the shoulders.
                hood.transform.localPosition = -new Vector3(0f, 0.58f * hs * HoodLength, 0.05f * hs);
                hood.AddComponent<MeshFilter>().sharedMesh = hoodMesh;
                hood.AddComponent<MeshRenderer>().sharedMaterial = capeMat;
                // The face hangs from hoodRoot, not the hood, so HoodLength scaling never
                // stretches it. It is only built when the split meshes exist.
                if (FaceCover) BuildFace(hoodRoot.transform, capeMat);
            }

            // Rear cover (optional).
            if (BackCover) BuildBackCover(attach, capeMat);

            _log?.LogInfo($"WorldwalkerCape: equipped visual attached under '{attach.name}' " +
                          $"(cape mesh={mf.sharedMesh != null}, fur={furMesh != null && furMat != null}).");
        }

        /// <summary>Unit-scale sphere mesh used for the back cover and hood features, grabbed once from a
        /// throwaway Unity primitive. Null if unavailable.</summary>
        private static Mesh GetSphereMesh()
        {
            if (_sphereMesh != null) return _sphereMesh;
            // The throwaway primitive also carries a collider; destroying the object leaves the
            // shared built-in mesh usable, and it is cached statically.
            var tmp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _sphereMesh = tmp.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.DestroyImmediate(tmp);
            return _sphereMesh;
        }



        private static void BuildBackCover(Transform attach, Material capeMat)
        {
            try
            {
                var sphere = GetSphereMesh();
                if (sphere == null) return;
                // Black-out material on a CLONE, with every texture stripped so the cape's
                // cloth map cannot bleed through and tint it. Solid dark,
                // no emission — an opaque shadow slab behind the neck.
                var coverMat = new Material(capeMat) { name = "mat_worldwalker_back_cover" };
                coverMat.mainTexture = Texture2D.blackTexture;
                coverMat.SetTexture("_BumpMap", null);
                coverMat.SetTexture("_EmissionMap", null);
                coverMat.DisableKeyword("_EMISSION");
                coverMat.DisableKeyword("_NORMALMAP");
                // HasProperty guards against a base cape shader that lacks the property.
                if (coverMat.HasProperty("_Color")) coverMat.SetColor("_Color", new Color(0.04f, 0.04f, 0.05f, 1f));
                if (coverMat.HasProperty("_EmissionColor")) coverMat.SetColor("_EmissionColor", Color.black);
                var cover = new GameObject("WorldwalkerCape_BackCover");
                cover.transform.SetParent(attach, false);
                cover.transform.localPosition = new Vector3(0f, BackUp, -BackBack);
                // With the radius-0.5 sphere, the half-extents are 0.45, 0.36 and 0.15.
                cover.transform.localScale = new Vector3(0.9f, 0.72f, 0.30f);
                cover.AddComponent<MeshFilter>().sharedMesh = sphere;
                cover.AddComponent<MeshRenderer>().sharedMaterial = coverMat;
            }
            catch (Exception e) { _log?.LogWarning($"WorldwalkerCape: back cover failed: {e.Message}"); }
        }

        private static bool NameHasWord(string n, string[] words)
        {
            // A null or empty name never matches; the match is a case-insensitive substring test.
            if (string.IsNullOrEmpty(n)) return false;
            foreach (var w in words) if (n.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>Pushes back items AND carried backpacks off the cape.
        /// apply=true: nudges back items by BackItemOffset (bows/cloaks) and backpacks by
        /// BackItemOffset+BackpackOffset (past the shield/sword layer).
        /// apply=false: restores everything we moved for this player.</summary>
        private static void NudgeBackItems(VisEquipment vis, bool apply)
        {
            try
            {
                // The matching fields are cached once for all players: GameObject-typed fields
                // whose names contain both "back" and "instance".
                if (_backItemFields == null)
                    _backItemFields = AccessTools.GetDeclaredFields(typeof(VisEquipment))
                        .Where(f => f.FieldType == typeof(GameObject)
                            && f.Name.IndexOf("back", StringComparison.OrdinalIgnoreCase) >= 0
                            && f.Name.IndexOf("instance", StringComparison.OrdinalIgnoreCase) >= 0)
                        .ToArray();
                int veId = vis.GetInstanceID();
                // RESTORE — undo anything we moved for this player.
                if (!apply)
                {
                    if (_nudgedBack.Count == 0) return;
                    // The keys are collected first because removing from _nudgedOwner while
                    // enumerating it would throw.
                    var toRestore = new List<int>();
                    foreach (var kv in _nudgedOwner) if (kv.Value == veId) toRestore.Add(kv.Key);
                    foreach (var id in toRestore)
                    {
                        var pair = _nudgedBack[id];
                        // A destroyed item compares equal to null; its entries are still dropped,
                        // but there is nothing to restore.
                        if (pair.Key != null) pair.Key.transform.localPosition = pair.Value;
                        _nudgedBack.Remove(id); _nudgedOwner.Remove(id);
                    }
                    return;
                }

                // (A) Back items (bows/cloaks): ONLY the tracked equipped-instance fields.
                float shift = BackItemOffset;
                // A non-positive offset skips this pass entirely.
                for (int i = 0; shift > 0f && i < _backItemFields.Length; i++)
                {
                    var go = _backItemFields[i].GetValue(vis) as GameObject;
                    if (go == null) continue;
                    int id = go.GetInstanceID();
                    // Items already moved are skipped, so repeated calls never stack offsets. The
                    // stored position is always the pre-nudge one.
                    if (_nudgedBack.ContainsKey(id)) continue;
                    var parent = go.transform.parent;
                    // Using the character's backward direction, converted into the parent's space,
                    // makes the push point behind the player whatever the parent's rotation.
                    var back = parent != null ? parent.InverseTransformDirection(-vis.transform.forward) : Vector3.back;
                    // This converts world metres into the parent's local units, assuming uniform
                    // scale; the 0.01 floor avoids a near-zero divisor. For example, a shift of
                    // 0.1 under a parent scaled 0.5 moves 0.2 local units, which is still 0.1 m in
                    // the world.
                    float plen = parent != null ? Mathf.Max(0.01f, parent.lossyScale.x) : 1f;
                    _nudgedBack[id] = new KeyValuePair<GameObject, Vector3>(go, go.transform.localPosition);
                    _nudgedOwner[id] = veId;
                    go.transform.localPosition += back.normalized * (shift / plen);
                }

                // (B) BACKPACKS: only the outermost object whose name matches a backpack word,
                // pushed BackItemOffset+BackpackOffset back.
                float packShift = BackItemOffset + BackpackOffset;
                if (packShift > 0f)
                {
                    float nextScan;
                    // The scan runs at most once per second per VisEquipment. Unscaled time keeps
                    // the throttle independent of the time scale. The first call has no entry, so
                    // it scans at once.
                    if (!_nextPackScan.TryGetValue(veId, out nextScan) || Time.unscaledTime >= nextScan)
                    {
                        _nextPackScan[veId] = Time.unscaledTime + 1f;
                        var words = BackpackWords;
                        var trs = vis.GetComponentsInChildren<Transform>(true);
                        foreach (var t in trs)
                        {
                            if (t == null || t == vis.transform) continue;
                            var nm = t.name;
                            if (!NameHasWord(nm, words)) continue;
                            // Skip anything nested under another matching or already moved object.
                            bool nested = false;
                            // Walking ancestors up to the VisEquipment root stops a backpack's
                            // matching children from being moved a second time on top of their
                            // moved parent.
                            for (var p = t.parent; p != null && p != vis.transform; p = p.parent)
                                if (NameHasWord(p.name, words) || _nudgedBack.ContainsKey(p.gameObject.GetInstanceID())) { nested = true; break; }
                            if (nested) continue;
                            var go = t.gameObject;
                            int id = go.GetInstanceID();
                            if (_nudgedBack.ContainsKey(id)) continue;
                            var parent = go.transform.parent;
                            var back = parent != null ? parent.InverseTransformDirection(-vis.transform.forward) : Vector3.back;
                            float plen = parent != null ? Mathf.Max(0.01f, parent.lossyScale.x) : 1f;
                            _nudgedBack[id] = new KeyValuePair<GameObject, Vector3>(go, go.transform.localPosition);
                            _nudgedOwner[id] = veId;
                            go.transform.localPosition += back.normalized * (packShift / plen);
                            _log?.LogInfo($"WorldwalkerCape: backpack moved back {packShift:0.00} m (beyond shield/sword layer): '{go.name}' (parent '{(parent != null ? parent.name : "none")}').");
                        }
                    }
                }

                // Bound the dict.
                if (_nudgedBack.Count > 64)
                {
                    // ToList snapshots the keys so the dictionary is not modified during
                    // enumeration.
                    foreach (var id in _nudgedBack.Where(kv => kv.Value.Key == null).Select(kv => kv.Key).ToList())
                    { _nudgedBack.Remove(id); _nudgedOwner.Remove(id); }
                }
            }
            catch (Exception e) { _log?.LogWarning($"WorldwalkerCape: back item offset failed: {e.Message}"); }
        }

        /// <summary>While our cape is worn and HideHelmet is on, hides the worn helmet model.
        /// When a face-style hood is worn and FaceHidesHelmet is off, the helmet is restored instead.</summary>
        private static void OnHelmetEquipped(VisEquipment __instance)
        {
            try
            {
                if (__instance == null || !HideHelmet || !WearsOurCape(__instance)) return;
                int key = __instance.GetInstanceID();
                if (FaceStyleWorn(__instance) && !FaceHidesHelmet) { RestoreHelmet(key); return; } // deliberate helmet-style helm
                // Hide whatever helmet is worn (if any).
                HideHelmetFor(__instance, key, force: true);
            }
            catch { }
        }
        /// <summary>True when no config entry exists or the entry is on: a face-style hood then
        /// still hides the helmet.</summary>
        private static bool FaceHidesHelmet => _faceHideHelmet == null || _faceHideHelmet.Value;
        /// <summary>True when the face style is enabled and a shoulder variant field is 2 or higher.</summary>
        private static bool FaceStyleWorn(VisEquipment ve)
        {
            if (!HelmetFaceStyle) return false;
            // This is called only to fill the _shoulderFields cache.
            if (_shoulderFields == null) WearsOurCape(ve);
            // The first int-valued shoulder field with "variant" in its name decides the result;
            // if there is none, the result is false.
            foreach (var f in _shoulderFields)
            {
                if (f.Name.IndexOf("variant", StringComparison.OrdinalIgnoreCase) < 0) continue;
                var v = f.GetValue(ve);
                if (v is int variant) return variant >= 2;
            }
            return false;
        }
        private static bool WearsOurCape(VisEquipment ve)
        {
            if (_shoulderFields == null)
                _shoulderFields = AccessTools.GetDeclaredFields(typeof(VisEquipment))
                    .Where(f => f != null && f.Name.IndexOf("shoulder", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            // Shoulder fields may hold either a stable name hash or a prefab name, so both forms
            // are compared. The HolyPrefabName item also counts as our cape.
            int hash = ItemPrefabName.GetStableHashCode();
            int hashHelm = HolyPrefabName.GetStableHashCode();
            foreach (var f in _shoulderFields)
            {
                var v = f.GetValue(ve);
                if (v is int i) { if (i == hash || i == hashHelm) return true; }
                else if (v is string s) { if (s == ItemPrefabName || s == HolyPrefabName) return true; }
            }
            return false;
        }
        private static void HideHelmetFor(VisEquipment inst, int key, bool force = false)
        {
            if (_helmetField == null) _helmetField = AccessTools.Field(typeof(VisEquipment), "m_helmetItemInstance");
            if (_helmetField == null) return;
            var helmet = _helmetField.GetValue(inst) as GameObject;
            // With no helmet worn, the key is forgotten so a later restore does nothing.
            if (helmet == null) { _hiddenHelmet.Remove(key); return; }
            // Skip the renderer sweep while stable & time-gated.
            if (!force && _hiddenHelmet.TryGetValue(key, out var prev) && prev == helmet && Time.unscaledTime < _nextHelmetRescan) return;
            _nextHelmetRescan = Time.unscaledTime + 1f;
            // Both the renderers and the object are switched off; RestoreHelmet reverses both.
            foreach (var r in helmet.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            helmet.SetActive(false);
            _hiddenHelmet[key] = helmet;
        }
        private static void RestoreHelmet(int key)
        {
            if (!_hiddenHelmet.TryGetValue(key, out var helmet)) return;
            _hiddenHelmet.Remove(key);
            if (helmet == null) return;
            helmet.SetActive(true);
            foreach (var r in helmet.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
        }


        /// <summary>Black out the void INSIDE the hood: a black sphere just inside the opening,
        /// plus optional ice-blue glowing eyes.</summary>
        private static void BuildFace(Transform hoodRoot, Material capeMat)
        {
            try
            {
                var sMesh = GetSphereMesh();
                if (sMesh == null) return;
                var voidMat = new Material(capeMat) { name = "mat_worldwalker_hood_void" };
                voidMat.mainTexture = Texture2D.blackTexture;
                voidMat.SetTexture("_BumpMap", null);
                voidMat.SetTexture("_EmissionMap", null);
                voidMat.DisableKeyword("_EMISSION");
                voidMat.DisableKeyword("_NORMALMAP");
                if (voidMat.HasProperty("_Color")) voidMat.SetColor("_Color", Color.black);
                if (voidMat.HasProperty("_EmissionColor")) voidMat.SetColor("_EmissionColor", Color.black);
                var faceLocalPos = new Vector3(0f, FaceUp + FaceRaise, FaceForward);
                var faceBase = new Vector3(0.17f, 0.21f, 0.15f);
                var ov = new GameObject("WorldwalkerCape_FaceHollow");
                ov.transform.SetParent(hoodRoot, false);
                ov.transform.localPosition = faceLocalPos;
                // Unity's built-in sphere has radius 0.5, so doubling faceBase makes the semi-axes
                // exactly (0.17, 0.21, 0.15). The eye placement below relies on those radii.
                ov.transform.localScale = faceBase * 2f;
                ov.AddComponent<MeshFilter>().sharedMesh = sMesh;
                ov.AddComponent<MeshRenderer>().sharedMaterial = voidMat; // collider-free

                // Emissive eye pair sitting on the surface of the void sphere.
                if (!BlueEyes) return;
                var eyeMat = new Material(voidMat) { name = "mat_worldwalker_hood_eyes" };
                eyeMat.EnableKeyword("_EMISSION");
                // The colour is scaled to (0.8, 2.4, 3.2), so the emission exceeds 1 in two
                // channels.
                if (eyeMat.HasProperty("_EmissionColor")) eyeMat.SetColor("_EmissionColor", new Color(0.25f, 0.75f, 1f, 1f) * 3.2f);
                if (eyeMat.HasProperty("_Color")) eyeMat.SetColor("_Color", new Color(0.05f, 0.2f, 0.35f, 1f));
                float ex = 0.050f, ey = 0.030f, etz = 0.006f; // +-eye spread, axial, shell offset
                for (int side = -1; side <= 1; side += 2)
                {
                    float x = ex * side, y = ey;
                    // Follow the rounded void shell (radius faceBase) so the eyes
                    // lie on the sphere's surface instead of floating inside it.
                    float nx = x / faceBase.x, ny = y / faceBase.y;
                    // The eye depth is a point on the ellipsoid surface, z = c·sqrt(1 − (x/a)² −
                    // (y/b)²). For the right eye: nx = 0.05/0.17 ≈ 0.294 and ny = 0.03/0.21 ≈
                    // 0.143, so sqrt(0.893) ≈ 0.945, giving 0.15 × 0.945 + 0.006 ≈ 0.148. The 0.05
                    // floor keeps the root real if the spread is widened past the rim.
                    float axial = faceBase.z * Mathf.Sqrt(Mathf.Max(0.05f, 1f - nx*nx - ny*ny)) + etz;
                    var e = new GameObject(side < 0 ? "WorldwalkerCape_EyeL" : "WorldwalkerCape_EyeR");
                    e.transform.SetParent(hoodRoot, false);
                    e.transform.localPosition = faceLocalPos + new Vector3(x, y, axial);
                    e.transform.localScale = new Vector3(0.050f, 0.026f, 0.020f);
                    e.AddComponent<MeshFilter>().sharedMesh = sMesh;
                    e.AddComponent<MeshRenderer>().sharedMaterial = eyeMat;
                }
            }
            catch (Exception e) { _log?.LogWarning($"WorldwalkerCape: hood face cover failed: {e.Message}"); }
        }

        /// <summary>Move the static hood proxies onto the helmet joint, optionally widened by HoodWiden
        /// about their bottom centre.</summary>
        /// <param name="instances">The shoulder instances just spawned on the player.</param>
        private static void FixHoodJoint(Transform helmetJoint, List<GameObject> instances)
        {
            // A parent is required because its name is logged at the end.
            if (helmetJoint == null || helmetJoint.parent == null || instances == null) return;
            var originalParent = helmetJoint.parent;
            int moved = 0;
            foreach (var inst in instances)
            {
                if (inst == null || inst.transform == helmetJoint) continue;
                // When the hood has skinned geometry, hide the non-skinned hood-bone proxy.
                if (_hoodHasSkinned && inst.GetComponentInChildren<SkinnedMeshRenderer>(true) == null
                    && inst.name.StartsWith("attach_" + HoodBone, StringComparison.Ordinal))
                {
                    inst.SetActive(false);
                    continue;
                }
                // Instances already under the joint are skipped, so widening is never applied
                // twice.
                if (inst.transform.IsChildOf(helmetJoint)) continue;            // already fixed
                // Move ONLY static MeshRenderer proxies; SkinnedMeshRenderer clones stay
                // anchored at the body roots.
                if (inst.GetComponentInChildren<SkinnedMeshRenderer>(true) != null) continue;
                if (inst.GetComponentInChildren<MeshRenderer>(true) == null) continue;
                // Reparenting without keeping the world position, then resetting the local
                // transform, puts the proxy exactly on the joint.
                inst.transform.SetParent(helmetJoint, false);                   // reparent WITHOUT worldPositionStays
                inst.transform.localPosition = Vector3.zero;
                inst.transform.localRotation = Quaternion.identity;
                inst.transform.localScale = Vector3.one;
                var hw = HoodWiden;
                if (Mathf.Abs(hw - 1f) > 0.001f)
                {
                    var rends = inst.GetComponentsInChildren<MeshRenderer>(true);
                    Bounds b = default(Bounds); bool any = false;
                    // Renderer.bounds are world-space boxes taken after the reset to the joint
                    // with unit scale, so they describe the unwidened placement.
                    foreach (var rn in rends) { if (!any) { b = rn.bounds; any = true; } else b.Encapsulate(rn.bounds); }
                    if (any)
                    {
                        // Pivot near the mesh BOTTOM CENTRE, so scaling grows
                        // downward over the shoulders/upper body.
                        var bottomCentre = b.center - Vector3.up * b.extents.y + Vector3.up * (b.size.y * 0.15f);
                        var lp = helmetJoint.InverseTransformPoint(bottomCentre);
                        inst.transform.localScale = Vector3.one * hw;
                        // Scaling about pivot lp with the instance at the joint origin needs
                        // position = (1 − hw)·lp so that lp stays fixed. For example, hw 1.2 and
                        // lp (0, 0.1, 0) give position (0, −0.02, 0).
                        inst.transform.localPosition = (1f - hw) * lp;
                    }
                }
                moved++;
            }
            _log?.LogInfo($"WorldwalkerCape: moved {moved} static hood part(s) from " +
                          $"'{originalParent.name}' onto helmet joint '{helmetJoint.name}' " +
                          $"of {instances.Count} shoulder instance(s).");
        }
    }
}
