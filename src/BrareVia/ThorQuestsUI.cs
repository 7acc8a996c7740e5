using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrareVia
{
    // Thor's quest board, shown beside the shop while you are trading with Thor.
    // Six small rows so the window stays compact. Only this shop is touched.
    // It holds his quests, his favour and the search for his goods.
    internal sealed class ThorQuestsUI : MonoBehaviour
    {
        private const int Max = 6;
        private Canvas _canvas;
        private CanvasScaler _scaler;
        private RectTransform _panel;
        private RectTransform _divider;
        internal const float OneGap = 14f;
        private Text _favor;
        private InputField _search;
        private Text _kindText;
        private Text _srcText;
        private Text _amtText;
        /// <summary>
        /// Per row: quest text, its button, and the button's label.
        /// </summary>
        private readonly List<(Text, Button, Text)> _rows = new List<(Text, Button, Text)>();
        private float _next;
        // The rendered rect, so the Thor window can sit beside it.
        internal static RectTransform Shown;
        private int _seenStamp;
        /// <summary>
        /// Reused corner buffers, so placing the board each frame allocates nothing.
        /// </summary>
        private readonly Vector3[] _cornersA = new Vector3[4];
        private readonly Vector3[] _cornersB = new Vector3[4];
        private readonly Vector3[] _cornersC = new Vector3[4];

        private void LateUpdate()
        {
            Optimizer.Run("ThorQuests LateUpdate", LateUpdateInner);
        }

        private void LateUpdateInner()
        {
            try { Refresh(); }
            catch (Exception e)
            {
                // Typing is cleared as well, or a failure while the search box is focused would
                // leave keys held back.
                Show(false);
                ThorStoreTabs.Typing = false;
                BrareViaPlugin.Log.LogWarning("ThorQuests panel (will retry while Thor's shop is open): " + e);
            }
        }

        private void Show(bool on)
        {
            if (_canvas != null && _canvas.enabled != on) _canvas.enabled = on;
            // Null while hidden, so the Thor window never lines up against a rect that is not
            // drawn.
            Shown = on && _canvas != null ? _panel : null;
        }

        /// <summary>
        /// Starts empty so the first pass always applies a frame or removes one.
        /// </summary>
        private string _panelSkinState = "";
        // Other players' stock lives in vaults; refill the shop when they change.
        private float _seenVaultAt = -1f;
        private void Refresh()
        {
            var gui = StoreGui.instance;
            var trader = gui != null && StoreGui.IsVisible() ? Fast.Field<Trader>(gui, "m_trader") : null;
            if (!ThorQuests.Enabled.Value || trader == null || !ThorMarket.IsThor(trader) || Player.m_localPlayer == null)
            { Show(false); ThorStoreTabs.Typing = false; return; }
            // The reveal is playing; hide the quests until it is done.
            if (ThorTradeReveal.Waiting) { Show(false); ThorStoreTabs.Typing = false; return; }

            if (_canvas == null || _panel == null) Build();

            // Let him type in the boxes without pressing E and similar keys.
            ThorStoreTabs.Typing = _search != null && _search.isFocused;
            // Trading clears the box; keep our search and reapply it.
            if (_search != null && !_search.isFocused && _search.text != (ThorStoreTabs.Query ?? ""))
                _search.text = ThorStoreTabs.Query ?? "";

            // Amount and where to buy from.
            if (_amtText != null)
            {
                var now = (ThorStoreTabs.PlayersMode ? "Buy: " : "Sell: ")
                    + ThorStoreTabs.AmountNames[Mathf.Clamp(ThorStoreTabs.AmountMode, 0, ThorStoreTabs.AmountNames.Length - 1)];
                if (_amtText.text != now) _amtText.text = now;
            }
            // Source 3 is only offered while the player market is on, so fall back to the first
            // source when it is off.
            if (!PlayerMarket.On && ThorStoreTabs.Source == 3) ThorStoreTabs.Source = 0; // flag turned off
            if (_srcText != null)
            {
                // Without the player market only the first three sources cycle; the clamp keeps
                // the index inside SourceNames either way.
                var cycle = PlayerMarket.On ? ThorStoreTabs.SourceNames.Length : 3;
                ThorStoreTabs.Source = Mathf.Clamp(ThorStoreTabs.Source, 0, cycle - 1);
                var now = "Source: " + ThorStoreTabs.SourceNames[ThorStoreTabs.Source];
                if (_srcText.text != now) _srcText.text = now;
            }
            // Player and combined stocking both read other people's vaults.
            if ((ThorStoreTabs.Source == 1 || ThorStoreTabs.Source == 2 || ThorStoreTabs.PublicOn)
                && Vault.CacheAt != _seenVaultAt)
            {
                // CacheAt gates the stamp read, and the stamp gates the refill, so the shop
                // refills only when vault contents changed. A failed refill must not stop the
                // panel.
                _seenVaultAt = Vault.CacheAt;
                int st = Vault.Stamp();
                if (st != _seenStamp) { _seenStamp = st; try { ThorMarket.Refill(); } catch { } }
            }
            // Kind button: what his stock should consist of.
            if (_kindText != null)
            {
                var now = "Show: " + ItemKinds.Kinds[Mathf.Clamp(ThorStoreTabs.Kind, 0, ItemKinds.Kinds.Length - 1)];
                if (_kindText.text != now) _kindText.text = now;
            }

            // Rebuilding rows every frame is wasted, but reading the record a few
            // times a second is cheap.
            if (Time.unscaledTime >= _next)
            {
                // Row text is read on a timer; any button press sets _next to 0 so the rows redraw
                // on the next frame.
                _next = Time.unscaledTime + Jit.Of(0.5f);
                var all = ThorQuests.Current();
                for (int i = 0; i < Max; i++)
                {
                    // _rows holds exactly Max entries from Build, which runs before this point.
                    // Quests beyond Max are not shown.
                    var (text, btn, btnText) = _rows[i];
                    bool has = i < all.Count;
                    text.gameObject.SetActive(has);
                    btn.gameObject.SetActive(has);
                    if (!has) continue;

                    var q = all[i];
                    if (q.DoneDay >= 0)
                    {
                        text.text = "<color=#7D766A>" + ThorQuests.Describe(q) + ": done. A new one tomorrow.</color>";
                        btn.interactable = false;
                        btnText.text = "Done";
                    }
                    else
                    {
                        // Trophy quests show how many he has counted from what you
                        // carry, not a running count of turn-ins.
                        int carried = q.Kind == "trophy" ? ThorQuests.Carried(q) : 0;
                        string bring = q.Kind == "trophy"
                            ? $"\n<color=#C2A462>Trophies in your inventory: {carried}/{q.Need}</color>" : "";
                        text.text = ThorQuests.Describe(q) + bring
                                  + $"\n<color=#C2A462>Reward: {q.Reward} coins</color>";
                        bool ready = ThorQuests.Ready(q);
                        // A boss quest waits on the boss dying somewhere and
                        // stays usable as a button: pressing it points to where.
                        bool waiting = q.Kind == "boss" && !ready;
                        // A trophy button stays clickable even when short of trophies.
                        btn.interactable = ready || waiting || q.Kind == "trophy";
                        btnText.text = q.Kind == "trophy"
                            ? (ready ? "Give" : $"Need {Mathf.Max(0, q.Need - carried)}")
                            : (waiting ? "Seek" : "Claim");
                    }
                }

                // His favour: the shared reputation number and the deal you get.
                int level = ThorQuests.Level, levels = Mathf.Max(0, ThorQuests.MaxLevel.Value);
                // Kept at 1 or more so the % below never divides by zero. With Favor 7 and 3 per
                // level, into is 1, shown as "1 of 3".
                int per = Mathf.Max(1, ThorQuests.FavorPerLevel.Value);
                int into = ThorQuests.Favor % per;
                // MaxLevel is floored at 0; once level reaches it the progress text stops.
                string next = level >= levels
                    ? "maximum reputation"
                    : $"{into} of {per} quests ({into}/{per}) toward level {level + 1}";
                _favor.text = $"His favour: level {level} ({next}). "
                            + $"His prices -{ThorQuests.FavorStep.Value * level:P0}, his offers +{ThorQuests.FavorStep.Value * level:P0}.";
            }

            // The window on its left; already laid out, so nothing to wait on.
            var root = TraderWindow.Window();
            if (root == null) root = gui.m_rootPanel != null ? gui.m_rootPanel.transform as RectTransform : null;
            if (root == null) { Show(false); return; }

            // Take the window's real size. WorldCorners run bottom-left,
            // top-left, top-right, bottom-right.
            var w = _cornersA;
            root.GetWorldCorners(w);
            var canvas = root.GetComponentInParent<Canvas>();
            // An overlay canvas has no camera; a null camera makes WorldToScreenPoint treat world
            // points as screen pixels.
            var cam = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.rootCanvas.worldCamera : null;
            // Its top-right corner in pixels.
            var top = RectTransformUtility.WorldToScreenPoint(cam, w[2]);
            // Thor's ribbon also sits clear of the window. Take the further
            // right of the two so the board never overlaps it.
            var ribbon = ThorStoreTabsUI.Shown;
            if (ribbon != null && ribbon.gameObject.activeInHierarchy)
            {
                var rw = _cornersB;
                ribbon.GetWorldCorners(rw);
                top.x = Mathf.Max(top.x, RectTransformUtility.WorldToScreenPoint(cam, rw[2]).x);
            }
            // Guards the divisions by s below against a zero scale before the scaler has run.
            float s = _canvas.scaleFactor > 0.01f ? _canvas.scaleFactor : 1f;
            // Bottom-right corner; its y is the window's bottom edge.
            float top_y = RectTransformUtility.WorldToScreenPoint(cam, w[3]).y;
            // Under the visible skin, not the raw rect, which sits wider for the tabs.
            if (StoreSkin.FrameShown && StoreSkin.FrameRt != null)
            {
                var f = _cornersC;
                StoreSkin.FrameRt.GetWorldCorners(f);
                // Corner 1 is top-left and corner 0 bottom-left, giving the frame's top and
                // bottom.
                top.y = RectTransformUtility.WorldToScreenPoint(cam, f[1]).y;
                top_y = RectTransformUtility.WorldToScreenPoint(cam, f[0]).y;
            }
            // Screen pixels over scale give canvas units: a frame 810 px tall at scale 1.5 is 540
            // units, under ContentHeight, so 544 is kept.
            float innerPx = (top.y - top_y) / s;
            float h = Mathf.Max(ContentHeight, innerPx);
            // Half a unit of slack so float noise does not reset the size every frame.
            if (Mathf.Abs(_panel.sizeDelta.y - h) > 0.5f)
                _panel.sizeDelta = new Vector2(_panel.sizeDelta.x, h);

            // Size in screen pixels, for the clamp against the screen edges.
            var size = _panel.sizeDelta * s;
            var pos = new Vector2(top.x, top.y); // at the window's top-right corner
            // When the two floating windows are one unit, hang this board
            // off the shared frame instead of floating beyond it; the gap
            // between them holds the divider.
            bool joined = ThorStoreTabsUI.OneWindow && StoreSkin.FrameShown;
            // The gap is in canvas units: 14 at scale 1.5 is 21 px.
            if (joined) pos.x += OneGap * s;
            var panelImg = _panel.GetComponent<Image>();
            if (panelImg != null)
            {
                if (joined)
                {
                    // The shared frame draws the look; clear our own.
                    var clear = new Color(0f, 0f, 0f, 0f);
                    if (panelImg.color != clear) panelImg.color = clear;
                    // "shared" never equals the settings string built below, so leaving the joined
                    // look always puts our own frame back.
                    if (_panelSkinState != "shared") { VikingStyle.RemoveFrame(_panel); _panelSkinState = "shared"; }
                }
                else
                {
                    InventoryLook.RefreshPanel(_panel);
                    bool borders = InventoryLook.Borders == null || InventoryLook.Borders.Value;
                    string ss = borders + "|" + InventoryLook.RingCol.Value + "|" + InventoryLook.CarveCol.Value;
                    // The frame is rebuilt only when the border switch or a colour setting
                    // changes.
                    if (ss != _panelSkinState)
                    {
                        _panelSkinState = ss;
                        if (borders) VikingStyle.AddFrame(_panel, 12, 5, 4722, InventoryLook.Carve());
                        else VikingStyle.RemoveFrame(_panel);
                    }
                }
            }
            if (_divider != null && _divider.gameObject.activeSelf != joined) _divider.gameObject.SetActive(joined);
            // Keep it on the screen so it is always clickable.
            pos.x = Mathf.Clamp(pos.x, 4f, Screen.width - size.x - 4f);
            // The pivot is the top-left corner, so y must stay at least the panel height above the
            // bottom for the whole panel to be visible.
            pos.y = Mathf.Clamp(pos.y, size.y + 4f, Screen.height - 4f);
            // The anchor is the canvas's bottom-left corner, so pixels over scale are the
            // position.
            _panel.anchoredPosition = pos / s;

            Show(true);
        }

        // An overlay canvas with no camera, like the other panels.
        private void Build()
        {
            var go = new GameObject("EternalThorQuests");
            // Survives scene loads; the null check in Refresh builds it only once.
            UnityEngine.Object.DontDestroyOnLoad(go);
            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 21000; // above the store
            _scaler = go.AddComponent<CanvasScaler>();
            _scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            _scaler.referenceResolution = new Vector2(1920, 1080);
            _scaler.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();

            var p = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            p.transform.SetParent(go.transform, false);
            _panel = (RectTransform)p.transform;
            // Anchored at bottom-left with a top-left pivot, so anchoredPosition is the board's
            // top-left corner measured from the screen's bottom-left.
            _panel.anchorMin = _panel.anchorMax = Vector2.zero;
            _panel.pivot = new Vector2(0, 1);
            _panel.sizeDelta = new Vector2(360, ContentHeight);
            p.GetComponent<Image>().color = VikingStyle.RusticPanel;
            // The gold divider between Thor's windows, shown only when
            // they read as one.
            {
                var dGo = new GameObject("Divider", typeof(RectTransform), typeof(Image));
                dGo.transform.SetParent(_panel, false);
                _divider = (RectTransform)dGo.transform;
                _divider.anchorMin = new Vector2(0f, 0f);
                _divider.anchorMax = new Vector2(0f, 1f);
                _divider.pivot = new Vector2(0.5f, 0.5f);
                // Full height less 24 units, 12 off each end, 2 wide.
                _divider.sizeDelta = new Vector2(2f, -24f);
                // Centred in the gap left of the board: 7 units out when the gap is 14.
                _divider.anchoredPosition = new Vector2(-OneGap / 2f, 0f);
                var d = dGo.GetComponent<Image>();
                d.color = new Color(0.66f, 0.53f, 0.29f, 0.55f);
                d.raycastTarget = false;
                dGo.SetActive(false);
            }

            Label("His quests", 18, new Vector2(10, -8), new Vector2(340, 24), VikingStyle.RusticGold);
            _favor = Label("", 12, new Vector2(10, -32), new Vector2(340, 34), new Color(0.66f, 0.68f, 0.56f));
            _favor.horizontalOverflow = HorizontalWrapMode.Wrap;

            for (int i = 0; i < Max; i++)
            {
                // The for variable is shared by every pass, so each closure needs its own copy;
                // without it every claim button would turn in index Max.
                int idx = i;
                // Rows are 52 units apart; the sixth row starts at -330.
                float y = -70 - i * 52;
                var label = Label("", 13, new Vector2(10, y), new Vector2(262, 48), VikingStyle.RusticText);
                label.horizontalOverflow = HorizontalWrapMode.Wrap;
                // Wider claim button, with the live progress on it for trophy quests.
                var btn = ButtonAt("Give", new Vector2(280, y - 8), 70, () => ThorQuests.TurnIn(idx), out var btnText);
                _rows.Add((label, btn, btnText));
            }

            // The reroll sits under the last quest line.
            float reroll = -70 - Max * 52 - 4;
            ButtonAt("Other quests", new Vector2(10, reroll), 140, () => { ThorQuests.Reroll(); _next = 0f; }, out _);

            // Search and the switches sit at the bottom, under the quests.
            // A faint rule separates the parts.
            float searchY = reroll - 28 - 22;
            var sline = new GameObject("Line", typeof(RectTransform), typeof(Image));
            sline.transform.SetParent(_panel, false);
            var sl = (RectTransform)sline.transform;
            sl.pivot = new Vector2(0, 1);
            sl.anchorMax = sl.anchorMin = new Vector2(0, 1);
            sl.anchoredPosition = new Vector2(10, searchY + 10);
            sl.sizeDelta = new Vector2(340, 1);
            var sli = sline.GetComponent<Image>();
            sli.color = new Color(1f, 1f, 1f, 0.12f);
            sli.raycastTarget = false;
            Label("Search his goods", 14, new Vector2(10, searchY), new Vector2(340, 20), VikingStyle.RusticGold);
            _search = SearchBox(new Vector2(10, searchY - 22), 300);
            // Where he stocks from.
            ButtonAt("Source: Bag", new Vector2(124, searchY + 2), 98, () =>
            {
                var n = PlayerMarket.On ? ThorStoreTabs.SourceNames.Length : 3;
                ThorStoreTabs.Source = (ThorStoreTabs.Source + 1) % n;
                PlayerMarketUI.Reset();
                try { ThorMarket.Refill(); } catch { }
            }, out _srcText);
            _srcText.fontSize = 12;
            // Right-click stepping back is optional; if adding it fails, left click still works.
            try { var rbtn = _srcText.GetComponentInParent<Button>(); if (rbtn != null) rbtn.gameObject.AddComponent<RightClickBack>().Back = () =>
            {
                // Back steps to the previous source in the cycle.
                var n = PlayerMarket.On ? ThorStoreTabs.SourceNames.Length : 3;
                // Adding n before subtracting keeps the value non-negative, because C# % keeps the
                // sign of the left side: with Source 0 and n 3 this gives 2, not -1.
                ThorStoreTabs.Source = (ThorStoreTabs.Source + n - 1) % n;
                PlayerMarketUI.Reset();
                try { ThorMarket.Refill(); } catch { }
            }; } catch { }
            ButtonAt("Show: All", new Vector2(226, searchY + 2), 124, () =>
            {
                ThorStoreTabs.Kind = (ThorStoreTabs.Kind + 1) % ItemKinds.Count;
                try { ThorMarket.Refill(); } catch { }
            }, out _kindText);
            _kindText.fontSize = 13;
            try { var rbtn = _kindText.GetComponentInParent<Button>(); if (rbtn != null) rbtn.gameObject.AddComponent<RightClickBack>().Back = () =>
            {
                // Same wrap as the source switch: stepping back from kind 0 lands on the last
                // kind.
                ThorStoreTabs.Kind = (ThorStoreTabs.Kind + ItemKinds.Count - 1) % ItemKinds.Count;
                try { ThorMarket.Refill(); } catch { }
            }; } catch { }
            // What the quantity buttons mean.
            ButtonAt("Sell: All", new Vector2(10, searchY - 54), 150, () =>
            {
                ThorStoreTabs.AmountMode = (ThorStoreTabs.AmountMode + 1) % ThorStoreTabs.AmountNames.Length;
                // No refill: the amount only reads as the label here.
            }, out _amtText);
            _amtText.fontSize = 13;
            try { var rbtn = _amtText.GetComponentInParent<Button>(); if (rbtn != null) rbtn.gameObject.AddComponent<RightClickBack>().Back = () =>
            {
                var n = ThorStoreTabs.AmountNames.Length;
                ThorStoreTabs.AmountMode = (ThorStoreTabs.AmountMode + n - 1) % n;
            }; } catch { }
            // No try here; the click handler in ButtonAt logs any failure.
            ButtonAt("X", new Vector2(316, searchY - 22), 34, () => { ThorStoreTabs.Query = ""; if (_search != null) _search.text = ""; ThorMarket.Refill(); }, out var clear);
            clear.fontSize = 16;
        }

        // The least height of the board: favour, six quests, search and
        // switches. When the window beside it is taller, the board grows to match.
        private static float ContentHeight => 544f;

        // A dark search box with a placeholder.
        private InputField SearchBox(Vector2 pos, float w)
        {
            var go = new GameObject("Search", typeof(RectTransform), typeof(Image), typeof(InputField));
            go.transform.SetParent(_panel, false);
            var rt = (RectTransform)go.transform;
            rt.pivot = new Vector2(0, 1);
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(w, 28);
            go.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);

            Text Inner(string name, string text, Color color, FontStyle style)
            {
                var t = new GameObject(name, typeof(RectTransform), typeof(Text)).GetComponent<Text>();
                t.transform.SetParent(rt, false);
                t.font = VikingStyle.Font();
                t.fontSize = 15;
                t.color = color;
                t.fontStyle = style;
                t.text = text;
                t.alignment = TextAnchor.MiddleLeft;
                // Rich text off, so a typed "<" shows as text and not as markup.
                t.supportRichText = false;
                var r = t.rectTransform;
                r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
                r.offsetMin = new Vector2(8, 2); r.offsetMax = new Vector2(-8, -2);
                return t;
            }
            var input = go.GetComponent<InputField>();
            input.textComponent = Inner("Text", "", Color.white, FontStyle.Normal);
            input.placeholder = Inner("Placeholder", "Type a name...", new Color(1f, 1f, 1f, 0.4f), FontStyle.Italic);
            input.text = ThorStoreTabs.Query ?? "";
            // Every keystroke reapplies the query to his stock.
            input.onValueChanged.AddListener(v => { ThorStoreTabs.Query = v ?? ""; try { ThorMarket.Refill(); } catch { } });
            return input;
        }

        private Text Label(string s, int size, Vector2 pos, Vector2 box, Color col)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(_panel, false);
            var t = go.GetComponent<Text>();
            t.font = VikingStyle.Font(); t.fontSize = size; t.color = col; t.text = s;
            // Labels do not catch clicks, so buttons beneath them still get them.
            t.raycastTarget = false;
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            var r = t.rectTransform;
            r.pivot = new Vector2(0, 1);
            r.anchorMin = r.anchorMax = new Vector2(0, 1);
            r.anchoredPosition = pos;
            r.sizeDelta = box;
            return t;
        }

        private Button ButtonAt(string label, Vector2 pos, float w, Action click, out Text text)
        {
            var go = new GameObject("Btn", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(_panel, false);
            var rt = (RectTransform)go.transform;
            rt.pivot = new Vector2(0, 1);
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(w, 28);
            go.GetComponent<Image>().color = VikingStyle.RusticButton;
            var btn = go.GetComponent<Button>();
            btn.onClick.AddListener(() =>
            {
                // Resetting _next makes the rows show the effect of the click on the next frame.
                try { click(); _next = 0f; }
                catch (Exception e) { BrareViaPlugin.Log.LogWarning("ThorQuests: " + e.Message); }
            });

            var tgo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            tgo.transform.SetParent(rt, false);
            text = tgo.GetComponent<Text>();
            text.font = VikingStyle.Font(); text.fontSize = 13; text.color = VikingStyle.RusticText;
            text.text = label; text.alignment = TextAnchor.MiddleCenter;
            text.raycastTarget = false;
            var trt = text.rectTransform;
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = trt.offsetMax = Vector2.zero;
            return btn;
        }
    }
}
