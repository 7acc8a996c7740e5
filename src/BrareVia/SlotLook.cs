/*
 * Draws a chosen frame sprite over each slot of the player's inventory grid, an open container
 * grid and every hotkey bar, or removes those frames when the setting names no frame. Init binds
 * the two settings and makes any change reset the throttle, so the next Tick runs at once. Tick is
 * called repeatedly: it gathers slot RectTransforms from the two grids (only while the inventory
 * is visible) and from the bars, and Frames adds, updates or destroys one child image per slot.
 * Each frame number's sprite is loaded once from an embedded PNG and cached, and a failed load is
 * cached as null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    // Slot frames: a picture drawn over every slot of the player's inventory, an open chest and
    // the hotbars, when the setting picks one. "Game" leaves the game's own slots alone.
    internal static class SlotLook
    {
        internal static ConfigEntry<string> Style;
        internal static ConfigEntry<float> Opacity;

        // A framed slot keeps the game's slot and gets a child of its own with the picture on it.
        private const string FrameName = "EDSlotFrame";

        // Frames "Slot-border 1" to "Slot-border 5". A config value that names none of them
        // reads as the game's slots.
        private const int Count = 5;
        private const string Prefix = "Slot-border ";

        /// <summary>
        /// Unscaled time before which Tick does nothing; setting it to 0 makes the next Tick do a
        /// full pass.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Stays true while frames may still exist, so after switching to Game at least one more
        /// pass runs to destroy them; once a pass with pick 0 removes nothing, Tick stops walking
        /// the slots.
        /// </summary>
        private static bool _any;

        /// <summary>
        /// Builds the accepted values in order, "Game" and then "Slot-border 1" to "Slot-border 5";
        /// the same list is Style's AcceptableValueList.
        /// </summary>
        internal static string[] Names()
        {
            List<string> list = new List<string> { "Game" };
            for (int i = 1; i <= Count; i++) list.Add(Prefix + i);
            return list.ToArray();
        }

        internal static void Init(ConfigFile cfg)
        {
            Style = cfg.Bind("Window", "SlotBorder", "Slot-border 4",
                new ConfigDescription(EternalLocalization.ConfigText("A frame round every slot of the inventory, chests and the hotbar (quick slots): Game (the game's own slots), or Slot-border 1 to 5 (1: riveted steel corners, 2: steel with a dark inner edge, 3: bronze corners, 4: Iron riveted frame, 5: Gothic knotwork frame). Also in Window settings."),
                    new AcceptableValueList<string>(Names())));
            // The Iron frame (4) is made the slot border once per config; after that, the setting is yours again.
            ConfigEntry<bool> ironApplied = StateFlags.Get(cfg, "Slots", "IronDefaultApplied", "Set by the mod: the Iron slot frame was made your slot border once. Leave as it is (change SlotBorder as you like afterwards).");
            // The first time this flag is false, Style is overwritten with the Iron frame and the
            // flag is set true, so later Init calls keep whatever the user picked.
            if (!ironApplied.Value)
            {
                Style.Value = "Slot-border 4";
                ironApplied.Value = true;
            }
            Opacity = cfg.Bind("Window", "SlotBorderOpacity", 1f,
                new ConfigDescription(EternalLocalization.ConfigText("How solid the slot frames are (0 to 1)."),
                    new AcceptableValueRange<float>(0f, 1f)));
            // A change to either setting zeroes _next, so the next Tick repaints at once instead
            // of waiting out its interval.
            Style.SettingChanged += delegate { _next = 0f; };
            Opacity.SettingChanged += delegate { _next = 0f; };
        }

        /// <summary>
        /// Trims the name and ignores case, so " slot-border 3 " gives 3; null, empty, "Game" or
        /// any unknown name gives 0.
        /// </summary>
        private static int Number(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            for (int i = 1; i <= Count; i++)
            {
                if (string.Equals(name.Trim(), Prefix + i, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return 0;
        }

        public static void Tick()
        {
            // Returns when Init has not bound Style yet, and between passes.
            if (Style == null || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + Jit.Of(0.5f);
            int pick = Number(Style.Value);             // 0: the game's slots
            // With Game picked and no frames left from an earlier pass, there is nothing to add or
            // remove.
            if (pick == 0 && !_any) return;
            int applied = 0;
            InventoryGui inv = InventoryGui.instance;
            bool open;
            // An exception from the visibility check counts as closed, so the grids are skipped
            // but the bars are still handled.
            try { open = inv != null && InventoryGui.IsVisible(); } catch { open = false; }
            if (open)
            {
                applied += Process(Fast.Field<InventoryGrid>(inv, "m_playerGrid"), pick);
                applied += Process(Fast.Field<InventoryGrid>(inv, "m_containerGrid"), pick);
            }
            applied += ProcessBars(pick);
            // Frames counts frames destroyed as well as frames drawn, so with pick 0 a positive
            // count means some were removed and another pass follows to confirm none remain.
            _any = pick != 0 || applied > 0;
        }

        // Every HotkeyBar in the scene gets the frames. The bars are looked for every twenty
        // seconds, or right away when one is gone.
        internal static HotkeyBar[] Bars()
        {
            bool gone = false;            // a bar is gone: look for them again
            foreach (HotkeyBar b in _bars)
                if (b == null) { gone = true; break; }
            // An empty array also forces a search, so a scene with no bars keeps looking on every
            // call.
            if (gone || _bars.Length == 0 || Time.unscaledTime - _barsAt > 20f)
            {
                _bars = UnityEngine.Object.FindObjectsByType<HotkeyBar>(FindObjectsSortMode.None);
                _barsAt = Time.unscaledTime;
            }
            return _bars;
        }

        /// <summary>
        /// Each entry of a bar's m_elements list gives its slot through m_go; entries without a
        /// RectTransform are left out, and each bar's slots are framed separately.
        /// </summary>
        private static int ProcessBars(int n)
        {
            int done = 0;
            // Any exception ends the walk over all bars, and the count gathered so far is
            // returned.
            try
            {
                foreach (HotkeyBar bar in Bars())
                {
                    System.Collections.IList cells = Fast.Field<System.Collections.IList>(bar, "m_elements");
                    if (cells == null) continue;
                    List<RectTransform> slots = new List<RectTransform>();
                    foreach (object e in cells)
                    {
                        GameObject go = Fast.Field<GameObject>(e, "m_go");
                        RectTransform rt = go != null ? go.transform as RectTransform : null;
                        if (rt != null) slots.Add(rt);
                    }
                    done += Frames(slots, n);
                }
            }
            catch { }
            return done;
        }

        private static int Process(InventoryGrid grid, int n)
        {
            if (grid == null) return 0;
            // The m_gridRoot FieldInfo is looked up from the first grid seen and reused for every
            // later grid.
            if (_rootField == null)
                _rootField = AccessTools.Field(grid.GetType(), "m_gridRoot");
            RectTransform root = _rootField?.GetValue(grid) as RectTransform;
            if (root == null) return 0;
            List<RectTransform> slots = new List<RectTransform>();
            // Every direct RectTransform child of the grid root is taken as a slot.
            for (int i = 0; i < root.childCount; i++)
                if (root.GetChild(i) is RectTransform rt)
                    slots.Add(rt);              // the game's slots
            return Frames(slots, n);
        }

        private static int Frames(List<RectTransform> slots, int n)
        {
            // A pick of 0, or a frame whose sprite failed to load, turns this call into removal of
            // existing frames.
            Sprite sprite = n > 0 ? GetSprite(n) : null;
            float alpha = Opacity != null ? Mathf.Clamp01(Opacity.Value) : 1f;
            int done = 0;
            foreach (RectTransform rt in slots)
            {
                // The frame is found by its fixed name, so repeated passes reuse it instead of
                // adding another.
                Transform frame = rt.Find(FrameName);
                if (n == 0 || sprite == null)
                {
                    if (frame != null)
                    {
                        // Destroy takes effect at the end of the frame; the count still rises so
                        // Tick knows something was removed.
                        UnityEngine.Object.Destroy(frame.gameObject);
                        done++;
                    }
                    continue;
                }
                Image img;
                if (frame == null)
                {
                    GameObject go = new GameObject(FrameName, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
                    go.transform.SetParent(rt, false);
                    go.GetComponent<LayoutElement>().ignoreLayout = true;  // outside the game's own layouts
                    RectTransform fr = (RectTransform)go.transform;
                    // A frame as big as the slot box.
                    fr.anchorMin = Vector2.zero;
                    fr.anchorMax = Vector2.one;
                    fr.offsetMin = fr.offsetMax = Vector2.zero;
                    // Drawn first among the slot's children, so the slot's other children render
                    // on top of the frame.
                    fr.SetAsFirstSibling();
                    img = go.GetComponent<Image>();
                    // Without this, the frame would catch pointer events meant for the slot.
                    img.raycastTarget = false;
                    // Sliced drawing uses the border set in GetSprite, so the corners keep their
                    // size as the slot grows.
                    img.type = Image.Type.Sliced;
                }
                else
                    img = frame.GetComponent<Image>();
                // A child with the frame name but no Image is skipped and not counted.
                if (img == null) continue;
                if (img.sprite != sprite) img.sprite = sprite;
                Color c = img.color;
                // The colour is rewritten only when alpha differs, and the tint is forced to white
                // at the same time: Opacity 0.5 gives (1, 1, 1, 0.5).
                if (!Mathf.Approximately(c.a, alpha))
                {
                    c.r = c.g = c.b = 1f;
                    c.a = alpha;
                    img.color = c;
                }
                done++;
            }
            return done;
        }

        private static Sprite GetSprite(int n)
        {
            // Out-of-range numbers give null, which Frames treats as removal.
            if (n < 1 || n > Count) return null;
            // Null results are cached as well, so a missing or unreadable picture is tried only
            // once.
            if (_sprites.TryGetValue(n, out Sprite sprite)) return sprite;
            int idx = n - 1;
            int picture = Picture[idx];         // which picture file this frame shows
            try
            {
                // The resource name comes from the Picture table, not from n: frame 3 reads
                // slot_4.png.
                using (Stream st = typeof(SlotLook).Assembly.GetManifestResourceStream("Eternal.slot_" + picture + ".png"))
                {
                    if (st == null)
                    {
                        BrareViaPlugin.Log.LogWarning($"SlotLook: slot_{picture}.png is not in the mod.");
                        _sprites[n] = null;
                        return null;
                    }
                    // Read can return fewer bytes than asked, so it loops until the buffer is full
                    // or the stream ends.
                    byte[] bytes = new byte[st.Length];
                    int read = 0;
                    while (read < bytes.Length)
                    {
                        int v = st.Read(bytes, read, bytes.Length - read);
                        if (v <= 0) break;
                        read += v;
                    }
                    // Clamp keeps the picture's edges from wrapping into each other when sampled.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    {
                        wrapMode = TextureWrapMode.Clamp,
                        filterMode = FilterMode.Bilinear,
                    };
                    if (InventoryLook.LoadPicture(tex, bytes, false))
                    {
                        // The frame's fixed edge inset keeps the corners whole; bigger
                        // slots stretch the straight bits, never the corners.
                        sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height),
                            new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect,
                            new Vector4(Corner[idx], Corner[idx], Corner[idx], Corner[idx]));
                        sprite.name = "ED_slot_" + n;
                    }
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning($"SlotLook: slot_{picture}.png: " + e.Message); }
            // Reached with sprite still null when LoadPicture fails, so that failure is cached
            // too.
            _sprites[n] = sprite;
            return sprite;
        }

        // Which picture file each frame draws.
        private static readonly int[] Picture = { 1, 2, 4, 5, 6 };

        // Per frame: the sprite border in pixels that is kept unstretched at the corners.
        private static readonly float[] Corner = { 34f, 34f, 34f, 30f, 30f };

        private static readonly Dictionary<int, Sprite> _sprites = new Dictionary<int, Sprite>();
        private static FieldInfo _rootField;

        /// <summary>
        /// Starts empty, so the first Bars call searches.
        /// </summary>
        private static HotkeyBar[] _bars = new HotkeyBar[0];
        private static float _barsAt = -999f;                // look for them straight away
    }
}
