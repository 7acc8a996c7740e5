/*
 * Connects this mod to the PoV plugin through reflection, so that market prices, creature elite
 * rarity and two equipment pop-ups follow that plugin. PovMarket binds its pricing settings and
 * resolves PoV's item methods on first use. It then places an item on the biome ladder, gives it a
 * travel time in minutes, and raises gear offers for rarity, enchantment and salvage value.
 * PovMods resolves the creature-rarity hooks in Init and marks a character with a rarity picked
 * from a power value. PovPopupFront and PovDropdownSkin are polled through Tick; after a left
 * click they scan the UI over later frames and hand the pop-up they find to InventoryLook.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // Path of Valheiman owns items, so the market asks "What can you make of this?".
    internal static class PovMarket
    {
        /// <summary>
        /// Read by GearOffer, so Bind has to run first; if it hasn't, the read throws inside
        /// GearOffer's try and the offer stays at whatever had been computed.
        /// </summary>
        internal static ConfigEntry<float> RarityStep, EnchantBonus;

        internal static void Bind(ConfigFile cfg)
        {
            // Multiplied by the clamped rarity level in GearOffer. With the default 0.6, a level-2
            // item pays 1 + 0.6 × 2 = 2.2 times the base offer.
            RarityStep = cfg.Bind("ThorMarket", "PovRarityStep", 0.6f, EternalLocalization.ConfigText("Path of Valheiman gear: each rarity step above Common (Magic, Rare, Unique, Legendary) adds this share to what he pays."));
            EnchantBonus = cfg.Bind("ThorMarket", "PovEnchantBonus", 0.25f, EternalLocalization.ConfigText("Path of Valheiman gear with an enchantment: this share more."));
        }

        /// <summary>
        /// Makes Look run its reflection lookups at most once; any method left null is skipped by
        /// its callers.
        /// </summary>
        static bool _looked;
        static MethodInfo _rarityOf, _affixes, _tierOf, _biomeOf, _returns;

        /// <summary>
        /// Resolves PoV's item methods lazily. The newer Items API is used only when the tree
        /// reports the "items.details" feature, while tier, biome and salvage methods come through
        /// PovLegacyCompat.
        /// </summary>
        static void Look()
        {
            if (_looked) return;
            // Set before the presence check, so if PoV is absent on the first call, the lookups
            // are never tried again.
            _looked = true;
            if (!PovBridge.Present) return;
            try
            {
                if (PovTreeLookup.HasFeature("items.details"))
                {
                    var items = AccessTools.TypeByName("Valheiman.Api.Items");
                    _rarityOf = items != null ? AccessTools.Method(items, "RarityOf", new Type[] { typeof(ItemDrop.ItemData) }) : null;
                    _affixes = items != null ? AccessTools.Method(items, "Affixes", new Type[] { typeof(ItemDrop.ItemData) }) : null;
                }
                // These lookups run even when the feature check fails, so the legacy methods can
                // still resolve without the newer API.
                _tierOf = PovLegacyCompat.Method(PovLegacyCompat.FindType("PassiveTree.CraftItems"), "TierOf", new Type[] { typeof(ItemDrop.ItemData) });
                _biomeOf = PovLegacyCompat.Method(PovLegacyCompat.FindType("PassiveTree.Loot.ItemAscension"), "BiomeOf", new Type[] { typeof(ItemDrop.ItemData) });
                // Returns takes the item plus two ints by reference; GearOffer reads the two
                // outputs back from its argument array.
                _returns = PovLegacyCompat.Method(PovLegacyCompat.FindType("PassiveTree.Loot.Disenchant"), "Returns", new Type[] { typeof(ItemDrop.ItemData), typeof(int).MakeByRefType(), typeof(int).MakeByRefType() });
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("ThorMarket: Path of Valheiman's item info not found: " + e.Message); }
        }

        /// <summary>
        /// Reading On is what triggers the one-time lookup, so callers need no separate setup call.
        /// </summary>
        internal static bool On { get { Look(); return PovBridge.Present; } }

        // Where a Path of Valheiman item came from and how far he has to walk,
        // from Valheiman's own names for it.
        internal static bool Origin(GameObject prefab, List<Heightmap.Biome> order, out int tier, out float minutes)
        {
            // Defaults used when nothing better is found: tier -1 (not yet known) and a
            // three-minute walk.
            tier = -1; minutes = 3f;
            // Only prefabs whose names start with "PT_" (any case) are handled; anything else
            // returns false with the defaults set.
            if (prefab == null || !On || !prefab.name.StartsWith("PT_", StringComparison.OrdinalIgnoreCase)) return false;
            var drop = prefab.GetComponent<ItemDrop>(); var data = drop != null ? drop.m_itemData : null;
            if (data == null) return false;
            string name = prefab.name.ToLowerInvariant();
            if (_biomeOf != null)
            {
                try
                {
                    object b = _biomeOf.Invoke(null, new object[] { data });
                    // The biome is a flags value. The first entry in order that shares a bit with
                    // it becomes the tier; for example, if order is Meadows, BlackForest, Swamp
                    // and the item reports Swamp, tier is 2.
                    if (b is Heightmap.Biome real && real != 0)
                        for (int i = 0; i < order.Count; i++) if ((real & order[i]) != 0) { tier = i; break; }
                } catch { }
            }
            if (tier < 0 && _tierOf != null)
            {
                try
                {
                    object o = _tierOf.Invoke(null, new object[] { data });
                    // TierOf counts from 1, so t = 3 becomes index 2, clamped to the list. Zero or
                    // negative results are ignored.
                    if (o is int t && t > 0) tier = Mathf.Clamp(t - 1, 0, order.Count - 1);
                } catch { }
            }
            // If both PoV lookups fail, the prefab name is matched against the Names table.
            if (tier < 0) tier = FromName(name, order);
            // Tier 1 is the last fallback when neither PoV nor the name gives a biome.
            if (tier < 0) tier = 1;
            // The first matching substring sets the minutes, so the order of these tests matters:
            // a name holding both "unique" and "gem" gets 25, not 6.
            if (name.Contains("unique") || name.Contains("jewel")) minutes = 25f;
            else if (name.Contains("greatrune")) minutes = 20f;
            else if (name.Contains("essence") || name.Contains("brand")) minutes = 15f;
            else if (name.Contains("divine")) minutes = 8f;
            else if (name.Contains("sigil") || name.Contains("glyph") || name.Contains("runeof")) minutes = 10f;
            else if (name.Contains("gem")) minutes = 6f;
            else if (name.Contains("corrupted")) minutes = 5f;
            else if (name.Contains("dust")) minutes = 1f;
            else if (name.Contains("ore") || name.Contains("azurite")) minutes = 0.5f;
            else if (name.Contains("seed") || name.Contains("spore")) minutes = 0.3f;
            // Returns true for every PT_ item with data, even when tier and minutes are only
            // fallbacks.
            return true;
        }

        /// <summary>
        /// Checked in order, and the first pair whose text appears in the name and whose biome is
        /// in the list wins, so "blackforest" is listed before the broader "forest".
        /// </summary>
        static readonly (string name, string biome)[] Names =
        {
            ("meadow","Meadows"), ("eikthyr","Meadows"), ("blackforest","BlackForest"), ("forest","BlackForest"),
            ("elder","BlackForest"), ("swamp","Swamp"), ("bog","Swamp"), ("bonemass","Swamp"),
            ("mountain","Mountain"), ("frost","Mountain"), ("moder","Mountain"), ("plains","Plains"),
            ("yagluth","Plains"), ("mist","Mistlands"), ("queen","Mistlands"), ("ash","AshLands"),
            ("ember","AshLands"), ("fader","AshLands"), ("flame","AshLands"), ("deepnorth","DeepNorth"),
            ("rime","DeepNorth"), ("ocean","Ocean")
        };
        static int FromName(string n, List<Heightmap.Biome> order)
        {
            foreach (var p in Names)
            {
                if (!n.Contains(p.name)) continue;
                // Biome enum names are compared by text, ignoring case. A pair whose biome is
                // missing from order is passed over, and the loop tries the next pair.
                int i = order.FindIndex(b => b.ToString().Equals(p.biome, StringComparison.OrdinalIgnoreCase));
                if (i >= 0) return i;
            }
            return -1;
        }

        // Better Path of Valheiman gear outvalues a mined version of itself.
        internal static float GearOffer(ItemDrop.ItemData item, float baseOffer)
        {
            // Stackable items, and items without shared data, keep the base offer; only single
            // items count as gear here.
            if (!On || item?.m_shared == null || item.m_shared.m_maxStackSize > 1) return baseOffer;
            float offer = baseOffer;
            try
            {
                if (_rarityOf != null)
                {
                    int rarity = Convert.ToInt32(_rarityOf.Invoke(null, new object[] { item }));
                    // The rarity level is clamped to 0–6 and a negative step is treated as 0. For
                    // example, base 100 at rarity 3 with step 0.6 becomes 100 × 2.8 = 280.
                    offer *= 1f + Mathf.Max(0f, RarityStep.Value) * Mathf.Clamp(rarity, 0, 6);
                }
                // Any non-null entry among the affixes counts as enchanted. With the default 0.25,
                // the 280 above becomes 350.
                if (_affixes != null && _affixes.Invoke(null, new object[] { item }) is System.Collections.IEnumerable ench)
                {
                    bool any = false;
                    foreach (var a in ench) { if (a != null) { any = true; break; } }
                    if (any) offer *= 1f + Mathf.Max(0f, EnchantBonus.Value);
                }
                if (_returns != null)
                {
                    // The two boxed zeros are overwritten by Invoke with Returns' by-ref outputs.
                    var args = new object[] { item, 0, 0 };
                    _returns.Invoke(null, args);
                    int azurite = Convert.ToInt32(args[1]), divine = Convert.ToInt32(args[2]);
                    // Salvage value is the dust it returns, priced at the market's own dust
                    // offers. For example, 4 dust at 10 and 1 divine dust at 50 give 90.
                    float recoverable = azurite * ThorMarket.DustOffer("PT_AzuriteDust") + divine * ThorMarket.DustOffer("PT_DivineAzuriteDust");
                    // Salvage is a floor, not an addition: 350 against 90 stays 350, while a plain
                    // item worth 40 that salvages for 90 is offered 90.
                    offer = Mathf.Max(offer, recoverable);
                }
            }
            catch { /* keep the offer */ }
            // An exception partway through keeps the multipliers already applied before it.
            return offer;
        }
    }

    // Path of Valheiman owns creature rarity, so ask it.
    internal static class PovMods
    {
        /// <summary>
        /// True only when the Working getter, MarkOne and the rarity enum type all resolved;
        /// AddonOn and TryApply depend on it.
        /// </summary>
        static bool _ok;
        /// <summary>
        /// Must be called before AddonOn or TryApply can return true. Without PoV, or with any of
        /// the three lookups missing, _ok stays false.
        /// </summary>
        public static void Init()
        {
            if (!PovBridge.Present) return;
            try
            {
                var creature = PovLegacyCompat.FindType("PassiveTree.CreatureRarity");
                _rarityType = PovLegacyCompat.FindType("PassiveTree.ItemRarity");
                _working = creature != null ? PovLegacyCompat.PropertyGetter(creature, "Working") : null;
                _markOne = creature != null && _rarityType != null ? PovLegacyCompat.Method(creature, "MarkOne", new Type[] { typeof(Character), _rarityType }) : null;
                _ok = _working != null && _markOne != null && _rarityType != null;
                if (_ok) BrareViaPlugin.Log.LogInfo("Path of Valheiman creature rarity compatibility hook enabled for verified PoV " + PovLegacyCompat.VersionText + ".");
                else BrareViaPlugin.Log.LogInfo("Path of Valheiman has no public API for assigning creature rarity; its temporary compatibility hook is unavailable on this version, so Eternal's built-in elite modifiers remain active.");
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Could not bind Path of Valheiman creature rarity: " + e.Message); }
        }
        static MethodInfo _working, _markOne;
        static Type _rarityType;

        /// <summary>
        /// Asks PoV's Working property on every read, so the answer can change while the game runs;
        /// any failure reads as false.
        /// </summary>
        public static bool AddonOn
        {
            get
            {
                if (!_ok) return false;
                try { return (bool)_working.Invoke(null, null); } catch { return false; }
            }
        }

        /// <summary>
        /// Maps power to a rarity name. Power 0.2 gives Magic, 0.5 gives Rare and 0.9 gives Unique;
        /// when by-power mode is off, the configured elite rarity is returned whatever the power.
        /// </summary>
        public static string RarityFor(float power)
        {
            if (!BrareViaPlugin.PovRarityByPower.Value) return BrareViaPlugin.PovEliteRarity.Value;
            if (power < 0.35f) return "Magic";
            if (power < 0.7f) return "Rare";
            return "Unique";
        }

        public static bool TryApply(Character ch, float power, out string rarity)
        {
            rarity = null;
            if (!AddonOn || ch == null) return false;
            try
            {
                rarity = RarityFor(power);
                // The string is parsed as a member name of PoV's rarity enum. A name with no
                // matching member throws, so the method returns false while rarity keeps the
                // attempted name.
                var value = Enum.Parse(_rarityType, rarity);
                // The result is PoV's own answer on whether the mark was applied.
                return (bool)_markOne.Invoke(null, new object[] { ch, value });
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Path of Valheiman rarity could not be applied: " + e.Message);
                return false;
            }
        }
    }

    // Gives the Settings dropdown its own Canvas sort order so it draws in front
    // of the equipment slots; the mod's UI and character preview are not
    // reparented or resized.
    internal static class PovPopupFront
    {
        /// <summary>
        /// Matched as lowercase substrings of on-screen text; the dropdown is found by finding
        /// these labels together.
        /// </summary>
        static readonly string[] Labels = { "tool slots", "reset hud cell positions", "surroundings behind the character", "camera to the item under the cursor" };
        /// <summary>
        /// Instance IDs of containers already reported, so each one is logged once.
        /// </summary>
        static readonly HashSet<int> _done = new HashSet<int>();
        /// <summary>
        /// _armedUntil closes the scan window after a click, _next spaces the scans, and _coolUntil
        /// blocks re-arming for a while after a scan.
        /// </summary>
        static float _next, _armedUntil, _coolUntil;
        static int _scansLeft;
        static bool _tmpLooked;
        static Type _tmpType;
        static System.Reflection.PropertyInfo _tmpText;

        const int PerFrame = 120; // rows examined per frame

        /// <summary>
        /// The scan is spread over frames: stage 1 adds the TextMeshPro texts, and stage 2 reads
        /// text 120 items per frame.
        /// </summary>
        static int _stage;   // 0 idle, 1 gather, 2 measure
        static List<Component> _cands;
        static List<Transform> _hits;
        static int _idx;

        /// <summary>
        /// Call once per frame. A left click arms up to two scans inside one second; each scan
        /// walks the stages across several frames.
        /// </summary>
        public static void Tick()
        {
            float now = Time.unscaledTime;
            // A click arms only while idle and past the cooldown. The first scan starts 0.15 s
            // later, so the dropdown has time to appear.
            if (Input.GetMouseButtonDown(0) && _stage == 0 && now >= _coolUntil)
            {
                _armedUntil = now + 1f;
                _scansLeft = 2;
                _next = now + 0.15f;
            }
            try
            {
                if (_stage == 0)
                {
                    if (now > _armedUntil || now < _next || _scansLeft <= 0) return;
                    // The scan count is spent before the PoV and visibility checks, so a scan
                    // skipped by those checks still uses up one of the two.
                    _scansLeft--;
                    // A second scan can follow 0.45 s after the first, still inside the one-second
                    // window; the cooldown blocks new clicks from re-arming for 1.5 s.
                    _next = now + 0.45f;
                    _coolUntil = now + 1.5f;
                    if (!PovBridge.Present) return;
                    if (InventoryGui.instance == null || !InventoryGui.IsVisible()) return;
                    _hits = new List<Transform>();
                    _cands = new List<Component>();
                    // Legacy UI Text objects are gathered here; TextMeshPro ones are added in
                    // stage 1.
                    var texts = UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Text>(FindObjectsSortMode.None);
                    for (int i = 0; i < texts.Length; i++)
                        if (texts[i] != null && texts[i].gameObject.activeInHierarchy) _cands.Add(texts[i]);
                    _stage = 1;
                }
                else if (_stage == 1)
                {
                    // TMP_Text is found by name once, so TextMeshPro is read only when it is
                    // loaded.
                    if (!_tmpLooked) { _tmpLooked = true; _tmpType = AccessTools.TypeByName("TMPro.TMP_Text"); _tmpText = _tmpType != null ? AccessTools.Property(_tmpType, "text") : null; }
                    if (_tmpType != null)
                    {
                        var objs = UnityEngine.Object.FindObjectsByType(_tmpType, FindObjectsSortMode.None);
                        for (int i = 0; i < objs.Length; i++)
                            if (objs[i] is Component c && c.gameObject.activeInHierarchy) _cands.Add(c);
                    }
                    _idx = 0;
                    _stage = 2;
                }
                else if (_stage == 2)
                {
                    // For example, 300 candidates take three frames: 120, then 120, then 60.
                    int stop = Math.Min(_idx + PerFrame, _cands.Count);
                    while (_idx < stop)
                    {
                        var c = _cands[_idx];
                        if (c != null)
                        {
                            // UI Text is read directly, and other components through the reflected
                            // TMP text property; anything else yields null and is skipped.
                            string s = c is UnityEngine.UI.Text t ? t.text : _tmpText?.GetValue(c, null) as string;
                            if (IsLabel(s)) _hits.Add(c.transform);
                        }
                        _idx++;
                    }
                    if (_idx < _cands.Count) return; // more rows next frame
                    // The stage is reset before Raise, so the next scan can start even if Raise
                    // finds nothing.
                    _stage = 0;
                    bool done = Raise(_hits);
                    _cands = null; _hits = null;
                    // After a successful raise, the rest of the window is cancelled and the second
                    // scan does not run.
                    if (done) _armedUntil = 0f;
                }
            }
            catch (Exception e)
            {
                // Any failure drops the partial lists and returns to idle, so the next click can
                // start over.
                _stage = 0;
                _cands = null; _hits = null;
                BrareViaPlugin.Log.LogDebug("PovPopupFront: " + e.Message);
            }
        }

        /// <summary>
        /// Finds the lowest ancestor of the first hit that contains at least two hits, and treats
        /// it as the dropdown root. With fewer than two hits nothing changes.
        /// </summary>
        static bool Raise(List<Transform> hits)
        {
            if (hits.Count < 2) return false;
            Transform pop = null;
            // The walk starts at the hit itself, which counts toward inside because IsChildOf is
            // true for a transform and itself.
            for (Transform p = hits[0]; p != null; p = p.parent)
            {
                int inside = 0;
                for (int i = 0; i < hits.Count; i++)
                    if (hits[i] != null && hits[i].IsChildOf(p)) inside++;
                if (inside >= 2) { pop = p; break; }
            }
            if (pop == null) return false;
            Canvas canvas = pop.GetComponent<Canvas>();
            // A new nested Canvas needs its own GraphicRaycaster to take clicks, so one is added
            // unless one is already there.
            if (canvas == null)
            {
                canvas = pop.gameObject.AddComponent<Canvas>();
                if (pop.GetComponent<UnityEngine.UI.GraphicRaycaster>() == null) pop.gameObject.AddComponent<UnityEngine.UI.GraphicRaycaster>();
                if (_done.Add(pop.GetInstanceID())) BrareViaPlugin.Log.LogInfo("Equipment window: the Settings dropdown '" + pop.name + "' now draws in front of the slots.");
            }
            // Sorting is set relative to the nearest Canvas above the root: an outer order of 5
            // gives 35. Without an outer canvas the base is 0.
            var outer = pop.parent != null ? pop.parent.GetComponentInParent<Canvas>() : null;
            int floor = outer != null ? outer.sortingOrder : 0;
            canvas.overrideSorting = true;
            canvas.sortingOrder = floor + 30;
            var rt = pop as RectTransform;
            if (rt != null) InventoryLook.SkinPopupPanel(rt, "Path of Valheiman Settings dropdown");
            return true;
        }

        /// <summary>
        /// True when the text holds any label, ignoring case; null or empty text is false.
        /// </summary>
        static bool IsLabel(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            string low = s.ToLowerInvariant();
            for (int i = 0; i < Labels.Length; i++)
                if (low.Contains(Labels[i])) return true;
            return false;
        }
    }

    // One look for Path of Valheiman's equipment pop-ups.
    internal static class PovDropdownSkin
    {
        /// <summary>
        /// Instance IDs of images already showing in the equipment scopes at the last snapshot.
        /// Images that show up after a click without being listed here are the pop-up candidates.
        /// </summary>
        static readonly HashSet<int> _before = new HashSet<int>();
        static readonly List<Transform> _scopes = new List<Transform>();
        /// <summary>
        /// Reused buffers, so the polling does not allocate new lists.
        /// </summary>
        static readonly List<UnityEngine.UI.Image> _buf = new List<UnityEngine.UI.Image>(), _cands = new List<UnityEngine.UI.Image>();
        static bool _armed;
        static float _armedUntil, _next, _snapNext;
        static Vector2 _click;

        /// <summary>
        /// Polled once per frame. While idle it records snapshots over the equipment area; a click
        /// there arms a 1.5 s search, checked every 0.1 s, for new panels near the click.
        /// </summary>
        public static void Tick()
        {
            if (!PovBridge.Present) return;
            try
            {
                InventoryGui gui = InventoryGui.instance;
                bool open = false;
                try { open = gui != null && InventoryGui.IsVisible(); } catch { }
                // Closing the inventory disarms, so a later opening starts idle.
                if (!open) { _armed = false; return; }
                float now = Time.unscaledTime;
                Vector2 point = (Vector2)Input.mousePosition;
                if (!_armed)
                {
                    if (!InventoryLook.PointerInEquipment(point)) return;
                    // Record the open panels from time to time, and on a click
                    // when no record has been taken yet.
                    if (now >= _snapNext || (Input.GetMouseButtonDown(0) && _before.Count == 0)) { _snapNext = now + 0.3f; Snapshot(); }
                    // The search starts in this same frame's later polls, because _next is now,
                    // and _click keeps the point that panels must lie near.
                    if (Input.GetMouseButtonDown(0)) { _armed = true; _armedUntil = now + 1.5f; _next = now; _click = point; }
                    return;
                }
                if (now > _armedUntil) { _armed = false; return; }
                if (now < _next) return;
                _next = now + 0.1f;
                // Once panels are dressed, the search stops and the next snapshot waits 0.3 s, so
                // it includes the dressed panels and they are not treated as new again.
                if (DressNew(gui)) { _armed = false; _snapNext = now + 0.3f; }
            }
            catch (Exception e)
            {
                _armed = false;
                BrareViaPlugin.Log.LogDebug("PovDropdownSkin: " + e.Message);
            }
        }

        /// <summary>
        /// Rebuilds _before from every active Image under the current equipment scopes.
        /// </summary>
        static void Snapshot()
        {
            _before.Clear();
            InventoryLook.EquipScopes(_scopes);
            for (int s = 0; s < _scopes.Count; s++)
            {
                _scopes[s].GetComponentsInChildren(false, _buf);
                for (int i = 0; i < _buf.Count; i++)
                    if (_buf[i] != null) _before.Add(_buf[i].GetInstanceID());
            }
        }

        /// <summary>
        /// Collects images that are new since the snapshot and pass Qualifies, keeps only the
        /// outermost ones, and skins each of them. It returns true whenever any candidate survived.
        /// </summary>
        static bool DressNew(InventoryGui gui)
        {
            InventoryLook.EquipScopes(_scopes);
            _cands.Clear();
            for (int s = 0; s < _scopes.Count; s++)
            {
                Component box = _scopes[s];
                Canvas canvas = box.GetComponent<Canvas>();
                // Limits are measured against the root canvas size when the scope has a Canvas,
                // and against 1920×1080 otherwise.
                Vector2 screen = canvas != null ? ((RectTransform)canvas.rootCanvas.transform).rect.size : new Vector2(1920f, 1080f);
                box.GetComponentsInChildren(false, _buf);
                for (int i = 0; i < _buf.Count; i++)
                {
                    var img = _buf[i];
                    if (img == null || _before.Contains(img.GetInstanceID())) continue;
                    if (!Qualifies(img, screen, gui)) continue;
                    _cands.Add(img);
                }
            }
            if (_cands.Count == 0) return false;
            // Sorted by area, largest first, so containers are chosen before their content.
            _cands.Sort((a, b) =>
            {
                var ra = ((RectTransform)a.transform).rect;
                var rb = ((RectTransform)b.transform).rect;
                return (rb.width * rb.height).CompareTo(ra.width * ra.height);
            });
            // Largest first: the first panel claims the rect, later ones inside it are its content.
            var chosen = new List<UnityEngine.UI.Image>();
            foreach (var c in _cands)
            {
                bool inside = false;
                // A candidate nested under a panel already chosen is skipped.
                foreach (var p in chosen) if (c.transform.IsChildOf(p.transform)) { inside = true; break; }
                if (!inside) chosen.Add(c);
            }
            foreach (var img in chosen)
                InventoryLook.SkinPopupPanel((RectTransform)img.transform, "Path of Valheiman equipment pop-up");
            return chosen.Count > 0;
        }

        /// <summary>
        /// Filters a new image down to something that looks like a pop-up panel opened by the
        /// click.
        /// </summary>
        static bool Qualifies(UnityEngine.UI.Image img, Vector2 screen, InventoryGui gui)
        {
            // Disabled or nearly transparent images (alpha below 0.1) are never panels.
            if (!img.enabled || img.color.a < 0.1f) return false;
            // Images whose own name or parent's name starts with "ED" are skipped.
            if (img.name.StartsWith("ED", StringComparison.Ordinal)) return false;
            Transform par = img.transform.parent;
            if (par != null && par.name.StartsWith("ED", StringComparison.Ordinal)) return false; // one of our own
            if (img.GetComponent<UnityEngine.UI.Selectable>() != null) return false;  // a button, never a panel
            var mask = img.GetComponent<UnityEngine.UI.Mask>();
            if (mask != null && !mask.showMaskGraphic) return false;                  // an invisible clipping view
            // Anything under a transform whose name contains "tooltip" (any case) is skipped.
            for (Transform t = img.transform; t != null; t = t.parent)
                if (t.name.IndexOf("tooltip", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            RectTransform rt = (RectTransform)img.transform;
            Rect rr = rt.rect;
            // Size must be at least 90×40 and at most 60% of the screen each way; on 1920×1080 the
            // upper limit is 1152×648.
            if (rr.width < 90f || rr.height < 40f) return false;
            if (rr.width > screen.x * 0.6f || rr.height > screen.y * 0.6f) return false;
            if (InventoryLook.IsEquipPanel(rt)) return false;
            if (gui != null)
            {
                // Images inside the player inventory, container or crafting panels are parts of
                // those panels, not pop-ups.
                if (gui.m_player != null && rt.IsChildOf(gui.m_player)) return false;
                if (gui.m_container != null && rt.IsChildOf(gui.m_container)) return false;
                if (gui.m_crafting != null && rt.IsChildOf(gui.m_crafting)) return false;
            }
            Rect r = InventoryLook.ScreenRect(rt);
            // The panel's screen rect is padded by 260 on every side before the click test: an x
            // range of 400–600 becomes 140–860.
            r = Rect.MinMaxRect(r.xMin - 260f, r.yMin - 260f, r.xMax + 260f, r.yMax + 260f);
            return r.Contains(_click);
        }
    }
}
