using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// The hill over Thor's Stone. The ground behind the Stone is raised towards the top of the rock
    /// face and eased back down to the existing terrain further out, with a flat crown left clear
    /// near the Stone.
    ///
    /// The work is the world's own terrain tool: a level operation at every grid point that needs
    /// raising, then a smooth pass over all but the points closest to the crown. It is done by the
    /// Stone's own owner, once, and a flag on the Stone's ZDO records that it is done.
    /// </summary>
    internal static class ThorHill
    {
        /// <summary>
        /// Done checks only this key. Renaming it would raise the hill again on worlds already
        /// done.
        /// </summary>
        private const string Flag = "ed_hill2";

        private const float MaxRaise = 7.8f, Grid = 1.5f, LevelRadius = 1.25f;
        private const float SideRun = 10f, BackRun = 26f;   // what the works reshapes, downhill and back

        // The resolved terrain seams.
        private static bool _looked, _ok;
        private static MethodInfo _findComp, _getAndCreate, _findHeightmap, _doOp, _applyOp;
        private static Type _settingsType;

        /// <summary>
        /// Done is a read: the hill is off in the settings, or the ZDO already carries the flag.
        /// </summary>
        internal static bool Done(ZDO z)
        {
            // When the hill setting is missing or off, every Stone counts as done.
            return Thor.StoneHill == null || !Thor.StoneHill.Value || (z != null && z.GetBool(Flag, false));
        }

        /// <summary>
        /// Raises it once, by the Stone's own owner. True means done (or nothing to do here) -
        /// callers retry until true.
        /// </summary>
        internal static bool Ensure(Transform stone, ZNetView nv, bool giveUp)
        {
            // Without a valid Stone and view there is nothing to do, so the caller stops.
            if (stone == null || nv == null || !nv.IsValid()) return true;
            ZDO z = nv.GetZDO();
            if (Done(z)) return true;
            // Only the owner reshapes the ground. A non-owner reports done only when the caller
            // gives up.
            if (!nv.IsOwner()) return giveUp;
            ManualLogSource log = BrareViaPlugin.Log;
            try
            {
                // When the terrain seams are missing there is nothing to do. True is returned
                // without setting the flag.
                if (!Resolve()) return true;
                int mask = LayerMask.GetMask(new[] { "terrain" });
                float baseY = stone.position.y;
                int asked = 0, hits = 0;
                // The ground height at a point in the Stone's own frame, relative to the Stone's standing.
                float SurfaceAt(float lx, float lz)
                {
                    asked++;
                    Vector3 wp = stone.TransformPoint(new Vector3(lx, 0f, lz));
                    // The ray starts 80 above the point and reaches 140 below it.
                    if (UnityEngine.Physics.Raycast(new Vector3(wp.x, wp.y + 80f, wp.z), Vector3.down, out RaycastHit hit, 220f, mask))
                    {
                        hits++;
                        return hit.point.y - baseY;
                    }
                    return float.NaN;
                }
                // ph is a per-Stone phase from its position, in [5, 65). For a Stone at x=100,
                // z=200 it is |37 + 38| % 60 + 5 = 20. The same Stone always gets the same rock
                // face and noise.
                float ph = Mathf.Abs(stone.position.x * 0.37f + stone.position.z * 0.19f) % 60f + 5f;
                float C = 0.35f;   // the line the hill is measured back from
                int levels = 0, smooths = 0;
                var ops = new List<(Vector3 wp, float y)>();
                // lx runs from -23 to 22 in 31 columns. The extra 0.01 absorbs float drift in the
                // step.
                for (float lx = -23f; lx <= 23.01f; lx += Grid)
                {
                    // Each column is measured from the ground at the crown line. A column whose
                    // ray misses is skipped entirely.
                    float here = SurfaceAt(lx, C);
                    if (float.IsNaN(here)) continue;
                    float top = here + RockFace.Height(lx, ph);
                    // Runs go from 1.6 to 25.6 in 17 rows.
                    for (float run = 1.6f; run <= BackRun + 0.01f; run += Grid)
                    {
                        float lz = C - run;
                        // This clears 8 points: lx -2, -0.5, 1 and 2.5 at runs 1.6 and 3.1.
                        if (Mathf.Abs(lx) < 2.6f && run < 4.2f) continue;   // inside the crown
                        float asHe = SurfaceAt(lx, lz);
                        if (float.IsNaN(asHe)) continue;
                        // The blend is 0 up to run 3 and 1 at run 26 (BackRun). At run 14.5 it is
                        // SmoothStep(0.5) = 0.5.
                        float to = Mathf.SmoothStep(0f, 1f, (run - 3f) / 23f);
                        // This blends from just under the crest to the existing ground and adds
                        // noise of up to ±0.3 that fades out with the blend. The result is capped
                        // at MaxRaise. With top 7, asHe 0 and run 3, the raise is about 6.9 ± 0.3.
                        float raise = Mathf.Min(Mathf.Lerp(top - 0.1f, asHe, to)
                            + (Mathf.PerlinNoise(lx * 0.21f + ph, lz * 0.21f + ph) - 0.5f) * 0.6f * (1f - to) - asHe, MaxRaise);
                        // Level also lowers ground, so points that need less than 0.25 of raising
                        // get no operation.
                        if (raise < 0.25f) continue;
                        ops.Add((stone.TransformPoint(new Vector3(lx, 0f, lz)), baseY + asHe + raise));
                    }
                }
                // If fewer than 60% of the rays found terrain, the ground is probably not loaded.
                // This returns false before any operation or flag, so the caller tries again
                // later.
                if (asked == 0 || hits < asked * 0.6f) return false;
                // Every level runs before any smooth, so the smoothing works on the levelled
                // ground.
                foreach (var o in ops)
                    if (Level(new Vector3(o.wp.x, o.y, o.wp.z))) levels++;
                foreach (var o in ops)
                {
                    Vector3 local3 = stone.InverseTransformPoint(o.wp);
                    // C - local z is the run back from the crown line. The rows at runs 1.6 and
                    // 3.1 keep their levelled height and are not smoothed.
                    if (C - local3.z < 3.2f) continue;   // the ground nearest the crown is left as levelled
                    if (Smooth(new Vector3(o.wp.x, o.y, o.wp.z))) smooths++;
                }
                // The flag is set, yet false is still returned. The caller's next call finds the
                // flag through Done and gets true.
                z.Set(Flag, true);
                log.LogInfo("Thor: hill raised over his Stone's cliff ("
                    + levels + " level and " + smooths + " smooth operations).");
                return false;
            }
            catch (Exception e)
            {
                log.LogWarning("Thor: the hill over his Stone could not be made: " + e.Message);
                // After a failure the flag is set anyway, so the hill is not retried on every
                // call. A failure to set it is ignored.
                try { z.Set(Flag, true); } catch { }
                return true;
            }
        }

        // Resolution. One terrain seam - TerrainOp settings, TerrainComp's operation, the Heightmap's
        // compiler, and TerrainComp's own lookup - resolved once and shared with the painting pass
        // (Paint).
        internal static bool Resolve()
        {
            // This resolves once per process. A failed resolve is cached too and never retried.
            if (_looked) return _ok;
            _looked = true;
            ManualLogSource log = BrareViaPlugin.Log;
            try
            {
                _settingsType = AccessTools.Inner(typeof(TerrainOp), "Settings");
                if (_settingsType == null)
                    foreach (Type t in typeof(TerrainOp).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                        if (t.GetField("m_level", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static) != null
                         || t.GetField("m_smooth", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static) != null)
                        { _settingsType = t; break; }
                if (_settingsType == null)
                {
                    var sf = typeof(TerrainOp).GetField("m_settings", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                    if (sf != null) _settingsType = sf.FieldType;
                }
                _findHeightmap = AccessTools.Method(typeof(Heightmap), "FindHeightmap", new[] { typeof(Vector3) });
                _getAndCreate = AccessTools.Method(typeof(Heightmap), "GetAndCreateTerrainCompiler");
                _findComp = AccessTools.Method(typeof(TerrainComp), "FindTerrainCompiler", new[] { typeof(Vector3) });
                if (_settingsType != null)
                {
                    _doOp = AccessTools.Method(typeof(TerrainComp), "DoOperation", new[] { typeof(Vector3), _settingsType })
                        ?? AccessTools.Method(typeof(TerrainComp), "InternalDoOperation", new[] { typeof(Vector3), _settingsType });
                    if (_doOp == null)
                        foreach (MethodInfo m in typeof(TerrainComp).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                        {
                            ParameterInfo[] ps = m.GetParameters();
                            if (ps.Length == 2 && ps[0].ParameterType == typeof(Vector3) && ps[1].ParameterType == _settingsType) { _doOp = m; break; }
                        }
                }
                _applyOp = AccessTools.Method(typeof(TerrainComp), "ApplyOperation", new[] { typeof(TerrainOp) });
                if (_settingsType == null && _applyOp != null)
                {
                    var of = typeof(TerrainOp).GetField("m_settings", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                    if (of != null) _settingsType = of.FieldType;
                }
                // A settings type is required, plus either operation, plus at least one way to
                // find a compiler.
                _ok = _settingsType != null && (_doOp != null || _applyOp != null)
                      && (_findComp != null || (_findHeightmap != null && _getAndCreate != null));
                if (_ok)
                {
                    log.LogInfo("Terrain operations: " + _settingsType.FullName + " through TerrainComp." + (_doOp != null ? _doOp.Name : _applyOp.Name) + ".");
                }
                else
                {
                    var names = new List<string>();
                    foreach (MethodInfo m in typeof(TerrainComp).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                        if (m.DeclaringType == typeof(TerrainComp))
                            names.Add(m.Name + "(" + string.Join(",", Array.ConvertAll(m.GetParameters(), (ParameterInfo x) => x.ParameterType.Name)) + ")");
                    log.LogWarning("Terrain operations not found: settings " + (_settingsType != null ? _settingsType.Name : "MISSING")
                        + ", operation " + (_doOp != null ? _doOp.Name : (_applyOp != null ? _applyOp.Name : "MISSING")) + ", heightmap " + (_findHeightmap != null && _getAndCreate != null ? "ok" : "MISSING")
                        + ", FindTerrainCompiler " + (_findComp != null ? "ok" : "MISSING") + ". TerrainComp has: " + string.Join(" ", names.ToArray()));
                }
            }
            catch (Exception e) { log.LogWarning("Terrain operations: " + e.Message); _ok = false; }
            return _ok;
        }

        /// <summary>
        /// The compiler at a point: its heightmap's compiler where there is one, else TerrainComp's
        /// own lookup, and claimed.
        /// </summary>
        private static TerrainComp Comp(Vector3 pos)
        {
            TerrainComp comp = null;
            if (_findHeightmap != null && _getAndCreate != null)
            {
                Heightmap hmap = _findHeightmap.Invoke(null, new object[] { pos }) as Heightmap;
                if (hmap != null) comp = _getAndCreate.Invoke(hmap, null) as TerrainComp;
            }
            if (comp == null && _findComp != null) comp = _findComp.Invoke(null, new object[] { pos }) as TerrainComp;
            if (comp == null) return null;
            ZNetView cnv = comp.GetComponent<ZNetView>();
            // This peer takes ownership of the compiler before the operation changes its data.
            if (cnv != null && cnv.IsValid() && !cnv.IsOwner()) cnv.ClaimOwnership();
            return comp;
        }

        /// <summary>
        /// One operation at a world position, through whichever of the two seams resolved; false
        /// when there is nothing to run it on.
        /// </summary>
        private static bool Run(Vector3 pos, Action<Traverse> set)
        {
            TerrainComp comp = Comp(pos);
            if (comp == null) return false;
            if (_doOp != null)
            {
                object s = Activator.CreateInstance(_settingsType);
                Traverse tr = Traverse.Create(s);
                Clear(tr); set(tr);
                _doOp.Invoke(comp, new object[] { pos, s });
                return true;
            }
            // The GameObject is created inactive so the added TerrainOp's Awake does not run. Only
            // ApplyOperation acts on it.
            GameObject g = new GameObject("ED_TerrainOp");
            g.SetActive(false);
            try
            {
                g.transform.position = pos;
                TerrainOp op = g.AddComponent<TerrainOp>();
                Traverse ft = Traverse.Create(op).Field("m_settings");
                object s = ft.GetValue();
                // A freshly added TerrainOp may have no settings object yet.
                if (s == null) { s = Activator.CreateInstance(_settingsType); ft.SetValue(s); }
                Traverse tr = Traverse.Create(s);
                Clear(tr); set(tr);
                _applyOp.Invoke(comp, new object[] { op });
                return true;
            }
            finally { UnityEngine.Object.Destroy(g); }
        }

        /// <summary>Every flag the operation cares about is cleared first.</summary>
        private static void Clear(Traverse tr)
        {
            string[] flags = { "m_level", "m_raise", "m_smooth", "m_paintCleared", "m_square", "m_paintHeightCheck" };
            // Fields the settings type lacks are skipped. Clearing first leaves each operation
            // with only its own flags.
            foreach (string f in flags) if (tr.Field(f).FieldExists()) tr.Field(f).SetValue(false);
        }

        /// <summary>Level: brings the ground to the height of the given position, raising and lowering alike.</summary>
        private static bool Level(Vector3 pos)
        {
            return Run(pos, t => { t.Field("m_level").SetValue(true);
                                   if (t.Field("m_levelRadius").FieldExists()) t.Field("m_levelRadius").SetValue(LevelRadius);
                                   if (t.Field("m_levelOffset").FieldExists()) t.Field("m_levelOffset").SetValue(0f); });
        }

        /// <summary>Paint: cleared, then radius and type.</summary>
        internal static bool Paint(Vector3 pos, float radius, string type = "Dirt")
        {
            if (!Resolve()) return false;
            return Run(pos, t => {
                if (t.Field("m_paintCleared").FieldExists()) t.Field("m_paintCleared").SetValue(true);
                if (t.Field("m_paintRadius").FieldExists()) t.Field("m_paintRadius").SetValue(radius);
                Traverse ty = t.Field("m_paintType");
                if (ty.FieldExists())
                {
                    Type et = ty.GetValueType();
                    // An unknown paint type name makes Enum.Parse throw. The error is swallowed
                    // and the default type stays.
                    if (et != null && et.IsEnum) { try { ty.SetValue(Enum.Parse(et, type)); } catch { } }
                }
            });
        }

        /// <summary>Smooth: a smoothing pass around the given position.</summary>
        private static bool Smooth(Vector3 pos)
        {
            return Run(pos, t => { t.Field("m_smooth").SetValue(true);
                                   if (t.Field("m_smoothRadius").FieldExists()) t.Field("m_smoothRadius").SetValue(2.6f);
                                   if (t.Field("m_smoothPower").FieldExists()) t.Field("m_smoothPower").SetValue(3f); });
        }
    }
}
