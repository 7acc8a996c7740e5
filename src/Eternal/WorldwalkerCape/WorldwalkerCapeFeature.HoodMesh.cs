/*
 * Builds and adjusts the hood worn with the cape. AddHoodVisuals copies the renderer-bearing
 * children of a hood prefab into a clone through CopyHoodChild. CopyHoodChild widens their skinned
 * meshes and tags those renderers with HoodMark. CutFaceOpening later cuts a face window out of
 * HoodMark meshes that are readable. For locked meshes, BuildOpenHood puts a procedural cowl from
 * BuildCowl in place of the hood, under a child named CowlName. FinishHoodSwap uses the AltMark
 * and HoodMark suffixes and CowlName objects to choose which layers show in face style, and
 * recolours and widens the kept layer; the _widenCache, _openCache and _altDark dictionaries let
 * repeated calls reuse built meshes and materials.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;


namespace Eternal.WorldwalkerCape
{
    internal static partial class WorldwalkerCapeFeature
    {
        /// <summary>
        /// Handles each instance separately; a null instance is skipped. Any exception in the whole
        /// swap is caught and only logged as a warning, so a failure part way can leave some
        /// instances changed and others not.
        /// </summary>
        private static void FinishHoodSwap(List<GameObject> instances, bool faceStyle,
            VisEquipment ve)
        {
            try
            {
                // Multiplies HelmetHoodWiden for the kept alt layer. It stays 1 unless the
                // equipped helmet looks like a hood, _overHood is set and FaceHidesHelmet is
                // false. Any error in the helmet probe is swallowed below, so the scale then also
                // stays 1.
                float faceScale = 1f;
                try
                {
                    // The reflected helmet field is looked up once and then reused from
                    // _helmetField.
                    if (_helmetField == null)
                    {
                        _helmetField = AccessTools.Field(typeof(VisEquipment), "m_helmetItemInstance");
                    }
                    GameObject helmet = (ve != null) ? _helmetField?.GetValue(ve) as GameObject : null;
                    if (helmet != null)
                    {
                        // Checks the helmet object's own name first. Only when that fails does it
                        // search every renderer below it, including inactive ones.
                        bool isHood = helmet.name.IndexOf("hood",
                            StringComparison.OrdinalIgnoreCase) >= 0;
                        if (!isHood)
                        {
                            foreach (Renderer r in helmet.GetComponentsInChildren<Renderer>(true))
                            {
                                // The renderer name and its mesh name are joined, so a match in
                                // either counts. For example, renderer "Body" with mesh "CowlMesh"
                                // gives "BodyCowlMesh", which contains "cowl".
                                string hint = r.name;
                                if (r is MeshRenderer)
                                {
                                    MeshFilter mf = r.GetComponent<MeshFilter>();
                                    if (mf != null && mf.sharedMesh != null)
                                    {
                                        hint += mf.sharedMesh.name;
                                    }
                                }
                                else if (r is SkinnedMeshRenderer smr && smr.sharedMesh != null)
                                {
                                    hint += smr.sharedMesh.name;
                                }
                                if (hint.IndexOf("hood", StringComparison.OrdinalIgnoreCase) >= 0
                                    || hint.IndexOf("cowl", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    isHood = true;
                                    break;
                                }
                            }
                        }
                        if (isHood && _overHood != null && !FaceHidesHelmet)
                        {
                            faceScale = _overHood.Value;
                        }
                    }
                }
                catch
                {
                }
                // Checked across all instances before the main loop. An instance that has no alt
                // layer of its own can therefore still hide its worn hood because another instance
                // has one.
                bool altPresent = false;
                foreach (GameObject go in instances)
                {
                    if (go == null) continue;
                    foreach (SkinnedMeshRenderer lsm in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        if (lsm != null
                            && lsm.gameObject.name.EndsWith(AltMark, StringComparison.Ordinal))
                        {
                            altPresent = true;
                            break;
                        }
                    }
                    if (altPresent)
                    {
                        break;
                    }
                }
                // Sorts each instance's skinned renderers into payload (name ends with AltMark)
                // and worn (name ends with HoodMark). The AltMark test comes first, and renderers
                // matching neither suffix go in neither list.
                foreach (GameObject go in instances)
                {
                    if (go == null)
                    {
                        continue;
                    }
                    List<SkinnedMeshRenderer> payload = new List<SkinnedMeshRenderer>();
                    List<SkinnedMeshRenderer> worn = new List<SkinnedMeshRenderer>();
                    foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        if (smr == null)
                        {
                            continue;
                        }
                        if (smr.gameObject.name.EndsWith(AltMark, StringComparison.Ordinal))
                        {
                            payload.Add(smr);
                        }
                        else if (smr.gameObject.name.EndsWith(HoodMark, StringComparison.Ordinal))
                        {
                            worn.Add(smr);
                        }
                    }
                    // An instance with no alt payload is only touched in face style. If another
                    // instance has an alt layer, its worn hood is hidden and every cowl below it
                    // is destroyed. Otherwise the worn hood is hidden only while a cowl exists.
                    if (payload.Count == 0)
                    {
                        if (faceStyle && altPresent)
                        {
                            foreach (SkinnedMeshRenderer w in worn)
                            {
                                w.enabled = false;
                            }
                            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                            {
                                if (t != null && t.name == CowlName)
                                {
                                    UnityEngine.Object.Destroy(t.gameObject);
                                }
                            }
                        }
                        else if (faceStyle)
                        {
                            foreach (SkinnedMeshRenderer w in worn)
                            {
                                // Transform.Find with a plain name only looks at direct children,
                                // unlike the descendant walk used in the branch above.
                                if (go.transform.Find(CowlName) != null)
                                {
                                    w.enabled = false;
                                }
                            }
                        }
                        continue;
                    }
                    // Keeps the payload layer with the most vertices, and the first one wins a
                    // tie. For example, 800, 1200 and 1200 vertices keep the second. Layers
                    // without a mesh are skipped, and if all lack one, keepW stays null and every
                    // payload layer ends up disabled.
                    SkinnedMeshRenderer keepW = null;
                    foreach (SkinnedMeshRenderer p in payload)
                    {
                        if (p.sharedMesh == null)
                        {
                            continue;
                        }
                        if (keepW == null || p.sharedMesh.vertexCount > keepW.sharedMesh.vertexCount)
                        {
                            keepW = p;
                        }
                    }
                    if (faceStyle)
                    {
                        // The log line lists every payload layer with its vertex count and whether
                        // it is KEPT or off.
                        System.Text.StringBuilder plan = new System.Text.StringBuilder("WorldwalkerCape: hood layers:");
                        foreach (SkinnedMeshRenderer p in payload)
                        {
                            plan.Append(" [" + p.name + " verts="
                                + ((p.sharedMesh != null) ? p.sharedMesh.vertexCount : 0)
                                + ((p == keepW) ? " KEPT" : " off") + "]");
                        }
                        // Turns off every other enabled skinned layer except those whose
                        // "object|mesh" text contains "cape" but not "hood". For example,
                        // "CapeBody|cape_mesh" stays on while "cape_hood|x" goes off. Worn
                        // HoodMark layers are caught here as well.
                        foreach (SkinnedMeshRenderer lsm in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                        {
                            if (lsm == null || payload.Contains(lsm) || !lsm.enabled || lsm.sharedMesh == null)
                            {
                                continue;
                            }
                            string lid = lsm.gameObject.name + "|" + lsm.sharedMesh.name;
                            if (lid.IndexOf("cape", StringComparison.OrdinalIgnoreCase) >= 0
                                && lid.IndexOf("hood", StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                continue;
                            }
                            lsm.enabled = false;
                            plan.Append(" [" + lsm.name + " other layer off]");
                        }
                        _log?.LogInfo(plan.ToString());
                    }
                    foreach (SkinnedMeshRenderer p in payload)
                    {
                        // Outside face style, every payload layer is disabled. In face style only
                        // keepW stays visible.
                        p.enabled = faceStyle && p == keepW;
                        if (faceStyle && p == keepW)
                        {
                            // Takes the colour reference from the first material of the first
                            // non-particle renderer whose name contains "feather" and is not an
                            // alt layer. Failing that, it uses the first skinned renderer that is
                            // neither alt nor hood-marked.
                            Material goldRef = null;
                            foreach (Renderer fr in go.GetComponentsInChildren<Renderer>(true))
                            {
                                if (fr == null || fr is ParticleSystemRenderer)
                                {
                                    continue;
                                }
                                if (fr.gameObject.name.IndexOf("feather", StringComparison.OrdinalIgnoreCase) >= 0
                                    && !fr.gameObject.name.EndsWith(AltMark, StringComparison.Ordinal))
                                {
                                    Material[] fm = fr.sharedMaterials;
                                    if (fm != null && fm.Length > 0 && fm[0] != null)
                                    {
                                        goldRef = fm[0];
                                        break;
                                    }
                                }
                            }
                            if (goldRef == null)
                            {
                                foreach (SkinnedMeshRenderer g in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                                {
                                    if (g == null || g.sharedMesh == null
                                        || g.gameObject.name.EndsWith(AltMark, StringComparison.Ordinal)
                                        || g.gameObject.name.EndsWith(HoodMark, StringComparison.Ordinal))
                                    {
                                        continue;
                                    }
                                    Material[] gm = g.sharedMaterials;
                                    if (gm != null && gm.Length > 0 && gm[0] != null)
                                    {
                                        goldRef = gm[0];
                                        break;
                                    }
                                }
                            }
                            // Edits to this array take effect only when it is assigned back to
                            // sharedMaterials below. Slots that are null keep their place
                            // unchanged.
                            Material[] pm = p.sharedMaterials;
                            if (goldRef != null)
                            {
                                for (int mi = 0; mi < pm.Length; mi++)
                                {
                                    if (pm[mi] == null)
                                    {
                                        continue;
                                    }
                                    // The key packs the payload material ID, the reference ID and
                                    // the holy state into the low bit. For example, IDs 10 and 3
                                    // give (10*31+3)*2 = 626, or 627 while holy.
                                    int dkey = (pm[mi].GetInstanceID() * 31 + goldRef.GetInstanceID()) * 2 + (_holyNow ? 1 : 0);
                                    // A cached entry that Unity has destroyed compares equal to
                                    // null, so it is rebuilt here rather than reused.
                                    if (!_altDark.TryGetValue(dkey, out var dark) || dark == null)
                                    {
                                        // A flat-coloured copy of the payload material. Its tint
                                        // is set to the holy colour or the reference's average
                                        // colour, textures are cleared so the tint shows alone,
                                        // and emission is set to black with its keyword off.
                                        dark = new Material(pm[mi]);
                                        dark.name = pm[mi].name + "_capecolour";
                                        Color dc = _holyNow ? HolyColor(1f) : AverageColour(goldRef);
                                        foreach (string ck in new[] { "_Color", "_BaseColor", "_TintColor" })
                                        {
                                            if (dark.HasProperty(ck))
                                            {
                                                dark.SetColor(ck, dc);
                                            }
                                        }
                                        foreach (string tk in new[] { "_MainTex", "_BaseMap" })
                                        {
                                            if (dark.HasProperty(tk))
                                            {
                                                dark.SetTexture(tk, null);
                                            }
                                        }
                                        foreach (string ek in new[] { "_EmissionColor", "_EmissiveColor", "_GlowColor" })
                                        {
                                            if (dark.HasProperty(ek))
                                            {
                                                dark.SetColor(ek, Color.black);
                                            }
                                        }
                                        dark.DisableKeyword("_EMISSION");
                                        _altDark[dkey] = dark;
                                    }
                                    pm[mi] = dark;
                                }
                            }
                            p.sharedMaterials = pm;
                            // Widening runs after the material swap with onlyMarked false. It
                            // therefore applies to every enabled skinned renderer under the kept
                            // layer's object, using HelmetHoodWiden scaled by the helmet factor.
                            WidenSkinned(p.gameObject, HelmetHoodWiden * faceScale, false);
                        }
                    }
                    // With an alt layer in use, the worn hood and any cowl under this instance are
                    // removed, so only the recoloured layer remains.
                    if (faceStyle)
                    {
                        foreach (SkinnedMeshRenderer w in worn)
                        {
                            w.enabled = false;
                        }
                        foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                        {
                            if (t != null && t.name == CowlName)
                            {
                                UnityEngine.Object.Destroy(t.gameObject);
                            }
                        }
                    }
                }
                if (faceStyle)
                {
                    _log?.LogInfo("WorldwalkerCape: helmet-face style: Eitr-weave hood in the cape's colour in use where present.");
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning("WorldwalkerCape: hood swap failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns how many copies were added to the clone, one per CopyHoodChild call. Rigid
        /// renderers may be copied only when HoodStaticParts is on and the whole prefab has no
        /// skinned renderer, as recorded in _hoodHasSkinned.
        /// </summary>
        private static int AddHoodVisuals(GameObject clone, GameObject hoodSrc)
        {
            int added = 0;
            _hoodHasSkinned = hoodSrc.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length > 0;
            System.Text.StringBuilder dump = new System.Text.StringBuilder("WorldwalkerCape: Hood of Embla prefab children:");
            for (int ci = 0; ci < hoodSrc.transform.childCount; ci++)
            {
                Transform ch = hoodSrc.transform.GetChild(ci);
                int sk = ch.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length;
                int mr = ch.GetComponentsInChildren<MeshRenderer>(true).Length;
                dump.Append(" [" + ch.name + ": " + sk + " skinned, " + mr + " mesh]");
                // A child with no renderers still appears in the log dump but is not copied.
                if (sk + mr == 0)
                {
                    continue;
                }
                bool isAttach = ch.name.StartsWith("attach_", StringComparison.Ordinal);
                bool allowStatic = HoodStaticParts && !_hoodHasSkinned;
                // A child is copied once when it is an attach_ child or holds only one renderer
                // kind. For example, a child "Cloth" with 2 skinned and 0 mesh renderers becomes
                // "attach_skin". A purely rigid child is dropped unless static parts are allowed.
                if (isAttach || sk == 0 || mr == 0)
                {
                    if (sk == 0 && !allowStatic)
                    {
                        dump.Append(" (rigid part '" + ch.name + "' left out: HoodStaticParts=false)");
                    }
                    else
                    {
                        // attach_ children keep their own name. Rigid ones are named after
                        // HoodBone.
                        string nm = isAttach ? ch.name : (sk > 0 ? "attach_skin" : "attach_" + HoodBone);
                        added += CopyHoodChild(clone, ch, nm, true, allowStatic);
                    }
                }
                else
                {
                    // A mixed child is copied twice: one copy with only its skinned renderers,
                    // then, if allowed, one with only its rigid renderers. Each renderer is
                    // therefore shown at most once.
                    added += CopyHoodChild(clone, ch, "attach_skin", true, false);
                    if (allowStatic)
                    {
                        added += CopyHoodChild(clone, ch, "attach_" + HoodBone, false, true);
                    }
                    else
                    {
                        dump.Append(" (rigid renderers of '" + ch.name + "' left out: HoodStaticParts=false)");
                    }
                }
            }
            _log?.LogInfo(dump.ToString());
            return added;
        }

        /// <summary>
        /// Instantiates the child under the clone and sets its local position, rotation and scale
        /// to the source child's. It then disables the renderer kinds not kept and applies the eye
        /// mode. Always returns 1.
        /// </summary>
        private static int CopyHoodChild(GameObject clone, Transform child, string name,
            bool keepSkinned, bool keepStatic)
        {
            GameObject go = UnityEngine.Object.Instantiate(child.gameObject, clone.transform);
            go.name = name;
            go.transform.localPosition = child.localPosition;
            go.transform.localRotation = child.localRotation;
            go.transform.localScale = child.localScale;
            if (!keepSkinned)
            {
                foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    smr.enabled = false;
                }
            }
            if (!keepStatic)
            {
                foreach (MeshRenderer mr in go.GetComponentsInChildren<MeshRenderer>(true))
                {
                    mr.enabled = false;
                }
            }
            ApplyEyeMode(go);
            if (keepSkinned)
            {
                // Widening runs before the HoodMark suffix is added, so it uses onlyMarked false
                // and covers every enabled skinned renderer in the copy. Disabled ones are not
                // widened but are still marked.
                WidenSkinned(go, HoodWiden, false);
                foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    smr.gameObject.name = smr.gameObject.name + HoodMark;
                }
            }
            return 1;
        }

        /// <summary>
        /// Scales a skinned mesh uniformly by k about a low pivot. It does this by post-multiplying
        /// every bind pose with the scale, so vertices move in mesh space before skinning while the
        /// bones stay put. The widened copies are shared through _widenCache.
        /// </summary>
        private static void WidenSkinned(GameObject root, float k, bool onlyMarked)
        {
            // A factor within 0.001 of 1 leaves the mesh untouched and creates no copy.
            if (Mathf.Abs(k - 1f) < 0.001f)
            {
                return;
            }
            try
            {
                foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (smr == null || !smr.enabled || smr.sharedMesh == null)
                    {
                        continue;
                    }
                    if (onlyMarked && !smr.gameObject.name.EndsWith(HoodMark, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    Mesh src = smr.sharedMesh;
                    // The key is the source mesh ID plus k rounded to three decimals. For example,
                    // ID 5012 with k 1.08 gives "5012|1.080", so factors that differ by less than
                    // the rounding share one copy.
                    string key = src.GetInstanceID().ToString() + "|" + k.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
                    if (_widenCache.TryGetValue(key, out Mesh wide) && wide != null)
                    {
                        smr.sharedMesh = wide;
                        // Makes the renderer recompute its bounds every frame instead of using the
                        // stored mesh bounds, which do not include the widening.
                        smr.updateWhenOffscreen = true;
                        continue;
                    }
                    Mesh copy = UnityEngine.Object.Instantiate(src);
                    copy.name = src.name + "_wide";
                    Bounds b = src.bounds;
                    // Up is world up expressed in the renderer's local space. halfAlong is the
                    // bounds' half-size along that axis, and the pivot sits 15% of the height
                    // above the bottom. For example, extents (0.1, 0.2, 0.1) with up (0, 1, 0) put
                    // the pivot 0.14 below the centre.
                    Vector3 up = smr.transform.InverseTransformDirection(Vector3.up).normalized;
                    float halfAlong = Mathf.Abs(b.extents.x * up.x) + Mathf.Abs(b.extents.y * up.y) + Mathf.Abs(b.extents.z * up.z);
                    Vector3 pivot = b.center - up * halfAlong + up * (halfAlong * 2f * 0.15f);
                    // Moves the pivot to the origin, scales by k, then moves it back, so the pivot
                    // point itself does not shift.
                    Matrix4x4 push = Matrix4x4.TRS(pivot, Quaternion.identity, Vector3.one * k)
                        * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);
                    Matrix4x4[] bp = copy.bindposes;
                    for (int bi = 0; bi < bp.Length; bi++)
                    {
                        bp[bi] = bp[bi] * push;
                    }
                    copy.bindposes = bp;
                    _widenCache[key] = copy;
                    smr.sharedMesh = copy;
                    smr.updateWhenOffscreen = true;
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning("WorldwalkerCape: could not widen the skinned hood: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds an open ellipsoid cap with radii 0.17, 0.20 and 0.19 on x, y and z, lowered by
        /// 0.02. It has 15 rings from the top down to 125 degrees, and 37 columns whose first and
        /// last share a position so the UVs wrap. That gives 555 vertices.
        /// </summary>
        private static Mesh BuildCowl(float faceHalfDeg)
        {
            const float rx = 0.17f;
            const float ry = 0.20f;
            const float rz = 0.19f;
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();
            for (int r = 0; r <= 14; r++)
            {
                float phi = Mathf.Lerp(0f, 125f, r / 14f) * Mathf.Deg2Rad;
                for (int s2 = 0; s2 <= 36; s2++)
                {
                    float th = s2 / 36f * Mathf.PI * 2f;
                    verts.Add(new Vector3(rx * Mathf.Sin(phi) * Mathf.Sin(th),
                        ry * Mathf.Cos(phi) - 0.02f, rz * Mathf.Sin(phi) * Mathf.Cos(th)));
                    uvs.Add(new Vector2(s2 / 36f, 1f - r / 14f));
                }
            }
            for (int r = 0; r < 14; r++)
            {
                for (int s2 = 0; s2 < 36; s2++)
                {
                    // Each cell is tested at its centre angles. thC is folded into -180..180 so
                    // the face gap sits symmetrically around theta 0, which points along +z. For
                    // example, column 35 gives 355, which becomes -5.
                    float phiC = Mathf.Lerp(0f, 125f, (r + 0.5f) / 14f);
                    float thC = (s2 + 0.5f) / 36f * 360f;
                    if (thC > 180f)
                    {
                        thC -= 360f;
                    }
                    // Cells lower than 38 degrees from the top and within faceHalfDeg of the front
                    // are left out. With 50, ring 4 (centre 40.2 degrees) loses columns whose
                    // centres lie within 50 degrees either side of front.
                    if (phiC > 38f && Mathf.Abs(thC) < faceHalfDeg)
                    {
                        continue;
                    }
                    // Grid index is ring*37+column. For example, ring 0, column 0 gives corners 0,
                    // 1, 37 and 38. Each quad is emitted in both windings so the cowl shows from
                    // inside and outside.
                    int a = r * 37 + s2;
                    int b = a + 1;
                    int c2 = a + 37;
                    int d = c2 + 1;
                    tris.Add(a); tris.Add(c2); tris.Add(b);
                    tris.Add(b); tris.Add(c2); tris.Add(d);
                    tris.Add(a); tris.Add(b); tris.Add(c2);
                    tris.Add(b); tris.Add(d); tris.Add(c2);
                }
            }
            Mesh mesh = new Mesh { name = "EternalOpenHood" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Returns true only when it built a cowl. That needs the cowl option on, a HoodMark
        /// skinned renderer with a mesh that is not readable, and a helmet joint under the root.
        /// The cowl then replaces the hidden skinned hood and takes its materials.
        /// </summary>
        private static bool BuildOpenHood(GameObject go)
        {
            if (_cowlOn == null || !_cowlOn.Value)
            {
                return false;
            }
            try
            {
                SkinnedMeshRenderer hood = null;
                foreach (SkinnedMeshRenderer swm in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (swm != null && swm.gameObject.name.EndsWith(HoodMark, StringComparison.Ordinal)
                        && swm.sharedMesh != null)
                    {
                        hood = swm;
                        break;
                    }
                }
                if (hood == null || hood.sharedMesh.isReadable)
                {
                    return false;
                }
                Transform root = go.transform.root;
                Transform joint = FindChildRecursive(root, "Helmet_attach") ?? FindChildRecursive(root, "Helmet");
                if (joint == null)
                {
                    _log?.LogWarning("WorldwalkerCape: open hood: no helmet joint found.");
                    return false;
                }
                Transform old = go.transform.Find(CowlName);
                if (old != null)
                {
                    // Destroy takes effect at the end of the frame, so the old cowl briefly
                    // coexists with the new one under the same name.
                    UnityEngine.Object.Destroy(old.gameObject);
                }
                GameObject cowl = new GameObject(CowlName);
                cowl.transform.SetParent(go.transform, false);
                cowl.transform.localScale = Vector3.one * _cowlSize.Value;
                cowl.AddComponent<MeshFilter>().sharedMesh = BuildCowl(_cowlOpen.Value);
                Renderer cr = cowl.AddComponent<MeshRenderer>();
                cr.sharedMaterials = hood.sharedMaterials;
                CowlFollow follow = cowl.AddComponent<CowlFollow>();
                follow.Joint = joint;
                // Stores the root's rotation relative to the joint at build time. Offset equals
                // (0, _cowlUp, _cowlFwd), because transforming the zero vector as a direction
                // yields zero.
                follow.Rot = Quaternion.Inverse(joint.rotation) * root.rotation;
                follow.Offset = root.InverseTransformDirection(Vector3.zero)
                    + new Vector3(0f, _cowlUp.Value, _cowlFwd.Value);
                hood.enabled = false;
                _log?.LogInfo("WorldwalkerCape: open hood built (the game's hood mesh '"
                    + hood.sharedMesh.name + "' is locked); following '" + joint.name + "'.");
                return true;
            }
            catch (Exception ex)
            {
                _log?.LogWarning("WorldwalkerCape: open hood failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Replaces each HoodMark skinned mesh with a copy that lacks front-facing triangles inside
        /// a face window. The window is sized as fractions of the mesh's own extent along up,
        /// forward and side. Results are cached by mesh ID and the four opening settings, and
        /// unreadable meshes are skipped with a warning.
        /// </summary>
        private static void CutFaceOpening(GameObject root)
        {
            try
            {
                foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (smr == null || !smr.gameObject.name.EndsWith(HoodMark, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    Mesh src = smr.sharedMesh;
                    if (src == null)
                    {
                        continue;
                    }
                    string key = src.GetInstanceID().ToString() + "|" + _openWidth.Value.ToString("0.000")
                        + "|" + _openLow.Value.ToString("0.000") + "|" + _openHigh.Value.ToString("0.000")
                        + "|" + _openFront.Value.ToString("0.000");
                    if (_openCache.TryGetValue(key, out Mesh cached) && cached != null)
                    {
                        smr.sharedMesh = cached;
                        continue;
                    }
                    if (!src.isReadable)
                    {
                        _log?.LogWarning("WorldwalkerCape: face opening skipped, the hood mesh '" + src.name + "' is not readable.");
                        continue;
                    }
                    // Forward comes from the root transform, is converted into the renderer's
                    // local space and made perpendicular to up. Side is their cross product,
                    // giving three orthogonal measuring axes.
                    Transform racer = root.transform.root;
                    Vector3 headFwd = (racer != null) ? racer.forward : Vector3.forward;
                    Vector3 up = smr.transform.InverseTransformDirection(Vector3.up).normalized;
                    Vector3 fwd = smr.transform.InverseTransformDirection(headFwd).normalized;
                    fwd = (fwd - up * Vector3.Dot(fwd, up)).normalized;
                    Vector3 side = Vector3.Cross(up, fwd).normalized;
                    Vector3[] verts = src.vertices;
                    Vector3[] nrms = src.normals;
                    if (verts.Length == 0)
                    {
                        continue;
                    }
                    // Measures the mesh's extent along each of the three axes over all vertices. A
                    // mesh without vertices was already skipped, so these are always set here.
                    float minU = float.MaxValue, maxU = float.MinValue;
                    float minF = float.MaxValue, maxF = float.MinValue;
                    float minS = float.MaxValue, maxS = float.MinValue;
                    foreach (Vector3 v0 in verts)
                    {
                        float pu = Vector3.Dot(v0, up);
                        float pf = Vector3.Dot(v0, fwd);
                        float ps = Vector3.Dot(v0, side);
                        if (pu < minU) minU = pu;
                        if (pu > maxU) maxU = pu;
                        if (pf < minF) minF = pf;
                        if (pf > maxF) maxF = pf;
                        if (ps < minS) minS = ps;
                        if (ps > maxS) maxS = ps;
                    }
                    float sideC = (minS + maxS) * 0.5f;
                    float sideHalf = (maxS - minS) * 0.5f;
                    // Converts the fractions to positions. With forward range -0.1..0.1 and
                    // _openFront 0.3, the window starts at 0.04. The low edge is capped at high
                    // minus 0.05: with height 0..0.4 and both fractions 0.5, the window spans
                    // 0.18..0.2.
                    float openFrontPos = maxF - (maxF - minF) * _openFront.Value;
                    float openLowPos = minU + (maxU - minU) * Mathf.Min(_openLow.Value, _openHigh.Value - 0.05f);
                    float openHighPos = minU + (maxU - minU) * _openHigh.Value;
                    float openSideHalf = sideHalf * _openWidth.Value;
                    Mesh open = UnityEngine.Object.Instantiate(src);
                    open.name = src.name + "_open";
                    int removed = 0;
                    int totalTris = 0;
                    for (int sm = 0; sm < src.subMeshCount; sm++)
                    {
                        int[] idx0 = src.GetTriangles(sm);
                        List<int> kept = new List<int>(idx0.Length);
                        // Only whole index triples are read, so a trailing incomplete triple is
                        // dropped from the kept list.
                        for (int t = 0; t + 2 < idx0.Length; t += 3)
                        {
                            Vector3 a0 = verts[idx0[t]];
                            Vector3 b0 = verts[idx0[t + 1]];
                            Vector3 c0 = verts[idx0[t + 2]];
                            Vector3 cnt = (a0 + b0 + c0) / 3f;
                            float u = Vector3.Dot(cnt, up);
                            float f = Vector3.Dot(cnt, fwd);
                            float s2 = Vector3.Dot(cnt, side) - sideC;
                            // When normals are missing or do not match the vertices, every
                            // triangle counts as front-facing. Otherwise the sum of the three
                            // unnormalised normals must point forward by more than 0.3, which is
                            // up to 3 for unit normals facing straight ahead.
                            bool frontFacing = true;
                            if (nrms != null && nrms.Length == verts.Length)
                            {
                                Vector3 nrm = nrms[idx0[t]] + nrms[idx0[t + 1]] + nrms[idx0[t + 2]];
                                frontFacing = Vector3.Dot(nrm, fwd) > 0.3f;
                            }
                            totalTris++;
                            bool inWindow = f >= openFrontPos
                                && Mathf.Abs(s2) <= openSideHalf
                                && u >= openLowPos && u <= openHighPos;
                            // A triangle is removed only when its centroid is inside the window on
                            // all three axes and it faces forward, so the back of the hood inside
                            // the same box survives.
                            if (inWindow && frontFacing)
                            {
                                removed++;
                                continue;
                            }
                            kept.Add(idx0[t]);
                            kept.Add(idx0[t + 1]);
                            kept.Add(idx0[t + 2]);
                        }
                        open.SetTriangles(kept, sm);
                    }
                    _log?.LogInfo("WorldwalkerCape: face opening: removed " + removed + " of " + totalTris
                        + " triangles from '" + src.name + "' (" + verts.Length + " vertices; width "
                        + (maxS - minS).ToString("0.000") + ", height " + (maxU - minU).ToString("0.000")
                        + ", depth " + (maxF - minF).ToString("0.000") + ", front axis "
                        + fwd.ToString("0.00") + ", up axis " + up.ToString("0.00") + ").");
                    // When nothing was cut, the source mesh itself is cached under the key, so
                    // later calls keep the original mesh without trying again.
                    if (removed == 0)
                    {
                        _openCache[key] = src;
                        continue;
                    }
                    _openCache[key] = open;
                    smr.sharedMesh = open;
                    smr.updateWhenOffscreen = true;
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning("WorldwalkerCape: face opening failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Compares HoodEyes without regard to case. "Blue" recolours the eyes and "Hidden" removes
        /// the glow. "Original" leaves the copy as it is, and any other value, null included, makes
        /// the eyes tintable.
        /// </summary>
        private static void ApplyEyeMode(GameObject root)
        {
            string mode = HoodEyes;
            if (string.Equals(mode, "Blue", StringComparison.OrdinalIgnoreCase))
            {
                RecolorEyesBlue(root);
                return;
            }
            if (string.Equals(mode, "Hidden", StringComparison.OrdinalIgnoreCase))
            {
                RemoveHoodGlow(root);
                return;
            }
            if (!string.Equals(mode, "Original", StringComparison.OrdinalIgnoreCase))
            {
                MakeEyesTintable(root);
            }
        }
    }
}
