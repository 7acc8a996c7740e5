/*
 * Builds the poker case and card items at runtime by cloning an existing game item, then makes the
 * game know about them and reacts when they are used. Apply installs Harmony patches. The scene
 * Awake hook and the ObjectDB Awake, CopyOtherDB and SetupObjectDB hooks all lead to Ensure and
 * RegisterDb. Those create the prefabs once into the shared Prefabs dictionary and add them to
 * whichever prefab and item lists exist at that moment. Using the case opens the poker UI, and
 * using a card applies its buff and takes one card away. Chests with default loot get one roll per
 * networked object for a case, and NewItem, GiveCard and GiveCommand hand out items built from the
 * same prefabs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    internal static class PokerItems
    {
        /// <summary>
        /// Prefab names double as item ids: UsePrefix compares the used item's drop prefab name to
        /// CasePrefab and strips CardPrefix off card names to get the card id.
        /// </summary>
        internal const string CasePrefab = "Eternal_PokerCase";
        internal const string CardPrefix = "Eternal_Card_";

        /// <summary>
        /// Keyed by prefab name and filled only by Make. An empty dictionary means the items have
        /// not been built yet, which Late, Ensure and RegisterDb all test.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Inactive parent of every cloned prefab. Children stay inactive in the hierarchy, so the
        /// templates never appear in the world, and DontDestroyOnLoad keeps them across scene
        /// loads.
        /// </summary>
        private static GameObject _container;
        /// <summary>
        /// Limits the chest failure warning to one log line per session.
        /// </summary>
        private static bool _warned;

        // Chance, in percent, that a chest with default loot holds a case.
        private const float ChestChancePercent = 4f;
        /// <summary>
        /// Flag stored on the chest's ZDO so the case roll happens once per chest, even if
        /// AddDefaultItems runs on it again.
        /// </summary>
        private const string ChestRollKey = "eternal_poker_chest_rolled";

        /// <summary>
        /// Returns null for an unknown name, and for every name before Ensure has built the items.
        /// </summary>
        internal static GameObject Prefab(string name)
        {
            GameObject go;
            return Prefabs.TryGetValue(name, out go) ? go : null;
        }

        // ------------------------------------------------------------- wiring

        internal static void Apply(Harmony h)
        {
            // Prefix, so the items are already in the scene's prefab list when the original Awake
            // runs over it.
            Hook(h, AccessTools.Method(typeof(ZNetScene), "Awake"), "SceneAwakePrefix", null);
            // The database can be created or copied at several points, so each of these postfixes
            // registers the items again; RegisterDb skips work when nothing is missing.
            Hook(h, AccessTools.Method(typeof(ObjectDB), "Awake"), null, "DbPostfix");
            Hook(h, AccessTools.Method(typeof(ObjectDB), "CopyOtherDB"), null, "DbPostfix");
            Hook(h, AccessTools.Method(typeof(FejdStartup), "SetupObjectDB"), null, "SetupPostfix");

            // Right-clicking an item in the inventory and pressing its quickbar
            // key both go through one of the UseItem overloads.
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(Humanoid)).Where(m => m != null && m.Name == "UseItem"))
            {
                // One prefix serves every overload; it reads the arguments through __args, so the
                // differing signatures do not matter.
                Hook(h, m, "UsePrefix", null);
            }

            // Chests with default loot may hold a case. Checked on the chest after
            // its loot has been placed.
            Hook(h, AccessTools.Method(typeof(Container), "AddDefaultItems"), null, "ChestPostfix");
        }

        /// <summary>
        /// A null target, meaning the method was not found, is skipped silently. A failed patch is
        /// logged rather than thrown, so the remaining hooks are still installed. Priority.Last
        /// puts the prefix after other prefixes.
        /// </summary>
        private static void Hook(Harmony h, MethodBase target, string pre, string post)
        {
            if (target == null) return;
            try
            {
                h.Patch(target,
                    prefix: pre == null ? null : new HarmonyMethod(typeof(PokerItems), pre) { priority = Priority.Last },
                    postfix: post == null ? null : new HarmonyMethod(typeof(PokerItems), post),
                    finalizer: null);
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log?.LogError("Poker items: hook on " + target.Name + " failed: " + e.Message);
            }
        }

        /// <summary>
        /// Exceptions are caught so the scene's own Awake still runs if item creation fails.
        /// </summary>
        private static void SceneAwakePrefix(ZNetScene __instance)
        {
            try { Ensure(__instance); }
            catch (Exception e) { BrareViaPlugin.Log?.LogError("Poker items: registration skipped safely: " + e); }
        }

        /// <summary>
        /// Runs after Awake and after CopyOtherDB, on the database that was just filled.
        /// </summary>
        private static void DbPostfix(ObjectDB __instance)
        {
            Late(__instance);
        }

        /// <summary>
        /// SetupObjectDB passes no database, so the current ObjectDB.instance is used.
        /// </summary>
        private static void SetupPostfix()
        {
            Late(ObjectDB.instance);
        }

        /// <summary>
        /// If the scene hook has not built the items yet, for example when a database appears
        /// before any scene, they are built from the database's own item list and then registered.
        /// </summary>
        private static void Late(ObjectDB db)
        {
            try
            {
                if (db == null) return;
                if (Prefabs.Count == 0) Ensure(ZNetScene.instance, db);
                RegisterDb(db);
            }
            catch (Exception e) { BrareViaPlugin.Log?.LogError("Poker items: ObjectDB registration failed: " + e.Message); }
        }

        // ---------------------------------------------------- item creation

        private static void Ensure(ZNetScene scene, ObjectDB db = null)
        {
            // Uses the scene's prefab list when there is one, and otherwise the database's item
            // list as the source of a template.
            List<GameObject> prefabs = scene != null && scene.m_prefabs != null ? scene.m_prefabs : (db != null ? db.m_items : null);
            if (prefabs == null) return;

            // Items are created only once; later calls only add what is missing to the lists.
            if (Prefabs.Count == 0)
            {
                GameObject template = null;
                // Tries BibleItem.VisualTemplates in order and takes the first one that exists and
                // passes IsUsableItemTemplate.
                foreach (string name in BibleItem.VisualTemplates)
                {
                    GameObject go = prefabs.FirstOrDefault(p => p != null && p.name == name);
                    if (BibleItem.IsUsableItemTemplate(go)) { template = go; break; }
                }
                // Otherwise anything usable that is not a trophy.
                if (template == null) template = prefabs.FirstOrDefault(go => BibleItem.IsUsableItemTemplate(go) && !go.name.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase));
                // Without a template nothing is built and Prefabs stays empty, so the next call
                // tries again. The error is logged only on the scene path, which keeps the
                // database fallback quiet.
                if (template == null)
                {
                    if (scene != null)
                    {
                        BrareViaPlugin.Log?.LogError("Poker items: no vanilla item to copy was found.");
                    }
                    return;
                }

                if (_container == null)
                {
                    _container = new GameObject("Eternal_Poker_PrefabContainer");
                    _container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_container);
                }

                // The case is made with a stack size of 1 and a weight of 0.5. Each card gets a
                // stack of 30 and a weight of 0.05, and its prefab name comes from CardPrefix plus
                // the buff's card id.
                Make(template, CasePrefab, "Viking Poker Deck", "case_front",
                    "A case of Viking Poker cards.\n\nRight click it in your inventory, or put it on your quickbar and use it, to play poker.",
                    1, 0.5f);
                foreach (PokerBuff buff in PokerBuffs.All)
                {
                    Make(template, CardPrefix + buff.Card, PokerBuffs.FullName(buff), "card_" + buff.Card,
                        buff.Title + "\n\nWhen used: " + buff.Describe() + ".\n\nWon at the Viking Poker table. Cards stack; use one from your quickbar.",
                        30, 0.05f);
                }
                BrareViaPlugin.Log?.LogInfo("Poker items: created " + Prefabs.Count + " items (the case and the cards).");
            }

            // Adds each item only when no prefab of that name is already present, so repeated
            // Awake calls add no duplicates.
            if (scene != null && scene.m_prefabs != null)
            {
                foreach (GameObject p in Prefabs.Values)
                {
                    if (!scene.m_prefabs.Any(go => go != null && go.name == p.name)) scene.m_prefabs.Add(p);
                }
            }
            // ObjectDB.instance may still be null here; RegisterDb returns at once in that case.
            RegisterDb(db ?? ObjectDB.instance);
        }

        /// <summary>
        /// Clones the template under the hidden container and rewrites its shared item data by
        /// member name through BibleItem. It then swaps the ground model and records the finished
        /// prefab in Prefabs.
        /// </summary>
        private static void Make(GameObject template, string prefabName, string display, string art, string description, int stack, float weight)
        {
            GameObject prefab = UnityEngine.Object.Instantiate(template, _container.transform);
            prefab.name = prefabName;
            prefab.SetActive(true);

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            // A clone without item data is destroyed and never stored, so Prefab returns null for
            // that name.
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                UnityEngine.Object.Destroy(prefab);
                return;
            }
            object shared = drop.m_itemData.m_shared;
            BibleItem.SetMember(shared, "m_name", display);
            BibleItem.SetMember(shared, "m_description", description);
            BibleItem.SetMember(shared, "m_maxStackSize", stack);
            BibleItem.SetMember(shared, "m_weight", weight);
            BibleItem.SetMember(shared, "m_teleportable", true);
            BibleItem.SetMember(shared, "m_useDurability", false);

            // The item type decides what using it does.
            try
            {
                // The enum value is looked up by the name "Consumable". If that lookup throws, the
                // exception is swallowed and the template's item type stays.
                Type type = BibleItem.GetMember(shared, "m_itemType")?.GetType();
                if (type != null && type.IsEnum) BibleItem.SetMember(shared, "m_itemType", Enum.Parse(type, "Consumable"));
            }
            catch { }

            // Tries PokerIconFit first and falls back to PokerArt. With no icon at all, the
            // template's icons stay in place.
            Sprite icon = PokerIconFit.Of(art) ?? PokerArt.Icon(art);
            if (icon != null) BibleItem.SetMember(shared, "m_icons", new[] { icon });

            // What this becomes when thrown or dropped on the ground. The template
            // is a vanilla item, so its art has to be stripped off and the card
            // texture put on.
            try { GroundVisual(prefab, PokerArt.Texture(art), prefabName == CasePrefab); }
            catch (Exception e) { BrareViaPlugin.Log?.LogWarning("Poker items: ground model of " + prefabName + ": " + e.Message); }

            // The drop prefab is set to the clone itself. UsePrefix reads its name to recognise a
            // used case or card.
            BibleItem.SetMember(drop.m_itemData, "m_dropPrefab", prefab);
            BibleItem.SetMember(drop.m_itemData, "m_stack", 1);
            if (!prefab.activeSelf) prefab.SetActive(true);
            Prefabs[prefabName] = prefab;
        }

        // Strips the imported item's appearance down to one flat card-size panel
        // of the right texture. The root keeps its ZNetView and the ItemDrop, so
        // it still picks up and stacks; what is on the ground is only the panel.
        private static void GroundVisual(GameObject prefab, Texture2D picture, bool box)
        {
            // Remembers the shader of the first renderer that has a material and is not a particle
            // renderer. The new panel uses it, or Standard when none is found.
            Shader shader = null;
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (shader == null && r.sharedMaterial != null && !(r is ParticleSystemRenderer)) shader = r.sharedMaterial.shader;
            }

            // Vanilla items carry LOD groups and flames and lights as well; every one
            // of those has to go, not just the meshes at the top.
            foreach (LODGroup l in prefab.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.Destroy(l);
            // Removes every renderer with its mesh filter and deactivates every child object that
            // carried one. Destroy only takes effect at the end of the frame.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                GameObject part = r.gameObject;
                MeshFilter mf = part.GetComponent<MeshFilter>();
                UnityEngine.Object.Destroy(r);
                if (mf != null) UnityEngine.Object.Destroy(mf);
                if (part != prefab) part.SetActive(false);
            }
            foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null) continue;
                // The root cannot be deactivated without hiding the whole item, so a particle
                // system on the root only has its emission turned off and is stopped.
                if (ps.gameObject == prefab)
                {
                    try { ParticleSystem.EmissionModule emission = ps.emission; emission.enabled = false; ps.Stop(); } catch { }
                }
                else
                {
                    ps.gameObject.SetActive(false);
                }
            }
            foreach (Light li in prefab.GetComponentsInChildren<Light>(true)) li.enabled = false;
            // Solid colliders are removed and replaced further down by one box on the root;
            // trigger colliders are kept.
            foreach (Collider c in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (c != null && !c.isTrigger) UnityEngine.Object.Destroy(c);
            }

            // Sizes are in metres: the case is a box 0.07 thick, and a card is a flat panel 0.012
            // thick.
            Vector3 size = box ? new Vector3(0.16f, 0.07f, 0.22f) : new Vector3(0.14f, 0.012f, 0.2f);
            GameObject panel = GameObject.CreatePrimitive(PrimitiveType.Cube);
            panel.name = "EternalPokerModel";
            Collider pc = panel.GetComponent<Collider>();
            if (pc != null) UnityEngine.Object.Destroy(pc);  // hit detection stays on the root collider
            panel.layer = prefab.layer;
            panel.transform.SetParent(prefab.transform, false);
            // Lifts the panel so its bottom sits 0.01 above the root. For a card that is 0.012 / 2
            // + 0.01 = 0.016, and for the case 0.035 + 0.01 = 0.045.
            panel.transform.localPosition = new Vector3(0f, size.y / 2f + 0.01f, 0f);
            panel.transform.localScale = size;

            MeshRenderer mr = panel.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                Material m = new Material(shader != null ? shader : Shader.Find("Standard"));
                if (picture != null) m.mainTexture = picture;
                m.color = Color.white;
                mr.sharedMaterial = m;
            }
            // The root's new collider uses the same centre and size as the panel, so the item
            // rests and is hit exactly where it is drawn. It is named box2 because box is the
            // parameter.
            BoxCollider box2 = prefab.AddComponent<BoxCollider>();
            box2.center = panel.transform.localPosition;
            box2.size = size;
        }

        /// <summary>
        /// Adds missing items to the database's list, then rebuilds its lookup tables.
        /// UpdateRegisters is used when it exists; otherwise the hash and shared-data tables are
        /// filled directly.
        /// </summary>
        private static void RegisterDb(ObjectDB db)
        {
            if (db == null || db.m_items == null || Prefabs.Count == 0) return;

            bool added = false;
            foreach (GameObject p in Prefabs.Values)
            {
                if (!db.m_items.Any(go => go != null && go.name == p.name))
                {
                    db.m_items.Add(p);
                    added = true;
                }
            }
            if (!added && db.m_items.Count > 0)
            {
                // Everything is already in the database; skip the rebuild when the
                // hash table already knows the case.
                IDictionary again = AccessTools.Field(typeof(ObjectDB), "m_itemByHash")?.GetValue(db) as IDictionary;
                // The key is the stable hash of the case name, the same key used to fill the table
                // further down.
                if (again != null && again.Contains(CasePrefab.GetStableHashCode())) return;
            }

            // Looked up by reflection with no parameters. When it exists it rebuilds the tables
            // from m_items, which already holds the new items.
            MethodInfo update = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters", Type.EmptyTypes);
            if (update != null)
            {
                update.Invoke(db, null);
                return;
            }
            IDictionary byHash = AccessTools.Field(typeof(ObjectDB), "m_itemByHash")?.GetValue(db) as IDictionary;
            IDictionary byData = AccessTools.Field(typeof(ObjectDB), "m_itemByData")?.GetValue(db) as IDictionary;
            foreach (GameObject p in Prefabs.Values)
            {
                // Indexer assignment, so registering again overwrites the entry instead of adding
                // a duplicate.
                if (byHash != null) byHash[p.name.GetStableHashCode()] = p;
                ItemDrop drop = p.GetComponent<ItemDrop>();
                if (byData != null && drop != null) byData[drop.m_itemData.m_shared] = p;
            }
        }

        // ------------------------------------------------- right click and card

        private static bool UsePrefix(Humanoid __instance, object[] __args)
        {
            // Only the local player is handled; other characters and calls without arguments go on
            // to the original method.
            if (__instance == null || __instance != Player.m_localPlayer || __args == null) return true;

            Inventory inventory = null;
            ItemDrop.ItemData item = null;
            // The overloads take different parameters, so the inventory and the item are found by
            // type, and the last one of each type wins.
            foreach (object a in __args)
            {
                if (a is Inventory) inventory = (Inventory)a;
                else if (a is ItemDrop.ItemData) item = (ItemDrop.ItemData)a;
            }
            if (item == null || item.m_dropPrefab == null) return true;

            string id = item.m_dropPrefab.name;
            // Returning false skips the original UseItem, so the case itself is never consumed.
            if (id == CasePrefab)
            {
                PokerUI.Open();
                return false;
            }
            if (id.StartsWith(CardPrefix, StringComparison.Ordinal))
            {
                // The card id is the prefab name minus the prefix, so "Eternal_Card_SA" gives
                // "SA". One card is removed only if the buff was applied, but the original use is
                // skipped either way.
                if (PokerBuffs.Apply(__instance as Player, id.Substring(CardPrefix.Length)))
                {
                    (inventory ?? __instance.GetInventory()).RemoveOneItem(item);
                }
                return false;
            }
            return true;
        }

        // --------------------------------------------------- the chest loot

        private static void ChestPostfix(Container __instance)
        {
            try
            {
                // Does nothing until the items exist.
                if (Prefab(CasePrefab) == null || __instance == null) return;

                // Only chests that come with default loot; none of your own chests.
                if (__instance.m_defaultItems == null || __instance.m_defaultItems.m_drops == null || __instance.m_defaultItems.m_drops.Count == 0) return;

                Inventory inventory = __instance.GetInventory();
                ZNetView view = __instance.GetComponent<ZNetView>();
                // Only the owner of the chest's network object rolls, so one client decides for
                // everyone.
                if (inventory == null || view == null || !view.IsValid() || !view.IsOwner()) return;

                ZDO zdo = view.GetZDO();
                // The flag is set before the roll, so a failed roll also uses up the chest's
                // chance.
                if (zdo == null || zdo.GetBool(ChestRollKey, false)) return;
                zdo.Set(ChestRollKey, true);

                // Random.value lies between 0 and 1. A value of 0.03 gives 3, which is not above
                // 4, so a case is added; 0.05 gives 5 and nothing is added.
                if (UnityEngine.Random.value * 100f > ChestChancePercent) return;
                inventory.AddItem(NewItem(CasePrefab, 1));
            }
            catch (Exception e)
            {
                if (!_warned)
                {
                    _warned = true;
                    BrareViaPlugin.Log?.LogWarning("Poker chest loot failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Returns a copy of the prefab's item data with the given stack, linked back to the
        /// prefab. It returns null when that prefab was never built.
        /// </summary>
        internal static ItemDrop.ItemData NewItem(string prefabName, int stack)
        {
            GameObject p = Prefab(prefabName);
            ItemDrop drop = p != null ? p.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;

            ItemDrop.ItemData data = drop.m_itemData.Clone();
            data.m_stack = stack;
            data.m_dropPrefab = p;
            return data;
        }

        internal static bool GiveCard(Player player, string card)
        {
            ItemDrop.ItemData item = NewItem(CardPrefix + card, 1);
            if (item == null || player == null)
            {
                BrareViaPlugin.Log?.LogWarning("Poker: could not make the card item Eternal_Card_" + card + " (prefab not registered).");
                return false;
            }
            // When the inventory is full, the card is dropped 1.2 in front of the player and 1 up
            // instead.
            if (!player.GetInventory().AddItem(item))
            {
                ItemDrop.DropItem(item, 1, player.transform.position + player.transform.forward * 1.2f + Vector3.up, Quaternion.identity);
            }
            // Also true when the card was dropped on the ground rather than added.
            return true;
        }

        internal static void GiveCommand(Terminal.ConsoleEventArgs args)
        {
            Player player = Player.m_localPlayer;
            Terminal term = args != null ? args.Context : null;
            if (player == null)
            {
                term?.AddString("Eternal: no local player.");
                return;
            }
            // Args[0] is the command word, so the card name is the second argument; without one,
            // the case is given instead.
            string wanted = args != null && args.Args != null && args.Args.Length > 1 ? args.Args[1] : "";
            if (wanted.Length == 0)
            {
                ItemDrop.ItemData item = NewItem(CasePrefab, 1);
                term?.AddString(item != null && player.GetInventory().AddItem(item)
                    ? "Eternal: a Viking Poker Deck is in your inventory. (eternal_poker <card> gives a card, for example SA, H10, DK, CJ, JokerWolf.)"
                    : "Eternal: could not add the case.");
                return;
            }
            // Anything starting with "joker" keeps the rest as typed, so "jokerWolf" becomes
            // "JokerWolf", while other input is upper-cased, so "h10" becomes "H10".
            PokerBuff buff = PokerBuffs.Get(wanted.StartsWith("joker", StringComparison.OrdinalIgnoreCase) ? "Joker" + wanted.Substring(5) : wanted.ToUpperInvariant());
            if (buff == null)
            {
                term?.AddString("Eternal: no such card. Use a suit letter and a rank, for example SA, H10, DK, CJ, or JokerRaven, JokerWolf.");
                return;
            }
            GiveCard(player, buff.Card);
            term?.AddString("Eternal: gave " + PokerBuffs.FullName(buff) + ".");
        }
    }
}
