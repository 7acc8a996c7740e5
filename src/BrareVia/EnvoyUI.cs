/*
 * Builds one overlay window the first time Open is called and then reuses it, showing three fixed
 * rows. Refresh fills those rows either from the faction's quest offers or, in enchant mode, from
 * the player's eligible gear. Open sets the shared side and leaves enchant mode. Tick must run
 * each frame so Escape closes the window and the rows refresh about every 0.3 seconds. Row buttons
 * go through Click, which accepts a quest, turns one in or marks gear depending on the mode, and
 * results are shown through Say, which also refreshes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    // The page a faction's Envoy opens: its daily quests with a reward line and an action -- Accept,
    // then Turn In once the work is done -- plus a readout of standing and rank.
    internal static class EnvoyUI
    {
        /// <summary>
        /// Root canvas object. It stays null until Build succeeds and is reset to null if Build
        /// throws, so the next Open tries the build again.
        /// </summary>
        private static GameObject _go;
        private static Text _head, _status;
        private static FactionSide _side;
        /// <summary>
        /// Built once by Build with three entries; both Click's row index and Refresh's loops
        /// depend on this list.
        /// </summary>
        private static readonly List<Row> _rows = new List<Row>();
        /// <summary>
        /// Unscaled time at which Tick next refreshes.
        /// </summary>
        private static float _next;
        // When set, the list is the Enchanter's gear to mark rather than quests to accept.
        private static bool _enchantMode;
        /// <summary>
        /// Snapshot taken by EnchantPage, where row i maps to _enchantGear[i], so only the first
        /// three pieces get a row.
        /// </summary>
        private static List<ItemDrop.ItemData> _enchantGear;

        internal static bool IsOpen { get { return _go != null && _go.activeSelf; } }

        internal static void Open(FactionSide s)
        {
            _side = s;
            // Enchant mode is cleared on every open, so the window always starts on the quest
            // list.
            _enchantMode = false; _enchantGear = null;
            if (_go == null) Build();
            // Build failed and logged its warning, so the window stays closed.
            if (_go == null) return;
            _go.SetActive(true);
            _status.text = "";
            Refresh();
        }

        internal static void Close() { if (_go != null) _go.SetActive(false); }

        internal static void Tick()
        {
            if (!IsOpen) return;
            if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
            // Uses unscaled time so the periodic refresh keeps running while game time is paused
            // or slowed.
            if (Time.unscaledTime >= _next) { _next = Time.unscaledTime + 0.3f; Refresh(); }
        }

        private sealed class Row
        {
            public Text Title, Desc, Reward, Label;
            public Button Button;
            public FactionQuest Quest;
        }

        private static void Build()
        {
            try
            {
                // Clearing first stops a retried build from appending a second set of rows after
                // an earlier failed attempt.
                _rows.Clear();
                _go = new GameObject("EternalEnvoy");
                // Kept across scene loads, so the same window is reused instead of being rebuilt.
                UnityEngine.Object.DontDestroyOnLoad(_go);
                Canvas c = _go.AddComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay; c.sortingOrder = 32011;
                CanvasScaler cs = _go.AddComponent<CanvasScaler>();
                cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                cs.referenceResolution = new Vector2(1920f, 1080f); cs.matchWidthOrHeight = 0.5f;
                _go.AddComponent<GraphicRaycaster>();

                GameObject panel = new GameObject("Panel", typeof(RectTransform), typeof(Image), typeof(Outline));
                panel.transform.SetParent(_go.transform, false);
                RectTransform pr = (RectTransform)panel.transform;
                pr.anchorMin = pr.anchorMax = pr.pivot = new Vector2(0.5f, 0.5f);
                pr.sizeDelta = new Vector2(780f, 470f); pr.anchoredPosition = Vector2.zero;
                panel.GetComponent<Image>().color = new Color(0.035f, 0.075f, 0.12f, 0.98f);
                Outline o = panel.GetComponent<Outline>(); o.effectColor = new Color(0.18f, 0.62f, 1f, 0.9f); o.effectDistance = new Vector2(2f, -2f);

                _head = FactionUI.T(pr, "", 22, TextAnchor.UpperLeft, new Color(0.88f, 0.94f, 1f), new Vector2(18f, -12f), new Vector2(560f, 60f));

                Text close;
                FactionUI.B(pr, "Close", new Vector2(680f, -14f), new Vector2(84f, 30f), delegate { Close(); }, out close);

                // The loop lays out rows 98 units apart from y = -80, giving rows at -80, -178 and
                // -276, each 92 tall with a 6-unit gap.
                for (int i = 0; i < 3; i++)
                {
                    float y = -80f - i * 98f;
                    GameObject card = new GameObject("Row", typeof(RectTransform), typeof(Image));
                    card.transform.SetParent(pr, false);
                    RectTransform cr = (RectTransform)card.transform;
                    cr.anchorMin = cr.anchorMax = cr.pivot = new Vector2(0f, 1f);
                    cr.anchoredPosition = new Vector2(10f, y); cr.sizeDelta = new Vector2(760f, 92f);
                    // The card is only a backdrop, so it ignores raycasts and never blocks the
                    // buttons drawn over it.
                    Image img = card.GetComponent<Image>(); img.color = new Color(0.05f, 0.1f, 0.16f, 0.9f); img.raycastTarget = false;

                    Row r = new Row();
                    // Row texts are parented to the panel rather than the card and share its y
                    // offset, so they sit visually on top of it.
                    r.Title = FactionUI.T(pr, "", 18, TextAnchor.UpperLeft, new Color(0.88f, 0.94f, 1f), new Vector2(24f, y - 8f), new Vector2(560f, 24f));
                    r.Desc = FactionUI.T(pr, "", 14, TextAnchor.UpperLeft, new Color(0.78f, 0.88f, 0.98f), new Vector2(24f, y - 34f), new Vector2(580f, 36f));
                    r.Reward = FactionUI.T(pr, "", 13, TextAnchor.UpperLeft, new Color(1f, 0.85f, 0.4f), new Vector2(24f, y - 70f), new Vector2(580f, 20f));
                    // Copies i for the closure, because a for loop shares one variable and
                    // capturing it directly would give every button the final value 3.
                    int idx = i;
                    r.Button = FactionUI.B(pr, "Accept", new Vector2(640f, y - 30f), new Vector2(118f, 32f), delegate { Click(idx); }, out r.Label);
                    _rows.Add(r);
                }

                Text gu;
                FactionUI.B(pr, "Give up quest", new Vector2(18f, -386f), new Vector2(140f, 28f), delegate
                {
                    Player p = Player.m_localPlayer;
                    if (p != null && _side != null) Say(FactionQuests.Abandon(p, _side));
                }, out gu);
                Text ench;
                FactionUI.B(pr, "Enchant Angelic", new Vector2(170f, -386f), new Vector2(160f, 28f), delegate { EnchantPage(); }, out ench);
                _status = FactionUI.T(pr, "", 15, TextAnchor.MiddleLeft, new Color(0.78f, 0.9f, 1f), new Vector2(18f, -420f), new Vector2(740f, 40f));
            }
            catch (Exception e)
            {
                // After any failure _go is left null, so IsOpen stays false and Open returns
                // early.
                BrareViaPlugin.Log.LogWarning("Envoy window: " + e.Message);
                if (_go != null) UnityEngine.Object.Destroy(_go);
                _go = null;
            }
        }

        private static void Say(string m) { if (_status != null) _status.text = m; Refresh(); }

        // Click handler for the Enchant button: list the Angelic Enchanter's gear to pick from.
        private static void EnchantPage()
        {
            Player p = Player.m_localPlayer;
            if (p == null || _side == null) return;
            // Enchanting needs at least Allied standing with this side.
            if (Factions.Standing(_side) < Factions.AlliedStanding)
            {
                Say("You must be Allied with " + _side.Name + " before they will enchant your gear.");
                return;
            }
            if (ThorAngelic.Enabled == null || !ThorAngelic.Enabled.Value) { Say("Angelic enchanting is turned off."); return; }
            // The gear list is fixed until the next EnchantPage call, because Refresh only reads
            // it.
            _enchantGear = ThorAngelic.Gear(p);
            if (_enchantGear.Count == 0) { Say("You have no gear that can be marked Angelic."); return; }
            _enchantMode = true;
            Say("Pick a piece of gear, then a rarity. Ordinary " + ThorAngelic.Cost(0) + ", Rare "
                + ThorAngelic.Cost(1) + ", Legendary " + ThorAngelic.Cost(2) + " coins.");
            Refresh();
        }

        private static void Click(int i)
        {
            Player p = Player.m_localPlayer;
            // The index comes from the row closures, so it ranges from 0 to 2.
            if (p == null || _side == null || i >= _rows.Count) return;

            if (_enchantMode)
            {
                if (_enchantGear == null || i >= _enchantGear.Count) return;
                // Tier 0 is passed. A null result means success, and any other string is the
                // reason shown to the player.
                string why = ThorAngelic.Mark(p, _enchantGear[i], 0);
                // On success, enchant mode ends and the next refresh returns to the quests.
                if (why != null) Say(why); else { Say(Vault.Localize(_enchantGear[i].m_shared.m_name) + " marked Angelic (Ordinary)."); _enchantMode = false; Refresh(); }
                return;
            }

            FactionQuest q = _rows[i].Quest;
            if (q == null) return;
            FactionQuest act = FactionQuests.Active(p, _side);
            // Clicking the row of the player's active quest turns that quest in, and clicking any
            // other row tries to accept its quest.
            if (act != null && act.Id == q.Id)
                Say(FactionQuests.TurnIn(p, _side));
            else
                Say(FactionQuests.Accept(p, _side, q));
        }

        private static void Refresh()
        {
            Player p = Player.m_localPlayer;
            if (p == null || _go == null || _side == null) return;
            float s = Factions.Standing(_side);
            // Shows the rank for the raw standing but a rounded number, for example a standing of
            // 57.6 shows as (58).
            _head.text = "Envoy of " + _side.Name + "\n" + Factions.Rank(s) + " (" + Mathf.RoundToInt(s) + ")";

            // Enchant mode lists the player's own Angelic-eligible gear instead of quests.
            if (_enchantMode && _enchantGear != null)
            {
                for (int i = 0; i < _rows.Count; i++)
                {
                    Row r = _rows[i];
                    // Rows beyond the gear count are blanked and disabled, so with two pieces of
                    // gear the third row is empty.
                    if (i < _enchantGear.Count)
                    {
                        ItemDrop.ItemData g = _enchantGear[i];
                        r.Title.text = Vault.Localize(g.m_shared.m_name);
                        r.Desc.text = "Ordinary " + ThorAngelic.Cost(0) + " / Rare " + ThorAngelic.Cost(1) + " / Legendary " + ThorAngelic.Cost(2);
                        r.Reward.text = EternalLocalization.T("faction.mark_ordinary_help", "Click to mark Ordinary (re-open for other tiers)");
                        r.Label.text = EternalLocalization.T("faction.enchant", "Enchant");
                        r.Button.interactable = true;
                    }
                    else { r.Title.text = r.Desc.text = r.Reward.text = ""; r.Label.text = ""; r.Button.interactable = false; }
                }
                return;
            }

            List<FactionQuest> offers = FactionQuests.Offers(_side);
            FactionQuest act = FactionQuests.Active(p, _side);
            for (int i = 0; i < _rows.Count; i++)
            {
                Row r = _rows[i];
                // Offers are indexed by row, so Offers must return at least as many entries as
                // there are rows.
                FactionQuest q = offers[i];
                r.Quest = q;
                // Uses the player's active copy when this row is the active quest, so the
                // completion checks see its progress; otherwise it uses the offer itself.
                FactionQuest live = act != null && act.Id == q.Id ? act : q;
                r.Title.text = FactionQuests.Title(q, _side);
                // A progress counter such as (3/10) is appended only on the active quest's row and
                // never for fetch quests.
                r.Desc.text = FactionQuests.Describe(q, _side) +
                    (act != null && act.Id == q.Id && q.Kind != "fetch" ? "   (" + act.Progress + "/" + act.Count + ")" : "");
                r.Reward.text = EternalLocalization.T("faction.reward", "Reward: ") + FactionQuests.Reward(q);

                bool done = FactionQuests.Done(p, _side, q);
                bool mine = act != null && act.Id == q.Id;
                string label;
                bool clickable;
                // A quest finished today takes priority, then the player's own quest, which is
                // clickable only once complete, then Busy when another quest is active, and
                // otherwise Accept.
                if (done) { label = "Done today"; clickable = false; }
                else if (mine) { label = FactionQuests.Complete(p, _side, live) ? "Turn in" : "In progress"; clickable = FactionQuests.Complete(p, _side, live); }
                else if (act != null) { label = "Busy"; clickable = false; }
                else { label = "Accept"; clickable = true; }

                r.Label.text = label;
                r.Button.interactable = clickable;
            }
        }
    }
}
