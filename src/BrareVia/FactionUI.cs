/*
 * Builds and runs an on-screen window that lists faction pairs by biome, with each side's rank,
 * altar item, and Offer and Pledge buttons, plus a button that sends away or calls back aid. Open
 * builds the widgets once through Build and then fills them through Refresh. Tick, called while
 * the window is open, closes it on a key press and refreshes it every 0.3 seconds. Button handlers
 * call into Factions or FactionEnvoys and pass the returned message to Do, which shows it and
 * refreshes. All state is static: the root object, one View per side, and two row lists kept in
 * step by index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    // A faction chooser: where you are, the standing you have made with each
    // side, and its altar.
    internal static class FactionUI
    {
        /// <summary>
        /// Root of the window, null until Build succeeds; it survives scene loads, and IsOpen reads
        /// it.
        /// </summary>
        static GameObject _go;
        static Text _status;
        static Text _aidLabel;
        static Button _aidBtn;
        /// <summary>
        /// Filled once in Build with one entry per side shown; Refresh rewrites every entry on each
        /// pass.
        /// </summary>
        static readonly Dictionary<FactionSide, View> _views = new Dictionary<FactionSide, View>();
        /// <summary>
        /// Parallel to _rowBiome: index i in both lists is the same row, so they are cleared and
        /// appended together.
        /// </summary>
        static readonly List<Image> _rowBack = new List<Image>();
        static readonly List<string> _rowBiome = new List<string>();
        /// <summary>
        /// Unscaled time at which Tick next refreshes.
        /// </summary>
        static float _next;

        /// <summary>
        /// The widgets of one side that Refresh rewrites; the side's name label is static and not
        /// kept here.
        /// </summary>
        sealed class View
        {
            public Text Rank;
            public Text Cost;
            public Button Offer;
            public Button Pledge;
            public Text PledgeLabel;
        }

        internal static bool IsOpen => _go != null && _go.activeSelf;

        internal static void Open()
        {
            // Build can fail and leave _go null, so this is checked again before the window is
            // used.
            if (_go == null) Build();
            if (_go == null) return;
            _go.SetActive(true);
            // Each open resets the status line to the hint, which replaces the last action's
            // message.
            _status.text = EternalLocalization.T("faction.peace_hint", "Make an offering in a biome to be at peace with a side. Killing them breaks it.");
            Refresh();
        }

        internal static void Close() { if (_go != null) _go.SetActive(false); }

        internal static void Tick()
        {
            if (!IsOpen) return;
            // Factions.Key is nullable, so the toggle key only closes the window when it is set;
            // return skips the refresh of a closing window.
            if (Input.GetKeyDown(KeyCode.Escape) || (Factions.Key != null && Input.GetKeyDown(Factions.Key.Value))) { Close(); return; }
            // Unscaled time keeps the refresh going even when the time scale is zero; opened at
            // 10.0 s, it refreshes at 10.3, 10.6 and so on.
            if (Time.unscaledTime >= _next) { _next = Time.unscaledTime + 0.3f; Refresh(); }
        }

        static Font F() => VikingStyle.Font();

        /// <summary>
        /// Makes a label anchored to the parent's top-left corner, so pos is measured from that
        /// corner and a negative y moves it down. Raycasts are off, so labels never swallow button
        /// clicks. Long text overflows sideways but is cut off vertically.
        /// </summary>
        internal static Text T(Transform parent, string s, int size, TextAnchor a, Color c, Vector2 pos, Vector2 sz)
        {
            GameObject g = new GameObject("T", typeof(RectTransform), typeof(Text));
            g.transform.SetParent(parent, false);
            RectTransform r = (RectTransform)g.transform;
            r.pivot = r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.anchoredPosition = pos; r.sizeDelta = sz;
            Text t = g.GetComponent<Text>();
            t.font = F(); t.fontSize = size; t.alignment = a; t.color = c; t.text = s; t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            return t;
        }

        /// <summary>
        /// Makes a dark, blue-outlined button at a top-left offset, with a centered label; the
        /// label comes back through labelText so callers can rename it later.
        /// </summary>
        internal static Button B(Transform parent, string label, Vector2 pos, Vector2 sz, Action click, out Text labelText)
        {
            GameObject g = new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button));
            g.transform.SetParent(parent, false);
            RectTransform r = (RectTransform)g.transform;
            r.pivot = r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.anchoredPosition = pos; r.sizeDelta = sz;
            Image img = g.GetComponent<Image>();
            img.color = new Color(0.035f, 0.120f, 0.240f, 0.96f);
            Outline o = g.AddComponent<Outline>();
            o.effectColor = new Color(0.180f, 0.620f, 1.000f, 0.98f);
            o.effectDistance = new Vector2(1.5f, -1.5f);
            labelText = T(r, label, 14, TextAnchor.MiddleCenter, new Color(0.680f, 0.900f, 1.000f, 1f), Vector2.zero, sz);
            // The label is re-anchored to stretch with zero offsets, so it fills the button
            // whatever size it was made with.
            labelText.rectTransform.anchorMin = Vector2.zero;
            labelText.rectTransform.anchorMax = Vector2.one;
            labelText.rectTransform.offsetMax = labelText.rectTransform.offsetMin = Vector2.zero;
            Button btn = g.GetComponent<Button>();
            btn.targetGraphic = img;
            ColorBlock cb = btn.colors;
            cb.highlightedColor = new Color(0.450f, 0.820f, 1.000f, 1f);
            cb.pressedColor = new Color(0.200f, 0.580f, 1.000f, 1f);
            // Multiplies the state tints, so hover and press colors show brighter than their
            // listed values.
            cb.colorMultiplier = 1.35f;
            cb.disabledColor = new Color(0.4f, 0.4f, 0.45f, 0.7f);
            btn.colors = cb;
            // The listener calls click when pressed, so any state that click reads is taken at
            // that moment.
            btn.onClick.AddListener(() => click());
            return btn;
        }

        static void Build()
        {
            try
            {
                // A failed earlier Build may have left entries tied to a destroyed window, so all
                // three collections start empty.
                _views.Clear(); _rowBack.Clear(); _rowBiome.Clear();
                _go = new GameObject("EternalFactions");
                UnityEngine.Object.DontDestroyOnLoad(_go);
                Canvas canvas = _go.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A high sort order draws this overlay above overlay canvases with lower order.
                canvas.sortingOrder = 32010;
                CanvasScaler scaler = _go.AddComponent<CanvasScaler>();
                // Scales against 1920x1080, weighting width and height equally, so the 960x650
                // panel keeps its share of the screen.
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.matchWidthOrHeight = 0.5f;
                _go.AddComponent<GraphicRaycaster>();

                GameObject panel = new GameObject("Panel", typeof(RectTransform), typeof(Image), typeof(Outline));
                panel.transform.SetParent(_go.transform, false);
                RectTransform p = (RectTransform)panel.transform;
                p.pivot = p.anchorMin = p.anchorMax = new Vector2(0.5f, 0.5f);
                p.sizeDelta = new Vector2(960f, 650f);
                p.anchoredPosition = Vector2.zero;
                panel.GetComponent<Image>().color = new Color(0.035f, 0.075f, 0.12f, 0.98f);
                Outline po = panel.GetComponent<Outline>();
                po.effectColor = new Color(0.180f, 0.620f, 1.000f, 0.90f);
                po.effectDistance = new Vector2(2f, -2f);

                T(p, EternalLocalization.T("faction.title", "Factions"), 26, TextAnchor.MiddleLeft, new Color(0.88f, 0.94f, 1f), new Vector2(18f, -10f), new Vector2(400f, 36f));
                Text closeText;
                B(p, EternalLocalization.T("common.close", "Close"), new Vector2(860f, -12f), new Vector2(84f, 30f), Close, out closeText);
                // Toggles aid. If aid is away it is called back; otherwise it is sent away, and
                // the wording depends on whether SendAidAway returned more than zero. Do then
                // refreshes, which flips this button's label.
                _aidBtn = B(p, "Send aid away", new Vector2(660f, -12f), new Vector2(190f, 30f), () =>
                {
                    Player player = Player.m_localPlayer; if (player == null) return;
                    if (FactionEnvoys.AidIsAway(player))
                    {
                        FactionEnvoys.CallAidBack(player);
                        Do("Your pledged side's aid will come again when things get hard.");
                    }
                    else
                        Do(FactionEnvoys.SendAidAway(player, true) > 0 ? "Your pledged side's aid leaves, and stays away until you call it back." : "Your pledged side's aid stays away until you call it back.");
                }, out _aidLabel);

                int row = 0;
                for (int pi = 0; pi < Factions.Pairs.Count; pi++)
                {
                    // Element 0 of each pair entry is the pair key that sides are matched on;
                    // element 1 is the biome label that is shown and stored for highlighting.
                    string pair = Factions.Pairs[pi][0];
                    // Rows are 70 tall and stepped 74 apart: row 0 sits at -62, row 1 at -136, row
                    // 2 at -210.
                    float y = -62f - row * 74f;
                    GameObject rowObj = new GameObject("Row", typeof(RectTransform), typeof(Image));
                    rowObj.transform.SetParent(p, false);
                    RectTransform rr = (RectTransform)rowObj.transform;
                    rr.pivot = rr.anchorMin = rr.anchorMax = new Vector2(0f, 1f);
                    rr.anchoredPosition = new Vector2(10f, y);
                    rr.sizeDelta = new Vector2(940f, 70f);
                    Image rowImage = rowObj.GetComponent<Image>();
                    rowImage.color = new Color(0.05f, 0.1f, 0.16f, 0.9f);
                    rowImage.raycastTarget = false;
                    _rowBack.Add(rowImage);
                    _rowBiome.Add(Factions.Pairs[pi][1]);

                    // Labels and buttons are parented to the panel, not the row image, so their
                    // positions are panel coordinates that line up with the row's y.
                    T(p, Factions.Pairs[pi][1], 20, TextAnchor.MiddleLeft, new Color(0.88f, 0.94f, 1f), new Vector2(22f, y - 4f), new Vector2(120f, 62f));
                    foreach (FactionSide side in Factions.Sides)
                    {
                        if (side.Pair != pair) continue;
                        // A side's column starts at 150 + Index*400: index 0 at 150 with buttons
                        // at 408, index 1 at 550 with buttons at 808, ending at 918 inside the 960
                        // panel.
                        float x = 150f + side.Index * 400f;
                        View view = new View();
                        T(p, side.Name, 18, TextAnchor.UpperLeft, new Color(0.88f, 0.94f, 1f), new Vector2(x, y - 6f), new Vector2(250f, 22f));
                        view.Rank = T(p, "", 14, TextAnchor.UpperLeft, Color.white, new Vector2(x, y - 28f), new Vector2(250f, 20f));
                        view.Cost = T(p, "", 12, TextAnchor.UpperLeft, new Color(0.62f, 0.72f, 0.82f), new Vector2(x, y - 48f), new Vector2(250f, 20f));
                        // A per-iteration copy so each button's closure keeps its own side.
                        FactionSide s = side;
                        Text offerLabel; view.Offer = B(p, EternalLocalization.T("faction.offer", "Offer"), new Vector2(x + 258f, y - 8f), new Vector2(110f, 26f), () => Do(Factions.Offer(Player.m_localPlayer, s)), out offerLabel);
                        // Pledge returns 0 for no pledge, otherwise the pledged side's Index plus
                        // one. Clicking the side already pledged revokes it; clicking any other
                        // side pledges to it.
                        Text pledgeLabel; view.Pledge = B(p, EternalLocalization.T("faction.pledge", "Pledge"), new Vector2(x + 258f, y - 38f), new Vector2(110f, 26f), () => Do(Factions.Pledge(s.Pair) == s.Index + 1 ? Factions.Revoke(Player.m_localPlayer, s) : Factions.DoPledge(Player.m_localPlayer, s)), out pledgeLabel);
                        view.PledgeLabel = pledgeLabel;
                        _views[side] = view;
                    }
                    row++;
                }
                // The status line goes just below the last row; with three rows its y is -62 - 222
                // - 6 = -290.
                _status = T(p, "", 15, TextAnchor.UpperLeft, new Color(0.78f, 0.9f, 1f), new Vector2(18f, -62f - row * 74f - 6f), new Vector2(920f, 40f));
            }
            catch (Exception e)
            {
                // On any failure the partial window is destroyed and _go is cleared, so the next
                // Open tries Build again.
                BrareViaPlugin.Log.LogWarning("Factions window: " + e.Message);
                if (_go != null) UnityEngine.Object.Destroy(_go);
                _go = null;
            }
        }

        /// <summary>
        /// Shows the message from an action handler, then refreshes so the buttons match the new
        /// state.
        /// </summary>
        static void Do(string message)
        {
            if (_status != null) _status.text = message;
            Refresh();
        }

        static void Refresh()
        {
            Player player = Player.m_localPlayer;
            // Nothing is updated without a local player or a built window.
            if (player == null || _go == null) return;
            Heightmap.Biome biome = Heightmap.FindBiome(player.transform.position);
            for (int i = 0; i < _rowBack.Count; i++)
            {
                bool here = false;
                foreach (FactionSide side in Factions.Sides)
                    if (side.BiomeName == _rowBiome[i] && side.Biome == biome) here = true;
                _rowBack[i].color = here ? new Color(0.08f, 0.17f, 0.26f, 0.95f) : new Color(0.05f, 0.1f, 0.16f, 0.9f);
            }

            foreach (var kv in _views)
            {
                FactionSide side = kv.Key;
                View view = kv.Value;
                // A side that is not available shows a lock notice, with both buttons disabled and
                // the pledge label reset.
                if (!Factions.Available(side))
                {
                    view.Rank.text = "Locked: defeat Fader first";
                    view.Rank.color = new Color(0.62f, 0.72f, 0.82f);
                    view.Cost.text = "";
                    view.PledgeLabel.text = EternalLocalization.T("faction.pledge", "Pledge");
                    view.Pledge.interactable = false;
                    view.Offer.interactable = false;
                    continue;
                }
                view.Offer.interactable = true;
                float standing = Factions.Standing(side);
                // Standing is shown rounded; 12.6 reads as rank plus "(13)".
                view.Rank.text = Factions.Rank(standing) + "  (" + Mathf.RoundToInt(standing) + ")";
                view.Rank.color = Factions.RankColour(standing);
                view.Cost.text = EternalLocalization.T("faction.altar", "Altar: ") + Factions.ItemName(side);
                int pledged = Factions.Pledge(side.Pair);
                // One label for three cases: this side pledged gives Revoke, no pledge gives
                // Pledge, and the other side pledged gives Switch sides.
                view.PledgeLabel.text = pledged == side.Index + 1 ? EternalLocalization.T("faction.revoke", "Revoke pledge") : (pledged == 0 ? EternalLocalization.T("faction.pledge", "Pledge") : EternalLocalization.T("faction.switch", "Switch sides"));
                view.Pledge.interactable = true;
            }
            // Kept in step with the aid button's toggle, which reads the same AidIsAway check.
            if (_aidLabel != null) _aidLabel.text = FactionEnvoys.AidIsAway(player) ? "Call aid back" : "Send aid away";
        }
    }
}
