/*
 * Runs a heads-up poker window drawn with Unity's immediate-mode GUI, against a local computer
 * opponent or another player reached through routed RPCs. Update calls NetTick every frame to
 * register handlers, expire invitations, time the host's next deal and watch for a vanished peer,
 * then drives pausing, Escape and the computer's delayed moves. In a match between players, the
 * seat that sent the invitation is seat 0: it owns the PokerTable and pushes the whole table with
 * SendState after every change. Seat 1 only sends its actions and overwrites its own table in
 * OnState. Every field is static, so all of them share one state; AfterAction and Finish report a
 * finished hand or match once, and Leave pays leftover chips back as coins through Pay before
 * clearing the table.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Heads-up No-Limit Texas Hold'em with a money match.
    ///
    /// The opponent is the computer or another player on the server. The stakes are
    /// either a free match or a buy-in of 100, 500, 1000 or 5000 coins. In a match
    /// between two players the host deals and plays the table and sends its state
    /// to the other seat, which only sends its actions back. A player who leaves
    /// forfeits the match.
    /// </summary>
    internal sealed class PokerUI : MonoBehaviour
    {
        /// <summary>
        /// One entry in the opponent list: the display name, and the user ID that routed RPCs are
        /// addressed to.
        /// </summary>
        struct Friend
        {
            public string Name;
            public long Uid;
        }

        static string _oppName = "";
        static string _inviteName = "";
        /// <summary>
        /// Time at which the host deals the next hand; -1 means the timer is not armed.
        /// </summary>
        static float _nextAt = -1f;
        /// <summary>
        /// Time at which the computer makes its move; -1 means no move is scheduled yet.
        /// </summary>
        static float _aiAt = -1f;
        /// <summary>
        /// GUI scale factor, recomputed on every OnGUI from the screen size.
        /// </summary>
        static float _scale = 1f;
        /// <summary>
        /// Status text shown under the board, and in the lobby when it is not empty.
        /// </summary>
        static string _line = "";
        /// <summary>
        /// Passed to the computer's decision routine; each match against the computer draws a new
        /// value between 0.3 and 0.8.
        /// </summary>
        static float _boldness = 0.5f;

        // ---- The network -------------------------------------------------------------

        const string RpcInvite = "ED_PokerInvite";   // buy-in, name, so the other side can play along
        const string RpcReply = "ED_PokerReply";     // accept / decline
        const string RpcState = "ED_PokerState";     // host -> client, the whole table
        const string RpcAct = "ED_PokerAct";         // client -> host, the client's action
        const string RpcLeave = "ED_PokerLeave";     // away, for good

        /// <summary>
        /// The routed-RPC instance the handlers were registered on. Comparing it with the current
        /// instance makes registration happen once per instance.
        /// </summary>
        static ZRoutedRpc _rr;

        static bool _pvp;             // an actual opponent: not the computer
        static bool _sent;            // your move has left the building
        static bool _pending;         // we asked someone; waiting for the 30 seconds
        static bool _vsFriend;        // the dialog currently wants a friend, not the AI
        static bool _forfeit;         // the other player left the match
        static bool _inviteOn;        // somebody asked us
        static int _my;               // which seat is yours at the table
        static int _friendIdx;        // index into the list of players
        static int _pendingBuy;       // buy-in offered while we wait
        /// <summary>
        /// Buy-in named in the incoming invitation; it is taken from the player only on accept.
        /// </summary>
        static int _inviteBuy;
        static int _missing;          // times the peer wasn't on the player list
        static long _peer;             // the other player's user ID (ZNet.GetPlayerList)
        /// <summary>
        /// Sender of the invitation shown right now. Timeouts, Y/N answers and OnLeave all match
        /// against it.
        /// </summary>
        static long _inviteFrom;
        /// <summary>
        /// Deadline for an answer, 30 seconds after SendInvite.
        /// </summary>
        static float _pendingUntil;
        /// <summary>
        /// Deadline for answering an incoming invitation, 30 seconds after it arrived.
        /// </summary>
        static float _inviteUntil;
        /// <summary>
        /// Next time the peer's presence is checked, every two seconds.
        /// </summary>
        static float _nextPeerCheck;
        /// <summary>
        /// Lists everyone on the player list except yourself and entries with user ID 0, in the
        /// list's own order. Without a network it returns an empty list, and on an exception
        /// whatever was collected so far. _friendIdx indexes into this list, so a changed list can
        /// shift which player it points at.
        /// </summary>
        static List<Friend> Friends()
        {
            var r = new List<Friend>();
            try
            {
                if (ZNet.instance == null) return r;
                long me = ZNet.GetUID();
                foreach (ZNet.PlayerInfo p in ZNet.instance.GetPlayerList())
                {
                    long u = p.m_characterID.UserID;
                    if (u != 0 && u != me) r.Add(new Friend { Name = p.m_name, Uid = u });
                }
            }
            catch { }
            return r;
        }

        // Y and N answer an invitation, but not while typing in the chat box.
        static bool Typing()
        {
            // An exception counts as not typing, so Y and N still answer.
            try { return Chat.instance != null && Chat.instance.HasFocus(); } catch { return false; }
        }
        /// <summary>
        /// Runs every frame, even with the window closed, so invitations and replies are noticed
        /// while the player does other things.
        /// </summary>
        static void NetTick()
        {
            ZRoutedRpc rr = ZRoutedRpc.instance;
            // A new instance gets all five handlers. _rr is set even if registering throws, so a
            // failed registration is not retried on that instance.
            if (rr != null && rr != _rr)
            {
                try
                {
                    rr.Register<ZPackage>(RpcInvite, OnInvite);
                    rr.Register<ZPackage>(RpcReply, OnReply);
                    rr.Register<ZPackage>(RpcState, OnState);
                    rr.Register<ZPackage>(RpcAct, OnAct);
                    rr.Register<ZPackage>(RpcLeave, OnLeave);
                }
                catch { }
                _rr = rr;
            }
            // Unscaled time ignores Time.timeScale, so these deadlines run at real-time speed.
            float now = Time.unscaledTime;

            // Only the inviter's side expires here; the invitee runs its own 30-second clock, and
            // no message is sent.
            if (_pending && now > _pendingUntil)
            {
                _pending = false;
                _line = "No answer. The invitation ran out.";
            }
            if (_inviteOn)
            {
                // Letting the invitation run out counts as a decline and is answered as one.
                if (now > _inviteUntil) { _inviteOn = false; Reply(_inviteFrom, false); }
                else if (!Typing() && Input.GetKeyDown(KeyCode.Y)) AcceptInvite();
                else if (!Typing() && Input.GetKeyDown(KeyCode.N)) { _inviteOn = false; Reply(_inviteFrom, false); }
            }
            // The host deals the next hand five seconds after the last one ended.
            if (_pvp && _my == 0 && _open && _table != null
                && _table.HandOver && !_table.MatchOver && _table.HandNumber > 0)
            {
                // The first frame after a hand ends arms the timer, and a later frame deals. For
                // example, a hand ending at t=100 is followed by a deal at about t=105.
                if (_nextAt < 0f) _nextAt = now + 5f;
                else if (now >= _nextAt)
                {
                    _nextAt = -1f;
                    // Cleared so the end of the next hand can reach Finish again.
                    _awarded = false;
                    _table.NewHand();
                    // The raise slider starts at the host's minimum raise, seat 0.
                    _raiseTo = _table.MinRaiseTo(0);
                    _line = "";
                    // The client learns of the new hand, its hole cards and the blinds only from
                    // this state.
                    SendState();
                }
            }
            // Did they leave? Check the player list every two seconds; missing on two
            // checks in a row ends the match.
            if (_pvp && _open && _table != null && !_table.MatchOver
                && _peer != 0 && now >= _nextPeerCheck)
            {
                // Checks are spaced two seconds apart, so two misses in a row mean the peer was
                // absent for at least about two seconds.
                _nextPeerCheck = now + 2f;
                if (!Friends().Exists(f => f.Uid == _peer))
                {
                    // 1 - _my is the other seat. A single miss is forgiven, and any successful
                    // check resets the count.
                    if (++_missing >= 2) Forfeit(1 - _my);
                }
                else _missing = 0;
            }
        }

        /// <summary>
        /// Writes the buy-in and then the name, the order OnInvite reads them in. The waiting state
        /// is set before sending, so a fast reply already finds _pending true.
        /// </summary>
        static void SendInvite(Friend f, int buyIn)
        {
            // Without a registered RPC instance nothing is sent, and no waiting state is set.
            if (_rr == null) { _line = "No connection to send the invitation."; return; }
            var pkg = new ZPackage();
            pkg.Write(buyIn);
            pkg.Write(Player.m_localPlayer != null
                ? Player.m_localPlayer.GetPlayerName() : "A player");
            _peer = f.Uid;
            _oppName = f.Name;
            _pending = true;
            _pendingBuy = buyIn;
            // OnReply accepts an answer only until this deadline has cleared _pending.
            _pendingUntil = Time.unscaledTime + 30f;
            _line = "Waiting for " + f.Name + " to accept (30 seconds)...";
            _rr.InvokeRoutedRPC(f.Uid, RpcInvite, pkg);
        }
        /// <summary>
        /// Carries only the yes/no answer; send failures are swallowed.
        /// </summary>
        static void Reply(long to, bool ok)
        {
            try { var pkg = new ZPackage(); pkg.Write(ok); _rr?.InvokeRoutedRPC(to, RpcReply, pkg); } catch { }
        }
        /// <summary>
        /// An empty package; it does nothing when no peer is set.
        /// </summary>
        static void SendLeave()
        {
            try { if (_peer != 0) _rr?.InvokeRoutedRPC(_peer, RpcLeave, new ZPackage()); } catch { }
        }

        /// <summary>
        /// Reads the buy-in and then the name, matching SendInvite. It declines at once when there
        /// is no player, the window is already open, another invitation is showing or an enemy is
        /// near, so only one invitation is shown at a time.
        /// </summary>
        static void OnInvite(long sender, ZPackage pkg)
        {
            try
            {
                int buy = pkg.ReadInt();
                string name = pkg.ReadString();
                Player p = Player.m_localPlayer;
                if (p == null || _open || _inviteOn || NodeEffects.EnemyNear(p)) { Reply(sender, false); return; }
                _inviteOn = true;
                _inviteFrom = sender;
                _inviteName = name;
                _inviteBuy = buy;
                _inviteUntil = Time.unscaledTime + 30f;
                p.Message(MessageHud.MessageType.Center,
                    name + " invites you to poker (" + (buy > 0 ? buy + " coins each" : "free") + "). Press Y to accept, N to decline.");
            }
            catch { }
        }

        /// <summary>
        /// Runs from the Y key. It takes the invitee's stake before opening the table; when the
        /// coins are missing it declines, so the host never starts.
        /// </summary>
        static void AcceptInvite()
        {
            _inviteOn = false;
            Player p = Player.m_localPlayer;
            if (p == null || (_open && _table != null)) { Reply(_inviteFrom, false); return; }
            if (_inviteBuy > 0 && !TakeBuyIn(_inviteBuy))
            {
                try
                {
                    p.Message(MessageHud.MessageType.Center,
                        "Poker: you do not have " + _inviteBuy + " coins.");
                }
                catch { }
                Reply(_inviteFrom, false);
                return;
            }
            // Show resets _table, _pvp and _my, so the match fields must be set after it.
            Show();
            _peer = _inviteFrom;
            _oppName = _inviteName;
            _pvp = true; _my = 1; _forfeit = false; _sent = false;
            // The same formula the host uses, so both seats agree on stacks and blinds. For
            // example, a 1000-coin buy-in gives a 1000 stack and a small blind of 20; a free match
            // gives 500 and 10.
            _buyIn = _inviteBuy; _startStack = _buyIn > 0 ? _buyIn : 500;
            // The client's own table only holds state: every OnState overwrites its fields with
            // the host's.
            _table = new PokerTable(_startStack, Math.Max(1, _startStack / 50), Environment.TickCount);
            _awarded = false; _paid = false;
            _line = "Waiting for " + _oppName + " to deal...";
            // Tell the host, so it can start the match.
            Reply(_peer, true);
        }

        /// <summary>
        /// Answers from anyone but the invited peer, or after the wait ran out, are ignored.
        /// </summary>
        static void OnReply(long sender, ZPackage pkg)
        {
            try
            {
                if (!_pending || sender != _peer) return;
                _pending = false;
                if (!pkg.ReadBool()) { _line = _oppName + " said no."; return; }
                // The host's stake is taken only once the invitation has been accepted.
                if (_pendingBuy > 0 && !TakeBuyIn(_pendingBuy))
                {
                    SendLeave();
                    return;
                }
                _buyIn = _pendingBuy;
                _startStack = _buyIn > 0 ? _buyIn : 500;
                // One fiftieth of the stack, at least 1. For example, 5000 gives blinds of 100 /
                // 200, and a free 500 gives 10 / 20.
                int sb = Math.Max(1, _startStack / 50);
                _pvp = true; _my = 0; _forfeit = false; _sent = false;
                _table = new PokerTable(_startStack, sb, Environment.TickCount);
                _awarded = false; _paid = false; _aiAt = -1f; _nextAt = -1f;
                _line = "Match started. Blinds " + sb + " / " + (sb * 2) + ", doubling every 6 hands.";
                // The host deals the first hand at once; later hands wait for the five-second
                // timer in NetTick.
                _table.NewHand();
                _raiseTo = _table.MinRaiseTo(0);
                SendState();
            }
            catch (Exception e) { BrareViaPlugin.Log?.LogWarning("Poker reply: " + e.Message); }
        }

        // Every fact the client draws from, in a fixed order both sides share.
        static void SendState()
        {
            PokerTable t = _table;
            // Does nothing without a table, an RPC instance or a peer.
            if (t == null || _rr == null || _peer == 0) return;
            var pkg = new ZPackage();
            pkg.Write(t.Stack[0]); pkg.Write(t.Stack[1]);
            pkg.Write(t.Bet[0]); pkg.Write(t.Bet[1]);
            pkg.Write(t.Pot); pkg.Write(t.Dealer); pkg.Write(t.ToAct);
            pkg.Write(t.Street); pkg.Write(t.SmallBlind); pkg.Write(t.BigBlind);
            pkg.Write(t.HandNumber); pkg.Write(t.LastRaise);
            pkg.Write(t.HandOver); pkg.Write(t.Showdown);
            pkg.Write(t.Winner); pkg.Write(t.Won); pkg.Write(t.WinScore); pkg.Write(t.Folder);
            // The board count goes before the cards, so the reader knows how many follow, from
            // none up to five.
            pkg.Write(t.Board.Count);
            foreach (int c in t.Board) pkg.Write(c);
            // Seat 1's own hole cards always go out; seat 0's are sent as -1, which Card draws as
            // a card back, except at showdown.
            bool showHoles = t.Showdown;
            pkg.Write(t.Hole[1][0]); pkg.Write(t.Hole[1][1]);
            // The host's cards only at showdown.
            pkg.Write(showHoles ? t.Hole[0][0] : -1); pkg.Write(showHoles ? t.Hole[0][1] : -1);
            _rr.InvokeRoutedRPC(_peer, RpcState, pkg);
        }

        /// <summary>
        /// Accepted only on the client, seat 1, from its peer, with a table present. It reads the
        /// fields in exactly the order SendState wrote them; one field out of step would shift
        /// every value after it.
        /// </summary>
        static void OnState(long sender, ZPackage pkg)
        {
            try
            {
                if (!_pvp || _my != 1 || sender != _peer || _table == null) return;
                PokerTable t = _table;
                // Kept so that a new hand can be recognised after the fields are overwritten.
                int oldNo = t.HandNumber;
                t.Stack[0] = pkg.ReadInt(); t.Stack[1] = pkg.ReadInt();
                t.Bet[0] = pkg.ReadInt(); t.Bet[1] = pkg.ReadInt();
                t.Pot = pkg.ReadInt(); t.Dealer = pkg.ReadInt(); t.ToAct = pkg.ReadInt();
                t.Street = pkg.ReadInt(); t.SmallBlind = pkg.ReadInt(); t.BigBlind = pkg.ReadInt();
                t.HandNumber = pkg.ReadInt(); t.LastRaise = pkg.ReadInt();
                t.HandOver = pkg.ReadBool(); t.Showdown = pkg.ReadBool();
                t.Winner = pkg.ReadInt(); t.Won = pkg.ReadInt(); t.WinScore = pkg.ReadInt();
                t.Folder = pkg.ReadInt();
                int n = pkg.ReadInt();
                t.Board.Clear();
                for (int i = 0; i < n; i++) t.Board.Add(pkg.ReadInt());
                t.Hole[1][0] = pkg.ReadInt(); t.Hole[1][1] = pkg.ReadInt();
                t.Hole[0][0] = pkg.ReadInt(); t.Hole[0][1] = pkg.ReadInt();
                // Any state from the host re-enables the buttons. This is how the client learns
                // that its sent action has been applied.
                _sent = false;
                // On a new hand, the status line is cleared and the slider starts at seat 1's
                // minimum raise.
                if (t.HandNumber != oldNo) { _awarded = false; _line = ""; _raiseTo = t.MinRaiseTo(1); }
                AfterAction();
            }
            catch (Exception e) { BrareViaPlugin.Log?.LogWarning("Poker state: " + e.Message); }
        }

        /// <summary>
        /// Applied only on the host, only while the hand is live and only on seat 1's turn.
        /// Duplicate or late actions are dropped this way.
        /// </summary>
        static void OnAct(long sender, ZPackage pkg)
        {
            try
            {
                if (!_pvp || _my != 0 || sender != _peer) return;
                if (_table == null || _table.HandOver || _table.ToAct != 1) return;
                int act = pkg.ReadInt(), to = pkg.ReadInt();
                // Values outside 0 to 2 are dropped before the cast to PokerAct.
                if (act < 0 || act > 2) return;
                PokerAct a = (PokerAct)act;
                // Read before Act changes the bets, so "calls N" reports the amount that was owed.
                int need = _table.ToCall(1);
                _table.Act(a, to);
                // After a raise, MaxBet holds the new bet, so it names the raised-to amount.
                _line = a == PokerAct.Raise ? _oppName + " raises to " + _table.MaxBet + "."
                    : a == PokerAct.Fold ? _oppName + " folds."
                    : (need > 0 ? _oppName + " calls " + need + "." : _oppName + " checks.");
                // The client gets the new table before the host composes the result in
                // AfterAction; the client composes its own text from the same fields.
                SendState();
                AfterAction();
            }
            catch (Exception e) { BrareViaPlugin.Log?.LogWarning("Poker action: " + e.Message); }
        }

        /// <summary>
        /// Either the inviter withdrew, which only clears the banner, or the peer left a running
        /// match, which forfeits the other seat.
        /// </summary>
        static void OnLeave(long sender, ZPackage pkg)
        {
            try
            {
                // A withdrawn invitation returns early, so it never reaches the forfeit below.
                if (_inviteOn && sender == _inviteFrom) { _inviteOn = false; return; }
                if (sender != _peer || !_pvp || _table == null) return;
                Forfeit(1 - _my);
            }
            catch { }
        }

        /// <summary>
        /// Ends the match when the other seat is gone: the absent seat loses its chips,
        /// the pot goes to you, and the match finishes like any other. Before the first
        /// hand, your buy-in simply comes back to you.
        /// </summary>
        static void Forfeit(int seat)
        {
            // Callers pass 1 - _my, the other seat. A match that is already over is left alone.
            PokerTable t = _table;
            if (t == null || t.MatchOver) return;
            // No hand was dealt yet. The absent seat is zeroed and _awarded blocks Finish, so
            // Leave's Pay returns whatever Stack[_my] still holds.
            if (t.HandNumber == 0) { t.Stack[seat] = 0; t.HandOver = true; _awarded = true;
                _line = _oppName + " could not start the match. Your buy-in comes back to you."; return; }
            int me = _my;
            // Everything in play, including both current bets, goes to your seat. For example, a
            // stack of 300, a pot of 200 and bets of 40 and 60 give 600.
            t.Stack[me] += t.Pot + t.Bet[0] + t.Bet[1];
            t.Pot = 0; t.Bet[0] = t.Bet[1] = 0;
            t.Stack[seat] = 0;
            t.HandOver = true; t.Showdown = false;
            t.Winner = me; t.Folder = seat; _forfeit = true;
            // Cleared so that Finish writes the forfeit message even if it ran before.
            _awarded = false;
            Finish();
        }

        /// <summary>
        /// The result of a finished hand, as seen from your seat.
        /// </summary>
        static string Compose(PokerTable t)
        {
            // Reads from your seat, so the same table gives "You win" on one side and the
            // opponent's name on the other.
            int me = _my;
            string opp = _oppName;
            // A Winner of -2 gives no text, and AfterAction then keeps the current line.
            if (t.Winner == -2) return "";
            // A fold is checked before a split, so a folded hand never reports a hand category.
            if (t.Folder >= 0)
                return (t.Folder == me ? "You fold. " : opp + " folds. ")
                    + (t.Winner == me ? "You win " : opp + " wins ") + t.Won + ".";
            if (t.Winner == -1) return "Split pot: both have " + PokerCards.CategoryName(t.WinScore) + ".";
            return (t.Winner == me ? "You win " : opp + " wins ") + t.Won
                   + " with " + PokerCards.CategoryName(t.WinScore) + ".";
        }

        /// <summary>
        /// Every action button goes through here. The client only sends its action and marks _sent,
        /// leaving its own table unchanged until OnState. The host, or a match against the
        /// computer, applies the action locally.
        /// </summary>
        static void Do(PokerAct a, int to)
        {
            PokerTable t = _table;
            if (t == null) return;

            if (_pvp && _my == 1)
            {
                var pkg = new ZPackage(); pkg.Write((int)a); pkg.Write(to);
                try { _rr?.InvokeRoutedRPC(_peer, RpcAct, pkg); _sent = true; } catch { }
                return;
            }

            int me = _my;
            // Measured before Act, so "You call N" shows what was owed.
            int need = t.ToCall(me);
            t.Act(a, to);
            _line = a == PokerAct.Raise ? "You raise to " + t.MaxBet + "."
                : a == PokerAct.Fold ? "You fold."
                : (need > 0 ? "You call " + need + "." : "You check.");
            // In a match between players, the host's own action reaches the client immediately.
            if (_pvp) SendState();
            AfterAction();
        }

        // ---- The window -------------------------------------------------------------

        internal static bool IsOpen { get { return _open; } }

        // The host of a game nobody else is connected to.
        static bool AloneInGame()
        {
            // True only on a server with zero peer connections; an exception counts as not alone.
            try { return ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.GetPeerConnections() == 0; }
            catch { return false; }
        }

        internal static void Open()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Alone in the game, the enemy check is skipped, because Update pauses the game while
            // the window is open.
            if (!AloneInGame() && NodeEffects.EnemyNear(p))
            {
                p.Message(MessageHud.MessageType.Center, "Not now: an enemy is near. Play when it is quiet.");
                return;
            }
            Show();
        }

        /// <summary>
        /// Opens the window at the lobby. The first time, it also patches damage so that
        /// a player seated at the table cannot be hurt.
        /// </summary>
        static void Show()
        {
            // Closes the inventory so it is not left open under the table.
            try { if (InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.Hide(); }
            catch { }

            // Patched at most once; the flag is set before trying, so a failure is not retried.
            if (!_patched)
            {
                _patched = true;
                try
                {
                    MethodInfo damage = AccessTools.Method(typeof(Character), nameof(Character.Damage));
                    if (damage != null)
                        HarmonyExtensions.SafePatch(new Harmony("eternal.poker.playing"), damage,
                            new HarmonyMethod(typeof(PokerUI), nameof(DamagePrefix)), null, null, null);
                }
                catch { }
            }

            // Opens at the lobby with no table and no opponent. Callers set up a match after this
            // call.
            _open = true;
            _table = null; _line = "";
            _window = new Rect(0, 0, 0, 0);
            _pvp = false; _my = 0;
        }

        /// <summary>
        /// While the table is open in a game with other players, the local player takes
        /// no damage. Alone in the game, the pause takes care of that.
        /// </summary>
        public static bool DamagePrefix(Character __instance)
        {
            // A Harmony prefix that returns false skips the original Damage. Damage goes through
            // when the window is closed, when the target is not the local player, or when the
            // player is alone.
            return !_open || __instance == null || __instance != Player.m_localPlayer || AloneInGame();
        }

        /// <summary>
        /// Whether the window is showing; Update, OnGUI and DamagePrefix all depend on it.
        /// </summary>
        static bool _open;
        /// <summary>
        /// True only when this class paused the game, so it undoes only its own pause.
        /// </summary>
        static bool _paused;
        static bool _patched;
        /// <summary>
        /// Null means the window shows the lobby.
        /// </summary>
        static PokerTable _table;
        static int _buyIn;           // coins that seat at stake; 0 = play-money chips
        /// <summary>
        /// Chips each seat starts with: the buy-in, or 500 for a free match. Pay caps a payout at
        /// twice this.
        /// </summary>
        static int _startStack;
        /// <summary>
        /// GiveCoins returns coins to the pouch when any part of the buy-in came from there.
        /// </summary>
        static int _fromPouch;       // of the buy-in, how much is the pouch's
        /// <summary>
        /// _awarded makes Finish run once per match end; _paid makes Pay run once per match.
        /// </summary>
        static bool _awarded, _paid;
        /// <summary>
        /// Raise target for the slider and the Raise button; Draw clamps it into the legal range
        /// every frame.
        /// </summary>
        static int _raiseTo;
        /// <summary>
        /// A width under 100 means the window has not been placed yet, and OnGUI centres it.
        /// </summary>
        static Rect _window;
        /// <summary>
        /// Built lazily in OnGUI, where GUI.skin is available.
        /// </summary>
        static GUIStyle _label, _big, _small, _button;

        // ---- Coins --------------------------------

        /// <summary>The coins a buy-in can take: the bag, the pouch balance (counted once) and the purse.</summary>
        static int BuyInCoins(Player p)
        {
            // If the coin-purse code throws, only the coins in the inventory count.
            try { return CoinPurse.BagCoins(p) + (CoinPurse.PurseOn ? 0 : CoinPurse.Balance) + CoinPurse.Spendable(p); }
            catch { return p.GetInventory().CountItems("$item_coins", -1, true); }
        }

        /// <summary>Takes the buy-in from the pouch balance, then the purse, then the bag.</summary>
        static bool TakeBuyIn(int buyIn)
        {
            // Fails without taking anything when the total is short, and sets the status line to
            // say so.
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            Inventory inv = p.GetInventory();
            int coins = BuyInCoins(p);
            if (coins < buyIn)
            {
                _line = "You do not have " + buyIn + " coins (pouch and bag).";
                return false;
            }
            int pay = buyIn;
            _fromPouch = 0;
            // Each source lowers the remaining amount by what it gave. For example, a 500 buy-in
            // with a balance of 200 and a purse of 100 takes 200 from the bag.
            try { int p0 = CoinPurse.TakeFromBalance(pay); _fromPouch = p0; pay -= p0; } catch { }
            try { if (pay > 0) pay -= CoinPurse.PayFromPurse(p, pay); } catch { }
            if (pay > 0) inv.RemoveItem(CoinPurse.CoinName, pay, -1, true);
            return true;
        }

        /// <summary>
        /// Against another player this only sends an invitation; the stake is taken when it is
        /// accepted. Against the computer, you are seat 0, the computer is seat 1, and the first
        /// hand is dealt at once.
        /// </summary>
        static void BeginMatch(int buyIn)
        {
            if (_vsFriend)
            {
                List<Friend> fr = Friends();
                // The index may outlast the list, so it is checked again before use.
                if (_friendIdx < fr.Count) { SendInvite(fr[_friendIdx], buyIn); return; }
                _line = "That player is not here any more.";
                _vsFriend = false;
                return;
            }
            _pvp = false; _my = 0;
            if (Player.m_localPlayer == null) return;
            // A free match, with a buy-in of 0, takes no coins.
            if (buyIn > 0 && !TakeBuyIn(buyIn)) return;
            _buyIn = buyIn;
            // With a buy-in, the stack is the buy-in, and the blinds start at a fiftieth of it.
            _startStack = buyIn > 0 ? buyIn : 500;
            int smallBlind = Math.Max(1, _startStack / 50);
            _table = new PokerTable(_startStack, smallBlind, Environment.TickCount);
            // The table's own RNG gives a boldness between 0.3 and 0.8 for this match.
            _boldness = 0.3f + 0.5f * (float)_table.Rng.NextDouble();
            _awarded = false;
            _paid = false;
            _aiAt = -1f;
            _line = "Match started. Blinds " + smallBlind + " / " + (smallBlind * 2) + ", doubling every 6 hands.";
            _table.NewHand();
            _raiseTo = _table.MinRaiseTo(0);
        }

        void OnGUI()
        {
            // Styles are made only when something is about to be drawn.
            if (_label == null) { if (_open || _inviteOn) MakeStyles(); else return; }

            // The banner shows only with the window closed; with it open, OnInvite declines any
            // new invitation.
            if (_inviteOn && !_open)
            {
                Rect b = new Rect(Screen.width / 2f - 280f, 70f, 560f, 78f);
                GUI.Box(b, "");
                GUI.Label(new Rect(b.x + 14f, b.y + 8f, b.width - 28f, b.height - 16f),
                    "<b>" + _inviteName + "</b> invites you to Viking Poker ("
                    + (_inviteBuy > 0 ? _inviteBuy + " coins each" : "free") + ").\n"
                    + "Press Y to accept, N to decline.", _label);
            }

            if (!_open) return;
            // Fits a 1060 by 740 area onto the screen, within 0.5 to 1.4. For example, 1920 by
            // 1080 gives min(1.81, 1.46) = 1.46, clamped to 1.4.
            _scale = Mathf.Clamp(Mathf.Min(Screen.width / 1060f, Screen.height / 740f), 0.5f, 1.4f);
            Matrix4x4 prev = GUI.matrix;
            // Everything drawn afterwards uses unscaled coordinates multiplied by the scale.
            GUI.matrix = Matrix4x4.Scale(new Vector3(_scale, _scale, 1f));
            try
            {
                float vw = Screen.width / _scale, vh = Screen.height / _scale;
                // The 1000 by 700 window is centred in the scaled coordinates, which at 1.4 on a
                // 1920-wide screen are about 1371 wide.
                if (_window.width < 100f) _window = new Rect((vw - 1000f) / 2f, (vh - 700f) / 2f, 1000f, 700f);
                // A fixed window ID and no style, so Draw paints the whole background itself.
                _window = GUI.Window(73470, _window, Draw, "", GUIStyle.none);
            }
            finally { GUI.matrix = prev; }
        }

        static void MakeStyles()
        {
            _label = new GUIStyle(GUI.skin.label) { fontSize = 16, richText = true,
                normal = { textColor = new Color(0.93f, 0.88f, 0.75f) } };
            _big = new GUIStyle(_label) { fontSize = 26, fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(0.95f, 0.78f, 0.35f) } };
            _small = new GUIStyle(_label) { fontSize = 13,
                normal = { textColor = new Color(0.75f, 0.72f, 0.65f) }, wordWrap = true };
            _button = new GUIStyle(GUI.skin.button) { fontSize = 16, fontStyle = FontStyle.Bold };
        }

        static void Card(Rect r, int id)
        {
            // Any negative ID is drawn as the back of a card.
            Tex(r, id < 0 ? "card_back" : "card_" + PokerCards.Name(id));
        }

        static void Tex(Rect r, string key)
        {
            Texture2D t = PokerArt.Texture(key);
            // Without a texture, a labelled box stands in, with the "card_" prefix removed.
            if (t != null) GUI.DrawTexture(r, t, ScaleMode.ScaleToFit);
            else GUI.Box(r, key.Replace("card_", ""));
        }

        /// <summary>
        /// Laid out in fixed 1000 by 700 window coordinates. It shows the lobby without a table;
        /// otherwise it shows the table, and the action row only while the hand is live.
        /// </summary>
        static void Draw(int id)
        {
            Texture2D ta = PokerArt.Texture("table");
            if (ta != null) GUI.DrawTexture(new Rect(0, 0, _window.width, _window.height), ta, ScaleMode.StretchToFill);
            else { try { BibleReaderUI.DrawWindowSkin(new Rect(0, 0, _window.width, _window.height)); } catch { } }

            // drag on the title strip only, so the buttons still work
            GUI.DragWindow(new Rect(0, 0, 780, 44));
            GUI.Label(new Rect(20, 8, 500, 40), "VIKING POKER", _big);
            // Leaving before the match is over goes through Leave too, which tells the peer and
            // pays out.
            if (GUI.Button(new Rect(860, 10, 120, 30), (_table != null && !_table.MatchOver) ? "Leave table" : "Close", _button)) { Leave(); return; }

            if (_table == null) { DrawLobby(); return; }

            PokerTable t = _table;
            // Seat numbers are relative, so the host and the client both see themselves at the
            // bottom.
            int U = _my, A = 1 - _my; // A = the seat that is not you
            string oppName = _pvp ? _oppName : "The computer";
            bool reveal = t.Showdown; // their cards only show at showdown

            GUI.Label(new Rect(20, 52, 400, 26), oppName + "   chips: <b>" + t.Stack[A] + "</b>"
                      + (t.Dealer == A ? "   (dealer)" : ""), _label);
            Card(new Rect(420, 50, 100, 140), reveal ? t.Hole[A][0] : -1);
            Card(new Rect(530, 50, 100, 140), reveal ? t.Hole[A][1] : -1);
            if (t.Bet[A] > 0) GUI.Label(new Rect(650, 100, 260, 26), "bet: " + t.Bet[A], _label);

            // the board
            for (int i = 0; i < 5; i++)
            {
                Rect r = new Rect(190 + i * 120, 230, 105, 147);
                if (i < t.Board.Count) Card(r, t.Board[i]);
                else
                {
                    // Undealt board slots appear as faint card backs; the colour is reset so later
                    // cards are drawn at full strength.
                    GUI.color = new Color(1f, 1f, 1f, 0.18f);
                    Card(r, -1);
                    GUI.color = Color.white;
                }
            }
            GUI.Label(new Rect(20, 280, 160, 60), "Pot\n<b>" + t.Total + "</b>", _big);
            GUI.Label(new Rect(20, 395, 960, 50), _line, _label);

            // mine
            Card(new Rect(420, 440, 100, 140), t.Hole[U][0]);
            Card(new Rect(530, 440, 100, 140), t.Hole[U][1]);
            GUI.Label(new Rect(20, 452, 390, 26), "You   chips: <b>" + t.Stack[U] + "</b>"
                      + (t.Dealer == U ? "   (dealer)" : ""), _label);
            if (t.Bet[U] > 0) GUI.Label(new Rect(650, 500, 260, 26), "bet: " + t.Bet[U], _label);
            GUI.Label(new Rect(20, 482, 390, 24), "Blinds " + t.SmallBlind + " / " + t.BigBlind
                      + "   Hand " + t.HandNumber, _small);

            if (t.HandOver)
            {
                if (t.MatchOver)
                {
                    GUI.Label(new Rect(20, 600, 700, 60), _line, _label);
                    if (GUI.Button(new Rect(740, 610, 240, 44), "Close", _button)) { Leave(); return; }
                }
                else
                {
                    // Between players, only the host deals, from its timer in NetTick, so there is
                    // no button here.
                    if (_pvp)
                    {
                        GUI.Label(new Rect(740, 618, 240, 30),
                            t.HandNumber == 0 ? "Waiting for the first deal..." : "Next hand in a moment...", _small);
                        return;
                    }
                    // Against the computer, you choose when the next hand is dealt.
                    if (GUI.Button(new Rect(740, 610, 240, 44), "Next hand", _button))
                    {
                        _awarded = false;
                        t.NewHand();
                        _raiseTo = t.MinRaiseTo(0);
                        _line = "";
                        _aiAt = -1f;
                    }
                }
                return;
            }

            // Buttons work only on your turn and, on the client, only until the host's state
            // answers the last action sent.
            bool mine = t.ToAct == U && !_sent;
            GUI.enabled = mine;

            int call = t.ToCall(U);
            if (GUI.Button(new Rect(20, 610, 130, 44), "Fold", _button)) Do(PokerAct.Fold, 0);
            if (GUI.Button(new Rect(160, 610, 170, 44), call > 0 ? "Call " + call : "Check", _button))
                Do(PokerAct.CheckCall, 0);

            // Raising needs room above the current bet and more chips than it costs to call.
            GUI.enabled = mine && t.MaxRaiseTo(U) > t.MaxBet && t.Stack[U] > call;
            int min = t.MinRaiseTo(U);
            // Kept at least min, so the clamp and the slider always have a valid range.
            int max = Math.Max(min, t.MaxRaiseTo(U));
            _raiseTo = Mathf.Clamp(_raiseTo, min, max);
            // With a single legal amount the slider is hidden, and that amount stays set.
            if (max > min) _raiseTo = Mathf.RoundToInt(GUI.HorizontalSlider(new Rect(350, 628, 220, 20), _raiseTo, min, max));
            // The label reads "All in" when the target uses every chip the seat has.
            if (GUI.Button(new Rect(580, 610, 150, 44), _raiseTo >= t.Bet[U] + t.Stack[U] ? "All in " + _raiseTo : "Raise to " + _raiseTo, _button))
                Do(PokerAct.Raise, _raiseTo);
            if (GUI.Button(new Rect(740, 610, 110, 44), "Pot", _button))
                _raiseTo = Mathf.Clamp(t.MaxBet + t.Total + call, min, max);
            // Only moves the slider to the maximum; the Raise button still has to be pressed.
            if (GUI.Button(new Rect(860, 610, 120, 44), "All in", _button)) _raiseTo = max;

            GUI.enabled = true;
            if (!mine) GUI.Label(new Rect(20, 575, 400, 26), _pvp ? "Waiting for " + oppName + "..." : "The computer is thinking...", _small);
        }

        static void DrawLobby()
        {
            // Lobby: pick an opponent and stakes, and start a match or an invitation.
            Tex(new Rect(30, 70, 300, 412), "case_front");

            GUI.Label(new Rect(360, 80, 600, 200), "Heads-up Texas Hold'em against the computer.\n\n"
                + "Both of you start with the same number of chips. The blinds double every six hands, so a match always ends. "
                + "Win the match and you win a card from the Viking Poker deck. Cards stack, and you use them from your quickbar for a short buff.", _label);
            GUI.Label(new Rect(360, 290, 600, 30), "Choose your stakes", _big);
            List<Friend> fr = Friends();
            // The opponent list can shrink between frames, so the index is brought back into
            // range.
            if (_friendIdx >= fr.Count) _friendIdx = 0;
            if (fr.Count == 0) _vsFriend = false;
            GUI.enabled = fr.Count > 0 && !_pending;
            if (GUI.Button(new Rect(740, 340, 240, 48),
                _vsFriend && _friendIdx < fr.Count ? "Opponent: " + fr[_friendIdx].Name
                : fr.Count == 0 ? "No friend here" : "Opponent: the computer", _button))
            {
                // Each press moves from the computer to each player in turn, then back to the
                // computer.
                if (!_vsFriend) { _vsFriend = true; _friendIdx = 0; }
                else if (_friendIdx + 1 < fr.Count) _friendIdx++;
                else _vsFriend = false;
            }
            // While an invitation is waiting, no new match can be started.
            GUI.enabled = !_pending;
            if (GUI.Button(new Rect(360, 340, 360, 48), "Free match (500 chips, no coins)", _button)) BeginMatch(0);

            Player p = Player.m_localPlayer;
            int coins = 0;
            try { coins = p != null ? BuyInCoins(p) : 0; } catch { }
            int[] stakes = { 100, 500, 1000, 5000 };
            int y = 400;
            foreach (int s in stakes)
            {
                // A stake button works only if the coins that BuyInCoins counts cover it.
                GUI.enabled = coins >= s && !_pending;
                if (GUI.Button(new Rect(360, y, 360, 44), "Buy in with " + s + " coins", _button)) BeginMatch(s);
                y += 52;
            }
            GUI.enabled = true;

            GUI.Label(new Rect(740, 400, 240, 200), "With coins, your chips are paid back to you in coins when you leave, whatever you have left. Leaving in the middle of a hand loses what you had bet in it.", _small);

            if (!string.IsNullOrEmpty(_line)) GUI.Label(new Rect(360, 620, 620, 30), _line, _label);
            GUI.Label(new Rect(20, 660, 960, 30), "The game pauses while you play when you are alone in it. With other players, you cannot be hurt while you sit here.", _small);
        }

        void Update()
        {
            // Network handling runs before the window check, so invitations arrive with the window
            // closed.
            try { NetTick(); } catch { }
            try
            {
                // Pauses only while the window is open in a game with no one else in it.
                bool wantPause = _open && Player.m_localPlayer != null && AloneInGame();
                // _paused records whether the pause actually took, so only this class's own pause
                // is undone.
                if (wantPause && !Game.IsPaused()) { Game.Pause(); _paused = Game.IsPaused(); }
                else if (!wantPause && _paused) { Game.Unpause(); _paused = false; }
            }
            catch { _paused = false; }

            if (!_open) return;
            // Escape must leave the table, not open the pause menu under it.
            if (Input.GetKeyDown(KeyCode.Escape)) { MapEscGuard.EscUsedFrame = Time.frameCount; Leave(); return; }

            // The computer is always seat 1, and it acts only in a live hand on its turn.
            if (_table != null && !_pvp && !_table.HandOver && _table.ToAct == 1)
            {
                // The first frame schedules the move 0.9 to 1.7 seconds ahead, then returns.
                if (_aiAt < 0f) { _aiAt = Time.unscaledTime + 0.9f + (float)_table.Rng.NextDouble() * 0.8f; return; }
                if (Time.unscaledTime >= _aiAt)
                {
                    _aiAt = -1f;
                    PokerAct a; int to;
                    _table.Computer(_boldness, out a, out to);
                    // Measured before Act, so the line shows the amount the computer called.
                    int need = _table.ToCall(1);
                    _table.Act(a, to);
                    _line = a == PokerAct.Raise ? "The computer raises to " + _table.MaxBet + "."
                          : a == PokerAct.Fold ? "The computer folds."
                          : (need > 0 ? "The computer calls " + need + "." : "The computer checks.");
                    AfterAction();
                }
            }
        }

        /// <summary>
        /// Runs after every action applied on this side and after each OnState. It sets the hand's
        /// result line and calls Finish when the match ends or the other seat has no chips.
        /// </summary>
        static void AfterAction()
        {
            if (_table == null) return;
            if (_pvp)
            {
                if (_table.HandOver)
                {
                    // Between players, both seats build the text from the same shared fields with
                    // Compose.
                    string line = Compose(_table);
                    if (line.Length > 0)
                        _line = line + (_table.MatchOver ? "" : "  Next hand in a moment.");
                }
            }
            else if (_table.HandOver && !string.IsNullOrEmpty(_table.Result))
                _line = _table.Result + (_table.MatchOver ? "" : "  (That was one hand. The match goes on until one side has no chips.)");

            if (_table.HandOver)
            {
                // A match also ends when the other seat's stack reaches zero, even if MatchOver
                // was not set.
                if (_table.MatchOver || _table.Stack[1 - _my] <= 0) Finish();
            }
        }

        static void Finish()
        {
            // Runs once until _awarded is cleared again, by a new hand or by Forfeit.
            if (_awarded) return;
            _awarded = true;
            Player p = Player.m_localPlayer;

            if (_pvp)
            {
                // You won if the other seat's stack is at zero.
                bool mine = _table.Stack[1 - _my] <= 0;
                _line = _forfeit ? _oppName + " left the table. You win the match!"
                      : mine ? "You win the match!" : _oppName + " wins the match.";
                // Coins: whatever chips you have left are paid to you when you close.
                if (mine && _buyIn > 0) _line += " Your chips are paid to you in coins when you close.";
                // No card reward is given between players; only chips, as coins on leaving.
                return;
            }

            // Against the computer, beating seat 1 gives a random card from the deck through the
            // table's RNG.
            if (_table.Stack[1] <= 0 && p != null)
            {
                PokerBuff b = PokerBuffs.Random(_table.Rng);
                bool ok = PokerItems.GiveCard(p, b.Card);
                _line = ok
                    ? "You win the match! You win a card: " + PokerBuffs.FullName(b) + " - " + b.Title + ". (It is in your inventory.)"
                    : "You win the match, but the card could not be made. Check the log for 'Poker:'.";
                try { p.Message(MessageHud.MessageType.Center, ok ? "Viking Poker: you won " + PokerBuffs.FullName(b) : "Viking Poker: card could not be made"); } catch { }
            }
            else _line = "The computer wins the match.";
        }

        /// <summary>
        /// Runs from Leave, so coins come back only when the window closes. Free matches pay
        /// nothing.
        /// </summary>
        static void Pay()
        {
            // Each seat pays itself the chips it has left; _paid stops it paying twice.
            // Heads-up, no seat can hold more than both starting stacks together.
            if (_paid || _buyIn <= 0 || _table == null) return;
            _paid = true;
            // For example, with 500 each, a payout is capped at 1000.
            GiveCoins(Mathf.Clamp(_table.Stack[_my], 0, 2 * _startStack));
        }

        static void GiveCoins(int n)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            try
            {
                // Coins go back to the pouch when the purse takes coins, or when the buy-in came
                // partly from the pouch.
                if (n > 0 && (CoinPurse.TakesCoins || _fromPouch > 0))
                {
                    CoinPurse.AddToBalance(n);
                    p.Message(MessageHud.MessageType.TopLeft, "+" + n + " coins to your pouch");
                    return;
                }
            }
            catch { }

            try
            {
                Inventory inv = p.GetInventory();
                // Adds coins in stacks of at most 999. For example, 2500 becomes 999, 999 and 502.
                // A stack that does not fit is dropped just in front of the player.
                while (n > 0)
                {
                    int stack = Math.Min(n, 999);
                    GameObject coinPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                    ItemDrop coinDrop = coinPrefab != null ? coinPrefab.GetComponent<ItemDrop>() : null;
                    if (coinDrop == null) break;
                    var data = coinDrop.m_itemData.Clone();
                    data.m_dropPrefab = coinPrefab;
                    data.m_stack = stack;
                    if (!inv.AddItem(data))
                        ItemDrop.DropItem(data, stack, p.transform.position + p.transform.forward * 1.2f + Vector3.up, Quaternion.identity);
                    n -= stack;
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log?.LogWarning("Poker payout failed: " + e.Message);
            }
        }

        static void Leave()
        {
            // A waiting invitation is withdrawn, so the invitee's banner closes.
            if (_pending) { SendLeave(); _pending = false; }
            // Leaving a running match tells the peer, whose OnLeave forfeits this seat.
            if (_pvp && _table != null && !_table.MatchOver) SendLeave();
            // Must run before _table is cleared, since Pay reads the stack from it.
            Pay();
            _open = false;
            _table = null;
            _aiAt = -1f;
            // Resets the match state so the next Show or BeginMatch starts clean; the invitation
            // fields are left as they are.
            _pvp = false; _my = 0; _sent = false; _nextAt = -1f; _forfeit = false;
        }
    }
}
