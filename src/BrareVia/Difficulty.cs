/*
 * Turns the local player's gear, skills, vitality and progression into a power number, clamped to
 * 0..1.5 after it is multiplied by a world factor and a configured scale. That power sets creature
 * levels and raises creature health and damage. ComputeLocal does the measuring and leaves its
 * component scores in static fields. PowerOf and LootPower each cache its result for 2 s, and
 * WorldFactor caches its own product of world keys, the _pov plugin's config and other difficulty
 * mods for 15 s. Publish copies the power and scores into the player's ZDO, so PowerOf and
 * ScoresFor can read them for remote players. Init binds the optional reflection API before the
 * rest reads it, and TuneCreature applies the result once per creature, on the client that owns
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // How strong the local player is right now - offense, defense, vitality and
    // progression - turned into one number that scales dungeon difficulty, on top of
    // the world's difficulty and the configured scale.
    //
    // Path of Valheiman's API (Progression.Level, Items.ItemLevel, Items.RarityOf) is
    // read when it is installed; otherwise vanilla stats and the Eternal level are used.
    internal static class Difficulty
    {
        /// <summary>
        /// ZDO key under which Publish stores the computed local power. PowerOf reads it back with
        /// -1 as the default, so any stored value of 0 or more counts as published.
        /// </summary>
        private const string PowerKey = "ed_power";

        // Path of Valheiman API, bound once at Init()
        private static bool _pov;
        /// <summary>
        /// Both delegates stay null until Init binds them. _pov only becomes true after both were
        /// created, because Init assigns _rarity after the CreateDelegate calls.
        /// </summary>
        private static Func<int> _povLevel;
        private static Func<ItemDrop.ItemData, int> _itemLevel;
        /// <summary>
        /// Kept as a MethodInfo and called through Invoke, so its untyped result is converted with
        /// Convert.ToInt32. Whether it was found is what decides _pov.
        /// </summary>
        private static MethodInfo _rarity;

        // Difficulty power of the LOCAL player, recomputed at most every 2s and whenever
        // Invalidate() is called.
        private static float _cached;
        /// <summary>
        /// The value -99 makes the first 2 s check pass at startup, so the first call computes.
        /// Invalidate writes the same value to force a recompute.
        /// </summary>
        private static float _cachedAt = -99f;
        private static float _lootCached;
        /// <summary>
        /// Separate timestamp for LootPower, so its 2 s cache runs independently of _cachedAt.
        /// Invalidate does not touch it.
        /// </summary>
        private static float _lootAt = -99f;
        /// <summary>
        /// Readable account of how the last power value was reached. ComputeLocal rewrites it, and
        /// so does every PowerOf branch except the cached local one.
        /// </summary>
        internal static string LastBreakdown = "fallback";
        /// <summary>
        /// Last world-factor report text. WorldFactor logs only when the new report differs from
        /// this, so an unchanged result is not logged on every 15 s recompute.
        /// </summary>
        private static string _lastReport;
        // Other mods that set a difficulty of their own; their setting is folded into the
        // world factor when they are installed.
        private static readonly (string What, string[] Ids)[] OtherDifficultyMods = new[]
        {
            ("Creature Level and Loot Control", new[] { "org.bepinex.plugins.creaturelevelcontrol", "CreatureLevelControl", "Creature Level and Loot Control" }),
            ("Star Level System", new[] { "MidnightsFX.StarLevelSystem", "StarLevelSystem", "Star Level System" }),
        };
        /// <summary>
        /// Returns the rarity number from the bound RarityOf method. It returns -1 when that method
        /// is not bound, when the item is null, or when the call or the conversion throws.
        /// </summary>
        internal static int ItemRarity(ItemDrop.ItemData it)
        {
            try { return _rarity != null && it != null ? Convert.ToInt32(_rarity.Invoke(null, new object[] { it })) : -1; }
            catch { return -1; }
        }
        /// <summary>
        /// Cached reflection lookup of the game's bool GetGlobalKey(string, out string). _keyLooked
        /// makes the search run only once, even when it finds nothing.
        /// </summary>
        private static MethodInfo _getKeyValue;
        private static bool _keyLooked;
        /// <summary>
        /// One-time flags: the config SettingChanged hook and the two diagnostic log dumps each
        /// happen at most once per session.
        /// </summary>
        private static bool _povHooked;
        private static bool _povDumped;
        private static bool _keysDumped;

        // The last measured scores of the local player.
        internal static float Offense;
        /// <summary>
        /// Offense and its neighbours hold the unscaled scores from the last ComputeLocal. They
        /// start at 0, which ScoresFor treats as not yet measured. ScoresFor multiplies them by the
        /// current world factor and scale, and Publish copies Offense and Defense into the ZDO.
        /// </summary>
        internal static float Defense;
        internal static float Vitality;
        internal static float Progression;
        /// <summary>
        /// Smoothed vitality. The value -1 means there is no sample yet, so the first ComputeLocal
        /// takes the measured value directly instead of easing toward it.
        /// </summary>
        private static float _vit = -1f;
        private static float _vitAt;
        /// <summary>
        /// Log base used by BaseLevel. Each star is treated as a factor of 3 in strength, so a
        /// budget affords floor(log3(1 + budget)) stars above level 1.
        /// </summary>
        private const float StarStrength = 3f;
        private static MethodInfo _maxEitr;
        private static bool _maxEitrLooked;

        /// <summary>
        /// True only when Init bound the whole API, including RarityOf.
        /// </summary>
        public static bool PovActive => _pov;

        /// <summary>
        /// First logs which of the listed difficulty mods are loaded. Only when the progression
        /// plugin's GUID is in the chainloader's list does it then bind Progression.Level,
        /// Items.ItemLevel and Items.RarityOf by type name.
        /// </summary>
        public static void Init()
        {
            foreach (var m in OtherDifficultyMods)
            {
                FindPlugin(m.Ids, out BaseUnityPlugin p);
                BrareViaPlugin.Log.LogInfo("Difficulty: " + m.What + (p != null
                    ? " detected; its difficulty setting is included in the world factor."
                    : " not installed."));
            }
            // Without that plugin, _pov stays false and every later read uses vanilla stats and
            // the EternalSkillTree level.
            if (!Chainloader.PluginInfos.ContainsKey("treextr.pathofvalheiman")) { return; }
            try
            {
                Type progression = AccessTools.TypeByName("Valheiman.Api.Progression");
                // If the getter or method was not found, CreateDelegate receives null and throws.
                // The catch below then logs a warning and leaves _pov false.
                _povLevel = (Func<int>)Delegate.CreateDelegate(typeof(Func<int>), AccessTools.PropertyGetter(progression, "Level"));
                Type items = AccessTools.TypeByName("Valheiman.Api.Items");
                _itemLevel = (Func<ItemDrop.ItemData, int>)Delegate.CreateDelegate(
                    typeof(Func<ItemDrop.ItemData, int>), AccessTools.Method(items, "ItemLevel", new[] { typeof(ItemDrop.ItemData) }));
                _rarity = AccessTools.Method(items, "RarityOf", new[] { typeof(ItemDrop.ItemData) });
                _pov = _rarity != null;
                BrareViaPlugin.Log.LogInfo(_pov
                    ? "Difficulty: using Path of Valheiman level + item rarity."
                    : "Difficulty: Path of Valheiman API incomplete, using vanilla.");
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Difficulty: could not bind Path of Valheiman API, using vanilla: " + e.Message);
            }
        }

        // On a dungeon site the local player writes their power and scores into their own
        // player ZDO, so other clients can read the power of the player near a creature.
        public static void Publish()
        {
            // Does nothing off a dungeon site, or when this client does not own the player's ZDO,
            // since only the owner may write it.
            Player p = Player.m_localPlayer;
            if (p == null || !EndlessPortal.IsSite(p.transform.position)) { return; }
            ZNetView view = p.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) { return; }
            // This calls ComputeLocal directly, outside the PowerOf cache. It therefore also
            // refreshes Offense, Defense, Vitality, Progression and LastBreakdown, and advances
            // the vitality smoothing.
            view.GetZDO().Set(PowerKey, ComputeLocal(p));
            // The scores written here are unscaled. On the reading client, ScoresFor multiplies
            // them by that client's own world factor and scale.
            view.GetZDO().Set("ed_off", Offense);
            view.GetZDO().Set("ed_def", Defense);
        }

        // Scale: auto (tracks this character) or the fixed DifficultyScale multiplier,
        // plus the rift bonus: RiftScale / 100 per cleared cave.
        internal static float Scale =>
            (BrareViaPlugin.AutoScale != null && BrareViaPlugin.AutoScale.Value
                ? CombatStats.AutoScaleValue()
                : BrareViaPlugin.DifficultyScale != null ? BrareViaPlugin.DifficultyScale.Value : 1f)
            + RiftBonus();

        /// <summary>
        /// Adds RiftScale percent per cleared timed cave. For example, RiftScale 5 with 3 caves
        /// cleared gives 5 * 3 / 100 = 0.15 on top of the base scale. A missing or non-positive
        /// RiftScale adds nothing.
        /// </summary>
        private static float RiftBonus()
        {
            if (BrareViaPlugin.RiftScale == null || BrareViaPlugin.RiftScale.Value <= 0f) { return 0f; }
            return BrareViaPlugin.RiftScale.Value * TimedCave.ClearedCached() / 100f;
        }

        /// <summary>
        /// Multiplies a raw power by the world factor and the scale, then clamps to 0..1.5. Raw 0.8
        /// with world 1.25 and scale 1.15 gives 1.15. Raw 1.2 with the same factors gives 1.725,
        /// which is clamped to 1.5.
        /// </summary>
        private static float Final(float raw) =>
            Mathf.Clamp(raw * WorldFactor() * Scale, 0f, 1.5f);

        // Loot power: the local player's own power, cached for 2s on its own so that
        // computing it leaves LastBreakdown as it was. Remote players use their published power.
        internal static float LootPower(Player p)
        {
            // A null player means the local one. With no local player either, the fallback power
            // is returned without the world factor or scale.
            if (p == null) { p = Player.m_localPlayer; }
            if (p == null) { return Mathf.Clamp01(BrareViaPlugin.FallbackPower.Value); }
            // Remote players go through PowerOf, which returns their published power or else the
            // scaled fallback.
            if (p != Player.m_localPlayer) { return Mathf.Clamp01(PowerOf(p)); }
            if (Time.time - _lootAt > 2f)
            {
                // ComputeLocal rewrites LastBreakdown, so it is saved and restored around the
                // call. The score fields and the vitality smoothing are still updated. If the call
                // throws, the unscaled FallbackPower is used instead.
                string keep = LastBreakdown;
                try { _lootCached = ComputeLocal(p); }
                catch { _lootCached = BrareViaPlugin.FallbackPower.Value; }
                LastBreakdown = keep;
                _lootAt = Time.time;
            }
            // The result is limited to 0..1 here, although Final allows values up to 1.5.
            return Mathf.Clamp01(_lootCached);
        }


        /// <summary>
        /// Power of the player a creature is scaled against. For the local player it is the
        /// ComputeLocal result, cached for 2 s. For a remote player it is the value published under
        /// PowerKey, already scaled by that player's client. Otherwise it is the fallback passed
        /// through Final.
        /// </summary>
        public static float PowerOf(Player p)
        {
            // Power scaling off: a flat number, clamped to its own range.
            if (BrareViaPlugin.PowerScaling != null && !BrareViaPlugin.PowerScaling.Value)
            {
                LastBreakdown = "power scaling off, fixed " + BrareViaPlugin.FallbackPower.Value.ToString("0.00");
                // This value skips Final, so neither the world factor nor the scale applies.
                return Mathf.Clamp(BrareViaPlugin.FallbackPower.Value, 0f, 1.5f);
            }
            // With no player near, the fallback goes through Final, so the world factor and the
            // scale apply.
            if (p == null) { LastBreakdown = $"no player near, fallback {BrareViaPlugin.FallbackPower.Value:0.00} x world {WorldFactor():0.00} x scale {Scale:0.00}"; return Final(BrareViaPlugin.FallbackPower.Value); }
            if (p == Player.m_localPlayer)
            {
                // The cached value was already clamped by Final inside ComputeLocal. While it is
                // reused, LastBreakdown keeps whatever the last compute wrote.
                if (Time.time - _cachedAt > 2f)
                {
                    _cached = ComputeLocal(p);
                    _cachedAt = Time.time;
                }
                return _cached;
            }
            ZNetView view = p.GetComponent<ZNetView>();
            // The -1 default marks an absent value. A remote player who has not published drops to
            // the scaled fallback below.
            float remote = view != null && view.IsValid() ? view.GetZDO().GetFloat(PowerKey, -1f) : -1f;
            if (remote >= 0f) { LastBreakdown = "published by " + p.GetPlayerName(); return remote; }
            LastBreakdown = "fallback";
            return Final(BrareViaPlugin.FallbackPower.Value);
        }

        // --- difficulty from elsewhere --------------------------------------------------

        // Vanilla's world modifiers, Path of Valheiman's settings and other difficulty
        // mods, multiplied together and folded in with the configured weight.
        // Recomputed at most every 15s.
        public static float WorldFactor()
        {
            // With world following off, the factor is exactly 1, and nothing is cached or logged.
            if (BrareViaPlugin.FollowWorldDifficulty == null || !BrareViaPlugin.FollowWorldDifficulty.Value) { return 1f; }
            // Between recomputes, the cached _factor is returned. Invalidate resets _factorAt so
            // that the next call recomputes at once.
            if (Time.time - _factorAt < 15f) { return _factor; }
            _factorAt = Time.time;

            float vanilla = VanillaFactor(out string vanillaInfo);
            float pov = PovFactor(out string povInfo);
            // other mods multiply
            float others = 1f;
            var otherInfo = new List<string>();
            // Other mods are included when this switch is on, and also when the switch is absent.
            // Each mod found contributes the first difficulty setting that ConfigFactor
            // recognises, and the contributions multiply.
            if (BrareViaPlugin.IncludeModDifficulty == null || BrareViaPlugin.IncludeModDifficulty.Value)
            {
                foreach (var m in OtherDifficultyMods)
                {
                    if (!FindPlugin(m.Ids, out BaseUnityPlugin plugin)) { continue; }
                    float f = ConfigFactor(plugin, out string info);
                    others *= f;
                    otherInfo.Add($"{m.What} {f:0.00} ({info})");
                }
            }
            float raw = vanilla * pov * others;
            float weight = Mathf.Clamp01(BrareViaPlugin.WorldDifficultyWeight.Value);
            // The combined product is pulled toward 1 by the weight, then limited to 0.4..2. Raw
            // 1.5 at weight 0.5 gives 1 + 0.5 * 0.5 = 1.25. Raw 0.3 at weight 1 gives 0.3, which
            // is raised to 0.4.
            _factor = Mathf.Clamp(1f + (raw - 1f) * weight, 0.4f, 2f);
            string report =
                $"Difficulty: world {vanilla:0.00} ({vanillaInfo}), Path of Valheiman {pov:0.00} ({povInfo})"
                + (otherInfo.Count > 0 ? ", " + string.Join(", ", otherInfo.ToArray()) : "")
                + $"; power x{_factor:0.00}.";
            // The report is compared before logging, so it appears once per change rather than
            // every 15 s.
            if (report != _lastReport)
            {
                _lastReport = report;
                BrareViaPlugin.Log.LogInfo(report);
            }
            return _factor;
        }

        // Vanilla's own difficulty: what the world-creation screen wrote into the
        // world's key list. Missing keys count as normal (the default scenario is an
        // empty list).
        private static float VanillaFactor(out string info)
        {
            // info stays "normal" unless at least one key is read. Before the zone system exists,
            // the factor is a neutral 1.
            info = "normal";
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) { return 1f; }
            // GetGlobalKey(string key, out string value) - found by its shape.
            if (!_keyLooked)
            {
                _keyLooked = true;
                // The method is found by its shape, bool GetGlobalKey(string, out string), not by
                // name alone. If nothing matches, the check below returns 1 with an explanatory
                // info text.
                _getKeyValue = AccessTools.GetDeclaredMethods(typeof(ZoneSystem))
                    .FirstOrDefault(m =>
                    {
                        if (m.Name != "GetGlobalKey" || m.ReturnType != typeof(bool)) { return false; }
                        ParameterInfo[] pr = m.GetParameters();
                        return pr.Length == 2 && pr[0].ParameterType == typeof(string)
                            && pr[1].ParameterType == typeof(string).MakeByRefType();
                    });
            }
            // Returns the first positive number found for a key. The EndlessReset entries are
            // searched first; each has the form "key value", is split at the first space, and its
            // key is compared ignoring case. The world's own keys come after that. A result of -1
            // means the key is unset or not positive.
            float Read(string key)
            {
                // The configured keys are read first, then the world's own.
                try
                {
                    foreach (string entry in EndlessReset.KeysPublic())
                    {
                        string[] sp = entry.Split(new[] { ' ' }, 2);
                        if (sp.Length == 2 && string.Equals(sp[0], key, StringComparison.OrdinalIgnoreCase)
                            && float.TryParse(sp[1].Trim(),
                                System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out float pv)
                            && pv > 0f) { return pv; }
                    }
                }
                catch { }
                try
                {
                    object[] a = { key, null };
                    // Invoke writes the out parameter back into a[1], which is why the array is
                    // kept and read after the call.
                    if ((bool)_getKeyValue.Invoke(zs, a)
                        && float.TryParse(a[1] as string,
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float v) && v > 0f)
                    {
                        return v;
                    }
                }
                catch { }
                return -1f;
            }
            if (_getKeyValue == null)
            {
                info = "not readable in this game version";
                return 1f;
            }
            // The key list, logged once per session.
            if (!_keysDumped)
            {
                // The flag is set before the try, so a failure while listing the keys is not
                // retried.
                _keysDumped = true;
                try
                {
                    var sb = new System.Text.StringBuilder();
                    foreach (string entry in EndlessReset.KeysPublic())
                    {
                        string kk = entry.Split(new[] { ' ' }, 2)[0];
                        object[] a = { kk, null };
                        string value = null;
                        try { if ((bool)_getKeyValue.Invoke(zs, a)) { value = a[1] as string; } } catch { }
                        sb.Append("\n    " + entry + (string.IsNullOrEmpty(value) ? "" : " = " + value));
                    }
                    BrareViaPlugin.Log.LogInfo("Difficulty: the world's global keys:" + sb);
                }
                catch { }
            }
            // Each setting that is present becomes a ratio, where above 1 means harder.
            // enemydamage 150 gives 1.5, and enemyleveluprate 200 gives 2. playerdamage is
            // inverted, so 50 gives 100 / 50 = 2.
            float dmg = Read("enemydamage"), def = Read("playerdamage"), grow = Read("enemyleveluprate");
            float sum = 0f; int n = 0; var parts = new List<string>();
            if (dmg > 0f) { sum += dmg / 100f; n++; parts.Add($"enemy damage {dmg:0}%"); }
            if (def > 0f) { sum += 100f / def; n++; parts.Add($"player damage {def:0}%"); }
            if (grow > 0f) { sum += grow / 100f; n++; parts.Add($"enemy level-up {grow:0}%"); }
            // When no setting is present, the world counts as default: factor 1 with info
            // "normal".
            if (n == 0) { return 1f; }
            info = string.Join(", ", parts.ToArray());
            // The ratios are averaged, not multiplied: 1.5 and 2 average to 1.75. The result is
            // limited to 0.4..2.5.
            return Mathf.Clamp(sum / n, 0.4f, 2.5f);
        }

        // Path of Valheiman's difficulty, read from its configuration: a preset word,
        // the "... multiplier" numbers under "Enemy Difficulty", and - when the multipliers
        // of the farthest reachable biome are found - those, stretched by its scale knobs.
        // Its addon step is added on top unless it plays vanilla.
        private static float PovFactor(out string info)
        {
            // Returns 1 when the plugin is not loaded or has no instance, and also when
            // PovMods.AddonOn is false.
            info = "not installed";
            if (!Chainloader.PluginInfos.TryGetValue("treextr.pathofvalheiman", out PluginInfo pi)
                || pi.Instance == null) { return 1f; }
            if (!PovMods.AddonOn) { info = "addon difficulty off"; return 1f; }
            try
            {
                ConfigFile cfg = pi.Instance.Config;
                if (!_povHooked)
                {
                    _povHooked = true;
                    // Any change to the plugin's config invalidates the power and world-factor
                    // caches. The new difficulty is then picked up on the next call, not after up
                    // to 15 s.
                    cfg.SettingChanged += delegate { Invalidate(); };
                }
                float preset = 0f; string presetKey = null;
                float wild = 0f; string wildKey = null; int count = 0;
                // First pass over the keys, skipping bools. The first non-numeric setting that
                // WordFactor recognises, under a name mentioning "preset" or under Main Settings'
                // Difficulty, becomes the preset. Every numeric "multiplier" key under Enemy
                // Difficulty strictly between 0.1 and 50 is counted, and the largest is kept in
                // wild.
                foreach (ConfigDefinition k in cfg.Keys)
                {
                    if (cfg[k].BoxedValue is bool) { continue; }
                    string where = (k.Section + " " + k.Key).ToLowerInvariant();
                    // the preset: a text setting naming a preset
                    if (preset <= 0f
                        && (where.Contains("preset")
                            || (where.Contains("main settings") && k.Key.Equals("Difficulty", StringComparison.OrdinalIgnoreCase))))
                    {
                        object v = cfg[k].BoxedValue;
                        if (!(v is float || v is double || v is int))
                        {
                            string s = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "";
                            float w = WordFactor(s);
                            if (w > 0f) { preset = w; presetKey = "[" + k.Section + "] " + k.Key + " = " + s; }
                        }
                    }
                    // the multiplier: a NUMBER under Enemy Difficulty with "... multiplier" in the name
                    if (k.Section.IndexOf("enemy difficulty", StringComparison.OrdinalIgnoreCase) >= 0
                        && k.Key.IndexOf("multiplier", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        object v = cfg[k].BoxedValue;
                        if (!(v is float || v is double || v is int)) { continue; }
                        float m = Convert.ToSingle(v, System.Globalization.CultureInfo.InvariantCulture);
                        if (m <= 0.1f || m >= 50f) { continue; }
                        count++;
                        if (m > wild) { wild = m; wildKey = k.Key; }
                    }
                }
                // Its difficulty settings, logged once per session.
                if (!_povDumped)
                {
                    _povDumped = true;
                    var sbp = new System.Text.StringBuilder();
                    foreach (ConfigDefinition k in cfg.Keys)
                    {
                        if ((k.Section + " " + k.Key).IndexOf("difficult", StringComparison.OrdinalIgnoreCase) >= 0
                            || (k.Section + " " + k.Key).IndexOf("preset", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            sbp.Append("\n    [" + k.Section + "] " + k.Key + " = " + Convert.ToString(cfg[k].BoxedValue, System.Globalization.CultureInfo.InvariantCulture));
                        }
                    }
                    BrareViaPlugin.Log.LogInfo("Difficulty: Path of Valheiman's difficulty settings:" + sbp);
                }
                // A factor is built here only when a preset or at least one multiplier was found.
                // Otherwise control falls to the generic ConfigFactor scan at the end.
                if (preset > 0f || count > 0)
                {
                    float v = preset;
                    float povHealth = 1f;
                    float povDamage = 1f;
                    float povGlobalDef = 1f;
                    float povGlobalOff = 1f;
                    float stretchWeight = 1f;
                    float povBaseHp = 0f;
                    float povBaseDamage = 0f;
                    string povBiome = null;
                    bool povEnabled = false;
                    try
                    {
                        // Reads the scale knobs; global defense and offense are taken only when
                        // positive. povEnabled becomes true when a bool named "Difficulty system"
                        // or "Enabled" under Enemy Difficulty is false, and then the factor is 1.
                        foreach (ConfigDefinition d in cfg.Keys)
                        {
                            if (d.Section.IndexOf("enemy difficulty", StringComparison.OrdinalIgnoreCase) < 0) { continue; }
                            object bv = cfg[d].BoxedValue;
                            // its master switch, under either of its names
                            if (bv is bool)
                            {
                                bool on = (bool)bv;
                                if (!on && (d.Key.Equals("Difficulty system", StringComparison.OrdinalIgnoreCase)
                                         || d.Key.Equals("Enabled", StringComparison.OrdinalIgnoreCase)))
                                { povEnabled = true; }
                                continue;
                            }
                            if (!(bv is float || bv is double || bv is int)) { continue; }
                            float x = Convert.ToSingle(bv, System.Globalization.CultureInfo.InvariantCulture);
                            if (d.Key.Equals("Enemy health scale", StringComparison.OrdinalIgnoreCase)) { povHealth = x; }
                            else if (d.Key.Equals("Enemy damage scale", StringComparison.OrdinalIgnoreCase)) { povDamage = x; }
                            else if (d.Key.Equals("Difficulty ladder scale", StringComparison.OrdinalIgnoreCase)) { stretchWeight = x; }
                            else if (d.Key.Equals("Global enemy defense", StringComparison.OrdinalIgnoreCase) && x > 0f) { povGlobalDef = x; }
                            else if (d.Key.Equals("Global enemy offense", StringComparison.OrdinalIgnoreCase) && x > 0f) { povGlobalOff = x; }
                        }
                        if (povEnabled)
                        {
                            info = "its Difficulty system / Enabled switch is off";
                            return 1f;
                        }
                        // the farthest reachable biome, and its health / damage multipliers
                        {
                            // The biome is the last entry of the reachable list, or the start
                            // biome when that list is empty. Its name is matched against keys such
                            // as "<Biome> health multiplier".
                            var reach = LootGate.ReachableBiomes(out Heightmap.Biome start);
                            povBiome = (reach != null && reach.Count > 0 ? reach[reach.Count - 1] : start).ToString();
                            foreach (ConfigDefinition d in cfg.Keys)
                            {
                                if (d.Section.IndexOf("enemy difficulty", StringComparison.OrdinalIgnoreCase) < 0) { continue; }
                                object bv = cfg[d].BoxedValue;
                                if (!(bv is float || bv is double || bv is int)) { continue; }
                                float x = Convert.ToSingle(bv, System.Globalization.CultureInfo.InvariantCulture);
                                if (d.Key.Equals(povBiome + " health multiplier", StringComparison.OrdinalIgnoreCase)) { povBaseHp = x; }
                                else if (d.Key.Equals(povBiome + " damage multiplier", StringComparison.OrdinalIgnoreCase)) { povBaseDamage = x; }
                            }
                        }
                    }
                    catch { }
                    // Used only when both biome multipliers were found. Each is stretched around 1
                    // and multiplied by its global knob, and the factor is their geometric mean.
                    // Health 2 at scale 1 and ladder 0.5 gives 1.5, and damage 1.5 gives 1.25. The
                    // factor is then sqrt(1.5 * 1.25) ≈ 1.37.
                    if (povBaseHp > 0f && povBaseDamage > 0f)
                    {
                        float hp = (1f + (povBaseHp - 1f) * povHealth * stretchWeight) * povGlobalDef;
                        float dmg = (1f + (povBaseDamage - 1f) * povDamage * stretchWeight) * povGlobalOff;
                        v = Mathf.Sqrt(Mathf.Max(0.1f, hp) * Mathf.Max(0.1f, dmg));
                        wildKey = povBiome + " health x" + hp.ToString("0.##") + " (" + povBaseHp.ToString("0.##")
                            + " stretched by " + povHealth.ToString("0.##") + ", ladder " + stretchWeight.ToString("0.##")
                            + "), damage x" + dmg.ToString("0.##") + " (" + povBaseDamage.ToString("0.##")
                            + " stretched by " + povDamage.ToString("0.##") + ")";
                    }
                    else if (count > 0) { v = wild; }
                    // The addon step, dropped for a vanilla preset or with creature rarity off.
                    float eco = BrareViaPlugin.PovAddonStep != null ? BrareViaPlugin.PovAddonStep.Value : 0.1f;
                    // The addon step defaults to 0.1 when its config entry is absent. It becomes 0
                    // when "Difficulty preset" holds the int 0, when the preset text mentions
                    // vanilla, or when "Creature rarity enabled" is false.
                    try
                    {
                        foreach (ConfigDefinition k2 in cfg.Keys)
                        {
                            if (!k2.Key.Equals("Difficulty preset", StringComparison.OrdinalIgnoreCase)) { continue; }
                            object bv = cfg[k2].BoxedValue;
                            if (bv is int && (int)bv == 0) { eco = 0f; }
                        }
                        if (presetKey != null && presetKey.IndexOf("vanilla", StringComparison.OrdinalIgnoreCase) >= 0) { eco = 0f; }
                        foreach (ConfigDefinition k3 in cfg.Keys)
                        {
                            if (!k3.Key.Equals("Creature rarity enabled", StringComparison.OrdinalIgnoreCase)) { continue; }
                            object bv = cfg[k3].BoxedValue;
                            if (bv is bool && !(bool)bv) { eco = 0f; }
                        }
                    }
                    catch { }
                    // Continuing the example, 1.37 + 0.1 = 1.47, limited to 0.4..2.5. With only
                    // multipliers found, the largest one replaces the preset value; with only a
                    // preset found, the preset value is used.
                    v += eco;
                    info = (presetKey != null ? "preset " + presetKey : "no preset found")
                         + (povBaseHp > 0f && povBaseDamage > 0f
                             ? "; knobs at " + wildKey
                             : count > 0 ? $"; highest of {count} multipliers {wildKey} = {wild:0.##}" : "")
                         + $"; addon difficulty on +{eco:0.00}";
                    return Mathf.Clamp(v, 0.4f, 2.5f);
                }
            }
            catch { }
            // Reached when neither a preset nor a multiplier was found, or when the outer scan
            // threw. The generic scan may still find a difficulty word or multiplier.
            return ConfigFactor(pi.Instance, out info);
        }

        // A preset word turned into a difficulty factor; -1 when it names none.
        private static float WordFactor(string s)
        {
            // Underscores and hyphens become spaces, so "very_hard" and "very-hard" both match
            // "very hard". The chain stops at the first match in this order. So any text
            // containing "off" or "none" reads as 1 before harder words are checked, and "very
            // easy" is tried before "easy".
            s = (s ?? "").Trim().ToLowerInvariant().Replace('_', ' ').Replace('-', ' ');
            if (s.Length == 0) { return -1f; }
            float best = -1f;
            // most specific phrasing first within the same reading
            if (s.Contains("vanilla") || s.Contains("off") || s.Contains("none")) { best = 1f; }
            else if (s.Contains("very easy") || s.Contains("veryeasy")) { best = 0.7f; }
            else if (s.Contains("easy") || s.Contains("casual") || s.Contains("story")) { best = 0.85f; }
            else if (s.Contains("normal") || s.Contains("default") || s.Contains("standard") || s.Contains("medium")) { best = 1f; }
            else if (s.Contains("very hard") || s.Contains("veryhard")) { best = 1.3f; }
            else if (s.Contains("hard") || s.Contains("veteran")) { best = 1.15f; }
            else if (s.Contains("merciless") || s.Contains("torment") || s.Contains("impossible") || s.Contains("ultimate")) { best = 1.5f; }
            else if (s.Contains("nightmare") || s.Contains("insane") || s.Contains("brutal") || s.Contains("hell") || s.Contains("extreme") || s.Contains("legend")) { best = 1.3f; }
            // Returns -1 for empty or unrecognised text, which callers treat as no preset.
            return best;
        }

        // Any plugin: a difficulty preset setting (word) or a difficulty multiplier,
        // read from the plugin's running configuration.
        private static float ConfigFactor(BaseUnityPlugin plugin, out string info)
        {
            // Walks the plugin's config in key order and returns on the first setting whose name
            // mentions "difficult" or "preset" and which gives a usable value. That is either a
            // preset word WordFactor recognises, or a float or double named with "mult" strictly
            // between 0.1 and 5, then limited to 0.4..2.5. Bools are skipped, and ints can only
            // match through their text.
            info = "no difficulty setting found";
            try
            {
                ConfigFile cfg = plugin.Config;
                foreach (ConfigDefinition k in cfg.Keys)
                {
                    string where = (k.Section + " " + k.Key).ToLowerInvariant();
                    if (where.IndexOf("difficult", StringComparison.Ordinal) < 0
                        && where.IndexOf("preset", StringComparison.Ordinal) < 0) { continue; }
                    object v = cfg[k].BoxedValue;
                    if (v is bool) { continue; }
                    // a setting that IS text and names a preset
                    string s = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "";
                    float word = WordFactor(s);
                    // A number turned into text rarely contains a preset word, so numeric settings
                    // normally fall through to the multiplier test below.
                    if (word > 0f) { info = $"[{k.Section}] {k.Key} = {s}"; return word; }
                    // a setting that is a multiplier
                    if (v is float || v is double)
                    {
                        if (where.IndexOf("mult", StringComparison.Ordinal) >= 0)
                        {
                            float m = Convert.ToSingle(v);
                            if (m > 0.1f && m < 5f) { info = $"[{k.Section}] {k.Key} = {m:0.##}"; return Mathf.Clamp(m, 0.4f, 2.5f); }
                        }
                    }
                }
            }
            catch (Exception e) { info = "could not read: " + e.Message; }
            // When nothing usable is found, or reading fails, the result is a neutral 1, and info
            // says which case happened.
            return 1f;
        }

        /// <summary>
        /// Compares each loaded plugin's GUID and display name with the given ids, ignoring case,
        /// and returns the first hit in chainloader order. Plugins whose metadata or instance is
        /// null are skipped.
        /// </summary>
        private static bool FindPlugin(string[] ids, out BaseUnityPlugin plugin)
        {
            plugin = null;
            foreach (KeyValuePair<string, PluginInfo> kv in Chainloader.PluginInfos)
            {
                BepInPlugin md = kv.Value?.Metadata;
                if (md == null || kv.Value.Instance == null) { continue; }
                foreach (string id in ids)
                {
                    if (string.Equals(md.GUID, id, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(md.Name, id, StringComparison.OrdinalIgnoreCase))
                    {
                        plugin = kv.Value.Instance;
                        return true;
                    }
                }
            }
            return false;
        }

        // Forces the local power and the world factor to be recomputed.
        internal static void Invalidate() { _cachedAt = -99f; _factorAt = -99f; }
        /// <summary>
        /// Cached world factor and its timestamp. The values 1 and -99 make the first WorldFactor
        /// call compute.
        /// </summary>
        private static float _factor = 1f;
        private static float _factorAt = -99f;

        // --- scaling budget ------------------------------------------------------------
        // With a budget configured, each creature boost is capped at sqrt(1 + budget) - 1.
        internal static bool Capped => BrareViaPlugin.CapScaling != null && BrareViaPlugin.CapScaling.Value
            && BrareViaPlugin.ScalingBudget != null;
        /// <summary>
        /// Health and damage may each add at most sqrt(1 + budget) - 1, so together they multiply
        /// to at most 1 + budget. A budget of 3 gives a cap of 1 per factor, and 2 x 2 = 4. Without
        /// a cap this returns float.MaxValue, so Mathf.Min leaves the boosts as they are.
        /// </summary>
        internal static float CapPerFactor
        {
            get
            {
                if (!Capped) { return float.MaxValue; }
                return Mathf.Sqrt(1f + Mathf.Max(0f, BrareViaPlugin.ScalingBudget.Value)) - 1f;
            }
        }

        // Creature level for a power: limited by the configured maximum, the measured
        // level cap and, with a budget, by how many stars the budget allows.
        internal static int BaseLevel(float power, bool ignoreBudget = false)
        {
            // The level is 1 + floor(power * CreatureLevelPerPower), limited to 1..cap. With auto
            // max level on, the cap is the measured base level plus power times slope, rounded and
            // never above the configured maximum.
            int max = BrareViaPlugin.MaxCreatureLevel.Value;
            int cap = max;
            if (BrareViaPlugin.AutoMaxLevel != null && BrareViaPlugin.AutoMaxLevel.Value)
            {
                CombatStats.CapNumbers(out float baseLevel, out float slope);
                cap = Mathf.Clamp(Mathf.RoundToInt(baseLevel + power * slope), 1, max);
            }
            if (Capped && !ignoreBudget)
            {
                // With a budget of 3, log(4) / log(3) ≈ 1.26 floors to 1, so the cap becomes 2.
                // The 0.001 keeps exact powers such as budget 8 (log 9 / log 3 = 2) from flooring
                // one lower through rounding. ignoreBudget skips this step.
                cap = Mathf.Min(cap, 1 + Mathf.FloorToInt(Mathf.Log(1f + Mathf.Max(0f, BrareViaPlugin.ScalingBudget.Value)) / Mathf.Log(StarStrength) + 0.001f));
            }
            // For example, power 0.8 at 3 levels per power gives 1 + floor(2.4) = 3, which a
            // budget of 3 cuts to 2.
            return Mathf.Clamp(1 + Mathf.FloorToInt(power * BrareViaPlugin.CreatureLevelPerPower.Value), 1, cap);
        }

        // Offense and defense of the player a creature is scaled for: the local scores, the
        // scores a remote player published, or the power itself when neither is known.
        internal static void ScoresFor(Player near, float power, out float offense, out float defense)
        {
            // The same clamped product of world factor and scale that Final uses. An unscaled
            // score of 0.6 at a product of 1.25 becomes 0.75.
            float scale = Mathf.Clamp(WorldFactor() * Scale, 0f, 1.5f);
            if (near == null || near == Player.m_localPlayer)
            {
                offense = Offense * scale;
                defense = Defense * scale;
                // Both scores still at zero means ComputeLocal has not run yet, so the power is
                // used for both.
                if (Offense <= 0f && Defense <= 0f) { offense = defense = power; }
                return;
            }
            ZNetView view = near.GetComponent<ZNetView>();
            float off = view != null && view.IsValid() ? view.GetZDO().GetFloat("ed_off", -1f) : -1f;
            float def = view != null && view.IsValid() ? view.GetZDO().GetFloat("ed_def", -1f) : -1f;
            // Both remote values must be present, that is not -1, before they are used. Otherwise
            // the power stands in for both.
            if (off >= 0f && def >= 0f)
            {
                offense = off * scale;
                defense = def * scale;
                return;
            }
            offense = defense = power;
        }

        // Once per creature (owner only): health from the player's offense - or from the
        // measured DPS over the fight time - and a damage multiplier from their defense.
        internal static void TuneCreature(Character ch, float power, Player near)
        {
            try
            {
                // Players are never tuned, and only the ZDO owner tunes a creature.
                if (ch == null || ch is Player) { return; }
                ZNetView view = ch.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner()) { return; }
                ZDO zdo = view.GetZDO();
                // The ed_smooth flag is stored in the ZDO before any scaling. The step therefore
                // runs once per creature, even if a later line throws or ownership moves to
                // another client.
                if (zdo.GetInt("ed_smooth", 0) == 1) { return; }
                zdo.Set("ed_smooth", 1);
                ScoresFor(near, power, out float offense, out float defense);
                float cap = CapPerFactor;
                // Health grows with offense and damage with defense, each score clamped to 0..1.5
                // and each boost capped by CapPerFactor. Health scale 0.5 with offense 1.2 gives 1
                // + 0.6 = 1.6.
                float health = 1f + Mathf.Min(cap, BrareViaPlugin.CreatureHealthScale.Value * Mathf.Clamp(offense, 0f, 1.5f));
                float damage = 1f + Mathf.Min(cap, BrareViaPlugin.CreatureDamageScale.Value * Mathf.Clamp(defense, 0f, 1.5f));
                // For the local player, measured mode replaces the multiplier with one sized so
                // that the measured DPS kills the creature in FightSeconds. 50 DPS over 20 s
                // against 800 health gives 1.25. The range is 0.8..1.6, or up to 1 + cap under a
                // budget, so health can also go down.
                if (BrareViaPlugin.MeasuredHealth != null && BrareViaPlugin.MeasuredHealth.Value)
                {
                    if (near == null || near == Player.m_localPlayer)
                    {
                        if (ch.GetMaxHealth() > 1f && CombatStats.TryDps(out float dps))
                        {
                            health = Mathf.Clamp(dps * BrareViaPlugin.FightSeconds.Value / ch.GetMaxHealth(), 0.8f, Capped ? 1f + cap : 1.6f);
                        }
                    }
                }
                // Max health is set first, then current health is refilled to it, so the creature
                // starts at full scaled health.
                if (Mathf.Abs(health - 1f) > 0.001f)
                {
                    ch.SetMaxHealth(ch.GetMaxHealth() * health);
                    ch.SetHealth(ch.GetMaxHealth());
                }
                if (damage > 1.001f)
                {
                    // The damage multiplier is written to the creature's ZDO only when it is above
                    // 1 and measured damage is off.
                    if (BrareViaPlugin.MeasuredDamage == null || !BrareViaPlugin.MeasuredDamage.Value)
                    {
                        zdo.Set("ed_dmgm", damage);
                    }
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Difficulty: creature tuning failed: " + e.Message);
            }
        }

        // GetMaxEitr, looked up once; 0 in game versions without eitr.
        private static float MaxEitr(Player p)
        {
            // The method is looked up once, on Player first and then on Character. When it is
            // absent, or the call throws, 0 is returned, and vitality then leaves out the eitr
            // term.
            try
            {
                if (!_maxEitrLooked)
                {
                    _maxEitrLooked = true;
                    _maxEitr = AccessTools.Method(typeof(Player), "GetMaxEitr") ?? AccessTools.Method(typeof(Character), "GetMaxEitr");
                }
                return _maxEitr != null ? Convert.ToSingle(_maxEitr.Invoke(p, null)) : 0f;
            }
            catch { return 0f; }
        }

        // Share of the bosses beaten, counting Kall as the eighth.
        internal static float WorldProgress()
        {
            // Seven bosses plus Kall make eight. Five bosses and Kall give 6 / 8 = 0.75.
            int bosses = BossesDefeated();
            if (DungeonChoiceUI.KallDefeated()) { bosses++; }
            return Mathf.Clamp01(bosses / 8f);
        }

        /// <summary>
        /// Counts how many of the seven boss keys are in the world's global key list. Returns 0
        /// without a zone system or on any error.
        /// </summary>
        internal static int BossesDefeated()
        {
            try
            {
                List<string> keys = ZoneSystem.instance != null ? ZoneSystem.instance.GetGlobalKeys() : null;
                if (keys == null) { return 0; }
                int count = 0;
                foreach (string key in new[] { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" })
                {
                    if (keys.Contains(key)) { count++; }
                }
                return count;
            }
            catch { return 0; }
        }

        // The higher of Path of Valheiman's level and the Eternal level, at least 1.
        internal static int PlayerLevel()
        {
            // Each source is read in its own try, so a failure in one keeps the level already
            // taken from the other.
            int level = 1;
            try
            {
                if (_pov && _povLevel != null) { level = Mathf.Max(level, _povLevel()); }
            }
            catch { }
            try
            {
                Player p = Player.m_localPlayer;
                if (p != null && EternalSkillTree.Active) { level = Mathf.Max(level, EternalSkillTree.EternalLevel(p)); }
            }
            catch { }
            return level;
        }

        // The local player's power: weighted offense, defense, vitality and progression,
        // plus the Eternal level bonus, times world factor and scale.
        private static float ComputeLocal(Player p)
        {
            float armor = p.GetBodyArmor();
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            float damage = 0f;
            if (weapon != null) { damage = weapon.GetDamage().GetTotalDamage(); }
            damage = Mathf.Max(damage, CombatStats.RecentBigHit());
            Skills skills = p.GetSkills();
            // Without a weapon, the Unarmed skill level is used. The skill level is divided by 100
            // and clamped to 0..1.
            float skill = weapon != null ? skills.GetSkillLevel(weapon.m_shared.m_skillType) : skills.GetSkillLevel(Skills.SkillType.Unarmed);
            skill = Mathf.Clamp01(skill / 100f);
            // Weapon damage, or the larger recent big hit, is set against WeaponRef and mixed with
            // skill. Damage 60 at WeaponRef 100 with skill 40 gives 0.75 * 0.6 + 0.25 * 0.4 =
            // 0.55.
            float offense = Mathf.Clamp(0.75f * damage / BrareViaPlugin.WeaponRef.Value + 0.25f * skill, 0f, 1.5f);
            // Body armor over ArmorRef: armor 45 at ArmorRef 60 gives 0.75, capped at 1.5.
            float defense = Mathf.Clamp(armor / BrareViaPlugin.ArmorRef.Value, 0f, 1.5f);
            float level = 0f;
            bool hasLevel = false;
            string levelName = "level";
            // With the API bound, a gear score pulls offense and defense 40% toward itself. It is
            // half the average rarity (0..4 mapped to 0..1) plus half the average item level over
            // equipped items. Gear 0.5 against offense 0.55 gives 0.53.
            if (_pov)
            {
                try
                {
                    float rarity = 0f;
                    float itemLevel = 0f;
                    int count = 0;
                    foreach (ItemDrop.ItemData it in p.GetInventory().GetEquippedItems())
                    {
                        int r = Convert.ToInt32(_rarity.Invoke(null, new object[] { it }));
                        rarity += Mathf.Clamp01(r / 4f);
                        itemLevel += Mathf.Clamp01(_itemLevel(it) / BrareViaPlugin.ItemLevelRef.Value);
                        count++;
                    }
                    if (count > 0)
                    {
                        float gear = 0.5f * rarity / count + 0.5f * itemLevel / count;
                        offense = Mathf.Lerp(offense, gear, 0.4f);
                        defense = Mathf.Lerp(defense, gear, 0.4f);
                    }
                    // The level share is the plugin's level over PovMaxLevel, clamped to 0..1.
                    level = Mathf.Clamp01((float)_povLevel() / (float)BrareViaPlugin.PovMaxLevel.Value);
                    hasLevel = true;
                }
                catch (Exception e)
                {
                    BrareViaPlugin.Log.LogWarning("Difficulty: Path of Valheiman read failed: " + e.Message);
                }
            }
            // The Eternal level fills the level slot only when the plugin API is not bound.
            if (!_pov && EternalSkillTree.Active && EternalSkillTree.DifficultyMaxLevel != null)
            {
                try
                {
                    level = Mathf.Clamp01((float)EternalSkillTree.EternalLevel(p) / (float)EternalSkillTree.DifficultyMaxLevel.Value);
                    hasLevel = true;
                    levelName = "Eternal level";
                }
                catch (Exception e)
                {
                    BrareViaPlugin.Log.LogWarning("Difficulty: Eternal level read failed: " + e.Message);
                }
            }
            float eternal = 0f;
            bool hasEternal = false;
            // With the API bound, the Eternal level instead adds a separate bonus of
            // EternalLevelWeight times its share, after the weighted average.
            if (_pov && EternalSkillTree.Active && EternalSkillTree.DifficultyMaxLevel != null
                && BrareViaPlugin.EternalLevelWeight != null && BrareViaPlugin.EternalLevelWeight.Value > 0f)
            {
                try
                {
                    eternal = Mathf.Clamp01((float)EternalSkillTree.EternalLevel(p) / (float)EternalSkillTree.DifficultyMaxLevel.Value);
                    hasEternal = true;
                }
                catch (Exception e)
                {
                    BrareViaPlugin.Log.LogWarning("Difficulty: Eternal level read failed: " + e.Message);
                }
            }
            float health = p.GetMaxHealth() / BrareViaPlugin.HealthRef.Value;
            float stamina = p.GetMaxStamina() / BrareViaPlugin.StaminaRef.Value;
            float eitr = MaxEitr(p);
            // Vitality blends health and stamina against their reference values. Once max eitr
            // exceeds 0.5, eitr takes a 20% share.
            float vitality = eitr > 0.5f
                ? 0.5f * health + 0.3f * stamina + 0.2f * (eitr / BrareViaPlugin.EitrRef.Value)
                : 0.6f * health + 0.4f * stamina;
            vitality = Mathf.Clamp(vitality, 0f, 1.5f);
            // vitality follows the measured value smoothly, over about a minute
            float elapsed = _vitAt <= 0f ? 999f : Mathf.Clamp(Time.time - _vitAt, 0f, 999f);
            _vitAt = Time.time;
            _vit = _vit < 0f ? vitality : Mathf.Lerp(_vit, vitality, 1f - Mathf.Exp(-elapsed / 60f));
            int bosses = BossesDefeated();
            // Bosses here are counted out of seven, without Kall. With a level, progression is 65%
            // level and 35% bosses: level 0.5 and 3 bosses give 0.325 + 0.15 = 0.475.
            float bossShare = bosses / 7f;
            float progression = hasLevel ? 0.65f * level + 0.35f * bossShare : bossShare;
            Offense = offense;
            Defense = defense;
            Vitality = _vit;
            Progression = progression;
            float wOff = BrareViaPlugin.OffenseWeight.Value;
            float wDef = BrareViaPlugin.DefenseWeight.Value;
            float wVit = BrareViaPlugin.VitalityWeight.Value;
            float wProg = BrareViaPlugin.ProgressionWeight.Value;
            // Weighted average of the four scores; if the weights total zero or less,
            // FallbackPower is used instead. Equal weights over 0.53, 0.75, 0.8 and 0.475 give
            // about 0.64.
            float total = wOff + wDef + wVit + wProg;
            float power = total <= 0f
                ? BrareViaPlugin.FallbackPower.Value
                : (wOff * offense + wDef * defense + wVit * _vit + wProg * progression) / total;
            // The Eternal bonus is added after averaging, so it can lift the power above any
            // single score before Final clamps it to 0..1.5.
            float eternalBonus = hasEternal && total > 0f ? BrareViaPlugin.EternalLevelWeight.Value * eternal : 0f;
            power += eternalBonus;
            // The breakdown is built before Final and calls WorldFactor and Scale itself, which
            // may recompute and log the world factor.
            LastBreakdown = string.Format("offense {0:0.00}, defense {1:0.00}, vitality {2:0.00}, progression {3:0.00} ({4}{5} boss(es))",
                    offense, defense, _vit, progression, hasLevel ? levelName + " " + level.ToString("0.00") + ", " : "", bosses)
                + (hasEternal ? $", Eternal level {eternal:0.00} (+{eternalBonus:0.00})" : "")
                + $" = {power:0.00} x world {WorldFactor():0.00} x scale {Scale:0.00}";
            return Final(power);
        }
    }
}
