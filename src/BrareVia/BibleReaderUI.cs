/*
 * Presents an in-game scripture reader drawn with Unity's immediate-mode GUI. Opening it from an
 * item loads the embedded text once into a per-chapter dictionary, then moves the reader to the
 * character's saved bookmark or back to the current chapter. Each OnGUI pass draws the reader
 * under a scale matrix, and while the concordance popup is open it places a second window above
 * the reader, shortening the reader when space runs out. Reading position, text size and window
 * zoom live in static fields that are mirrored into the local player's custom data; SyncStore
 * reloads them whenever the player object changes. Update handles Escape and pausing, and a
 * Harmony prefix on Character.Damage skips damage to the local player while the reader is open and
 * the world is shared.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>The Bible, as a book in your inventory. Using it opens the reader at the place
    /// you last saved, with chapter navigation, verse search and a Strong's concordance.
    /// The complete text is embedded in the assembly and read offline.</summary>
    internal sealed class BibleReaderUI : MonoBehaviour
    {
        /// <summary>
        /// Manifest resource read by LoadCorpus; each line must have the form
        /// book|chapter|verse|text, with the text Base64-encoded UTF-8.
        /// </summary>
        private const string ResourceName = "Eternal.Bible.KJV.tsv";
        private sealed class Book { internal readonly string Name; internal readonly int Chapters; internal Book(string name, int chapters) { Name = name; Chapters = chapters; } }
        private sealed class Verse { internal readonly int Number; internal readonly string Text; internal Verse(int number, string text) { Number = number; Text = text; } }
        /// <summary>
        /// BookIndex is zero-based into Books, while Chapter and Verse are one-based, matching the
        /// reader's _book, _chapter and _targetVerse.
        /// </summary>
        private sealed class SearchHit { internal readonly int BookIndex, Chapter, Verse; internal readonly string Text; internal SearchHit(int bookIndex, int chapter, int verse, string text) { BookIndex = bookIndex; Chapter = chapter; Verse = verse; Text = text; } }
        /// <summary>
        /// The array position is the book index used throughout. ChapterKey adds one to it for the
        /// stored key, and MoveChapter, GoToReference and OpenBookmark use Chapters as the highest
        /// valid chapter.
        /// </summary>
        private static readonly Book[] Books = new[]{new Book("Genesis",50),new Book("Exodus",40),new Book("Leviticus",27),new Book("Numbers",36),new Book("Deuteronomy",34),new Book("Joshua",24),new Book("Judges",21),new Book("Ruth",4),new Book("1 Samuel",31),new Book("2 Samuel",24),new Book("1 Kings",22),new Book("2 Kings",25),new Book("1 Chronicles",29),new Book("2 Chronicles",36),new Book("Ezra",10),new Book("Nehemiah",13),new Book("Esther",10),new Book("Job",42),new Book("Psalms",150),new Book("Proverbs",31),new Book("Ecclesiastes",12),new Book("Song of Solomon",8),new Book("Isaiah",66),new Book("Jeremiah",52),new Book("Lamentations",5),new Book("Ezekiel",48),new Book("Daniel",12),new Book("Hosea",14),new Book("Joel",3),new Book("Amos",9),new Book("Obadiah",1),new Book("Jonah",4),new Book("Micah",7),new Book("Nahum",3),new Book("Habakkuk",3),new Book("Zephaniah",3),new Book("Haggai",2),new Book("Zechariah",14),new Book("Malachi",4),new Book("Matthew",28),new Book("Mark",16),new Book("Luke",24),new Book("John",21),new Book("Acts",28),new Book("Romans",16),new Book("1 Corinthians",16),new Book("2 Corinthians",13),new Book("Galatians",6),new Book("Ephesians",6),new Book("Philippians",4),new Book("Colossians",4),new Book("1 Thessalonians",5),new Book("2 Thessalonians",3),new Book("1 Timothy",6),new Book("2 Timothy",4),new Book("Titus",3),new Book("Philemon",1),new Book("Hebrews",13),new Book("James",5),new Book("1 Peter",5),new Book("2 Peter",3),new Book("1 John",5),new Book("2 John",1),new Book("3 John",1),new Book("Jude",1),new Book("Revelation",22)};
        /// <summary>
        /// Keyed by ChapterKey, so Genesis 1 is "01_001". Verses keep the order they had in the
        /// resource and are not sorted by number.
        /// </summary>
        private static readonly Dictionary<string, List<Verse>> Chapters = new Dictionary<string, List<Verse>>();
        /// <summary>
        /// Filled by SearchScripture and never longer than 100 hits.
        /// </summary>
        private static readonly List<SearchHit> SearchHits = new List<SearchHit>();
        /// <summary>
        /// _book is zero-based. _chapter starts at 1, and _targetVerse is the highlighted verse,
        /// which OpenChapter clamps into the chapter's verse count.
        /// </summary>
        private static int _book;
        private static int _chapter = 1;
        private static int _targetVerse = 1;
        private static bool _open;
        /// <summary>
        /// Together these make the load run at most once: after a failure OpenFromItem does not
        /// retry, and OpenChapter leaves the verse list as it was.
        /// </summary>
        private static bool _loaded;
        private static bool _loadFailed;
        private static Vector2 _bookScroll, _verseScroll, _searchScroll;
        /// <summary>
        /// A width below 100 means "not placed yet", and OnGUI then centres the window. ScaleValue
        /// sets the width to 0 to force that.
        /// </summary>
        private static Rect _window;
        private static string _status = "The complete Bible is stored locally in Eternal.";
        private static string _reference = "";
        private static string _keyword = "";
        private static bool _showSearch;
        private static bool _typing;
        private static GUIStyle _heading, _verseStyle, _muted, _small, _pad;
        private static GUISkin _skin;
        private static Texture2D _shade;
        private static readonly Color Ink = Color.white;
        /// <summary>
        /// When the chapter is found, TryGetValue hands back the dictionary's own list, so this is
        /// the same list that Chapters holds.
        /// </summary>
        private static List<Verse> _verses = new List<Verse>();
        /// <summary>
        /// Shared by every draw call. EnsureStyles gives it the reader's styles, so text zoom
        /// reaches the concordance as well.
        /// </summary>
        private static readonly StrongsConcordanceSearch Concordance = new StrongsConcordanceSearch();
        /// <summary>
        /// _conWindow is recalculated on each Layout pass. _conShown is captured at Layout so that
        /// the Layout and the following Repaint pass draw the same set of windows.
        /// _savedReaderHeight is non-zero only while the reader has been shortened.
        /// </summary>
        private static Rect _conWindow;
        private static bool _conShown;
        private static float _savedReaderHeight;

        internal static bool IsOpen => _open;
        /// <summary>True while you are typing in one of the Bible's boxes; the app keeps its
        /// own keys away then, so letters you type don't do anything else.</summary>
        internal static bool Typing { get { return IsOpen && _typing; } }

        /// <summary>Patches the character's damage with the reading guard and removes the old
        /// Bible entries that are no longer kept in the config file.</summary>
        internal static void Init(ConfigFile cfg)
        {
            // Patch failures are swallowed so that the config clean-up below still runs.
            try
            {
                // Looked up by name; if no such method is found, nothing is patched.
                var damage = AccessTools.Method(typeof(Character), "Damage");
                if (damage != null) new Harmony("eternal.bible.reading").SafePatch(damage, new HarmonyMethod(typeof(BibleReaderUI), nameof(DamagePrefix)), null, null, null);
            }
            catch { }
            try
            {
                // Reads the config file's OrphanedEntries dictionary through Traverse and drops
                // the Bible/Bookmark and Bible/TextZoom definitions. If the property can't be read
                // as a dictionary, the null-conditional skips the removal.
                foreach (string key in new[]{"Bookmark","TextZoom"}) (Traverse.Create(cfg).Property("OrphanedEntries").GetValue() as System.Collections.IDictionary)?.Remove(new ConfigDefinition("Bible", key));
            }
            catch { }
        }

        /// <summary>
        /// Keys in the player's m_customData. Every value is stored as a string, and the numbers
        /// use invariant-culture "0.0" formatting.
        /// </summary>
        private const string BookmarkKey = "eternal_bible_bookmark";
        private const string ZoomKey = "eternal_bible_zoom";
        private const string ScaleKey = "eternal_bible_scale";
        /// <summary>
        /// The player whose data the cached fields currently reflect. It is compared by reference,
        /// so a new Player object counts as a new owner.
        /// </summary>
        private static Player _storeOwner;
        /// <summary>
        /// Whether the first-open bookmark jump has already happened for the current owner.
        /// SyncStore clears it, so each new character opens once at its own bookmark.
        /// </summary>
        private static bool _positioned;

        /// <summary>Your saved reading place, text size and window zoom, from the character's
        /// custom data. Refreshed whenever a different character has taken over since last time.</summary>
        private static void SyncStore()
        {
            var player = Player.m_localPlayer;
            // Returns early with no player or when the owner is unchanged. The cached values then
            // stay as they were, and without a player the defaults below remain.
            if (player == null || player.m_customData == null || ReferenceEquals(player, _storeOwner)) return;
            _storeOwner = player;
            _positioned = false;
            string saved;
            // A missing or empty entry falls back to the start of Genesis.
            _bookmark = player.m_customData.TryGetValue(BookmarkKey, out saved) && !string.IsNullOrEmpty(saved) ? saved : "Genesis|1|1";
            float zoom;
            // Parsed with the invariant culture, so "1.5" reads the same on any locale. A stored
            // "3" clamps to 2.4, and unparsable text gives 1.
            _zoom = player.m_customData.TryGetValue(ZoomKey, out saved) && float.TryParse(saved, NumberStyles.Float, CultureInfo.InvariantCulture, out zoom) ? Mathf.Clamp(zoom, 0.8f, 2.4f) : 1f;
            _scale = player.m_customData.TryGetValue(ScaleKey, out saved) && float.TryParse(saved, NumberStyles.Float, CultureInfo.InvariantCulture, out zoom) ? Mathf.Clamp(zoom, 0.6f, 2.2f) : 1f;
        }

        /// <summary>
        /// Does nothing without a player or custom data. The cached field the caller has already
        /// set still holds the new value for this session.
        /// </summary>
        private static void StoreValue(string key, string value)
        {
            var player = Player.m_localPlayer;
            if (player != null && player.m_customData != null) player.m_customData[key] = value;
        }

        /// <summary>
        /// Every accessor calls SyncStore first, so a change of character is picked up before the
        /// value is read or written.
        /// </summary>
        private static string BookmarkValue { get { SyncStore(); return _bookmark; } set { SyncStore(); _bookmark = value; StoreValue(BookmarkKey, value); } }
        private static float ScaleValue
        {
            get { SyncStore(); return _scale; }
            set
            {
                SyncStore();
                // Rounds to a tenth, then clamps. For example, 1.23 becomes 12.3, then 12, then
                // 1.2, and 2.3 clamps to 2.2; the rounding also removes drift from repeated -=/+=
                // 0.1 in DrawSettings.
                float old = _scale; _scale = Mathf.Clamp(Mathf.Round(value * 10f) / 10f, 0.6f, 2.2f);
                StoreValue(ScaleKey, _scale.ToString("0.0", CultureInfo.InvariantCulture));
                // Only on a real change. A width of 0 makes OnGUI re-centre the window at the new
                // scale, and clearing the saved height stops RestoreReaderHeight from bringing
                // back a height measured at the old scale.
                if (Mathf.Abs(old - _scale) > 0.001f) { _window.width = 0f; _savedReaderHeight = 0f; }
            }
        }
        /// <summary>
        /// The setter stores the value as given. StepZoom clamps before assigning, and SyncStore
        /// and ApplyZoom clamp when reading.
        /// </summary>
        private static float ZoomValue { get { SyncStore(); return _zoom; } set { SyncStore(); _zoom = value; StoreValue(ZoomKey, value.ToString("0.0", CultureInfo.InvariantCulture)); } }
        private static string _bookmark = "Genesis|1|1";
        private static float _zoom = 1f;
        /// <summary>
        /// _scaleNow is the scale applied in the current OnGUI pass; VW and VH divide the screen
        /// size by it.
        /// </summary>
        private static float _scale = 1f, _scaleNow = 1f;

        private void Start() { }

        // The game is paused while the reader is open, but only when you are alone in the world;
        // with anyone else connected the world keeps going.
        private static bool _paused;
        /// <summary>
        /// True only when this game is the server and has no peer connections. Any exception counts
        /// as not alone, so the world is treated as shared.
        /// </summary>
        private static bool AloneInGame()
        {
            try { return ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.GetPeerConnections() == 0; }
            catch { return false; }
        }
        private static void PauseTick()
        {
            try
            {
                bool want = _open && Player.m_localPlayer != null && AloneInGame();
                // Pauses only when the game is not already paused, and records whether the pause
                // took effect. Unpausing happens only when this code paused, so a pause started
                // elsewhere is left alone.
                if (want && !Game.IsPaused()) { Game.Pause(); _paused = Game.IsPaused(); }
                else if (!want && _paused) { Game.Unpause(); _paused = false; }
            }
            catch { _paused = false; }
        }

        /// <summary>While the reader is open and other people are online, the local player
        /// takes no damage; alone, the game is paused instead and damage runs as usual.</summary>
        public static bool DamagePrefix(Character __instance)
        {
            // Returning false skips the original Damage. That happens only when the reader is
            // open, the target is the local player, and the game is not alone; in every other case
            // damage runs normally.
            return !_open || __instance == null || __instance != Player.m_localPlayer || AloneInGame();
        }

        private void Update()
        {
            PauseTick();
            // Escape is acted on only while the reader is open.
            if (!_open || !Input.GetKeyDown(KeyCode.Escape)) return;
            MapEscGuard.EscUsedFrame = Time.frameCount;
            // One press closes the concordance popup if it is open; otherwise it closes the reader
            // and drops keyboard focus.
            if (Concordance.PopupOpen) Concordance.ClosePopup();
            else { _open = false; _typing = false; GUI.FocusControl(null); }
        }

        /// <summary>The same zoom, one tap at a time.</summary>
        private static void StepZoom(int dir)
        {
            // Rounds to a tenth after each step, so repeated taps don't accumulate float error.
            // For example, 1.0 plus one step gives 1.1, and 2.4 plus one step stays at 2.4.
            ZoomValue = Mathf.Clamp(Mathf.Round((ZoomValue + dir * 0.1f) * 10f) / 10f, 0.8f, 2.4f);
        }

        /// <summary>Scales the reading text by the chosen text size.</summary>
        private static void ApplyZoom()
        {
            float zoom = Mathf.Clamp(ZoomValue, 0.8f, 2.4f);
            // Font sizes scale from 15 and 12 points. At a zoom of 1.2 these become 18 and 14,
            // since 14.4 rounds to 14.
            int verse = Mathf.RoundToInt(15f * zoom), small = Mathf.RoundToInt(12f * zoom);
            // The style is assigned only when the size differs, because this runs on every GUI
            // event.
            if (_verseStyle.fontSize != verse) _verseStyle.fontSize = verse;
            if (_muted.fontSize != small) _muted.fontSize = small;
            if (_small.fontSize != small) _small.fontSize = small;
        }

        internal static void OpenFromItem()
        {
            Player owner = Player.m_localPlayer;
            // The enemy check applies only in a shared world; when alone, the game pauses instead.
            if (owner != null && !AloneInGame() && NodeEffects.EnemyNear(owner)) { owner.Message(MessageHud.MessageType.Center, "Not now: an enemy is near. Read when it is quiet."); return; }
            // The corpus is loaded on first open, and never again after a failure.
            if (!_loaded && !_loadFailed) LoadCorpus();
            try { if (InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.Hide(); }
            catch { }
            _open = true;
            _showSettings = false;
            // Synced before the bookmark check, so a character switch resets _positioned first.
            SyncStore();
            bool positioned = false;
            // The bookmark is used only on the first open for a character. Later opens, or a
            // malformed bookmark, reopen the current chapter.
            if (!_positioned) { _positioned = true; positioned = OpenBookmark(); }
            if (!positioned) OpenChapter();
        }

        private static void WhiteText(GUIStyle style)
        {
            if (style == null) return;
            // Every normal and on state gets the same colour, so text never changes colour on
            // hover or focus.
            style.normal.textColor = style.hover.textColor = style.active.textColor = style.focused.textColor = Ink;
            style.onNormal.textColor = style.onHover.textColor = style.onActive.textColor = style.onFocused.textColor = Ink;
        }

        private static void NoPicture(GUIStyle style)
        {
            if (style == null) return;
            style.normal.background = style.hover.background = style.active.background = style.focused.background = null;
            style.onNormal.background = style.onHover.background = style.onActive.background = style.onFocused.background = null;
        }

        /// <summary>
        /// Runs lazily from OnGUI, because Unity allows GUI.skin to be read only inside OnGUI.
        /// Styles are built once, and later calls return at once.
        /// </summary>
        private static void EnsureStyles()
        {
            if (_heading != null && _skin != null) return;
            // Works on a copy of the active skin so that the changes don't touch other GUI users.
            // HideAndDontSave keeps the copy and the shade texture out of scene saving and
            // unloading.
            _skin = UnityEngine.Object.Instantiate(GUI.skin); _skin.hideFlags = HideFlags.HideAndDontSave;
            // A 1×1 texture of 38% black, used as the box background behind the book, search and
            // verse lists.
            _shade = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave }; _shade.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.38f)); _shade.Apply();
            foreach (GUIStyle style in new[] { _skin.label, _skin.button, _skin.textField, _skin.textArea, _skin.toggle, _skin.box, _skin.window, _skin.scrollView }) WhiteText(style);
            NoPicture(_skin.window); _skin.box.normal.background = _shade;
            try { _skin.label.font = VikingStyle.Font(); } catch { }
            _pad = new GUIStyle() { padding = new RectOffset(14, 14, 10, 10) };
            _heading = new GUIStyle(_skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _verseStyle = new GUIStyle(_skin.label) { fontSize = 15, wordWrap = true, richText = true };
            _muted = new GUIStyle(_skin.label) { fontSize = 12, wordWrap = true };
            _small = new GUIStyle(_skin.label) { fontSize = 12, wordWrap = true, richText = true };
            WhiteText(_heading); WhiteText(_verseStyle); WhiteText(_muted); WhiteText(_small);
            // Shares the reader's styles, so the font sizes that ApplyZoom changes also apply in
            // the concordance.
            Concordance.TextStyle = _verseStyle; Concordance.MutedStyle = _muted; Concordance.ListStyle = _small;
        }

        /// <summary>Draws the inventory's background sprite, nine-sliced when it has borders,
        /// or a solid panel as a backup.</summary>
        internal static void DrawWindowSkin(Rect area)
        {
            Sprite backdrop; Color tone;
            // Any error falls back to no sprite and a dark brown tone.
            try { InventoryLook.GuiBackground(out backdrop, out tone); }
            catch { backdrop = null; tone = new Color(0.16f, 0.11f, 0.08f, 0.95f); }
            Color oldColor = GUI.color;
            try
            {
                // The tone tints every draw below, and the finally restores GUI.color even after
                // the early returns.
                GUI.color = tone;
                Texture2D texture = backdrop != null ? backdrop.texture : null;
                // Without a sprite texture, a flat tinted rectangle is drawn.
                if (backdrop == null || texture == null) { GUI.DrawTexture(area, Texture2D.whiteTexture); return; }
                Rect source = backdrop.textureRect;
                // Converts the sprite's pixel rectangle inside its texture into 0–1 texture
                // coordinates.
                Rect texCoords = new Rect(source.x / texture.width, source.y / texture.height, source.width / texture.width, source.height / texture.height);
                Vector4 edge = backdrop.border;
                // A sprite with no borders is stretched over the whole area.
                if (edge == Vector4.zero) { GUI.DrawTextureWithTexCoords(area, texture, texCoords); return; }
                // Converts border pixels to screen pixels. With 100 pixels per unit on a 1080-high
                // screen the factor is 1, so a 20-pixel border stays 20; at 2160 high it becomes
                // 40. Screens shorter than 1080 never go below a factor of 1.
                float unit = 100f / Mathf.Max(1f, backdrop.pixelsPerUnit) * Mathf.Max(1f, Screen.height / 1080f);
                float left = edge.x * unit, bottom = edge.y * unit, right = edge.z * unit, top = edge.w * unit;
                // When the borders don't fit, they are scaled down together. Two 300-wide borders
                // in a 400-wide area give a fit of about 0.67, so each becomes about 200.
                float fit = Mathf.Min(1f, area.width / (left + right + 1f)), fitVertical = Mathf.Min(1f, area.height / (bottom + top + 1f));
                left *= fit; right *= fit; top *= fitVertical; bottom *= fitVertical;
                float[] xs = { area.x, area.x + left, area.xMax - right, area.xMax };
                float[] ys = { area.y, area.y + top, area.yMax - bottom, area.yMax };
                float uLeft = edge.x / texture.width, uRight = edge.z / texture.width, vTop = edge.y / texture.height, vBottom = edge.w / texture.height;
                float[] us = { texCoords.x, texCoords.x + uLeft, texCoords.xMax - uRight, texCoords.xMax };
                // Texture v grows upward while GUI y grows downward, so this runs from the
                // texture's top edge down. The second entry is the top border below yMax, and the
                // third is the bottom border above y.
                float[] vs = { texCoords.yMax, texCoords.yMax - vBottom, texCoords.y + vTop, texCoords.y };
                for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++)
                {
                    Rect rect = new Rect(xs[col], ys[row], xs[col + 1] - xs[col], ys[row + 1] - ys[row]);
                    // Cells with no size, such as a middle column squeezed to nothing, are
                    // skipped.
                    if (rect.width <= 0f || rect.height <= 0f) continue;
                    Rect uv = new Rect(us[col], vs[row + 1], us[col + 1] - us[col], vs[row] - vs[row + 1]);
                    GUI.DrawTextureWithTexCoords(rect, texture, uv);
                }
            }
            finally { GUI.color = oldColor; }
        }

        private void OnGUI()
        {
            bool isLayout = Event.current.type == EventType.Layout;
            // Pending concordance changes and the popup's visibility are updated only on Layout.
            // IMGUI needs the same controls in Layout and in the events that follow it, otherwise
            // GUILayout raises errors.
            if (isLayout) { Concordance.ApplyPending(); _conShown = _open && Concordance.PopupOpen; }
            if (!_open) return;
            EnsureStyles();
            ApplyZoom();
            // Ctrl plus scrolling up makes the text bigger. The event is used so that the verse
            // list doesn't also scroll.
            if (Event.current.type == EventType.ScrollWheel && Event.current.control)
            {
                StepZoom(Event.current.delta.y < 0 ? +1 : -1);
                Event.current.Use();
            }
            GUISkin oldSkin = GUI.skin; GUI.skin = _skin;
            Matrix4x4 oldMatrix = GUI.matrix;
            _scaleNow = Mathf.Clamp(ScaleValue, 0.6f, 2.2f);
            // Everything below is drawn scaled, so window rectangles are in scaled units, and VW
            // and VH give the screen size in those units.
            GUI.matrix = Matrix4x4.Scale(new Vector3(_scaleNow, _scaleNow, 1f));
            try
            {
                // Centres a window not yet placed. For example, a 1920-wide screen at scale 1.5
                // gives VW of 1280, a width of 1144 and x of 68.
                if (_window.width < 100f) { float width = Mathf.Min(1144f, VW - 40f), height = Mathf.Min(792f, VH - 40f); _window = new Rect((VW - width) / 2f, (VH - height) / 2f, width, height); }
                // Window rectangles are moved only during Layout, so no event pass sees them
                // change midway.
                if (isLayout) { if (_conShown) PlaceConcordanceWindow(); else RestoreReaderHeight(); }
                _window = GUI.Window(73461, _window, DrawWindow, "", _skin.window);
                // Drawn after the reader with its own fixed id, using the rectangle that
                // PlaceConcordanceWindow calculated.
                if (_conShown) _conWindow = GUI.Window(73462, _conWindow, DrawConcordanceWindow, "", _skin.window);
                string focused = GUI.GetNameOfFocusedControl();
                // Checked after the windows are drawn, because the X button may have just closed
                // the reader. Only the two named text fields count as typing.
                _typing = _open && (focused == "BibleReferenceInput" || focused == "BibleSearchInput");
                if (!_open) _typing = false;
            }
            finally { GUI.skin = oldSkin; GUI.matrix = oldMatrix; }
        }

        private static float VW => Screen.width / _scaleNow;
        private static float VH => Screen.height / _scaleNow;

        private static void DrawWindow(int id)
        {
            // The skin is drawn first, at the window's own origin, so the layout sits on top of
            // it.
            DrawWindowSkin(new Rect(0f, 0f, _window.width, _window.height));
            GUILayout.BeginVertical(_pad);
            GUILayout.BeginHorizontal();
            GUILayout.Label("THE HOLY BIBLE", _heading, GUILayout.ExpandWidth(true));
            GUILayout.Label(Mathf.RoundToInt(ZoomValue * 100f) + "%", _muted, GUILayout.Width(46f));
            if (GUILayout.Button("A-", GUILayout.Width(38f), GUILayout.Height(28f))) StepZoom(-1);
            if (GUILayout.Button("A+", GUILayout.Width(38f), GUILayout.Height(28f))) StepZoom(+1);
            if (GUILayout.Button(_showSettings ? "Back" : "Settings", GUILayout.Width(78f), GUILayout.Height(28f))) _showSettings = !_showSettings;
            GUILayout.Space(8f);
            if (GUILayout.Button("X", GUILayout.Width(34f), GUILayout.Height(28f))) { _open = false; _typing = false; Concordance.ClosePopup(); GUI.FocusControl(null); }
            GUILayout.EndHorizontal();
            GUILayout.Label("KING JAMES VERSION · PURE CAMBRIDGE EDITION · COMPLETE OFFLINE TEXT", _muted);
            GUILayout.Space(7f);
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(205f));
            GUILayout.Label("BOOKS", GUI.skin.label);
            // The book list fills the window height minus the header, but is never shorter than
            // 200.
            _bookScroll = GUILayout.BeginScrollView(_bookScroll, "box", GUILayout.Height(Mathf.Max(200f, _window.height - 110f)));
            // The selected book's button is tinted gold, and the tint is reset after the loop so
            // later controls are unaffected.
            for (int i = 0; i < Books.Length; i++) { GUI.backgroundColor = i == _book ? new Color(0.78f, 0.6f, 0.3f) : Color.white; if (GUILayout.Button(Books[i].Name, GUILayout.Height(24f))) SelectBook(i); }
            GUI.backgroundColor = Color.white; GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
            // Runs on every event before the body, so the concordance always sees the current
            // book, chapter and highlighted verse.
            UpdateConcordanceContext();
            if (_showSettings) DrawSettings(); else DrawReaderBody();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            // Only the top 25-pixel strip drags the window.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 25f));
        }

        /// <summary>Fits the separate concordance window above the reader, no matter
        /// where the reader currently stands, so the two windows can never overlap.
        /// When the reader's top edge leaves no room, the reader is temporarily made a
        /// little shorter (its own size is remembered and put back the moment the
        /// concordance closes), so the two never overlap and the reader keeps a minimum.</summary>
        private static void PlaceConcordanceWindow()
        {
            // At VH 1080 the values are: ideal 300, max 440, bottom 1072. Gap 14 is the 6-pixel
            // space between the windows plus the 8-pixel screen margin.
            float idealHeight = Mathf.Min(300f, VH * 0.30f), maxHeight = Mathf.Min(440f, VH * 0.45f), bottom = VH - 8f, gap = 6f + 8f;
            if (_window.y < idealHeight + gap)
            {
                float frame = idealHeight + gap;
                // Reader at y 50 and height 792: frame is 314, and the overflow is 314 + 792 −
                // 1072 = 34.
                float overflow = frame + _window.height - bottom; // how far the reader's bottom edge sticks out
                if (overflow > 0f)
                {
                    // Only the first shortening is remembered, so repeated Layout passes keep the
                    // original height.
                    if (_savedReaderHeight <= 0f) _savedReaderHeight = _window.height;
                    // Continuing the example, the height becomes 758, which is above the 380
                    // minimum. At the minimum, frame is pulled up so that the reader still fits
                    // above the bottom margin.
                    _window.height = Mathf.Max(380f, _window.height - overflow);
                    frame = Mathf.Min(frame, Mathf.Max(8f, bottom - _window.height));
                }
                _window.y = frame;
            }
            // With the reader at y 314 the concordance gets 300 and sits at y 8. A reader lower
            // down lets the concordance grow to the maximum height, for example y 600 still gives
            // 440.
            float height = Mathf.Clamp(_window.y - 6f - 8f, 160f, maxHeight);
            _conWindow = new Rect(_window.x, _window.y - 6f - height, _window.width, height);
        }

        /// <summary>Puts the reader back to its normal height once the concordance is gone
        /// and keeps its bottom edge on screen.</summary>
        private static void RestoreReaderHeight()
        {
            // Nothing to do unless PlaceConcordanceWindow shortened the reader.
            if (_savedReaderHeight <= 0f) return;
            _window.height = _savedReaderHeight;
            _savedReaderHeight = 0f;
            float bottom = VH - 8f;
            // Moves the window up if the restored height would push its bottom past the margin,
            // but never above y 8.
            if (_window.yMax > bottom) _window.y = Mathf.Max(8f, bottom - _window.height);
        }

        /// <summary>The concordance's own window; it shares the reader's skin.</summary>
        private static void DrawConcordanceWindow(int id)
        {
            DrawWindowSkin(new Rect(0f, 0f, _conWindow.width, _conWindow.height));
            GUILayout.BeginVertical(_pad);
            Concordance.DrawResults();
            GUILayout.EndVertical();
        }

        private static void DrawReaderBody()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(Books[_book].Name + "  ·  Chapter " + _chapter, _heading, GUILayout.ExpandWidth(true));
            // The bookmark is stored as Name|chapter|verse. The verse is clamped to the chapter's
            // verse count, so an out-of-range target saves a real verse.
            if (GUILayout.Button(new GUIContent("Save Bookmark", "Save your place. The next time you open the Bible it opens here, at this verse."), GUILayout.Width(125f))) { int verse = Mathf.Clamp(_targetVerse, 1, Math.Max(1, _verses.Count)); BookmarkValue = Books[_book].Name + "|" + _chapter + "|" + verse; _status = "Saved reading position: " + Books[_book].Name + " " + _chapter + ":" + verse; }
            if (GUILayout.Button(new GUIContent("Open Bookmark", "Go to the place you saved."), GUILayout.Width(125f))) OpenBookmark();
            GUILayout.EndHorizontal();
            GUILayout.Label("Save Bookmark remembers your place: next time you open the Bible it opens where you saved it.", _muted);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("◀ Previous", GUILayout.Width(105f))) MoveChapter(-1);
            if (GUILayout.Button("Next ▶", GUILayout.Width(105f))) MoveChapter(+1);
            GUILayout.Space(8f);
            GUI.SetNextControlName("BibleReferenceInput");
            _reference = GUILayout.TextField(_reference ?? "", GUILayout.MinWidth(150f));
            if (GUILayout.Button("Go to", GUILayout.Width(65f))) GoToReference(_reference);
            GUILayout.EndHorizontal();
            Event e = Event.current;
            // Enter is checked before the search field is drawn, and the event is used so that the
            // field doesn't also process it. The search below then treats it as a button press.
            bool searchEnter = e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) && GUI.GetNameOfFocusedControl() == "BibleSearchInput";
            if (searchEnter) e.Use();
            GUILayout.BeginHorizontal();
            GUI.SetNextControlName("BibleSearchInput");
            _keyword = GUILayout.TextField(_keyword ?? "", GUILayout.MinWidth(220f));
            // One query runs both the plain text search and the concordance lookup.
            if (GUILayout.Button("Search Scripture & Strong's", GUILayout.Width(190f)) || searchEnter) { SearchScripture(_keyword); Concordance.ShowResults(_keyword); }
            if (GUILayout.Button("Verse Words", GUILayout.Width(95f))) Concordance.ShowVerseWords();
            if (GUILayout.Button("Clear", GUILayout.Width(55f))) { _keyword = ""; SearchHits.Clear(); _showSearch = false; Concordance.ClosePopup(); }
            GUILayout.EndHorizontal();
            if (_showSearch)
            {
                _searchScroll = GUILayout.BeginScrollView(_searchScroll, "box", GUILayout.Height(130f));
                if (SearchHits.Count == 0) GUILayout.Label("No matches found.", _muted);
                // Picking a hit jumps to its chapter and highlights its verse.
                foreach (SearchHit hit in SearchHits) if (GUILayout.Button(Books[hit.BookIndex].Name + " " + hit.Chapter + ":" + hit.Verse + "  —  " + ShortText(hit.Text, 115), _small, GUILayout.ExpandWidth(true))) { _book = hit.BookIndex; _chapter = hit.Chapter; _targetVerse = hit.Verse; OpenChapter(); }
                GUILayout.EndScrollView();
            }
            GUILayout.Label(_status, _muted);
            _verseScroll = GUILayout.BeginScrollView(_verseScroll, "box", GUILayout.ExpandHeight(true));
            if (_verses != null) foreach (Verse v in _verses)
            {
                GUILayout.BeginHorizontal();
                // Clicking a verse number makes it the target, which feeds the concordance and the
                // bookmark buttons. The target number is shown in gold.
                if (GUILayout.Button(v.Number == _targetVerse ? "<b><color=#E0B060>" + v.Number + "</color></b>" : "<b>" + v.Number + "</b>", _verseStyle, GUILayout.Width(32f), GUILayout.ExpandHeight(false)))
                    _targetVerse = v.Number;
                GUILayout.Label(v.Text, _verseStyle, GUILayout.ExpandWidth(true));
                GUILayout.EndHorizontal();
                GUILayout.Space(5f);
            }
            GUILayout.EndScrollView();
            DrawHoverTip();
        }

        private static void DrawHoverTip()
        {
            string tip = GUI.tooltip;
            // The tooltip is drawn only on Repaint, and last, so it sits above everything else.
            // GUI.tooltip holds the tip of the control under the cursor among those already drawn
            // in this window.
            if (string.IsNullOrEmpty(tip) || Event.current.type != EventType.Repaint) return;
            Vector2 cursor = Event.current.mousePosition;
            GUIContent content = new GUIContent(tip);
            const float width = 300f;
            float height = _muted.CalcHeight(content, width);
            // The x position is held at least 8 pixels inside the window's right edge, so the
            // 300-wide box stays visible.
            Rect tipRect = new Rect(Mathf.Min(cursor.x + 14f, _window.width - width - 8f), cursor.y + 22f, width, height + 8f);
            GUI.Box(tipRect, GUIContent.none);
            GUI.Label(new Rect(tipRect.x + 4f, tipRect.y + 4f, width - 8f, height), content, _muted);
        }

        /// <summary>Keeps the concordance pointed at the selected verse on screen.</summary>
        private static void UpdateConcordanceContext()
        {
            string text = "";
            // A linear scan by verse number. If the target verse doesn't exist, the text stays
            // empty.
            if (_verses != null) foreach (Verse v in _verses) if (v.Number == _targetVerse) { text = v.Text; break; }
            // The concordance receives a one-based book number.
            Concordance.SetCurrentVerse(_book + 1, _chapter, _targetVerse, Books[_book].Name + " " + _chapter + ":" + _targetVerse, text);
        }

        /// <summary>
        /// Tags such as &lt;b&gt; are stripped first. Plain text of 200 characters with a max of
        /// 115 becomes its first 114 characters plus an ellipsis.
        /// </summary>
        private static string ShortText(string value, int max) { string plain = Regex.Replace(value ?? "", "<.*?>", ""); return plain.Length <= max ? plain : plain.Substring(0, max - 1) + "…"; }

        private static void LoadCorpus()
        {
            try
            {
                // Cleared first so that a second load can't append duplicate verses.
                Chapters.Clear();
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (stream == null) throw new InvalidDataException("Embedded Bible text resource was not found: " + ResourceName);
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            string[] parts = line.Split('|');
                            int book, chapter, number;
                            // Lines with the wrong field count, non-numbers or impossible indexes
                            // are skipped silently. Chapters above a book's count are not checked
                            // here, but they would break the totals check below.
                            if (parts.Length != 4 || !int.TryParse(parts[0], out book) || !int.TryParse(parts[1], out chapter) || !int.TryParse(parts[2], out number) || book < 1 || book > Books.Length || chapter < 1 || number < 1) continue;
                            // Invalid Base64 throws here, and the catch then fails the whole load.
                            string text = FormatScripture(Encoding.UTF8.GetString(Convert.FromBase64String(parts[3])));
                            string key = ChapterKey(book - 1, chapter); List<Verse> list; if (!Chapters.TryGetValue(key, out list)) { list = new List<Verse>(); Chapters.Add(key, list); }
                            list.Add(new Verse(number, text));
                        }
                    }
                }
                int verses = Chapters.Values.Sum(v => v.Count);
                // Exactly 31,102 verses in 1,189 chapters are required. Otherwise the load fails,
                // _loaded stays false, and the reader shows only the error status.
                if (verses != 31102 || Chapters.Count != 1189) throw new InvalidDataException("Bible text integrity check failed. Verses: " + verses + ", chapters: " + Chapters.Count);
                _loaded = true; _status = "Complete offline Bible loaded · 66 books · 1,189 chapters · 31,102 verses";
            }
            catch (Exception error)
            {
                // The error text becomes the reader's status line and is also logged.
                _loadFailed = true; _status = "Could not load the embedded Bible text: " + error.Message;
                if (BrareViaPlugin.Log != null) BrareViaPlugin.Log.LogError(_status);
            }
        }

        private static string FormatScripture(string raw)
        {
            // Only <p> tags are removed, with any attributes; a trailing "THE END" goes too.
            // Decoding comes last so a decoded &lt; is not read as a tag.
            string value = Regex.Replace(raw ?? "", "</?p[^>]*>", "", RegexOptions.IgnoreCase);
            // Removes the phrase only at the very end of the text, with an optional full stop and
            // trailing whitespace.
            value = Regex.Replace(value, "THE END\\.?\\s*$", "", RegexOptions.IgnoreCase);
            return WebUtility.HtmlDecode(value).Trim();
        }

        /// <summary>
        /// Book index 18 with chapter 119 gives "19_119". LoadCorpus passes book − 1, so file
        /// numbering and lookups agree.
        /// </summary>
        private static string ChapterKey(int bookIndex, int chapter) { return (bookIndex + 1).ToString("00") + "_" + chapter.ToString("000"); }

        private static void SelectBook(int index)
        {
            // Switching books always starts at chapter 1, verse 1.
            _book = Mathf.Clamp(index, 0, Books.Length - 1); _chapter = 1; _targetVerse = 1; OpenChapter();
        }

        private static void MoveChapter(int delta)
        {
            int next = _chapter + delta;
            // Crossing a book boundary: going back from Exodus 1 opens Genesis 50. Going back from
            // Genesis 1, or forward from Revelation 22, keeps the same chapter, although the verse
            // still resets.
            if (next < 1) { if (_book > 0) { _book--; _chapter = Books[_book].Chapters; } }
            else if (next > Books[_book].Chapters) { if (_book < Books.Length - 1) { _book++; _chapter = 1; } }
            else _chapter = next;
            _targetVerse = 1; OpenChapter();
        }

        private static void GoToReference(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return;
            // The name is matched lazily, so "1 John 4:8" splits into the name "1 John", chapter 4
            // and verse 8. Without a verse part, verse 1 is used.
            Match match = Regex.Match(input.Trim(), "^(.*?)\\s+(\\d+)(?::(\\d+))?$");
            if (!match.Success) { _status = "Use a reference such as John 3 or Psalm 23:4."; return; }
            string name = match.Groups[1].Value.Trim(); int chapter; int verse = 1;
            // A chapter number too large for int fails to parse and is ignored without a message.
            if (!int.TryParse(match.Groups[2].Value, out chapter)) return;
            if (match.Groups[3].Success) int.TryParse(match.Groups[3].Value, out verse);
            // Names match case-insensitively, and the singular "Psalm" is also accepted for
            // Psalms.
            int index = Array.FindIndex(Books, b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase) || (name.Equals("Psalm", StringComparison.OrdinalIgnoreCase) && b.Name == "Psalms"));
            if (index < 0 || chapter < 1 || chapter > Books[index].Chapters) { _status = "Book or chapter not found."; return; }
            // A verse that didn't parse is 0 and becomes 1; a verse past the chapter's end is
            // clamped by OpenChapter.
            _book = index; _chapter = chapter; _targetVerse = Math.Max(1, verse); OpenChapter();
        }

        private static bool OpenBookmark()
        {
            // Expects Name|chapter with an optional |verse. Any failure returns false so that the
            // caller opens the current chapter instead.
            string[] value = BookmarkValue.Split('|'); int chapter; int verse = 1;
            if (value.Length < 2) return false;
            int index = Array.FindIndex(Books, b => string.Equals(b.Name, value[0], StringComparison.OrdinalIgnoreCase));
            if (index < 0 || !int.TryParse(value[1], out chapter) || chapter < 1 || chapter > Books[index].Chapters) return false;
            if (value.Length > 2) int.TryParse(value[2], out verse);
            _book = index; _chapter = chapter; _targetVerse = Math.Max(1, verse); OpenChapter(); return true;
        }

        /// <summary>
        /// Cleared each time the reader opens, so the reader always starts on the text rather than
        /// the settings.
        /// </summary>
        private static bool _showSettings;

        /// <summary>Every setting the Bible has, in one place. Each setting belongs to the
        /// character, and text size also has an A- / A+ pair on the reader itself.</summary>
        private static void DrawSettings()
        {
            GUILayout.Label("SETTINGS", _heading);
            GUILayout.Space(6f);
            GUILayout.Label("These are kept on your character. The Bible has no settings anywhere else.", _muted);
            GUILayout.Space(10f);
            GUILayout.Label("Text size", GUI.skin.label);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("A-", GUILayout.Width(44f), GUILayout.Height(28f))) StepZoom(-1);
            GUILayout.Label(Mathf.RoundToInt(ZoomValue * 100f) + "%", _muted, GUILayout.Width(60f));
            if (GUILayout.Button("A+", GUILayout.Width(44f), GUILayout.Height(28f))) StepZoom(+1);
            if (GUILayout.Button("Normal", GUILayout.Width(80f), GUILayout.Height(28f))) ZoomValue = 1f;
            GUILayout.EndHorizontal();
            GUILayout.Label("Ctrl and the mouse wheel over the text change it too.", _muted);
            GUILayout.Space(12f);
            GUILayout.Label("Window zoom", GUI.skin.label);
            GUILayout.BeginHorizontal();
            // These go through ScaleValue's setter, which rounds and clamps, so 0.6 minus 0.1
            // stays at 0.6.
            if (GUILayout.Button("-", GUILayout.Width(44f), GUILayout.Height(28f))) ScaleValue -= 0.1f;
            GUILayout.Label(Mathf.RoundToInt(ScaleValue * 100f) + "%", _muted, GUILayout.Width(60f));
            if (GUILayout.Button("+", GUILayout.Width(44f), GUILayout.Height(28f))) ScaleValue += 0.1f;
            if (GUILayout.Button("Normal", GUILayout.Width(80f), GUILayout.Height(28f))) ScaleValue = 1f;
            GUILayout.EndHorizontal();
            GUILayout.Label("Makes the whole window bigger or smaller (60% to 220%); it opens in the middle again when you change it.", _muted);
            GUILayout.Space(12f);
            GUILayout.Label("Saved place", GUI.skin.label);
            string[] value = BookmarkValue.Split('|');
            // Shows "none" unless the bookmark has all three parts.
            GUILayout.Label(value.Length >= 3 ? value[0] + " " + value[1] + ":" + value[2] : "none", _muted);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent("Save this place", "Save your place. The next time you open the Bible it opens here."), GUILayout.Width(130f), GUILayout.Height(28f))) { int verse = Mathf.Clamp(_targetVerse, 1, Math.Max(1, _verses.Count)); BookmarkValue = Books[_book].Name + "|" + _chapter + "|" + verse; _status = "Saved reading position: " + Books[_book].Name + " " + _chapter + ":" + verse; }
            // The reader returns to the text only when the bookmark was valid and opened.
            if (GUILayout.Button("Go to it", GUILayout.Width(100f), GUILayout.Height(28f))) { if (OpenBookmark()) _showSettings = false; }
            // Resets the bookmark to the default that SyncStore uses, rather than removing the
            // stored entry.
            if (GUILayout.Button("Forget it", GUILayout.Width(100f), GUILayout.Height(28f))) BookmarkValue = "Genesis|1|1";
            GUILayout.EndHorizontal();
            GUILayout.Label("The Bible opens at your saved place the next time you open it.", _muted);
            GUILayout.Space(12f);
            GUILayout.Label("Faith", GUI.skin.label);
            GUILayout.Label(FaithUI.Summary(), _muted);
            if (GUILayout.Button(FaithUI.BarShown ? "Hide the faith bar" : "Show the faith bar", GUILayout.Width(180f), GUILayout.Height(28f))) FaithUI.ToggleBar();
            GUILayout.Label("Faith is gained by reading the scriptures, and what you gain is yours for good, up to 100. In a fight a blessing may come, healing you or striking a creature with lightning; each one spends some faith, and it fills back like stamina when you are out of a fight, up to what you have gained. The bar can be moved with the HUD layout key (F8).", _muted);
            DrawHoverTip();
        }

        private static void SearchScripture(string query)
        {
            // Each search replaces the previous hits and shows the results list, even when the
            // query is empty.
            SearchHits.Clear(); _showSearch = true;
            if (!_loaded || string.IsNullOrWhiteSpace(query)) { _status = "Enter a word or phrase to search all 31,102 verses."; return; }
            string needle = query.Trim();
            // A case-insensitive substring match over the formatted verse text, in canonical book
            // order and ascending chapter order. It stops at the 100th hit, keeping the capped
            // status message.
            for (int b = 0; b < Books.Length; b++) for (int c = 1; c <= Books[b].Chapters; c++) { List<Verse> verses; if (!Chapters.TryGetValue(ChapterKey(b, c), out verses)) continue; foreach (Verse v in verses) { if (v.Text.IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0) continue; SearchHits.Add(new SearchHit(b, c, v.Number, v.Text)); if (SearchHits.Count >= 100) { _status = "Showing the first 100 matches. Refine your search for more specific results."; return; } } }
            _status = "Search complete · " + SearchHits.Count + " match(es).";
        }

        private static void OpenChapter()
        {
            // Called on every chapter change, before the loaded check, so it runs even when the
            // text is unavailable.
            FaithUI.Flipped();
            if (!_loaded) return;
            string key = ChapterKey(_book, _chapter);
            // An unknown key gives an empty list, so the drawing loops always have a list.
            if (!Chapters.TryGetValue(key, out _verses)) _verses = new List<Verse>();
            if (_verses.Count == 0) _status = "This chapter was not found in the embedded Bible corpus."; else _status = Books[_book].Name + " " + _chapter + " · " + _verses.Count + " verses · available offline";
            // Clamps the target into the chapter's range. Psalm 117 has 2 verses, so a target of 5
            // becomes 2.
            _targetVerse = Mathf.Clamp(_targetVerse, 1, Math.Max(1, _verses.Count));
            // Estimates the target's scroll offset at 42 pixels per verse, so verse 16 scrolls to
            // 630.
            _verseScroll = new Vector2(0f, Mathf.Max(0, _targetVerse - 1) * 42f);
        }
    }
}
