/*
 * Patches InventoryGui.Update with a postfix that, on each frame the inventory is visible, checks
 * whether the local player's crafting station is a Mountain Forge and shows or hides one cloned
 * tab to match. The tab is built lazily on the first such frame. Building finds the visible
 * UPGRADE button, clones it into the same parent, offsets it by one tab width, relabels it and
 * rewires its click handlers. Labels are read and written through both UnityEngine.UI.Text and
 * TextMeshPro, with the TextMeshPro type looked up once by reflection.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    /// <summary>
    /// Put the ANGELIC tab in the table's own tab strip, just right of the
    /// visible UPGRADE tab, while the player is at a Mountain Forge.
    /// ANGELIC is a clone of the UPGRADE tab's button used purely as an
    /// open trigger: clicking it opens OUR embedded Angelic UI in the
    /// crafting window. Failures are swallowed.
    /// </summary>
    internal static class AngelicForgeStationTabs
    {
        /// <summary>
        /// Besides naming the clone, this name is skipped when searching buttons by label, so the
        /// search never returns our own tab.
        /// </summary>
        private const string TabName = "Eternal_AngelicTab";
        /// <summary>
        /// These reflected private fields can be null, and each use checks for that before calling
        /// GetValue.
        /// </summary>
        private static readonly FieldInfo TabUpgrade =
            AccessTools.Field(typeof(InventoryGui), "m_tabUpgrade");
        private static readonly FieldInfo TabCraft =
            AccessTools.Field(typeof(InventoryGui), "m_tabCraft");
        private static readonly FieldInfo CraftingPanel =
            AccessTools.Field(typeof(InventoryGui), "m_craftingPanel");

        /// <summary>
        /// Unity's overloaded == treats a destroyed object as null, so if the clone is destroyed
        /// the next forge frame builds a new one.
        /// </summary>
        private static GameObject _tab;
        /// <summary>
        /// Shared by the exception path and the missing-UPGRADE path, so only the first of either
        /// warning is ever logged.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// Used only to log a station once when it changes; a null station does not reset it, so
        /// returning to the same station logs nothing.
        /// </summary>
        private static CraftingStation _lastStation;
        /// <summary>
        /// Earliest unscaled time at which Build may try again.
        /// </summary>
        private static float _nextTry;

        /// <summary>
        /// If InventoryGui.Update cannot be found, this logs and returns without installing any
        /// hook.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            MethodInfo uiUpdate = AccessTools.Method(typeof(InventoryGui), "Update");
            if (uiUpdate == null)
            {
                BrareViaPlugin.Log.LogWarning(
                    "AngelicForgeStationTabs: InventoryGui.Update not found; no Angelic tab.");
                return;
            }
            h.SafePatch(uiUpdate,
                postfix: new HarmonyMethod(typeof(AngelicForgeStationTabs),
                    nameof(UpdatePostfix)));
            BrareViaPlugin.Log.LogInfo(
                "AngelicForgeStationTabs: Angelic tab hook installed " +
                "(Mountain Forge).");
        }

        private static bool AtMountainForge()
        {
            return AngelicUpgradeGate.IsMountainForge(
                Player.m_localPlayer != null
                    ? Player.m_localPlayer.GetCurrentCraftingStation()
                    : null);
        }

        private static void UpdatePostfix(InventoryGui __instance)
        {
            try
            {
                if (__instance == null || !InventoryGui.IsVisible())
                {
                    return;
                }
                // The station is fetched again below only for logging; the forge decision rests on
                // this value.
                bool mountain = AtMountainForge();
                CraftingStation cs = Player.m_localPlayer != null
                    ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
                if (cs != null && cs != _lastStation)
                {
                    _lastStation = cs;
                    BrareViaPlugin.Log.LogInfo(
                        "AngelicForgeStationTabs: station object='" +
                        cs.gameObject.name + "' name='" + cs.m_name +
                        "' mountainForge=" + mountain);
                }
                // Build can leave _tab null because it is throttled or no UPGRADE tab was found,
                // so _tab is checked again after the call.
                if (_tab == null)
                {
                    if (!mountain)
                    {
                        return;
                    }
                    Build(__instance);
                }
                if (_tab != null)
                {
                    _tab.SetActive(mountain);
                }
                // This runs on every visible frame away from a forge once the tab exists, so the
                // embedded UI cannot stay open off a Mountain Forge.
                if (!mountain)
                {
                    AngelicForgeUI.CloseEmbedded();
                }
            }
            catch (Exception ex)
            {
                if (!_warned)
                {
                    _warned = true;
                    BrareViaPlugin.Log.LogWarning(
                        "AngelicForgeStationTabs: " + ex.Message);
                }
            }
        }

        // ---- generic label get/set (Text or TextMeshPro via reflection) -
        private static Type _tmpType;
        private static PropertyInfo _tmpText;
        private static bool _tmpLooked;

        /// <summary>
        /// The lookup runs once; if TMPro.TMP_Text is not loaded, both cached values stay null and
        /// the TextMeshPro branches are skipped for good.
        /// </summary>
        private static void TmpInfo()
        {
            if (_tmpLooked)
            {
                return;
            }
            _tmpLooked = true;
            _tmpType = AccessTools.TypeByName("TMPro.TMP_Text");
            _tmpText = _tmpType != null
                ? AccessTools.Property(_tmpType, "text") : null;
        }

        /// <summary>
        /// Returns the first non-empty Text among active children, otherwise the first non-empty
        /// TextMeshPro text, otherwise null; inactive children are ignored.
        /// </summary>
        private static string LabelOf(Component c)
        {
            foreach (Text t in c.GetComponentsInChildren<Text>(false))
            {
                if (!string.IsNullOrEmpty(t.text))
                {
                    return t.text;
                }
            }
            TmpInfo();
            Type tt = _tmpType;
            PropertyInfo p = _tmpText;
            if (p != null)
            {
                foreach (Component x in c.GetComponentsInChildren(tt, false))
                {
                    string s = p.GetValue(x, null) as string;
                    if (!string.IsNullOrEmpty(s))
                    {
                        return s;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike LabelOf, this includes inactive children, so every label on the clone, hidden
        /// ones too, receives the text.
        /// </summary>
        private static void SetLabel(GameObject go, string text)
        {
            foreach (Text t in go.GetComponentsInChildren<Text>(true))
            {
                t.text = text;
            }
            TmpInfo();
            Type tt = _tmpType;
            PropertyInfo p = _tmpText;
            if (p != null)
            {
                foreach (Component x in go.GetComponentsInChildren(tt, true))
                {
                    p.SetValue(x, text, null);
                }
            }
        }

        /// <summary>
        /// Prefers the button in m_tabUpgrade when it is active; otherwise scans active buttons
        /// under the root canvas, or under the gui when there is no canvas, for a trimmed,
        /// case-insensitive "upgrade" label, so " Upgrade " matches.
        /// </summary>
        private static Button FindVisibleUpgradeTab(InventoryGui gui)
        {
            Button vanilla = TabUpgrade != null
                ? TabUpgrade.GetValue(gui) as Button : null;
            if (vanilla != null && vanilla.gameObject.activeInHierarchy)
            {
                return vanilla;
            }
            Canvas canvas = gui.GetComponentInParent<Canvas>();
            foreach (Button b in
                (canvas != null ? canvas.rootCanvas.transform : gui.transform)
                .GetComponentsInChildren<Button>(false))
            {
                if (b == null || !b.gameObject.activeInHierarchy ||
                    b.gameObject.name == TabName)
                {
                    continue;
                }
                string lab = LabelOf(b);
                if (lab != null &&
                    lab.Trim().Equals("upgrade",
                        StringComparison.OrdinalIgnoreCase))
                {
                    return b;
                }
            }
            return null;
        }

        private static void Build(InventoryGui gui)
        {
            // Limits attempts to one every half second of unscaled time; a failure at 10.0 allows
            // the next try at 10.5, so a missing tab does not trigger a canvas scan on every
            // frame.
            if (Time.unscaledTime < _nextTry)
            {
                return;
            }
            _nextTry = Time.unscaledTime + 0.5f;

            // The UPGRADE tab gives us a tab style/size to clone, and the
            // new tab is placed right beside it in the same row.
            Button upgradeTab = FindVisibleUpgradeTab(gui);
            if (upgradeTab == null)
            {
                if (!_warned)
                {
                    _warned = true;
                    BrareViaPlugin.Log.LogWarning(
                        "AngelicForgeStationTabs: no visible UPGRADE tab " +
                        "found in the crafting window; no Angelic tab (will " +
                        "keep looking).");
                }
                return;
            }

            // The host panel is m_craftingPanel when active, else the tab's grandparent, else its
            // parent if the grandparent is not a RectTransform.
            RectTransform panel = CraftingPanel != null
                ? CraftingPanel.GetValue(gui) as RectTransform : null;
            if (panel == null || !panel.gameObject.activeInHierarchy)
            {
                panel = (upgradeTab.transform.parent.parent as RectTransform) ??
                        (upgradeTab.transform.parent as RectTransform);
            }
            if (panel == null)
            {
                return;
            }

            // Passing false for worldPositionStays keeps the clone's local layout values, the same
            // as the original's, inside the shared parent.
            _tab = UnityEngine.Object.Instantiate(upgradeTab.gameObject,
                upgradeTab.transform.parent, false);
            _tab.name = TabName;
            RectTransform tabRt = _tab.GetComponent<RectTransform>();
            RectTransform upgradeRt = upgradeTab.GetComponent<RectTransform>();

            if (tabRt != null && upgradeRt != null)
            {
                // Places the clone one tab width plus 6 to the right: an UPGRADE tab at (120, 0)
                // with width 100 puts the clone at (226, 0).
                tabRt.anchoredPosition = upgradeRt.anchoredPosition +
                    new Vector2(upgradeRt.rect.width + 6f, 0f);
            }

            SetLabel(_tab, EternalLocalization.T("forge.angelic_tab", "ANGELIC"));

            // Trigger only: the cloned click handlers are replaced, so the
            // tab just opens the embedded Angelic UI; the vanilla tabs close it.
            Button tabBtn = _tab.GetComponent<Button>();
            // A fresh event drops every listener copied from the UPGRADE button, and interactable
            // is forced on in case the clone copied a disabled state.
            tabBtn.onClick = new Button.ButtonClickedEvent();
            tabBtn.interactable = true;
            // The lambda captures the panel chosen in this build, so later clicks always open into
            // that host.
            tabBtn.onClick.AddListener(() => AngelicForgeUI.OpenFromStationTab(panel));
            // Clicking the vanilla UPGRADE or craft tab closes the embedded Angelic UI, which
            // hands the window back to the game's own tabs.
            upgradeTab.onClick.AddListener(AngelicForgeUI.CloseEmbedded);
            Button craftTab = TabCraft != null
                ? TabCraft.GetValue(gui) as Button : null;
            if (craftTab != null)
            {
                craftTab.onClick.AddListener(AngelicForgeUI.CloseEmbedded);
            }

            BrareViaPlugin.Log.LogInfo(
                "AngelicForgeStationTabs: Angelic tab added beside '" +
                upgradeTab.gameObject.name + "' (host '" + panel.name + "').");
        }
    }
}
