/*
 * Enlarges the game's containers by patching Container.Awake with a Harmony prefix that raises
 * each instance's width and height to a configured "columns x rows" size, never below the prefab's
 * own. Sizes come from one config entry per built-in prefab in Defaults, plus a comma-separated
 * Custom list for any other prefab, and Size resolves both through Parse. Apply must run first,
 * because Mode, Custom, Known and OtherImported are only bound there. Active gates everything: On
 * always applies, and Auto applies only while the other container-size plugin is not loaded. The
 * GUI helpers read and edit the same entries, and ImportFromOtherMod copies sizes once from that
 * plugin's leftover config file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia;

/// <summary>
///     Bigger chests, ships and carts. 'Auto' leaves the job to the other container-size mod when it is
///     installed, so the two never double up.
/// </summary>
internal static class ChestSizes
{
    /// <summary>
    /// Serves both as the key for the loaded-plugin check and as the base name of that plugin's
    /// config file, "&lt;guid&gt;.cfg".
    /// </summary>
    internal const string OtherSizesGuid = "Azumatt.AzuContainerSizes";

    internal static ConfigEntry<AutoMode>? Mode;
    internal static ConfigEntry<string>? Custom;

    /// <summary>
    /// Filled on first read of OtherModThere and never reset, so the plugin list is checked only
    /// once.
    /// </summary>
    private static bool? _otherThere;

    /// <summary>
    /// Persisted flag that makes ImportFromOtherMod a one-shot; it stays null until Apply binds it.
    /// </summary>
    internal static ConfigEntry<bool>? OtherImported;

    internal static bool OtherModThere => _otherThere ??= Chainloader.PluginInfos.ContainsKey(OtherSizesGuid);

    /// <summary>
    /// Reads Mode with '!', so this must not be used before Apply has bound the entry.
    /// </summary>
    internal static bool Active => Mode!.Value == AutoMode.On ||
                                  (Mode.Value == AutoMode.Auto && !OtherModThere);

    /// <summary>
    /// For example, Auto while the other plugin is loaded shows "Auto (off)"; On and Off show the
    /// enum name.
    /// </summary>
    internal static string Shown => Mode!.Value != AutoMode.Auto ? Mode.Value.ToString()
        : Active ? "Auto (on)" : "Auto (off)";

    // The built-in containers and their default sizes.
    internal static readonly (string Prefab, string Name, string Short, string Default)[] Defaults =
    {
        ("piece_chest_private", "Personal chest", "Personal", "6x3"),
        ("piece_chest_wood", "Wood chest", "Wood", "8x3"),
        ("piece_chest", "Reinforced (iron) chest", "Iron", "8x4"),
        ("piece_chest_blackmetal", "Black metal chest", "Black metal", "8x6"),
        ("piece_chest_warderobe", "Wardrobe", "Wardrobe", ""),
        ("piece_chest_grausten", "Grausten chest", "Grausten", ""),
        ("Karve", "Karve storage", "Karve", "4x2"),
        ("VikingShip", "Longship storage", "Longship", "8x4"),
        ("Cart", "Cart", "Cart", "8x4")
    };

    /// <summary>
    /// Prefab name to its size entry, case-insensitive, filled by Apply from Defaults. SizeShown
    /// and Step index it directly, so their prefab must be one of those rows.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntry<string>> Known =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Parsed form of Custom, rebuilt by Size only when the raw string in _customSrc no longer
    /// matches.
    /// </summary>
    private static readonly Dictionary<string, string> _custom = new(StringComparer.OrdinalIgnoreCase);
    private static string? _customSrc;

    /// <summary>
    /// Looks up the registered prefab's Container, including inactive children. It returns false
    /// with 0x0 when there is no scene yet, no such prefab, no Container, or any exception.
    /// </summary>
    internal static bool GameSize(string prefab, out int w, out int h)
    {
        w = h = 0;
        try
        {
            GameObject? p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Container? c = p != null ? p.GetComponentInChildren<Container>(true) : null;
            if (c == null) return false;
            w = c.m_width;
            h = c.m_height;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The chest's current size for the GUI - the configured value, else the game's own
    /// ('-' when the game has no such container at all).</summary>
    internal static string SizeShown(string prefab, bool columns)
    {
        // A configured value wins, already clamped by Parse. Otherwise the game's size is shown in
        // grey, so an empty entry for an 8x4 chest shows a grey 8 for columns.
        if (Parse(Known[prefab].Value, out int w, out int h)) return (columns ? w : h).ToString();
        if (GameSize(prefab, out w, out h)) return $"<color=#8a8a8a>{(columns ? w : h)}</color>";
        return "<color=#8a8a8a>-</color>";
    }

    /// <summary>One click in the GUI: grow (or shrink) by one. Starts from the game's own size, so a fresh
    /// chest grows from there instead of jumping to a made-up default - never below the game's size.</summary>
    internal static void Step(string prefab, bool columns, int d)
    {
        ConfigEntry<string> e = Known[prefab];
        int w, h;
        // When the game does not know the prefab, its size is treated as 1x1 so the lower clamp
        // below falls back to 1.
        bool had = GameSize(prefab, out int gw, out int gh);
        if (!had)
        {
            gw = 1;
            gh = 1;
        }

        // Starting point for an empty or unparsable entry: the game's size if known, else 4x2.
        if (!Parse(e.Value, out w, out h))
        {
            if (had)
            {
                w = gw;
                h = gh;
            }
            else
            {
                w = 4;
                h = 2;
            }
        }

        // Worked example: the entry is empty, the game size is 8x4, and one column is added
        // (d=+1). Then w=8, h=4, and w becomes Clamp(9, 8, 12)=9, so the result is "9x4". The caps
        // of 12 columns and 30 rows match Parse.
        if (columns) w = Mathf.Clamp(w + d, Mathf.Max(1, gw), 12);
        else h = Mathf.Clamp(h + d, Mathf.Max(1, gh), 30);
        e.Value = w + "x" + h;
    }

    /// <summary>The first time Eternal starts after the old container-size mod was removed, copy its sizes
    /// over (its own defaults left alone as "not customized") - once, after which the Eternal values rule.</summary>
    internal static void ImportFromOtherMod()
    {
        try
        {
            // Skips when Apply has not bound the flag, the import already ran, or the other plugin
            // is still loaded and sizing containers itself.
            if (OtherImported == null || OtherImported.Value || OtherModThere) return;
            string path = Path.Combine(Paths.ConfigPath, OtherSizesGuid + ".cfg");
            if (!File.Exists(path)) return;

            // v maps "section|key" to the written value. def maps the same key to the "# Default
            // value:" comment that precedes it, so untouched settings can be told apart from
            // customised ones.
            var v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var def = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string section = "";
            string? next = null;
            foreach (string line0 in File.ReadAllLines(path))
            {
                string line = line0.Trim();
                // The default comment sits above its setting, so it is held in next until the
                // following key line.
                if (line.StartsWith("# Default value:"))
                {
                    next = line.Substring("# Default value:".Length).Trim();
                    continue;
                }

                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    string key = section + "|" + line.Substring(0, eq).Trim();
                    v[key] = line.Substring(eq + 1).Trim();
                    if (next != null) def[key] = next;
                }

                // Cleared after every non-comment line, so a default never attaches to a later
                // setting.
                next = null;
            }

            // A general-section toggle counts as disabled only when it reads "Off" or "false"; a
            // missing key means enabled.
            bool off(string key)
            {
                return v.TryGetValue("1 - General|" + key, out string? s) &&
                       (s.Equals("Off", StringComparison.OrdinalIgnoreCase) ||
                        s.Equals("false", StringComparison.OrdinalIgnoreCase));
            }

            bool chestOn = !off("Chest Container Control");
            bool shipOn = !off("Ship Container Control");
            int n = 0;
            var log = new List<string>();

            // The old file stores rows and columns separately, while this mod stores "columns x
            // rows". A pair is skipped if either value is missing, not a positive integer, or the
            // prefab is not in Known.
            void copy(string prefab, string sec, string rowsKey, string colsKey)
            {
                if (!v.TryGetValue(sec + "|" + rowsKey, out string? rs) ||
                    !v.TryGetValue(sec + "|" + colsKey, out string? cs)) return;
                if (!int.TryParse(rs, out int rows) || !int.TryParse(cs, out int cols) || rows <= 0 || cols <= 0)
                    return;
                if (!Known.TryGetValue(prefab, out ConfigEntry<string> e)) return;
                // Both values equal to their recorded defaults means the user never changed them,
                // so the current entry is kept.
                bool unchanged = def.TryGetValue(sec + "|" + rowsKey, out string? dr) && dr == rs &&
                                 def.TryGetValue(sec + "|" + colsKey, out string? dc) && dc == cs;
                if (unchanged)
                {
                    log.Add(prefab + " kept Eternal's " + (string.IsNullOrEmpty(e.Value) ? "game size" : e.Value));
                    return;
                }

                // For example, rows=4 and cols=8 become "8x4".
                e.Value = cols + "x" + rows;
                n++;
                log.Add($"{prefab} {cols}x{rows} (copied)");
            }

            if (chestOn)
            {
                copy("piece_chest_private", "2 - Chests", "Personal Chest Rows", "Personal Chest Columns");
                copy("piece_chest_wood", "2 - Chests", "Wood Chest Rows", "Wood Chest Columns");
                copy("piece_chest", "2 - Chests", "Iron Chest Rows", "Iron Chest Columns");
                copy("piece_chest_blackmetal", "2 - Chests", "Blackmetal Chest Rows", "Blackmetal Chest Columns");
                copy("piece_chest_warderobe", "2 - Chests", "Wardrobe Rows", "Wardrobe Columns");
                copy("piece_chest_grausten", "2 - Chests", "Grausten Chest Rows", "Grausten Chest Columns");
            }

            if (shipOn)
            {
                copy("Karve", "3 - Ships", "Karve Rows", "Karve Columns");
                copy("VikingShip", "3 - Ships", "Longboat Rows", "Longboat Columns");
            }

            // The cart is copied whatever the chest and ship toggles say.
            copy("Cart", "4 - Carts", "Cart Rows", "Cart Columns");

            var custom = new List<string>();
            // The prefab list and size list are matched by position, and extra items on the longer
            // list are ignored. Each size is "rows:cols", so "5:8" next to prefab X adds "X=8x5".
            void pairs(string listKey, string sizesKey)
            {
                if (!v.TryGetValue(listKey, out string? prefabs) ||
                    !v.TryGetValue(sizesKey, out string? sizes)) return;
                string[] ps = prefabs.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                string[] ss = sizes.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                for (int i = 0; i < ps.Length && i < ss.Length; i++)
                {
                    string[] rc = ss[i].Split(':');
                    if (rc.Length != 2 || !int.TryParse(rc[0].Trim(), out int rows) ||
                        !int.TryParse(rc[1].Trim(), out int cols) || rows <= 0 || cols <= 0) continue;
                    custom.Add($"{ps[i]}={cols}x{rows}");
                    log.Add($"{ps[i]} {cols}x{rows}");
                }
            }

            if (chestOn) pairs("2 - Chests|Custom Chest List", "2 - Chests|Custom Chests Rows & Columns");
            if (shipOn) pairs("3 - Ships|Custom Ship List", "3 - Ships|Custom Ship Container Rows & Columns");
            if (custom.Count > 0)
            {
                // Keeps the existing Custom items whose prefab name is not being imported, then
                // appends the imported ones, so imported sizes replace same-named entries.
                IEnumerable<string> taken = (Custom!.Value ?? "").Split(',').Select(x => x.Trim())
                    .Where(x => x.Length > 0).Where(x => custom.All(c =>
                        !c.Split('=')[0].Equals(x.Split('=')[0].Trim(), StringComparison.OrdinalIgnoreCase)));
                Custom.Value = string.Join(", ", taken.Concat(custom).ToArray());
                n += custom.Count;
            }

            // Set even when nothing was copied, so the file is read only once. An exception skips
            // this line, so the import is retried on the next start.
            OtherImported.Value = true;
            BrareViaPlugin.Log.LogInfo(n > 0
                ? $"ChestSizes: copied {n} size(s) from the old container-size config: {string.Join(", ", log.ToArray())}."
                : "ChestSizes: the old container-size config had no sizes to copy.");
        }
        catch (Exception ex)
        {
            BrareViaPlugin.Log.LogWarning("ChestSizes: reading the old container-size config failed: " +
                                                 ex.Message);
        }
    }

    // 'NN x MM' or 'NNxMM' (also with ×), e.g. "8x4".
    private static bool Parse(string? s, out int w, out int h)
    {
        // Accepts "8x4", "8 X 4" or "8×4". Anything that does not split into exactly two integers
        // fails. Results are clamped, so "20x40" gives 12x30 and "0x4" gives 1x4.
        w = h = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        string[] parts = s!.ToLowerInvariant().Replace('×', 'x').Split('x');
        if (parts.Length != 2 || !int.TryParse(parts[0].Trim(), out w) || !int.TryParse(parts[1].Trim(), out h))
            return false;
        w = Mathf.Clamp(w, 1, 12);
        h = Mathf.Clamp(h, 1, 30);
        return true;
    }

    public static void Apply(Harmony h)
    {
        ConfigFile cfg = BrareViaPlugin.Instance.Config;
        Mode = cfg.Bind("Window", "Mode", AutoMode.Auto,
            EternalLocalization.ConfigText(
                "Bigger chests, ships and carts. Auto: on, unless another container-size mod is installed (it does the same job)."));
        // An empty default, as for the wardrobe, means "use the game's size", because Parse fails
        // on it.
        foreach ((string prefab, string name, _, string def) in Defaults)
            Known[prefab] = cfg.Bind("Window", prefab, def,
                name + ": columns x rows, e.g. 8x4. Empty: the game's size. Never smaller than the game's size. Lowering it below a size you used before can lose items in the cut-off slots.");
        OtherImported = cfg.Bind("Window", "ImportedFromOtherMod", false,
            EternalLocalization.ConfigText(
                "Set once Eternal has copied your sizes from another container-size mod's config after you removed that mod. Set to false to copy them again."));
        Custom = cfg.Bind("Window", "Custom", "",
            EternalLocalization.ConfigText(
                "Other containers (other mods' chests, ships): prefab=columns x rows, separated by commas. Example: piece_chest_iron_mod=8x5, VikingShip_Ashlands=8x5"));
        // Priority.First makes this prefix set the final width and height before the Vault prefix
        // below sees the container.
        h.SafePatch(AccessTools.Method(typeof(Container), "Awake"),
            new HarmonyMethod(typeof(ChestSizes), nameof(AwakePrefix)) { priority = Priority.First });
        // The per-container expansion prefix runs after the size prefix above.
        h.SafePatch(AccessTools.Method(typeof(Container), "Awake"),
            new HarmonyMethod(typeof(Vault), nameof(Vault.ExpandAwakePrefix)) { priority = Priority.Normal });
    }

    /// <summary>
    /// Raises the caller's width and height to the configured size, never lowering them. It leaves
    /// them as they are when Mode is unbound, the feature is inactive, the prefab is empty, or no
    /// size is configured.
    /// </summary>
    internal static void Effective(string? prefab, ref int w, ref int h)
    {
        if (Mode == null || !Active || string.IsNullOrEmpty(prefab)) return;
        if (Size(prefab!, out int cw, out int ch))
        {
            w = Mathf.Max(w, cw);
            h = Mathf.Max(h, ch);
        }
    }

    /// <summary>
    /// Any error is logged rather than thrown, so the game's own Awake still runs.
    /// </summary>
    private static void AwakePrefix(Container __instance)
    {
        try
        {
            if (!Active || __instance == null) return;
            ZNetView? view = __instance.GetComponentInParent<ZNetView>();
            // The name is taken from the ZNetView's object when there is one, because the
            // Container can sit on a child of the networked object.
            string prefab = Utils.GetPrefabName(view != null ? view.gameObject : __instance.gameObject);
            if (Size(prefab, out int w, out int h))
            {
                // Max means a configured size smaller than the prefab's own never shrinks the
                // container.
                __instance.m_width = Mathf.Max(__instance.m_width, w);
                __instance.m_height = Mathf.Max(__instance.m_height, h);
            }
        }
        catch (Exception ex)
        {
            BrareViaPlugin.Log.LogWarning("ChestSizes: " + ex.Message);
        }
    }

    /// <summary>
    /// Built-in prefabs are answered only from their own entries, so a Custom item with the same
    /// name is never consulted for them.
    /// </summary>
    private static bool Size(string prefab, out int w, out int h)
    {
        w = h = 0;
        if (Known.TryGetValue(prefab, out ConfigEntry<string>? size))
            return Parse(size.Value, out w, out h);
        // String inequality here compares content, so re-parsing happens only after the Custom
        // text actually changes.
        if (_customSrc != Custom!.Value)
        {
            _customSrc = Custom.Value;
            _custom.Clear();
            foreach (string item in (Custom.Value ?? "").Split(','))
            {
                int eq = item.IndexOf('=');
                // Items without '=', or starting with it, are skipped, and a later duplicate name
                // overwrites an earlier one. The value is left untrimmed because Parse trims each
                // part.
                if (eq > 0) _custom[item.Substring(0, eq).Trim()] = item.Substring(eq + 1);
            }
        }

        return _custom.TryGetValue(prefab, out string? s) && Parse(s, out w, out h);
    }
}
