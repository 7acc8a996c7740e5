/*
 * Summons and tames companions for the local player and derives ranged-combat numbers from
 * archetype stacks. Taming picks a target under the cursor or along the look ray and applies
 * taming through reflection. Every summon path checks a slot limit, uses Bone Fragments, places
 * creatures in front of the player, spawns them through SpawnMageCompanion and registers them with
 * RegisterMageMinion. These paths share the MageMinions and MageMinionIds registries, and
 * temporary spirits are also listed in TempSpirits with an expiry time. TapBlockPrefix keeps
 * static tap state across calls and sets _tapSummonNow when a short press is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    internal sealed partial class EternalSkillTree : MonoBehaviour
    {
        /// <summary>
        /// Finds a creature, tames it and reports the result; any exception is only logged at debug
        /// level. The tamed message is shown even when TameNow and SetTamed both fail silently.
        /// </summary>
        private static void TryMageTame(Player player)
        {
            try
            {
                Character target = null;
                try
                {
                    // GetHoverObject is looked up by reflection; if it is missing or throws,
                    // target stays null and the raycast fallback runs.
                    MethodInfo getHover = AccessTools.Method(typeof(Player), "GetHoverObject");
                    GameObject ho = getHover != null ? getHover.Invoke(player, null) as GameObject : null;
                    if (ho != null) target = ho.GetComponentInParent<Character>();
                }
                catch { }
                if (target == null)
                {
                    // The ray starts 1.5 m above the player's feet, roughly head height, and
                    // reaches 8 m along the look direction; the first collider hit decides the
                    // target.
                    Vector3 origin = player.transform.position + Vector3.up * 1.5f;
                    Vector3 dir = player.GetLookDir();
                    if (Physics.Raycast(origin, dir, out RaycastHit hit, 8f))
                        target = hit.collider != null ? hit.collider.GetComponentInParent<Character>() : null;
                }
                // Players, dead characters and already tamed creatures are skipped without a
                // message, as are creatures without a Tameable component.
                if (target == null || target is Player || target.IsDead()) return;
                if (target.IsTamed()) return;

                Tameable tameable = target.GetComponent<Tameable>();
                if (tameable == null) return;

                // TameNow and the reflective SetTamed(true) sit in separate try blocks, so a
                // failure in one does not stop the other from running.
                try { TameNow(tameable); } catch { }
                try
                {
                    MethodInfo setTamed = AccessTools.Method(typeof(Character), "SetTamed", new Type[] { typeof(bool) });
                    if (setTamed != null) setTamed.Invoke(target, new object[] { true });
                }
                catch { }
                player.Message(MessageHud.MessageType.Center, target.GetHoverName() + " is now tamed.");
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogDebug("Mage tame: " + ex.Message);
            }
        }

        /// <summary>
        /// An item counts as a staff when its skill is Elemental or Blood Magic. Otherwise it
        /// counts when its shared name or drop prefab name contains "staff" in any letter case, so
        /// a prefab named "StaffIceShards" matches. Null items or null shared data return false.
        /// </summary>
        private static bool IsStaff(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            Skills.SkillType st = item.m_shared.m_skillType;
            if (st == Skills.SkillType.ElementalMagic || st == Skills.SkillType.BloodMagic) return true;
            string nm = item.m_shared.m_name ?? "";
            string pf = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            return nm.IndexOf("staff", StringComparison.OrdinalIgnoreCase) >= 0
                || pf.IndexOf("Staff", StringComparison.OrdinalIgnoreCase) >= 0
                || pf.IndexOf("staff", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Spawns prefab at the given pose. It tries each declared ZNetScene.SpawnObject overload
        /// that returns a GameObject, fewest parameters first, and returns the first non-null
        /// result. When no overload yields an object, it falls back to Object.Instantiate. Returns
        /// null when prefab or ZNetScene.instance is null, or when Instantiate throws.
        /// </summary>
        private static GameObject SpawnMageCompanion(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            if (prefab == null || ZNetScene.instance == null) return null;
            try
            {
                // Because one try wraps the whole loop, an exception from any overload ends the
                // search and goes straight to the Instantiate fallback.
                foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(ZNetScene))
                    .Where(m => m.Name == "SpawnObject" && typeof(GameObject).IsAssignableFrom(m.ReturnType))
                    .OrderBy(m => m.GetParameters().Length))
                {
                    ParameterInfo[] pars = method.GetParameters();
                    object[] args = new object[pars.Length];
                    bool supported = true;
                    int vectors = 0;
                    for (int i = 0; i < pars.Length; i++)
                    {
                        Type pt = pars[i].ParameterType;
                        // Arguments are filled by type. For example, (Vector3, Quaternion, int,
                        // GameObject) becomes [position, rotation, 0, prefab]. Any parameter type
                        // not listed here must have a default value, or the overload is rejected.
                        if (pt == typeof(Vector3)) { args[i] = position; vectors++; }
                        else if (pt == typeof(Quaternion)) args[i] = rotation;
                        else if (pt == typeof(GameObject)) args[i] = prefab;
                        else if (pt == typeof(long)) args[i] = 0L;
                        else if (pt == typeof(int)) args[i] = 0;
                        else if (pt == typeof(bool)) args[i] = false;
                        else if (pars[i].HasDefaultValue) args[i] = pars[i].DefaultValue;
                        else { supported = false; break; }
                    }
                    // An overload is skipped unless it takes exactly one Vector3 and some
                    // GameObject, because with two Vector3 parameters both would receive position.
                    if (!supported || vectors != 1 || !pars.Any(x => x.ParameterType == typeof(GameObject))) continue;
                    GameObject spawned = method.Invoke(ZNetScene.instance, args) as GameObject;
                    if (spawned != null) return spawned;
                }
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogDebug("Mage network spawn unavailable: " + ex.Message);
            }
            try
            {
                return UnityEngine.Object.Instantiate(prefab, position, rotation);
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogWarning("Mage companion Instantiate failed: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// A fixed capacity of 1000 for every player; MageCompanionSlots subtracts from it.
        /// </summary>
        private static int MageCompanionCapacity(Player player) => 1000;

        /// <summary>
        /// Prunes the registries and returns how many companions are currently registered. It drops
        /// null or dead Characters from MageMinions and ZDO ids that ZDOMan no longer resolves. It
        /// returns the larger of the two counts, so 3 live Characters and 4 live ids give 4.
        /// </summary>
        private static int CountRegisteredMageCompanions()
        {
            MageMinions.RemoveAll(c => c == null || c.IsDead());
            if (ZDOMan.instance != null)
            {
                // Walking backwards keeps RemoveAt from skipping the next id. When ZDOMan.instance
                // is null, no ids are pruned.
                for (int i = MageMinionIds.Count - 1; i >= 0; i--)
                {
                    // An id whose lookup throws is kept.
                    try { if (ZDOMan.instance.GetZDO(MageMinionIds[i]) == null) MageMinionIds.RemoveAt(i); }
                    catch { }
                }
            }
            return Mathf.Max(MageMinions.Count, MageMinionIds.Count);
        }

        /// <summary>
        /// Clamped at zero, so an overfull registry gives 0 slots rather than a negative number.
        /// </summary>
        private static int MageCompanionSlots(Player player) =>
            Mathf.Max(0, MageCompanionCapacity(player) - CountRegisteredMageCompanions());

        /// <summary>
        /// Checks the candidate names in order, BoneItem first, and returns the first one with a
        /// positive count. The count covers only that name and is not summed across candidates; a
        /// null inventory returns false.
        /// </summary>
        private static bool TryGetMageBoneStack(Inventory inventory, out string itemName, out int count)
        {
            itemName = null;
            count = 0;
            if (inventory == null) return false;
            foreach (string candidate in new[] { BoneItem, "$item_bonefragments", "BoneFragment" })
            {
                try
                {
                    int n = inventory.CountItems(candidate);
                    if (n <= 0) continue;
                    itemName = candidate;
                    count = n;
                    return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Summons one named creature for the local player when the player is not flying. Checks
        /// run in order: free slot, at least one bone, then a prefab that has a Character. A
        /// message explains each refusal, and true is returned only after a Character is spawned
        /// and registered.
        /// </summary>
        internal static bool TrySummonMageCompanion(Player player, string prefabName, string displayName)
        {
            if (player == null || player != Player.m_localPlayer || Flight.Flying || ZNetScene.instance == null) return false;
            if (MageCompanionSlots(player) <= 0)
            {
                player.Message(MessageHud.MessageType.Center, "Your Spirit Bond companion limit is already reached.");
                return false;
            }
            Inventory inventory = player.GetInventory();
            if (!TryGetMageBoneStack(inventory, out string resource, out int haveResources) || haveResources < 1)
            {
                player.Message(MessageHud.MessageType.Center, displayName + " requires 1 Bone Fragment.");
                return false;
            }
            GameObject prefab = null;
            try { prefab = ZNetScene.instance.GetPrefab(prefabName); } catch { }
            if (prefab == null || prefab.GetComponent<Character>() == null)
            {
                player.Message(MessageHud.MessageType.Center, displayName + " is unavailable in this Valheim build.");
                return false;
            }
            // The spawn point is 2.5 m ahead, lifted 0.5 m above the ground height there. Without
            // ZoneSystem, or when the lookup throws, the point keeps its own height plus 0.5 m.
            Vector3 position = player.transform.position + player.transform.forward * 2.5f;
            try
            {
                float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(position) : position.y;
                position.y = ground + 0.5f;
            }
            catch { position.y += 0.5f; }

            GameObject gameObject = SpawnMageCompanion(prefab, position, Quaternion.LookRotation(player.transform.forward));
            if (gameObject == null)
            {
                player.Message(MessageHud.MessageType.Center, "Network spawning is unavailable; no companion was created.");
                return false;
            }
            // A spawned object without a Character is destroyed so that no unregistered creature
            // is left behind.
            Character companion = gameObject.GetComponent<Character>();
            if (companion == null)
            {
                UnityEngine.Object.Destroy(gameObject);
                return false;
            }
            RegisterMageMinion(companion, player);
            // The bone is taken only after registration, so failed spawns cost nothing. A failed
            // deduction is logged but still returns true.
            try { inventory.RemoveItem(resource, 1); }
            catch (Exception ex) { BrareViaPlugin.Log.LogWarning("Mage summon: spawned companion but could not deduct its Bone Fragment: " + ex.Message); }
            player.Message(MessageHud.MessageType.Center, displayName + " summoned. It will fight alongside you where its AI supports following.");
            return true;
        }

        /// <summary>
        /// Summons up to three skeleton spirits and returns how many spawned. The request is
        /// clamped to 1–3, then to free slots, then to bones held. For example, 5 requested with 2
        /// slots and 1 bone becomes 3, then 2, then 1. When no bone stack is found it returns 0
        /// without a message.
        /// </summary>
        internal static int TrySummonSpiritCompanions(Player player, int requested)
        {
            if (player == null || player != Player.m_localPlayer || Flight.Flying || ZNetScene.instance == null) return 0;
            requested = Mathf.Clamp(requested, 1, 3);
            int availableSlots = MageCompanionSlots(player);
            if (availableSlots <= 0)
            {
                player.Message(MessageHud.MessageType.Center, "Your Spirit Bond companion limit is already reached.");
                return 0;
            }
            requested = Mathf.Min(requested, availableSlots);
            Inventory inventory = player.GetInventory();
            if (!TryGetMageBoneStack(inventory, out string resource, out int haveResources)) return 0;
            requested = Mathf.Min(requested, haveResources);
            if (requested <= 0) return 0;
            List<GameObject> prefabs = new List<GameObject>();
            foreach (string name in MageSkeletonPrefabs)
            {
                try
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(name);
                    // Duplicate prefabs are skipped, so each available prefab has the same chance
                    // in the random pick below.
                    if (prefab != null && !prefabs.Contains(prefab)) prefabs.Add(prefab);
                }
                catch { }
            }
            if (prefabs.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, EternalLocalization.T("ability.spirit_swarm_unavailable", "Spirit Swarm: no compatible skeleton prefab is available."));
                return 0;
            }
            int spawned = 0;
            for (int i = 0; i < requested; i++)
            {
                GameObject gameObject = null;
                try
                {
                    // Spirits fan out forward and sideways. With 3 spirits, i=0 stands 2.2 m ahead
                    // and 1.1 m left, i=1 stands 3.3 m ahead in the centre, and i=2 stands 4.4 m
                    // ahead and 1.1 m right.
                    Vector3 position = player.transform.position + player.transform.forward * (2.2f + i * 1.1f)
                        + player.transform.right * ((i - (requested - 1) * 0.5f) * 1.1f);
                    float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(position) : position.y;
                    position.y = ground + 0.5f;
                    // Random.Range with int arguments excludes its upper bound, so the index stays
                    // inside the list.
                    gameObject = SpawnMageCompanion(prefabs[UnityEngine.Random.Range(0, prefabs.Count)], position,
                        Quaternion.LookRotation(player.transform.forward));
                    if (gameObject == null) continue;
                    Character character = gameObject.GetComponent<Character>();
                    if (character == null) { UnityEngine.Object.Destroy(gameObject); continue; }
                    RegisterMageMinion(character, player);
                    spawned++;
                }
                catch (Exception ex)
                {
                    // If anything throws after the object exists, it is destroyed, so a
                    // half-set-up spirit does not remain in the world.
                    if (gameObject != null) UnityEngine.Object.Destroy(gameObject);
                    BrareViaPlugin.Log.LogDebug("Spirit companion summon: " + ex.Message);
                }
            }
            if (spawned > 0)
            {
                // Bones are deducted in a single call for the spirits that actually spawned; a
                // failure here is ignored and the count is still returned.
                try { inventory.RemoveItem(resource, spawned); } catch { }
                player.Message(MessageHud.MessageType.Center, EternalLocalization.F(
                    "ability.spirit_swarm_summoned",
                    "Spirit Swarm summons {0} allied spirits. They will follow and fight with you.",
                    spawned));
            }
            return spawned;
        }

        /// <summary>
        /// Walks TempSpirits backwards and removes entries whose spirit is gone, dead or past its
        /// expiry time, or every entry when all is true. Each removed spirit is also taken out of
        /// MageMinions and MageMinionIds. Only spirits that are still alive are destroyed.
        /// </summary>
        private static void ExpireTempSpirits(bool all)
        {
            for (int i = TempSpirits.Count - 1; i >= 0; i--)
            {
                Character spirit = TempSpirits[i].Key;
                // Unity's overloaded null check also treats destroyed Characters as null, so their
                // entries are dropped.
                if (!all && spirit != null && !spirit.IsDead() && Time.time < TempSpirits[i].Value) continue;
                TempSpirits.RemoveAt(i);
                if (spirit == null) continue;
                try
                {
                    MageMinions.Remove(spirit);
                    ZNetView nv = spirit.GetComponent<ZNetView>();
                    if (nv != null && nv.GetZDO() != null) MageMinionIds.Remove(nv.GetZDO().m_uid);
                    if (!spirit.IsDead())
                    {
                        // Claim network ownership before destroying it.
                        if (nv != null && nv.IsValid()) nv.ClaimOwnership();
                        // A valid network view goes through ZNetScene.Destroy once ownership is
                        // claimed; otherwise the plain Unity object is destroyed.
                        if (nv != null && nv.IsValid()) ZNetScene.instance.Destroy(spirit.gameObject);
                        else UnityEngine.Object.Destroy(spirit.gameObject);
                    }
                }
                catch (Exception ex) { BrareViaPlugin.Log.LogDebug("Spirit fade: " + ex.Message); }
            }
        }

        /// <summary>
        /// Spawns timed spirits for the local player and returns whether any appeared. Expired
        /// entries are cleared first, so their places count as free under NodeEffects.SpiritLimit.
        /// count is clamped to the remaining room; with a limit of 4, 3 active spirits and 5
        /// requested, only 1 spawns. A null prefabNames falls back to MageSkeletonPrefabs.
        /// </summary>
        internal static bool SummonTempSpirit(Player player, string[] prefabNames, string displayName, float seconds, int count)
        {
            if (player == null || player != Player.m_localPlayer || Flight.Flying || ZNetScene.instance == null) return false;
            ExpireTempSpirits(false);
            int limit = NodeEffects.SpiritLimit(player);
            if (TempSpirits.Count >= limit) return false;
            count = Mathf.Clamp(count, 1, limit - TempSpirits.Count);
            List<GameObject> prefabs = new List<GameObject>();
            foreach (string name in prefabNames ?? MageSkeletonPrefabs)
            {
                try
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(name);
                    // Unlike the swarm path, duplicate names are kept here, so a prefab listed
                    // twice is picked twice as often.
                    if (prefab != null && prefab.GetComponent<Character>() != null) prefabs.Add(prefab);
                }
                catch { }
            }
            if (prefabs.Count == 0) return false;
            int spawned = 0;
            for (int i = 0; i < count; i++)
            {
                GameObject gameObject = null;
                try
                {
                    Vector3 position = player.transform.position + player.transform.forward * (2.2f + i * 1.1f)
                        + player.transform.right * ((i - (count - 1) * 0.5f) * 1.1f);
                    float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(position) : position.y;
                    position.y = ground + 0.5f;
                    gameObject = SpawnMageCompanion(prefabs[UnityEngine.Random.Range(0, prefabs.Count)], position,
                        Quaternion.LookRotation(player.transform.forward));
                    if (gameObject == null) continue;
                    Character spirit = gameObject.GetComponent<Character>();
                    if (spirit == null) { UnityEngine.Object.Destroy(gameObject); continue; }
                    RegisterMageMinion(spirit, player);
                    // The spirit's ZDO id is taken back out of MageMinionIds right after
                    // registration. Only the Character in MageMinions tracks it as a companion,
                    // and ExpireTempSpirits clears that entry later.
                    ZDO zdo = spirit.GetComponent<ZNetView>()?.GetZDO();
                    if (zdo != null) MageMinionIds.Remove(zdo.m_uid);
                    // The expiry time is at least 10 seconds away, so a request for 4 seconds
                    // lasts 10.
                    TempSpirits.Add(new KeyValuePair<Character, float>(spirit, Time.time + Mathf.Max(10f, seconds)));
                    spawned++;
                }
                catch (Exception ex)
                {
                    if (gameObject != null) UnityEngine.Object.Destroy(gameObject);
                    BrareViaPlugin.Log.LogDebug("Spirit ally summon: " + ex.Message);
                }
            }
            if (spawned > 0)
                player.Message(MessageHud.MessageType.Center, displayName + ": " + (spawned == 1 ? "a spirit ally joins" : spawned.ToString() + " spirit allies join") + " the fight for a while.");
            return spawned > 0;
        }

        /// <summary>
        /// The skeleton cap is 5 per archetype-0 stack, counted as 1 to 4 stacks: 0 stacks give 5,
        /// 3 give 15 and 6 give 20.
        /// </summary>
        internal static int MageSkeletonCap(Player player) =>
            5 * Mathf.Clamp(CurrentArchetypeCount(player, 0), 1, 4);

        // The Skull Summoner is identified by its prefab name and counts as held
        // in either hand slot.
        private static bool IsSkullItem(ItemDrop.ItemData it)
        {
            return it != null && it.m_dropPrefab != null && it.m_dropPrefab.name == "Eternal_SkullSummoner";
        }

        /// <summary>
        /// Checks both hand slots through HandItem with the reflected field handles.
        /// </summary>
        private static bool SkullHeld(Player p)
        {
            return IsSkullItem(HandItem(p, RightItemField)) || IsSkullItem(HandItem(p, LeftItemField));
        }

        // While a Skull Summoner is held, a short press is held back so the weapon
        // does not attack; releasing it within the tap window queues a summon, while
        // a longer hold attacks normally.
        public static void TapBlockPrefix(Player __instance, ref bool block, ref bool blockHold)
        {
            try
            {
                // When the player is not local, the tap feature is off or no Skull Summoner is
                // held, the tap state is reset, so a later press starts a fresh window.
                if (__instance == null || __instance != Player.m_localPlayer
                    || !Eternal.EarlyStaffs.EarlyStaffsFeature.TapOn || !SkullHeld(__instance))
                {
                    _tapSuppressing = false;
                    _tapDownAt = -1f;
                    return;
                }
                if (block) _tapDownAt = Time.time;   // (re)press — restart the window
                if (_tapDownAt < 0f) return;         // button idle
                bool held = block || blockHold;
                if (held)
                {
                    // If TapSeconds were 0.3 and the press began at t=10, a held state at 10.2 is
                    // suppressed but one at 10.5 passes through. Once the press passes through,
                    // release no longer summons because _tapSuppressing is false.
                    if (Time.time - _tapDownAt < Eternal.EarlyStaffs.EarlyStaffsFeature.TapSeconds)
                    { block = false; blockHold = false; _tapSuppressing = true; }  // still a tap — hold back
                    else _tapSuppressing = false;                                  // real hold — attack normally
                }
                else
                {
                    if (_tapSuppressing) _tapSummonNow = true;   // release of a held-back tap — summon on Update
                    _tapDownAt = -1f;
                    _tapSuppressing = false;
                }
            }
            catch { }
        }

        // Fires the staff summon animation trigger on the player.
        private static void PlaySummonAnimation(Player player)
        {
            try
            {
                // The animator comes from the reflected _zanimField; if that field or its value is
                // missing, no trigger fires.
                ZSyncAnimation za = _zanimField != null
                    ? _zanimField.GetValue(player) as ZSyncAnimation : null;
                if (za != null) za.SetTrigger("staff_summon");
            }
            catch { }
        }

        /// <summary>
        /// Summons a batch of skeletons when a staff is in the current weapon or the left hand. It
        /// is limited by MageSkeletonCap rather than MageCompanionSlots, but it counts the same
        /// shared registry. It takes one bone per spawned creature and sets _mageSummonCd only when
        /// at least one creature appeared.
        /// </summary>
        private static void TryMageSummon(Player player)
        {
            try
            {
                bool haveStaff = IsStaff(player.GetCurrentWeapon()) || IsStaff(HandItem(player, LeftItemField));
                if (!haveStaff) return;

                if (Flight.Flying) { player.Message(MessageHud.MessageType.TopLeft, "Skeletons cannot follow you into the air."); return; }

                int cap = MageSkeletonCap(player);
                int slots = cap - CountRegisteredMageCompanions();
                if (slots <= 0)
                {
                    player.Message(MessageHud.MessageType.Center, "You already have the most skeletons your tier allows (" + cap + ").");
                    return;
                }
                Inventory inv = player.GetInventory();
                if (inv == null) return;
                if (!TryGetMageBoneStack(inv, out string resource, out int haveResources) || haveResources < 1)
                {
                    player.Message(MessageHud.MessageType.TopLeft, "Need Bone Fragments to summon a skeleton.");
                    return;
                }

                // At three or more archetype stacks, summon from the Ashlands pool;
                // fall back to skeletons when none of those prefabs is available.
                int count = Mathf.Min(Mathf.Min(SummonCount != null ? SummonCount.Value : 5, haveResources), slots);
                // count is the smallest of SummonCount (5 when the entry is null), bones held and
                // free slots; with SummonCount 5, 2 bones and 4 slots, 2 skeletons spawn.
                System.Random rng = new System.Random();
                List<GameObject> prefabs = new List<GameObject>();
                if (CurrentArchetypeCount(player, 0) >= 3)
                {
                    foreach (string nm in AshlandsSummonPrefabs)
                    {
                        GameObject tp = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(nm) : null;
                        if (tp != null && tp.GetComponent<Character>() != null) prefabs.Add(tp);
                    }
                }
                if (prefabs.Count == 0)
                {
                    foreach (string nm in MageSkeletonPrefabs)
                    {
                        GameObject tp = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(nm) : null;
                        // This fallback does not check for a Character, so such a prefab is
                        // spawned and then destroyed in the loop below.
                        if (tp != null) prefabs.Add(tp);
                    }
                }
                if (prefabs.Count == 0)
                {
                    player.Message(MessageHud.MessageType.TopLeft, "No skeleton prefab found to summon.");
                    return;
                }

                int spawned = 0;
                for (int i = 0; i < count; i++)
                {
                    GameObject prefab = prefabs[rng.Next(0, prefabs.Count)];
                    Vector3 forward = player.transform.forward;
                    // Spawn directions fan out 28° apart around the facing direction: 3 skeletons
                    // face -28°, 0° and +28°, and a single one faces straight ahead.
                    Vector3 dir = Quaternion.AngleAxis(count > 1 ? ((i - (count - 1) * 0.5f) * 28f) : 0f, Vector3.up) * forward;
                    Vector3 spawnPos = player.transform.position + dir * 2.5f;
                    // Raycast down from head height to find real ground ~2.5m in front.
                    try
                    {
                        // The probe starts 1.5 m above the player's height and casts down 6 m, so
                        // ground up to 4.5 m below the player is found. A miss or an exception
                        // puts the skeleton 0.5 m above the player's own height.
                        Vector3 probe = new Vector3(spawnPos.x, player.transform.position.y + 1.5f, spawnPos.z);
                        int mask = LayerMask.GetMask(new string[] { "Default", "static_solid", "Default_small", "terrain", "piece" });
                        if (Physics.Raycast(probe, Vector3.down, out RaycastHit hit, 6f, mask))
                            spawnPos.y = hit.point.y + 0.5f;
                        else
                            spawnPos.y = player.transform.position.y + 0.5f;
                    }
                    catch { spawnPos.y = player.transform.position.y + 0.5f; }
                    GameObject companionObject = SpawnMageCompanion(prefab, spawnPos, Quaternion.LookRotation(dir));
                    BrareViaPlugin.Log.LogInfo(string.Format("Mage summon: {0} at ({1:F0}, {2:F1}, {3:F0}), player y={4:F1}, spawned={5}.",
                        prefab.name, spawnPos.x, spawnPos.y, spawnPos.z, player.transform.position.y, companionObject != null));
                    if (companionObject == null)
                    {
                        if (spawned == 0) player.Message(MessageHud.MessageType.Center, "This Valheim build does not expose a compatible network spawn method; no companion was created.");
                        // The first failed spawn stops the batch. The message appears only when
                        // nothing spawned, since SpawnMageCompanion is unlikely to succeed on a
                        // later try after failing.
                        break;
                    }
                    Character companion = companionObject.GetComponent<Character>();
                    if (companion == null)
                    {
                        UnityEngine.Object.Destroy(companionObject);
                        continue;
                    }
                    RegisterMageMinion(companion, player);
                    // Each bone is deducted right after its skeleton registers; a failure is
                    // ignored and the skeleton still counts.
                    try { inv.RemoveItem(resource, 1); } catch { }
                    spawned++;
                }
                if (spawned > 0)
                {
                    player.Message(MessageHud.MessageType.Center, "Summoned " + spawned + (spawned == 1 ? " skeleton" : " skeletons") + " (they follow and attack).");
                    _mageSummonCd = 1.5f;
                }
            }
            catch (Exception ex) { BrareViaPlugin.Log.LogDebug("Mage summon: " + ex.Message); }
        }

        /// <summary>
        /// Adds 0.06 per archetype-1 stack for the local player only, so 2 stacks give 0.12; other
        /// players get 0.
        /// </summary>
        internal static float RangerBonus(Player player)
        {
            if (player != Player.m_localPlayer) return 0f;
            return 0.06f * CurrentArchetypeCount(player, 1);
        }

        /// <summary>
        /// Speed multiplier for the local player: 1 with no stacks, otherwise 1.5 + 0.5 per stack,
        /// so 1 stack gives 2.0 and 4 stacks give 3.5.
        /// </summary>
        private static float RangerArrowSpeedMul(Player player)
        {
            int stack = player == Player.m_localPlayer ? CurrentArchetypeCount(player, 1) : 0;
            return stack <= 0 ? 1f : 1.5f + 0.5f * stack;
        }

        private static int RangerExtraArrows(Player player)
        {
            int stack = player == Player.m_localPlayer ? CurrentArchetypeCount(player, 1) : 0;
            if (stack <= 0 || PovTaken("arrows")) return 0;
            // The stack is clamped to 1–4 to index RangerArrowTotals, so 6 stacks read the fourth
            // entry. The result is that entry minus one; it is 0 when there are no stacks or
            // PovTaken("arrows") is true.
            return RangerArrowTotals[Mathf.Clamp(stack, 1, 4) - 1] - 1;
        }

        /// <summary>
        /// A shot counts as ranged when the current weapon is a bow or uses the Bows or Crossbows
        /// skill. Failing that, or if the weapon check throws, it counts when the projectile name
        /// contains "arrow" or "bolt" in any case, so "FireArrow" matches.
        /// </summary>
        private static bool IsRangerRangedShot(Player local, Projectile proj)
        {
            try
            {
                ItemDrop.ItemData current = local.GetCurrentWeapon();
                if (current?.m_shared != null)
                {
                    if (current.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) return true;
                    if (current.m_shared.m_skillType == Skills.SkillType.Bows) return true;
                    if (current.m_shared.m_skillType == Skills.SkillType.Crossbows) return true;
                }
            }
            catch { }
            string pn = proj != null ? proj.name ?? "" : "";
            return pn.IndexOf("arrow", StringComparison.OrdinalIgnoreCase) >= 0
                || pn.IndexOf("bolt", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
