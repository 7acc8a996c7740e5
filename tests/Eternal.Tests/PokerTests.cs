using System;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace Eternal.Tests
{
    // Viking poker: the deck and its cards (items), the table window, the hand rules and the computer's table.
    public class PokerTests
    {
        static readonly Type Cards = AccessTools.TypeByName("BrareVia.PokerCards");
        static readonly Type Table = AccessTools.TypeByName("BrareVia.PokerTable");
        static readonly Type Ui = AccessTools.TypeByName("BrareVia.PokerUI");
        static readonly Type Act = AccessTools.TypeByName("BrareVia.PokerAct");

        static ItemDrop.ItemData Held(string prefab)
        {
            return Player.m_localPlayer.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
        }

        // Card ids: suit * 13 + rank, ace = rank 0. S = 0, H = 1, D = 2, C = 3.
        static int C(string card)
        {
            int suit = "SHDC".IndexOf(card[0]);
            int rank = Array.IndexOf(new[] { "A", "2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K" }, card.Substring(1));
            return suit * 13 + rank;
        }
        static int Score(string hand)
        {
            int[] c = hand.Split(' ').Select(C).ToArray();
            return Traverse.Create(Cards).Method("Best", new object[] { c.ToList() }).GetValue<int>();
        }
        static string Category(string hand) { return Traverse.Create(Cards).Method("CategoryName", Score(hand)).GetValue<string>(); }

        [Fact]
        public void DeckFromTheConsoleOpensTheTableAndACardGivesItsBlessing()
        {
            Mod.Start();
            Player me = Player.m_localPlayer;
            Mod.Typed("eternal_poker");
            ItemDrop.ItemData deck = Held("Eternal_PokerCase");
            Assert.NotNull(deck);
            me.UseItem(null, deck, true);
            var ui = Traverse.Create(Ui);
            try
            {
                Assert.True(ui.Property("IsOpen").GetValue<bool>());
                // A match with a buy-in of 40: the stake leaves the pouch and bag, the stack is the buy-in, blinds 1/2.
                me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 40);
                int coins = me.GetInventory().CountItems("$item_coins") + Traverse.Create(AccessTools.TypeByName("BrareVia.CoinPurse")).Property("Balance").GetValue<int>();
                ui.Method("BeginMatch", 40).GetValue();
                int after = me.GetInventory().CountItems("$item_coins") + Traverse.Create(AccessTools.TypeByName("BrareVia.CoinPurse")).Property("Balance").GetValue<int>();
                Assert.Equal(coins - 40, after);
                var table = Traverse.Create(ui.Field("_table").GetValue());
                Assert.Equal(new[] { 39, 38 }, table.Field("Stack").GetValue<int[]>());
                // More than is there: no match.
                ui.Field("_table").SetValue(null);
                ui.Method("BeginMatch", 10_000_000).GetValue();
                Assert.Null(ui.Field("_table").GetValue());
            }
            finally { ui.Field("_open").SetValue(false); Example.Program.Run(2); }

            // A card is used up and leaves its status effect; an unknown card gives nothing.
            Mod.Typed("eternal_poker SA");
            ItemDrop.ItemData card = Held("Eternal_Card_SA");
            Assert.NotNull(card);
            me.UseItem(null, card, true);
            Assert.Null(Held("Eternal_Card_SA"));
            Assert.Contains(me.GetSEMan().GetStatusEffects(), e => e.name == "ED_Card_SA");
            int items = me.GetInventory().GetAllItems().Count;
            Mod.Typed("eternal_poker ZZ");
            Assert.Equal(items, me.GetInventory().GetAllItems().Count);
        }

        [Fact]
        public void HandsRankByCategoryThenByTheirCards()
        {
            Mod.Start();
            string[] ladder =
            {
                "S2 H4 D6 C8 S10 HJ DK",        // high card
                "S2 H2 D6 C8 S10 HJ DK",        // pair
                "S2 H2 D6 C6 S10 HJ DK",        // two pair
                "S2 H2 D2 C8 S10 HJ DK",        // three of a kind
                "SA H2 D3 C4 S5 HJ DK",         // straight, ace low (the wheel)
                "S9 H10 DJ CQ SK HA D2",        // straight, ace high
                "S2 S4 S6 S8 SJ HJ DK",         // flush
                "S2 H2 D2 C8 S8 HJ DK",         // full house
                "S2 H2 D2 C2 S10 HJ DK",        // four of a kind
                "SA S2 S3 S4 S5 HJ DK",         // straight flush, five high
                "S10 SJ SQ SK SA H2 D3",        // straight flush, ace high
            };
            for (int i = 1; i < ladder.Length; i++) Assert.True(Score(ladder[i]) > Score(ladder[i - 1]), ladder[i]);
            Assert.Equal(Category(ladder[4]), Category(ladder[5]));
            // Kickers decide within a category; the same best five tie.
            Assert.True(Score("SA HA D9 C8 S7") > Score("SA HA D9 C8 S6"));
            Assert.True(Score("SK HK DK C2 S2") > Score("SQ HQ DQ CA SA"));
            Assert.Equal(Score("SA HA D9 C8 S7 H2"), Score("SA HA D9 C8 S7 D3"));
            // Fewer than five cards score nothing.
            Assert.Equal(-1, Score("SA HA D9 C8"));
        }

        [Fact]
        public void TableBlindsFoldsAllInsAndRisingBlinds()
        {
            Mod.Start();
            object Fold = Enum.Parse(Act, "Fold"), Call = Enum.Parse(Act, "CheckCall"), Raise = Enum.Parse(Act, "Raise");
            var t = Traverse.Create(Activator.CreateInstance(Table, BindingFlags, null, new object[] { 100, 5, 1 }, null));
            int[] stack = t.Field("Stack").GetValue<int[]>(), bet = t.Field("Bet").GetValue<int[]>();
            Action<object, int> act = (a, to) => t.Method("Act", a, to).GetValue();

            // Hand 1: the player deals, posts the small blind and acts first.
            t.Method("NewHand").GetValue();
            Assert.Equal(0, t.Field("ToAct").GetValue<int>());
            Assert.Equal(new[] { 95, 90 }, stack);
            // A raise below the minimum becomes the minimum: the big blind over the top bet.
            act(Raise, 12);
            Assert.Equal(20, bet[0]);
            // The computer folds: the pot, both bets, goes to the player.
            act(Fold, 0);
            Assert.Equal(new[] { 110, 90 }, stack);
            Assert.Equal(0, t.Field("Winner").GetValue<int>());
            Assert.True(t.Field("HandOver").GetValue<bool>());
            act(Call, 0);   // nothing happens once the hand is over
            Assert.Equal(new[] { 110, 90 }, stack);

            // Hand 2: the computer deals and goes all in, capped by its own chips; the call runs the board out.
            t.Method("NewHand").GetValue();
            Assert.Equal(1, t.Field("ToAct").GetValue<int>());
            act(Raise, 1000);
            Assert.Equal(90, bet[1]);
            act(Call, 0);
            Assert.True(t.Field("Showdown").GetValue<bool>());
            Assert.Equal(5, t.Field("Board").GetValue<System.Collections.IList>().Count);
            Assert.Equal(200, stack[0] + stack[1]);
            Assert.Equal(180, t.Field("Won").GetValue<int>());

            // Hand 3: the computer's big blind empties its stack short of the full blind; the player still
            // owes the rest of it and may call it before the board is run out.
            stack[0] = 190; stack[1] = 7;
            t.Method("NewHand").GetValue();
            Assert.False(t.Field("HandOver").GetValue<bool>());
            Assert.Equal(new[] { 5, 7 }, bet);
            Assert.Equal(0, t.Field("ToAct").GetValue<int>());
            act(Call, 0);
            Assert.True(t.Field("Showdown").GetValue<bool>());
            Assert.Equal(14, t.Field("Won").GetValue<int>());
            Assert.Equal(197, stack[0] + stack[1]);

            // Blinds double from hand 7 on.
            var t2 = Traverse.Create(Activator.CreateInstance(Table, BindingFlags, null, new object[] { 1000, 5, 2 }, null));
            for (int hand = 1; hand <= 7; hand++)
            {
                t2.Method("NewHand").GetValue();
                if (hand < 7) t2.Method("Act", Fold, 0).GetValue();
            }
            Assert.Equal(10, t2.Field("SmallBlind").GetValue<int>());
            Assert.Equal(20, t2.Field("BigBlind").GetValue<int>());
        }

        const System.Reflection.BindingFlags BindingFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
    }
}
