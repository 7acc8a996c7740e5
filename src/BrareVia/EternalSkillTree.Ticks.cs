/*
 * Runs the skill tree window's recurring upkeep: the character sheet panel, the search readouts,
 * and the layout that follows screen size, UI scale and background changes. It also shows and
 * hides the window, and builds the state strings used to spot changes. SearchTick calls SheetTick,
 * so the sheet refreshes on the same schedule as the search bar. The methods share cached values
 * (_sheetSig, _layoutSig, _backgroundShown, _lastW/_lastH, _labelLevel/_labelPoints) so that
 * layout and text work only runs when the shown data or the screen changes. FitContent sets the
 * _fit, ViewW and ViewSX scale values that the later layout steps read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using EventSystem = UnityEngine.EventSystems.EventSystem;
using StandaloneInputModule = UnityEngine.EventSystems.StandaloneInputModule;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;
using InputField = UnityEngine.UI.InputField;
using Outline = UnityEngine.UI.Outline;
using CanvasScaler = UnityEngine.UI.CanvasScaler;
using Shadow = UnityEngine.UI.Shadow;
using RawImage = UnityEngine.UI.RawImage;
using Text = UnityEngine.UI.Text;
using Graphic = UnityEngine.UI.Graphic;
using Selectable = UnityEngine.UI.Selectable;

namespace BrareVia
{
    internal sealed partial class EternalSkillTree : MonoBehaviour
    {
        /// <summary>
        /// Refreshes the character sheet at most once every 4 seconds. The collapsed header is
        /// rebuilt on every refresh; the full body is laid out again only when its content
        /// signature changes.
        /// </summary>
        void SheetTick()
        {
            // Unscaled time keeps the throttle running while the game's timeScale is changed or
            // zero. SetVisible resets _sheetAt to 0, which forces a refresh on the next tick.
            if (_sheetRt == null || Time.unscaledTime < _sheetAt) return;
            _sheetAt = Time.unscaledTime + 4f;
            // The main archetype is the one with the most owned nodes. The strict > means ties go
            // to the lower index, and if no nodes are owned anywhere, main stays -1.
            var own = new int[3]; var tot = new int[3]; int main = -1, mx = 0;
            for (int c = 0; c < 3; c++)
            {
                own[c] = OwnedIn(c); tot[c] = TreeDef.Nodes(c).Count;
                if (own[c] > mx) { mx = own[c]; main = c; }
            }
            // The runner-up is the best of the other archetypes and needs at least one owned node,
            // because ru starts at 0.
            int run = -1, ru = 0;
            for (int c = 0; c < 3; c++) if (c != main && own[c] > ru) { ru = own[c]; run = c; }
            // The build counts as a hybrid when the runner-up has at least 60% of the main count.
            // For example, 10 and 6 gives 60 >= 60, a hybrid; 10 and 5 gives 50 < 60, not a
            // hybrid.
            bool hyb = main >= 0 && run >= 0 && ru * 10 >= mx * 6;
            string path = main < 0 ? EternalLocalization.T("tree.no_archetype", "No archetype yet")
                : hyb ? TreeDef.HybridName(main, run) : EternalLocalization.T("tree.class." + main, ArchetypeNames[main]);
            // The arrow shows whether the sheet is open, and the archetype or hybrid name is
            // appended only once an archetype exists.
            if (_sheetHead != null)
                _sheetHead.text = (_sheetOpen ? "▲ " : "▼ ") + "CHARACTER" + (main >= 0 ? "  •  " + path : "");
            // Everything below this point only matters when the sheet body is expanded.
            if (!_sheetOpen) return;
            // The lorebook lists the names of unlocked milestone nodes that sit in a lane. Any
            // exception is swallowed, so the list may be partial rather than stopping the refresh.
            var lorebook = new List<string>();
            try
            {
                for (int c = 0; c < 3; c++)
                    foreach (var m in TreeDef.Nodes(c))
                        if (m.Kind == NodeKind.Milestone && m.Lane >= 0 && IsUnlocked(c, m.Id)) lorebook.Add(m.Name);
            }
            catch { }
            SheetData d;
            try
            {
                // If collecting the data fails, the error is logged and this refresh is abandoned.
                // Because _sheetAt was already advanced, the next attempt comes 4 seconds later.
                d = SheetData.Collect(Player.m_localPlayer, path, ArchetypeNames, own, tot, OpenCount, _availablePoints, lorebook);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogDebug("CharacterSheet: " + e.Message); return; }
            // The signature joins every value the sheet displays, plus the sheet width, so a
            // resize also forces a new layout even when the data is unchanged.
            var sig = new StringBuilder(2048).Append(path).Append('|').Append(_sheetW).Append('|').Append(d.Title).Append(d.Counts).Append(d.EternalLevel).Append(d.PovLevel).Append(d.EternalSub).Append(d.PovSub).Append(d.Attr).Append(d.Meta).Append(d.HasPov);
            foreach (var bar in d.Bars) sig.Append(bar.Show).Append(bar.Name).Append(bar.Val).Append(bar.Frac);
            foreach (var se in d.Secs) { sig.Append(se.Title); for (int i = 0; i < se.L.Count; i++) sig.Append(se.L[i]).Append(se.V[i]); }
            var ss = sig.ToString();
            if (ss == _sheetSig) return;
            _sheetSig = ss;
            // Sets the geometry: a 130×220 portrait on the left, and the text column starting at
            // bx = 152. For example, with _sheetW 600, iw is 584 and cw is 584 - 152 - 10 = 422.
            float iw = _sheetW - 16f, imgW = 130f, imgH = 220f;
            float bx = 8f + imgW + 14f, cw = iw - bx - 10f;
            // Portrait index 2 is the fallback when there is no archetype. The hybrids named
            // Trickster and Armsman use portraits 3 and 4; other hybrids keep the main archetype's
            // portrait.
            int spr = main >= 0 ? main : 2;
            if (hyb)
            {
                string hb = TreeDef.HybridName(main, run);
                if (hb == "Trickster") spr = 3;
                else if (hb == "Armsman") spr = 4;
            }
            // The sprite is reassigned only when the portrait index changes.
            if (_sheetPicShown != spr)
            {
                _sheetPicShown = spr;
                _sheetPic.sprite = IconSprite(PortraitRes[spr]);
            }
            ((Graphic)_sheetPic).color = main >= 0 ? Color.white : new Color(0.3f, 0.3f, 0.34f, 1f);
            ((Shadow)_sheetPic.GetComponent<Outline>()).effectColor = main >= 0 ? new Color(0.86f, 0.9f, 0.96f, 1f) : new Color(0f, 0f, 0f, 0.6f);
            Place(((Graphic)_sheetPic).rectTransform, 8f, 8f, imgW, imgH);
            Place(((Graphic)_sheetCaption).rectTransform, 8f, 8f + imgH + 2f, imgW, 16f);
            // Portraits 3 and above are captioned with the hybrid name, the others with the
            // archetype name. Either way the caption is followed by the main archetype's owned
            // count, and it stays empty with no archetype.
            _sheetCaption.text = main < 0 ? "" : (spr >= 3 ? path : EternalLocalization.T("tree.class." + main, ArchetypeNames[main])) + " " + own[main];
            Place(((Graphic)_shTitle).rectTransform, bx, 6f, cw, 26f);
            _shTitle.text = d.Title;
            Place(((Graphic)_shCounts).rectTransform, bx, 32f, cw, 14f);
            _shCounts.text = d.Counts;
            // The two level boxes split the text column with a 10-unit gap; for example, cw 422
            // gives hw 206.
            float hw = (cw - 10f) * 0.5f;
            for (int k = 0; k < 2; k++)
            {
                // The Eternal box is always shown; the second box appears only when d.HasPov is
                // set.
                _shBox[k].gameObject.SetActive(k == 0 || d.HasPov);
                Place(_shBox[k], bx + k * (hw + 10f), 52f, hw, 76f);
                Place(((Graphic)_shBoxHead[k]).rectTransform, 6f, 3f, hw - 12f, FrameBand);
                Place(((Graphic)_shBoxBig[k]).rectTransform, 6f, 15f, hw - 12f, 20f);
                Place(((Graphic)_shBoxSub[k]).rectTransform, 6f, 36f, hw - 12f, 36f);
                _shBoxHead[k].text = k == 0 ? "ETERNAL" : "PATH OF VALHEIMAN";
                _shBoxBig[k].text = k == 0 ? d.EternalLevel : d.PovLevel;
                _shBoxSub[k].text = k == 0 ? d.EternalSub : d.PovSub;
            }
            Place(((Graphic)_shAttr).rectTransform, bx, 132f, cw, 16f);
            _shAttr.text = d.Attr;
            Place(((Graphic)_shMeta).rectTransform, bx, 150f, cw, 14f);
            _shMeta.text = d.Meta;
            // Exactly three bar slots are laid out, so d.Bars must hold at least three entries.
            // Hidden bars keep their old positions.
            for (int i = 0; i < 3; i++)
            {
                var bar = d.Bars[i];
                float by = 168f + i * 26f;
                bool on = bar.Show;
                _shBarBg[i].gameObject.SetActive(on); _shBarName[i].gameObject.SetActive(on); _shBarVal[i].gameObject.SetActive(on);
                if (on)
                {
                    Place(((Graphic)_shBarName[i]).rectTransform, bx, by, cw * 0.5f, 14f);
                    // An optional note is appended to the bar name in small, muted rich text.
                    _shBarName[i].text = bar.Name + (string.IsNullOrEmpty(bar.Note) ? "" : "  " + Rich("<size=9>" + bar.Note + "</size>", "#9a8f78"));
                    Place(((Graphic)_shBarVal[i]).rectTransform, bx + cw * 0.5f, by, cw * 0.5f, 14f);
                    _shBarVal[i].text = Rich(bar.Val, "#9fe6ff");
                    Place(_shBarBg[i], bx, by + 15f, cw, 7f);
                    _shBarFill[i].offsetMin = new Vector2(1f, 1f);
                    // The fill ends up anchored to the bar's left edge and stretched vertically
                    // with a 1-unit inset. Its width is (cw - 2) * Frac; for example, cw 422 and
                    // Frac 0.5 give 210.
                    _shBarFill[i].offsetMax = new Vector2(1f + Mathf.Max(0f, (cw - 2f) * bar.Frac) - 0f, -1f);
                    _shBarFill[i].anchorMin = new Vector2(0f, 0f); _shBarFill[i].anchorMax = new Vector2(0f, 1f);
                    _shBarFill[i].sizeDelta = new Vector2((cw - 2f) * bar.Frac, -2f); _shBarFill[i].anchoredPosition = new Vector2(1f, 0f);
                }
            }
            // Sections start below the portrait and caption: 8 + 220 + 24 = 252.
            float y0 = 8f + imgH + 24f;
            Place(_sheetRule, 6f, y0 - 4f, iw - FrameBand, 1.5f);
            // There are two equal columns with a 14-unit gutter, and each row is 14.5 units tall;
            // for example, iw 584 gives colW (584 - 30) / 2 = 277.
            float colW = (iw - 16f - 14f) * 0.5f, rh = 14.5f;
            float top = y0 + 4f;
            float spent = 0f;
            // Adds up the height of all non-empty sections (16 for the title, the rows, and an
            // 8-unit gap). Column 0 is then cut off near half that height plus one row, which
            // keeps the two columns roughly balanced.
            foreach (var se in d.Secs) if (se.L.Count > 0) spent += 16f + se.L.Count * rh + 8f;
            float half = top + spent * 0.5f + rh;
            float[] y = { top, top };
            int used = 0, usedBands = 0, col = 0;
            foreach (var se in d.Secs)
            {
                int n = se.L.Count, j = 0; bool cont = false;
                // At most 24 pooled title/label/value blocks exist, and sections beyond that are
                // dropped. Empty sections never enter this loop.
                while (j < n && used < 24)
                {
                    // In column 0, space is the number of rows that fit below the cutoff after a
                    // title; for example, half 400 and y 340 gives floor(44 / 14.5) = 3. Column 1
                    // takes all remaining rows.
                    int space = col == 0 ? Mathf.FloorToInt((half - y[0] - 16f) / rh) : n - j;
                    // If column 0 cannot hold at least min(3, remaining) rows, the section moves
                    // to column 1 instead of leaving a one- or two-row fragment. Once col becomes
                    // 1, it never returns to 0.
                    if (col == 0 && space < Mathf.Min(3, n - j)) { col = 1; continue; }
                    int take = Mathf.Min(space, n - j);
                    float x = 8f + col * (colW + 14f), sy = y[col];
                    Place(((Graphic)_secTitle[used]).rectTransform, x, sy, colW, 14f);
                    _secTitle[used].text = se.Title + (cont ? " (continued)" : "");
                    _secTitle[used].gameObject.SetActive(true);
                    _secL[used].text = string.Join("\n", se.L.GetRange(j, take).ToArray());
                    _secV[used].text = string.Join("\n", se.V.GetRange(j, take).ToArray());
                    // Labels take the left 64% of the column, while the value text spans the full
                    // column width over the same rows.
                    Place(((Graphic)_secL[used]).rectTransform, x, sy + 16f, colW * 0.64f, take * rh);
                    Place(((Graphic)_secV[used]).rectTransform, x, sy + 16f, colW, take * rh);
                    _secL[used].gameObject.SetActive(true); _secV[used].gameObject.SetActive(true);
                    // Each row's entry in se.S picks its band: 'G' gets no band, 'E' and 'C' get
                    // their own colours, and any other character gets PoBand. Bands stop once the
                    // pool of MaxBands runs out.
                    for (int k = 0; k < take && usedBands < MaxBands; k++)
                    {
                        char ch = se.S[j + k]; if (ch == 'G') continue;
                        var s = _bands[usedBands++];
                        ((Graphic)s).color = ch == 'E' ? EtBand : ch == 'C' ? CoBand : PoBand;
                        // Bands reach 2 units left of the text and are one unit shorter than a
                        // row, so neighbouring bands stay visually separate.
                        Place(((Graphic)s).rectTransform, x - 2f, sy + 16f + k * rh - 1f, colW + 2f, rh - 1f);
                        s.gameObject.SetActive(true);
                    }
                    y[col] = sy + 16f + take * rh + 8f; used++; j += take;
                    // Rows left over after a split continue in column 1 under the same title
                    // marked as continued.
                    if (j < n) { col = 1; cont = true; }
                }
            }
            // Pooled bands and section blocks not used this time are hidden, so leftovers from a
            // longer earlier layout disappear.
            for (int i = usedBands; i < MaxBands; i++) _bands[i].gameObject.SetActive(false);
            for (int i = used; i < 24; i++) { _secTitle[i].gameObject.SetActive(false); _secL[i].gameObject.SetActive(false); _secV[i].gameObject.SetActive(false); }
            float cur = Mathf.Max(y[0], y[1]) + 4f;
            // Space is measured in canvas units: screen height divided by the scale factor, plus
            // the sheet's anchored y, minus 40 units of margins. For example, height 1080, scale 1
            // and y -100 give 940.
            float space6 = Screen.height / Mathf.Max(0.1f, _scaler != null ? _scaler.scaleFactor : 1f) + _sheetRt.anchoredPosition.y - 24f - 16f;
            // The visible height is the content height, capped by the available space but never
            // capped below 300.
            _sheetBodyH = Mathf.Min(cur, Mathf.Max(300f, space6));
            if (_sheetBody != null) _sheetBody.sizeDelta = new Vector2(0f, cur);
            if (_sheetView != null) _sheetView.sizeDelta = new Vector2(-14f, _sheetBodyH);
            LayoutSheetSize();
        }

        /// <summary>
        /// Fires a pending search rebuild once its deadline passes; a _searchAt of -1 or 0 means
        /// none is pending. It then records focus time, refreshes the sheet, and updates the match
        /// count.
        /// </summary>
        void SearchTick()
        {
            if (_searchAt > 0f && Time.unscaledTime >= _searchAt) { _searchAt = -1f; RebuildContent(); }
            if (_searchBox != null && _searchBox.isFocused) _searchFocusAt = Time.unscaledTime;
            SheetTick();
            if (_searchCount == null) return;
            string s = _query.Length == 0 ? "" : _matches == 0 ? EternalLocalization.T("tree.search.no_match", "No node fits") : _matches + (_matches == 1
                ? EternalLocalization.T("tree.search.one_match", " node fits") : EternalLocalization.T("tree.search.many_match", " nodes fit"));
            // The label is written only when its text actually differs.
            if (_searchCount.text != s) _searchCount.text = s;
        }

        /// <summary>A node fits when every word of the query appears somewhere in it (name, flavour, description,
        /// perks, its archetype and its lane).</summary>
        bool SearchHit(TreeNode n)
        {
            // An empty query matches nothing, so no node is highlighted.
            if (_query.Length == 0) return false;
            // The lane name is included only when both the class and lane indexes fall inside
            // TreeDef.LaneNames.
            string lane = n.Lane >= 0 && n.Cls >= 0 && n.Cls < TreeDef.LaneNames.Length && n.Lane < TreeDef.LaneNames[n.Cls].Length
                ? TreeDef.LaneName(n.Cls, n.Lane) : "";
            string hay = (TreeDef.NodeName(n) + " " + TreeDef.NodeFlavour(n) + " " + n.Desc + " "
                + (n.Perks != null ? BranchPerks.Describe(n.Perks) : "") + " "
                + (n.Cls >= 0 && n.Cls < ArchetypeNames.Length ? EternalLocalization.T("tree.class." + n.Cls, ArchetypeNames[n.Cls]) : "") + " " + lane).ToLowerInvariant();
            // The words are matched ordinally against the lowercased text, so only their lowercase
            // form can match. Empty pieces left by repeated spaces are skipped.
            foreach (string w in _query.Split(' '))
                if (w.Length > 0 && hay.IndexOf(w, StringComparison.Ordinal) < 0) return false;
            return true;
        }

        /// <summary>
        /// Returns dark blue when neither the archetype backdrop nor the Eternal layout is on, and
        /// near black otherwise.
        /// </summary>
        static Color WindowColour()
        {
            if (!ArchOn && !EternalOn) return new Color(0.04f, 0.055f, 0.115f, 1f);
            return new Color(0.008f, 0.008f, 0.01f, 1f);
        }

        /// <summary>
        /// Handles three kinds of change in priority order: a new resolution, then layout drift,
        /// then a change of the background setting.
        /// </summary>
        void BackgroundTick()
        {
            string sel = Background != null ? Background.Value : "DarkBlue";
            if (_window == null) return;
            // After a resolution change, the scale follows screen height against 1080 with a floor
            // of 0.6 (720 gives 0.667, 600 gives 0.6). Everything is then laid out again and
            // rebuilt, and this tick ends there.
            if (Screen.width != _lastW || Screen.height != _lastH)
            {
                _lastW = Screen.width; _lastH = Screen.height;
                if (_scaler != null)
                    _scaler.scaleFactor = Mathf.Max(0.6f, Screen.height / 1080f); // 1440 → 1.333
                FitContent();
                LayoutBanner();
                LayoutSearch(Screen.width / Mathf.Max(0.1f, _scaler.scaleFactor), Screen.height / Mathf.Max(0.1f, _scaler.scaleFactor));
                RebuildContent();
                return;
            }
            float sf = Mathf.Max(0.1f, _scaler.scaleFactor);
            // A cheap numeric signature of screen size, scale, sheet state and sheet height. The
            // banner and search bar are laid out again whenever it changes, and in any case at
            // least once a second.
            float sig = Screen.width * 7f + Screen.height * 13f + sf * 1000f + (_sheetOpen ? 1f : 0f) + _sheetBodyH * 0.01f;
            if (!Mathf.Approximately(sig, _layoutSig) || Time.unscaledTime >= _layoutAt)
            {
                _layoutSig = sig; _layoutAt = Time.unscaledTime + 1f;
                LayoutBanner(); LayoutSearch(Screen.width / sf, Screen.height / sf);
            }
            // A new background choice tints the window image white, refits the content and
            // rebuilds it. FitContent also records the choice in _backgroundShown.
            if (sel == _backgroundShown) return;
            _backgroundShown = sel;
            ((Image)_window.GetComponent<Image>()).color = Color.white;
            FitContent();
            RebuildContent();
        }

        /// <summary>
        /// Works out the screen size in canvas units and picks a layout. The Eternal layout uses
        /// the whole screen. Otherwise the layout starts 11% down, uses 87% of the height, and a
        /// width of min(70%, width - 48); for example, 1920 gives 1344.
        /// </summary>
        void FitContent()
        {
            if (_content == null || _scaler == null) return;
            float sf = Mathf.Max(0.1f, _scaler.scaleFactor);
            float cw = Screen.width / sf, ch = Screen.height / sf;
            float design = 786f;
            bool ep = EternalOn, ar = ArchOn && _backRt != null;
            _backgroundShown = Background != null ? Background.Value : "DarkBlue";
            if (_backRt != null) _backRt.gameObject.SetActive(ar);
            float topY, availH, availW;
            if (ep)
            {
                topY = 0f; availH = ch; availW = cw;
                if (_titleText != null) _titleText.gameObject.SetActive(true);
                LayoutEternalHeader(cw, ch, topY);
            }
            else
            {
                topY = ch * 0.11f; availH = ch * 0.87f;
                availW = Mathf.Min(cw * 0.7f, cw - 48f);
                if (_titleText != null) _titleText.gameObject.SetActive(true);
                if (_backRt != null)
                {
                    // The backdrop is sized so that the available height is 58% of its height,
                    // keeping a width-to-height ratio of 1.4897959. For example, an availH of 940
                    // gives hc of about 1621.
                    float hc = availH / 0.58f;
                    _backRt.sizeDelta = new Vector2(hc * 1.4897959f, hc);
                    _backRt.anchoredPosition = new Vector2(0f, ch * 0.5f - (topY - 0.39f * hc + hc * 0.5f));
                }
                float barY = -FrameClear - 31f;
                if (_statusText != null) Pin(((Graphic)_statusText).rectTransform, new Vector2(0f, barY), new Vector2(WindowWidth - FrameClear * 2f, 22f));
                if (_pointsText != null) Pin(((Graphic)_pointsText).rectTransform, new Vector2(0f, barY - 22f), new Vector2(WindowWidth - FrameClear * 2f, 24f));
            }
            LayoutSearch(cw, ch);
            // The content scale fits ViewH into the available height, with a floor of 0.3. The
            // horizontal stretch of the 920-unit base view is clamped to 0.8–3; for example,
            // availW 1344 at fit 1 gives about 1.46.
            float fit = Mathf.Max(0.3f, availH / ViewH);
            _fit = fit;
            float viewSX = Mathf.Clamp(availW / fit / 920f, 0.8f, 3f);
            // Compared before ViewSX is overwritten. A full rebuild follows only when the stretch
            // moved by more than 0.01 and the view exists.
            bool needsRebuild = Mathf.Abs(viewSX - ViewSX) > 0.01f;
            ViewW = 920f * viewSX;
            ViewSX = viewSX;
            _content.localScale = new Vector3(fit, fit, 1f);
            _content.anchoredPosition = new Vector2(0f, -topY);
            // The width is divided by fit so that, after localScale, the content spans cw - 48 on
            // screen.
            _content.sizeDelta = new Vector2((cw - 48f) / fit, design);
            if (needsRebuild && _viewRt != null) FullRebuild(); // ViewW changed
        }

        /// <summary>Places the status line at the top left and the points total at the top right of the header.</summary>
        void LayoutEternalHeader(float cw, float ch, float top)
        {
            if (_statusText != null)
            {
                var rt = _statusText.rectTransform;
                rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(cw * 0.12f, -(top - 26f));
                rt.sizeDelta = new Vector2(cw * 0.34f, 22f);
                _statusText.alignment = TextAnchor.MiddleLeft;
                _statusText.fontSize = 11;
            }
            if (_pointsText != null)
            {
                var rt = _pointsText.rectTransform;
                rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(1f, 1f);
                rt.anchoredPosition = new Vector2(-cw * 0.12f, -(top - 26f));
                rt.sizeDelta = new Vector2(cw * 0.34f, 24f);
                _pointsText.alignment = TextAnchor.MiddleRight;
                _pointsText.fontSize = 12;
            }
        }

        /// <summary>A filled button with an outline and a centred label; the caller pins and sizes it.</summary>
        static RectTransform TreeButton(Transform parent, string label, Vector2 size, Action action)
        {
            var go = new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.sizeDelta = size;
            var img = go.GetComponent<Image>();
            img.color = new Color(0.1f, 0.1f, 0.11f, 0.95f);
            var ol = go.AddComponent<Outline>();
            ol.effectColor = new Color(0.59f, 0.5f, 0.36f, 0.65f); ol.effectDistance = new Vector2(1.5f, -1.5f); ol.useGraphicAlpha = false;
            var lab = MakeText(go.transform, label, 14, TextAnchor.MiddleCenter, new Color(0.9f, 0.87f, 0.8f));
            lab.rectTransform.anchorMin = Vector2.zero; lab.rectTransform.anchorMax = Vector2.one;
            lab.rectTransform.offsetMin = new Vector2(4f, 0f); lab.rectTransform.offsetMax = new Vector2(-4f, 0f);
            var button = go.GetComponent<Button>();
            button.targetGraphic = img;
            button.transition = Selectable.Transition.ColorTint;
            // ColorTint multiplies the white image colour, so highlight components above 1
            // brighten the button on hover, and the pressed and disabled colours darken it.
            var colors = button.colors; colors.normalColor = Color.white; colors.highlightedColor = new Color(1.5f, 1.35f, 1.1f, 1f); colors.pressedColor = new Color(0.7f, 0.65f, 0.55f, 1f); colors.disabledColor = new Color(0.55f, 0.55f, 0.55f, 0.7f); colors.colorMultiplier = 1f; colors.fadeDuration = 0.08f;
            button.colors = colors;
            // The lambda calls action only on click, so a null action would throw at click time
            // rather than here.
            button.onClick.AddListener(() => action());
            return rt;
        }

        /// <summary>
        /// Anchors the button to the bottom centre of the window, with x measured from the centre
        /// and y from the bottom edge, at a height of 34.
        /// </summary>
        void AddBottomButton(string label, float x, float w, Action act, int seed, float y)
        {
            var rt = TreeButton(_window, label, new Vector2(w, 34f), act);
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(x, y); rt.sizeDelta = new Vector2(w, 34f);
        }

        /// <summary>
        /// Any confirmation prompt is dismissed first. Hiding also closes the settings panel and
        /// the guide. The window is built lazily on first use.
        /// </summary>
        void SetVisible(bool visible)
        {
            HideConfirm();
            _show = visible;
            if (!visible) { TreeSettingsPanel.Hide(); EternalGuide.Hide(); }
            if (_root == null) BuildWindow();
            if (_root != null) _root.SetActive(visible);
            if (visible)
            {
                if (_sheetOpen) { _sheetOpen = false; _sheetAt = 0f; if (_sheetView != null) _sheetView.gameObject.SetActive(false); if (_sheetRt != null) LayoutSheetSize(); } // the character sheet starts closed on every open
                FitContent();
                RefreshProgressLabels();
                RebuildContent();
                // Without an EventSystem, UI buttons receive no input, so one is created.
                // DontDestroyOnLoad keeps it across scene loads.
                if (EventSystem.current == null)
                {
                    var go = new GameObject("EternalSkillTreeEventSystem");
                    go.AddComponent<EventSystem>();
                    go.AddComponent<StandaloneInputModule>();
                    UnityEngine.Object.DontDestroyOnLoad(go);
                }
            }
        }
        /// <summary>
        /// Out-of-range ids are clamped to a valid archetype, and the node selection is cleared
        /// before the rebuild.
        /// </summary>
        void SelectArchetype(int archetypeId)
        {
            _selectedArchetype = Mathf.Clamp(archetypeId, 0, ArchetypeNames.Length - 1);
            _selectedNode = string.Empty;
            RebuildContent();
        }

        /// <summary>Clears the status and points lines and fills the search bar's level, points and paths readouts.</summary>
        void RefreshProgressLabels()
        {
            // Returns early unless the level or the points changed since the labels were last
            // written.
            if (_labelLevel == _currentLevel && _labelPoints == _availablePoints) return;
            _labelLevel = _currentLevel; _labelPoints = _availablePoints;
            if (_pointsText != null) _pointsText.text = string.Empty;
            if (_statusText != null) _statusText.text = string.Empty;
            if (_searchLevelText != null) _searchLevelText.text = EternalLocalization.T("skilltree.level", "LEVEL") + " " + _currentLevel + "   •   " + EternalLocalization.T("skilltree.points", "SKILL POINTS") + ": " + _availablePoints;
            if (_searchPointsText != null) _searchPointsText.text = EternalLocalization.T("skilltree.points", "SKILL POINTS") + ": " + _availablePoints;
            if (_searchPathsText != null) _searchPathsText.text = EternalLocalization.T("skilltree.paths", "PATHS") + ": " + EternalLocalization.T("skilltree.melee", "MELEE").ToUpperInvariant()
                + "  •  " + EternalLocalization.T("skilltree.archery", "ARCHERY").ToUpperInvariant()
                + "  •  " + EternalLocalization.T("skilltree.magic", "MAGIC").ToUpperInvariant();
        }

        /// <summary>Shift while the Path of Valheiman bridge is present = 2, Ctrl = 1, otherwise 0.</summary>
        static int TipModeNow()
        {
            bool tip = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool info = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            // With the bridge absent, Shift falls through to the Ctrl check; with the bridge
            // present, Shift and Ctrl together give 2.
            return tip && PovBridge.Present ? 2 : (info ? 1 : 0);
        }

        /// <summary>
        /// Builds a string that changes when the view size changes, when any class is opened, or
        /// when a class's node "0" becomes selected or unlocked.
        /// </summary>
        string FrameSig()
        {
            var s = new StringBuilder();
            s.Append(ViewW).Append('|').Append(ViewH).Append('|').Append(OpenCount > 0 ? 1 : 0);
            for (int i = 0; i < 3; i++)
            {
                var c = TreeDef.Node(i, "0"); string k = c == null ? "" : Key(i, c.Id);
                s.Append('|').Append(c != null && (_selectedNode == k || _unlocked.Contains(k)) ? 1 : 0);
            }
            return s.ToString();
        }

        /// <summary>Per-node state signature: unlocked, available, open, selected and search hit.</summary>
        string NodeSigOf(int cls, TreeNode n)
        {
            bool u = IsUnlocked(cls, n.Id);
            // A node is available when it is not unlocked and WhyNot gives no reason, provided it
            // is either connected or is a portal or path-0 node of a class not yet open.
            bool a = !u && (Connected(cls, n) || ((n.Portal || n.Id == TreeDef.PathId(0)) && !ClassOpen(cls))) && WhyNot(cls, n).Length == 0;
            string k = Key(n.Cls, n.Id);
            // Search state is 0 with no query, 1 for a hit and 2 for a miss.
            int q = _query.Length == 0 ? 0 : SearchHit(n) ? 1 : 2;
            return (u ? "u" : "-") + (a ? "a" : "-") + (NodeOpen(n) ? "o" : "-") + (k == _selectedNode ? "s" : "-") + q;
        }

    }
}
