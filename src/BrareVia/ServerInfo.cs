/*
 * Lets a dedicated server publish its mod list on a TCP port of its own and lets clients fetch
 * that list and compare it with theirs. On the server, Tick starts the listener once. A background
 * thread then accepts connections and passes each one to the thread pool, which replies once with
 * a cached text. On a client, CheckAll marks servers as Checking and queues one Query per server.
 * Query stores Unknown, Match or Missing in the shared status table under _lock and raises the
 * dirty flag that readers poll. Tick and CheckAll both return early until Apply has bound the
 * config entries.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace BrareVia
{
    /// <summary>Tells players whether they have the mods a dedicated server runs. The server answers on a TCP port of
    /// its own, in the format ETERNAL?/ETERNAL1: its version and the mod list (GUID|Name|Version, separated by ';').
    /// Clients ask the listed servers on the same port and compare the list with their own mods. Servers that do
    /// not answer stay unknown.</summary>
    internal static class ServerInfo
    {
        internal static ConfigEntry<bool> Answer;
        internal static ConfigEntry<int> QueryPort;

        /// <summary>
        /// One server's check result. At is the unscaledTime when CheckAll queued the check, and
        /// CheckAll's one-minute skip uses it; Missing stays empty for Match and Unknown.
        /// </summary>
        internal sealed class Status
        {
            public State State;
            public List<string> Missing = new List<string>(); // lines for the tooltip: name, version wanted and own
            public string ServerVersion = "";
            public float At;
        }
        /// <summary>
        /// Checking while a query is queued or running. Unknown when no valid reply came (no
        /// connection, a timeout or a wrong header). Match when each server mod is present with the
        /// same version string. Missing otherwise.
        /// </summary>
        internal enum State { Checking, Unknown, Match, Missing }

        /// <summary>
        /// Shared by the main thread and pool threads, so every read and write takes _lock.
        /// </summary>
        private static readonly Dictionary<string, Status> _status = new Dictionary<string, Status>(StringComparer.OrdinalIgnoreCase); // key: server address
        private static readonly object _lock = new object();
        /// <summary>
        /// Volatile because worker threads set it and the main thread reads it.
        /// </summary>
        private static volatile bool _dirty;

        /// <summary>
        /// Ask is the request prefix a client sends; Head must be the first line of a valid reply.
        /// </summary>
        private const string Ask = "ETERNAL?";
        private const string Head = "ETERNAL1";

        internal static void Apply()
        {
            var cfg = BrareViaPlugin.Instance.Config;
            Answer = cfg.Bind("Multiplayer", "Answer", true,
                EternalLocalization.ConfigText("On a dedicated server: answer other players' Eternal with this server's mod list on QueryPort, so Odin's world list can show them whether they have the mods needed."));
            QueryPort = cfg.Bind("Multiplayer", "QueryPort", 2460, new ConfigDescription(
                EternalLocalization.ConfigText("TCP port for that answer (the server owner opens it, like the game's own ports). 0 = off. Players use the same number to ask."), new AcceptableValueRange<int>(0, 65535)));
        }

        /// <summary>
        /// Returns one "GUID|Name|Version" entry per loaded BepInEx plugin; on an exception it
        /// returns the entries gathered so far.
        /// </summary>
        private static List<string> MyMods()
        {
            var list = new List<string>();
            try
            {
                foreach (var kv in Chainloader.PluginInfos)
                {
                    var meta = kv.Value.Metadata;
                    list.Add(Clean(meta.GUID) + "|" + Clean(meta.Name) + "|" + (meta.Version?.ToString()));
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("ServerInfo: mod list: " + e.Message); }
            return list;
        }

        /// <summary>
        /// Spaces replace the format's separators ('|' between fields, ';' between entries, line
        /// breaks between lines), so a field cannot split a record; null becomes empty, and "A|B"
        /// becomes "A B".
        /// </summary>
        private static string Clean(string s) { return (s ?? "").Replace('|', ' ').Replace(';', ' ').Replace('\n', ' ').Replace('\r', ' '); }

        // ---- Server side: answer Eternal ----

        private static bool _listening;
        private static TcpListener _listener;
        private static string _cached;

        /// <summary>
        /// Polled repeatedly. It starts listening at most once, and only when answering is on, the
        /// port is above zero and ZNet reports a dedicated server. _listening is set before the
        /// bind, so a port that fails is logged once and not retried.
        /// </summary>
        internal static void Tick()
        {
            if (_listening || Answer == null || !Answer.Value || QueryPort.Value <= 0) return;
            try
            {
                var zn = ZNet.instance;
                if (zn == null || !zn.IsDedicated()) return;
                _listening = true;
                int port = QueryPort.Value;
                _listener = new TcpListener(System.Net.IPAddress.Any, port); // every network interface
                _listener.Start();
                var thread = new Thread(Serve) { IsBackground = true, Name = "EternalServerInfo" };
                thread.Start();
                BrareViaPlugin.Log.LogInfo("ServerInfo: answering mod-list questions on TCP port " + port + ".");
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("ServerInfo: could not listen on port " + QueryPort.Value + ": " + e.Message); }
        }

        /// <summary>
        /// Runs for the life of the process; handing each client to the pool keeps a slow client
        /// from blocking the next accept, and an accept error pauses 200 ms before retrying.
        /// </summary>
        private static void Serve()
        {
            while (true)
            {
                try
                {
                    var c = _listener.AcceptTcpClient();
                    System.Threading.ThreadPool.QueueUserWorkItem(_ => Answer1(c));
                }
                catch { Thread.Sleep(200); }
            }
        }

        /// <summary>
        /// One exchange per connection, with 2-second timeouts bounding a silent peer. The first
        /// read, of at most 64 bytes, must start with Ask; otherwise the connection closes with no
        /// reply.
        /// </summary>
        private static void Answer1(TcpClient c)
        {
            try
            {
                using (c)
                {
                    c.ReceiveTimeout = 2000;
                    c.SendTimeout = 2000;
                    var stream = c.GetStream();
                    var buf = new byte[64];
                    int n = stream.Read(buf, 0, buf.Length);
                    if (n <= 0 || !Encoding.ASCII.GetString(buf, 0, n).StartsWith(Ask, StringComparison.Ordinal)) return;
                    // The reply is built on the first valid request and reused for every later
                    // one: Head, the version, then the mod entries joined by ';', each line ending
                    // in '\n'.
                    if (_cached == null)
                        _cached = Head + "\n" + "4.4.39" + "\n" + string.Join(";", MyModsSafe().ToArray()) + "\n";
                    var send = Encoding.UTF8.GetBytes(_cached);
                    stream.Write(send, 0, send.Length);
                }
            }
            catch { }
        }

        // called from the worker threads; the lock keeps them one at a time
        private static List<string> MyModsSafe() { lock (_lock) { return MyMods(); } }

        // ---- Client side: ask servers ----

        internal static Status Get(MultiWorld.Server s)
        {
            // Returns null for a server that CheckAll has never queued.
            lock (_lock) { Status st; return _status.TryGetValue(s.Address, out st) ? st : null; }
        }

        /// <summary>
        /// Set whenever a status entry changes; readers poll it and reset it with ClearDirty.
        /// </summary>
        internal static bool Dirty { get { return _dirty; } }
        internal static void ClearDirty() { _dirty = false; }

        // asks every listed server in the background; servers checked less than a minute ago are skipped unless forced
        internal static void CheckAll(IEnumerable<MultiWorld.Server> servers, bool force)
        {
            if (QueryPort == null) return;
            // The own mod list is read once, on the calling thread, and shared by every query
            // queued below.
            var mine = MyMods();
            bool any = false;
            foreach (var s in new List<MultiWorld.Server>(servers))
            {
                lock (_lock)
                {
                    Status old;
                    // A server checked at unscaledTime 100 is skipped until 160 unless force is
                    // set. The Checking entry written next also counts, so a pending server is not
                    // queued twice within a minute.
                    if (!force && _status.TryGetValue(s.Address, out old) && Time.unscaledTime - old.At < 60f) continue;
                    _status[s.Address] = new Status { State = State.Checking, At = Time.unscaledTime };
                }
                any = true;
                // Address, port and time are captured here so the worker uses values fixed at
                // queuing.
                string addr = s.Address;
                int port = QueryPort.Value;
                float now = Time.unscaledTime;
                System.Threading.ThreadPool.QueueUserWorkItem(_ => Query(addr, port, mine, now));
            }
            if (any) _dirty = true;
        }

        /// <summary>
        /// Starts as Unknown and moves on only after a reply with at least three lines and the
        /// right header. Every exit, exceptions included, stores the result and raises the dirty
        /// flag.
        /// </summary>
        private static void Query(string address, int port, List<string> mine, float now)
        {
            var res = new Status { State = State.Unknown, At = now };
            try
            {
                string host = HostOf(address);
                if (host.Length > 0 && port > 0)
                {
                    using (var tc = new TcpClient())
                    {
                        var iar = tc.BeginConnect(host, port, null, null);
                        // Waits at most 2.5 s for the connection; if none is made, the result
                        // stays Unknown.
                        if (iar.AsyncWaitHandle.WaitOne(2500) && tc.Connected)
                        {
                            tc.EndConnect(iar);
                            tc.ReceiveTimeout = 2500;
                            tc.SendTimeout = 2500;
                            var stream = tc.GetStream();
                            byte[] ask = Encoding.ASCII.GetBytes(Ask);
                            stream.Write(ask, 0, ask.Length);
                            var sb = new StringBuilder();
                            var buf = new byte[4096];
                            int n;
                            // Reads until the server closes the connection or about 60000
                            // characters have arrived; a read timeout throws and leaves Unknown.
                            while (sb.Length < 60000 && (n = stream.Read(buf, 0, buf.Length)) > 0)
                                sb.Append(Encoding.UTF8.GetString(buf, 0, n));
                            var parts = sb.ToString().Split('\n');
                            if (parts.Length >= 3 && parts[0].Trim() == Head)
                            {
                                res.ServerVersion = parts[1].Trim();
                                var want = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // GUID -> own version
                                foreach (var line in mine)
                                {
                                    var f = line.Split('|');
                                    if (f.Length >= 3) want[f[0]] = f[2];
                                }
                                // Example: the server lists "x.y|Foo|1.2". With no own x.y the
                                // line reads "Foo 1.2"; with own x.y at 1.3 it reads "Foo 1.2 (you
                                // have 1.3)". GUIDs are compared ignoring case and versions as
                                // exact strings. Own mods the server lacks are not reported, and
                                // an empty third line gives Match.
                                foreach (var line in parts[2].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    var f = line.Split('|');
                                    if (f.Length < 3) continue;
                                    string word; bool hasMine = want.TryGetValue(f[0], out word);
                                    if (!hasMine) res.Missing.Add(f[1] + " " + f[2]);
                                    else if (word != f[2]) res.Missing.Add(f[1] + " " + f[2] + " (you have " + word + ")");
                                }
                                res.State = res.Missing.Count == 0 ? State.Match : State.Missing;
                            }
                        }
                    }
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogInfo("ServerInfo: no answer from " + address + ": " + e.Message); }
            lock (_lock) { _status[address] = res; }
            _dirty = true;
        }

        private static string HostOf(string address)
        {
            address = (address ?? "").Trim();
            int colon = address.LastIndexOf(':');
            if (colon > 0 && address.IndexOf(':') == colon) address = address.Substring(0, colon); // IP:port; bare IPv6 has more colons, kept whole
            return address;
        }
    }
}
