/*
 * Builds a readable Bible as a real inventory item, registers it with the game, and opens the
 * reader when a player uses it. Apply installs Harmony hooks one by one, and a failed hook is
 * logged without stopping the others. The first hook to run with a usable list of loaded prefabs
 * clones a networked vanilla pickup into the static _prefab. It then rewrites the clone's item
 * data, icon and model, and adds it to ZNetScene.m_prefabs and ObjectDB.m_items; later hooks only
 * re-register that same object. Other hooks add the item to chest loot, log and lift dropped
 * copies, and re-check registration once per loaded scene from Tick or the give command.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// The Eternal Bible: a real ItemDrop prefab, cloned from a loaded networked
    /// vanilla pickup, renamed, given its own icon and book model, and registered in
    /// ZNetScene and ObjectDB. Using it from the inventory opens the reader.
    /// </summary>
    internal static class BibleItem
    {
        /// <summary>
        /// Matched exactly when searching prefab lists, and by StartsWith on world objects, so
        /// copies whose names carry a suffix such as Unity's "(Clone)" still count as the Bible.
        /// </summary>
        internal const string PrefabName = "Eternal_Bible";
        /// <summary>
        /// Written into the shared item name. The use hook and the drop watcher also accept an item
        /// by this name, so an item is recognised even when its drop prefab reference is missing.
        /// </summary>
        private const string DisplayName = "Eternal Bible";
        /// <summary>
        /// Percent chance per chest roll, compared with Random.value * 100. A value of 5 gives
        /// about one Bible in twenty rolled chests.
        /// </summary>
        private const float ChestChancePercent = 5f;
        /// <summary>
        /// Weight given to the Bible entry added to each RandomItemDrop list. Its actual share
        /// depends on the weights of the other entries in that list.
        /// </summary>
        private const float ChestDropWeight = 0.25f;
        /// <summary>
        /// ZDO flag stored on a chest once it has rolled for the Bible, so the roll is not repeated
        /// after reloads or for another owner.
        /// </summary>
        private const string ChestRollKey = "eternal_bible_chest_rolled";

        /// <summary>
        /// The one built prefab, null until EnsurePrefab succeeds. Every hook tests it, and a new
        /// clone is built only while it is null.
        /// </summary>
        private static GameObject _prefab;
        /// <summary>
        /// Makes the UpdateRegisters fallback warning appear once per session instead of on every
        /// registration.
        /// </summary>
        private static bool _registerFallbackWarningLogged;
        /// <summary>
        /// Inactive parent created once and kept with DontDestroyOnLoad. The staged clone sits
        /// under it, so the template copy is inactive in the hierarchy and never acts as a live
        /// world object.
        /// </summary>
        private static GameObject _prefabContainer;
        private static Sprite _icon;
        /// <summary>
        /// Shared by both chest-loot hooks, so only the first failure from either one is logged.
        /// </summary>
        private static bool _lootPatchWarned;
        /// <summary>
        /// Instance ID of the last ZNetScene that Tick checked. It lets the check run once per
        /// loaded world.
        /// </summary>
        private static int _checkedSceneId;
        /// <summary>
        /// Unscaled time before which Tick does nothing.
        /// </summary>
        private static float _nextCheck;

        /// <summary>
        /// Prefab names tried in this order as the clone source. The first one that passes
        /// IsUsableItemTemplate is used.
        /// </summary>
        internal static readonly string[] VisualTemplates = new string[]
        {
            "Amber", "AmberPearl", "Ruby", "Coins", "Resin", "Stone", "Wood", "Scroll", "TreasureMap", "HildirRequest1"
        };

        /// <summary>
        /// Instance IDs of dropped copies already being watched. Both the Awake and DropItem hooks
        /// can fire for one drop, and this set ensures only one watcher coroutine runs for it.
        /// </summary>
        private static readonly HashSet<int> _watched = new HashSet<int>();

        internal static void Init(ConfigFile cfg)
        {
        }

        /// <summary>
        /// Finds the named prefix and postfix on this class by reflection and patches original with
        /// them. A name that is given but not found is thrown as MissingMethodException, so it is
        /// logged under label like any other failure. The method returns false instead of throwing,
        /// so Apply can continue.
        /// </summary>
        private static bool TryInstallHook(Harmony harmony, MethodInfo original, string label,
            string prefixName = null, string postfixName = null)
        {
            // A null original means the target method was not found. It is reported as not
            // installed, with nothing logged here.
            if (harmony == null || original == null)
            {
                return false;
            }
            try
            {
                MethodInfo prefix = string.IsNullOrEmpty(prefixName) ? null : AccessTools.Method(typeof(BibleItem), prefixName);
                MethodInfo postfix = string.IsNullOrEmpty(postfixName) ? null : AccessTools.Method(typeof(BibleItem), postfixName);
                if (!string.IsNullOrEmpty(prefixName) && prefix == null)
                {
                    throw new MissingMethodException(typeof(BibleItem).FullName, prefixName);
                }
                if (!string.IsNullOrEmpty(postfixName) && postfix == null)
                {
                    throw new MissingMethodException(typeof(BibleItem).FullName, postfixName);
                }
                // Harmony accepts null for a missing prefix or postfix, so a hook can have only
                // one of them.
                harmony.Patch(original, prefix != null ? new HarmonyMethod(prefix) : null,
                    postfix != null ? new HarmonyMethod(postfix) : null);
                return true;
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log?.LogError("Bible item hook '" + label + "' could not be installed; other hooks will continue: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Installs every hook separately and counts each target that was found (attempted) and
        /// each patch that succeeded (installed), for the final summary line. Four registration
        /// entry points are hooked so the Bible reaches ZNetScene and ObjectDB whichever of them
        /// runs first or again. The inner try blocks keep a failure while discovering one group
        /// from skipping the groups after it.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            if (harmony == null)
            {
                return;
            }

            int installed = 0;
            int attempted = 0;
            try
            {
                // A prefix, so the prefab is added to m_prefabs before the original Awake body
                // reads that list.
                MethodInfo original = AccessTools.Method(typeof(ZNetScene), "Awake");
                if (original != null)
                {
                    attempted++;
                    if (TryInstallHook(harmony, original, "ZNetScene.Awake", nameof(ZNetSceneAwakePrefix)))
                    {
                        installed++;
                    }
                }

                // A postfix, so the item is added after ObjectDB has filled its own item list.
                original = AccessTools.Method(typeof(ObjectDB), "Awake");
                if (original != null)
                {
                    attempted++;
                    if (TryInstallHook(harmony, original, "ObjectDB.Awake", null, nameof(ObjectDBAwakePostfix)))
                    {
                        installed++;
                    }
                }

                original = AccessTools.Method(typeof(ObjectDB), "CopyOtherDB");
                if (original != null)
                {
                    attempted++;
                    if (TryInstallHook(harmony, original, "ObjectDB.CopyOtherDB", null, nameof(ObjectDBCopyOtherDBPostfix)))
                    {
                        installed++;
                    }
                }
                else
                {
                    BrareViaPlugin.Log?.LogWarning("Bible item: ObjectDB.CopyOtherDB was not found; Awake and SetupObjectDB registration hooks remain active.");
                }

                original = AccessTools.Method(typeof(FejdStartup), "SetupObjectDB");
                if (original != null)
                {
                    attempted++;
                    if (TryInstallHook(harmony, original, "FejdStartup.SetupObjectDB", null, nameof(FejdStartupSetupObjectDBPostfix)))
                    {
                        installed++;
                    }
                }
                else
                {
                    BrareViaPlugin.Log?.LogWarning("Bible item: FejdStartup.SetupObjectDB was not found; ObjectDB.Awake and CopyOtherDB registration hooks remain active.");
                }

                // Using the book from the inventory opens the reader.
                try
                {
                    // Every UseItem overload declared on Humanoid gets the same prefix. The prefix
                    // scans all arguments for item data, so it does not depend on any overload's
                    // parameter order.
                    var useItemMethods = AccessTools.GetDeclaredMethods(typeof(Humanoid))
                        .Where(m => m != null && m.Name == "UseItem");
                    foreach (MethodInfo useItem in useItemMethods)
                    {
                        attempted++;
                        if (TryInstallHook(harmony, useItem, "Humanoid.UseItem", nameof(PlayerUseItemPrefix)))
                        {
                            installed++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    BrareViaPlugin.Log?.LogError("Bible item Player.UseItem hook discovery failed; remaining hooks will continue: " + ex);
                }

                try
                {
                    // A postfix that runs after the chest's default loot has been generated.
                    original = AccessTools.Method(typeof(Container), "AddDefaultItems");
                    if (original != null)
                    {
                        attempted++;
                        if (TryInstallHook(harmony, original, "Container.AddDefaultItems", null, nameof(ContainerDefaultItemsPostfix)))
                        {
                            installed++;
                        }
                    }
                    else
                    {
                        BrareViaPlugin.Log?.LogWarning("Bible item: Container.AddDefaultItems was not found; the Bible will not appear in chests.");
                    }
                }
                catch (Exception ex)
                {
                    BrareViaPlugin.Log?.LogError("Bible item chest hook discovery failed: " + ex);
                }

                try
                {
                    // Resolved by name, so a game build without this type only logs a warning.
                    Type dropType = AccessTools.TypeByName("RandomItemDrop");
                    MethodInfo awake = dropType != null ? AccessTools.Method(dropType, "Awake") : null;
                    if (awake != null)
                    {
                        attempted++;
                        if (TryInstallHook(harmony, awake, "RandomItemDrop.Awake", nameof(RandomItemDropAwakePrefix), null))
                        {
                            installed++;
                        }
                    }
                    else
                    {
                        BrareViaPlugin.Log?.LogWarning("Bible item: RandomItemDrop was not found; automatic chest loot registration is unavailable.");
                    }
                }
                catch (Exception ex)
                {
                    BrareViaPlugin.Log?.LogError("Bible item chest-loot hook discovery failed: " + ex);
                }
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log?.LogError("Bible item hook setup encountered an unexpected error; Eternal startup will continue: " + ex);
            }

            // The diagnostic watch hooks have their own try block, so a failure here cannot undo
            // or block the registration hooks above.
            try
            {
                MethodInfo itemDropAwake = AccessTools.Method(typeof(ItemDrop), "Awake");
                if (itemDropAwake != null)
                {
                    attempted++;
                    if (TryInstallHook(harmony, itemDropAwake, "ItemDrop.Awake (Bible watch)", null, nameof(ItemDropAwakePostfix)))
                    {
                        installed++;
                    }
                }
                // Only static DropItem overloads are patched. The postfix reads the item from
                // __args[0] in all of them.
                foreach (MethodInfo dropItem in AccessTools.GetDeclaredMethods(typeof(ItemDrop))
                    .Where(m => m != null && m.IsStatic && m.Name == "DropItem"))
                {
                    attempted++;
                    if (TryInstallHook(harmony, dropItem, "ItemDrop.DropItem (Bible watch)", null, nameof(ItemDropDropItemPostfix)))
                    {
                        installed++;
                    }
                }
                // Only the Destroy(GameObject) overload is patched, matching the prefix's single
                // GameObject parameter.
                MethodInfo destroy = AccessTools.Method(typeof(ZNetScene), "Destroy", new Type[] { typeof(GameObject) });
                if (destroy != null)
                {
                    attempted++;
                    if (TryInstallHook(harmony, destroy, "ZNetScene.Destroy (Bible watch)", nameof(ZNetSceneDestroyPrefix), null))
                    {
                        installed++;
                    }
                }
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log?.LogWarning("Bible watch hooks could not be installed: " + ex.Message);
            }

            BrareViaPlugin.Log?.LogInfo("Bible item hooks installed: " + installed + "/" + attempted + ".");
        }

        /// <summary>
        /// Harmony runs lower-priority prefixes later, so this one sees m_prefabs after other
        /// prefixes on ZNetScene.Awake have changed it. The duplicate sweep then covers their
        /// additions too.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void ZNetSceneAwakePrefix(ZNetScene __instance)
        {
            if (__instance == null)
            {
                return;
            }
            try
            {
                // No ObjectDB is passed, so the template search uses the scene's prefab list.
                EnsurePrefab(__instance, null);
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log?.LogError("Bible item: prefab registration was skipped safely: " + ex);
            }

            try
            {
                // Runs even when EnsurePrefab threw, because a duplicate from another source could
                // still break the scene.
                RemoveDuplicatePrefabs(__instance);
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log?.LogError("Bible item: duplicate-prefab guard failed: " + ex);
            }
        }

        // A second entry with the same name would make the game's name lookup throw
        // while it builds; the Bible prefab itself is kept over any older duplicate.
        private static void RemoveDuplicatePrefabs(ZNetScene scene)
        {
            if (scene == null || scene.m_prefabs == null)
            {
                return;
            }
            // Keyed by the stable hash of the name, so two names with the same hash are also
            // treated as duplicates. The value is the index of the entry kept so far.
            var seenByName = new Dictionary<int, int>();
            var removeAt = new HashSet<int>();
            for (int i = 0; i < scene.m_prefabs.Count; i++)
            {
                GameObject candidate = scene.m_prefabs[i];
                if (candidate == null)
                {
                    continue;
                }
                int key = candidate.name.GetStableHashCode();
                if (!seenByName.TryGetValue(key, out int first))
                {
                    seenByName[key] = i;
                    continue;
                }
                // If the later entry is the Bible prefab and the kept one is not, the earlier
                // entry is dropped instead. Example: [A, Eternal_Bible(old), B, _prefab] marks
                // index 1 and keeps index 3. In every other case the later entry is dropped.
                if (candidate == _prefab && scene.m_prefabs[first] != _prefab)
                {
                    removeAt.Add(first);
                    seenByName[key] = i;
                }
                else
                {
                    removeAt.Add(i);
                }
            }
            if (removeAt.Count == 0)
            {
                return;
            }
            // Removes from the end, so entries still to be removed keep their indices.
            for (int i = scene.m_prefabs.Count - 1; i >= 0; i--)
            {
                if (removeAt.Contains(i))
                {
                    scene.m_prefabs.RemoveAt(i);
                }
            }
            BrareViaPlugin.Log?.LogWarning("Bible item: removed " + removeAt.Count + " duplicate prefab entr" + (removeAt.Count == 1 ? "y" : "ies")
                + " from ZNetScene.m_prefabs so the game's name lookup builds (a duplicate would have left the world empty).");
        }

        /// <summary>
        /// Logs the position and the full stack trace whenever ZNetScene.Destroy targets a
        /// Bible-named object. It returns nothing, so the original Destroy always runs, and the
        /// empty catch keeps logging from disturbing it.
        /// </summary>
        private static void ZNetSceneDestroyPrefix(GameObject go)
        {
            try
            {
                if (go == null || !go.name.StartsWith(PrefabName, StringComparison.Ordinal))
                {
                    return;
                }
                BrareViaPlugin.Log?.LogWarning("Bible watch: ZNetScene.Destroy was called on a Bible in the world at " + go.transform.position + ". Who called it:\n" + Environment.StackTrace);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Postfix on every ItemDrop.Awake. It passes only Bible-named objects to the watcher, and
        /// the plugin instance hosts the coroutine because this class is static.
        /// </summary>
        private static void ItemDropAwakePostfix(ItemDrop __instance)
        {
            try
            {
                if (__instance == null || BrareViaPlugin.Instance == null)
                {
                    return;
                }
                if (!__instance.gameObject.name.StartsWith(PrefabName, StringComparison.Ordinal))
                {
                    return;
                }
                // The prefab itself lives inside the inactive container; only world copies are watched.
                if (_prefabContainer != null && __instance.transform.parent == _prefabContainer.transform)
                {
                    return;
                }
                // Runs as a coroutine so the drop can be checked over the following seconds
                // without blocking Awake.
                BrareViaPlugin.Instance.StartCoroutine(WatchDroppedBible(__instance));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs what DropItem produced for a Bible and turns back on an inactive prefab root or
        /// dropped copy, then starts watching the copy. It matches by display name or drop prefab
        /// name, so either reference is enough.
        /// </summary>
        private static void ItemDropDropItemPostfix(object[] __args, ItemDrop __result)
        {
            try
            {
                // The first argument of the patched DropItem overloads is taken as the item data.
                // Anything else is ignored.
                ItemDrop.ItemData data = __args != null && __args.Length > 0 ? __args[0] as ItemDrop.ItemData : null;
                if (data == null || data.m_shared == null)
                {
                    return;
                }
                bool mine = string.Equals(data.m_shared.m_name, DisplayName, StringComparison.Ordinal)
                    || (data.m_dropPrefab != null && data.m_dropPrefab.name.StartsWith(PrefabName, StringComparison.Ordinal));
                if (!mine)
                {
                    return;
                }
                BrareViaPlugin.Log?.LogInfo("Bible watch: ItemDrop.DropItem was called. m_dropPrefab="
                    + (data.m_dropPrefab == null ? "NULL" : data.m_dropPrefab.name)
                    + ", result=" + (__result == null ? "NULL (nothing was created)"
                        : "'" + __result.gameObject.name + "' active=" + __result.gameObject.activeInHierarchy
                        + " at " + __result.transform.position)
                    + ".");
                // New copies are instantiated with the prefab root's active state, so an inactive
                // root would make every later drop start inactive.
                if (_prefab != null && !_prefab.activeSelf)
                {
                    _prefab.SetActive(true);
                    BrareViaPlugin.Log?.LogWarning("Bible watch: the Bible prefab root was switched off; switched back on.");
                }
                if (__result != null && !__result.gameObject.activeSelf)
                {
                    __result.gameObject.SetActive(true);
                    BrareViaPlugin.Log?.LogInfo("Bible watch: the dropped Bible was inactive; switched on. activeInHierarchy=" + __result.gameObject.activeInHierarchy + ".");
                }
                // WatchDroppedBible ignores a drop it already watches, so starting it here and
                // from the Awake postfix is fine.
                if (__result != null && BrareViaPlugin.Instance != null)
                {
                    BrareViaPlugin.Instance.StartCoroutine(WatchDroppedBible(__result));
                }
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log?.LogWarning("Bible watch (DropItem) failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reports a dropped copy at 0, 1, 3 and 8 seconds after the watch starts. At mark 0 the
        /// wait loop exits at once, and one more frame is yielded, so the first report comes after
        /// the drop's first frame. Each while loop also ends early once the object is destroyed,
        /// which Unity's null check detects, and the elapsed time is then logged.
        /// </summary>
        private static IEnumerator WatchDroppedBible(ItemDrop drop)
        {
            if (drop == null || !_watched.Add(drop.GetInstanceID()))
            {
                yield break;
            }
            // Keeps the set from growing without limit. After it is cleared, an old ID could be
            // watched again.
            if (_watched.Count > 200)
            {
                _watched.Clear();
            }
            // Game time, so the marks stretch or pause with the time scale.
            float started = UnityEngine.Time.time;
            float[] marks = { 0f, 1f, 3f, 8f };
            for (int i = 0; i < marks.Length; i++)
            {
                while (drop != null && UnityEngine.Time.time - started < marks[i])
                {
                    yield return null;
                }
                if (i == 0)
                {
                    yield return null;
                }
                if (drop == null)
                {
                    BrareViaPlugin.Log?.LogWarning("Bible watch: the dropped Bible no longer exists " + (UnityEngine.Time.time - started).ToString("0.0") + " s after it appeared.");
                    yield break;
                }
                BrareViaPlugin.Log?.LogInfo("Bible watch (" + marks[i].ToString("0") + " s): " + DescribeDroppedBible(drop));
            }
        }

        /// <summary>
        /// Returns a one-line report on a dropped copy and, as a side effect, lifts it if it has
        /// sunk into the ground. The lift needs the copy to be more than 0.3 below ground and this
        /// instance to own a valid ZNetView. Example: ground 30 and y 29.5 gives 29.5 &lt; 29.7, so
        /// it is moved to y 30.5 with zero velocity. Any exception becomes the returned text.
        /// </summary>
        private static string DescribeDroppedBible(ItemDrop drop)
        {
            try
            {
                GameObject go = drop.gameObject;
                Vector3 p = go.transform.position;
                // Without a ZoneSystem the ground is taken as the object's own height, so the
                // below-ground test cannot pass.
                float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : p.y;
                ZNetView view = go.GetComponent<ZNetView>();
                Rigidbody body = go.GetComponent<Rigidbody>();
                Collider col = go.GetComponentInChildren<Collider>();
                int total = 0;
                int shown = 0;
                // Particle renderers are left out. "Shown" counts renderers that are both enabled
                // and active in the hierarchy; the total includes inactive ones.
                foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer == null || renderer is ParticleSystemRenderer)
                    {
                        continue;
                    }
                    total++;
                    if (renderer.enabled && renderer.gameObject.activeInHierarchy)
                    {
                        shown++;
                    }
                }
                string fix = "";
                if (p.y < ground - 0.3f && view != null && view.IsValid() && view.IsOwner())
                {
                    go.transform.position = new Vector3(p.x, ground + 0.5f, p.z);
                    if (body != null)
                    {
                        body.velocity = Vector3.zero;
                    }
                    fix = " RESCUED: it had fallen below the ground and was lifted back up.";
                }
                return "position " + p
                    + ", ground height " + ground.ToString("0.00")
                    + ", network view " + (view == null ? "missing" : view.IsValid() ? "valid" : "NOT valid")
                    + ", rigidbody " + (body == null ? "missing" : "yes")
                    + ", collider " + (col == null ? "missing" : col.bounds.size.ToString("0.00"))
                    + ", renderers shown " + shown + "/" + total
                    + ", scale " + go.transform.lossyScale
                    + ", layer " + go.layer
                    + "." + fix;
            }
            catch (Exception ex)
            {
                return "could not describe it: " + ex.Message;
            }
        }

        /// <summary>
        /// If ObjectDB wakes before any ZNetScene exists, ZNetScene.instance is null and
        /// EnsurePrefab searches this ObjectDB's item list for a template instead.
        /// </summary>
        private static void ObjectDBAwakePostfix(ObjectDB __instance)
        {
            if (__instance == null)
            {
                return;
            }
            try
            {
                if (_prefab == null)
                {
                    EnsurePrefab(ZNetScene.instance, __instance);
                }
                RegisterInObjectDB(__instance);
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log?.LogError("Bible item registration failed: " + ex);
            }
        }

        private static void ObjectDBCopyOtherDBPostfix(ObjectDB __instance)
        {
            // CopyOtherDB rebuilds the item list from another database, so the Bible is added
            // again afterwards.
            LateRegisterInObjectDB(__instance, "ObjectDB.CopyOtherDB");
        }

        private static void FejdStartupSetupObjectDBPostfix()
        {
            LateRegisterInObjectDB(ObjectDB.instance, "FejdStartup.SetupObjectDB");
        }

        /// <summary>
        /// Shared body of the late hooks. It builds the prefab if no earlier hook managed to, then
        /// registers it. Registration checks by name first, so repeated calls add nothing twice.
        /// </summary>
        private static void LateRegisterInObjectDB(ObjectDB db, string source)
        {
            if (db == null)
            {
                return;
            }
            try
            {
                if (_prefab == null)
                {
                    EnsurePrefab(ZNetScene.instance, db);
                }
                RegisterInObjectDB(db);
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log?.LogError("Bible item registration from " + source + " failed: " + ex);
            }
        }

        /// <summary>
        /// Adds the prefab to m_items once, by name, and rebuilds the database's lookup tables. It
        /// then checks that the name hash now resolves to this prefab and logs the result. It needs
        /// _prefab to be built already and returns quietly otherwise.
        /// </summary>
        private static void RegisterInObjectDB(ObjectDB db)
        {
            if (db == null || _prefab == null || db.m_items == null)
            {
                return;
            }
            if (!db.m_items.Any(go => go != null && go.name == PrefabName))
            {
                db.m_items.Add(_prefab);
            }

            // Looked up on every call and invoked by reflection, with the parameterless overload
            // requested explicitly.
            MethodInfo updateRegisters = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters", Type.EmptyTypes);
            if (updateRegisters != null)
            {
                updateRegisters.Invoke(db, null);
            }
            else
            {
                // Fallback if a different game build renames UpdateRegisters: seed the
                // name-hash index and the shared-data index directly.
                IDictionary itemByHash = GetMember(db, "m_itemByHash") as IDictionary;
                IDictionary itemByData = GetMember(db, "m_itemByData") as IDictionary;
                // The same stable name hash that RemoveDuplicatePrefabs and VerifyAndRepair use.
                int nameHash = PrefabName.GetStableHashCode();
                if (itemByHash != null)
                {
                    itemByHash[nameHash] = _prefab;
                }
                ItemDrop dropComponent = _prefab.GetComponent<ItemDrop>();
                if (itemByData != null && dropComponent != null && dropComponent.m_itemData != null && dropComponent.m_itemData.m_shared != null)
                {
                    // The shared-data index is keyed by the item's shared data object, so the
                    // prefab's own shared data is the key.
                    itemByData[dropComponent.m_itemData.m_shared] = _prefab;
                }
                if (!_registerFallbackWarningLogged)
                {
                    _registerFallbackWarningLogged = true;
                    BrareViaPlugin.Log?.LogWarning("Bible item: ObjectDB.UpdateRegisters was not found; applied direct item-index fallback.");
                }
            }

            IDictionary postRegistrationHash = GetMember(db, "m_itemByHash") as IDictionary;
            // The index counts as correct only when the hash maps to this exact object. A hash
            // entry pointing at another prefab with the same name fails the check.
            bool hashIndexed = postRegistrationHash != null
                && postRegistrationHash.Contains(PrefabName.GetStableHashCode())
                && postRegistrationHash[PrefabName.GetStableHashCode()] == (object) _prefab;
            // When the hash index field cannot be read at all, a listed prefab is logged as
            // confirmed, because there is nothing more to check.
            if (db.m_items.Any(go => go != null && go.name == PrefabName) && (hashIndexed || postRegistrationHash == null))
            {
                BrareViaPlugin.Log?.LogInfo("Bible item: ObjectDB registration confirmed. Listed=True, nameHashIndexed=" + hashIndexed + ", items=" + db.m_items.Count + ".");
            }
            else
            {
                BrareViaPlugin.Log?.LogWarning("Bible item: prefab is in ObjectDB.m_items but its name hash is not indexed; spawn lookup may fail.");
            }
        }

        /// <summary>
        /// Accepts a prefab as a clone source only if it is not the Bible itself, has an ItemDrop
        /// with item and shared data, and has a ZNetView.
        /// </summary>
        internal static bool IsUsableItemTemplate(GameObject candidate)
        {
            if (candidate == null || candidate.name == PrefabName)
            {
                return false;
            }
            ItemDrop drop = candidate.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                return false;
            }
            // The template must be networked: a display-only drop has an ItemDrop but no ZNetView.
            return candidate.GetComponent<ZNetView>() != null;
        }

        /// <summary>
        /// With a prefab already built, it only restores the scene entry and ObjectDB registration.
        /// Otherwise it picks a template, clones it under the inactive container, rewrites the item
        /// data, icon and model, and registers the result. Each failure point logs and leaves
        /// _prefab null, so a later hook or VerifyAndRepair can try again.
        /// </summary>
        private static void EnsurePrefab(ZNetScene scene, ObjectDB db = null)
        {
            if (_prefab != null)
            {
                // ZNetScene.Awake may run more than once per session: keep the prefab
                // registered in both systems, but reuse the already-built prefab.
                if (scene != null && scene.m_prefabs != null && !scene.m_prefabs.Any(go => go != null && go.name == PrefabName))
                {
                    scene.m_prefabs.Add(_prefab);
                }
                // Always uses ObjectDB.instance on this path, not the db argument.
                RegisterInObjectDB(ObjectDB.instance);
                return;
            }

            // Staging may happen in ObjectDB.Awake before ZNetScene has its prefabs.
            List<GameObject> candidates = scene != null && scene.m_prefabs != null ? scene.m_prefabs : (db != null ? db.m_items : null);
            if (candidates == null)
            {
                return;
            }

            GameObject template = null;
            // Takes the first preferred name that is present and usable. Example: if the first
            // name is missing but the second has ItemDrop and ZNetView, the second is cloned.
            foreach (string candidateName in VisualTemplates)
            {
                GameObject found = candidates.FirstOrDefault(go => go != null && go.name == candidateName);
                if (IsUsableItemTemplate(found))
                {
                    template = found;
                    break;
                }
            }
            if (template == null)
            {
                // When no preferred name is usable, it takes the first usable non-trophy item, and
                // then any usable item at all.
                template = candidates.FirstOrDefault(go => IsUsableItemTemplate(go) && !go.name.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase))
                    ?? candidates.FirstOrDefault(IsUsableItemTemplate);
            }

            if (template == null)
            {
                // A failure with no scene is expected during the early ObjectDB path, so it
                // returns without an error. The ZNetScene hooks will retry.
                if (scene == null)
                {
                    return;
                }
                BrareViaPlugin.Log?.LogError("Bible item: no loaded prefab with both ItemDrop and ZNetView was found. Eternal_Bible cannot be registered; check Valheim prefab initialization.");
                return;
            }

            try
            {
                if (_prefabContainer == null)
                {
                    _prefabContainer = new GameObject("Eternal_Bible_PrefabContainer");
                    _prefabContainer.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_prefabContainer);
                }
                // The clone is parented under the inactive container with local coordinates kept,
                // so its components do not start as a live world object.
                _prefab = UnityEngine.Object.Instantiate(template, _prefabContainer.transform, false);
                _prefab.name = PrefabName;
                // Sets the clone's own active flag so spawned copies start active, while the
                // container keeps it inactive in the hierarchy.
                _prefab.SetActive(true);
            }
            catch (Exception ex)
            {
                if (_prefab != null)
                {
                    // Unity's Destroy is deferred to the end of the frame, and _prefab is cleared
                    // at once so no other code reaches the half-built object.
                    UnityEngine.Object.Destroy(_prefab);
                }
                _prefab = null;
                BrareViaPlugin.Log?.LogError("Bible item: safe prefab staging failed: " + ex);
                return;
            }

            ItemDrop drop = _prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                UnityEngine.Object.Destroy(_prefab);
                _prefab = null;
                BrareViaPlugin.Log?.LogWarning("Bible item: chosen vanilla template has no usable ItemDrop component.");
                return;
            }

            // Written by reflection through SetMember. A field name the game does not have is
            // skipped silently, because SetMember only returns false.
            object shared = drop.m_itemData.m_shared;
            SetMember(shared, "m_name", DisplayName);
            SetMember(shared, "m_description", "A complete King James Bible.\n\nRight click it in your inventory to read it, or put it on your quickbar and press its key to read it. Reading opens the book; use its Settings button for text size, window zoom and your saved place.");
            // Stack size 1 here and m_stack 1 below keep every Bible a single, unstacked item.
            SetMember(shared, "m_maxStackSize", 1);
            SetMember(shared, "m_weight", 0.5f);
            SetMember(shared, "m_teleportable", true);
            SetMember(shared, "m_useDurability", false);
            try
            {
                // The item type is parsed by name on whatever enum type the field has. If that
                // enum has no "Consumable" value, Enum.Parse throws, the catch swallows it, and
                // the template's type stays.
                Type itemType = GetMember(shared, "m_itemType")?.GetType();
                if (itemType != null && itemType.IsEnum)
                {
                    SetMember(shared, "m_itemType", Enum.Parse(itemType, "Consumable"));
                }
            }
            catch
            {
            }

            // The icon is made before the model, because the fallback cube uses the icon texture
            // as its cover.
            _icon = CreateBibleIcon();
            if (_icon != null)
            {
                SetMember(shared, "m_icons", new Sprite[] { _icon });
            }
            try
            {
                ReplaceGroundVisual(_prefab, _icon != null ? _icon.texture : null);
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log?.LogWarning("Bible item: ground model not replaced: " + ex.Message);
            }

            // Pointing the item's drop prefab at the prefab itself makes a dropped inventory Bible
            // spawn this prefab, not the template.
            SetMember(drop.m_itemData, "m_dropPrefab", _prefab);
            SetMember(drop.m_itemData, "m_stack", 1);
            if (!_prefab.activeSelf)
            {
                _prefab.SetActive(true);
                BrareViaPlugin.Log?.LogWarning("Bible item: the prefab root had been switched off while it was built; switched back on.");
            }

            if (scene != null && scene.m_prefabs != null && !scene.m_prefabs.Any(go => go != null && go.name == PrefabName))
            {
                scene.m_prefabs.Add(_prefab);
            }
            try
            {
                // Prefers the database passed in, which may not be ObjectDB.instance yet during
                // ObjectDB.Awake.
                RegisterInObjectDB(db ?? ObjectDB.instance);
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log?.LogWarning("Bible item: ObjectDB registration will wait for ObjectDB.Awake: " + ex.Message);
            }

            // Read back after registration, for the summary line.
            bool inScene = scene != null && scene.m_prefabs != null && scene.m_prefabs.Any(go => go != null && go.name == PrefabName);
            bool inObjectDB = ObjectDB.instance != null && ObjectDB.instance.m_items != null
                && ObjectDB.instance.m_items.Any(go => go != null && go.name == PrefabName);
            BrareViaPlugin.Log?.LogInfo("Created physical Eternal Bible from networked ItemDrop template '" + template.name
                + "'. ZNetScene=" + inScene
                + ", ObjectDB-at-prefab-time=" + inObjectDB
                + ", ItemDrop=" + (_prefab.GetComponent<ItemDrop>() != null)
                + ", ZNetView=" + (_prefab.GetComponent<ZNetView>() != null) + ".");
        }

        /// <summary>
        /// Runs at most every 5 unscaled seconds, so it keeps working while the game is paused. It
        /// calls VerifyAndRepair once per ZNetScene instance, and only once a local player exists.
        /// Loading another world creates a new scene with a new instance ID, which triggers one
        /// more check.
        /// </summary>
        internal static void Tick()
        {
            if (UnityEngine.Time.unscaledTime < _nextCheck)
            {
                return;
            }
            _nextCheck = UnityEngine.Time.unscaledTime + 5f;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || Player.m_localPlayer == null)
            {
                return;
            }
            int sceneId = scene.GetInstanceID();
            if (sceneId == _checkedSceneId)
            {
                return;
            }
            _checkedSceneId = sceneId;
            try
            {
                BrareViaPlugin.Log?.LogInfo("Bible item check: " + VerifyAndRepair(scene));
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log?.LogWarning("Bible item check failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Repairs registration where it can and returns a readable report. In order, it may build
        /// the prefab late, turn the root on, restore the m_prefabs entry, fix the scene's name
        /// lookup table, and re-register with ObjectDB. It then reports spawnability, database
        /// presence, renderers and collider, listing every fix it made.
        /// </summary>
        private static string VerifyAndRepair(ZNetScene scene)
        {
            if (scene == null)
            {
                return "no world is loaded.";
            }
            var fixes = new List<string>();
            if (_prefab == null)
            {
                try
                {
                    EnsurePrefab(scene, null);
                }
                catch (Exception ex)
                {
                    fixes.Add("late prefab creation failed: " + ex.Message);
                }
                if (_prefab != null)
                {
                    fixes.Add("prefab created late");
                }
            }
            if (_prefab == null)
            {
                // Without a prefab, none of the later checks can run, so the attempt results are
                // returned here.
                return "NO Eternal_Bible prefab exists (see the earlier 'Bible item' lines). " + string.Join("; ", fixes.ToArray());
            }
            if (!_prefab.activeSelf)
            {
                _prefab.SetActive(true);
                fixes.Add("prefab root was switched off, switched on");
            }
            if (scene.m_prefabs != null && !scene.m_prefabs.Any(go => go != null && go.name == PrefabName))
            {
                scene.m_prefabs.Add(_prefab);
                fixes.Add("added to ZNetScene.m_prefabs");
            }

            // Reads the scene's private name table through Fast.Field. If that returns null, this
            // repair is skipped.
            Dictionary<int, GameObject> namedPrefabs = Fast.Field<Dictionary<int, GameObject>>(scene, "m_namedPrefabs");
            int nameHash = PrefabName.GetStableHashCode();
            if (namedPrefabs != null)
            {
                // Rewrites the entry when it is missing or maps to another object, such as an
                // older duplicate.
                if (!namedPrefabs.TryGetValue(nameHash, out GameObject named) || named != _prefab)
                {
                    namedPrefabs[nameHash] = _prefab;
                    fixes.Add("repaired the name lookup (spawn / network lookup)");
                }
            }

            ObjectDB db = ObjectDB.instance;
            // Registers again only when the database lookup by name fails.
            if (db != null && db.GetItemPrefab(PrefabName) == null)
            {
                try
                {
                    RegisterInObjectDB(db);
                    fixes.Add("repaired the item database");
                }
                catch (Exception ex)
                {
                    fixes.Add("item database repair failed: " + ex.Message);
                }
            }

            // Computed after the repairs, so the report shows the state that now holds.
            bool spawnable = scene.GetPrefab(PrefabName) != null;
            bool inItemDatabase = db != null && db.GetItemPrefab(PrefabName) != null;
            int total = 0;
            int visible = 0;
            // Ends up holding the shader of the last enabled renderer found, marked if the current
            // graphics device does not support it.
            string shader = "none";
            foreach (Renderer renderer in _prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer is ParticleSystemRenderer)
                {
                    continue;
                }
                total++;
                if (renderer.enabled)
                {
                    visible++;
                    if (renderer.sharedMaterial != null && renderer.sharedMaterial.shader != null)
                    {
                        shader = renderer.sharedMaterial.shader.name + (renderer.sharedMaterial.shader.isSupported ? "" : " (NOT supported)");
                    }
                }
            }
            bool hasCollider = _prefab.GetComponentInChildren<Collider>(true) != null;
            return "spawnable=" + spawnable + ", inItemDatabase=" + inItemDatabase
                + ", visible renderers=" + visible + "/" + total + " (shader " + shader + "), collider=" + hasCollider
                + (fixes.Count > 0 ? ". Fixed: " + string.Join("; ", fixes.ToArray()) : ". Nothing needed fixing.");
        }

        /// <summary>
        /// Console command. It repairs registration first and then hands out one Bible. With "bag"
        /// as the second argument it goes into the inventory; otherwise it is dropped 1.5 m in
        /// front of the player and 1 m up. Errors are logged and echoed to the console.
        /// </summary>
        internal static void GiveCommand(Terminal.ConsoleEventArgs args)
        {
            try
            {
                Terminal term = args != null ? args.Context : null;
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    term?.AddString("Eternal: no local player found.");
                    return;
                }
                ZNetScene scene = ZNetScene.instance;
                if (scene == null)
                {
                    term?.AddString("Eternal: no world is loaded.");
                    return;
                }
                // Runs before any spawn, so a Bible that lost its registration is fixed before
                // DropItem looks it up.
                string status = VerifyAndRepair(scene);
                term?.AddString("Eternal Bible: " + status);
                if (_prefab == null)
                {
                    return;
                }
                ItemDrop drop = _prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null)
                {
                    term?.AddString("Eternal Bible: the prefab has no item data.");
                    return;
                }
                // Works on the result of Clone, not the prefab's own ItemData, and sets the stack
                // and drop prefab on that result.
                ItemDrop.ItemData data = drop.m_itemData.Clone();
                data.m_stack = 1;
                data.m_dropPrefab = _prefab;
                // The second argument is compared without regard to case.
                bool toBag = args != null && args.Args != null && args.Args.Length > 1
                    && string.Equals(args.Args[1], "bag", StringComparison.OrdinalIgnoreCase);
                if (toBag)
                {
                    // AddItem returns false when the inventory has no room. That case is reported
                    // as a full inventory.
                    bool added = player.GetInventory() != null && player.GetInventory().AddItem(data);
                    term?.AddString(added ? "Eternal Bible: added to your inventory." : "Eternal Bible: your inventory is full.");
                    return;
                }
                Vector3 position = player.transform.position + player.transform.forward * 1.5f + Vector3.up * 1f;
                ItemDrop dropped = ItemDrop.DropItem(data, 1, position, Quaternion.identity);
                term?.AddString(dropped != null
                    ? "Eternal Bible: dropped one in front of you. (eternal_bible bag puts it in your inventory.)"
                    : "Eternal Bible: the game could not create the item; see the log.");
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log?.LogWarning("eternal_bible failed: " + ex);
                if (args != null)
                {
                    args.Context?.AddString("Eternal Bible: failed (" + ex.Message + "). See the log.");
                }
            }
        }

        // Strips the borrowed template's look and puts the book model in its place.
        private static void ReplaceGroundVisual(GameObject prefab, Texture2D cover)
        {
            if (prefab == null)
            {
                return;
            }
            // Keeps the first non-particle renderer's shader for the new model. A template with no
            // such renderer leaves it null, and the model code falls back from there.
            Shader shader = null;
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (shader == null && renderer.sharedMaterial != null && !(renderer is ParticleSystemRenderer))
                {
                    shader = renderer.sharedMaterial.shader;
                }
            }
            // LOD groups are removed along with the renderers they switch.
            foreach (LODGroup lod in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                UnityEngine.Object.Destroy(lod);
            }
            int removed = 0;
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null)
                {
                    continue;
                }
                // Disabled at once, because Unity's Destroy only takes effect at the end of the
                // frame and the old model would show until then.
                renderer.enabled = false;
                GameObject holder = renderer.gameObject;
                MeshFilter filter = holder.GetComponent<MeshFilter>();
                UnityEngine.Object.Destroy(renderer);
                if (filter != null)
                {
                    UnityEngine.Object.Destroy(filter);
                }
                // Child holders of old renderers are turned off. The root never is, since that
                // would hide the whole item.
                if (holder != prefab)
                {
                    holder.SetActive(false);
                }
                removed++;
            }
            BrareViaPlugin.Log?.LogInfo("Bible item: removed " + removed + " borrowed renderer(s) from the template before adding the book model.");
            foreach (ParticleSystem particles in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (particles == null)
                {
                    continue;
                }
                // A particle system on the root itself is only stopped with emission off, because
                // deactivating its object would deactivate the item.
                if (particles.gameObject == prefab)
                {
                    try
                    {
                        ParticleSystem.EmissionModule emission = particles.emission;
                        emission.enabled = false;
                        particles.Stop();
                    }
                    catch
                    {
                    }
                }
                else
                {
                    particles.gameObject.SetActive(false);
                }
            }
            foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
            {
                light.enabled = false;
            }

            // The book model is created at scale 0.2. BibleMesh.ModelBounds is then multiplied by
            // the same 0.2 to place the model and size the collider.
            GameObject model = BibleMesh.Create(shader, 0.2f);
            if (model != null)
            {
                model.layer = prefab.layer;
                model.transform.SetParent(prefab.transform, false);
                Bounds bounds = BibleMesh.ModelBounds;
                // Raises the model so its lowest point sits 0.01 above the pivot. Example:
                // bounds.min.y of -0.5 gives lift 0.5 * 0.2 + 0.01 = 0.11.
                float lift = -bounds.min.y * 0.2f + 0.01f;
                model.transform.localPosition = new Vector3(0f, lift, 0f);
                model.transform.localRotation = Quaternion.identity;
                // Solid template colliders are replaced by one box fitted to the scaled book.
                // Triggers are kept.
                foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
                {
                    if (collider != null && !collider.isTrigger)
                    {
                        UnityEngine.Object.Destroy(collider);
                    }
                }
                BoxCollider box = prefab.AddComponent<BoxCollider>();
                // The box center is the scaled bounds center raised by the same lift as the model.
                // Example: bounds.center.y 0 and lift 0.11 put the center at y 0.11.
                box.center = new Vector3(bounds.center.x * 0.2f, lift + bounds.center.y * 0.2f, bounds.center.z * 0.2f);
                box.size = bounds.size * 0.2f;
                return;
            }

            // Used only when no book model could be made: a flat 0.24 by 0.05 by 0.32 box. The
            // primitive's own collider is removed, and the template's colliders stay on this path.
            GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube.name = "EternalBibleModel";
            Collider cubeCollider = cube.GetComponent<Collider>();
            if (cubeCollider != null)
            {
                UnityEngine.Object.Destroy(cubeCollider);
            }
            cube.layer = prefab.layer;
            cube.transform.SetParent(prefab.transform, false);
            cube.transform.localPosition = new Vector3(0f, 0.04f, 0f);
            cube.transform.localRotation = Quaternion.identity;
            cube.transform.localScale = new Vector3(0.24f, 0.05f, 0.32f);
            MeshRenderer meshRenderer = cube.GetComponent<MeshRenderer>();
            if (meshRenderer != null)
            {
                // Uses the borrowed shader if one was found, otherwise Standard. The cover is the
                // icon's texture, when there is one.
                Material material = new Material(shader != null ? shader : Shader.Find("Standard"));
                if (cover != null)
                {
                    material.mainTexture = cover;
                }
                material.color = Color.white;
                meshRenderer.sharedMaterial = material;
            }
        }

        /// <summary>
        /// Loads the embedded PNG into a sprite with a centered pivot at 100 pixels per unit. A
        /// missing resource, a failed load or any exception falls back to the drawn icon. When
        /// LoadPicture returns false, it falls back without a log line.
        /// </summary>
        private static Sprite CreateBibleIcon()
        {
            try
            {
                using (Stream stream = typeof(BibleItem).Assembly.GetManifestResourceStream("Eternal.bible_icon.png"))
                {
                    if (stream != null)
                    {
                        byte[] bytes = new byte[stream.Length];
                        int read = 0;
                        // Loops because Stream.Read may return fewer bytes than asked. A zero or
                        // negative count ends the loop early.
                        while (read < bytes.Length)
                        {
                            int count = stream.Read(bytes, read, bytes.Length - read);
                            if (count <= 0)
                            {
                                break;
                            }
                            read += count;
                        }
                        // The 2x2 size is only a placeholder; the size of the loaded image
                        // replaces it.
                        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                        texture.filterMode = FilterMode.Trilinear;
                        texture.wrapMode = TextureWrapMode.Clamp;
                        if (InventoryLook.LoadPicture(texture, bytes, false))
                        {
                            texture.filterMode = FilterMode.Trilinear;
                            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                            sprite.name = "ED_bible_icon";
                            return sprite;
                        }
                    }
                    else
                    {
                        BrareViaPlugin.Log?.LogWarning("Bible icon: Eternal.bible_icon.png is not in the mod; using the drawn book.");
                    }
                }
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log?.LogWarning("Bible icon picture failed, using the drawn book: " + ex.Message);
            }
            return CreateFallbackIcon();
        }

        // A drawn 64x64 book: gold border, dark spine, gold frame and a cross.
        private static Sprite CreateFallbackIcon()
        {
            try
            {
                Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                Color32[] pixels = new Color32[64 * 64];
                Color32 leather = new Color32(63, 25, 22, 255);
                Color32 spine = new Color32(30, 15, 13, 255);
                Color32 gold = new Color32(190, 151, 76, 255);
                Color32 cross = new Color32(226, 207, 159, 255);
                // Rows are stored y * 64 + x, starting at the bottom row as SetPixels32 expects.
                // Later checks overwrite earlier ones, so the frame lies over the spine and
                // leather and the cross lies over everything. Example: pixel (31, 28) is inside
                // both cross bars and gets the cross color.
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        // Gold border: columns 0 to 4 and 59 to 63, rows 0 to 3 and 60 to 63. The
                        // spine fills columns 9 to 14.
                        bool border = x < 5 || x > 58 || y < 4 || y > 59;
                        bool isSpine = x >= 9 && x <= 14;
                        Color32 color = border ? gold : isSpine ? spine : leather;
                        // Frame sides run along columns 19 and 44 for rows 11 to 53. The top and
                        // bottom run along rows 10 and 53 for columns 19 to 44.
                        if ((x == 19 || x == 44) && y > 10 && y < 54)
                        {
                            color = gold;
                        }
                        if ((y == 10 || y == 53) && x > 18 && x < 45)
                        {
                            color = gold;
                        }
                        // The vertical bar covers columns 30 to 33, rows 19 to 45. The crossbar
                        // covers columns 23 to 40, rows 27 to 31.
                        if ((x >= 30 && x <= 33 && y >= 19 && y <= 45) || (x >= 23 && x <= 40 && y >= 27 && y <= 31))
                        {
                            color = cross;
                        }
                        pixels[y * 64 + x] = color;
                    }
                }
                texture.SetPixels32(pixels);
                // No mipmaps. The second argument frees the CPU copy of the pixels, so the texture
                // can no longer be read from script.
                texture.Apply(false, true);
                // 64 pixels per unit makes the sprite one unit wide.
                return Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 64f);
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log?.LogWarning("Bible icon creation failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Applies only to the local player, so another Humanoid using an item is never
        /// intercepted. If any argument is a Bible by drop prefab name or display name, the reader
        /// opens and returning false skips the game's UseItem. Anything else returns true and the
        /// original runs.
        /// </summary>
        private static bool PlayerUseItemPrefix(Humanoid __instance, object[] __args)
        {
            if (__instance == null || !(__instance is Player) || __instance != Player.m_localPlayer || __args == null)
            {
                return true;
            }
            foreach (object arg in __args)
            {
                ItemDrop.ItemData item = arg as ItemDrop.ItemData;
                if (item == null)
                {
                    continue;
                }
                string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
                string sharedName = item.m_shared != null ? item.m_shared.m_name : "";
                if (string.Equals(prefabName, PrefabName, StringComparison.Ordinal) || string.Equals(sharedName, DisplayName, StringComparison.Ordinal))
                {
                    BibleReaderUI.OpenFromItem();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Adds at most one Bible to a chest that has a default loot table and whose ZNetView this
        /// instance owns. Ownership keeps the roll to one instance per chest.
        /// </summary>
        private static void ContainerDefaultItemsPostfix(Container __instance)
        {
            try
            {
                if (_prefab == null || __instance == null)
                {
                    return;
                }
                float chance = ChestChancePercent;
                if (chance <= 0f)
                {
                    return;
                }
                if (__instance.m_defaultItems == null || __instance.m_defaultItems.m_drops == null || __instance.m_defaultItems.m_drops.Count == 0)
                {
                    return;
                }
                Inventory inventory = __instance.GetInventory();
                if (inventory == null)
                {
                    return;
                }
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    return;
                }
                ZDO zdo = view.GetZDO();
                // The flag is set before the roll, so a lost roll is final too.
                if (zdo == null || zdo.GetBool(ChestRollKey, false))
                {
                    return;
                }
                // Each chest rolls once.
                zdo.Set(ChestRollKey, true);
                // Example: Random.value 0.03 gives 3, which is not above 5, so a Bible is added;
                // 0.4 gives 40, and the roll is lost for good.
                if (UnityEngine.Random.value * 100f > chance)
                {
                    return;
                }
                ItemDrop drop = _prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null)
                {
                    return;
                }
                ItemDrop.ItemData data = drop.m_itemData.Clone();
                if (data == null)
                {
                    return;
                }
                data.m_stack = 1;
                data.m_dropPrefab = _prefab;
                // If the chest is full, AddItem returns false and the Bible is not added.
                if (inventory.AddItem(data))
                {
                    BrareViaPlugin.Log?.LogInfo("Bible item: added an Eternal Bible to a generated chest.");
                }
            }
            catch (Exception ex)
            {
                if (!_lootPatchWarned)
                {
                    _lootPatchWarned = true;
                    BrareViaPlugin.Log?.LogWarning("Bible chest loot failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Prefix on RandomItemDrop.Awake that appends a Bible entry to its m_drops list before the
        /// original body runs. Everything goes through reflection, so field names and types are
        /// only looked up at runtime. The entry is skipped when the list already holds the prefab,
        /// by reference or by name.
        /// </summary>
        private static void RandomItemDropAwakePrefix(object __instance)
        {
            if (_prefab == null || __instance == null)
            {
                return;
            }
            try
            {
                IList drops = GetMember(__instance, "m_drops") as IList;
                if (drops == null)
                {
                    return;
                }
                foreach (object entry in drops)
                {
                    object item = GetMember(entry, "m_item");
                    if (item == (object) _prefab)
                    {
                        return;
                    }
                    GameObject itemObject = item as GameObject;
                    if (itemObject != null && itemObject.name == PrefabName)
                    {
                        return;
                    }
                }
                // The entry type comes from the list's generic argument. Arrays and non-generic
                // lists give null here and are left unchanged.
                Type entryType = drops.GetType().IsGenericType ? drops.GetType().GetGenericArguments()[0] : null;
                if (entryType == null)
                {
                    return;
                }
                // The second argument allows a non-public parameterless constructor.
                object newEntry = Activator.CreateInstance(entryType, true);
                // Tries the GameObject first. If the field rejects it and its type accepts an
                // ItemDrop, the prefab's ItemDrop component is stored instead.
                if (!SetMember(newEntry, "m_item", _prefab))
                {
                    Type itemType = GetMemberType(entryType, "m_item");
                    if (itemType != null && typeof(ItemDrop).IsAssignableFrom(itemType))
                    {
                        SetMember(newEntry, "m_item", _prefab.GetComponent<ItemDrop>());
                    }
                }
                // Each value is converted to the member's own numeric type. Members that do not
                // exist are skipped.
                SetNumericMember(newEntry, "m_weight", ChestDropWeight);
                SetNumericMember(newEntry, "m_stackMin", 1f);
                SetNumericMember(newEntry, "m_stackMax", 1f);
                drops.Add(newEntry);
            }
            catch (Exception ex)
            {
                if (!_lootPatchWarned)
                {
                    _lootPatchWarned = true;
                    BrareViaPlugin.Log?.LogWarning("Bible chest loot injection failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Walks up the base types because reflection with these flags does not return private
        /// members declared on a base class. At each level a field wins over a property of the same
        /// name.
        /// </summary>
        private static Type GetMemberType(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    return field.FieldType;
                }
                PropertyInfo property = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null)
                {
                    return property.PropertyType;
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the same lookup order as GetMemberType. It returns null both for a missing member
        /// and for a member whose value is null.
        /// </summary>
        internal static object GetMember(object target, string name)
        {
            if (target == null)
            {
                return null;
            }
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    return field.GetValue(target);
                }
                PropertyInfo property = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null)
                {
                    return property.GetValue(target, null);
                }
            }
            return null;
        }

        /// <summary>
        /// Assigns directly when the value is null or already fits the member's type. Otherwise it
        /// converts with Convert.ChangeType; for example, int 1 into a float field stores 1f. It
        /// returns false for a failed conversion, a read-only property, or no member of that name.
        /// </summary>
        internal static bool SetMember(object target, string name, object value)
        {
            if (target == null)
            {
                return false;
            }
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    if (value == null || field.FieldType.IsInstanceOfType(value))
                    {
                        field.SetValue(target, value);
                        return true;
                    }
                    try
                    {
                        field.SetValue(target, Convert.ChangeType(value, field.FieldType));
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
                PropertyInfo property = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.CanWrite)
                {
                    if (value == null || property.PropertyType.IsInstanceOfType(value))
                    {
                        property.SetValue(target, value, null);
                        return true;
                    }
                    try
                    {
                        property.SetValue(target, Convert.ChangeType(value, property.PropertyType), null);
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Converts a float to the member's own type before setting it. An int is rounded and
        /// raised to at least 1: a weight of 0.25 into an int field becomes 0, then 1. Types other
        /// than int, float and double are left alone.
        /// </summary>
        private static void SetNumericMember(object target, string name, float value)
        {
            Type type = target != null ? GetMemberType(target.GetType(), name) : null;
            if (type == null)
            {
                return;
            }
            try
            {
                object converted;
                if (type == typeof(int))
                {
                    converted = Mathf.Max(1, Mathf.RoundToInt(value));
                }
                else if (type == typeof(float))
                {
                    converted = value;
                }
                else if (type == typeof(double))
                {
                    converted = (double) value;
                }
                else
                {
                    return;
                }
                SetMember(target, name, converted);
            }
            catch
            {
            }
        }
    }
}
