/*
 * Runs two faction features from a per-frame Tick: envoys that appear near the player from a side
 * at peace in the current biome, and bands of aid creatures from a trusted side when a fight turns
 * bad. The per-side prefab names come from config entries bound in Init. Init has to run before
 * the spawn paths, because they index _envoy and _aid by side id. Apply patches the Character
 * hover name and hover text, so a creature carrying EnvoyTalk reads as an envoy with a Talk
 * prompt. Envoys are tracked in four parallel lists and aid creatures in two, and SyncPins mirrors
 * envoys, bounty champions and other targets onto the minimap.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;

namespace BrareVia
{
    /// <summary>
    /// Factions talk. Two things, each behind its own switch: (1) a side at peace with
    /// you every so often sends an envoy to its own biome, a creature wearing a
    /// name-tag that you talk to with E for its current quest; (2) when things get hard
    /// in that biome, a side you trust sends aid for a while.
    /// The creatures for both are set per side in the config.
    /// </summary>
    internal static class FactionEnvoys
    {
        /// <summary>
        /// The Tick gates check EnvoysOn and AidOn for null, so a Tick that runs before Init skips
        /// envoys and aid instead of throwing.
        /// </summary>
        internal static ConfigEntry<bool> EnvoysOn;
        internal static ConfigEntry<bool> AidOn;
        internal static ConfigEntry<int> EnvoyDays;
        internal static ConfigEntry<float> AidCooldown;
        internal static ConfigEntry<bool> AidScales;
        internal static ConfigEntry<bool> AidModifiers;
        /// <summary>
        /// This ZDO key stores the side id on an envoy's network object, so Scan can reattach
        /// EnvoyTalk when the envoy is loaded from the world again.
        /// </summary>
        private const string EnvoyKey = "ed_envoy";

        /// <summary>
        /// Per-side config entries keyed by FactionSide.Id, filled in Init for each side then in
        /// Factions.Sides. MaybeSpawn and Aid index these with [] rather than TryGetValue.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> _envoy = new Dictionary<string, ConfigEntry<string>>();
        private static readonly Dictionary<string, ConfigEntry<string>> _aid = new Dictionary<string, ConfigEntry<string>>();
        /// <summary>
        /// Returns the configured aid prefab name for a side, or null when the side is null or has
        /// no entry yet.
        /// </summary>
        internal static string AidPrefabName(FactionSide s)
        {
            ConfigEntry<string> e;
            return s != null && _aid.TryGetValue(s.Id, out e) ? e.Value : null;
        }
        /// <summary>
        /// Supplies the config defaults. Init gives Greyling to any side id not listed here.
        /// </summary>
        private static readonly Dictionary<string, string> EnvoyDefault = new Dictionary<string, string>
        {
            { "blackforest_a", "Greydwarf_Shaman" }, { "swamp_a", "Draugr_Elite" }, { "mountain_a", "Ulv" },
            { "plains_a", "GoblinShaman" }, { "mistlands_a", "SeekerBrute" }, { "ashlands_a", "Charred_Melee" },
            { "deepnorth_a", "JotunWitch" },
        };
        private static readonly Dictionary<string, string> AidDefault = new Dictionary<string, string>
        {
            { "blackforest_a", "Greydwarf_Elite" }, { "swamp_a", "Draugr" }, { "mountain_a", "Fenring" },
            { "plains_a", "GoblinBrute" }, { "mistlands_a", "SeekerBrute" }, { "ashlands_a", "Charred_Melee" },
            { "deepnorth_a", "JotunWarrior" },
        };

        /// <summary>
        /// Binds the global options first, then two string entries per side, named Envoy_&lt;id&gt;
        /// and Aid_&lt;id&gt;. The mountain_a checks turn a stored value of Wolf into Ulv or
        /// Fenring; any other custom value is kept.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            EnvoysOn = cfg.Bind("Factions", "Envoys", true, EternalLocalization.ConfigText("A side at peace with you sends an envoy to you in its biome now and then. Press E to talk and take its quests."));
            // The range is 0 to 30. A value of 0 lets a side's envoy come back as soon as
            // MaybeSpawn's other checks pass.
            EnvoyDays = cfg.Bind("Factions", "EnvoyDays", 1, new ConfigDescription(EternalLocalization.ConfigText("In-game days between visits from the same side's envoy."), new AcceptableValueRange<int>(0, 30)));
            AidOn = cfg.Bind("Factions", "Aid", true, EternalLocalization.ConfigText("A side you trust (Trusted or Allied) comes to your aid in its biome when things get hard: you are badly hurt among enemies, outnumbered, or facing a boss."));
            // Aid halves this for a king, so the default 240 s becomes 120 s.
            AidCooldown = cfg.Bind("Factions", "AidCooldownSeconds", 240f, new ConfigDescription(EternalLocalization.ConfigText("Seconds before a side's aid can come again."), new AcceptableValueRange<float>(30f, 3600f)));
            AidScales = cfg.Bind("Factions", "AidScalesWithPower", true, EternalLocalization.ConfigText("(not compiled, untested) A king's aid (and any side's aid) is scaled to your power the way the creatures of the world are: the same power score, the same stars ([Spawns] LevelPerPower and the caps) and the same smooth health and damage bonus. Never weaker than before (Trusted 1 star less, Allied one star)."));
            AidModifiers = cfg.Bind("Factions", "AidModifiers", true, EternalLocalization.ConfigText("(not compiled, untested) Aid can carry modifiers, as many as your power earns (up to four, a little random): the built-in elite modifiers and, when Path of Valheiman's modifiers are on, its rarity."));
            foreach (FactionSide s in Factions.Sides)
            {
                string ed, ad;
                EnvoyDefault.TryGetValue(s.Id, out ed);
                AidDefault.TryGetValue(s.Id, out ad);
                _envoy[s.Id] = cfg.Bind("Factions", "Envoy_" + s.Id, ed ?? "Greyling", "The creature (prefab) that comes as the envoy of " + s.Name + ".");
                _aid[s.Id] = cfg.Bind("Factions", "Aid_" + s.Id, ad ?? "Greyling", "The creature (prefab) that comes to your aid for " + s.Name + ".");
                if (s.Id == "mountain_a" && _envoy[s.Id].Value == "Wolf") _envoy[s.Id].Value = "Ulv";
                if (s.Id == "mountain_a" && _aid[s.Id].Value == "Wolf") _aid[s.Id].Value = "Fenring";
            }
        }

        /// <summary>
        /// Each patch is added only when the method is found and returns string, because both
        /// postfixes take ref string __result.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            var gn = AccessTools.Method(typeof(Character), "GetHoverName", null);
            if (gn != null && gn.ReturnType == typeof(string))
                h.SafePatch(gn, postfix: new HarmonyMethod(typeof(FactionEnvoys), nameof(NamePost)));
            var gt = AccessTools.Method(typeof(Character), "GetHoverText", null);
            if (gt != null && gt.ReturnType == typeof(string))
                h.SafePatch(gt, postfix: new HarmonyMethod(typeof(FactionEnvoys), nameof(TextPost)));
        }

        /// <summary>
        /// For a creature with EnvoyTalk, replaces the hover name with "Envoy of" and the side
        /// name. An unknown side id keeps the original name, and any exception is swallowed so the
        /// hover path carries on.
        /// </summary>
        private static void NamePost(Character __instance, ref string __result)
        {
            try
            {
                var et = __instance.GetComponent<EnvoyTalk>();
                if (et != null)
                {
                    FactionSide s = Factions.Find(et.SideId);
                    if (s != null) __result = "Envoy of " + s.Name;
                }
            }
            catch { }
        }
        /// <summary>
        /// Appends a localized Talk prompt on its own line, or uses the prompt alone when the
        /// game's text is null or empty.
        /// </summary>
        private static void TextPost(Character __instance, ref string __result)
        {
            try
            {
                if (__instance.GetComponent<EnvoyTalk>() != null)
                    __result = (string.IsNullOrEmpty(__result) ? "" : __result + "\n") + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] Talk");
            }
            catch { }
        }

        /// <summary>
        /// Each job runs on its own timer: pins every 1.5 s, the world scan every 4 s, the envoy
        /// roll every 20 s and the aid check every 2 s. The next time is set before the call, so a
        /// job that throws is only retried after its interval, and the exception is logged rather
        /// than passed on. Scan runs before MaybeSpawn in the same tick, so an envoy loaded from
        /// the world is tracked before the spawn check, which refuses while any envoy is tracked.
        /// </summary>
        internal static void Tick(Player p)
        {
            if (Time.time >= _pinAt)
            {
                _pinAt = Time.time + 1.5f;
                try { SyncPins(p); }
                catch (System.Exception e) { BrareViaPlugin.Log.LogDebug("Quest pins skipped: " + e.Message); }
            }
            if (Time.time >= _scanAt)
            {
                _scanAt = Time.time + 4f;
                try { Scan(p); }
                catch (System.Exception e) { BrareViaPlugin.Log.LogDebug("Envoy scan skipped: " + e.Message); }
            }
            if (EnvoysOn != null && EnvoysOn.Value && Time.time >= _envoyAt)
            {
                _envoyAt = Time.time + 20f;
                try { MaybeSpawn(p); }
                catch (System.Exception e) { BrareViaPlugin.Log.LogWarning("Envoy: " + e.Message); }
            }
            if (AidOn != null && AidOn.Value && Time.time >= _aidAt)
            {
                _aidAt = Time.time + 2f;
                try { Aid(p); }
                catch (System.Exception e) { BrareViaPlugin.Log.LogWarning("Aid: " + e.Message); }
            }
        }

        /// <summary>
        /// Parallel lists, one entry per tracked envoy: its object (null once it is gone), its
        /// expiry time, its last known position and its side id. Index i must mean the same envoy
        /// in all four, so removal goes through RemoveEnvoy.
        /// </summary>
        private static readonly List<GameObject> _envoys = new List<GameObject>();
        private static readonly List<float> _until = new List<float>();
        private static readonly List<Vector3> _pos = new List<Vector3>();
        private static readonly List<string> _sideOf = new List<string>();

        /// <summary>
        /// SyncPins pins a registered champion while the side whose Rival is the registered rival
        /// has an unfinished bounty quest. During such a pass it also drops champions that are null
        /// or dead.
        /// </summary>
        internal static void RegisterChampion(Character c, FactionSide rival) { if (c != null && rival != null) _champs.Add(new KeyValuePair<Character, FactionSide>(c, rival)); }
        private static readonly List<KeyValuePair<Character, FactionSide>> _champs = new List<KeyValuePair<Character, FactionSide>>();
        /// <summary>
        /// Holds the pins this class has placed, keyed by a string id or a Unity object. SyncPins
        /// compares this map with the wanted set on each pass.
        /// </summary>
        private static readonly Dictionary<object, Minimap.PinData> _qpins = new Dictionary<object, Minimap.PinData>();

        /// <summary>
        /// Builds a map from key to position, label and pin type for every source, then removes
        /// stale pins and adds or moves the rest. Envoys and roaming nemeses use string keys
        /// ("env:" plus side id, "nem:" plus name), so their pins outlive their objects. Live
        /// targets are keyed by GameObject, so their pins go when the object is destroyed.
        /// </summary>
        private static void SyncPins(Player p)
        {
            Minimap mm = Minimap.instance;
            if (mm == null) return;
            var wanted = new Dictionary<object, object[]>();
            for (int i = 0; i < _envoys.Count; i++)
            {
                FactionSide s = Factions.Find(_sideOf[i]);
                if (s == null) continue;
                // Once the envoy's object is gone, the pin falls back to the last known position
                // until Scan drops the entry.
                Vector3 at = _envoys[i] != null ? _envoys[i].transform.position : _pos[i];
                bool q = FactionQuests.Active(p, s) != null;
                wanted["env:" + _sideOf[i]] = new object[] { at, "Envoy of " + s.Name + (q ? " (quest)" : ""), Minimap.PinType.Icon3 };
            }
            foreach (FactionSide s in Factions.Sides)
            {
                FactionQuest q = FactionQuests.Active(p, s);
                if (q == null || q.Kind != "bounty" || q.Progress >= q.Count) continue;
                // Walks backwards so that RemoveAt does not skip entries. A champion is matched to
                // the side by comparing rivals by reference.
                for (int i = _champs.Count - 1; i >= 0; i--)
                {
                    Character c = _champs[i].Key;
                    if (c == null || c.IsDead()) { _champs.RemoveAt(i); continue; }
                    if (ReferenceEquals(_champs[i].Value, s.Rival))
                        wanted[c.gameObject] = new object[] { c.transform.position, "Champion of " + s.Rival.Name, Minimap.PinType.Boss };
                }
            }
            ThorQuests.AddPins(wanted);
            Character ch = ArchNemesis.Current;
            if (ch != null) wanted[ch.gameObject] = new object[] { ch.transform.position, "Reborn " + Localization.instance.Localize(ch.m_name), Minimap.PinType.Boss };
            // Nemesis monsters also get pins: live ones only when its MapPins option is on, roaming ones always.
            try
            {
                EternalNemesisSystem.NemesisManager nm = EternalNemesisSystem.NemesisFeature.Manager;
                if (nm != null && EternalNemesisSystem.NemesisFeature.MapPins != null && EternalNemesisSystem.NemesisFeature.MapPins.Value)
                    foreach (KeyValuePair<Character, string> kv in nm.LiveNemeses())
                        wanted[kv.Key.gameObject] = new object[] { kv.Key.transform.position, kv.Value, Minimap.PinType.Boss };
                if (nm != null)
                    foreach (KeyValuePair<string, Vector3> kv in nm.RoamingPins())
                        wanted["nem:" + kv.Key] = new object[] { kv.Value, kv.Key + " (roaming Nemesis)", Minimap.PinType.Boss };
            }
            catch { }
            // Copies the keys first because entries are removed inside the loop. A pin is dropped
            // when its key is no longer wanted, when its key is neither a string nor a Unity
            // object, or when its key is a destroyed object (Unity's == compares such an object
            // equal to null). The map entry is removed even if RemovePin throws.
            var gone = new List<object>(_qpins.Keys);
            foreach (object k in gone)
            {
                Object o = k as Object;
                if ((o == null && !(k is string)) || !wanted.ContainsKey(k) || (k is Object && o == null)) { try { mm.RemovePin(_qpins[k]); } catch { } _qpins.Remove(k); }
            }
            // An existing pin only has its position moved; its label and type stay as they were
            // when it was added. A failed add stores nothing, so the next pass tries again.
            foreach (var kv in wanted)
            {
                var a = (Vector3)kv.Value[0];
                if (_qpins.TryGetValue(kv.Key, out var pin) && pin != null) pin.m_pos = a;
                else { pin = AddQuestPin(mm, a, (string)kv.Value[1], (Minimap.PinType)kv.Value[2]); if (pin != null) _qpins[kv.Key] = pin; }
            }
        }

        /// <summary>
        /// _qLooked makes the reflection lookup run once. After that, a null _qAdd means no
        /// overload matched, and AddQuestPin returns null on every call.
        /// </summary>
        private static bool _qLooked;
        private static System.Reflection.MethodInfo _qAdd;
        /// <summary>
        /// Looks up a Minimap AddPin overload that returns PinData and whose first five parameters
        /// are Vector3, PinType, string, bool and bool. It passes false for both bools and fills
        /// any later parameter with its declared default, or with default(T) for value types and
        /// null otherwise. For example, a sixth int parameter with no default gets 0. An exception
        /// during the call yields null.
        /// </summary>
        private static Minimap.PinData AddQuestPin(Minimap mm, Vector3 at, string label, Minimap.PinType type)
        {
            if (!_qLooked)
            {
                _qLooked = true;
                _qAdd = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Where(AccessTools.GetDeclaredMethods(typeof(Minimap)), m =>
                    m.Name == "AddPin" && m.ReturnType == typeof(Minimap.PinData)),
                    m => { var ps = m.GetParameters();
                           return ps.Length >= 5 && ps[0].ParameterType == typeof(Vector3) && ps[1].ParameterType == typeof(Minimap.PinType)
                               && ps[2].ParameterType == typeof(string) && ps[3].ParameterType == typeof(bool) && ps[4].ParameterType == typeof(bool); });
            }
            if (_qAdd == null) return null;
            var pms = _qAdd.GetParameters();
            var args = new object[pms.Length];
            args[0] = at; args[1] = type; args[2] = label; args[3] = false; args[4] = false;
            for (int i = 5; i < pms.Length; i++)
                args[i] = pms[i].HasDefaultValue ? pms[i].DefaultValue : (pms[i].ParameterType.IsValueType ? System.Activator.CreateInstance(pms[i].ParameterType) : null);
            try { return _qAdd.Invoke(mm, args) as Minimap.PinData; } catch { return null; }
        }

        /// <summary>
        /// First attaches EnvoyTalk to creatures within 60 m that lack it but carry a side id in
        /// their ZDO. Each is tracked with a fresh 600 s lifetime unless its side already has a
        /// tracked entry. Then it walks the tracked envoys backwards. A present envoy has its
        /// position refreshed and is destroyed once expired. A missing one is dropped when expired,
        /// rebound to a same-side EnvoyTalk creature within 200 m of its last position, or dropped
        /// if nothing matched and the player is within 50 m of where it was.
        /// </summary>
        private static void Scan(Player p)
        {
            // Pick up envoys that were already there when we came near (saved in the world).
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.GetComponent<EnvoyTalk>() != null) continue;
                if ((c.transform.position - p.transform.position).sqrMagnitude > 60f * 60f) continue;
                var z = c.GetComponent<ZNetView>();
                if (z == null || !z.IsValid()) continue;
                string sid = z.GetZDO().GetString(EnvoyKey);
                // Only a non-empty stored side id marks a creature as an envoy.
                if (sid.Length > 0)
                {
                    c.gameObject.AddComponent<EnvoyTalk>().SideId = sid;
                    if (!_sideOf.Contains(sid)) { _envoys.Add(c.gameObject); _until.Add(Time.time + 600f); _pos.Add(c.transform.position); _sideOf.Add(sid); }
                }
            }
            // Track our own envoys: find them again, and send them off when their time is up.
            for (int i = _envoys.Count - 1; i >= 0; i--)
            {
                GameObject g = _envoys[i];
                if (g != null)
                {
                    _pos[i] = g.transform.position;
                    if (Time.time >= _until[i])
                    {
                        ZNetView z = g.GetComponent<ZNetView>();
                        // The networked destroy is used only by the owner; anyone else removes
                        // only the local object.
                        if (z != null && z.IsValid() && z.IsOwner() && ZNetScene.instance != null) ZNetScene.instance.Destroy(g); else Object.Destroy(g);
                        RemoveEnvoy(i);
                    }
                    continue;
                }
                if (Time.time >= _until[i]) { RemoveEnvoy(i); continue; }
                GameObject m = null;
                foreach (Character c in Character.GetAllCharacters())
                {
                    EnvoyTalk t = c != null ? c.GetComponent<EnvoyTalk>() : null;
                    if (t != null && t.SideId == _sideOf[i] && (c.transform.position - _pos[i]).sqrMagnitude < 200f * 200f) { m = c.gameObject; break; }
                }
                // When no match is found farther than 50 m from the player, the entry is kept with
                // its last position until it expires.
                if (m != null) { _envoys[i] = m; _pos[i] = m.transform.position; }
                else if ((_pos[i] - p.transform.position).sqrMagnitude < 50f * 50f) RemoveEnvoy(i);
            }
        }

        /// <summary>
        /// Removes index i from all four parallel lists together so they stay aligned.
        /// </summary>
        private static void RemoveEnvoy(int i) { _envoys.RemoveAt(i); _until.RemoveAt(i); _pos.RemoveAt(i); _sideOf.RemoveAt(i); }

        /// <summary>
        /// Spawns at most one envoy, and only when none is tracked, the envoy dialog is closed, the
        /// player is alive and the player is not in a cave. Candidates are sides of the current
        /// biome with standing of 0 or more whose last visit day, kept in the player's custom data,
        /// is at least EnvoyDays ago. With EnvoyDays set to 1 and a last visit at day 12.4, a side
        /// qualifies again from day 13.4. Each 20 s roll goes ahead with about a 35% chance, and
        /// then one candidate is picked uniformly.
        /// </summary>
        private static void MaybeSpawn(Player p)
        {
            if (_envoys.Count > 0 || EnvoyUI.IsOpen || ZNetScene.instance == null || p.IsDead()) return;
            if (ScaryCaveSkyDungeon.IsInCave(p.transform.position)) return;
            Heightmap.Biome b = Heightmap.FindBiome(p.transform.position);
            var cand = new List<FactionSide>();
            foreach (FactionSide s in Factions.Sides)
            {
                if (s.Biome != b || Factions.Standing(s) < 0f) continue;
                string t;
                double t0;
                if (p.m_customData != null && p.m_customData.TryGetValue("eternal_fac_env_" + s.Id, out t)
                    && double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out t0)
                    && Factions.DayNow() < t0 + EnvoyDays.Value) continue;
                cand.Add(s);
            }
            if (cand.Count == 0 || Random.value > 0.35f) return;
            FactionSide pick = cand[Random.Range(0, cand.Count)];
            GameObject pre = ZNetScene.instance.GetPrefab(_envoy[pick.Id].Value);
            if (pre == null)
            {
                // _told allows one missing-prefab warning per session across all sides, so a later
                // bad name for another side is not logged.
                if (!_told) { _told = true; BrareViaPlugin.Log.LogWarning("Envoy: no prefab named " + _envoy[pick.Id].Value + " for " + pick.Name + " (Factions Envoy_" + pick.Id + ")."); }
                return;
            }
            // Places the envoy 5 m ahead along the flattened facing direction, 0.3 m above the
            // ground, turned to face the player. Vector3.forward is used when the player faces
            // almost straight up or down.
            Vector3 fWV = p.transform.forward; fWV.y = 0f;
            if (fWV.sqrMagnitude < 0.01f) fWV = Vector3.forward;
            fWV.Normalize();
            Vector3 at = p.transform.position + fWV * 5f;
            at.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) + 0.3f : p.transform.position.y;
            GameObject e = Object.Instantiate(pre, at, Quaternion.LookRotation(-fWV));
            ZNetView z = e.GetComponent<ZNetView>();
            // Writing the side id into the ZDO is what lets Scan recognise this envoy after it is
            // unloaded and loaded again.
            if (z != null && z.IsValid()) z.GetZDO().Set(EnvoyKey, pick.Id);
            e.AddComponent<EnvoyTalk>().SideId = pick.Id;
            MonsterAI ai = e.GetComponent<MonsterAI>();
            if (ai != null) { try { ai.SetFollowTarget(p.gameObject); } catch { } }
            _envoys.Add(e);
            _until.Add(Time.time + 600f);
            _pos.Add(at);
            _sideOf.Add(pick.Id);
            // Stores the visit day in the invariant culture with up to two decimals, matching the
            // invariant parse above.
            if (p.m_customData != null) p.m_customData["eternal_fac_env_" + pick.Id] = Factions.DayNow().ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            p.Message(MessageHud.MessageType.Center, EternalLocalization.F("faction.envoy_arrives", "An envoy of {0} comes to speak with you.", pick.Name), 0, null);
        }

        /// <summary>
        /// Flags the creature's ZDO with ed_pscaled and returns at once if it has no valid
        /// ZNetView. It then either applies elite modifiers or, when they are off or ApplyElite
        /// returns false, sets a level from Difficulty.BaseLevel, with a floor of 2 for allied aid
        /// and 1 otherwise. Difficulty.TuneCreature runs in both cases.
        /// </summary>
        private static void ScaleAid(Character ch, Player p, float power, bool allied)
        {
            try
            {
                var z = ch.GetComponent<ZNetView>();
                if (z == null || !z.IsValid()) return;
                z.GetZDO().Set("ed_pscaled", 1);
                bool done = false;
                if (AidModifiers != null && AidModifiers.Value)
                {
                    // The modifier count is the power clamped to 0 to 1.5, times 3, with the
                    // fraction used as the chance of one more. Power 0.8 gives 2.4, so 2
                    // modifiers, or 3 with a 40% chance. Power 1.5 gives 4.5, which is capped at
                    // 4.
                    float expected = UnityEngine.Mathf.Clamp(power, 0f, 1.5f) * 3f;
                    int count = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.FloorToInt(expected) + (Random.value < expected - UnityEngine.Mathf.Floor(expected) ? 1 : 0), 0, 4);
                    string names;
                    done = EliteMods.ApplyElite(ch, power, out names, count);
                    BrareViaPlugin.Log.LogInfo("Aid: " + Utils.GetPrefabName(ch.gameObject) + " power " + power.ToString("0.00") + ": " + names + ".");
                }
                if (!done)
                {
                    int lv = UnityEngine.Mathf.Max(Difficulty.BaseLevel(power, false), allied ? 2 : 1);
                    if (lv != ch.GetLevel()) ch.SetLevel(lv);
                }
                Difficulty.TuneCreature(ch, power, p);
            }
            catch (System.Exception ex) { BrareViaPlugin.Log.LogWarning("Aid scaling: " + ex.Message); }
        }

        /// <summary>
        /// Parallel lists of spawned aid creatures and the time each must leave; entries are always
        /// removed from both together.
        /// </summary>
        private static readonly List<GameObject> _allies = new List<GameObject>();
        private static readonly List<float> _allyUntil = new List<float>();

        /// <summary>
        /// The custom-data value "1" keeps aid away until CallAidBack removes the key.
        /// </summary>
        private const string AwayKey = "eternal_fac_aid_away";
        /// <summary>Whether the player has sent faction aid away and asked it to stay away.</summary>
        internal static bool AidIsAway(Player p) { string s; return p != null && p.m_customData != null && p.m_customData.TryGetValue(AwayKey, out s) && s == "1"; }
        /// <summary>Send the player's faction allies away and, when asked, keep them from being called. Returns how many left.</summary>
        internal static int SendAidAway(Player p, bool stay)
        {
            if (p != null && p.m_customData != null && stay) p.m_customData[AwayKey] = "1";
            int n = 0;
            // Destroys every tracked ally that still exists and empties both lists. The returned
            // count includes only the objects that still existed.
            for (int i = _allies.Count - 1; i >= 0; i--)
            {
                GameObject g = _allies[i];
                if (g != null)
                {
                    n++;
                    ZNetView z = g.GetComponent<ZNetView>();
                    if (z != null && z.IsValid() && z.IsOwner() && ZNetScene.instance != null) ZNetScene.instance.Destroy(g); else UnityEngine.Object.Destroy(g);
                }
                _allies.RemoveAt(i);
                _allyUntil.RemoveAt(i);
            }
            return n;
        }
        internal static void CallAidBack(Player p) { if (p != null && p.m_customData != null) p.m_customData.Remove(AwayKey); }

        /// <summary>
        /// First retires allies whose time is up or that are 90 m or more from the player. Then,
        /// unless aid is held away, the player is dead or the cooldown (halved for a king) has not
        /// passed, it picks the side with the highest standing above TrustedStanding minus 0.01,
        /// taking the first side on a tie. Only sides of the current biome count, except at a loot
        /// site, where any biome counts. Help comes only for a boss within 60 m, for two or more
        /// enemies within 25 m while health is below 35%, or for six or more enemies within 25 m.
        /// </summary>
        private static void Aid(Player p)
        {
            for (int i = _allies.Count - 1; i >= 0; i--)
            {
                GameObject g = _allies[i];
                if (g == null) { _allies.RemoveAt(i); _allyUntil.RemoveAt(i); continue; }
                if (Time.time < _allyUntil[i] && (g.transform.position - p.transform.position).sqrMagnitude < 90f * 90f) continue;
                ZNetView z = g.GetComponent<ZNetView>();
                if (z != null && z.IsValid() && z.IsOwner() && ZNetScene.instance != null) ZNetScene.instance.Destroy(g); else UnityEngine.Object.Destroy(g);
                _allies.RemoveAt(i); _allyUntil.RemoveAt(i);
            }
            if (AidIsAway(p)) return;
            bool loot = false; try { loot = EndlessPortal.IsLootSite(p.transform.position); } catch { }
            // _lastAid is set only after a band spawns, so a check that fails only waits for the
            // next 2 s tick.
            if (p.IsDead() || Time.time < _lastAid + AidCooldown.Value * (Factions.King ? 0.5f : 1f) || ZNetScene.instance == null) return;
            Heightmap.Biome b = Heightmap.FindBiome(p.transform.position);
            FactionSide pick = null;
            float best = Factions.TrustedStanding - 0.01f;
            foreach (FactionSide s in Factions.Sides)
            {
                float std = Factions.Standing(s);
                if ((loot || s.Biome == b) && std > best) { best = std; pick = s; }
            }
            if (pick == null) return;
            int near = 0; bool boss = false;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
                float d2 = (c.transform.position - p.transform.position).sqrMagnitude;
                if (d2 > 60f * 60f || !BaseAI.IsEnemy(c, p)) continue;
                // Enemies with a defeat global key count as bosses unless they are envoys. A boss
                // is never added to near.
                if (!string.IsNullOrEmpty(c.m_defeatSetGlobalKey) && c.GetComponent<EnvoyTalk>() == null) boss = true;
                else if (d2 < 25f * 25f) near++;
            }
            bool hurt = p.GetHealthPercentage() < 0.35f && near >= 2;
            if (!boss && !hurt && near < 6) return;
            GameObject pre = ZNetScene.instance.GetPrefab(_aid[pick.Id].Value);
            if (pre == null) return;
            // Allied depends on the chosen side's standing. It sets the band size and lifetime: a
            // king gets 6 creatures for 180 s, an allied side 4 for 120 s, and a trusted side 2
            // for 60 s.
            bool allied = best >= Factions.AlliedStanding;
            // A king's own aid is thicker and lasts longer.
            int n = Factions.King ? 6 : (allied ? 4 : 2);
            float secs = Factions.King ? 180f : (allied ? 120f : 60f);
            float pw = 0f; bool sc = AidScales != null && AidScales.Value;
            // Power is read once for the whole band. If reading it throws, scaling is off for this
            // call only.
            if (sc) { try { pw = Difficulty.PowerOf(p); } catch { sc = false; } }
            for (int i = 0; i < n; i++)
            {
                // Spreads the band around a circle with some jitter inside each slot: with n = 4,
                // creature 1 lands between 90° and 180°. The radius is 6 m, or 2.5 m at a loot
                // site, where the height comes from the player rather than the ground.
                float a = (i + Random.value) / n * UnityEngine.Mathf.PI * 2f;
                Vector3 at = p.transform.position + new Vector3(UnityEngine.Mathf.Cos(a), 0f, UnityEngine.Mathf.Sin(a)) * (loot ? 2.5f : 6f);
                at.y = !loot && ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) + 0.3f : p.transform.position.y + 0.3f;
                GameObject g = Object.Instantiate(pre, at, Quaternion.identity);
                Character gc = g.GetComponent<Character>();
                // Putting the creature in the Players faction makes it fight on the player's side.
                if (gc != null) { gc.m_faction = Character.Faction.Players; if (allied) { try { gc.SetLevel(UnityEngine.Mathf.Max(2, 2)); } catch { } } }
                if (gc != null && sc) ScaleAid(gc, p, pw, allied);
                try { ZNetView gz = g.GetComponent<ZNetView>(); if (gz != null && gz.IsValid()) gz.GetZDO().Set("ed_aid", true); } catch { }
                MonsterAI ai = g.GetComponent<MonsterAI>();
                if (ai != null) { try { ai.SetFollowTarget(p.gameObject); } catch { } }
                _allies.Add(g);
                _allyUntil.Add(Time.time + secs);
            }
            _lastAid = Time.time;
            p.Message(MessageHud.MessageType.Center, EternalLocalization.F("faction.aid_arrives", "{0} comes to your aid.", pick.Name), 0, null);
        }

        /// <summary>
        /// All timers start at 0, so every job runs on the first Tick. Because _lastAid starts at
        /// 0, no aid comes in the first AidCooldown seconds of the session: 240 s by default.
        /// </summary>
        private static float _envoyAt, _aidAt, _scanAt, _lastAid, _pinAt;
        private static bool _told;
    }
}
