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
    // Hand evaluation, under the usual ranking:
    // high card < pair < two pair < three of a kind < straight < flush < full
    // house < four of a kind < straight flush. The ace may stand at either end
    // of a straight: A-2-3-4-5 is a straight and 10-J-Q-K-A is one,
    // Q-K-A-2-3 and K-A-2-3-4 are not.
    internal static class PokerCards {
        // Card ids 0..51: suit = id/13 (spades, hearts, diamonds, clubs),
        // rank = id%13 with ace=0..king=12.
        internal static string Name(int id) {
            // id must be 0..51, or the lookup throws. Example: 25 gives suit 25/13 = 1 ("H") and
            // rank 25%13 = 12 ("K"), so "HK".
            return Suit[id / 13] + Rank[id % 13];
        }

        // 2..14 with the ace high.
        internal static int Value(int id) {
            int r = id % 13;
            // Example: id 13 (rank 0) gives 14, and id 14 (rank 1) gives 2.
            return r == 0 ? 14 : r + 1;
        }

        internal static string CategoryName(int score) {
            // Only valid for a real score. Best's -1 for fewer than five cards shifts to -1 and
            // indexes out of range.
            return Cat[score >> 20];
        }

        // A comparable score for five cards: category in the high bits, then the
        // ranks that compare the hand (grouped ranks by size, the straight's top
        // card, or all five cards for a flush or high card).
        internal static int Eval5(int a, int b, int c, int d, int e) {
            int[] v = { Value(a), Value(b), Value(c), Value(d), Value(e) };
            Array.Sort(v);
            Array.Reverse(v);
            bool flush = a / 13 == b / 13 && b / 13 == c / 13 && c / 13 == d / 13 && d / 13 == e / 13;
            // Indexed by card value 2..14, hence 15 slots.
            int[] count = new int[15];
            for (int i = 0; i < 5; i++)
                count[v[i]]++;
            bool straight = false;
            int top = 0;
            // A straight needs five distinct values. Any pair rules it out before the span test.
            if (count[v[0]] == 1 && count[v[1]] == 1 && count[v[2]] == 1 && count[v[3]] == 1 && count[v[4]] == 1) {
                if (v[0] - v[4] == 4) {
                    straight = true;
                    top = v[0];
                } else if (v[0] == 14 && v[1] == 5 && v[2] == 4 && v[3] == 3 && v[4] == 2) {
                    straight = true;
                    top = 5;
                }
            }
            var groups = new List<int[]>();
            for (int r = 14; r >= 2; r--)
                if (count[r] > 0)
                    groups.Add(new[] { count[r], r });
            // Sorted by group size, then rank, both descending. Example: 8-8-8-K-K gives
            // (3,8),(2,13), so the trips decide before the pair.
            groups.Sort((x, y) => x[0] != y[0] ? y[0].CompareTo(x[0]) : y[1].CompareTo(x[1]));
            int[] ranks = new int[5];
            int cat;
            if (straight && flush) {
                cat = 8;
                ranks[0] = top;
                // The top card alone compares a straight flush.
            } else if (groups[0][0] == 4) {
                cat = 7;
            } else if (groups[0][0] == 3 && groups.Count > 1 && groups[1][0] == 2) {
                cat = 6;
            } else if (flush) {
                cat = 5;
            } else if (straight) {
                cat = 4;
                ranks[0] = top;
            } else if (groups[0][0] == 3) {
                cat = 3;
            } else if (groups[0][0] == 2 && groups.Count > 1 && groups[1][0] == 2) {
                cat = 2;
            } else if (groups[0][0] == 2) {
                cat = 1;
            } else {
                cat = 0;
            }
            // Grouped ranks fill from the front and leave zeros behind. Example: K-K-7-7-9 gives
            // 13,7,9,0,0.
            if (cat != 8 && cat != 4) {
                int j = 0;
                foreach (var g in groups)
                    ranks[j++] = g[1];
                if (cat == 5 || cat == 0)
                    for (int k = 0; k < 5; k++)
                        ranks[k] = v[k];
            }
            // Each rank fits in 4 bits (at most 14) and the category sits from bit 20 up, so plain
            // integer comparison orders hands. Example: aces with K-Q-J is 1<<20 | 14<<16 | 13<<12
            // | 12<<8 | 11<<4.
            return cat << 20 | ranks[0] << 16 | ranks[1] << 12 | ranks[2] << 8 | ranks[3] << 4 | ranks[4];
        }

        // Best five of however many cards are offered, by trying every five.
        internal static int Best(IList<int> cards) {
            // Returns -1 when fewer than five cards are offered. Seven cards give 128 masks, of
            // which 21 pass the count test.
            int n = cards.Count, best = -1;
            for (int mask = 0; mask < 1 << n; mask++) {
                int k = 0;
                // Counts set bits by clearing the lowest one each turn.
                for (int m = mask; m != 0; m &= m - 1)
                    k++;
                if (k != 5)
                    continue;
                var five = new int[5];
                int at = 0;
                for (int i = 0; i < n; i++)
                    if ((mask & (1 << i)) != 0)
                        five[at++] = cards[i];
                int s = Eval5(five[0], five[1], five[2], five[3], five[4]);
                if (s > best)
                    best = s;
            }
            return best;
        }

        // Rank pair, suitedness and whether the two could make a straight,
        // scaled to 0..1.
        internal static float HoleStrength(int a, int b) {
            int hi = Math.Max(Value(a), Value(b));
            int lo = Math.Min(Value(a), Value(b));
            // Example: ace-king offsuit is (14 + 6.5)/21 = 0.976, plus 0.05 connected, /1.3 =
            // 0.79. Pair of twos is 3/21 + 0.45 + 0.05 = 0.64, /1.3 = 0.49. Aces cap at 1.
            float s = (hi + lo * 0.5f) / 21f;
            if (Value(a) == Value(b))
                s += 0.45f + Value(a) / 40f;
            if (a / 13 == b / 13)
                s += 0.08f;
            if (hi - lo == 1)
                s += 0.05f;
            return Math.Min(1f, s / 1.3f);
        }

        // What share of random runouts the hand wins against an unseen hole,
        // by Monte Carlo over the cards not yet known. With minStrength above
        // 0, the opponent's hole is redrawn until it is at least that strong
        // (up to twelve times).
        internal static float Equity(int h1, int h2, IList<int> board, int trials,
                System.Random rng, float minStrength = 0f) {
            var known = new bool[52];
            known[h1] = known[h2] = true;
            foreach (int c in board)
                known[c] = true;
            var unseen = new List<int>();
            for (int i = 0; i < 52; i++)
                if (!known[i])
                    unseen.Add(i);
            float wins = 0f;
            var mine = new List<int>(7);
            var theirs = new List<int>(7);
            for (int t = 0; t < trials; t++) {
                // Two hole cards plus the cards still to come. Example: on the flop, 2 + 2 = 4.
                int need = 2 + (5 - board.Count);
                for (int i = 0; i < need; i++) {
                    // A partial Fisher-Yates: only the first need slots are shuffled. The list
                    // keeps its order between trials, and each trial reshuffles those slots.
                    int j = i + rng.Next(unseen.Count - i);
                    int tmp = unseen[i];
                    unseen[i] = unseen[j];
                    unseen[j] = tmp;
                }
                // unseen[0..need] now holds the opponent's hole and the rest
                // of the board. A hole below the threshold has its cards
                // swapped with others from past the first two.
                if (minStrength > 0f) {
                    int redraws = 0;
                    // At most 12 redraws. After that, the weak hole is used anyway.
                    while (HoleStrength(unseen[0], unseen[1]) < minStrength && redraws++ < 12) {
                        // j may land among the runout slots. The card swapped out takes that slot,
                        // so every card stays distinct.
                        int j = 2 + rng.Next(unseen.Count - 2);
                        int tmp = unseen[1];
                        unseen[1] = unseen[j];
                        unseen[j] = tmp;
                        j = 2 + rng.Next(unseen.Count - 2);
                        tmp = unseen[0];
                        unseen[0] = unseen[j];
                        unseen[j] = tmp;
                    }
                }
                mine.Clear();
                theirs.Clear();
                mine.Add(h1);
                mine.Add(h2);
                theirs.Add(unseen[0]);
                theirs.Add(unseen[1]);
                foreach (int c in board) {
                    mine.Add(c);
                    theirs.Add(c);
                }
                for (int i = 2; i < need; i++) {
                    mine.Add(unseen[i]);
                    theirs.Add(unseen[i]);
                }
                int a = Best(mine);
                int b = Best(theirs);
                // A tie counts as half a win.
                wins += a > b ? 1f : a == b ? 0.5f : 0f;
            }
            // trials must be above zero; zero gives 0/0, which is NaN.
            return wins / trials;
        }

        private static readonly string[] Suit = { "S", "H", "D", "C" };
        private static readonly string[] Rank = { "A", "2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K" };
        private static readonly string[] Cat = {
            "High card", "a Pair", "Two pair", "Three of a kind", "a Straight",
            "a Flush", "a Full house", "Four of a kind", "a Straight flush"
        };
    }
}
