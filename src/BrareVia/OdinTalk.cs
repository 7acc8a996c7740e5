/*
 * Runs a single persistent on-screen dialog with Odin, made of a title over a scrolling list of
 * text and buttons. Show creates the one instance the first time, builds its canvas once, and then
 * reuses it. Every page method follows the same order: Begin clears the list, AddText and
 * AddButton fill it, and End lays it out and scrolls to the top. Each button's delegate calls
 * another page method, so pages are rebuilt from scratch on every step. Update closes the window
 * when the player walks away, dies or presses Escape, and it also handles the mouse wheel and UI
 * scale.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrareVia
{
    // Odin at his stone as a window: a viking panel with a scrollable list of
    // things to ask him. He talks about enchantments and the stones themselves,
    // and enchants gear for the player.
    internal sealed class OdinTalk : MonoBehaviour
    {
        /// <summary>
        /// The one instance, created by the first Show and kept across scene loads. IsOpen reports
        /// false and Hide does nothing while it is still null.
        /// </summary>
        static OdinTalk _inst;
        /// <summary>
        /// Set by Show and cleared by Hide; Update skips all of its checks while this is false.
        /// </summary>
        bool _open;
        /// <summary>
        /// The Odin body the window was opened at. Update closes the window once it is null or more
        /// than 8 units from the local player.
        /// </summary>
        OdinBody _who;
        /// <summary>
        /// Canvas that holds the whole window. It is switched on and off rather than destroyed, so
        /// Build runs only once per instance.
        /// </summary>
        GameObject _root;
        Text _title;
        /// <summary>
        /// Parent of the current page's rows; Begin empties it, then AddText and AddButton add to
        /// it.
        /// </summary>
        RectTransform _content;
        ScrollRect _scroll;

        internal static bool IsOpen { get { return _inst != null && _inst._open; } }

        static Font TheFont()
        {
            return VikingStyle.Font();
        }

        internal static void Show(OdinBody who)
        {
            // The lines are loaded before any page is built, because Main reads the greeting and
            // topics from OdinLines.
            OdinLines.Load();
            // Only the first call builds anything; later calls reuse the hidden canvas.
            if (_inst == null)
            {
                var go = new GameObject("EternalOdinTalk");
                DontDestroyOnLoad(go);
                _inst = go.AddComponent<OdinTalk>();
                _inst.Build();
            }
            // Opening at another body retargets Update's distance check to that body.
            _inst._who = who;
            _inst._open = true;
            _inst._root.SetActive(true);
            // Opening always starts on the main page, whichever page was showing when the window
            // was last hidden.
            _inst.Main();
            // The game's EventSystem is freed on its way out of the world, and a
            // button with no EventSystem does nothing - which would leave this
            // window open and unclickable. Make sure there is one for it.
            if (EventSystem.current == null)
            {
                // Kept across scene loads, as the window itself is.
                var es = new GameObject("EternalOdinEventSystem");
                es.AddComponent<EventSystem>();
                es.AddComponent<StandaloneInputModule>();
                DontDestroyOnLoad(es);
            }
        }

        internal static void Hide()
        {
            // Hide only deactivates the canvas, and the old page stays until Show rebuilds it.
            // Calling Hide before any Show is harmless.
            if (_inst == null) return;
            _inst._open = false;
            if (_inst._root != null) _inst._root.SetActive(false);
        }

        void Update()
        {
            if (!_open) return;
            Player pl = Player.m_localPlayer;
            // The window closes when there is no local player, the player is dead, the body is
            // gone, or the player is more than 8 units away.
            if (pl == null || pl.IsDead() || _who == null ||
                Vector3.Distance(pl.transform.position, _who.transform.position) > 8f)
            {
                Hide();
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Hide();
                return;
            }
            // The mouse wheel scrolls the page directly, wherever the cursor is.
            float sc = Input.mouseScrollDelta.y;
            // One wheel notch moves the position by 0.36 of the range, so about three notches
            // cross a whole page. The clamp keeps the position within 0 (bottom) to 1 (top), and
            // wheel up moves toward the top.
            if (Mathf.Abs(sc) > 0.01f && _scroll != null)
            {
                _scroll.verticalNormalizedPosition =
                    Mathf.Clamp01(_scroll.verticalNormalizedPosition + (sc * 0.36f));
            }
            CanvasScaler sl = _root.GetComponent<CanvasScaler>();
            // Worked example for the scale, which is rechecked each frame so a resolution change
            // takes effect: 1440 pixels high gives 1.333, 720 gives 0.667, and 540 gives 0.5,
            // which is raised to the 0.6 floor. The scale is only written when it differs by more
            // than 0.001.
            float target = Mathf.Max(0.6f, Screen.height / 1080f);
            if (sl != null && Mathf.Abs(sl.scaleFactor - target) > 0.001f)
            {
                sl.scaleFactor = target;
            }
        }

        void Main()
        {
            string av = OdinNpc.Shown;
            _title.text = av;
            Begin();
            AddText(OdinLines.Fill(OdinLines.Greeting));
            // The dungeon entry appears only when HasRegularDungeonAccess allows it, and it is
            // placed above the topics.
            if (OdinNpc.HasRegularDungeonAccess())
                AddButton("<color=#ffc66b>Enter an Endless Dungeon</color> <size=12>" +
                    "- choose a regular dungeon</size>", delegate
                    {
                        // The player is read at click time; the window is hidden before the
                        // dungeon entry runs.
                        Player pl = Player.m_localPlayer;
                        Hide();
                        EndlessPortal.EnterViaOdin(pl);
                    }, 46f);
            foreach (OdinLines.Topic t in OdinLines.Topics)
            {
                // Each button's delegate captures its own topic.
                OdinLines.Topic topic = t;
                AddButton(topic.Title, delegate { TopicPage(topic); });
            }
            // The enchantments topic comes from a separate call and is listed after the regular
            // topics.
            OdinLines.Topic ench = OdinLines.Enchantments();
            AddButton(ench.Title, delegate { TopicPage(ench); });
            AddButton("<color=#7fd0ff>Enchant my gear</color>", EnchantPage);
            AddButton("Farewell", Hide);
            End();
        }

        /// <summary>
        /// Each topic item is a pair: Item1 is the question used as the button label, and Item2 is
        /// the answer shown by Answer.
        /// </summary>
        void TopicPage(OdinLines.Topic topic)
        {
            _title.text = OdinNpc.Shown + " - " + topic.Title;
            Begin();
            AddText("Ask.");
            foreach (var it in topic.Items)
            {
                var item = it;
                AddButton(OdinLines.Fill(item.Item1), delegate { Answer(topic, item); });
            }
            AddButton("Back", Main);
            End();
        }

        void Answer(OdinLines.Topic topic, (string, string) item)
        {
            _title.text = OdinNpc.Shown + " - " + topic.Title;
            Begin();
            // The question is repeated in gold above the answer, and both pass through Fill. The
            // two buttons lead back to the same topic or to the main page.
            AddText("<color=#ffc66b>" + OdinLines.Fill(item.Item1) + "</color>\n\n" +
                OdinLines.Fill(item.Item2));
            AddButton("Ask something else", delegate { TopicPage(topic); });
            AddButton("Back", Main);
            End();
        }

        // The enchanting rites.
        void EnchantPage()
        {
            _title.text = OdinNpc.Shown + " - enchantments";
            Begin();
            AddText("Wear or hold what you want enchanted. One of each at a time.");
            // Only the value "Strongest" makes the text say plain damage; a missing config or any
            // other value says lightning damage. For example, Damage() of 25 gives "weapon, +25
            // lightning damage", since the "0" format rounds to a whole number.
            string thor = ThrudrStone.DamageType != null && ThrudrStone.DamageType.Value == "Strongest"
                ? " damage" : " lightning damage";
            // The helmet text promises map circles only when the MapCircles config is on and
            // StoneMapCircles.NeedsHelmet is true.
            Ench("#7fd0ff", "Enchant my helmet",
                (CorruptedStones.MapCircles.Value && StoneMapCircles.NeedsHelmet
                    ? "compass and map show the Corrupted Stones of Sveigðir"
                    : "senses the Corrupted Stones of Sveigðir"),
                StoneSense.PriceText(), StoneSense.Gate.Value, StoneSense.Enchant);
            Ench("#7fd0ff", "Raven Stone Enchantment", "cape, flight",
                Flight.PriceText(), Flight.Gate.Value, Flight.Enchant);
            Ench("#b07fff", "Thrúðr Stone Enchantment",
                "weapon, +" + ThrudrStone.Damage().ToString("0") + thor,
                ThrudrStone.PriceText(), ThrudrStone.Gate.Value, ThrudrStone.Enchant);
            Ench("#5f9bff", "Bifröst Stone Enchantment", "greaves, travel by the map",
                BifrostStone.PriceText(), BifrostStone.Gate.Value, BifrostStone.Enchant);
            Ench("#ff9a3c", "Valkyrie Stone Enchantment", "breastplate, souls from kills",
                ValkyrieStone.PriceText(), ValkyrieStone.Gate.Value, ValkyrieStone.Enchant);
            Ench("#5fe08a", "Norn Stone Enchantment", "belt, a death turned back",
                NornStone.PriceText(), NornStone.Gate.Value, NornStone.Enchant);
            Ench("#ff5a5a", "Loki Stone Enchantment", "shield, blows bend to weakness",
                LokiStone.PriceText(), LokiStone.Gate.Value, LokiStone.Enchant);
            // The trade row appears only when the Loki gate's waiting text is empty, the same test
            // Ench uses to show the Loki button as open.
            if (StoneSense.Waiting(LokiStone.Gate.Value).Length == 0)
            {
                AddButton("<color=#ff5a5a>Loki Stone: trade materials</color> <size=12>" +
                    "- same-tier materials for each other</size>", TransmutePage, 40f);
            }
            // Passing an enchantment on is offered whatever the gates say.
            AddButton("<color=#e8d9a8>Pass an enchantment on</color> <size=12>- " +
                "make a given item's power yours</size>", TransferPage, 40f);
            AddButton("Back", Main);
            End();
        }

        // A stone's button, greyed and showing what it waits on while its gate is still closed.
        void Ench(string colour, string title, string what, string price, string gate, System.Action enchant)
        {
            // An empty waiting text means the gate is open, and then the coloured title and price
            // are shown. Otherwise the row is grey and shows "After" followed by the waiting text
            // in place of the price. A click hides the window before running enchant. A height of
            // 50 fits the two lines.
            string waiting = StoneSense.Waiting(gate);
            if (waiting.Length == 0)
            {
                AddButton("<color=" + colour + ">" + title + "</color> <size=12>- " + what + "</size>\n" +
                    "<size=12>" + price + "</size>",
                    delegate { Hide(); enchant(); }, 50f);
            }
            else
            {
                AddButton("<color=#8a8a8a>" + title + "</color> <size=12><color=#8a8a8a>- " + what + "</color></size>\n" +
                    "<size=12><color=#c08a5a>After " + waiting + "</color></size>",
                    delegate { Hide(); enchant(); }, 50f);
            }
        }

        // Bind enchanted items that were bound to another player to the local one.
        void TransferPage()
        {
            _title.text = OdinNpc.Shown + " - pass it on";
            // Each entry in Foreign is: the item, its key, the enchantment name, a colour, and a
            // flag that adds the "your own passes" note.
            var foreign = DivineStones.Foreign(Player.m_localPlayer);
            // An empty TransferCost config makes the binding free; otherwise its price text is
            // shown.
            string cost = string.IsNullOrEmpty(DivineStones.TransferCost.Value)
                ? "freely" : "for " + StoneSense.PriceTextOf(DivineStones.TransferCost.Value);
            Begin();
            AddText(foreign.Count > 0
                ? "An enchanted thing works only for the one it is bound to. These were bound to another; " +
                  "I bind them to you " + cost + ", and they stop working for the giver."
                : "An enchanted thing works only for the one it is bound to. " +
                  "Let its owner give it to you, carry it in your bag, and I bind its power to you.");
            foreach (var f in foreign)
            {
                ItemDrop.ItemData it = f.Item1; string key = f.Item2; string name = f.Item3;
                // The item's shared name is localised when Localization exists, and otherwise the
                // raw name is shown.
                string on = Localization.instance != null
                    ? Localization.instance.Localize(it.m_shared.m_name) : it.m_shared.m_name;
                string note = f.Item5 ? "\n<size=12><color=#c08a5a>Your own " + name + " passes to this one.</color></size>" : "";
                // Rows that carry the note are 50 high to fit the second line; the others are 40.
                // After Bind the page is rebuilt, so Foreign is queried again.
                AddButton("<color=" + f.Item4 + ">" + name + "</color> <size=12>- on your " + on + "</size>" + note,
                    delegate { DivineStones.Bind(it, key, name); TransferPage(); }, f.Item5 ? 50f : 40f);
            }
            AddButton("Back", EnchantPage);
            End();
        }

        // The Loki Stone's transmutation: a material for another of its kind.
        void TransmutePage()
        {
            _title.text = OdinNpc.Shown + " - trade";
            Player pl = Player.m_localPlayer;
            // A non-empty reason from Blocked replaces the whole page with that reason and a Back
            // button.
            string why = LokiStone.Blocked(pl);
            Begin();
            if (why.Length > 0)
            {
                AddText(why);
                AddButton("Back", EnchantPage);
                End();
                return;
            }
            List<string> have = LokiStone.Tradable(pl);
            // For example, with Give 3, Get 1 and Fee 10, the text reads "3 of a material for 1 of
            // another of its kind for 10 Coins." With a fee of 0 or less, the coin part is left
            // out.
            string fee = LokiStone.Fee.Value > 0 ? " for " + LokiStone.Fee.Value + " Coins" : "";
            AddText(have.Count > 0
                ? string.Format("{0} of a material for {1} of another of its kind{2}. What do you give?",
                    LokiStone.Give.Value, LokiStone.Get.Value, fee)
                : string.Format("You hold no material I can trade ({0} of one are needed).", LokiStone.Give.Value));
            foreach (string from in have)
            {
                string f = from;
                // Each row shows the player's current held count, taken when the page is built.
                AddButton(string.Format("Give {0} {1} <size=12>({2} held)</size>",
                    LokiStone.Give.Value, LokiStone.Nice(f), LokiStone.Held(pl, f)),
                    delegate { TransmuteTo(f); });
            }
            AddButton("Back", EnchantPage);
            End();
        }

        void TransmuteTo(string from)
        {
            _title.text = OdinNpc.Shown + " - trade";
            Begin();
            // Lists every target that LokiStone.Targets gives for the chosen material.
            AddText(string.Format("You give {0} {1}. What do you take?", LokiStone.Give.Value, LokiStone.Nice(from)));
            foreach (string tg in LokiStone.Targets(from))
            {
                string t = tg;
                AddButton(string.Format("Take {0} {1}", LokiStone.Get.Value, LokiStone.Nice(t)),
                    delegate { LokiStone.Transmute(from, t); TransmutePage(); });
            }
            AddButton("Back", TransmutePage);
            End();
        }

        void Begin()
        {
            // Every row of the previous page is destroyed before the new rows are added.
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(_content.GetChild(i).gameObject);
            }
        }

        void End()
        {
            // The layout is rebuilt at once so the content height from the size fitter is current.
            // Then the view is scrolled to the top (1), so each page opens at its first line.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            if (_scroll != null) _scroll.verticalNormalizedPosition = 1f;
        }

        void AddText(string s)
        {
            var go = new GameObject("Say", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(_content, false);
            Text t = go.GetComponent<Text>();
            t.font = VikingStyle.Font(); t.fontSize = 17; t.color = VikingStyle.TextCol;
            t.alignment = TextAnchor.UpperLeft; t.supportRichText = true;
            // Not a raycast target, so the text never takes clicks from the rows below it.
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Wrapping with vertical overflow lets long text report its full preferred height, so
            // the layout gives it as many lines as it needs.
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.text = s;
        }

        // A row button on the current page, or in `parent` when one is given.
        void AddButton(string label, System.Action click, float height = 36f,
            Transform parent = null, float flexW = -1f, float prefW = -1f)
        {
            // A parent of null puts the row on the current page. Negative flexW and non-positive
            // prefW leave those layout values unset, while a flexW of 0 is still applied.
            var go = new GameObject("Btn",
                typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            go.transform.SetParent(parent != null ? parent : _content, false);
            LayoutElement le = go.GetComponent<LayoutElement>();
            le.preferredHeight = height;
            if (flexW >= 0f) le.flexibleWidth = flexW;
            if (prefW > 0f) le.preferredWidth = prefW;
            Image img = go.GetComponent<Image>();
            Button b = go.GetComponent<Button>();
            b.targetGraphic = img;
            var tgo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            tgo.transform.SetParent(go.transform, false);
            Text t = tgo.GetComponent<Text>();
            t.font = VikingStyle.Font(); t.fontSize = 16; t.color = VikingStyle.TextCol;
            t.alignment = TextAnchor.MiddleLeft; t.supportRichText = true;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            // The label is inset 14 on the left and 8 on the right, and truncated to the button's
            // height.
            t.verticalOverflow = VerticalWrapMode.Truncate;
            t.text = label;
            RectTransform tr = t.rectTransform;
            tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one;
            tr.offsetMin = new Vector2(14f, 0f); tr.offsetMax = new Vector2(-8f, 0f);
            VikingStyle.StyleButton(b, t, VikingStyle.ButtonBg, VikingStyle.TextCol,
                FontStyle.Normal, 500 + label.Length, true);
            // The lambda calls click again on every press.
            b.onClick.AddListener(() => click());
        }

        void Build()
        {
            _root = new GameObject("EternalOdinCanvas");
            _root.transform.SetParent(transform, false);
            Canvas c = _root.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 32050;
            CanvasScaler sc = _root.AddComponent<CanvasScaler>();
            // Constant pixel size with a manual scaleFactor makes the scale depend only on the
            // screen height.
            sc.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            // Scaled to the screen height; Update keeps it in step when the screen changes.
            sc.scaleFactor = Mathf.Max(0.6f, Screen.height / 1080f);
            _root.AddComponent<GraphicRaycaster>();

            var win = new GameObject("Window", typeof(RectTransform), typeof(Image));
            win.transform.SetParent(_root.transform, false);
            RectTransform wr = (RectTransform)win.transform;
            wr.anchorMin = wr.anchorMax = wr.pivot = new Vector2(0.5f, 0.5f);
            wr.sizeDelta = new Vector2(560f, 560f);
            // m is the inner margin derived from the frame clearance, and it is shared by the
            // title, the close button and the view.
            float m = VikingStyle.Clearance(12f, 5f) - 6f;
            InventoryLook.MatchInventory(win.GetComponent<Image>(), wr, 19, 12f, 5f);
            VikingStyle.CloseX(wr, Hide, m - 6f);

            var tgo = new GameObject("Title", typeof(RectTransform), typeof(Text));
            tgo.transform.SetParent(wr, false);
            _title = tgo.GetComponent<Text>();
            _title.font = VikingStyle.Font(); _title.fontSize = 22;
            _title.color = VikingStyle.Title; _title.alignment = TextAnchor.MiddleCenter;
            _title.raycastTarget = false;
            _title.text = "Odin";
            RectTransform tr = _title.rectTransform;
            tr.anchorMin = new Vector2(0f, 1f); tr.anchorMax = new Vector2(1f, 1f);
            tr.pivot = new Vector2(0.5f, 1f);
            tr.anchoredPosition = new Vector2(0f, -m);
            // The title spans the window width less m on each side and 40 more, is 34 high, and
            // sits m below the top edge.
            tr.sizeDelta = new Vector2(-(m * 2f + 40f), 34f);

            // A scrolling viewport (masked) holding the current page.
            var viewGO = new GameObject("View",
                typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            viewGO.transform.SetParent(wr, false);
            RectTransform view = (RectTransform)viewGO.transform;
            view.anchorMin = Vector2.zero; view.anchorMax = Vector2.one;
            // The view is inset by m on every side, plus 40 at the top. The title covers m to m+34
            // from the top, which leaves a 6-unit gap above the list.
            view.offsetMin = new Vector2(m, m); view.offsetMax = new Vector2(-m, -m - 40f);
            viewGO.GetComponent<Image>().color = new Color(0, 0, 0, 0.01f); // unfilled; masks only
            var cgo = new GameObject("Content",
                typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            cgo.transform.SetParent(view, false);
            _content = (RectTransform)cgo.transform;
            // The content is anchored to the top and stretched across the width; its height comes
            // from the size fitter.
            _content.anchorMin = new Vector2(0f, 1f); _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.anchoredPosition = Vector2.zero;
            _content.sizeDelta = new Vector2(0f, 10f);
            // Wider right padding leaves a gutter along the edge.
            VerticalLayoutGroup vlg = cgo.GetComponent<VerticalLayoutGroup>();
            vlg.spacing = 8f;
            vlg.padding = new RectOffset(4, 10, 4, 4);
            // Rows are stretched to full width, and each keeps its preferred height: the
            // LayoutElement height for buttons and the wrapped text height for text.
            vlg.childControlWidth = true; vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true; vlg.childForceExpandHeight = false;
            cgo.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _scroll = viewGO.GetComponent<ScrollRect>();
            _scroll.content = _content;
            _scroll.viewport = view;
            _scroll.horizontal = false;
            _scroll.vertical = true;
            // Clamped movement with no inertia stops the list exactly at either end.
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.inertia = false;
            _scroll.scrollSensitivity = 90f;

            // The canvas starts hidden, and Show activates it right after Build.
            _root.SetActive(false);
        }
    }
}
