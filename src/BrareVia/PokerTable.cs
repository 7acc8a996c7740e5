using System;
using System.Linq;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Steamworks;

namespace BrareVia {
    // A heads-up betting table between the player (0) and the computer (1),
    // both starting with the same stack. The pot goes to the better hand, or
    // is split with the odd chip to the computer. Blinds double every six
    // hands.
    internal sealed class PokerTable {
        /// <summary>
        /// Bet holds chips committed on the current street. Pot holds earlier streets, and Total is
        /// both.
        /// </summary>
        internal readonly int[] Stack = new[] { 0, 0 };
        internal readonly int[] Bet = new[] { 0, 0 };
        internal int Pot;
        internal readonly int[][] Hole = { new int[2], new int[2] };
        internal readonly List<int> Board = new List<int>();
        internal int Dealer;
        internal int ToAct;
        internal int Street;
        internal int SmallBlind;
        internal int BigBlind;
        internal int HandNumber;
        internal int LastRaise;
        internal bool HandOver;
        internal bool Showdown;
        internal int Winner = -2; // -2 nobody, -1 chips split, 0 player, 1 the other
        internal int Won;
        internal int WinScore;
        internal int Folder = -1;
        internal string Result = "";
        private readonly System.Random _rng;
        private readonly List<int> _deck = new List<int>();
        internal readonly bool[] Acted = new bool[2];

        internal PokerTable(int stack, int smallBlind, int seed) {
            Stack[0] = Stack[1] = stack;
            SmallBlind = smallBlind;
            BigBlind = smallBlind * 2;
            // NewHand flips the dealer first, so the player (0) deals the first hand.
            Dealer = 1;
            _rng = new System.Random(seed);
            // Act does nothing until the first NewHand.
            HandOver = true;
        }

        internal System.Random Rng { get { return _rng; } }
        internal int Total { get { return Pot + Bet[0] + Bet[1]; } }
        internal int MaxBet { get { return Math.Max(Bet[0], Bet[1]); } }
        internal int ToCall(int p) { return Math.Min(Stack[p], MaxBet - Bet[p]); }
        internal bool MatchOver { get { return Stack[0] < 1 || Stack[1] < 1; } }

        internal int MinRaiseTo(int p) {
            // At least the last raise or the big blind over the top bet, unless that is more than
            // the stack. Example: big blind 20, raised to 60 (LastRaise 40), so the minimum is to
            // 100.
            return Math.Min(Bet[p] + Stack[p], MaxBet + Math.Max(LastRaise, BigBlind));
        }

        // All of a player's chips, and never more than the other one can answer.
        internal int MaxRaiseTo(int p) {
            int foe = 1 - p;
            // Example: p has 500 behind; foe has bet 50 with 200 behind. The cap is 250, and it is
            // never below the current top bet.
            return Math.Min(Bet[p] + Stack[p], Math.Max(Bet[foe] + Stack[foe], MaxBet));
        }

        internal void NewHand() {
            if (MatchOver)
                return;
            HandNumber++;
            // Blinds double at hands 7, 13, 19 and so on. Example: a small blind of 10 becomes 20
            // at hand 7.
            if (HandNumber > 1 && (HandNumber - 1) % 6 == 0) {
                SmallBlind *= 2;
                BigBlind = SmallBlind * 2;
            }
            Dealer = 1 - Dealer;
            Pot = 0;
            Bet[0] = Bet[1] = 0;
            Board.Clear();
            HandOver = false;
            Showdown = false;
            Street = 0;
            Result = "";
            LastRaise = BigBlind;
            Winner = -2;
            Won = 0;
            WinScore = 0;
            Folder = -1;
            _deck.Clear();
            for (int c = 0; c < 52; c++)
                _deck.Add(c);
            // The same Random also drives the computer's sampling, so a seed repeats its deals
            // only if the same decisions are made.
            for (int i = 51; i > 0; i--) {
                int j = _rng.Next(i + 1);
                int tmp = _deck[i];
                _deck[i] = _deck[j];
                _deck[j] = tmp;
            }
            for (int p = 0; p < 2; p++) {
                Hole[p][0] = Draw();
                Hole[p][1] = Draw();
                Acted[p] = false;
            }
            // Heads-up, the dealer posts the small blind and acts first before the flop. After the
            // flop the other player opens.
            int sb = Dealer;
            int bb = 1 - Dealer;
            Post(sb, SmallBlind);
            Post(bb, BigBlind);
            ToAct = sb;
            // A blind that empties a stack leaves nothing to bet, so the board is run out once the
            // blinds are matched.
            if (Stack[0] == 0 || Stack[1] == 0) {
                // A blind that puts a player all in for less only plays for
                // what it covers; the rest of the bigger blind goes back.
                int big = Bet[0] > Bet[1] ? 0 : 1;
                if (Stack[1 - big] == 0) {
                    Stack[big] += Bet[big] - Bet[1 - big];
                    Bet[big] = Bet[1 - big];
                }
                if (Bet[0] == Bet[1])
                    EndRound();
            }
        }

        private int Draw() {
            int card = _deck[_deck.Count - 1];
            _deck.RemoveAt(_deck.Count - 1);
            return card;
        }

        private void Post(int p, int amount) {
            int a = Math.Min(amount, Stack[p]);
            Stack[p] -= a;
            Bet[p] += a;
        }

        // The player to act folds, checks or calls, or raises to raiseTo
        // (clamped between the smallest and largest raise allowed).
        internal void Act(PokerAct act, int raiseTo = 0) {
            if (HandOver)
                return;
            int p = ToAct;
            int foe = 1 - p;
            if (act == PokerAct.Fold) {
                // The folder's own bet goes to the winner along with the pot.
                Pot += Bet[0] + Bet[1];
                Bet[0] = Bet[1] = 0;
                Stack[foe] += Pot;
                Result = (foe == 0 ? "You win " : "The computer wins ") + Pot + ": "
                         + (p == 0 ? "you" : "it") + " folded.";
                Winner = foe;
                Won = Pot;
                Folder = p;
                Pot = 0;
                HandOver = true;
                return;
            }
            if (act == PokerAct.CheckCall) {
                int pay = Math.Min(Stack[p], MaxBet - Bet[p]);
                Stack[p] -= pay;
                Bet[p] += pay;
                Acted[p] = true;
                // An all-in call that cannot cover the bet: the uncalled rest
                // goes back to the bettor.
                if (Stack[p] == 0 && Bet[p] < Bet[foe]) {
                    int back = Bet[foe] - Bet[p];
                    Bet[foe] -= back;
                    Stack[foe] += back;
                }
            } else {
                // Below the minimum becomes the minimum, and above the cap becomes the cap. The
                // default 0 therefore means a minimum raise, and MinRaiseTo's stack cap allows a
                // short all-in.
                int to = Math.Max(MinRaiseTo(p), Math.Min(raiseTo, MaxRaiseTo(p)));
                int prev = MaxBet;
                int extra = to - Bet[p];
                Stack[p] -= extra;
                Bet[p] = to;
                // LastRaise only grows within a street. A short all-in raise does not lower it.
                if (to - prev > LastRaise)
                    LastRaise = to - prev;
                Acted[p] = true;
                // A raise reopens action for the other player.
                Acted[foe] = false;
            }
            // Matching bets alone do not end a street. Before the flop, a small-blind call still
            // leaves the big blind its option, because Acted[1] is false.
            if (Bet[0] == Bet[1]
                && ((Acted[0] && Acted[1]) || Stack[0] == 0 || Stack[1] == 0)) {
                EndRound();
                return;
            }
            ToAct = foe;
        }

        private void EndRound() {
            Pot += Bet[0] + Bet[1];
            Bet[0] = Bet[1] = 0;
            LastRaise = BigBlind;
            Acted[0] = Acted[1] = false;
            // Taken before dealing. An all-in keeps dealing street by street up to showdown.
            bool allIn = Stack[0] == 0 || Stack[1] == 0;
            // Nothing more may be bet once someone is all in, so the rest of the
            // board is dealt and the hands are shown.
            do {
                // Street 0 is before the flop, then 1 flop (three cards), 2 turn, 3 river.
                if (Street >= 3) {
                    DoShowdown();
                    return;
                }
                Street++;
                int n = Street == 1 ? 3 : 1;
                for (int i = 0; i < n; i++)
                    Board.Add(Draw());
            } while (allIn);
            ToAct = 1 - Dealer;
        }

        private void DoShowdown() {
            Showdown = true;
            HandOver = true;
            var ph = new List<int>(Board) { Hole[0][0], Hole[0][1] };
            var ch = new List<int>(Board) { Hole[1][0], Hole[1][1] };
            int ps = PokerCards.Best(ph);
            int cs = PokerCards.Best(ch);
            if (ps > cs) {
                Stack[0] += Pot;
                Result = "You win " + Pot + " with " + PokerCards.CategoryName(ps) + ".";
            } else if (cs > ps) {
                Stack[1] += Pot;
                Result = "The computer wins " + Pot + " with " + PokerCards.CategoryName(cs) + ".";
            } else {
                // Example: a pot of 25 gives 12 to the player and 13 to the computer.
                Stack[0] += Pot / 2;
                Stack[1] += Pot - Pot / 2;
                Result = "Split pot: both have " + PokerCards.CategoryName(ps) + ".";
            }
            Winner = ps > cs ? 0 : cs > ps ? 1 : -1;
            Won = Pot;
            // The better of the two scores; on a split, the shared one.
            WinScore = Math.Max(ps, cs);
            Pot = 0;
        }

        // How the computer plays. Strong hands are bet, weak ones facing a bet
        // are folded, and now and then a bluff goes in instead; the mix is set
        // by how bold the opponent is. It sees only its own two cards and the
        // board.
        internal void Computer(float boldness, out PokerAct act, out int raiseTo) {
            int me = 1, foe = 0;
            act = PokerAct.CheckCall;
            raiseTo = 0;
            int toCall = ToCall(me);
            int total = Total;
            // The call measured against the pot before it is made. Example: 100 to call into a
            // total of 300 gives 100/200 = 0.5, so floor = 0.18 + 0.225 = 0.405.
            float price = toCall > 0 ? (float)toCall / Math.Max(1, total - toCall) : 0f;
            // Facing a bet, the player's hole is only sampled from hands at
            // least as strong as the size of that bet suggests.
            float floor = toCall <= 0 ? 0f : Math.Min(0.55f, 0.18f + price * 0.45f);
            // 450 trials, each with two seven-card Best calls of 21 fives.
            float hand = PokerCards.Equity(Hole[me][0], Hole[me][1], Board, 450, _rng, floor);
            // The share of the final pot the call would be. Same example: 100/400 = 0.25.
            float odds = toCall > 0 ? (float)toCall / (total + toCall) : 0f;
            bool canRaise = Stack[me] > toCall && Stack[foe] > 0 && MaxRaiseTo(me) > MaxBet;
            float roll = (float)_rng.NextDouble();
            float size = hand > 0.85f ? 0.9f + 0.4f * (float)_rng.NextDouble()
                      : hand > 0.7f ? 0.6f + 0.3f * (float)_rng.NextDouble()
                      : 0.4f + 0.3f * (float)_rng.NextDouble();
            // The top bet plus a random share of the pot (at least two big blinds' worth), and
            // never less than the minimum raise. Example: total 200, size 0.5, MaxBet 40 gives
            // 140. Act clamps it anyway.
            int value = MaxBet + Math.Max((int)(Math.Max(total, BigBlind * 2) * size), Math.Max(LastRaise, BigBlind));
            bool shortStack = Stack[me] < BigBlind * 6;
            // Middling equity before the river counts as a draw worth semi-bluffing.
            bool draw = Street < 3 && hand > 0.3f && hand < 0.5f;
            if (toCall == 0) {
                if (canRaise) {
                    if ((hand > 0.6f && roll < 0.8f)
                        || (draw && roll < 0.35f + 0.2f * boldness)
                        || roll < 0.1f + 0.06f * boldness) {
                        act = PokerAct.Raise;
                        raiseTo = value;
                    }
                }
                // With nothing to call and no raise chosen, it checks.
                return;
            }
            if (canRaise) {
                if ((hand > 0.72f && roll < 0.85f)
                    || (hand > 0.6f && roll < 0.35f)
                    || (draw && roll < 0.12f + 0.1f * boldness)) {
                    act = PokerAct.Raise;
                    raiseTo = value;
                    return;
                }
            }
            // On a short stack, a fair hand goes all in.
            if (shortStack && hand > 0.38f && canRaise) {
                act = PokerAct.Raise;
                raiseTo = MaxRaiseTo(me);
                return;
            }
            // A call is made when the hand is worth the price, or cheaply up
            // to the size of the big blind with a passable hand.
            if (hand >= odds + 0.02f)
                return;
            // Cheap calls of up to one big blind are made with equity above 0.3.
            if (toCall <= BigBlind && hand > 0.3f)
                return;
            // A rare bluff raise; otherwise it folds.
            if (roll < 0.06f + 0.05f * boldness && canRaise) {
                act = PokerAct.Raise;
                raiseTo = value;
                return;
            }
            act = PokerAct.Fold;
        }
    }
}
