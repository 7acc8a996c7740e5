/*
 * Keeps a per-player coin balance on the server and mirrors it on each client over routed RPCs.
 * Clients change their local copy at once through Add and Take. They then send the amount, with a
 * rising sequence number, to the first peer in their list. The server's handlers adjust a
 * dictionary keyed by the sender's host name and reply with the balance and any shortfall; OnState
 * adopts a reply only if it answers the latest request. Tick must run repeatedly: it registers the
 * handlers, asks for the balance until it is known, and writes pending server changes to a sealed
 * text file that is loaded lazily.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    // The coin purse kept by a server (the host's, or a dedicated server) for players whose character cannot hold it. Coins
    // travel over the server's own ZRoutedRPC (to the server itself, so it works just as well inside a dedicated server),
    // and every change is cross-read from the server's opinion so a client's memory is never taken for the truth.

    internal static class ServerPurse
    {
        private const string RpcAsk = "Eternal_PurseAsk";
        private const string RpcAdd = "Eternal_PurseAdd";
        private const string RpcTake = "Eternal_PurseTake";
        private const string RpcState = "Eternal_PurseState";

        // No single client ever moves this many at once.
        private const int MostPerMove = 10000000;

        /// <summary>
        /// The ZRoutedRpc the handlers were last registered on; a different instance seen in Tick
        /// is treated as a new session.
        /// </summary>
        private static ZRoutedRpc _for;

        // What this game is showing, and whether the server has named it this time.
        private static int _shown;
        /// <summary>
        /// _seq numbers every outgoing request; _lastSent holds the number of the most recent one,
        /// the only reply OnState accepts.
        /// </summary>
        private static int _seq, _lastSent;
        private static bool _known;
        private static float _askAt;

        /// <summary>
        /// Reads 0 until the server has answered at least once for the current RPC instance, so
        /// callers never see a guessed balance.
        /// </summary>
        internal static int Shown => _known ? _shown : 0;

        // Credit (a pickup, a sale); the balance is always the server's.
        internal static void Add(int n)
        {
            if (n <= 0)
                return;

            // Only a known balance is raised locally; the long sum caps at int.MaxValue instead of
            // wrapping, e.g. 2147483000 + 1000 stays 2147483647.
            if (_known)
                _shown = (int)Math.Min(int.MaxValue, (long)_shown + n);
            Send(RpcAdd, n);
        }

        // Debit (Offer, the hopper); what the server had is what came out. Nothing, quite, if what it held was never asked
        // for, which is what stops a client writing its own balance down.
        internal static int Take(int n)
        {
            if (!_known || n <= 0)
                return 0;

            // Gives no more than the known balance: asking 50 with 30 shown takes 30, leaves 0 and
            // sends 30; the server may still give less, reported back as a shortfall.
            int give = Math.Min(n, _shown);
            if (give <= 0)
                return 0;
            _shown -= give;
            Send(RpcTake, give);
            return give;
        }

        private static void Send(string rpc, int n)
        {
            var routed = ZRoutedRpc.instance;
            if (routed == null)
                return;
            var pkg = new ZPackage();
            // The sequence is raised and recorded before any host is found, so even a request that
            // is never sent makes replies to earlier ones stale.
            pkg.Write(++_seq);
            // Amounts above MostPerMove are cut to it, keeping them inside the range OnAdd
            // accepts.
            pkg.Write(Math.Min(n, MostPerMove));
            _lastSent = _seq;

            // The server's own entry in the peer list.
            long host = 0;
            try
            {
                // The first entry of the peer list is used as the server; with no peers, or if
                // reading them throws, host stays 0 and nothing is sent.
                var peers = ZNet.instance != null ? ZNet.instance.GetPeers() : null;
                if (peers != null && peers.Count > 0)
                    host = peers[0].m_uid;
            }
            catch { }
            if (host == 0)
                return;

            try { routed.InvokeRoutedRPC(host, rpc, pkg); }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Purse (server): could not send: " + e.Message); }
        }

        private static void OnState(long sender, ZPackage pkg)
        {
            try
            {
                int seq = pkg.ReadInt();
                int held = pkg.ReadInt();
                int cutIn = pkg.ReadInt();
                // The shortfall is logged even when the reply turns out to be stale below.
                if (cutIn > 0)
                    BrareViaPlugin.Log.LogWarning($"Purse (server): the server held {cutIn} coins less than this game showed; the server's count is kept.");
                // A reply to an older request is dropped so it cannot overwrite local changes made
                // after that request was sent.
                if (seq != _lastSent)
                    return; // sent since
                _shown = Math.Max(0, held);
                if (!_known)
                    BrareViaPlugin.Log.LogInfo($"Purse: kept by this server ({_shown} coins).");
                _known = true;
            }
            catch { }
        }

        public static void Tick()
        {
            var rpc = ZRoutedRpc.instance;
            // What the server has not been asked about is gone with whatever it was asked through.
            if (rpc != null && rpc != _for)
            {
                try
                {
                    rpc.Register<ZPackage>(RpcAsk, OnAsk);
                    rpc.Register<ZPackage>(RpcAdd, OnAdd);
                    rpc.Register<ZPackage>(RpcTake, OnTake);
                    rpc.Register<ZPackage>(RpcState, OnState);
                }
                catch { }
                _for = rpc;
                _known = false;
                _shown = 0;
                _askAt = 0f;
            }
            if (rpc == null)
            {
                _known = false;
                return;
            }

            // Each server change pushes _saveAt two seconds ahead, so the file is written once
            // changes have paused that long.
            if (_dirty && Time.unscaledTime >= _saveAt)
                SaveHeld();
            // Asks at most every three seconds, and only while the purse is server-kept, unknown
            // and a local player exists; a matching reply sets _known and stops the asking.
            if (CoinPurse.ServerKept && !_known && Player.m_localPlayer != null && Time.unscaledTime >= _askAt)
            {
                _askAt = Time.unscaledTime + 3f;
                Send(RpcAsk, 0);
            }
        }

        internal static void Flush()
        {
            // Writes pending balances without waiting for the delay; it still does nothing when
            // nothing changed or nothing was loaded, and any exception is swallowed.
            try { SaveHeld(); } catch { }
        }

        // The server side.
        private static Dictionary<string, long> _held;
        private static bool _dirty;
        private static float _saveAt;

        private static string HeldPath => Path.Combine(EternalPaths.Dir, "Eternal_server_purses.txt");

        private static Dictionary<string, long> Held
        {
            get
            {
                // Loaded once, on first use; after that, including after a failed read, the cached
                // dictionary is returned.
                if (_held != null)
                    return _held;
                _held = new Dictionary<string, long>();
                try
                {
                    if (!File.Exists(HeldPath))
                        return _held;
                    int refused = 0;
                    foreach (var raw in File.ReadAllLines(HeldPath))
                    {
                        var line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#"))
                            continue;
                        var f = line.Split('|');
                        // Each line must be id|amount|seal, with the seal recomputed from the id
                        // and amount; a line failing any check is skipped, so that player starts
                        // from 0. A repeated id keeps its last line, and a negative amount is read
                        // as 0.
                        if (f.Length != 3 || !long.TryParse(f[1], out long v) || !Seal.FixedEquals(f[2], Seal.Sign("serverpurse|" + f[0], v, 0L)))
                        {
                            refused++;
                            continue;
                        }
                        _held[f[0]] = Math.Max(0, v);
                    }
                    if (refused > 0)
                        BrareViaPlugin.Log.LogWarning($"Purse (server): {refused} line(s) of {Path.GetFileName(HeldPath)} were changed by hand and were refused (those balances are 0).");
                }
                catch (Exception e) { BrareViaPlugin.Log.LogWarning("Purse (server): could not read the balances: " + e.Message); }
                return _held;
            }
        }

        private static void SaveHeld()
        {
            if (!_dirty || _held == null)
                return;
            // Cleared before writing and set again on failure, so a later Tick retries the save.
            _dirty = false;
            try
            {
                var sb = new System.Text.StringBuilder("# Eternal: each player's coin purse on this server (sealed; lines changed by hand are refused).\n");
                foreach (var kv in _held)
                    sb.Append(kv.Key).Append('|').Append(kv.Value).Append('|').Append(Seal.Sign("serverpurse|" + kv.Key, kv.Value, 0L)).Append('\n');
                // Writing a temporary file first means a failure while writing leaves the existing
                // file in place.
                var tmp = HeldPath + ".tmp";
                File.WriteAllText(tmp, sb.ToString());
                if (File.Exists(HeldPath))
                    File.Delete(HeldPath);
                File.Move(tmp, HeldPath);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Purse (server): could not save the balances: " + e.Message); _dirty = true; }
        }

        // The id the server knows the sender by.
        private static string Who(long sender)
        {
            try
            {
                string h = ZNet.instance?.GetPeer(sender)?.m_socket?.GetHostName();
                // The '|' is replaced because it separates fields in the save file; a null id
                // makes every handler ignore the request without replying.
                return string.IsNullOrEmpty(h) ? null : h.Replace("|", "_");
            }
            catch { return null; }
        }

        /// <summary>
        /// Handlers act only on the server, and only when PcPurseOnServers is unset or off.
        /// </summary>
        private static bool ServerSide =>
            ZNet.instance != null && ZNet.instance.IsServer()
            && (CoinPurse.PcPurseOnServers == null || !CoinPurse.PcPurseOnServers.Value);

        private static void Reply(long to, int seq, string id, int shortBy)
        {
            Held.TryGetValue(id, out long h);
            var pkg = new ZPackage();
            pkg.Write(seq);
            // Balances are stored as long but sent as int, capped at int.MaxValue.
            pkg.Write((int)Math.Min(int.MaxValue, h));
            pkg.Write(shortBy);
            ZRoutedRpc.instance?.InvokeRoutedRPC(to, RpcState, pkg);
        }

        private static void OnAsk(long sender, ZPackage pkg)
        {
            if (!ServerSide) return;
            string id = Who(sender);
            if (id == null) return;
            // The second int is the zero amount Send writes for an ask; it is read only to consume
            // it.
            try { int seq = pkg.ReadInt(); pkg.ReadInt(); Reply(sender, seq, id, 0); } catch { }
        }

        private static void OnAdd(long sender, ZPackage pkg)
        {
            if (!ServerSide) return;
            string id = Who(sender);
            if (id == null) return;
            try
            {
                int seq = pkg.ReadInt();
                int n = pkg.ReadInt();
                // An out-of-range amount changes nothing but still gets a reply with the current
                // balance.
                if (n > 0 && n <= MostPerMove)
                {
                    Held.TryGetValue(id, out long h);
                    Held[id] = Math.Min(int.MaxValue, h + n);
                    _dirty = true; _saveAt = Time.unscaledTime + 2f;
                }
                Reply(sender, seq, id, 0);
            }
            catch { }
        }

        private static void OnTake(long sender, ZPackage pkg)
        {
            if (!ServerSide) return;
            string id = Who(sender);
            if (id == null) return;
            try
            {
                int seq = pkg.ReadInt();
                int asked = pkg.ReadInt();
                Held.TryGetValue(id, out long h);
                // Gives what is held, up to what was asked: asked 30 with 20 held gives 20, leaves
                // 0 and replies with a shortfall of 10, which OnState logs.
                long put = Math.Max(0, Math.Min(asked, h));
                if (put > 0)
                {
                    Held[id] = h - put;
                    _dirty = true; _saveAt = Time.unscaledTime + 2f;
                }
                int shortBy = (int)Math.Max(0, asked - put);
                if (shortBy > 0)
                    BrareViaPlugin.Log.LogWarning($"Purse (server): {ZNet.instance.GetPeer(sender)?.m_playerName ?? id} asked for {asked} coins but holds {h}; gave {put}.");
                Reply(sender, seq, id, shortBy);
            }
            catch { }
        }
    }
}
