/*
 * faction quests that envoys hand out. Each side's active quest lives in the player's custom data
 * as one pipe-joined string, and ids finished today sit under a second key. Accept writes the
 * quest, and for a bounty also raises champions. OnKill adds to progress from rival kills. TurnIn
 * checks the quest, takes any fetch items, grants standing and coins, records the id as done and
 * clears the quest. EnvoyTalk opens the envoy's window when the local player interacts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BrareVia
{
    // what an envoy asks of the waymaker. each faction has three standing offers:
    //   hunt  — kill N of the rival's creatures
    //   fetch — bring N of its offering
    //   bounty— kill a named champion of its rival: up to two rise near you on acceptance
    // one active quest per faction; today's done ids are remembered so an offer is not taken twice in a day.
    sealed class FactionQuest
    {
        /// <summary>
        /// Count is the target; Progress counts up to it, and fetch quests never use Progress.
        /// </summary>
        public string Kind;   // hunt | fetch | bounty
        public int Count;
        public int Progress;
        public int Coins;
        public float Standing;
        /// <summary>
        /// the day number plus one letter for the kind, e.g. day 12 hunt gives "12h", so it is the
        /// same all day and changes the next.
        /// </summary>
        public string Id;     // daily-stable
    }

    static class FactionQuests
    {
        /// <summary>
        /// both keys get the side id appended, so each side has its own active quest and done list.
        /// </summary>
        const string ActiveKey = "eternal_fq_";
        const string DoneKey = "eternal_fq_done_";

        // tier: the 1-based position of the side's pair
        static int Tier(FactionSide s)
        {
            // the side's Pair is matched against the first entry of each pair; a side with no
            // match is treated as tier 1.
            for (int i = 0; i < Factions.Pairs.Count; i++)
                if (Factions.Pairs[i][0] == s.Pair) return i + 1;
            return 1;
        }

        internal static List<FactionQuest> Offers(FactionSide s)
        {
            // hunt size cycles with the day: day 10 gives 10 % 3 = 1, so 5 + 2 = 7 kills, and the
            // cycle runs 5, 7, 9. Coins scale with tier: at tier 2 the three offers pay 80, 120
            // and 240.
            int day = (int)Math.Floor(Factions.DayNow());
            int tier = Tier(s);
            return new List<FactionQuest>
            {
                new FactionQuest { Kind = "hunt", Count = 5 + (day % 3) * 2, Standing = 6f, Coins = 40 * tier, Id = day + "h" },
                new FactionQuest { Kind = "fetch", Count = 3, Standing = 8f, Coins = 60 * tier, Id = day + "f" },
                new FactionQuest { Kind = "bounty", Count = 1, Standing = 15f, Coins = 120 * tier, Id = day + "b" },
            };
        }

        internal static string Title(FactionQuest q, FactionSide s)
        {
            switch (q.Kind)
            {
                case "hunt": return "Drive back " + s.Rival.Name;
                case "fetch": return "Bring us what we need";
                default: return "A champion of " + s.Rival.Name;
            }
        }

        internal static string Describe(FactionQuest q, FactionSide s)
        {
            switch (q.Kind)
            {
                case "hunt": return "Kill " + q.Count + " creatures of " + s.Rival.Name + ".";
                // the offering is scaled by Count, and the same scaled price is what TurnIn later
                // takes.
                case "fetch": return "Bring " + StoneSense.PriceTextOf(Factions.Scaled(s.Offering.Value, q.Count)) + ".";
                default: return "Kill a named champion of " + s.Rival.Name + ". Two will rise near you when you accept.";
            }
        }

        internal static string Reward(FactionQuest q)
        {
            return "+" + q.Standing + " standing, " + q.Coins + " coins";
        }

        internal static FactionQuest Active(Player p, FactionSide s)
        {
            string raw;
            // an empty string means no quest, since SaveActive writes "" rather than removing the
            // key.
            if (p.m_customData == null || !p.m_customData.TryGetValue(ActiveKey + s.Id, out raw) || string.IsNullOrEmpty(raw)) return null;
            string[] a = raw.Split('|');
            // fields in order are kind|count|progress|standing|coins|id, exactly as SaveActive
            // writes them; any short or unparsable record reads as no quest.
            if (a.Length < 6) return null;
            int count, progress, coins;
            float st;
            if (!int.TryParse(a[1], out count) || !int.TryParse(a[2], out progress)
                || !float.TryParse(a[3], NumberStyles.Float, CultureInfo.InvariantCulture, out st)
                || !int.TryParse(a[4], out coins)) return null;
            return new FactionQuest { Kind = a[0], Count = count, Progress = progress, Standing = st, Coins = coins, Id = a[5] };
        }

        static void SaveActive(Player p, FactionSide s, FactionQuest q)
        {
            if (p.m_customData == null) return;
            // standing is written invariant with at most two decimals (6 becomes "6", 6.5 becomes
            // "6.5"), matching the invariant parse in Active.
            p.m_customData[ActiveKey + s.Id] = q == null ? "" :
                (q.Kind + "|" + q.Count + "|" + q.Progress + "|" + q.Standing.ToString("0.##", CultureInfo.InvariantCulture) + "|" + q.Coins + "|" + q.Id);
        }

        internal static bool Done(Player p, FactionSide s, FactionQuest q)
        {
            string raw;
            if (p.m_customData == null || !p.m_customData.TryGetValue(DoneKey + s.Id, out raw)) return false;
            // wrapping both sides in commas keeps ids from matching inside others: ",12h," is not
            // found in ",112h,".
            return ("," + raw + ",").Contains("," + q.Id + ",");
        }

        static void MarkDone(Player p, FactionSide s, FactionQuest q)
        {
            string raw = "";
            // TryGetValue leaves raw null when the key is missing, which is why the split below
            // uses raw ?? "".
            if (p.m_customData != null) p.m_customData.TryGetValue(DoneKey + s.Id, out raw);
            List<string> ids = new List<string>();
            string today;
            { int day = (int)Math.Floor(Factions.DayNow()); today = day.ToString(); }
            foreach (string id in (raw ?? "").Split(','))
                if (id.Length > 0 && id.StartsWith(today)) ids.Add(id); // only today's ids matter
            ids.Add(q.Id);
            if (p.m_customData != null) p.m_customData[DoneKey + s.Id] = string.Join(",", ids.ToArray());
        }

        internal static string Accept(Player p, FactionSide s, FactionQuest q)
        {
            // only one quest per side may be active; the caller's offer object is then reused, so
            // its progress is reset before saving.
            if (Active(p, s) != null) return "Finish or give up your quest for " + s.Name + " first.";
            q.Progress = 0;
            SaveActive(p, s, q);
            // champions are raised after the quest is saved, so a failed rise still leaves the
            // bounty active.
            if (q.Kind == "bounty") RaiseChampions(p, s.Rival);
            return "Quest taken: " + Title(q, s) + ".";
        }

        static void RaiseChampions(Player p, FactionSide rival)
        {
            var mgr = EternalNemesisSystem.NemesisFeature.Manager;
            // without the nemesis manager no champion rises and no message is shown.
            if (mgr == null) return;
            int raised = 0;
            // spawned champions first: the rival's own prefab if wild, else its aid prefab
            GameObject prefab = null;
            try
            {
                // a failed lookup is swallowed and leaves prefab null, which skips the spawn loop
                // and goes straight to promoting existing creatures.
                string name = rival.Wild ? rival.Prefab : FactionEnvoys.AidPrefabName(rival);
                if (!string.IsNullOrEmpty(name) && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(name);
            }
            catch { }
            for (int t = 0; t < 2 && prefab != null; t++)
            {
                try
                {
                    // t = 0 gives an angle 0–0.3 of a turn and t = 1 gives 0.5–0.8, so the two
                    // spawns land 14 m away on roughly opposite sides.
                    float ang = (t * 0.5f + UnityEngine.Random.value * 0.3f) * Mathf.PI * 2f;
                    Vector3 pos = p.transform.position + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 14f;
                    pos.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) + 0.5f : p.transform.position.y;
                    GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                    Character c = go != null ? go.GetComponent<Character>() : null;
                    // a spawned object with no Character is not counted; the loop simply moves on.
                    if (c == null) continue;
                    if (mgr.TryPromote(c)) { raised++; FactionEnvoys.RegisterChampion(c, rival); }
                }
                catch (Exception e) { BrareViaPlugin.Log.LogDebug("Champion spawn: " + e.Message); }
            }
            // if fewer than two were promoted, living, untamed rival creatures that are not
            // already nemeses are promoted instead.
            if (raised < 2)
            {
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (raised >= 2) break;
                    if (c == null || c.IsDead() || c.IsTamed() || Factions.GroupOf(c) != rival || mgr.IsNemesis(c)) continue;
                    // squared distance is compared with 90 m squared (8100), which avoids a square
                    // root.
                    if ((c.transform.position - p.transform.position).sqrMagnitude > 90f * 90f) continue;
                    if (mgr.TryPromote(c)) { raised++; FactionEnvoys.RegisterChampion(c, rival); }
                }
            }
            p.Message(MessageHud.MessageType.Center, raised > 0
                ? (raised == 1 ? "A champion of " : raised + " champions of ") + rival.Name + " rise near you."
                : "No champion of " + rival.Name + " could rise (too many Nemeses active?). Give up the quest and try again later.");
        }

        internal static string Abandon(Player p, FactionSide s)
        {
            // the quest is cleared without being marked done.
            SaveActive(p, s, null);
            return "You give up the quest.";
        }

        internal static bool Complete(Player p, FactionSide s, FactionQuest q)
        {
            // fetch always reports complete because its items are only checked and taken inside
            // TurnIn.
            return q.Kind == "fetch" || q.Progress >= q.Count; // fetch completes inside TurnIn
        }

        // fetch needs the items in hand
        internal static string TurnIn(Player p, FactionSide s)
        {
            FactionQuest q = Active(p, s);
            if (q == null) return "You have no quest for " + s.Name + ".";
            if (q.Kind == "fetch")
            {
                string price = Factions.Scaled(s.Offering.Value, q.Count);
                // if either the afford check or the payment fails, the same hint is returned and
                // nothing is granted.
                if (!StoneSense.CanAfford(p, price)) return "Bring " + StoneSense.PriceTextOf(price) + ".";
                if (!StoneSense.TryPay(p, price)) return "Bring " + StoneSense.PriceTextOf(price) + ".";
            }
            else if (q.Progress < q.Count) return "Not yet: " + q.Progress + " of " + q.Count + ".";
            // standing is added before coins, and a failure while adding coins is swallowed, so
            // standing is kept even then.
            Factions.AddStanding(p, s, q.Standing);
            try
            {
                GameObject coins = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Coins") : null;
                if (coins != null) p.GetInventory().AddItem(coins, q.Coins);
            }
            catch { }
            // the id is recorded before the quest is cleared, so Done reports the offer as taken
            // for the rest of the day.
            MarkDone(p, s, q);
            SaveActive(p, s, null);
            return "Quest done: +" + q.Standing + " standing and " + q.Coins + " coins.";
        }

        // called when a creature of a side is killed
        internal static void OnKill(Player p, FactionSide killed, bool named)
        {
            // every side whose rival is the killed side advances its own active quest, so one kill
            // can count for more than one side.
            foreach (FactionSide s in Factions.Sides)
            {
                if (s.Rival != killed) continue;
                FactionQuest q = Active(p, s);
                // a finished quest stops counting, so extra kills do not push Progress past Count.
                if (q == null || q.Progress >= q.Count) continue;
                // hunt counts any kill of the rival, while bounty counts only named ones.
                if (q.Kind == "hunt" || (q.Kind == "bounty" && named))
                {
                    q.Progress++;
                    SaveActive(p, s, q);
                    if (q.Progress >= q.Count)
                        p.Message(MessageHud.MessageType.Center, "The envoy of " + s.Name + " will want to hear of this.");
                    else
                        p.Message(MessageHud.MessageType.TopLeft, s.Name + ": " + q.Progress + "/" + q.Count);
                }
            }
        }
    }

    // envoys are interactable: E = talk.
    sealed class EnvoyTalk : MonoBehaviour, Interactable
    {
        /// <summary>
        /// the side is looked up by this id on every interaction.
        /// </summary>
        public string SideId;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // holding the key or use by another player does nothing; a valid press returns true
            // even when the side id is not found.
            if (hold || user != Player.m_localPlayer) return false;
            FactionSide s = Factions.Find(SideId);
            if (s != null) EnvoyUI.Open(s);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // envoys accept no items.
            return false;
        }
    }
}
