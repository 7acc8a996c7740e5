using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    // Thor's store: the store window is the game's, and so is its BUY
    // button -- on the Sell tab it reads Sell and sells. Tabs stand on the
    // window: Buy (the catalogue), Sell, and Pay (cycles the coin the player
    // pays in, shown only when there is a choice). The game's own coin/sell
    // tab is hidden at Thor and comes back at any other trader.
    internal sealed class ThorStoreTabsUI : MonoBehaviour
    {
        RectTransform _holder;   // the tabs' parent, anchored to the store window
        RectTransform _window;
        Button _buy, _sell, _pay;
        Text _payText;
        Transform _buttonLabel;  // the game's mode button's text
        string _buyLabel;
        bool _relabelled;
        internal const float Side = 74f;   // side buttons to the right of the window
        internal const float Gap = 4f;
        internal const float RowHeight = 40f;
        internal const float RowGap = 10f;
        internal const float RowInset = 18f;
        internal const float TopBand = 76f;

        bool _builtOne;

        // One window: the tabs ride in one row above the window's top edge;
        // otherwise they form a column to the window's right.
        internal static bool OneWindow
        {
            // An unbound config entry counts as off, so the tabs then form the side column.
            get { return ThorStoreTabs.OneWindow != null && ThorStoreTabs.OneWindow.Value; }
        }

        internal static RectTransform Shown;   // the preview's dimmer follows this one
        GameObject _hiddenSell;

        static Color OnCol { get { return VikingStyle.RusticOn; } }
        static Color OffCol { get { return VikingStyle.RusticButton; } }

        void LateUpdate()
        {
            Optimizer.Run("ThorStoreTabs LateUpdate", LateUpdateInner);
        }

        void LateUpdateInner()
        {
            try { Refresh(); }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("ThorStoreTabs: tabs: " + e.Message);
                // Disabling stops every later refresh from this component after one failure, so
                // the warning is logged once rather than every frame.
                enabled = false;
            }
        }

        void Refresh()
        {
            StoreGui gui = StoreGui.instance;
            bool open = gui != null && StoreGui.IsVisible();
            Trader trader = open ? Fast.Field<Trader>(gui, "m_trader") : null;
            bool thor = open && ThorStoreTabs.Enabled != null && ThorStoreTabs.Enabled.Value && ThorMarket.IsMarket(trader);
            // This runs before the Thor check returns, so leaving Thor (or closing the store)
            // brings the game's own tab back.
            SellButton(gui, thor);
            if (!thor)
            {
                if (_holder != null && _holder.gameObject.activeSelf) _holder.gameObject.SetActive(false);
                Shown = null;
                Relabel(gui, false);
                if (gui != null) ThorCurrency.UpdateCounter(gui);
                return;
            }
            RectTransform win = TraderWindow.Window();
            if (win == null) return;
            // The holder is rebuilt when the store window object is replaced or OneWindow flips,
            // since both the anchoring and the tab layout depend on them.
            if (_holder == null || _window != win || _builtOne != OneWindow) Build(win);
            if (!_holder.gameObject.activeSelf) _holder.gameObject.SetActive(true);
            Shown = _holder;
            bool sell = ThorStoreTabs.SellTab;
            _buy.GetComponent<Image>().color = sell ? OffCol : OnCol;
            _sell.GetComponent<Image>().color = sell ? OnCol : OffCol;
            Relabel(gui, sell);
            // The Pay tab appears only when there is a coin to choose from and the store is not in
            // players mode.
            bool tender = ThorCurrency.List().Count > 0 && !ThorStoreTabs.PlayersMode;
            if (_pay.gameObject.activeSelf != tender) _pay.gameObject.SetActive(tender);
            if (tender)
            {
                string label = (sell ? "Paid in:\n" : "Pay:\n") + ThorCurrency.PickedName;
                if (_payText.text != label) _payText.text = label;
                _pay.interactable = true;
            }
            ThorCurrency.UpdateCounter(gui);
            // On the Sell tab the game's button works only while a pick exists, and the return
            // skips the players-mode rule below.
            if (sell && gui.m_buyButton != null) { gui.m_buyButton.interactable = ThorStoreTabs.HasPick; return; }
            if (ThorStoreTabs.PlayersMode && gui.m_buyButton != null) gui.m_buyButton.interactable = PlayerMarketUI.HasPick;
        }

        // At Thor the game's own coin/sell tab is hidden (the tabs take its
        // place); at any other trader it is shown again.
        void SellButton(StoreGui gui, bool thor)
        {
            try
            {
                if (thor)
                {
                    // Once found, the game's tab is cached and only toggled; the ancestor walk
                    // runs once per hide.
                    if (_hiddenSell != null) { if (_hiddenSell.activeSelf) _hiddenSell.SetActive(false); }
                    else
                    {
                        Button sellButton = gui != null ? Fast.Field<Button>(gui, "m_sellButton") : null;
                        if (sellButton == null) return;
                        Transform tab = SellTab(gui, sellButton.transform);
                        if (tab.gameObject.activeSelf) tab.gameObject.SetActive(false);
                        _hiddenSell = tab.gameObject;
                        BrareViaPlugin.Log.LogInfo("ThorStoreTabs: the game's coin tab ('" + tab.name + "') is hidden at Thor.");
                    }
                }
                else if (_hiddenSell != null)
                {
                    _hiddenSell.SetActive(true);
                    _hiddenSell = null;
                }
            }
            catch { }
        }

        // The game has no reference to its own coin tab: walk up from the
        // sell button to the highest ancestor that holds none of the buy
        // button, the item list or the coin text, stopping at the window.
        static Transform SellTab(StoreGui gui, Transform button)
        {
            RectTransform window = TraderWindow.Window();
            Transform root = gui.m_rootPanel != null ? gui.m_rootPanel.transform : null;
            List<Transform> keep = new List<Transform>();
            if (gui.m_buyButton != null) keep.Add(gui.m_buyButton.transform);
            if (gui.m_listRoot != null) keep.Add((Transform)gui.m_listRoot);
            Component coinText = Fast.Field<Component>(gui, "m_coinText");
            if (coinText != null) keep.Add(coinText.transform);
            Transform up = button;
            // The walk never climbs to the window or the root panel itself. If the button's own
            // parent already holds a kept element, the button alone is hidden.
            for (Transform p = button.parent; p != null && p != window && p != root; p = p.parent)
            {
                bool holds = false;
                foreach (Transform k in keep)
                    if (k != null && k.IsChildOf(p)) { holds = true; break; }
                // The first ancestor that holds a kept element ends the walk, and the last one
                // that held none is the result.
                if (holds) break;
                up = p;
            }
            return up;
        }

        // The mode button is the vanilla button -- on the Sell tab it reads
        // Sell, and its label swaps back otherwise.
        void Relabel(StoreGui gui, bool sell)
        {
            if (gui == null || gui.m_buyButton == null) return;
            // The label is looked up once and cached: the first child with text, else the button
            // itself. With neither, the button is never relabelled.
            if (_buttonLabel == null)
            {
                foreach (Transform child in gui.m_buyButton.transform)
                    if (ThorStoreTabs.GetText(child) != null) { _buttonLabel = child; break; }
                if (_buttonLabel == null && ThorStoreTabs.GetText(gui.m_buyButton.transform) != null)
                    _buttonLabel = gui.m_buyButton.transform;
                if (_buttonLabel == null) return;
            }
            if (sell && !_relabelled)
            {
                // The old label is saved only on the switch into Sell, so later frames cannot
                // overwrite it with "Sell".
                _buyLabel = ThorStoreTabs.GetText(_buttonLabel);
                ThorStoreTabs.SetText(_buttonLabel, "Sell");
                _relabelled = true;
            }
            else if (!sell && _relabelled)
            {
                // "Buy" is the fallback when no label text was read.
                ThorStoreTabs.SetText(_buttonLabel, _buyLabel ?? "Buy");
                _relabelled = false;
            }
        }

        // The holder is anchored to the window, so it travels with it; it is
        // rebuilt when the window or the OneWindow mode changes.
        void Build(RectTransform win)
        {
            // Destroy takes effect at the end of the frame, so the old holder can linger briefly
            // beside the new one.
            if (_holder != null) UnityEngine.Object.Destroy(_holder.gameObject);
            _window = win;
            GameObject go = new GameObject("EternalStoreTabs", typeof(RectTransform));
            go.transform.SetParent(win, false);
            _holder = (RectTransform)go.transform;
            if (OneWindow)
            {
                _holder.anchorMin = new Vector2(0f, 1f);
                _holder.anchorMax = new Vector2(1f, 1f);
                _holder.pivot = new Vector2(0.5f, 0f);
                // The band runs from 10 to 50 above the top edge, 40 tall (RowHeight), and is 18
                // in from each side.
                _holder.offsetMin = new Vector2(RowInset, RowGap);   // a band above the window's top edge
                _holder.offsetMax = new Vector2(-RowInset, 50f);
            }
            else { _holder.anchorMin = _holder.anchorMax = new Vector2(1f, 1f); _holder.pivot = new Vector2(0f, 1f); _holder.sizeDelta = new Vector2(Side, 3f * Side + 2f * Gap); _holder.anchoredPosition = Vector2.zero; }
            _builtOne = OneWindow;
            Text none;
            // Only the Pay tab's text is kept; the others are discarded.
            _buy = Tab("Buy", 0, () => ThorStoreTabs.SetTab(0), out none);
            _sell = Tab("Sell", 1, () => ThorStoreTabs.SetTab(1), out none);
            _pay = Tab("Pay:\nCoins", 2, ThorCurrency.Next, out _payText);
            // Best fit keeps coin names of different lengths inside the tab.
            _payText.resizeTextForBestFit = true; _payText.resizeTextMinSize = 10; _payText.resizeTextMaxSize = 15;
            _payText.horizontalOverflow = HorizontalWrapMode.Wrap;
        }

        Button Tab(string label, int index, System.Action click, out Text text)
        {
            GameObject go = new GameObject("Tab" + index, typeof(RectTransform), typeof(Image), typeof(Button), typeof(Outline));
            go.transform.SetParent(_holder, false);
            RectTransform rt = (RectTransform)go.transform;
            if (OneWindow)
            {
                // Three wide buttons sharing the holder's row in equal thirds.
                rt.anchorMin = new Vector2(index / 3f, 0f);
                rt.anchorMax = new Vector2((index + 1) / 3f, 1f);
                // Each inner edge is pulled in by 2, leaving 4 between neighbours, while the outer
                // edges stay flush with the holder.
                rt.offsetMin = new Vector2(index == 0 ? 0f : 2f, 0f);
                rt.offsetMax = new Vector2(index == 2 ? 0f : -2f, 0f);
            }
            else { rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f); rt.pivot = new Vector2(0f, 1f); rt.anchoredPosition = new Vector2(0f, -index * (Side + Gap)); rt.sizeDelta = new Vector2(Side, Side); }
            go.GetComponent<Image>().color = OffCol;
            Outline outline = go.GetComponent<Outline>(); outline.effectColor = new Color(0.07f, 0.05f, 0.035f, 1f); outline.effectDistance = new Vector2(1.5f, -1.5f);
            Button button = go.GetComponent<Button>();
            // An exception from the click is logged here instead of escaping into the UI event
            // system.
            button.onClick.AddListener(() => { try { click(); } catch (Exception e) { BrareViaPlugin.Log.LogWarning("ThorStoreTabs: " + e.Message); } });
            GameObject t = new GameObject("Text", typeof(RectTransform), typeof(Text));
            t.transform.SetParent(rt, false);
            text = t.GetComponent<Text>();
            text.font = VikingStyle.Font(); text.fontSize = 18;
            text.color = VikingStyle.RusticText;
            text.text = label; text.alignment = TextAnchor.MiddleCenter; text.raycastTarget = false;
            RectTransform tr = text.rectTransform; tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one;
            tr.offsetMin = new Vector2(4f, 4f); tr.offsetMax = new Vector2(-4f, -4f);
            return button;
        }
    }
}
