/*
 * Enlarges portal pins and spreads overlapping pins into a ring every frame, and adds Shift +
 * right-click bulk removal with a one-step Ctrl + Z undo. A postfix on Minimap.UpdatePins changes
 * only the pin elements' scale and anchored positions. It records each pin's offset in _moved so
 * the next frame can subtract it and regroup from the base spot. A first-priority prefix on
 * OnMapRightClick takes over the right-click while Shift is held, needs a second click on the same
 * pin within four seconds, and stores what it removed. Tick must run every frame for GetKeyDown to
 * catch Ctrl + Z, and it re-adds the stored pins through a reflected AddPin.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrareVia;

// Icons on the maps: portal icons are larger (the base size is one setting), several
// icons on the same spot are spread out so each can be seen, and Shift + right-click
// (twice) removes every saved icon like the one clicked; Ctrl + Z puts them back.
// Only the drawn positions are changed; the stored pin positions stay as they are.
internal static class MapPins
{
    internal static ConfigEntry<float> PortalScale;
    internal static ConfigEntry<bool> Spread;
    internal static ConfigEntry<bool> ShiftRemove;

    /// <summary>
    /// Keyed by the pin object; an entry exists only while that pin is drawn away from its base
    /// spot.
    /// </summary>
    private static readonly Dictionary<Minimap.PinData, Moved> _moved = new();
    /// <summary>
    /// Shown is the anchored position written last frame; By is the offset that was added to the
    /// base spot to get it.
    /// </summary>
    private sealed class Moved { public Vector2 Shown, By; }
    private static readonly Vector3 One = Vector3.one;

    public static void Init(ConfigFile cfg)
    {
        PortalScale = cfg.Bind("DungeonMap", "PortalIconScale", 1.2f,
            new ConfigDescription(EternalLocalization.ConfigText("Size of the portal icons on the map (1 = the game's pin size)."), new AcceptableValueRange<float>(0.5f, 3f)));
        Spread = cfg.Bind("DungeonMap", "SpreadIcons", true,
            EternalLocalization.ConfigText("Icons on top of each other are spread out in a small ring so each can be seen."));
        ShiftRemove = cfg.Bind("DungeonMap", "ShiftRightClickRemovesAll", true,
            EternalLocalization.ConfigText("Shift + right-click an icon on the big map (twice) to remove every saved icon like it; Ctrl + Z puts them back."));
    }

    public static void Apply(Harmony h)
    {
        var up = AccessTools.Method(typeof(Minimap), "UpdatePins");
        if (up != null) h.SafePatch(up, null, new HarmonyMethod(typeof(MapPins).GetMethod(nameof(UpdatePinsPostfix))));
        else BrareViaPlugin.Log.LogWarning("Map icons: Minimap.UpdatePins not found; icons are not spread out.");

        var rc = AccessTools.Method(typeof(Minimap), "OnMapRightClick");
        if (rc != null) h.SafePatch(rc, new HarmonyMethod(typeof(MapPins).GetMethod(nameof(RightClickPrefix)))
                                             { priority = Priority.First });
    }

    /// <summary>
    /// Makes sure a failing postfix logs its warning once, not every frame.
    /// </summary>
    private static bool _told;

    private static List<Minimap.PinData> Pins(Minimap mm) => Fast.Field<List<Minimap.PinData>>(mm, "m_pins");
    private static RectTransform Element(Minimap.PinData p) => Fast.Field<RectTransform>(p, "m_uiElement");

    /// <summary>
    /// Any exception or a null mode counts as not large, so Tick simply does nothing.
    /// </summary>
    private static bool Large(Minimap mm)
    {
        try { return Fast.Field<object>(mm, "m_mode")?.ToString() == "Large"; }
        catch { return false; }
    }

    // After the pins are placed each frame: size the portal icons and spread the icons
    // that are on the same spot. Only this frame's positions are changed - the stored pin
    // positions and the saved map file are left alone.
    public static void UpdatePinsPostfix(Minimap __instance)
    {
        try
        {
            var pins = Pins(__instance);
            if (pins == null) return;
            // Same value as the setting's default, used while Init has not bound the setting.
            float portal = PortalScale != null ? PortalScale.Value : 1.2f;

            // Each pin's element and the position it is drawn at this frame. A pin that
            // is still where it was spread to last frame is taken back to its base spot.
            var shown = new List<(Minimap.PinData pin, RectTransform el, Vector2 at)>();
            foreach (var p in pins)
            {
                var el = p != null ? Element(p) : null;
                // A hidden pin loses its record, so an old offset is never subtracted from it once
                // it shows again.
                if (el == null || !el.gameObject.activeInHierarchy)
                {
                    if (p != null) _moved.Remove(p);
                    continue;
                }
                var want = PortalMap.IsPortalPin(p) ? new Vector3(portal, portal, 1f) : One;
                if (el.localScale != want) el.localScale = want;

                var at = el.anchoredPosition;
                // If the element is still where it was written (within 0.1 units), subtracting By
                // recovers its base. For example, Shown (100,56) and By (0,6) give a base of
                // (100,50). If the game has moved the element, the new position is taken as the
                // base.
                if (_moved.TryGetValue(p, out var moved))
                {
                    var drift = at - moved.Shown;
                    if (drift.sqrMagnitude < 0.01f) at -= moved.By;
                }
                shown.Add((p, el, at));
            }

            // Place with a zero offset puts each pin back on its base spot and drops its record.
            if (Spread == null || !Spread.Value || shown.Count < 2)
            {
                foreach (var (p, el, at) in shown) Place(p, el, at, Vector2.zero);
                return;
            }

            // Group the icons that are on the same spot.
            float iconSize = Mathf.Max(8f, shown[0].el.rect.width);
            float near = iconSize * 0.7f;
            var grid = new Dictionary<(int, int), List<int>>();
            for (int i = 0; i < shown.Count; i++)
            {
                var key = (Mathf.FloorToInt(shown[i].at.x / near), Mathf.FloorToInt(shown[i].at.y / near));
                if (!grid.TryGetValue(key, out var cell)) grid[key] = cell = new List<int>();
                cell.Add(i);
            }
            // Union-find with path halving; each pin starts as its own root.
            var parent = Enumerable.Range(0, shown.Count).ToArray();
            int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
            for (int i = 0; i < shown.Count; i++)
            {
                var (cx, cy) = (Mathf.FloorToInt(shown[i].at.x / near), Mathf.FloorToInt(shown[i].at.y / near));
                for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++)
                {
                    if (!grid.TryGetValue((cx + dx, cy + dy), out var cell)) continue;
                    foreach (int j in cell)
                    {
                        // Each pair is checked once, and no pin is paired with itself.
                        if (j <= i) continue;
                        var d = shown[j].at - shown[i].at;
                        // Grouping chains: if A is near B and B is near C, all three form one
                        // ring, even when A and C are far apart.
                        if (d.sqrMagnitude < near * near) parent[Find(i)] = Find(j);
                    }
                }
            }
            // Grouping by root gives one group per cluster of overlapping icons.
            foreach (var grp in Enumerable.Range(0, shown.Count).GroupBy(Find))
            {
                var members = grp.ToList();
                if (members.Count == 1)
                {
                    var (p, el, at) = shown[members[0]];
                    Place(p, el, at, Vector2.zero);
                    continue;
                }
                // Sorting by world x and then z keeps each icon in the same ring slot from frame
                // to frame, whatever the list order.
                members.Sort((a, b) =>
                {
                    var A = shown[a].pin.m_pos; var B = shown[b].pin.m_pos;
                    int c = A.x.CompareTo(B.x);
                    return c != 0 ? c : A.z.CompareTo(B.z);
                });
                // The ring is centred on the mean base position. The radius grows only past six
                // members: width 32 gives 17.6 for three icons and 35.2 for 24.
                var centre = Vector2.zero;
                foreach (int i in members) centre += shown[i].at;
                centre /= members.Count;
                float radius = iconSize * 0.55f * Mathf.Max(1f, Mathf.Sqrt(members.Count / 6f));
                for (int k = 0; k < members.Count; k++)
                {
                    // Counter-clockwise steps of 2π/n from straight up; four icons go top, left,
                    // bottom, right.
                    float a = Mathf.PI * 0.5f + k * Mathf.PI * 2f / members.Count;  // start at the top
                    var (p, el, at) = shown[members[k]];
                    var target = centre + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius;
                    // The offset is passed on instead of the target so that Place can record By
                    // for the next frame.
                    Place(p, el, at, target - at);
                }
            }
        }
        catch (Exception e)
        {
            if (!_told) { _told = true; BrareViaPlugin.Log.LogWarning($"Map icons: {e.Message}"); }
        }
    }

    // Puts one pin where it should be, or back where it really is.
    // baseAt is where the pin is stored; by is how far the spreading moved it.
    private static void Place(Minimap.PinData p, RectTransform el, Vector2 baseAt, Vector2 by)
    {
        var wantAt = baseAt + by;
        // Writes only on a real change (more than 0.01 units), so the layout is not marked dirty
        // every frame.
        if ((el.anchoredPosition - wantAt).sqrMagnitude > 0.0001f) el.anchoredPosition = wantAt;
        if (by == Vector2.zero) _moved.Remove(p);
        else
        {
            if (!_moved.TryGetValue(p, out var m)) _moved[p] = m = new Moved();
            m.Shown = wantAt; m.By = by;
        }
    }

    // Where a pin element is on the screen right now (the map coordinates are UI
    // coordinates), and how big it is there.
    internal static bool ScreenPos(Minimap.PinData p, out Vector2 screen, out float radius)
    {
        // The outputs stay zero whenever the method returns false.
        screen = default; radius = 0;
        var el = p != null ? Element(p) : null;
        if (el == null || !el.gameObject.activeInHierarchy) return false;
        var canvas = el.GetComponentInParent<Canvas>();
        // For a screen-space overlay canvas the camera must be null when converting to screen
        // points.
        var cam = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.rootCanvas.worldCamera : null;
        var corners = new Vector3[4];
        el.GetWorldCorners(corners);
        // Corner 0 is bottom-left and corner 2 is top-right, so their midpoint is the centre; the
        // radius is half the width, at least 6 pixels.
        var a = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
        var b = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
        screen = (a + b) * 0.5f;
        radius = Mathf.Max(6f, Mathf.Abs(b.x - a.x) * 0.5f);
        return true;
    }

    // ----- Shift + right-click removes the pin and every icon it is like ---------------
    private static Minimap.PinData _asked;
    /// <summary>
    /// Starting at −10 means the first click can never count as a confirmation.
    /// </summary>
    private static float _askedAt = -10f;
    /// <summary>
    /// Holds a single undo step; a new removal replaces it.
    /// </summary>
    private static List<(Vector3 pos, Minimap.PinType type, string name, bool check)> _undo;
    private static MethodInfo _addPin;

    /// <summary>
    /// Whenever the feature is on and Shift is held, it returns false, so the game's own
    /// right-click never runs, even when no icon is hit.
    /// </summary>
    public static bool RightClickPrefix(Minimap __instance)
    {
        if (ShiftRemove == null || !ShiftRemove.Value) return true;
        if (!(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))) return true;
        try
        {
            var pin = Under(__instance, Input.mousePosition);
            var me = Player.m_localPlayer;
            if (pin == null) { me?.Message(MessageHud.MessageType.Center, "No icon there."); return false; }
            var rest = Like(__instance, pin);
            if (rest.Count == 0) { me?.Message(MessageHud.MessageType.Center, "That icon is not a saved one; it cannot be removed."); return false; }
            // A different pin, or a gap of more than four unscaled seconds, arms the removal again
            // instead of performing it.
            if (!ReferenceEquals(_asked, pin) || Time.unscaledTime - _askedAt > 4f)
            {
                _asked = pin; _askedAt = Time.unscaledTime;
                me?.Message(MessageHud.MessageType.Center, string.Format("Shift + right-click again to remove all {0} icon(s) like this one", rest.Count));
                return false;
            }
            _asked = null;

            // The snapshot is taken before RemovePin, because only these fields are needed to
            // re-add the pins.
            _undo = rest.Select(x => (x.m_pos, x.m_type, x.m_name, x.m_checked)).ToList();
            foreach (var p in rest) __instance.RemovePin(p);
            me?.Message(MessageHud.MessageType.Center, string.Format("Removed {0} icon(s). Ctrl + Z puts them back.", rest.Count));
            BrareViaPlugin.Log.LogInfo($"Map icons: removed {rest.Count} icon(s) of kind {pin.m_type} ('{pin.m_icon?.name}', e.g. '{pin.m_name}').");
        }
        catch (Exception e) { BrareViaPlugin.Log.LogWarning($"Map icons: {e.Message}"); }
        return false;
    }

    /// <summary>
    /// Picks the pin whose centre is nearest the mouse within 1.2 times its radius; on a tie the
    /// earlier pin in the list wins.
    /// </summary>
    private static Minimap.PinData Under(Minimap mm, Vector2 mouse)
    {
        Minimap.PinData best = null; float bestD = float.MaxValue;
        var pins = Pins(mm);
        if (pins == null) return null;
        foreach (var p in pins)
        {
            if (!ScreenPos(p, out var sc, out var r)) continue;
            float d = (sc - mouse).magnitude;
            if (d <= r * 1.2f && d < bestD) { bestD = d; best = p; }
        }
        return best;
    }

    // Every icon that is the same as this one: the same kind and icon and, for the
    // player's own markers, the same text (those are the icons a player means).
    private static List<Minimap.PinData> Like(Minimap mm, Minimap.PinData pin)
    {
        var pins = Pins(mm);
        // A pin that is not saved gives an empty list, which the caller reports as not removable.
        if (pins == null || !pin.m_save) return new List<Minimap.PinData>();
        // Only the Icon0 to Icon4 kinds also need a matching name, compared without regard to
        // case.
        bool own = pin.m_type == Minimap.PinType.Icon0 || pin.m_type == Minimap.PinType.Icon1
                || pin.m_type == Minimap.PinType.Icon2 || pin.m_type == Minimap.PinType.Icon3
                || pin.m_type == Minimap.PinType.Icon4;
        return pins.Where(x => x != null && x.m_save && x.m_type == pin.m_type
                               && x.m_icon == pin.m_icon
                               && (!own || string.Equals(x.m_name, pin.m_name, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    // ----- Ctrl + Z puts the removed icons back ---------------------------------------
    public static void Tick()
    {
        // The cheap checks come first; the key is read only with something to undo and the large
        // map open.
        if (_undo == null || _undo.Count == 0) return;
        var mm = Minimap.instance;
        if (mm == null || !Large(mm)) return;
        if (!(Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            || !Input.GetKeyDown(KeyCode.Z)) return;
        try
        {
            // AddPin is matched by its first five parameter types and cached. If no match exists,
            // the undo list is kept and the method returns.
            _addPin ??= AccessTools.GetDeclaredMethods(typeof(Minimap))
                .Where(m => m.Name == "AddPin" && m.ReturnType == typeof(Minimap.PinData))
                .FirstOrDefault(m => { var ps = m.GetParameters();
                    return ps.Length >= 5 && ps[0].ParameterType == typeof(Vector3) && ps[1].ParameterType == typeof(Minimap.PinType)
                        && ps[2].ParameterType == typeof(string) && ps[3].ParameterType == typeof(bool) && ps[4].ParameterType == typeof(bool); });
            if (_addPin == null) return;
            var ps = _addPin.GetParameters();
            foreach (var (pos, type, name, check) in _undo)
            {
                var args = new object[ps.Length];
                args[0] = pos; args[1] = type; args[2] = name; args[3] = true; args[4] = check;
                // Any further parameters get their declared default, or else zero for value types
                // and null for reference types.
                for (int i = 5; i < ps.Length; i++)
                    args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue
                            : ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null;
                _addPin.Invoke(mm, args);
            }
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, string.Format("{0} icon(s) put back.", _undo.Count));
            // Clearing the list makes a second Ctrl + Z do nothing.
            _undo = null;
        }
        catch (Exception e) { BrareViaPlugin.Log.LogWarning($"Map icons: undo: {e.Message}"); }
    }
}
