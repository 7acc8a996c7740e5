using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia;

// The Stone of Sveigoir asks which cave to walk to. The choice UI is built the first time it
// is needed. Any failure passes the first offered cave, and pressing Esc passes nothing
// (nothing is entered).
internal sealed class DungeonChoiceUI : MonoBehaviour
{
    private static DungeonChoiceUI _inst;
    private CanvasGroup _group;
    private Transform _buttonRoot;
    private System.Action<string> _onChosen;
    private bool _open;
    private Font _font;
    private RectTransform _box;
    private RectTransform _title;

    // What a cave looks like and what it takes to open one: the boss whose world-key opens
    // it (blank for a cave anyone can reach).
    private static readonly Dictionary<string, (string label, string key)> Info =
        new Dictionary<string, (string, string)>(System.StringComparer.OrdinalIgnoreCase)
    {
        { "Crypt4",                          ("Forest Crypt", null) },
        { "TrollCave02",                     ("Troll Cave", null) },
        { "TrollCave",                       ("Troll Cave", null) },
        { "SunkenCrypt4",                    ("Sunken Crypt", "defeated_gdking") },
        { "MountainCave02",                  ("Frost Cave", "defeated_bonemass") },
        { "Mistlands_DvergrTownEntrance1",   ("Infested Mine", "defeated_goblinking") },
        { "Mistlands_DvergrTownEntrance2",   ("Infested Mine", "defeated_goblinking") },
        { "MorgenHole1",                     ("Putrid Hole", "defeated_queen") },
        { "MorgenHole2",                     ("Putrid Hole", "defeated_queen") },
        { "MorgenHole3",                     ("Putrid Hole", "defeated_queen") },
        { "PlaceofMystery3",                 ("Tomb of Lord Reto", "defeated_queen") },
        { "TheHole01",                       ("Winding Tunnels", "defeated_fader") },
        { "MorkBorg",                        ("Mörkhalla", "defeated_fader") },
        { "CaveDungeon",                     ("Cave Dungeon", "defeated_bonemass") },
        { "TimedCave",                       ("Timed Cave", "defeated_bonemass") },
    };

    // A boss's name, for saying what has to be beaten first. The key stays the source of truth.
    private static readonly Dictionary<string, string> BossNames =
        new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
    {
        { "defeated_eikthyr", "Eikthyr" }, { "defeated_gdking", "The Elder" }, { "defeated_bonemass", "Bonemass" },
        { "defeated_dragon", "Moder" },    { "defeated_goblinking", "Yagluth" }, { "defeated_queen", "The Queen" },
        { "defeated_fader", "Fader" },
    };

    // Is any of the configured Kall keys held?
    public static bool KallDefeated()
    {
        try
        {
            if (BrareViaPlugin.KallKeys == null) return false;
            // The setting is a comma-separated list; holding any one key is enough. A missing
            // setting or any exception gives false.
            foreach (string k in BrareViaPlugin.KallKeys.Value.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
                if (k.Trim().Length > 0 && HasKey(k.Trim())) return true;
        }
        catch { }
        return false;
    }

    public static bool IsOpen { get { return _inst != null && _inst._open; } }

    // The caves offered by the Stone of Sveigoir. Order: every cave this plugin knows how to
    // build first, then the configured list. Deduplicated by friendly name, so a second
    // entrance to an already listed cave does not show up twice.
    private static List<string> ConfiguredLocations()
    {
        var names = new List<string>();
        var labels = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        System.Action<string> add = n =>
        {
            n = (n ?? "").Trim();
            if (n.Length == 0) return;
            // DeepNorthSky is never offered, whether it comes from Info or from the config.
            if (string.Equals(n, "DeepNorthSky", System.StringComparison.OrdinalIgnoreCase)) return;
            // This skip also applies when TrollCave is only in the config. TrollCave02 shows as
            // "Troll Cave" instead.
            if (string.Equals(n, "TrollCave", System.StringComparison.OrdinalIgnoreCase)) return; // an extra entrance to the same cave
            // The first name with a given label wins, so MorgenHole2 and MorgenHole3 are dropped
            // after MorgenHole1. Names not in Info are their own label and only collapse on an
            // exact repeat, ignoring case.
            if (!labels.Add(FriendlyName(n))) return;
            names.Add(n);
        };
        foreach (string k in Info.Keys) add(k);
        foreach (string n in BrareViaPlugin.DungeonLocations.Value.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries)) add(n);
        return names;
    }

    // The boss whose world-key a cave needs before it can be walked to (null = no key needed).
    private static string RequiredKey(string loc)
    {
        (string label, string key) info;
        return Info.TryGetValue(loc, out info) ? info.key : null;
    }

    private static bool IsUnlocked(string loc)
    {
        string key = RequiredKey(loc);
        // A null or empty key means the cave is open to anyone.
        return string.IsNullOrEmpty(key) || HasKey(key);
    }

    // The caves whose key is held or that need none.
    public static List<string> GetUnlockedLocations()
    {
        return ConfiguredLocations().Where(IsUnlocked).ToList();
    }

    // Any cave that still needs a key.
    public static bool HasLockedEntries()
    {
        return ConfiguredLocations().Any(l => !IsUnlocked(l));
    }

    private static bool HasKey(string key)
    {
        try
        {
            // Without a ZoneSystem no key counts as held, so every cave that needs one stays
            // locked. An exception counts as not held too.
            if (ZoneSystem.instance == null) return false;
            // Personal, like a boss altar: the fight and the key are the player's own, not
            // the whole server's.
            return BiomeLock.Personal(() => ZoneSystem.instance.GetGlobalKey(key));
        }
        catch { return false; }
    }

    // Every cave this plugin knows how to build (names from Info).
    public static IEnumerable<string> KnownLocations()
    {
        return Info.Keys;
    }

    public static string FriendlyName(string loc)
    {
        (string label, string key) info;
        return Info.TryGetValue(loc, out info) ? info.label : loc;
    }

    public static void Show(List<string> options, System.Action<string> onChosen, bool odinEntry = false)
    {
        // An empty list answers null at once, the same as Esc.
        if (options == null || options.Count == 0) { if (onChosen != null) onChosen(null); return; }
        try
        {
            if (_inst == null) _inst = Build();
            // If the UI could not be built, the first option is taken without asking.
            if (_inst == null) { if (onChosen != null) onChosen(options[0]); return; }
            // A callback from a choice that is still open is replaced without being called.
            _inst._onChosen = onChosen;
            _inst.Populate(options, odinEntry);
            _inst._open = true;
            _inst._group.alpha = 1f;
            _inst._group.blocksRaycasts = true;
            _inst._group.interactable = true;
            // Buttons need an EventSystem to get clicks; one is made if the scene has none and
            // kept across scene loads.
            if (UnityEngine.EventSystems.EventSystem.current == null)
            {
                var es = new GameObject("EndlessChoiceEventSystem");
                es.AddComponent<UnityEngine.EventSystems.EventSystem>();
                es.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
                Object.DontDestroyOnLoad(es);
            }
        }
        catch (System.Exception e)
        {
            BrareViaPlugin.Log.LogWarning("Dungeon choice UI failed: " + e.Message);
            if (onChosen != null) onChosen(options[0]);
        }
    }

    public static void Hide()
    {
        if (_inst == null) return;
        _inst._open = false;
        _inst._group.alpha = 0f;
        _inst._group.blocksRaycasts = false;
        _inst._group.interactable = false;
        _inst._onChosen = null;
    }

    private void Choose(string loc)
    {
        // Taken before Hide because Hide clears _onChosen. The callback runs after hiding, so it
        // may open a new choice.
        System.Action<string> cb = _onChosen;
        Hide();
        if (cb != null) cb(loc);
    }

    private void Update()
    {
        if (!_open) return;
        // Esc is checked before the number keys and wins if both are pressed in the same frame.
        if (Input.GetKeyDown(KeyCode.Escape)) { Choose(null); return; }
        // Number keys pick a cave without the mouse.
        foreach (var h in _hotkeys)
            if (Input.GetKeyDown(h.Item1)) { Choose(h.Item2); return; }
    }

    // Hotkeys: 1..9 pick a cave while the choice is open (no button press needed anywhere on the screen).
    private readonly List<(KeyCode key, string loc)> _hotkeys = new List<(KeyCode key, string loc)>();

    private sealed class Entry { public string Loc; public string Label; public bool Locked; public string Needs; }

    private void Populate(List<string> unlocked, bool odinEntry)
    {
        if (_title != null)
        {
            var t = _title.GetComponent<Text>();
            // Replaces the title text set in Build.
            if (t != null) t.text = EternalLocalization.T("dungeon.choose_endless", "Stone of Sveigoir: choose a dungeon");
        }
        for (int i = _buttonRoot.childCount - 1; i >= 0; i--) Destroy(_buttonRoot.GetChild(i).gameObject);
        _hotkeys.Clear();
        var entries = new List<Entry>();
        // The Odin entry offers every cave but the Cave Dungeon and the Timed Cave; the other
        // entry offers only those two.
        foreach (string l in ConfiguredLocations().Where(l => odinEntry ? !string.Equals(l, "CaveDungeon", System.StringComparison.OrdinalIgnoreCase) && !string.Equals(l, "TimedCave", System.StringComparison.OrdinalIgnoreCase) : string.Equals(l, "CaveDungeon", System.StringComparison.OrdinalIgnoreCase) || string.Equals(l, "TimedCave", System.StringComparison.OrdinalIgnoreCase)))
        {
            string name = FriendlyName(l);
            if (IsUnlocked(l))
            {
                entries.Add(new Entry { Loc = l, Label = name });
            }
            else
            {
                string key = RequiredKey(l), boss;
                // Shows the boss name when known, otherwise the raw key.
                string need = key != null && BossNames.TryGetValue(key, out boss) ? boss : key;
                entries.Add(new Entry { Loc = l, Label = name, Locked = true, Needs = need });
            }
        }
        // Up to 6 rows per column. For example, 8 entries give 2 columns and 6 rows, so panelW =
        // 2*440 + 24 = 904 and topY = 180.
        int cols = Mathf.Max(1, Mathf.CeilToInt(entries.Count / 6f));
        int rows = Mathf.Min(6, entries.Count);
        float panelW = cols * 440f + (cols - 1) * 24f;
        float topY = rows * 60f * 0.5f;
        int n = 0;
        for (int i = 0; i < entries.Count; i++)
        {
            Entry entry = entries[i];
            int col = i / 6, row = i % 6;
            // Columns are 464 apart (440 button + 24 gap), and the first centre is 220 in from the
            // left edge. Rows are 60 apart, and the first centre is 25 below topY.
            Vector2 pos = new Vector2(-panelW * 0.5f + 220f + col * 464f, topY - 25f - row * 60f);
            string label;
            if (entry.Locked)
            {
                label = entry.Label + "  <size=17><color=#c08080>(defeat " + entry.Needs + ")</color></size>";
            }
            else
            {
                // n counts only open caves, so numbers skip locked lines. Only the first nine open
                // caves get a number and a hotkey.
                n++;
                // Bright number, nothing around it: this is the only thing on the line that is
                // a key to press.
                label = (n <= 9 ? "<color=#ffc66b>" + n + "</color>   " : "") + entry.Label;
                // Relies on Alpha1 to Alpha9 being consecutive KeyCode values: n = 3 gives Alpha3.
                if (n <= 9) _hotkeys.Add(((KeyCode)((int)KeyCode.Alpha1 + n - 1), entry.Loc));
            }
            string chosen = entry.Loc;
            MakeButton(label, pos, new Vector2(440f, 50f),
                entry.Locked ? new Color(0.1f, 0.075f, 0.05f, 0.9f) : new Color(0.2f, 0.13f, 0.07f, 0.96f),
                entry.Locked ? new Color(0.55f, 0.5f, 0.44f) : new Color(1f, 0.94f, 0.84f),
                entry.Locked ? (System.Action)null : () => Choose(chosen), i * 7 + 3);
        }
        // The Cancel button sits 34 below the last row's band. With 6 rows that is 180 - 360 - 34
        // = -214.
        float cancelY = topY - rows * 60f - 34f;
        MakeButton("Cancel  <size=16><color=#a0b4d0>(Esc)</color></size>", new Vector2(0f, cancelY), new Vector2(440f, 44f),
            new Color(0.22f, 0.08f, 0.05f, 0.96f), new Color(1f, 0.82f, 0.7f), () => Choose(null), 97);
        // The box and the title are siblings of the button root, not its children, so the root's
        // own offset is added to their positions.
        float rootY = ((RectTransform)_buttonRoot).anchoredPosition.y;
        // The panel reaches up over the title and down past Cancel. With 6 rows the top is 310,
        // the bottom -282, the height 592 and the centre 14 above the root.
        float panelTop = topY + 46f + 84f;
        float panelBottom = cancelY - 22f - 46f;
        if (_box != null)
        {
            // 92 is added as side margin, and the width is at least one button wide.
            _box.sizeDelta = new Vector2(Mathf.Max(panelW, 440f) + 92f, panelTop - panelBottom);
            _box.anchoredPosition = new Vector2(0f, rootY + (panelTop + panelBottom) * 0.5f);
        }
        if (_title != null) _title.anchoredPosition = new Vector2(0f, rootY + topY + 23f + 42f);
        if (_box != null)
        {
            // The frame is drawn when the Borders setting is missing or on.
            if (InventoryLook.Borders == null || InventoryLook.Borders.Value) VikingStyle.AddFrame(_box, 22f, 8f, 11, InventoryLook.Carve());
            else VikingStyle.RemoveFrame(_box);
        }
    }

    // Buttons of this window, in the VikingStyle look.
    private void MakeButton(string label, Vector2 pos, Vector2 size, Color bg, Color fg, System.Action onClick, int seed)
    {
        bool enabled = onClick != null;
        var bgo = new GameObject("Btn", typeof(RectTransform), typeof(Image), typeof(Button));
        bgo.transform.SetParent(_buttonRoot, false);
        var img = bgo.GetComponent<Image>();
        var rt = bgo.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        var tgo = new GameObject("Text", typeof(RectTransform), typeof(Text));
        tgo.transform.SetParent(bgo.transform, false);
        var txt = tgo.GetComponent<Text>();
        txt.font = _font;
        txt.fontSize = 24;
        txt.supportRichText = true;
        txt.alignment = TextAnchor.MiddleCenter;
        txt.text = label;
        txt.raycastTarget = false;
        // A label still too wide for its button shrinks to fit, never spills out.
        txt.horizontalOverflow = HorizontalWrapMode.Wrap;
        txt.resizeTextForBestFit = true;
        txt.resizeTextMinSize = 14;
        txt.resizeTextMaxSize = 24;
        var tr = txt.rectTransform;
        tr.anchorMin = Vector2.zero;
        tr.anchorMax = Vector2.one;
        tr.offsetMin = tr.offsetMax = Vector2.zero;
        var btn = bgo.GetComponent<Button>();
        btn.targetGraphic = img;
        // Brown runes for the buttons of this window only.
        VikingStyle.BrownRunes = true;
        try { VikingStyle.StyleButton(btn, txt, bg, fg, 3, seed, enabled); }
        finally { VikingStyle.BrownRunes = false; }
        // A locked cave gets a button that cannot be clicked and has no listener.
        if (!enabled) { btn.interactable = false; return; }
        btn.onClick.AddListener(() => onClick());
    }

    private static DungeonChoiceUI Build()
    {
        var go = new GameObject("EndlessDungeonChoice");
        Object.DontDestroyOnLoad(go);
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sort order puts this canvas above overlay canvases with a lower order.
        canvas.sortingOrder = 32100;
        go.AddComponent<GraphicRaycaster>();
        var scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // Scales against width and height equally, so the layout numbers above are in 1920x1080
        // units.
        scaler.matchWidthOrHeight = 0.5f;

        var ui = go.AddComponent<DungeonChoiceUI>();
        var theFont = VikingStyle.Font();
        ui._font = theFont;
        ui._group = go.AddComponent<CanvasGroup>();
        // Built hidden; Show turns the group on.
        ui._group.alpha = 0f;
        ui._group.interactable = false;
        ui._group.blocksRaycasts = false;

        // The screen behind is darkened.
        var dim = new GameObject("Dim", typeof(RectTransform), typeof(Image));
        dim.transform.SetParent(go.transform, false);
        var dimImg = dim.GetComponent<Image>();
        // The dim image still catches raycasts, so while the group blocks raycasts, clicks never
        // reach what is behind.
        dimImg.color = new Color(0f, 0f, 0f, 0.72f);
        var dimRt = dimImg.rectTransform;
        dimRt.anchorMin = Vector2.zero;
        dimRt.anchorMax = Vector2.one;
        dimRt.offsetMin = dimRt.offsetMax = Vector2.zero;

        // The brown panel behind the buttons.
        var box = new GameObject("Box", typeof(RectTransform), typeof(Image), typeof(Outline));
        box.transform.SetParent(go.transform, false);
        var boxImg = box.GetComponent<Image>();
        // The panel takes its brown from the inventory's.
        boxImg.color = InventoryLook.InventoryBrown();
        // The box does not catch clicks; the dim layer already does.
        boxImg.raycastTarget = false;
        var boxOutline = box.GetComponent<Outline>();
        boxOutline.effectColor = new Color(0.08f, 0.05f, 0.03f, 1f);
        boxOutline.effectDistance = new Vector2(2f, -2f);
        ui._box = boxImg.rectTransform;
        box.AddComponent<InventoryLook.FollowBrown>();
        ui._box.anchorMin = ui._box.anchorMax = new Vector2(0.5f, 0.5f);

        var title = new GameObject("Title", typeof(RectTransform), typeof(Text));
        title.transform.SetParent(go.transform, false);
        var titleText = title.GetComponent<Text>();
        titleText.font = theFont;
        titleText.fontSize = 34;
        titleText.alignment = TextAnchor.MiddleCenter;
        titleText.color = new Color(1f, 0.9f, 0.72f);
        var tshadow = title.AddComponent<Outline>();
        tshadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
        tshadow.effectDistance = new Vector2(2f, -2f);
        titleText.text = EternalLocalization.T("dungeon.choose_cave", "Stone of Sveigoir: choose a cave");
        titleText.raycastTarget = false;
        var titleRt = titleText.rectTransform;
        ui._title = titleRt;
        titleRt.anchorMin = new Vector2(0.5f, 0.5f); titleRt.anchorMax = new Vector2(0.5f, 0.5f);
        titleRt.sizeDelta = new Vector2(700, 50);
        titleRt.anchoredPosition = new Vector2(0, 270);

        var br = new GameObject("Buttons", typeof(RectTransform));
        br.transform.SetParent(go.transform, false);
        var brRt = br.GetComponent<RectTransform>();
        brRt.anchorMin = brRt.anchorMax = new Vector2(0.5f, 0.5f);
        brRt.sizeDelta = new Vector2(1000, 500);
        brRt.anchoredPosition = new Vector2(0, 20);
        ui._buttonRoot = br.transform;
        return ui;
    }
}
