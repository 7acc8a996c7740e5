using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrareVia
{
    /// <summary>
    /// The talk-and-trade panel with a viking frame and an in-panel scrollbar. Fixed-size windows cut
    /// content on small screens, so the topic list lives in a viewport with a scrollbar. The close X keeps
    /// the unified 12px gap below the ornate top band, the same clearance as the inventory window.
    /// </summary>
    internal sealed class ThorTalk : MonoBehaviour
    {
        /// <summary>
        /// One panel instance is built on the first Show and kept; later opens only refill its
        /// rows.
        /// </summary>
        private static ThorTalk _inst;
        private bool _open;
        private ThorBody _who;
        private GameObject _root;
        private CanvasScaler _scaler;
        private Text _title;
        private Text _say;
        private RectTransform _list;
        private RectTransform _sayRt;
        private RectTransform _view;
        private RectTransform _win;
        private float _sayH = 70f;
        private const float MaxH = 760f;
        private const float W = 520f;
        private const float H = 500f;
        private const float FrameBand = 12f;
        private const float FrameInset = 5f;

        internal static bool IsOpen => _inst != null && _inst._open;

        /// <summary>The rect the panel actually draws, or null while it is closed.</summary>
        internal static RectTransform WindowRect =>
            _inst != null && _inst._open && _inst._root != null && _inst._root.activeInHierarchy
                ? _inst._win : null;

        /// <summary>The band between the frame's outer edge and its content, in pixels, so the close button clears the
        /// beveled frame by the same 12px the inventory window does.</summary>
        private static float Clear => VikingStyle.Clearance(FrameBand, FrameInset) - 6f;

        internal static void Show(ThorBody who)
        {
            // The greeting, each topic's question and its answer are reloaded every time the panel opens.
            ThorLines.Load();
            if (_inst == null)
            {
                // DontDestroyOnLoad keeps this object and its canvas across scene loads, so Build
                // runs only once.
                GameObject go = new GameObject("EternalThorTalk");
                DontDestroyOnLoad(go);
                _inst = go.AddComponent<ThorTalk>();
                _inst.Build();
            }
            // _who is set before Main so the row handlers and Update's distance check see the
            // character just spoken to.
            _inst._who = who;
            _inst._open = true;
            _inst._root.SetActive(true);
            _inst.Main();
            // UGUI's StandaloneInputModule is the only thing that feeds pointer events to a Canvas, and none is
            // guaranteed to exist when the panel opens.
            if (EventSystem.current == null)
            {
                GameObject es = new GameObject("EternalThorEventSystem");
                es.AddComponent<EventSystem>();
                es.AddComponent<StandaloneInputModule>();
                DontDestroyOnLoad(es);
            }
        }

        internal static void Hide()
        {
            if (_inst == null) return;
            _inst._open = false;
            if (_inst._root != null) _inst._root.SetActive(false);
        }

        private void Update()
        {
            if (!_open) return;
            Player p = Player.m_localPlayer;
            // Unity objects that have been destroyed compare equal to null, so a despawned
            // character also closes the panel, as does moving more than 8 units away.
            if (p == null || p.IsDead() || _who == null
                || Vector3.Distance(p.transform.position, _who.transform.position) > 8f)
            {
                Hide();
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Hide();
                return;
            }

            // Follows the screen height, as the game's HUD does.
            float f = Mathf.Max(0.6f, Screen.height / 1080f);
            // The scaler is written only when the factor actually moves. Below 648 px of screen
            // height the 0.6 floor holds: 600 px gives 0.6, not 0.56.
            if (_scaler != null && Mathf.Abs(_scaler.scaleFactor - f) > 0.001f) _scaler.scaleFactor = f;
        }

        private void Main()
        {
            _title.text = ThorLines.Name;
            Say(ThorLines.Fill(ThorLines.Greeting));
            // The greeting is one line, so the say-line does not eat most of the window any more.
            Split(70f);
            Clear0();
            // Rows stack top-down in the order they are added, and each default row takes 40 units
            // (34 high plus a 6 gap).
            float y = 0f;
            if (Thor.HandlesDungeons)
            {
                Add("<color=#ffc66b>Send me into an Endless Dungeon</color>", () =>
                {
                    // Hide runs first, so this panel is closed before the dungeon or the market
                    // takes over.
                    ThorBody b = _who;
                    Hide();
                    Thor.EnterDungeon(b);
                }, ref y);
            }
            foreach (ThorLines.Topic topic in ThorLines.Topics)
            {
                ThorLines.Topic t = topic;
                Add(t.Title, () => TopicPage(t), ref y);
            }
            if (Thor.InsteadOfHugin)
            {
                ThorLines.Topic t = ThorLines.Counsel();
                Add(t.Title, () => TopicPage(t), ref y);
            }
            if (ThorMarket.Enabled != null && ThorMarket.Enabled.Value)
            {
                Add("<color=#ffd24a>Trade</color> <size=12>- buy and sell</size>", () =>
                {
                    ThorBody b = _who;
                    Hide();
                    ThorMarket.OpenAtThor(b);
                }, ref y);
            }
            if (Thor.FreeRepair != null && Thor.FreeRepair.Value)
            {
                Add("<color=#9fd7ff>Mend my gear</color> <size=12>- free</size>", () =>
                {
                    int n = Thor.RepairAll(Player.m_localPlayer);
                    // A count of 1 reads "piece" and any other positive count reads "pieces"; 0
                    // falls through to the whole-gear line.
                    Say(n > 0
                        ? string.Format("There. {0} piece{1} made whole again. Go break them on something worthy.",
                            n, n == 1 ? "" : "s")
                        : "Your gear is whole. Nothing for my hammer today.");
                }, ref y);
            }
            Add("Farewell", Hide, ref y);
            Done(y);
        }

        private void TopicPage(ThorLines.Topic topic)
        {
            _title.text = ThorLines.Name + " - " + topic.Title;
            // The opening line is short again, so the second page's question list takes the room the greeting no longer
            // needs.
            Say("Ask.");
            // A 26-high say-line holds the single short line and leaves the rest to the questions.
            Split(26f);
            Clear0();
            float y = 0f;
            foreach (var item in topic.Items)
            {
                var i = item;
                // A question may carry the same placeholders as the answers, so it is filled the same way.
                Add(ThorLines.Fill(i.Item1), () => Answer(topic, i), ref y);
            }
            Add("Back", Main, ref y);
            Done(y);
        }

        private void Answer(ThorLines.Topic topic, (string, string) i)
        {
            _title.text = ThorLines.Name + " - " + topic.Title;
            Say("<color=#ffc66b>" + ThorLines.Fill(i.Item1) + "</color>\n" + ThorLines.Fill(i.Item2));
            // An answer is the only thing this page carries, so it gets the room.
            Split(H - Clear * 2f - 40f - 84f);
            Clear0();
            float y = 0f;
            Add("Ask something else", () => TopicPage(topic), ref y);
            Add("Back", Main, ref y);
            Done(y);
        }

        private void Say(string s)
        {
            _say.text = s;
        }

        /// <summary>Gives the say-line the given height and moves the topic list below it.</summary>
        private void Split(float sayHeight)
        {
            // The list keeps at least two buttons' room too, so a page with a long say-text cannot collapse
            // the topics into zero height behind it.
            sayHeight = Mathf.Clamp(sayHeight, 20f, H - Clear * 2f - 40f - 40f);
            // The viewport's height is H - 2*Clear - 40 - sayHeight. Answer's request leaves it
            // 84, which fits its two 40-unit rows (80).
            _sayH = sayHeight;
            // These offsets match Build's starting layout when sayHeight is 70: a 70-high
            // say-line, with the view starting 76 (70 + 6) below it.
            _sayRt.offsetMin = new Vector2(Clear + 6f, -Clear - 34f - sayHeight);
            _sayRt.offsetMax = new Vector2(-Clear - 6f, -Clear - 34f);
            _view.offsetMax = new Vector2(-Clear, -Clear - 34f - sayHeight - 6f);
        }

        private void Clear0()
        {
            // Destroy takes effect at the end of the frame, so the old rows are still children
            // while the new page adds its own. Each row is placed by an explicit position, so the
            // old ones do not shift the new ones.
            for (int i = _list.childCount - 1; i >= 0; i--) Destroy(_list.GetChild(i).gameObject);
        }

        private void Add(string label, Action click, ref float y, float h = 34f)
        {
            // The 14 units trimmed from the viewport width keep the rows clear of the 8-wide
            // scrollbar, which sits 1 unit in from the right edge.
            RectTransform rt = MakeButton(_list, label, new Vector2(W - Clear * 2f - 14f, h), click);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(0f, y);
            // y ends one gap below the last row, so after n default rows -y is 40n.
            y -= h + 6f;
        }

        private void Done(float y)
        {
            if (_win != null)
            {
                // The window grows with the rows it shows, up to the cap or the screen height, whichever is
                // smaller; past that the list scrolls.
                float chrome = Clear + 34f + _sayH + 6f;
                // innerOffset is the viewport height, H - 2*Clear - 40 - _sayH.
                float innerOffset = H - Clear - chrome;
                // This equals the larger of the viewport height and the rows' height -y.
                float content = innerOffset + Mathf.Max(0f, -y - innerOffset);
                // Every unit the rows run past the viewport adds one unit to the window height.
                // Above 648 px of screen height, Screen.height divided by the scale is 1080, so
                // the cap is MaxH. Only below 480 px does the screen limit bind: a 400 px screen
                // at scale 0.6 allows 400/0.6 - 40, about 627.
                float fit = Mathf.Clamp(H + Mathf.Max(0f, content - innerOffset), H,
                    Mathf.Min(MaxH, Screen.height / Mathf.Max(0.6f, Screen.height / 1080f) - 40f));
                _win.sizeDelta = new Vector2(W, fit);
            }
            // -y is the rows' total height, and the list scrolls only when it exceeds the
            // viewport.
            _list.sizeDelta = new Vector2(_list.sizeDelta.x, -y);
            // Every page starts scrolled back to the top.
            _list.anchoredPosition = new Vector2(_list.anchoredPosition.x, 0f);
        }

        private void Build()
        {
            _root = new GameObject("EternalThorCanvas");
            _root.transform.SetParent(transform, false);
            Canvas c = _root.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvases with a lower sorting order draw beneath this one.
            c.sortingOrder = 32050;
            // Scales with the screen height (reference height 1080), so the panel grows on larger screens
            // without changing the layout at 1080p.
            _scaler = _root.AddComponent<CanvasScaler>();
            // The factor is set by hand here and kept in step with Screen.height by Update,
            // including the 0.6 floor.
            _scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            _scaler.scaleFactor = Mathf.Max(0.6f, Screen.height / 1080f);
            _root.AddComponent<GraphicRaycaster>();

            GameObject w = new GameObject("Window", typeof(RectTransform), typeof(Image));
            w.transform.SetParent(_root.transform, false);
            RectTransform rt = (RectTransform)w.transform;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(W, H);
            _win = rt;
            InventoryLook.MatchInventory(w.GetComponent<Image>(), rt, 17,
                FrameBand, FrameInset);
            VikingStyle.CloseX(rt, Hide, Clear - 6f);

            _title = MakeText(rt, "Thor", 22, TextAnchor.MiddleCenter, VikingStyle.Title);
            RectTransform tr = _title.rectTransform;
            tr.pivot = new Vector2(0.5f, 1f);
            tr.anchorMin = tr.anchorMax = new Vector2(0.5f, 1f);
            tr.anchoredPosition = new Vector2(0f, -Clear); // gap below the top edge; the close X sits beside it
            tr.sizeDelta = new Vector2(W - Clear * 2f - 40f, 30f);

            _say = MakeText(rt, "", 16, TextAnchor.UpperLeft, VikingStyle.TextCol);
            _say.horizontalOverflow = HorizontalWrapMode.Wrap;
            _say.verticalOverflow = VerticalWrapMode.Truncate;
            _sayRt = _say.rectTransform;
            _sayRt.anchorMin = new Vector2(0f, 1f);
            _sayRt.anchorMax = new Vector2(1f, 1f);
            _sayRt.pivot = new Vector2(0.5f, 1f);
            _sayRt.offsetMin = new Vector2(Clear + 6f, -Clear - 34f - 70f);
            _sayRt.offsetMax = new Vector2(-Clear - 6f, -Clear - 34f);
            // Best fit shrinks long answers from 15 down to 11 before Truncate cuts lines off the
            // bottom.
            _say.resizeTextForBestFit = true;
            _say.resizeTextMinSize = 11;
            _say.resizeTextMaxSize = 15;

            // The topic list in a viewport that scrolls with the mouse wheel when the pages run past the window,
            // with an in-window scrollbar on its right edge.
            GameObject vp = new GameObject("View", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            vp.transform.SetParent(rt, false);
            RectTransform vr = (RectTransform)vp.transform;
            _view = vr;
            vr.anchorMin = Vector2.zero;
            vr.anchorMax = Vector2.one;
            vr.offsetMin = new Vector2(Clear, Clear);
            // Starts below the title and the say-text, so the topic list does not slide up underneath them.
            vr.offsetMax = new Vector2(-Clear, -Clear - 34f - 76f);
            vp.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f); // needs a graphic to clip

            GameObject content = new GameObject("List", typeof(RectTransform));
            content.transform.SetParent(vr, false);
            _list = (RectTransform)content.transform;
            _list.pivot = new Vector2(0f, 1f);
            _list.anchorMin = _list.anchorMax = new Vector2(0f, 1f);
            _list.anchoredPosition = Vector2.zero;
            // This 10-unit height is only a starting value; Done sets the real height on every
            // page.
            _list.sizeDelta = new Vector2(W - Clear * 2f, 10f);

            ModWindowSize.WheelScroll sr = vp.AddComponent<ModWindowSize.WheelScroll>();
            sr.content = _list;
            sr.viewport = vr;
            sr.horizontal = false;
            sr.vertical = true;
            // Clamped movement with no inertia makes the list stop at its ends instead of bouncing
            // or coasting.
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.inertia = false;
            sr.scrollSensitivity = 110f;
            GameObject bar = new GameObject("Bar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            bar.transform.SetParent(vr, false);
            RectTransform barRt = (RectTransform)bar.transform;
            barRt.anchorMin = new Vector2(1f, 0f);
            barRt.anchorMax = new Vector2(1f, 1f);
            barRt.pivot = new Vector2(1f, 0.5f);
            barRt.sizeDelta = new Vector2(8f, -4f);
            barRt.anchoredPosition = new Vector2(-1f, 0f);
            bar.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.45f);
            GameObject area = new GameObject("Area", typeof(RectTransform));
            area.transform.SetParent(barRt, false);
            RectTransform areaRt = (RectTransform)area.transform;
            areaRt.anchorMin = Vector2.zero;
            areaRt.anchorMax = Vector2.one;
            areaRt.offsetMin = areaRt.offsetMax = Vector2.zero;
            GameObject handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handle.transform.SetParent(areaRt, false);
            RectTransform handleRt = (RectTransform)handle.transform;
            handleRt.offsetMin = handleRt.offsetMax = Vector2.zero;
            Image handleImg = handle.GetComponent<Image>();
            handleImg.color = new Color(0.45f, 0.62f, 0.85f, 0.9f);
            Scrollbar bar0 = bar.GetComponent<Scrollbar>();
            bar0.handleRect = handleRt;
            bar0.targetGraphic = handleImg;
            // BottomToTop matches the ScrollRect's vertical position, where 1 is the top.
            bar0.direction = Scrollbar.Direction.BottomToTop;
            sr.verticalScrollbar = bar0;
            // AutoHide hides the bar while all the rows fit in the viewport.
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            // The canvas starts hidden; Show activates it.
            _root.SetActive(false);
        }

        private static Text MakeText(Transform parent, string s, int size, TextAnchor anchor, Color col)
        {
            GameObject go = new GameObject("Text", typeof(RectTransform), typeof(Text), typeof(Shadow));
            go.transform.SetParent(parent, false);
            Text t = go.GetComponent<Text>();
            t.font = VikingStyle.Font();
            t.fontSize = size;
            t.alignment = anchor;
            t.color = col;
            t.text = s;
            t.supportRichText = true;
            // Labels take no raycasts, so a click on the text reaches the button's Image beneath
            // it.
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            Shadow sh = go.GetComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.8f);
            return t;
        }

        private static RectTransform MakeButton(Transform parent, string label, Vector2 size, Action onClick)
        {
            GameObject go = new GameObject("Btn", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.sizeDelta = size;
            Text t = MakeText(go.transform, label, 15, TextAnchor.MiddleLeft, VikingStyle.TextCol);
            t.rectTransform.anchorMin = Vector2.zero;
            t.rectTransform.anchorMax = Vector2.one;
            t.rectTransform.offsetMin = new Vector2(14f, 0f);
            t.rectTransform.offsetMax = new Vector2(-6f, 0f);
            Button b = go.GetComponent<Button>();
            b.targetGraphic = go.GetComponent<Image>();
            VikingStyle.StyleButton(b, t, VikingStyle.ButtonBg, VikingStyle.TextCol, 0, 500 + label.Length, true);
            b.onClick.AddListener(() => onClick());
            return rt;
        }
    }
}
