using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // The Stone of Sveigoir: a buildable piece cloned from the wooden portal. Using it sends the player
    // into a freshly generated dungeon placed high above the world; the dungeon's own exit door brings
    // them back to the stone.
    public static class EndlessPortal
    {
        // Name read out in the crafting menu and in the map pin.
        public const string DisplayName = "Stone of Sveigoir";

        // The prefab was renamed; the old names stay registered so worlds that already hold one still load.
        public const string PrefabName = "stonerift";
        /// <summary>
        /// ZNetAwake maps each of these hashes to the same clone, so objects stored under any of
        /// these names still resolve to the current prefab.
        /// </summary>
        public static readonly string[] LegacyPrefabNames = { "EndlessPortal", "stoneofdreparift" };
        /// <summary>
        /// The stable hash is the key used in ZNetScene's named-prefab dictionary and by the
        /// IsRiftHash checks below.
        /// </summary>
        public static readonly int Hash = PrefabName.GetStableHashCode();
        /// <summary>
        /// Computed once when the type initialises, in the same order as LegacyPrefabNames.
        /// </summary>
        public static readonly int[] LegacyHashes = LegacyPrefabNames.Select(n => n.GetStableHashCode()).ToArray();
        /// <summary>
        /// This is a linear scan, and the array holds two entries.
        /// </summary>
        public static bool IsLegacyHash(int h) { return Array.IndexOf(LegacyHashes, h) >= 0; }
        /// <summary>
        /// True for the current hash or for either of the legacy hashes.
        /// </summary>
        public static bool IsRiftHash(int h) { return h == Hash || IsLegacyHash(h); }

        /// <summary>
        /// Holds the return point in the player's m_customData as "x,y,z" written with the
        /// invariant culture. TryReturnPos parses it back for the exit patches and for Abort.
        /// </summary>
        internal const string ReturnKey = "ed_return";
        /// <summary>
        /// On the portal's ZDO the site is stored as a Vector3, and Vector3.zero means the stone is
        /// not linked to a dungeon. On the player it is stored as an invariant-culture "x,y,z"
        /// string.
        /// </summary>
        private const string SiteKey = "ed_site";

        // Inactive, never destroyed: holds the cloned prefab.
        private static GameObject _container;
        /// <summary>
        /// The cloned prefab. It stays null until BuildPrefab succeeds, and ZNetAwake retries the
        /// build on every Awake while it is null.
        /// </summary>
        private static GameObject _prefab;
        /// <summary>
        /// True while a trip is being prepared or run. Enter refuses new trips while it is set. The
        /// Travel and TravelCave coroutines and the menu callback clear it.
        /// </summary>
        private static bool _busy;
        /// <summary>
        /// Time.time at which _busy was last set. Enter uses it to clear a trip older than 300 s.
        /// </summary>
        private static float _busySince;
        /// <summary>
        /// Set only around the entry door's Interact call in Travel, so that the ExitInteract
        /// prefix lets that call through unchanged.
        /// </summary>
        private static bool _passThrough;
        /// <summary>
        /// Time.time of the last exit handled by ExitTrigger. It is used to ignore repeated trigger
        /// hits within 2 s.
        /// </summary>
        private static float _lastExit;
        /// <summary>
        /// Unscaled time before which ApplyToExisting returns at once. This spaces out its scans of
        /// placed stones.
        /// </summary>
        private static float _nextApply;
        // Set by EnterViaThor for one Enter(): the spot the player was sent from, so the dungeon's
        // exit lands back there instead of in front of the stone.
        private static Vector3? _returnTo;

        // Dungeon run key, stored on the portal and on the player who enters it.
        internal const string RunKey = "ed_run";
        /// <summary>
        /// Enter compares this player value with the portal's run key and refuses entry when they
        /// match.
        /// </summary>
        internal const string OutKey = "ed_out";   // matches the player's key once they have left
        /// <summary>
        /// Set when the dungeon type came from the choice menu, cleared for a random pick.
        /// ContinueWithLocation uses it to decide whether a plain cave runs without a timer.
        /// </summary>
        private static bool _chosenFromMenu;
        /// <summary>
        /// Location keys are compared case-insensitively by IsCaveLocation and
        /// ContinueWithLocation.
        /// </summary>
        internal const string CaveDungeonKey = "CaveDungeon";
        /// <summary>
        /// The timed cave is removed from the random pool in AskForLocation, so only the menu can
        /// choose it.
        /// </summary>
        internal const string TimedCaveKey = "TimedCave";
        // While true, HoldPlayer keeps the player in place behind the entry screen.
        private static bool _hold;

        /// <summary>
        /// Instance IDs of stone objects ApplyToExisting has already given the custom mesh. Nothing
        /// in this class removes entries, so each object is handled once per session.
        /// </summary>
        private static readonly HashSet<int> _dressed = new HashSet<int>();
        /// <summary>
        /// "x,z" keys (rounded world coordinates) of sky anchors already handed out this session.
        /// ChooseAnchor skips them, and ChooseAnchor and MarkAnchorUsed add to them.
        /// </summary>
        private static readonly HashSet<string> UsedAnchors = new HashSet<string>();

        public static bool IsBusy() { return _busy; }

        /// <summary>
        /// Delegates to EndlessReset. LeadsToSite uses this to recognise a dungeon door that
        /// belongs to one of these sites.
        /// </summary>
        public static bool IsSite(Vector3 p) { return EndlessReset.IsNearSite(p); }

        /// <summary>
        /// Also counts positions inside a generated sky cave, which are not registered as sites.
        /// </summary>
        public static bool IsLootSite(Vector3 p) { return IsSite(p) || ScaryCaveSkyDungeon.IsInCave(p); }

        /// <summary>
        /// The Awake postfix registers the stone. The two Teleport prefixes take over the dungeon's
        /// exit door so that it returns the player to the stone.
        /// </summary>
        public static void Apply(Harmony h)
        {
            // The prefix argument is null, so Awake only gets the ZNetAwake postfix.
            Patch(h, typeof(ZNetScene), "Awake", null, "ZNetAwake");
            Patch(h, typeof(Teleport), "Interact", "ExitInteract");
            Patch(h, typeof(Teleport), "OnTriggerEnter", "ExitTrigger");
        }

        /// <summary>
        /// Resolves the handler names by reflection on this class and patches one game method. A
        /// method that cannot be found is logged and skipped, and the other patches still go in.
        /// </summary>
        private static void Patch(Harmony h, Type t, string method, string prefix = null, string postfix = null)
        {
            // Turns a handler name into a HarmonyMethod. A null name gives null, so that side of
            // the patch is left out. The binding flags include NonPublic because every handler
            // here is private.
            HarmonyMethod Hm(string n)
            {
                return n == null ? null : new HarmonyMethod(typeof(EndlessPortal).GetMethod(n,
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public));
            }
            // The method is looked up by name alone, without a parameter list.
            var m = AccessTools.Method(t, method);
            if (m == null)
            {
                BrareViaPlugin.Log.LogError("Could not find " + t.Name + "." + method + "; this game version differs.");
                return;
            }
            // Exactly one of the two handlers is non-null for each call made from Apply.
            h.SafePatch(m, Hm(prefix), Hm(postfix));
        }

        // ------------------------------------------------------- cloning and registration

        // Registration runs after the scene has set up its prefab list, so the clone is built from
        // the game's own portal once everything it needs exists.
        private static void ZNetAwake(ZNetScene __instance)
        {
            // Any exception is logged and swallowed, so the scene's own Awake finishes even if
            // registration fails.
            try
            {
                if (__instance == null) return;
                // The prefab is built once. If the wooden portal is missing or the cost config is
                // invalid, _prefab stays null, nothing is registered in this Awake, and the next
                // Awake tries again.
                if (_prefab == null && !BuildPrefab(__instance)) return;

                // Reads the scene's private hash-to-prefab dictionary. If it comes back null, only
                // the named lookup is skipped and the list registration below still happens.
                var named = Fast.Field<Dictionary<int, GameObject>>(__instance, "m_namedPrefabs");
                if (named != null)
                {
                    // After this, GetPrefab with the current hash or any legacy hash returns the
                    // same clone, so saved stones of every name load.
                    named[Hash] = _prefab;
                    foreach (int lh in LegacyHashes) named[lh] = _prefab;
                }
                // The Contains check avoids a duplicate entry, because _prefab outlives scene
                // loads and Awake runs again on each new scene.
                if (!__instance.m_prefabs.Contains(_prefab)) __instance.m_prefabs.Add(_prefab);

                // adds is the number of Hammer piece tables found, not the number of insertions.
                int adds = AddToBuildTables();
                if (adds > 0)
                {
                    BrareViaPlugin.Log.LogInfo(string.Format(
                        "Endless Portal added to the build menu (Hammer, Misc tab); {0} build table(s).", adds));
                }
                else
                {
                    BrareViaPlugin.Log.LogError("Endless Portal was created but no Hammer build table could be found, so it will NOT appear in the menu.");
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogError("Endless Portal registration failed: " + e);
            }
        }

        // Puts the portal in the build menu by appending it to the Hammer's piece tables.
        private static int AddToBuildTables()
        {
            // A set, so a table reached both through the Hammer item and through the name search
            // below is handled once.
            var tables = new HashSet<PieceTable>();
            // The hammer's own table first, looked up by name.
            GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            // ZNetScene is the fallback when ObjectDB is not ready or does not know the Hammer.
            if (hammer == null && ZNetScene.instance != null) hammer = ZNetScene.instance.GetPrefab("Hammer");
            // A missing ItemDrop, item data or shared data yields null through the
            // null-conditional chain, and that table is skipped.
            PieceTable hammerTable = hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
            if (hammerTable != null) tables.Add(hammerTable);

            // Any other loaded table named after the hammer (mods that add hammer variants).
            var found = SlowLog.Time("hammer piece table search", () => Resources.FindObjectsOfTypeAll<PieceTable>());
            foreach (var t in found)
            {
                // The match is a case-insensitive substring test, so any table whose name contains
                // "hammer" anywhere qualifies.
                if (t != null && t.name.IndexOf("Hammer", StringComparison.OrdinalIgnoreCase) >= 0) tables.Add(t);
            }

            // When a stone stands by Thor at the spawn, the hammer copy is taken out of the menu.
            // The prefab stays registered either way, so stones already built keep loading.
            bool inMenu = !Thor.StoneAtSpawn;
            foreach (var t in tables)
            {
                // A table without a piece list is skipped, but it still counts toward the returned
                // total.
                if (t.m_pieces == null) continue;
                // Both branches check Contains first, so running this on every Awake neither
                // duplicates nor fails.
                if (inMenu && !t.m_pieces.Contains(_prefab)) t.m_pieces.Add(_prefab);
                if (!inMenu && t.m_pieces.Contains(_prefab)) t.m_pieces.Remove(_prefab);
            }
            if (!inMenu) BrareViaPlugin.Log.LogInfo("Stone of Sveigoir: not in the build menu - one stands by Thor at the spawn.");
            return tables.Count;
        }

        private static bool BuildPrefab(ZNetScene scene)
        {
            // Everything is cloned from the game's wooden portal. Without it nothing is created
            // and false tells ZNetAwake to try again later.
            GameObject source = scene.GetPrefab("portal_wood");
            if (source == null)
            {
                BrareViaPlugin.Log.LogError("Endless Portal NOT added: the base game portal (portal_wood) was not found.");
                return false;
            }
            // The cost is parsed before any object is created, so an invalid cost leaves no
            // container or clone behind.
            var cost = ParseCost(BrareViaPlugin.PortalCost.Value, scene);
            if (cost == null) return false;

            // The clone lives under an inactive container so it never wakes up as a live object.
            _container = new GameObject("EndlessPortalContainer");
            // Deactivating the container first means the clone made under it is inactive from the
            // start. Its components' Awake and Start do not run, and it never appears in the world
            // as a live object.
            _container.SetActive(false);
            // The container survives scene loads, which keeps _prefab valid across later
            // ZNetScene.Awake calls.
            UnityEngine.Object.DontDestroyOnLoad(_container);
            _prefab = UnityEngine.Object.Instantiate(source, _container.transform);
            _prefab.name = PrefabName;
            // The tag marks the clone and every stone built from it. ApplyToExisting,
            // EnterFromTrigger and FindOrCreateOdinProxy find stones through it.
            _prefab.AddComponent<EndlessPortalTag>();

            var piece = _prefab.GetComponent<Piece>();
            piece.m_name = DisplayName;
            // Localised through the key, with the English text as fallback.
            piece.m_description = EternalLocalization.T("item.stone_sveigoir_description",
                "An ancient stone that opens procedural cave dungeons. Each cave run lasts one trip: die or leave and it is gone.");
            piece.m_resources = cost;
            piece.m_category = Piece.PieceCategory.Misc;
            // With no station set, the piece can be placed without a crafting station nearby.
            piece.m_craftingStation = null;
            piece.m_enabled = true;
            // Set by reflection through its name.
            Traverse.Create(piece).Field("m_allowedInDungeons").SetValue(false);

            // Must come before ApplyModel. It stores the glow objects on the
            // EndlessPortalActivator, and ApplyModel reads that list to keep those renderers
            // visible.
            IsolateFromTeleportWorld(_prefab);
            ApplyModel(_prefab, scene);
            return true;
        }

        // ---------------------------------------------- icon

        // Distance from point p to the segment a-b.
        private static float SegDist(float px, float py, float ax, float ay, float bx, float by)
        {
            // Projects p onto the line through a and b, then clamps the parameter t to [0,1] so
            // points beyond either end measure to that endpoint. The segment must not have zero
            // length, and every call below uses fixed segments of non-zero length. Example:
            // p=(0,0), a=(0,-1), b=(0,1) gives dx=0, dy=2, t=(1*2)/4=0.5, closest point (0,0),
            // distance 0.
            float dx = bx - ax, dy = by - ay;
            float t = Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / (dx * dx + dy * dy));
            float cx = ax + t * dx, cy = ay + t * dy;
            return Mathf.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
        }

        // The stone's own picture, drawn in code, for the build menu and the map.
        // Palette: dark outline, bluish-grey mass, cool-cyan rune light, pale core.
        internal static Sprite OwnIconPublic()
        {
            // Cached after the first success. If drawing throws, _ownIcon stays null and the next
            // call draws again.
            if (_ownIcon != null) return _ownIcon;
            try
            {
                // Stone silhouette: narrows toward the top and is capped by a curved apex.
                var cov = new bool[128 * 128];
                for (int py = 0; py < 128; py++)
                {
                    for (int px = 0; px < 128; px++)
                    {
                        // Pixel centres are mapped to [-1,1]: px=0 gives 0.5/128*2-1 = -0.992, and
                        // px=127 gives +0.992.
                        float x = (px + 0.5f) / 128f * 2f - 1f;
                        float y = (py + 0.5f) / 128f * 2f - 1f;
                        // Half-width shrinks from 0.56 at the base (y=-0.9) to 0.40 at y=0.9. At
                        // y=0 the blend factor is 0.5, giving a half-width of 0.48.
                        float halfW = Mathf.Lerp(0.56f, 0.40f, Mathf.Clamp01((y + 0.9f) / 1.8f));
                        // A downward parabola caps the top: 0.82 at the centre, and 0.82-0.30*0.16
                        // = 0.772 at x=0.4.
                        float apex = 0.82f - 0.30f * x * x;
                        cov[py * 128 + px] = y > -0.9f && y < apex && Mathf.Abs(x) < halfW;
                    }
                }
                var px2 = new Color[128 * 128];
                for (int py = 0; py < 128; py++)
                {
                    for (int px = 0; px < 128; px++)
                    {
                        int i = py * 128 + px;
                        // Pixels outside the silhouette are fully transparent.
                        if (!cov[i]) { px2[i] = new Color(0f, 0f, 0f, 0f); continue; }
                        // A pixel is outline when it lies within 3 px of the image edge, or when
                        // the pixel 3 steps left, right, down or up falls outside the mask (384 =
                        // 3 rows of 128). The edge tests are checked first, so the neighbour
                        // indices always stay inside the array and inside the same row.
                        bool border = px < 3 || py < 3 || px >= 125 || py >= 125 || !cov[i - 3] || !cov[i + 3] || !cov[i - 384] || !cov[i + 384];
                        if (border) { px2[i] = new Color(0.06f, 0.07f, 0.09f, 1f); continue; }
                        float u = (px + 0.5f) / 128f * 2f - 1f;
                        float v = (py + 0.5f) / 128f * 2f - 1f;
                        // Grey ramp from 0.30 on the left to 0.52 on the right, tilted slightly by
                        // height. At the centre (u=0, v=0) the factor is 0.5, so g=0.41.
                        float g = Mathf.Lerp(0.30f, 0.52f, Mathf.Clamp01((u + 1f) * 0.5f + 0.15f * v));
                        // Green and especially blue are raised slightly over red, which gives the
                        // bluish grey.
                        Color body = new Color(g, g * 1.02f, g * 1.08f, 1f);
                        // Cool rune-light strokes through the mass, with a pale core along each line.
                        float d = Mathf.Min(SegDist(u, v, 0f, -0.55f, 0f, 0.5f),
                            Mathf.Min(SegDist(u, v, 0f, 0.38f, 0.26f, 0.14f), SegDist(u, v, 0.26f, 0.14f, 0f, -0.10f)));
                        // The glow fades linearly to zero at distance 0.20. At d=0.1 the glow is
                        // 0.5, so the body moves 0.375 of the way toward cyan.
                        float glow = Mathf.Clamp01(1f - d / 0.20f);
                        body = Color.Lerp(body, new Color(0.30f, 0.75f, 1f, 1f), glow * 0.75f);
                        // Within 0.05 of a stroke the colour is replaced outright by the pale
                        // core.
                        if (d < 0.05f) body = new Color(0.80f, 0.96f, 1f, 1f);
                        px2[i] = body;
                    }
                }
                // No mipmaps, so the small icon keeps its hard outline.
                var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                // Texture row 0 is the bottom row, so the silhouette's narrow end and apex (large
                // y) appear at the top.
                tex.SetPixels(px2);
                tex.Apply();
                // Sprite covers the whole texture, with a centred pivot and 100 pixels per unit.
                _ownIcon = Sprite.Create(tex, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 100f);
                _ownIcon.name = "ED_stone_of_sveigdir";
            }
            catch (Exception e)
            {
                // On failure this returns null. ApplyModel then leaves the piece's existing icon
                // in place.
                BrareViaPlugin.Log.LogWarning("Stone of Sveigoir: could not draw its picture, the Ward's is kept: " + e.Message);
            }
            return _ownIcon;
        }

        // ---------------------------------------------- custom stone mesh

        private static GameObject LoadCustomStoneMesh()
        {
            // The template is cached, and each stone gets an Instantiate copy of it. A null result
            // is not cached, so every call retries the load.
            if (_customTemplate != null) return _customTemplate;
            var loaded = LoadCustomStoneMeshUncached();
            if (loaded == null) return null;
            // The template itself stays inactive and survives scene loads. Callers activate only
            // their copies.
            loaded.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(loaded);
            _customTemplate = loaded;
            return loaded;
        }

        private static GameObject LoadCustomStoneMeshUncached()
        {
            var log = BrareViaPlugin.Log;
            // 1) An OBJ embedded as a resource.
            // 2) An OBJ file next to the DLL.
            try
            {
                // Both the log of matching resource names and the stream lookup use the executing
                // assembly. A missing resource gives a null stream and falls through to the file
                // next to the DLL.
                var asm = Assembly.GetExecutingAssembly();
                var names = asm.GetManifestResourceNames();
                log.LogInfo("Stone of Sveigoir: embedded resources: " + string.Join(", ", names.Where(n => n.Contains("Sveigdir") || n.Contains("stone"))));
                using (var s = asm.GetManifestResourceStream("Eternal.StoneOfSveigdir.obj"))
                {
                    if (s != null)
                    {
                        using (var r = new System.IO.StreamReader(s))
                        {
                            var go = LoadObjFromText(r.ReadToEnd());
                            // LoadObjFromText returns null when no usable triangle was found. That
                            // case also falls through to the file.
                            if (go != null) { log.LogInfo("Stone of Sveigoir: loaded embedded mesh."); return go; }
                        }
                    }
                }
            }
            catch (Exception e) { log.LogWarning("Stone of Sveigoir embedded mesh failed: " + e.Message); }

            // A null directory falls back to an empty string, which leaves a bare file name
            // resolved against the working directory.
            var objPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", "StoneOfSveigdir.obj");
            if (System.IO.File.Exists(objPath))
            {
                try
                {
                    // Parsing errors such as a short vertex line or a bad number throw inside here
                    // and are logged, and null is returned.
                    var go = LoadObjAsGameObject(objPath);
                    if (go != null) { log.LogInfo("Stone of Sveigoir: loaded external OBJ mesh."); return go; }
                }
                catch (Exception e) { log.LogWarning("Stone of Sveigoir external OBJ failed: " + e.Message); }
            }
            return null;
        }

        private static float ObjFloat(string x)
        {
            // The invariant culture makes "1.5" parse the same on systems whose decimal separator
            // is a comma.
            return float.Parse(x, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static GameObject LoadObjFromText(string text)
        {
            // Splitting on both '\n' and '\r' with empty entries removed handles LF and CRLF files
            // alike.
            var lines = text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            var verts = new List<Vector3>();
            var faces = new List<int>();
            foreach (var raw in lines)
            {
                // Lines are trimmed, so indented "v " and "f " lines still match. Every other OBJ
                // record, such as normals, texture coordinates and groups, is ignored.
                var line = raw.Trim();
                if (line.StartsWith("v "))
                {
                    var parts = line.Substring(2).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // A vertex line with fewer than three numbers throws, and the caller catches
                    // and logs it.
                    verts.Add(new Vector3(ObjFloat(parts[0]), ObjFloat(parts[1]), ObjFloat(parts[2])));
                }
                else if (line.StartsWith("f "))
                {
                    var parts = line.Substring(2).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // From each "v/vt/vn" token only the vertex index is kept, converted from
                    // 1-based to 0-based. Indices from every face go into one flat list, which
                    // BuildStoneObject reads three at a time.
                    foreach (var p in parts) faces.Add(int.Parse(p.Split('/')[0], CultureInfo.InvariantCulture) - 1);
                }
            }
            return BuildStoneObject(verts, faces);
        }

        private static GameObject LoadObjAsGameObject(string path)
        {
            // Same parsing as LoadObjFromText, but read from a file, and lines are not trimmed
            // first.
            var lines = System.IO.File.ReadAllLines(path);
            var verts = new List<Vector3>();
            var faces = new List<int>();
            foreach (var raw in lines)
            {
                if (raw.StartsWith("v "))
                {
                    var parts = raw.Substring(2).Split(new[] { ' ','\t' }, StringSplitOptions.RemoveEmptyEntries);
                    verts.Add(new Vector3(ObjFloat(parts[0]), ObjFloat(parts[1]), ObjFloat(parts[2])));
                }
                else if (raw.StartsWith("f "))
                {
                    var parts = raw.Substring(2).Split(new[] { ' ','\t' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var p in parts) faces.Add(int.Parse(p.Split('/')[0], CultureInfo.InvariantCulture) - 1);
                }
            }
            return BuildStoneObject(verts, faces);
        }

        private static GameObject BuildStoneObject(List<Vector3> verts, List<int> faces)
        {
            // At least one vertex and three indices are needed. Otherwise there is nothing to
            // build and null is returned.
            if (verts.Count == 0 || faces.Count < 3) return null;
            var meshVerts = new List<Vector3>();
            var meshUv = new List<Vector2>();
            var meshTris = new List<int>();
            // i+2 < Count stops before a trailing group of fewer than three indices.
            for (int i = 0; i + 2 < faces.Count; i += 3)
            {
                int a = faces[i], b = faces[i + 1], c = faces[i + 2];
                // A triangle with any index out of range, including the negative values that
                // relative OBJ indices become, is skipped rather than failing the mesh.
                if (a < 0 || b < 0 || c < 0 || a >= verts.Count || b >= verts.Count || c >= verts.Count) continue;
                // Face normal from the cross product. Only which of its components is largest
                // matters below.
                Vector3 n = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                float ax = Mathf.Abs(n.x), ay = Mathf.Abs(n.y), az = Mathf.Abs(n.z);
                // Each triangle gets its own three vertices instead of sharing them.
                // RecalculateNormals then gives flat per-face shading, and each vertex can carry
                // the UV of its own face's projection.
                foreach (int vi in new[] { a, b, c })
                {
                    Vector3 v = verts[vi];
                    meshTris.Add(meshVerts.Count);
                    meshVerts.Add(v);
                    // Box-projected UVs along the face's dominant axis.
                    Vector2 uv;
                    // Projects onto the plane facing the dominant axis. Example: normal (0.9, 0.1,
                    // 0.2) is dominated by x, so the UV is (z, y).
                    if (ax >= ay && ax >= az) uv = new Vector2(v.z, v.y);
                    else if (ay >= az) uv = new Vector2(v.x, v.z);
                    else uv = new Vector2(v.x, v.y);
                    // Scaling by 0.25 repeats the texture once every 4 units of model space.
                    meshUv.Add(uv * 0.25f);
                }
            }
            // Every triangle was skipped, so there is no mesh.
            if (meshTris.Count == 0) return null;
            var mesh = new Mesh();
            mesh.SetVertices(meshVerts);
            mesh.SetUVs(0, meshUv);
            mesh.SetTriangles(meshTris, 0);
            // Normals are needed for lighting, tangents for borrowed materials that use normal
            // maps, and bounds for culling.
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();

            // DressStone recognises the custom stone by this name prefix. Copies get "(Clone)"
            // appended and still match.
            var go = new GameObject("StoneOfSveigdir_Custom");
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            // Falls through the chain to the first shader that exists. If none exists, the
            // renderer keeps no material.
            var shader = Shader.Find("Standard")
                ?? Shader.Find("Diffuse")
                ?? Shader.Find("Unlit/Color")
                ?? Shader.Find("Sprites/Default");
            if (shader != null)
            {
                var mat = new Material(shader);
                // The fallback shaders do not all have these properties, so each one is checked
                // first.
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", new Color(0.35f, 0.32f, 0.28f, 1f));
                if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", Texture2D.whiteTexture);
                mr.sharedMaterial = mat;
            }
            // A solid (non-trigger) collider on the same mesh. StripToModel removes only trigger
            // colliders, so it survives on the placed stone.
            var mc = go.AddComponent<MeshCollider>();
            mc.sharedMesh = mesh;
            return go;
        }

        // ---------------------------------------------- stone materials

        // Materials borrowed from the game's own rocks, chosen by [Portal] StoneLook:
        //   off / flat  keeps the plain colour;
        //   auto        tries a runestone, then the usual rocks;
        //   any other   prefab name is tried first.
        private static Material _stoneMat;
        /// <summary>
        /// Each Done flag is set on the first real lookup, before searching. A failed search is
        /// therefore not repeated, and its null result is returned from then on.
        /// </summary>
        private static bool _stoneMatDone;
        private static Material _rockMat;
        private static bool _rockMatDone;

        /// <summary>
        /// The same cache in rock mode, for callers outside this class.
        /// </summary>
        internal static Material RockMaterial(ZNetScene scene) { return StoneMaterial(scene, true); }

        private static Material StoneMaterial(ZNetScene scene, bool rock = false)
        {
            // Returns the cached result, which can be null, once the lookup has run.
            if (rock ? _rockMatDone : _stoneMatDone) return rock ? _rockMat : _stoneMat;
            scene = scene ?? ZNetScene.instance;
            // Without any scene the lookup returns null and leaves the Done flag unset, so a later
            // call with a scene still searches.
            if (scene == null) return null;
            // Set before the try, so an exception during the search also counts as done.
            if (rock) _rockMatDone = true; else _stoneMatDone = true;
            var log = BrareViaPlugin.Log;
            try
            {
                // A missing config entry and a null value both mean "auto".
                var cfgLook = ((BrareViaPlugin.PortalStoneLook != null
                    ? BrareViaPlugin.PortalStoneLook.Value : "auto") ?? "auto").Trim();
                // off and flat disable only the stone lookup. Rock mode ignores them.
                if (!rock && (cfgLook.Equals("off", StringComparison.OrdinalIgnoreCase)
                    || cfgLook.Equals("flat", StringComparison.OrdinalIgnoreCase)))
                {
                    log.LogInfo("Stone of Sveigoir: [Portal] StoneLook = " + cfgLook + ": plain colour kept.");
                    return null;
                }
                var cands = new List<GameObject>();
                // Rock mode tries the rock prefabs first. The runestone and the same rocks are
                // appended again below, which does no harm because the first usable candidate
                // returns.
                if (rock)
                {
                    // A continuous rock face first.
                    foreach (string n in new[] { "Rock_3", "rock4_forest", "rock4_copper", "highstone", "rock1_mountain" })
                    {
                        var r = scene.GetPrefab(n);
                        if (r != null) cands.Add(r);
                    }
                }
                else if (cfgLook.Length > 0 && !cfgLook.Equals("auto", StringComparison.OrdinalIgnoreCase))
                {
                    var p = scene.GetPrefab(cfgLook);
                    if (p != null) cands.Add(p);
                    else log.LogWarning("Stone of Sveigoir: [Portal] StoneLook '" + cfgLook + "' is not a prefab the game has; trying the usual ones.");
                }
                var rune = FindRunestonePrefab(scene);
                if (rune != null) cands.Add(rune);
                foreach (string n in new[] { "Rock_3", "rock4_forest", "rock4_copper", "highstone", "rock1_mountain" })
                {
                    var r = scene.GetPrefab(n);
                    if (r != null) cands.Add(r);
                }
                // Candidates are tried in list order. The first one with an acceptable material
                // wins and is cached.
                foreach (var c in cands)
                {
                    var mat = BestStoneMaterial(c);
                    if (mat == null) continue;
                    if (rock) _rockMat = mat; else _stoneMat = mat;
                    log.LogInfo("Stone of Sveigoir: " + (rock ? "cliff" : "stone") + " material '" + mat.name + "' (shader '" + mat.shader.name + "') borrowed from '" + c.name + "'.");
                    return mat;
                }
                log.LogWarning("Stone of Sveigoir: no " + (rock ? "cliff" : "stone") + " material found to borrow; the plain colour is kept.");
            }
            catch (Exception e) { log.LogWarning("Stone of Sveigoir: stone material: " + e.Message); }
            return null;
        }

        private static Material BestStoneMaterial(GameObject prefab)
        {
            // A stone is opaque: prefer rock/stone materials, reject glow, moss, leaves and runes.
            Material best = null;
            // Starts at the lowest int, so the first scored material always becomes the current
            // best.
            int bestScore = int.MinValue;
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                string rt = r.GetType().Name;
                // Renderers whose type name contains Particle, Trail or Line are skipped entirely.
                if (rt.Contains("Particle") || rt.Contains("Trail") || rt.Contains("Line")) continue;
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null || m.shader == null) continue;
                    // Both names are lower-cased so the keyword tests ignore case.
                    string mn = (m.name ?? "").ToLowerInvariant();
                    string sn = (m.shader.name ?? "").ToLowerInvariant();
                    int s = 0;
                    // Example scores: "rock_mat" gets +3. "runestone_glow" gets +2 for stone and
                    // -6 for glow, so -4. "rune_symbols" gets -6. A material with no keyword
                    // scores 0.
                    if (mn.Contains("rock")) s += 3;
                    if (mn.Contains("stone")) s += 2;
                    // "runestone" is cut out before looking for "rune", so a runestone's rock
                    // material is not penalised as a rune glyph.
                    if (mn.Replace("runestone", "").Contains("rune")) s -= 6;
                    if (mn.Contains("glow") || mn.Contains("emiss") || mn.Contains("light") || mn.Contains("moss") || mn.Contains("leaf")) s -= 6;
                    if (sn.Contains("particle") || sn.Contains("sprite") || sn.Contains("unlit")) s -= 8;
                    // Strictly greater, so among equal scores the first material met is kept.
                    if (s > bestScore) { bestScore = s; best = m; }
                }
            }
            // Nothing usable as stone on this prefab.
            if (bestScore < -1) return null;
            return best;
        }

        // Dresses the custom stone mesh with one borrowed rock material.
        private static void DressStone(GameObject vis, ZNetScene scene)
        {
            try
            {
                // Only copies of the custom OBJ mesh are dressed. Other models keep their own
                // materials. ApplyModel and ApplyToExisting call this before renaming the copy to
                // RiftStone, while it still carries the "StoneOfSveigdir_Custom(Clone)" name.
                if (vis == null || !vis.name.StartsWith("StoneOfSveigdir_Custom")) return;
                // A missing config entry means "cliff". A present entry with a null value becomes
                // "", which selects the stone material.
                var look = (BrareViaPlugin.PortalStoneLook != null
                    ? (BrareViaPlugin.PortalStoneLook.Value ?? "") : "cliff").Trim();
                // "cliff" prefers the rock material and falls back to the stone material. Any
                // other value uses the stone material only.
                var mat = look.Equals("cliff", StringComparison.OrdinalIgnoreCase)
                    ? (StoneMaterial(scene, true) ?? StoneMaterial(scene, false))
                    : StoneMaterial(scene, false);
                if (mat == null) return;
                // Every mesh renderer under the copy gets the same shared material.
                foreach (var mf in vis.GetComponentsInChildren<MeshRenderer>(true)) mf.sharedMaterial = mat;
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Stone of Sveigoir: could not dress the stone: " + e.Message);
            }
        }

        /// <summary>
        /// Makes the same cliff-or-stone choice as DressStone, returning the material for callers
        /// outside this class.
        /// </summary>
        internal static Material SveigdirStoneMaterial(ZNetScene scene)
        {
            var look = (BrareViaPlugin.PortalStoneLook != null
                ? (BrareViaPlugin.PortalStoneLook.Value ?? "") : "cliff").Trim();
            if (!look.Equals("cliff", StringComparison.OrdinalIgnoreCase)) return StoneMaterial(scene, false);
            return StoneMaterial(scene, true) ?? StoneMaterial(scene, false);
        }

        // Gives stones already placed in the world the custom mesh, once each.
        internal static void ApplyToExisting()
        {
            if (Time.unscaledTime < _nextApply) return;
            // The next scan is scheduled from the jittered interval before any work, so even a
            // failing pass does not run again at once.
            _nextApply = Time.unscaledTime + Jit.Of(2f);
            // Only stones whose instance ID has not been handled yet.
            var portals = EndlessPortalTag.All().Where(t => t != null && !_dressed.Contains(t.GetInstanceID())).ToList();
            if (portals.Count == 0) return;
            var log = BrareViaPlugin.Log;
            // Stones placed before the mesh was available are handled here. If it still cannot be
            // loaded, the next try waits Jit.Of(30f).
            var customMesh = LoadCustomStoneMesh();
            if (customMesh == null)
            {
                log.LogWarning("Stone of Sveigoir: custom mesh not available for existing stones.");
                _nextApply = Time.unscaledTime + Jit.Of(30f);
                return;
            }
            int done = 0;
            foreach (var tag in portals)
            {
                // Marked before any changes, so this stone is not picked up again by the next
                // scan.
                _dressed.Add(tag.GetInstanceID());
                var old = tag.transform.Find("RiftStone");
                // Destroy is deferred to the end of the frame. The lookup has already happened, so
                // the new child given the same name below is not confused with the old one.
                if (old != null) UnityEngine.Object.Destroy(old.gameObject);
                // Remove the dark interior child an earlier version added.
                var black = tag.transform.Find("BlackInterior");
                if (black != null) UnityEngine.Object.Destroy(black.gameObject);
                // Parented in local space, so the copy sits at the stone's origin before the
                // explicit reset below.
                var vis = UnityEngine.Object.Instantiate(customMesh, tag.transform, false);
                vis.SetActive(true);
                DressStone(vis, null);
                vis.name = "RiftStone";
                vis.transform.localPosition = Vector3.zero;
                vis.transform.localRotation = Quaternion.identity;
                // Config scale, or 1 when the setting is absent.
                vis.transform.localScale = Vector3.one * (BrareViaPlugin.PortalModelScale != null ? BrareViaPlugin.PortalModelScale.Value : 1f);
                var dress = tag.transform.Find("EntranceDressing");
                // Hides every renderer except the new stone, any object named RockFace, and
                // anything under EntranceDressing when that child exists.
                foreach (var r in tag.GetComponentsInChildren<Renderer>(true))
                {
                    if (r.gameObject != vis && !r.transform.IsChildOf(vis.transform) && r.gameObject.name != "RockFace")
                    {
                        if (dress == null || !r.transform.IsChildOf(dress)) r.enabled = false;
                    }
                }
                // Passes -1 as the layer, while ApplyModel passes the collider layer it found.
                StoneEntrance.Dress(tag.gameObject, -1);
                done++;
            }
            if (done > 0) log.LogInfo(string.Format("Stone of Sveigoir: applied custom mesh to {0} existing stone(s).", done));
        }

        private static void ApplyModel(GameObject prefab, ZNetScene scene)
        {
            var log = BrareViaPlugin.Log;
            // A null value is treated as empty.
            string pick = (BrareViaPlugin.PortalModel.Value ?? "").Trim();
            // Empty, auto and the old portal/ward settings all mean the custom stone now.
            if (pick.Length == 0 || pick.Equals("auto", StringComparison.OrdinalIgnoreCase)
                || pick.Equals("Portal", StringComparison.OrdinalIgnoreCase)
                || pick.Equals("guard_stone", StringComparison.OrdinalIgnoreCase))
                pick = "sveigdir";
            // The log shows both the raw config value and the mapped choice.
            log.LogInfo("Stone of Sveigoir: PortalModel='" + BrareViaPlugin.PortalModel.Value + "' -> using '" + pick + "'.");
            GameObject model = null;
            // The chosen value selects one of four sources: a fixed chain of game prefabs, a
            // runestone, the custom OBJ mesh, or any prefab named in the config.
            if (pick.Equals("auto", StringComparison.OrdinalIgnoreCase))
            {
                model = scene.GetPrefab("Vegvisir_Eikthyr");
                if (model == null) model = FindRunestonePrefab(scene);
                if (model == null) model = scene.GetPrefab("guard_stone");
                if (model == null) { log.LogWarning("Stone of Sveigoir model: no Vegvisir, runestone or Ward stone found; keeping the portal look."); return; }
            }
            else if (pick.Equals("Runestone", StringComparison.OrdinalIgnoreCase))
            {
                model = FindRunestonePrefab(scene);
            }
            else if (pick.Equals("sveigdir", StringComparison.OrdinalIgnoreCase) || pick.Equals("custom", StringComparison.OrdinalIgnoreCase))
            {
                model = LoadCustomStoneMesh();
                if (model == null) { log.LogWarning("Stone of Sveigoir: custom mesh not found (place StoneOfSveigdir.unity3d or StoneOfSveigdir.obj next to the DLL); keeping portal look."); return; }
            }
            else
            {
                model = scene.GetPrefab(pick);
                if (model == null) { log.LogWarning("Stone of Sveigoir model '" + pick + "' not found; keeping the portal look."); return; }
            }
            // Catches the Runestone branch, which is the one branch that does not check for null
            // itself.
            if (model == null) { log.LogWarning("Stone of Sveigoir model: no runestone found; keeping the portal look."); return; }
            // Build menu and map show the stone's own picture.
            { var pp = prefab.GetComponent<Piece>();
              // The icon is only replaced when drawing succeeded, so a failure keeps the cloned
              // portal's icon.
              if (pp != null) { var own = OwnIconPublic();
                  if (own != null) { pp.m_icon = own; log.LogInfo("Stone of Sveigoir: its own picture is used (build menu and map)."); } } }

            try
            {
                // Hide the portal frame's look but keep the trigger colliders, activator and hover text.
                var glows = prefab.GetComponent<EndlessPortalActivator>()?.Glows ?? new GameObject[0];
                // A renderer counts as glow when it sits anywhere under one of those objects.
                bool InGlow(Transform t) { return glows.Any(q => q != null && t.IsChildOf(q.transform)); }
                foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (InGlow(r.transform)) continue;   // the portal's own glow stays visible
                    r.enabled = false;
                }
                int triggerLayer = -1;
                // Solid colliders of the frame are switched off, and trigger colliders, including
                // the stone's own entry box, stay on. The first solid collider's layer is
                // remembered for the new model.
                foreach (var c in prefab.GetComponentsInChildren<Collider>(true))
                {
                    if (c.isTrigger) continue;
                    if (triggerLayer < 0) triggerLayer = c.gameObject.layer;
                    c.enabled = false;
                }
                // The copy sits under the clone, which sits under the inactive container. It stays
                // effectively inactive even after SetActive(true) until a stone is built from the
                // prefab.
                var vis = UnityEngine.Object.Instantiate(model, prefab.transform, false);
                vis.SetActive(true);
                // Must come before the rename below, because DressStone only accepts names that
                // start with the custom mesh's name.
                DressStone(vis, scene);
                vis.name = "RiftStone";
                vis.transform.localPosition = Vector3.zero;
                vis.transform.localRotation = Quaternion.identity;
                vis.transform.localScale = Vector3.one * BrareViaPlugin.PortalModelScale.Value;
                // Removes scripts, physics bodies, audio, triggers and, when glow is off, lights
                // and particles from the copy.
                StripToModel(vis);
                if (triggerLayer >= 0)
                {
                    // The model's remaining solid colliders take the layer of the frame colliders
                    // they replace.
                    foreach (var t in vis.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = triggerLayer;
                }
                // Quiet the destruction effects the cloned portal carries.
                QuietDestruction(prefab, model);
                StoneEntrance.Dress(prefab, triggerLayer);
                // The glow state in the log reflects PortalGlow at build time.
                log.LogInfo("Stone of Sveigoir model: '" + model.name + "' (portal frame hidden, glow " + (BrareViaPlugin.PortalGlow.Value ? "on" : "off") + ").");
            }
            catch (Exception e)
            {
                log.LogError("Stone of Sveigoir model could not be applied, keeping the portal look: " + e.Message);
            }
        }

        // No fragments on destruction; the destroyed and hit effects come from the model's source
        // prefab when it has them, otherwise the destroyed effect is emptied.
        private static void QuietDestruction(GameObject prefab, GameObject source)
        {
            // Nothing to change on a prefab without WearNTear.
            var wnt = prefab.GetComponent<WearNTear>();
            if (wnt == null) return;
            var t = Traverse.Create(wnt);
            // Each field is checked with FieldExists first, so a game version without it is left
            // alone.
            if (t.Field("m_autoCreateFragments").FieldExists()) t.Field("m_autoCreateFragments").SetValue(false);
            if (t.Field("m_fragmentRoots").FieldExists()) t.Field("m_fragmentRoots").SetValue(new GameObject[0]);
            var srcWnt = source.GetComponent<WearNTear>();
            foreach (var effectField in new[] { "m_destroyedEffect", "m_hitEffect" })
            {
                var f = t.Field(effectField);
                if (!f.FieldExists()) continue;
                // Effect lists are taken from the model source's WearNTear when it has them. The
                // value is assigned directly, not copied field by field.
                var srcT = srcWnt != null ? Traverse.Create(srcWnt).Field(effectField) : null;
                if (srcT != null && srcT.FieldExists() && srcT.GetValue() != null)
                {
                    f.SetValue(srcT.GetValue());
                }
                else if (effectField == "m_destroyedEffect")
                {
                    f.SetValue(new EffectList());
                }
            }
        }

        private static GameObject FindRunestonePrefab(ZNetScene scene)
        {
            // Fixed list, first found wins.
            foreach (string name in new[] { "Runestone_Meadows", "Runestone_BlackForest", "Runestone_Swamps", "Runestone_Mountains", "Runestone_Plains", "RuneStone_Boars", "RuneStone_Greydwarfs" })
            {
                var r = scene.GetPrefab(name); if (r != null) return r;
            }
            // Any other rune stone the installed mods added
            var type = AccessTools.TypeByName("RuneStone");
            if (type == null) return null;
            // FindObjectsOfTypeAll also sees prefab assets. A root object that is not in any valid
            // scene, whose name contains "rune", qualifies. Ordering by name makes the pick the
            // same between runs.
            return SlowLog.Time("rune stone search", () => Resources.FindObjectsOfTypeAll(type)).OfType<Component>()
                .Select(c => c.transform.root.gameObject)
                .Where(g => g != null && !g.scene.IsValid() && g.name.IndexOf("rune", StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(g => g.name).FirstOrDefault();
        }

        // Reduces a cloned model to its look: no behaviours, physics, audio or triggers.
        private static void StripToModel(GameObject root)
        {
            // Several passes, since some components can only go once the ones depending on them are gone.
            for (int pass = 0; pass < 4; pass++)
            {
                // any records whether at least one component was removed in this pass.
                bool any = false;
                // Each pass fetches the components again. Those already destroyed are not
                // returned, so only the survivors are tried again.
                foreach (var m in root.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (m == null) continue;
                    try
                    {
                        UnityEngine.Object.DestroyImmediate(m);
                        any = true;
                    }
                    catch
                    {
                        // one component refused DestroyImmediate this pass; the next pass retries it
                    }
                }
                // A pass that removed nothing ends the loop early. Otherwise it runs up to four
                // passes.
                if (!any) break;
            }
            // Rigidbodies go after the scripts.
            foreach (var rb in root.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
            foreach (var c in root.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                string tn = c.GetType().Name;
                // Matched by type name, so every AudioSource under the copy is removed.
                if (tn == "AudioSource") UnityEngine.Object.DestroyImmediate(c);
            }
            // Trigger colliders go so the model cannot raise trigger events of its own. Solid
            // colliders stay.
            foreach (var c in root.GetComponentsInChildren<Collider>(true)) if (c.isTrigger) UnityEngine.Object.DestroyImmediate(c);
            // Only when the setting exists and is off are lights and particle systems removed.
            // Each system's renderer goes first, and any error is ignored.
            if (BrareViaPlugin.PortalGlow != null && !BrareViaPlugin.PortalGlow.Value)
            {
                foreach (var l in root.GetComponentsInChildren<Light>(true)) UnityEngine.Object.DestroyImmediate(l);
                foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
                {
                    try { var pr = ps.GetComponent<ParticleSystemRenderer>(); if (pr != null) UnityEngine.Object.DestroyImmediate(pr); UnityEngine.Object.DestroyImmediate(ps); } catch { }
                }
            }
        }

        // Replaces the cloned portal's TeleportWorld machinery with the stone's own trigger,
        // activator and hover text, keeping the portal's glow objects.
        private static void IsolateFromTeleportWorld(GameObject prefab)
        {
            var log = BrareViaPlugin.Log;
            bool removed = false;
            int triggers = 0;
            var glow = new List<GameObject>();
            int triggerLayer = -1;

            // Found before anything is removed, so its glow field can still be read.
            TeleportWorld tw = prefab.GetComponentInChildren<TeleportWorld>(true);
            try
            {
                if (tw != null)
                {
                    // Read by reflection. The log records the actual type found, which
                    // GameObjectsFrom then handles.
                    object found = Fast.Field<object>(tw, "m_target_found");
                    log.LogInfo("Endless Portal prefab: m_target_found is " + (found != null ? found.GetType().Name : "null") + ".");
                    glow.AddRange(GameObjectsFrom(found));
                }
            }
            catch (Exception e)
            {
                log.LogWarning("Endless Portal prefab: could not read m_target_found: " + e.Message);
            }
            // Fallback when the field gave nothing: a child with this exact name anywhere under
            // the prefab.
            if (glow.Count == 0)
            {
                var named = FindChildByName(prefab.transform, "_target_found");
                if (named != null) glow.Add(named);
            }

            // The portal glow can be switched off with PortalGlow.
            bool showGlow = BrareViaPlugin.PortalGlow == null || BrareViaPlugin.PortalGlow.Value;
            // The glow objects are switched on or off in the prefab, so every stone built from it
            // starts that way.
            foreach (var go in glow) if (go != null) go.SetActive(showGlow);

            // Swap the portal's own trigger component, matched by type name, for ours.
            try
            {
                // Matched by type name instead of by type. The list is copied before components
                // are destroyed during the loop.
                var withTriggers = prefab.GetComponentsInChildren<MonoBehaviour>(true);
                foreach (var m in withTriggers.ToList())
                {
                    if (m == null || m.GetType().Name != "TeleportWorldTrigger") continue;
                    var obj = m.gameObject;
                    // The last replaced trigger's layer is kept for the stone's own trigger box
                    // below.
                    triggerLayer = obj.layer;
                    // Immediate destruction is used because the prefab is inactive and the change
                    // must be visible to the component queries that follow.
                    UnityEngine.Object.DestroyImmediate(m);
                    // Checked so that an object holding more than one portal trigger gets a single
                    // replacement.
                    if (obj.GetComponent<EndlessPortalTrigger>() == null) obj.AddComponent<EndlessPortalTrigger>();
                    triggers++;
                }
            }
            catch (Exception e)
            {
                log.LogError("Endless Portal prefab: could not swap the portal trigger: " + e.Message);
            }

            // Remove TeleportWorld entirely so the game's portal code never touches this piece.
            try
            {
                // Copied to a list before destroying.
                foreach (var t in prefab.GetComponentsInChildren<TeleportWorld>(true).ToList())
                {
                    UnityEngine.Object.DestroyImmediate(t);
                    removed = true;
                }
            }
            catch (Exception e)
            {
                log.LogError("Endless Portal prefab: could not remove TeleportWorld: " + e.Message);
            }

            // Its own trigger box, on the portal trigger's layer when known.
            try
            {
                // The stone's own box is added whether or not a portal trigger was found.
                var trigger = new GameObject("EndlessPortalTrigger");
                trigger.transform.SetParent(prefab.transform, false);
                // Falls back to the character_trigger layer. If that layer does not exist,
                // NameToLayer gives -1 and the default layer is kept.
                if (triggerLayer < 0) triggerLayer = LayerMask.NameToLayer("character_trigger");
                if (triggerLayer >= 0) trigger.layer = triggerLayer;
                var box = trigger.AddComponent<BoxCollider>();
                box.isTrigger = true;
                // The box spans 0.2 m to 3.0 m above the stone's origin, 1.8 m wide and 1.5 m
                // deep.
                box.center = new Vector3(0f, 1.6f, 0f);
                box.size = new Vector3(1.8f, 2.8f, 1.5f);
                trigger.AddComponent<EndlessPortalTrigger>();
            }
            catch (Exception e)
            {
                log.LogError("Endless Portal prefab: could not add the trigger box: " + e.Message);
            }

            // Click interaction and hover text.
            try
            {
                // The glow list is handed to the activator, where ApplyModel later reads it.
                var activator = prefab.AddComponent<EndlessPortalActivator>();
                activator.Glows = glow.ToArray();
                // Only one interact component, even if the clone already had one.
                if (prefab.GetComponent<EndlessPortalInteract>() == null) prefab.AddComponent<EndlessPortalInteract>();
            }
            catch (Exception e)
            {
                log.LogError("Endless Portal prefab: could not add the activator or hover text: " + e.Message);
            }

            // Verifies that the removal above left no TeleportWorld behind. The result goes to the
            // log only.
            var left = prefab.GetComponentInChildren<TeleportWorld>(true);
            if (left != null) log.LogError("Endless Portal prefab: a TeleportWorld is STILL on the prefab after removal.");
            log.LogInfo(string.Format("Endless Portal prefab: TeleportWorld removed={0}, glow objects={1}, vanilla triggers replaced={2} (layer {3}), own trigger box, activator and hover text added.",
                removed, glow.Count, triggers, triggerLayer));
        }

        // m_target_found is a GameObject, a Component or a list of either, depending on the game
        // version; this turns any of them into GameObjects.
        private static IEnumerable<GameObject> GameObjectsFrom(object value)
        {
            // A single object is yielded and the method stops. null yields nothing.
            if (value is GameObject go) { yield return go; yield break; }
            if (value is Component c) { yield return c.gameObject; yield break; }
            // A string is excluded explicitly, because it is enumerable too.
            if (value is System.Collections.IEnumerable list && !(value is string))
            {
                foreach (var item in list)
                {
                    // Items that are neither a GameObject nor a Component are skipped.
                    if (item is GameObject g) yield return g;
                    else if (item is Component ic) yield return ic.gameObject;
                }
            }
        }

        private static GameObject FindChildByName(Transform root, string name)
        {
            // Searches the root and all descendants, including inactive ones, and returns the
            // first exact name match.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t.gameObject;
            return null;
        }
        /// <summary>
        /// Cached results of OwnIconPublic and LoadCustomStoneMesh.
        /// </summary>
        private static Sprite _ownIcon;
        private static GameObject _customTemplate;

        // ------------------------------------------------------------------ building cost from config

        // Called when the prefab already exists and the server sends its cost at login.
        public static void RefreshCost()
        {
            // Before the prefab exists there is nothing to update. An invalid cost leaves the
            // current requirements in place.
            if (_prefab == null) return;
            var req = ParseCost(BrareViaPlugin.PortalCost.Value, ZNetScene.instance);
            if (req != null) _prefab.GetComponent<Piece>().m_resources = req;
        }

        // Turns "FineWood:30,Iron:10" into requirements. Returns null and logs if anything is wrong,
        // so a typo cannot silently make the portal free or un-orderable.
        private static Piece.Requirement[] ParseCost(string cfg, ZNetScene scene)
        {
            var reqs = new List<Piece.Requirement>();
            // Entries are separated by commas, and empty ones are dropped. "FineWood:30,Iron:10"
            // becomes FineWood x30 and Iron x10.
            foreach (string entry in cfg.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                 // Text after a second colon is ignored.
                 var parts = entry.Split(':');
                 var item = parts[0].Trim();
                 // A missing or non-numeric amount becomes 1, so "Stone" and "Stone:x" both ask
                 // for one Stone. TryParse's default style accepts spaces around the number.
                 int amount = parts.Length > 1 && int.TryParse(parts[1], out int n) ? n : 1;

                 // A single unknown item rejects the whole cost.
                 var prefab = FindItem(item, scene);
                 var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                 if (drop == null)
                 {
                     BrareViaPlugin.Log.LogError("Portal cost: item '" + item + "' not found. Endless Portal NOT added. Fix [Portal] Cost in the config.");
                     return null;
                 }
                 // Each entry is marked recoverable.
                 reqs.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true });
            }
            // Config with no usable entries also rejects the cost.
            if (reqs.Count == 0) { BrareViaPlugin.Log.LogError("Portal cost is empty; Endless Portal NOT added."); return null; }
            return reqs.ToArray();
        }

        /// <summary>
        /// The order runs from most to least specific: scene prefab with ItemDrop, ObjectDB by
        /// name, ObjectDB by case-insensitive prefab name, then any scene prefab with that name and
        /// an ItemDrop.
        /// </summary>
        private static GameObject FindItem(string id, ZNetScene scene)
        {
            // 1) the scene's own copy of the item
            if (scene != null)
            {
                var p = scene.GetPrefab(id);
                if (p != null && p.GetComponent<ItemDrop>() != null) return p;
            }
            // 2) the game's item database by exact name, then by prefab name
            if (ObjectDB.instance != null)
            {
                var p = ObjectDB.instance.GetItemPrefab(id);
                // Unlike the scene lookups, this result is returned without checking for an
                // ItemDrop. ParseCost rejects it if it has none.
                if (p != null) return p;
                foreach (var go in ObjectDB.instance.m_items)
                    if (go != null && string.Equals(go.name, id, StringComparison.OrdinalIgnoreCase)) return go;
            }
            // 3) any other scene prefab with that name
            if (scene != null)
                foreach (var go in scene.m_prefabs)
                    if (go != null && string.Equals(go.name, id, StringComparison.OrdinalIgnoreCase) && go.GetComponent<ItemDrop>() != null) return go;
            return null;
        }

        // ---------------------------------------------------------------- player entry and travel

        // A point a fixed distance from the portal, toward the world centre.
        private static Vector3 OdinSiteOffset(Vector3 origin)
        {
            // Horizontal direction from the stone toward the world origin. Example: a stone at
            // (3000, y, 4000) gives (-0.6, 0, -0.8) after normalising, multiplied by the distance
            // below.
            var dir = new Vector3(-origin.x, 0f, -origin.z);
            // Within 1 m of the origin the direction is undefined, so +x is used.
            if (dir.sqrMagnitude < 1f) dir = Vector3.right;
            // At least 1500 m, or MinSpacing + 500 when that is larger.
            return dir.normalized * Mathf.Max(1500f, EndlessReset.MinSpacing + 500f);
        }

        // Entry through Thor: the dungeon's exit returns the player to where Thor sent them from.
        internal static void EnterViaThor(Player player, GameObject stone, Vector3 back)
        {
            // _returnTo applies for the duration of Enter. A trip that continues later through the
            // menu callback gets its own captured copy in Enter.
            _returnTo = back;
            // finally clears the value even if Enter throws, so it cannot leak into a later plain
            // entry.
            try { Enter(player, stone, false); }
            finally { _returnTo = null; }
        }

        // Reuses a hidden Odin entrance within 80 m of the player, or spawns a new hidden stone at
        // the player's position. Returns the GameObject or null.
        private static GameObject FindOrCreateOdinProxy(Player player)
        {
            // The first valid proxy within 80 m horizontally is reused. Height is ignored.
            foreach (var t in EndlessPortalTag.AllIncludingOdinProxies())
            {
                if (t == null || !t.IsOdinProxy) continue;
                var nv = t.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                Vector3 d = t.transform.position - player.transform.position;
                if (new Vector2(d.x, d.z).magnitude < 80f) return t.gameObject;
            }
            try
            {
                var scene = ZNetScene.instance;
                if (scene == null) return null;
                var pos = player.transform.position;
                var prefab = scene.GetPrefab(PrefabName);
                if (prefab == null) return null;
                // The proxy is a full networked stone built from the registered prefab, at the
                // player's position and rotation.
                var go = EternalNemesisSystem.NemesisManager.SpawnNetworked(prefab, pos, player.transform.rotation);
                if (go == null) return null;
                var nv = go.GetComponent<ZNetView>();
                // An invalid view means the spawn did not register. The object is removed through
                // ZNetScene when it has a view and destroyed directly otherwise.
                if (nv == null || !nv.IsValid()) { if (nv != null) ZNetScene.instance.Destroy(go); else UnityEngine.Object.Destroy(go); return null; }
                // Ownership is claimed before writing to the ZDO.
                if (!nv.IsOwner()) nv.ClaimOwnership();
                // The proxy flag is stored on the ZDO so it persists, while MarkOdinProxy flags
                // the live tag.
                nv.GetZDO().Set("ed_odin_proxy", true);
                var tag = go.GetComponent<EndlessPortalTag>(); if (tag != null) tag.MarkOdinProxy();
                // The proxy is hidden as soon as it exists.
                HideOdinProxy(go);
                BrareViaPlugin.Log.LogInfo(string.Format(
                    "Odin: prepared a hidden dungeon entrance near ({0:0}, {1:0}).", pos.x, pos.z));
                return go;
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Odin: could not prepare a hidden dungeon entrance: " + e.Message);
                return null;
            }
        }

        // Makes a stone invisible and inert: no renderers, colliders, particles, wear, removal,
        // interaction or trigger.
        internal static void HideOdinProxy(GameObject go)
        {
            if (go == null) return;
            // Every renderer and collider under the object is switched off, including inactive
            // ones.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) if (r != null) r.enabled = false;
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) if (c != null) c.enabled = false;
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null && (mb.GetType().Name == "WearNTear")) UnityEngine.Object.Destroy(mb);
            foreach (var piece in go.GetComponentsInChildren<Piece>(true))
                if (piece != null) piece.m_canBeRemoved = false;
            var interact = go.GetComponent<EndlessPortalInteract>();
            if (interact != null) interact.enabled = false;
            var act = go.GetComponent<EndlessPortalActivator>();
            if (act != null) act.enabled = false;
            // With its triggers disabled, the proxy cannot start a trip by touch.
            foreach (var tr in go.GetComponentsInChildren<EndlessPortalTrigger>(true))
                if (tr != null) tr.enabled = false;
        }

        // Where the dungeon's exit returns the player: the Thor spot if set, else just in front of the stone.
        private static Vector3 BackFrom(GameObject portal)
        {
            // Example with no Thor spot: a stone at (100, 30, 200) facing +z gives (100, 30.5,
            // 203).
            if (_returnTo != null) return _returnTo.Value;
            return portal.transform.position + portal.transform.forward * 3f + Vector3.up * 0.5f;
        }

        // OnTriggerEnter body for Endless Portal's own trigger collider child.
        internal static void EnterFromTrigger(Player player, GameObject trigger)
        {
            // Proxy stones are ignored here, so a hidden entrance cannot be entered by touch.
            var tag = trigger != null ? trigger.GetComponentInParent<EndlessPortalTag>() : null;
            if (tag != null && !tag.IsOdinProxy) Enter(player, tag.gameObject, false);
        }

        private static void Enter(Player player, GameObject portal, bool odinEntry)
        {
            // Example: a trip started at Time.time 100 and still busy when the stone is touched at
            // 450 is considered dead and cleared.
            if (_busy && Time.time - _busySince > 300f)
            {
                // A trip that never finished would otherwise leave every portal mute for the session.
                BrareViaPlugin.Log.LogWarning("Endless portal: a previous trip never finished; clearing it so portals work again.");
                _busy = false;
            }
            // Ignored while another trip is running or when the plugin is disabled.
            if (_busy || !BrareViaPlugin.Enabled.Value) return;
            var log = BrareViaPlugin.Log;

            log.LogInfo("Endless portal: the player touched the doorway.");
            var nview = portal.GetComponent<ZNetView>();
            // A stone without a valid network view cannot hold a link, so the touch is ignored.
            if (nview == null || !nview.IsValid()) return;
            var zdo = nview.GetZDO();

            // A plain Stone of Sveigoir trip clears the marker an Odin entry leaves.
            if (!odinEntry) player.m_customData.Remove("ed_return_odin");

            // Vector3.zero means the stone has no dungeon yet.
            var site = zdo.GetVec3(SiteKey, Vector3.zero);

            const string entryField = "ed_entered";

            // A site below the sky layer comes from the old system; discard the link so this
            // portal makes a fresh dungeon instead.
            if (site != Vector3.zero && site.y < 1000f)
            {
                if (!nview.IsOwner()) nview.ClaimOwnership();
                zdo.Set(SiteKey, Vector3.zero);
                zdo.Set(entryField, -1);
                site = Vector3.zero;
                log.LogInfo("Endless portal: this portal used the old far-away spot; giving it a new dungeon above itself.");
            }

            if (site == Vector3.zero)
            {
                // New dungeons are placed relative to the stone, or far toward the world centre
                // for an Odin entry.
                var here = portal.transform.position;
                if (odinEntry) here += OdinSiteOffset(portal.transform.position);
                // Another dungeon already open nearby: the server removes it when no stone leads
                // there, otherwise the player is told to finish that run first.
                if (EndlessReset.TryFindSiteNear(here, EndlessReset.MinSpacing, out var nearby))
                {
                    // linked tells whether some stone still leads to that nearby site.
                    EndlessReset.LinkedPortalLoc(nearby, portal.transform.position, out bool linked);
                    bool isServer = ZNet.instance != null && ZNet.instance.IsServer();
                    // Only the server deletes an orphaned site. A client, or a site still linked
                    // to a stone, leads to the refusal message instead.
                    if (!linked && isServer)
                    {
                        log.LogInfo(string.Format("Endless portal: deleting a leftover dungeon at ({0:F0}, {1:F0}) that no Stone of Sveigoir leads to.", nearby.x, nearby.z));
                        EndlessReset.FailSite(nearby, "stale");
                    }
                    else
                    {
                        // The message quotes horizontal distance.
                        float d = new Vector2(nearby.x - here.x, nearby.z - here.z).magnitude;
                        PortalSay(player, (odinEntry ? string.Format("Another Eternal dungeon is still open {0:F0} m from here. Finish that run first.", d) : string.Format("Another dungeon is still open {0:F0} m away. Finish that run before opening a cave here.", d)));
                        return;
                    }
                }
                if (VanillaBlocked(player, here, odinEntry)) return;
                // The menu callback can run after EnterViaThor's finally has cleared _returnTo.
                // The Thor spot is therefore captured here, restored around the continuation, and
                // the previous value put back afterwards.
                var backTo = _returnTo;
                AskForLocation(player, nview, zdo, odinEntry, loc =>
                {
                    var backPrev = _returnTo;
                    _returnTo = backTo;
                    try { ContinueWithLocation(player, portal, nview, zdo, here, loc, odinEntry); }
                    finally { _returnTo = backPrev; }
                });
                // The trip continues, if at all, inside the callback.
                return;
            }

            // The linked dungeon is gone or failed: unlink it so the next use opens a new one.
            if (!EndlessReset.SiteAlive(site) || zdo.GetBool("ed_failed", false))
            {
                log.LogInfo("Endless portal: this Stone of Sveigoir pointed at a deleted dungeon; unlinking it.");
                if (!nview.IsOwner()) nview.ClaimOwnership();
                zdo.Set(SiteKey, Vector3.zero);
                zdo.Set("ed_loc", "");
                zdo.Set(entryField, -1);
                zdo.Set("ed_failed", false);
                // For a Thor entry this runs Enter again at once. With the site now zero, it takes
                // the unlinked path and offers a new dungeon.
                if (_returnTo != null) { Enter(player, portal, odinEntry); return; }
                PortalSay(player, EternalLocalization.T("portal.dungeon_gone", "That dungeon is gone. Use the Stone of Sveigoir again to open a new one."));
                return;
            }

            // The run key belongs to this portal's dungeon; a player who already left this run
            // cannot go back in.
            string run = zdo.GetString(RunKey, "");
            // The run key is created on first use as a 32-digit hex GUID and stored on the stone.
            if (string.IsNullOrEmpty(run)) { run = System.Guid.NewGuid().ToString("N"); if (!nview.IsOwner()) nview.ClaimOwnership(); zdo.Set(RunKey, run); }
            // The player's "out" value matching this stone's run means they already left this run.
            if (player.m_customData.TryGetValue(OutKey, out var left) && left == run)
            {
                PortalSay(player, _returnTo != null ? "Thor: \"You have had your turn in this one. Wait until your friends come out.\"" : "You are out of this run. Wait until your friends come out.");
                return;
            }
            // The player is tagged with the stone's current run.
            player.m_customData[RunKey] = run;
            if (odinEntry) player.m_customData["ed_return_odin"] = "1";
            var back = BackFrom(portal);
            // Invariant culture so TryReturnPos parses it on any locale. Example: "100,30.5,203".
            player.m_customData[ReturnKey] = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", back.x, back.y, back.z);
            player.m_customData[SiteKey] = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", site.x, site.y, site.z);
            // Set just before the coroutine starts. Travel's finally clears it.
            _busy = true;
            _busySince = Time.time;
            ((MonoBehaviour)BrareViaPlugin.Instance).StartCoroutine(Travel(player, site, nview));
        }

        // Picks the dungeon type: a menu when the choice is unlocked, otherwise a random pick in
        // which caves and ordinary dungeons are equally likely.
        private static void AskForLocation(Player player, ZNetView nview, ZDO zdo, bool odinEntry, System.Action<string> go)
        {
            var log = BrareViaPlugin.Log;
            var unlocked = DungeonChoiceUI.GetUnlockedLocations();
            // Nothing unlocked: the player is told, and nothing is started.
            if (unlocked.Count == 0) { PortalSay(player, EternalLocalization.T("portal.no_locations", "No dungeon locations configured or unlocked yet.")); return; }
            // The menu appears only when the KallChoice setting is on and Kall has been defeated.
            if (BrareViaPlugin.KallChoice != null && BrareViaPlugin.KallChoice.Value
                && DungeonChoiceUI.KallDefeated())
            {
                // _busy covers the time the menu is open, so a second touch is ignored until the
                // player chooses or cancels.
                _busy = true;
                _busySince = Time.time;
                DungeonChoiceUI.Show(unlocked, chosen =>
                {
                    _busy = false;
                    // A cancel or a stone that disappeared meanwhile ends here with _busy cleared
                    // and no trip.
                    if (string.IsNullOrEmpty(chosen)) log.LogInfo("Endless portal: player cancelled dungeon choice.");
                    else if (nview.IsValid()) { _chosenFromMenu = true; go(chosen); }
                }, odinEntry);
                return;
            }
            // The timed cave is only offered through the menu.
            unlocked.RemoveAll(l => string.Equals(l, TimedCaveKey, StringComparison.OrdinalIgnoreCase));
            _chosenFromMenu = false;
            // Seeded from a fresh GUID's hash, so picks differ between calls.
            System.Random rng = new System.Random(Guid.NewGuid().GetHashCode());
            var caves = unlocked.Where(IsCaveLocation).ToList();
            var ordinary = unlocked.Where(l => !IsCaveLocation(l)).ToList();
            // A coin flip between caves and ordinary dungeons when both exist. Example: caves =
            // [CaveDungeon] and ordinary = [A, B, C] gives CaveDungeon 50% and each ordinary one
            // about 16.7%.
            var picks = caves.Count > 0 && ordinary.Count > 0 ? (rng.Next(2) == 0 ? caves : ordinary)
                : caves.Count > 0 ? caves : ordinary;
            go(picks[rng.Next(picks.Count)]);
        }

        // Every entry refusal goes to the player's screen and to the log.
        private static void PortalSay(Player player, string text)
        {
            // A logging failure is swallowed so the player still sees the message.
            try { BrareViaPlugin.Log.LogInfo("Endless portal says: " + text); } catch { }
            player.Message(MessageHud.MessageType.Center, text);
        }

        // Refuses to open a dungeon too close to one of the game's own dungeons.
        private static bool VanillaBlocked(Player player, Vector3 here, bool odinEntry)
        {
            string vanilla;
            // Refuses only when a guarded ground-level location lies within range. The message
            // names that location's prefab.
            if (!NearVanillaDungeon(here, out vanilla)) return false;
            PortalSay(player, odinEntry
                ? "The Stone cannot open a dungeon near a " + vanilla + ". Move to another area and try again."
                : string.Format("Too close to a {0}. Build the Stone at least {1:F0} m away from it.", vanilla, BrareViaPlugin.VanillaGuard.Value));
            return true;
        }

        // Maps a stored location name to its configured or known spelling, ignoring case.
        internal static string CanonicalLoc(string loc)
        {
            // Null or empty input gives null.
            if (string.IsNullOrEmpty(loc)) return null;
            // The configured spelling wins. Example: " cavedungeon " becomes whatever spelling
            // [Portal] Locations uses for it.
            foreach (var cfg in BrareViaPlugin.DungeonLocations.Value.Split(','))
                if (string.Equals(cfg.Trim(), loc.Trim(), StringComparison.OrdinalIgnoreCase)) return cfg.Trim();
            foreach (var known in DungeonChoiceUI.KnownLocations())
                if (string.Equals(known, loc.Trim(), StringComparison.OrdinalIgnoreCase)) return known;
            // An unknown name comes back trimmed but otherwise unchanged.
            return loc.Trim();
        }

        private static bool IsCaveLocation(string loc)
        {
            return string.Equals(loc, CaveDungeonKey, StringComparison.OrdinalIgnoreCase)
                || string.Equals(loc, TimedCaveKey, StringComparison.OrdinalIgnoreCase);
        }

        // Caves travel straight to a generated cave; any other location gets a new site, recorded
        // on the portal so every later use spawns exactly what was chosen.
        private static void ContinueWithLocation(Player player, GameObject portal, ZNetView nview, ZDO zdo,
                                                 Vector3 here, string loc, bool odinEntry)
        {
            var log = BrareViaPlugin.Log;
            bool timed = string.Equals(loc, TimedCaveKey, StringComparison.OrdinalIgnoreCase);
            if (timed || string.Equals(loc, CaveDungeonKey, StringComparison.OrdinalIgnoreCase))
            {
                // These static flags are read by ScaryCaveSkyDungeon when it generates the cave.
                // NoTimer is set for a plain cave picked from the menu and cleared for a random
                // pick.
                ScaryCaveSkyDungeon.ForceTimer = timed;
                ScaryCaveSkyDungeon.NoTimer = !timed && _chosenFromMenu;
                if (timed) TimedCave.Begin(player);
                Vector3 anchor;
                // The stone's reset count rotates which nearby zone ChooseAnchor tries first.
                if (!ChooseAnchor(here, zdo.GetInt("ed_resets", 0), out anchor))
                {
                    PortalSay(player, EternalLocalization.T("portal.no_space", "No free place for a dungeon here. Restart the game, or build the portal elsewhere."));
                    return;
                }
                // The cave path writes only the return point. The stone's SiteKey is not set, so
                // the stone stays unlinked and the next touch chooses again.
                var back = BackFrom(portal);
                player.m_customData[ReturnKey] = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", back.x, back.y, back.z);
                _busy = true;
                _busySince = Time.time;
                ((MonoBehaviour)BrareViaPlugin.Instance).StartCoroutine(TravelCave(player, portal, anchor));
                return;
            }
            Vector3 site;
            if (!ChooseAnchor(here, zdo.GetInt("ed_resets", 0), out site))
            {
                PortalSay(player, EternalLocalization.T("portal.no_space", "No free place for a dungeon here. Restart the game, or build the portal elsewhere."));
                return;
            }
            // The location is recorded on the stone before the link is made, so Travel can spawn
            // it and later visits respawn the same type.
            zdo.Set("ed_loc", loc);
            log.LogInfo(string.Format(
                "Endless portal: new dungeon '{0}' at ({1:F0}, {2:F0}, {3:F0}), above the portal.",
                loc, site.x, site.y, site.z));

            FinishNewSite(player, portal, nview, zdo, site, loc, odinEntry);
        }

        // Links the portal to a new site with a fresh run, registers the site and starts the trip.
        private static void FinishNewSite(Player player, GameObject portal, ZNetView nview, ZDO zdo, Vector3 site, string loc, bool odinEntry)
        {
            // Ownership is claimed before writing the link.
            if (!nview.IsOwner()) nview.ClaimOwnership();
            zdo.Set(SiteKey, site);
            // A fresh link: not spawned, not entered, not failed, and no bosses placed yet.
            zdo.Set("ed_spawned", false);
            zdo.Set("ed_entered", -1);
            zdo.Set("ed_failed", false);
            zdo.Set("ed_bosses", false);
            // A new site starts with a new run.
            var runNow = Guid.NewGuid().ToString("N");
            // The stone and the player get the same new run key.
            zdo.Set(RunKey, runNow);
            player.m_customData[RunKey] = runNow;
            if (odinEntry) player.m_customData["ed_return_odin"] = "1";
            // -1 matches the "not entered" value written to ed_entered above.
            EndlessReset.Register(site, -1);
            if (!string.IsNullOrEmpty(loc)) EndlessReset.SetSiteLoc(site, loc);
            // The return point and site are written to the player before the trip starts, so the
            // exit patches can send them back.
            var back = BackFrom(portal);
            player.m_customData[ReturnKey] = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", back.x, back.y, back.z);
            player.m_customData[SiteKey] = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", site.x, site.y, site.z);
            _busy = true;
            _busySince = Time.time;
            ((MonoBehaviour)BrareViaPlugin.Instance).StartCoroutine(Travel(player, site, nview));
        }

        // Records the first day the portal's dungeon was entered.
        private static void MarkEntered(ZNetView portal, Vector3 site)
        {
            if (portal == null || !portal.IsValid()) return;
            var zdo = portal.GetZDO();
            // Only the first entry is recorded. -1 means the dungeon has not been entered.
            if (zdo.GetInt("ed_entered", -1) >= 0) return;
            int today = EndlessReset.Today();
            if (!portal.IsOwner()) portal.ClaimOwnership();
            zdo.Set("ed_entered", today);
            EndlessReset.MarkEntered(site, today);
        }

        internal static void MarkAnchorUsed(Vector3 site)
        {
            // Uses the same rounded "x,z" key as ChooseAnchor. Example: (640.4, y, -127.6) becomes
            // "640,-128".
            UsedAnchors.Add(Mathf.RoundToInt(site.x).ToString() + "," + Mathf.RoundToInt(site.z).ToString());
        }

        // ---------------------------------------------------------------- dungeon placement

        // Finds a free zone for a dungeon near the portal, in the sky layer above it. The portal's
        // own zone and its eight neighbours are tried first (rotated by the reset count), then the
        // ring two zones out. If foreign generators refused a zone with the wide margin, a second
        // pass tries a narrower one.
        private static bool ChooseAnchor(Vector3 portalPos, int resets, out Vector3 anchor)
        {
            anchor = Vector3.zero;
            // The game's table of placed locations, keyed by zone and read by reflection. A
            // missing field gives null, and the location check is skipped.
            var instances = AccessTools.Field(typeof(ZoneSystem), "m_locationInstances")?.GetValue(ZoneSystem.instance) as IDictionary;
            // The stone's zone and its eight neighbours are followed by the 16 zones of the ring
            // two out, 25 zones in all.
            var offsets = new List<int[]>
            {
                new[] { 0, 0 }, new[] { 1, 0 }, new[] { 0, 1 }, new[] { -1, 0 }, new[] { 0, -1 },
                new[] { 1, 1 }, new[] { -1, -1 }, new[] { 1, -1 }, new[] { -1, 1 }
            };
            for (int dx = -2; dx <= 2; dx++)
                for (int dz = -2; dz <= 2; dz++)
                    if (Mathf.Abs(dx) == 2 || Mathf.Abs(dz) == 2) offsets.Add(new[] { dx, dz });

            int used = 0, taken = 0, nearOwn = 0, nearCave = 0, nearForeign = 0;
            // Example: ZoneSize 64 gives 64*0.5+200 = 232, so the 500 m floor applies.
            float wide = Mathf.Max(BrareViaPlugin.ZoneSize.Value * 0.5f + 200f, 500f);
            for (int pass = 0; pass < 2; pass++)
            {
                float margin = pass == 0 ? wide : 250f;
                if (pass == 1)
                {
                    // Counters restart so the final log describes the narrow pass only.
                    used = taken = nearOwn = nearCave = nearForeign = 0;
                    BrareViaPlugin.Log.LogWarning("Endless portal: every zone was refused with the wide margin; trying again with a " + margin.ToString() + " m margin. Foreign generators: " + EndlessReset.DescribeForeign(portalPos));
                }
                for (int n = 0; n < offsets.Count; n++)
                {
                    // Only the first nine are rotated. With resets = 2, the search starts at
                    // offsets[2], the zone one step along +z. The ring keeps its order.
                    int idx = n < 9 ? (n + resets) % 9 : n;
                    var o = offsets[idx];
                    // Snaps to 64 m zone centres, then steps by the offset. Example: x = 100 gives
                    // floor(132/64) = 2, so 128 for offset 0.
                    float x = (Mathf.Floor((portalPos.x + 32f) / 64f) + o[0]) * 64f;
                    float z = (Mathf.Floor((portalPos.z + 32f) / 64f) + o[1]) * 64f;
                    // The anchor sits SkyHeight above the stone's own height.
                    var candidate = new Vector3(x, portalPos.y + BrareViaPlugin.SkyHeight.Value, z);
                    string key = Mathf.RoundToInt(x).ToString() + "," + Mathf.RoundToInt(z).ToString();
                    // The checks run in order, and a zone is counted under the first reason that
                    // refuses it.
                    if (UsedAnchors.Contains(key)) used++;
                    else if (instances != null && instances.Contains(ZoneSystem.GetZone(candidate))) taken++;
                    else if (EndlessReset.TryFindSiteNear(candidate, EndlessReset.MinSpacing, out _)) nearOwn++;
                    else if (ScaryCaveSkyDungeon.HasNearbyDungeon(candidate, EndlessReset.MinSpacing)) nearCave++;
                    else if (EndlessReset.ForeignDungeonNear(candidate, margin)) nearForeign++;
                    else
                    {
                        // Reserved at once so a later call in this session does not hand out the
                        // same zone.
                        UsedAnchors.Add(key);
                        anchor = candidate;
                        if (pass == 1) BrareViaPlugin.Log.LogInfo("Endless portal: found a place with the narrow margin at " + key + ".");
                        return true;
                    }
                }
                // The narrow second pass runs only when at least one zone was refused because of a
                // foreign generator.
                if (pass == 0 && nearForeign == 0) break;
            }
            BrareViaPlugin.Log.LogWarning(string.Format(
                "Endless portal: no free place for a dungeon near ({0:F0}, {1:F0}); {2} zones tried: {3} used this session, {4} already hold a game location, {5} near another Eternal dungeon, {6} near a cave, {7} near a foreign dungeon generator.",
                portalPos.x, portalPos.z, offsets.Count, used, taken, nearOwn, nearCave, nearForeign));
            return false;
        }

        // True when a ground-level game location whose name matches [Portal] VanillaGuardNames
        // lies within the guard distance.
        private static bool NearVanillaDungeon(Vector3 pos, out string name)
        {
            name = null;
            try
            {
                var instances = AccessTools.Field(typeof(ZoneSystem), "m_locationInstances")?.GetValue(ZoneSystem.instance) as IDictionary;
                if (instances == null) return false;
                // The guard distance is compared with horizontal distance only.
                float guard = BrareViaPlugin.VanillaGuard.Value;
                string[] names = BrareViaPlugin.VanillaGuardNames.Value
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                foreach (DictionaryEntry entry in instances)
                {
                    var inst = Traverse.Create(entry.Value);
                    Vector3 p = inst.Field("m_position").GetValue<Vector3>();
                    // Locations in the sky layer are not checked.
                    if (p.y > 1000f) continue;
                    if (new Vector2(p.x - pos.x, p.z - pos.z).magnitude > guard) continue;
                    string prefabName = Traverse.Create(inst.Field("m_location").GetValue()).Field("m_prefabName").GetValue<string>() ?? "";
                    // Case-insensitive substring match against every configured name.
                    if (names.Any(f => prefabName.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        name = prefabName;
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Could not check for nearby vanilla dungeons: " + e.Message);
            }
            return false;
        }

        // The prefab of a location, whether it is stored directly or as a loadable asset reference.
        internal static GameObject LocationPrefab(string name)
        {
            var zs = ZoneSystem.instance;
            object location = zs != null ? FindLocation(zs, name) : null;
            if (location == null) return null;
            // m_prefab is read by reflection, so a direct GameObject and an asset reference that
            // loads on demand are both handled.
            object prefab = AccessTools.Field(location.GetType(), "m_prefab")?.GetValue(location);
            if (prefab is GameObject go) return go;
            if (prefab == null) return null;
            var type = prefab.GetType();
            // Load is invoked when the reference type has one. Its errors are ignored, and Asset
            // is read regardless.
            try { AccessTools.Method(type, "Load")?.Invoke(prefab, null); } catch { }
            return AccessTools.Property(type, "Asset")?.GetValue(prefab, null) as GameObject;
        }

        private static object FindLocation(ZoneSystem zs, string name)
        {
            try
            {
                // The direct lookup by name is tried first.
                var getLocation = AccessTools.Method(typeof(ZoneSystem), "GetLocation", new[] { typeof(string) });
                if (getLocation != null)
                {
                    object found = getLocation.Invoke(zs, new object[] { name });
                    if (found != null) return found;
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("GetLocation failed, searching m_locations: " + e.Message);
            }
            try
            {
                // Fallback: a case-insensitive scan of every location's prefab name.
                var all = AccessTools.Field(typeof(ZoneSystem), "m_locations")?.GetValue(zs) as IEnumerable;
                if (all != null)
                {
                    foreach (object loc in all)
                        if (loc != null && string.Equals(Fast.Field<string>(loc, "m_prefabName"), name, StringComparison.OrdinalIgnoreCase)) return loc;
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Searching m_locations failed: " + e.Message);
            }
            return null;
        }

        // Spawns a game location at the site through ZoneSystem.SpawnLocation, filling its
        // parameters by type so it works across game versions.
        private static bool SpawnEndless(string locationName, Vector3 site)
        {
            var log = BrareViaPlugin.Log;
            try
            {
                var zs = ZoneSystem.instance;
                // A null or empty name is never looked up, and leads to the unknown-location
                // error.
                object location = zs != null && !string.IsNullOrEmpty(locationName) ? FindLocation(zs, locationName) : null;
                var spawn = AccessTools.Method(typeof(ZoneSystem), "SpawnLocation");
                if (location == null)
                {
                    log.LogError("Endless portal: unknown location '" + locationName + "' in [Portal] Locations.");
                    return false;
                }
                if (spawn == null)
                {
                    log.LogError("Endless portal: ZoneSystem.SpawnLocation was not found in this game version.");
                    return false;
                }
                // Arguments are filled by parameter type, so differing signatures of SpawnLocation
                // can be called.
                var parameters = spawn.GetParameters();
                var args = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    Type pt = parameters[i].ParameterType;
                    // int gets a random seed in 0..99998. Vector3 gets the site, Quaternion the
                    // identity, and SpawnMode gets Full. An object list gets a new empty list.
                    // Anything else gets its default value.
                    if (pt.IsInstanceOfType(location)) args[i] = location;
                    else if (pt == typeof(int)) args[i] = UnityEngine.Random.Range(0, 99999);
                    else if (pt == typeof(Vector3)) args[i] = site;
                    else if (pt == typeof(Quaternion)) args[i] = Quaternion.identity;
                    else if (pt.IsEnum && pt.Name == "SpawnMode") args[i] = Enum.Parse(pt, "Full");
                    else if (pt == typeof(List<GameObject>)) args[i] = new List<GameObject>();
                    else args[i] = pt.IsValueType ? Activator.CreateInstance(pt) : null;
                }
                log.LogInfo(string.Format("Endless portal: spawning '{0}' at ({1:F0}, {2:F0}, {3:F0}).", locationName, site.x, site.y, site.z));
                // These flags are visible to DungeonRegistry while the spawn runs. finally clears
                // them even if the call throws.
                DungeonRegistry.Spawning = true;
                DungeonRegistry.SpawningLocation = locationName;
                try
                {
                    spawn.Invoke(zs, args);
                }
                finally
                {
                    DungeonRegistry.Spawning = false;
                    DungeonRegistry.SpawningLocation = null;
                }
                // Recorded only after a spawn call that did not throw.
                MarkPlaced(zs, location, site);
                return true;
            }
            catch (Exception e)
            {
                // Reflection wraps the spawn's own exception, so its inner exception is logged
                // when there is one.
                log.LogError("Endless portal: spawning the dungeon failed: " + (e.InnerException ?? e));
                return false;
            }
        }

        // Records the spawned dungeon in the zone system's location table so it survives a reload.
        private static void MarkPlaced(ZoneSystem zs, object location, Vector3 site)
        {
            try
            {
                var instances = AccessTools.Field(typeof(ZoneSystem), "m_locationInstances")?.GetValue(zs) as IDictionary;
                Type instanceType = AccessTools.Inner(typeof(ZoneSystem), "LocationInstance");
                if (instances == null || instanceType == null)
                {
                    BrareViaPlugin.Log.LogWarning("Endless portal: could not record the dungeon in the location table; it may not survive a reload.");
                    return;
                }
                object zone = ZoneSystem.GetZone(site);
                // Reuses the zone's existing record or creates a new one. The record is written
                // back after its fields are set, which also stores the changes when the record is
                // a value type held in a box.
                object inst = instances.Contains(zone) ? instances[zone] : Activator.CreateInstance(instanceType);
                SetField(inst, "m_location", location);
                SetField(inst, "m_position", site);
                SetField(inst, "m_placed", true);
                instances[zone] = inst;
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Endless portal: could not record the dungeon in the location table: " + e.Message);
            }
        }

        private static void SetField(object target, string name, object value)
        {
            var field = AccessTools.Field(target.GetType(), name);
            // Throws when a field is missing, which MarkPlaced catches and logs.
            if (field == null) throw new MissingFieldException(target.GetType().Name, name);
            field.SetValue(target, value);
        }

        private static void Stage(Player p, string msg)
        {
            // Every stage goes to the log. The HUD line appears only when StageMessages is on.
            BrareViaPlugin.Log.LogInfo(string.Format("Endless portal: {0} (player y={1:F0})", msg, p.transform.position.y));
            if (BrareViaPlugin.StageMessages.Value)
                p.Message(MessageHud.MessageType.TopLeft, "Stone of Sveigoir: " + msg);
        }

        private static bool SolidBelow(Vector3 pos, float distance)
        {
            RaycastHit hit;
            // The ray starts 0.5 m above the point, hits every layer, ignores triggers, and
            // accepts only surfaces with normal.y > 0.5, that is, slopes under 60 degrees.
            return Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out hit, distance, -1, QueryTriggerInteraction.Ignore)
                && hit.normal.y > 0.5f;
        }

        private static void Freeze(Player p, Vector3 where)
        {
            p.transform.position = where;
            var rb = p.GetComponent<Rigidbody>();
            // Velocity is zeroed so physics does not carry the player off the held spot.
            if (rb != null) rb.velocity = Vector3.zero;
        }

        // Builds the dungeon if needed, waits for its door and floor, takes the player through the
        // door and waits until they stand inside, then places the bosses.
        private static IEnumerator Travel(Player p, Vector3 site, ZNetView portal)
        {
            var log = BrareViaPlugin.Log;
            try
            {
                // Only used for the loading text. An unknown location gives the generic line.
                string shownLoc = portal != null && portal.IsValid() ? portal.GetZDO().GetString("ed_loc", "") : "";
                EntryScreen.Show(string.IsNullOrEmpty(shownLoc)
                    ? "You fade away into the dungeon..."
                    : "You fade away into the " + DungeonChoiceUI.FriendlyName(CanonicalLoc(shownLoc) ?? shownLoc) + "...", 0.25f, false);
                // With the entry screen enabled, HoldPlayer keeps the player where they stood
                // until _hold is cleared before the door.
                if (EntryScreen.Enabled && p != null)
                {
                    _hold = true;
                    ((MonoBehaviour)BrareViaPlugin.Instance).StartCoroutine(HoldPlayer(p, p.transform.position));
                }
                // One frame so the entry screen appears before the heavier work.
                yield return null;

                var zdo = portal.GetZDO();
                // The Frozen Sky destination was removed; a stone still leading there is unlinked.
                if (string.Equals(zdo.GetString("ed_loc", ""), "DeepNorthSky", StringComparison.OrdinalIgnoreCase)
                    || EndlessReset.IsSkySite(site))
                {
                    log.LogInfo("Endless portal: this Stone of Sveigoir led to the removed Frozen Sky; clearing it.");
                    EndlessReset.FailSite(site, "removed");
                    if (!portal.IsOwner()) portal.ClaimOwnership();
                    zdo.Set(SiteKey, Vector3.zero);
                    zdo.Set("ed_loc", "");
                    zdo.Set("ed_entered", -1);
                    if (p != null)
                        p.Message(MessageHud.MessageType.Center, EternalLocalization.T("portal.frozen_sky_gone", "The Frozen Sky is gone. Use the Stone of Sveigoir again to choose a new destination."));
                    yield break;
                }

                DungeonTheme.Remember(site, zdo.GetString("ed_loc", ""), p);
                // Computed before any spawning: a dungeon that is already present and was entered
                // before skips the generation wait later.
                bool builtBefore = DungeonRegistry.Find(site, 300f) != null && zdo.GetInt("ed_entered", -1) >= 0;
                Stage(p, "1/3 preparing the dungeon");
                if (DungeonRegistry.Find(site, 300f) == null)
                {
                    // Spawned earlier but not found yet: up to 16 checks, 0.5 s apart, give the
                    // networked objects time to arrive.
                    if (zdo.GetBool("ed_spawned", false))
                    {
                        // Spawned already: give its objects a moment to arrive.
                        float waited = 0f;
                        while (waited < 8f && DungeonRegistry.Find(site, 300f) == null)
                        {
                            yield return new WaitForSeconds(0.5f);
                            waited += 0.5f;
                        }
                    }
                    if (DungeonRegistry.Find(site, 300f) == null)
                    {
                        string loc = zdo.GetString("ed_loc", "");
                        // When the stone has no type recorded, the site's record in EndlessReset
                        // is used.
                        if (string.IsNullOrEmpty(loc)) loc = CanonicalLoc(EndlessReset.SiteLoc(site)) ?? "";
                        if (string.IsNullOrEmpty(loc))
                        {
                            log.LogWarning("Endless portal: this Stone of Sveigoir has no dungeon type recorded; unlinking it so the menu is shown.");
                            if (!portal.IsOwner()) portal.ClaimOwnership();
                            zdo.Set(SiteKey, Vector3.zero);
                            zdo.Set("ed_entered", -1);
                            p.Message(MessageHud.MessageType.Center, EternalLocalization.T("portal.destination_lost", "This Stone lost its destination. Use it again to choose one."));
                            yield break;
                        }
                        if (!SpawnEndless(loc, site))
                        {
                            p.Message(MessageHud.MessageType.Center, EternalLocalization.T("portal.create_failed", "The dungeon could not be created. (see the log)"));
                            yield break;
                        }
                        if (!portal.IsOwner()) portal.ClaimOwnership();
                        // Recorded after a successful spawn, so a later trip waits for the objects
                        // instead of spawning a second copy.
                        zdo.Set("ed_spawned", true);
                    }
                }

                Stage(p, "2/3 building the dungeon");
                Teleport door = null;
                float start = Time.time;
                // Polls every 0.5 s for up to 90 s, and stops early if the player is gone.
                while (Time.time - start < 90f && p != null)
                {
                    door = FindDoor(site);
                    if (door != null) break;
                    yield return new WaitForSeconds(0.5f);
                }
                if (door == null)
                {
                    log.LogError(string.Format("Endless portal: no dungeon door appeared near ({0:F0}, {1:F0}) after 90 s. Is '{2}' a dungeon with a generated interior? (the Troll Cave may not be)", site.x, site.z, zdo.GetString("ed_loc", "?")));
                    p.Message(MessageHud.MessageType.Center, EternalLocalization.T("portal.not_appeared", "The dungeon did not appear."));
                    yield break;
                }

                // The front door's target is the inner door. Its position and rotation are kept
                // for the fallbacks below.
                Teleport inner = door.m_targetPoint;
                Vector3 innerPos = inner.transform.position;
                Quaternion innerRot = inner.transform.rotation;
                Vector3 innerFwd = inner.transform.forward;
                log.LogInfo(string.Format("Endless portal: front door at y={0:F0}, inner door at y={1:F0}.", door.transform.position.y, innerPos.y));

                bool floorReady = false;
                float floorStart = Time.time;
                while (Time.time - floorStart < 60f && p != null)
                {
                    // Ray from 1.5 m above the inner door (2 m with SolidBelow's offset) down 8 m,
                    // polled every 0.25 s for up to 60 s.
                    if (SolidBelow(innerPos + Vector3.up * 1.5f, 8f)) { floorReady = true; break; }
                    yield return new WaitForSeconds(0.25f);
                }
                if (!floorReady)
                {
                    log.LogError(string.Format("Endless portal: the dungeon interior never got a floor at y={0:F0} (rooms still generating?).", innerPos.y));
                    p.Message(MessageHud.MessageType.Center, EternalLocalization.T("portal.not_ready", "The dungeon is not ready yet. Try again in a moment."));
                    yield break;
                }
                if (!builtBefore)
                    yield return SafeRun(EndlessBosses.WaitForGeneration(site, 25f), "waiting for the dungeon to finish building");

                Stage(p, "3/3 entering");
                log.LogInfo(string.Format("Endless portal: entering check (build 4.4.39 b3): player alive={0}, front door alive={1}, inner door alive={2}, inner position kept=({3:F0}, {4:F0}, {5:F0}).",
                    p != null, door != null, inner != null, innerPos.x, innerPos.y, innerPos.z));
                // The hold is released first, or HoldPlayer would pull the player back to the
                // entry spot after the door moves them.
                _hold = false;
                // Lets ExitInteract pass this call through to the door's own teleport.
                _passThrough = true;
                bool entered;
                try
                {
                    entered = door.Interact(p, false, false);
                }
                catch (Exception e)
                {
                    // The door failed: teleport in directly, and as a last resort just move the player.
                    log.LogWarning("Endless portal: the door's Interact threw (" + e.GetType().Name + ": " + e.Message + "); teleporting the player in directly.");
                    entered = false;
                    try
                    {
                        // Fallback target: 2 m in front of the inner door and 1 m up.
                        Vector3 pos = innerPos + innerFwd * 2f + Vector3.up;
                        p.TeleportTo(pos, innerRot, true);
                        entered = true;
                    }
                    catch (Exception e2)
                    {
                        log.LogError("Endless portal: direct teleport failed: " + e2);
                        try
                        {
                            Vector3 pos = innerPos + innerFwd * 2f + Vector3.up;
                            // Last resort: the transform is moved directly and the velocity
                            // zeroed.
                            p.transform.SetPositionAndRotation(pos, innerRot);
                            var rb = p.GetComponent<Rigidbody>();
                            if (rb != null) rb.velocity = Vector3.zero;
                            entered = true;
                        }
                        catch (Exception e3)
                        {
                            log.LogError("Endless portal: placing the player failed: " + e3);
                        }
                    }
                }
                finally
                {
                    // Cleared even if every attempt threw.
                    _passThrough = false;
                }
                if (!entered)
                {
                    p.Message(MessageHud.MessageType.Center, "The way in is blocked.");
                    yield break;
                }
                while (p != null && p.IsTeleporting()) yield return null;
                if (p == null) yield break;

                log.LogInfo(string.Format("Endless portal: arrived at y={0:F0} (inner door was at y={1:F0}).", p.transform.position.y, innerPos.y));
                // Hold the player in place until there is floor under them, then wait for them to land.
                Vector3 holdIn = p.transform.position;
                bool landed = false;
                float landStart = Time.time;
                // For up to 30 s the player is frozen at the arrival point until floor is found
                // within 12 m. They then get up to 4 s to touch the ground. If those 4 s pass,
                // landed stays false and the trip aborts.
                while (Time.time - landStart < 30f && p != null)
                {
                    if (SolidBelow(p.transform.position, 12f))
                    {
                        float t = Time.time;
                        while (Time.time - t < 4f && p != null)
                        {
                            if (p.IsOnGround()) { landed = true; break; }
                            yield return null;
                        }
                        break;
                    }
                    Freeze(p, holdIn);
                    yield return null;
                }
                if (!landed)
                {
                    log.LogError(string.Format("Endless portal: no floor under the player after arriving at y={0:F0}. Sending you home.", p != null ? p.transform.position.y : 0f));
                    // Sends the player back to the saved return point.
                    if (p != null) Abort(p, "The floor never appeared. Returning you home.");
                    yield break;
                }

                log.LogInfo("Endless portal: standing inside the dungeon.");
                EntryScreen.Hide(0.6f);
                // Recorded only after the player is standing inside, not when the dungeon is first
                // built.
                MarkEntered(portal, site);
                ((MonoBehaviour)BrareViaPlugin.Instance).StartCoroutine(EndlessHugin.ShowLater("BrareVia_Inside2", 4f));
                // Boss placement runs inside SafeRun, so an error there does not abort the trip.
                yield return SafeRun(EndlessBosses.Populate(p, site, innerPos, portal), "placing bosses");
            }
            finally
            {
                // Runs on every exit from the iterator, including each early yield break, so the
                // hold, the screen and _busy are always released.
                _hold = false;
                EntryScreen.Hide(0.4f);
                _busy = false;
            }
        }

        private static IEnumerator HoldPlayer(Player p, Vector3 pos)
        {
            // Re-pins the player every frame while _hold is set.
            while (_hold && p != null)
            {
                Freeze(p, pos);
                yield return null;
            }
        }

        // Generates a cave at the anchor and moves the player into it.
        private static IEnumerator TravelCave(Player p, GameObject portal, Vector3 anchor)
        {
            var log = BrareViaPlugin.Log;
            Exception caught = null;
            ScaryCaveDungeonInstance inst = null;
            // C# does not allow yield inside a try that has a catch, so each risky step stores its
            // exception in caught and is handled outside the try.
            try
            {
                EntryScreen.Show("You fade away into the depths...", 0.25f, false);
                if (EntryScreen.Enabled && p != null)
                {
                    _hold = true;
                    ((MonoBehaviour)BrareViaPlugin.Instance).StartCoroutine(HoldPlayer(p, p.transform.position));
                }
            }
            catch (Exception e) { caught = e; }
            if (caught != null)
            {
                log.LogError("Endless portal: TravelCave failed: " + caught.Message);
                _hold = false;
                EntryScreen.Hide(0.4f);
                _busy = false;
                yield break;
            }
            yield return null;

            try
            {
                // Full int range as the seed, since Range's upper bound is exclusive.
                int seed = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
                log.LogInfo(string.Format("Endless portal: spawning CaveDungeon at ({0:F0}, {1:F0}, {2:F0}), seed {3}.", anchor.x, anchor.y, anchor.z, seed));
                inst = ScaryCaveSkyDungeon.GenerateAndSpawn(anchor, seed, "MountainCave02", null);
                if (inst != null)
                {
                    // Return point in front of the stone, or the player's current spot when the
                    // stone is gone.
                    Vector3 returnPos = portal != null
                        ? portal.transform.position + portal.transform.forward * 3f + Vector3.up * 0.5f
                        : p.transform.position;
                    inst.ReturnPos = returnPos;
                    inst.HasReturn = true;
                }
            }
            catch (Exception e) { caught = e; }
            if (caught != null)
            {
                log.LogError("Endless portal: TravelCave failed: " + caught.Message);
                if (p != null)
                {
                    // On failure the player is sent back to the saved return point when one
                    // parses, otherwise they are told.
                    if (TryReturnPos(p, out var back)) p.TeleportTo(back, p.transform.rotation, true);
                    else p.Message(MessageHud.MessageType.Center, "The cave entrance failed. (see the log)");
                }
                _hold = false;
                EntryScreen.Hide(0.4f);
                _busy = false;
                yield break;
            }
            if (inst == null)
            {
                if (p != null) p.Message(MessageHud.MessageType.Center, "The cave could not be generated. (see the log)");
                _hold = false;
                EntryScreen.Hide(0.4f);
                _busy = false;
                yield break;
            }

            // Half a second for the cave to settle, then SyncTransforms so its colliders are in
            // place before the teleport.
            yield return new WaitForSeconds(0.5f);
            try { Physics.SyncTransforms(); }
            catch (Exception e) { caught = e; }
            if (caught != null)
            {
                log.LogError("Endless portal: TravelCave failed: " + caught.Message);
                _hold = false;
                EntryScreen.Hide(0.4f);
                _busy = false;
                yield break;
            }

            // The player arrives 2.5 m above the anchor.
            Vector3 target = anchor + Vector3.up * 2.5f;
            _hold = false;
            if (p != null) p.TeleportTo(target, p.transform.rotation, true);
            while (p != null && p.IsTeleporting()) yield return null;
            if (p == null)
            {
                EntryScreen.Hide(0.4f);
                _busy = false;
                yield break;
            }
            float landStart = Time.time;
            // Waits up to 20 s for the landing. The trip finishes either way.
            while (Time.time - landStart < 20f && p != null)
            {
                if (p.IsOnGround()) break;
                yield return null;
            }
            EntryScreen.Hide(0.6f);
            if (p != null)
            {
                p.Message(MessageHud.MessageType.Center, "You step into the cave.");
                log.LogInfo(string.Format("Endless portal: arrived in cave dungeon at y={0:F0}.", p.transform.position.y));
            }
            // No finally wraps this coroutine, so every exit path clears _busy itself.
            _busy = false;
        }

        // Runs a nested coroutine; if it throws, the error is logged and the caller carries on.
        private static IEnumerator SafeRun(IEnumerator inner, string what)
        {
            while (true)
            {
                object current;
                try
                {
                    // MoveNext and Current run inside the try so an exception in the inner
                    // coroutine is caught. The yield happens outside it, because C# forbids yield
                    // inside a try that has a catch.
                    if (!inner.MoveNext()) yield break;
                    current = inner.Current;
                }
                catch (Exception e)
                {
                    BrareViaPlugin.Log.LogError(string.Format("Endless portal: {0} failed, carrying on: {1}", what, e));
                    yield break;
                }
                // Whatever the inner coroutine yields, such as a wait, is passed up for Unity to
                // honour.
                yield return current;
            }
        }

        // The dungeon's front door: the lowest sky-layer teleporter within 250 m of the site whose
        // target lies above it.
        private static Teleport FindDoor(Vector3 site)
        {
            Teleport best = null;
            foreach (var t in UnityEngine.Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None))
            {
                if (t == null || t.m_targetPoint == null) continue;
                Vector3 pos = t.transform.position;
                // Only sky-layer teleporters count.
                if (pos.y < 1000f) continue;
                // Within 250 m horizontally of the site.
                if (new Vector2(pos.x - site.x, pos.z - site.z).magnitude > 250f) continue;
                // Keeps only doors whose target lies higher, which is the entrance leading up into
                // the interior.
                if (t.m_targetPoint.transform.position.y <= pos.y) continue;
                // The lowest qualifying door wins. Example: doors at y 1500 and 1520 near the site
                // give the one at 1500.
                if (best == null || pos.y < best.transform.position.y) best = t;
            }
            return best;
        }

        private static void Abort(Player p, string msg)
        {
            p.Message(MessageHud.MessageType.Center, msg);
            // When no return point parses, the player only gets the message.
            if (TryReturnPos(p, out var back)) p.TeleportTo(back, p.transform.rotation, true);
        }

        private static bool TryReturnPos(Player p, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (p == null || !p.m_customData.TryGetValue(ReturnKey, out var saved)) return false;
            var parts = saved.Split(',');
            // Exactly three comma-separated parts, parsed with the invariant culture used when
            // they were written.
            if (parts.Length != 3) return false;
            return float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out pos.x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out pos.y)
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out pos.z);
        }

        // ---------------------------------------------------------------- dungeon exit

        private static bool LeadsToSite(Teleport t)
        {
            // A door counts when its target lies near a registered site.
            return t != null && t.m_targetPoint != null && IsSite(t.m_targetPoint.transform.position);
        }

        // The dungeon's exit door sends the local player back to the stone instead of outside the dungeon.
        private static bool ExitInteract(Teleport __instance, object[] __args, ref bool __result)
        {
            // Lets Travel's own door.Interact call through.
            if (_passThrough) return true;
            var player = __args.Length != 0 ? __args[0] as Player : null;
            // Only the local player using a door into one of these sites is redirected.
            if (player == null || player != Player.m_localPlayer || !LeadsToSite(__instance)) return true;
            // Without a saved return point, the game's door behaves normally.
            if (!TryReturnPos(player, out var back)) return true;
            // The exit is reported before the teleport.
            DungeonFail.OnPlayerExit(player);
            player.Message(MessageHud.MessageType.Center, "You fade back to the Stone of Sveigoir.");
            player.TeleportTo(back, player.transform.rotation, true);
            ((MonoBehaviour)BrareViaPlugin.Instance).StartCoroutine(EndlessHugin.ShowLater("BrareVia_Reset2", 3f));
            // Returning false skips the game's Interact, and __result reports the interaction as
            // handled.
            __result = true;
            return false;
        }

        private static bool ExitTrigger(Teleport __instance, object[] __args)
        {
            if (!LeadsToSite(__instance)) return true;
            var collider = __args.Length != 0 ? __args[0] as Collider : null;
            var player = collider != null ? collider.GetComponent<Player>() : null;
            if (player == null || player != Player.m_localPlayer) return true;
            if (!TryReturnPos(player, out var back)) return true;
            // Within 2 s of the last exit the trigger is swallowed without teleporting, so
            // repeated trigger hits do not send the player twice.
            if (Time.time - _lastExit < 2f) return false;
            _lastExit = Time.time;
            DungeonFail.OnPlayerExit(player);
            player.Message(MessageHud.MessageType.Center, "You fade back to the Stone of Sveigoir.");
            player.TeleportTo(back, player.transform.rotation, true);
            ((MonoBehaviour)BrareViaPlugin.Instance).StartCoroutine(EndlessHugin.ShowLater("BrareVia_Reset2", 3f));
            // false skips the game's trigger teleport in favour of the return above.
            return false;
        }
    }
}
