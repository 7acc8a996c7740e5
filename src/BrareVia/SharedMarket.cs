using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Networking;

namespace BrareVia
{
    // THOR PLAYER MARKET - SHARED STOCK
    //
    // One Discord channel, one webhook, shared by everyone who puts the same webhook in their config.
    // Each lot is its own message in that channel; one message is the channel's INDEX, listing the lot
    // messages. A buyer takes a lot by deleting its message, and only one delete of a message succeeds.
    //
    // A lot's message is one line, signed with a key in the dll:
    //     EL1|Prefab|Quality|Variant|Stack|Each|Extra|LotId|sig
    // The index message is:  EI1|id1,id2,id3|sig
    //
    //   Not protection, only decency: a webhook is a link that works to anyone who has it, so nothing
    // can stop someone using it from the outside. The signature only stops casual hand editing.
    //
    //   Anything with the link can read everything in that channel, not just the market. Give the link
    // only to your own players.
    //
    // Off until "SharedStock" is set true. Needs the Players tab (PlayersTab) on.
    internal static class SharedMarket
    {
        internal static ConfigEntry<bool> Enabled;       // SharedStock, default OFF
        internal static ConfigEntry<string> Webhook;   // SharedWebhook, the link, given out of band
        internal static ConfigEntry<string> IndexId;   // SharedIndex, the index message's id
        internal static ConfigEntry<float> RefreshSeconds; // SharedRefreshSeconds, while the tab is open

        private const int MaxLots = 90;       // most lots the index lists
        private const float Spacing = 0.5f;    // least time between two calls to Discord
        // Signs the lots and the index alike.
        private const string Secret = "REPLACE_WITH_SHARED_MARKET_SECRET";

        private static string _hookRaw;
        private static string _hook;
        private static string _hookId;
        private static bool _running;
        private static bool _dirty;
        private static bool _warnedNoIndex;
        private static float _nextRefresh;
        private static float _lastCall;
        private static int _pending;
        private static string _indexMem;

        internal static void Apply()
        {
            ConfigFile cfg = BrareViaPlugin.Instance.Config;
            Enabled = cfg.Bind("ThorMarket", "SharedStock", false, EternalLocalization.ConfigText(
                "The Players tab shared between players through a Discord channel. Off by default. To use it: " +
                "make a webhook in a Discord channel (Channel settings, Integrations, Webhooks), paste its " +
                "address in SharedWebhook, and turn this on. Everyone who uses the same webhook (and " +
                "SharedIndex) shares one market, on any server or world. Needs the Players tab (PlayersTab) on."));
            Webhook = cfg.Bind("ThorMarket", "SharedWebhook", "", EternalLocalization.ConfigText(
                "The Discord webhook address (https://discord.com/api/webhooks/...). Anyone who has it can " +
                "read and write that channel, so only give it to your players."));
            IndexId = cfg.Bind("ThorMarket", "SharedIndex", "", EternalLocalization.ConfigText(
                "The id of the market's index message. Leave empty on the first PC: the first sale creates it " +
                "and writes it here. Every other player copies this id (and the webhook) into their own config."));
            RefreshSeconds = cfg.Bind("ThorMarket", "SharedRefreshSeconds", 30f,
                new ConfigDescription(EternalLocalization.ConfigText(
                "How often the shared list is refreshed while the Players tab is open (seconds)."),
                new AcceptableValueRange<float>(10f, 600f)));
        }

        // On, and a well-formed webhook present.
        internal static bool Active
        {
            get
            {
                if (Enabled == null || !Enabled.Value || !PlayerMarket.On) return false;
                string raw = Webhook != null ? Webhook.Value : null;
                // Re-parsed only when the raw text changes. A new webhook means another channel,
                // so the cached lots and dead ids are cleared.
                if (!string.Equals(raw, _hookRaw))
                {
                    _hookRaw = raw;
                    _hook = null;
                    _hookId = null;
                    Match m = raw != null ? HookOk.Match(raw.Trim()) : null;
                    if (m != null && m.Success) { _hook = raw.Trim(); _hookId = m.Groups[1].Value; }
                    else if (!string.IsNullOrEmpty(raw))
                        BrareViaPlugin.Log.LogWarning("SharedMarket: SharedWebhook is not a Discord webhook address; the shared market stays off.");
                    _lots.Clear();
                    _dead.Clear();
                }
                return _hook != null;
            }
        }

        // The index id: the config first (set by hand or after the first sale), else the one we made.
        private static string Index
        {
            get
            {
                string c = IndexId != null ? (IndexId.Value ?? "").Trim() : "";
                // The config id wins. _indexMem covers the case where EnsureIndex could not write
                // the config.
                if (IdOk.IsMatch(c)) return c;
                return _indexMem ?? "";
            }
        }

        // A copy of what is known from the channel. Empty when off or nothing found.
        internal static List<PlayerListing> Lots()
        {
            List<PlayerListing> o = new List<PlayerListing>();
            if (!Active) return o;
            // Each lot is copied, so callers cannot change the cache.
            foreach (PlayerListing x in _lots.Values)
                o.Add(new PlayerListing { Prefab = x.Prefab, Quality = x.Quality, Variant = x.Variant,
                    Stack = x.Stack, Each = x.Each, Extra = x.Extra, LotId = x.LotId });
            return o;
        }

        // ---- the loop ----
        // Keeps at most one Discord job running at a time, in order. A job is a routine that talks to
        // Discord and yields between calls.
        internal static void Tick()
        {
            if (Enabled == null || !Enabled.Value) return;
            if (!Active) return;
            bool open = ThorStoreTabs.PlayersMode;
            // Closing the tab resets the timer, so reopening it refreshes at once.
            if (!open) _nextRefresh = 0f;
            if (!_running && _jobs.Count == 0 && open && Time.time >= _nextRefresh)
            {
                if (Index.Length == 0)
                {
                    if (!_warnedNoIndex)
                    {
                        _warnedNoIndex = true;
                        BrareViaPlugin.Log.LogInfo("SharedMarket: no SharedIndex yet. The first sale made here creates it; or paste the id your group uses.");
                    }
                }
                else
                {
                    // The 10 s floor repeats the config's lower bound in case the file is edited
                    // by hand.
                    _nextRefresh = Time.time + Mathf.Max(10f, RefreshSeconds.Value);
                    _jobs.Enqueue(RefreshJob());
                }
            }
            if (!_running && _jobs.Count > 0 && BrareViaPlugin.Instance != null)
                BrareViaPlugin.Instance.StartCoroutine(Wrap(_jobs.Dequeue()));
            // _dirty stays set while the tab is closed, so the list refills the next time it
            // opens.
            if (_dirty && open) { _dirty = false; ThorMarket.Refill(); }
        }

        private static System.Collections.IEnumerator Wrap(System.Collections.IEnumerator job)
        {
            // While a job runs, Tick starts no other, so jobs run one after another in queue
            // order.
            _running = true;
            for (;;)
            {
                bool next;
                try { next = job.MoveNext(); }
                catch (Exception e) { BrareViaPlugin.Log.LogWarning("SharedMarket: " + e.Message); break; }
                if (!next) break;
                yield return job.Current;
            }
            _running = false;
        }

        private static string MsgUrl(string id) { return _hook + "/messages/" + id; }

        // ---- one HTTP call to Discord ----
        private sealed class Resp { public long Code; public string Text = ""; public bool Net; }
        private sealed class Flag { public bool Ok; public string Why = ""; }

        private static System.Collections.IEnumerator Call(string method, string url, string body, Resp r)
        {
            // Reset first so a caller never reads the values left by an earlier call.
            r.Code = 0; r.Text = ""; r.Net = true;
            // Only a 429 is retried, at most three times. After three 429s the caller sees Code
            // 429 and treats it as a failure.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                float wait = _lastCall + Spacing - Time.realtimeSinceStartup;
                if (wait > 0f) yield return new WaitForSecondsRealtime(wait);
                float retry = 0f;
                using (UnityWebRequest req = new UnityWebRequest(url, method))
                {
                    if (body != null)
                    {
                        // Every call waits until at least Spacing seconds have passed since the
                        // previous one from any job, since _lastCall is shared.
                        req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                        req.SetRequestHeader("Content-Type", "application/json");
                    }
                    req.downloadHandler = new DownloadHandlerBuffer();
                    req.SetRequestHeader("User-Agent", "Eternal-Valheim-Mod");
                    req.timeout = 15;
                    _lastCall = Time.realtimeSinceStartup;
                    yield return req.SendWebRequest();
                    r.Code = req.responseCode;
                    r.Text = req.downloadHandler != null ? (req.downloadHandler.text ?? "") : "";
                    // On a connection or data error no response arrives and Code stays 0. Report
                    // uses Net to tell this apart from an HTTP status.
                    r.Net = req.result == UnityWebRequest.Result.ConnectionError || req.result == UnityWebRequest.Result.DataProcessingError;
                    if (r.Code == 429)
                    {
                        Match m = Regex.Match(r.Text, "\"retry_after\"\\s*:\\s*([0-9.]+)");
                        retry = 1.5f;
                        // Discord's retry_after is clamped to 0.5–10 s, and 0.2 s is added before
                        // retrying. For example, 0.35 becomes 0.5, so the wait is 0.7 s. Without a
                        // readable value the wait is 1.5 + 0.2 s.
                        if (m.Success && float.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float s))
                            retry = Mathf.Clamp(s, 0.5f, 10f);
                    }
                }
                if (r.Code != 429) break;
                yield return new WaitForSecondsRealtime(retry + 0.2f);
            }
        }

        /// <summary>
        /// Content is inserted unescaped, so it must hold no quote or backslash. Empty "parse"
        /// stops the message from pinging anyone.
        /// </summary>
        private static string Body(string content) { return "{\"content\":\"" + content + "\",\"allowed_mentions\":{\"parse\":[]}}"; }

        private static string ContentOf(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            Match m = Regex.Match(json, "\"content\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (!m.Success) return null;
            // Only "\/" is unescaped, because Extra may contain '/'. Any other escape stays in
            // place, so the signature check then fails and the line is dropped.
            return m.Groups[1].Value.Replace("\\/", "/");
        }

        // An id from a response that is not the webhook's own.
        private static string IdOf(string json)
        {
            // The response may also carry the webhook's own id under an "id" key, and that must
            // not be taken for the message id.
            foreach (Match m in IdIn.Matches(json ?? ""))
                if (m.Groups[1].Value != _hookId) return m.Groups[1].Value;
            return null;
        }

        // ---- sealing ----
        private static string Sig(string text)
        {
            using (HMACSHA256 h = new HMACSHA256(Encoding.UTF8.GetBytes(Secret)))
            {
                byte[] b = h.ComputeHash(Encoding.UTF8.GetBytes(text));
                StringBuilder o = new StringBuilder();
                // Only the first 16 bytes of the HMAC are kept, which gives 32 hex characters.
                for (int i = 0; i < 16; i++) o.Append(b[i].ToString("x2"));
                return o.ToString();
            }
        }

        private static string LotText(string prefab, int q, int v, int stack, int each, string extra)
        {
            // This random tag makes two lots with identical fields still produce different text.
            // ParseLot does not read it back; LotId is the message id.
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            string body = "EL1|" + prefab + "|" + q + "|" + v + "|" + stack + "|" + each + "|" + extra + "|" + id;
            return body + "|" + Sig(body);
        }

        // Null unless `content` is our line, signed, and every field read cleanly.
        private static PlayerListing ParseLot(string content, string id)
        {
            try
            {
                // 1990 stays under Discord's 2000-character message limit. TryDeposit refuses
                // longer text too, so a lot we write can always be read back.
                if (content == null || content.Length > 1990) return null;
                // The signature is everything after the last '|'. Neither ExtraOk nor NameOk
                // allows '|', so the split into 8 fields is unambiguous.
                int cut = content.LastIndexOf('|');
                if (cut < 0) return null;
                string body = content.Substring(0, cut);
                if (!Seal.FixedEquals(content.Substring(cut + 1), Sig(body))) return null;
                string[] f = body.Split('|');
                if (f.Length != 8 || f[0] != "EL1" || !NameOk.IsMatch(f[1])) return null;
                if (!int.TryParse(f[2], out int q) || !int.TryParse(f[3], out int v)
                    || !int.TryParse(f[4], out int st) || !int.TryParse(f[5], out int ea)) return null;
                if (q < 1 || q > 20 || v < 0 || v > 100 || st < 1 || st > 100000 || ea < 1 || ea > 10000000) return null;
                if (!ExtraOk.IsMatch(f[6])) return null;
                return new PlayerListing { Prefab = f[1], Quality = q, Variant = v, Stack = st, Each = ea, Extra = f[6], LotId = id };
            }
            catch { return null; } // don't fail any valheim frame
        }

        private static string IndexText(List<string> ids)
        {
            string body = "EI1|" + string.Join(",", ids.ToArray());
            return body + "|" + Sig(body);
        }

        private static List<string> ParseIndex(string content)
        {
            try
            {
                if (content == null) return null;
                int cut = content.LastIndexOf('|');
                if (cut < 0) return null;
                string body = content.Substring(0, cut);
                if (!Seal.FixedEquals(content.Substring(cut + 1), Sig(body)) || !body.StartsWith("EI1|", StringComparison.Ordinal)) return null;
                List<string> ids = new List<string>();
                foreach (string s in body.Substring(4).Split(','))
                    if (IdOk.IsMatch(s) && !ids.Contains(s)) ids.Add(s);
                return ids;
            }
            catch { return null; }
        }

        // ---- jobs ----

        // The index, then every lot it points to that this client has not already fetched. A lot that is
        // gone (404) or not a valid lot is remembered, so it costs no request on later refreshes.
        private static System.Collections.IEnumerator RefreshJob()
        {
            Resp r = new Resp();
            yield return Call("GET", MsgUrl(Index), null, r);
            if (r.Code != 200) { Report("reading the index", r); yield break; }
            List<string> ids = ParseIndex(ContentOf(r.Text));
            if (ids == null) { BrareViaPlugin.Log.LogWarning("SharedMarket: the index message is not a valid index (wrong id, or edited by hand)."); yield break; }
            HashSet<string> keep = new HashSet<string>(ids);
            // Lots no longer in the index were sold or removed elsewhere.
            foreach (string gone in new List<string>(_lots.Keys)) if (!keep.Contains(gone)) { _lots.Remove(gone); _dirty = true; }
            foreach (string id in ids)
            {
                // Lots already held or known to be dead cost no request.
                if (_lots.ContainsKey(id) || _dead.Contains(id)) continue;
                // Closing the tab stops the pass. Unfetched ids are picked up on the next refresh.
                if (!ThorStoreTabs.PlayersMode) yield break;
                Resp g = new Resp();
                yield return Call("GET", MsgUrl(id), null, g);
                if (g.Code == 200)
                {
                    PlayerListing l = ParseLot(ContentOf(g.Text), id);
                    if (l != null) { _lots[id] = l; _dirty = true; }
                    else _dead.Add(id);
                }
                else if (g.Code == 404) _dead.Add(id);
                else { Report("reading a lot", g); yield break; }
            }
        }

        private static void Report(string what, Resp r)
        {
            BrareViaPlugin.Log.LogWarning("SharedMarket: " + what + " failed (" + (r.Net ? "no connection" : "HTTP " + r.Code) + ").");
        }

        // No index yet: make one. Run by whoever puts a market up first; the 200 carries its id.
        private static System.Collections.IEnumerator EnsureIndex(Flag ok)
        {
            if (Index.Length > 0) { ok.Ok = true; yield break; }
            Resp r = new Resp();
            // ?wait=true makes Discord answer 200 with the new message, which carries its id.
            yield return Call("POST", _hook + "?wait=true", Body(IndexText(new List<string>())), r);
            if (r.Code != 200) { Report("creating the index", r); yield break; }
            string id = IdOf(r.Text);
            // If this fails, ok stays false and the deposit falls back to local stock.
            if (id == null || !IdOk.IsMatch(id)) yield break;
            _indexMem = id;
            try { IndexId.Value = id; } catch { } // a write the user can redo in their config
            BrareViaPlugin.Log.LogInfo("SharedMarket: made the market's index message. Its id (now in your config as SharedIndex) is " + id + ". Give this id and the webhook to your other players.");
            ok.Ok = true;
        }

        // Add and/or remove entries in the index, shrugging off write races between players (PATCH has no
        // compare-and-swap): read, write, read back, and try again up to four times until the read matches.
        private static System.Collections.IEnumerator UpdateIndex(List<string> adds, List<string> removes, Flag ok)
        {
            for (int t = 0; t < 4; t++)
            {
                Resp r = new Resp();
                yield return Call("GET", MsgUrl(Index), null, r);
                if (r.Code != 200) { Report("reading the index", r); yield break; }
                List<string> ids = ParseIndex(ContentOf(r.Text));
                if (ids == null) yield break;
                // Removals come before additions. The size check applies only when adding, so
                // removing a lot is never refused for being full.
                ids.RemoveAll(x => removes.Contains(x));
                foreach (string a in adds) if (!ids.Contains(a)) ids.Add(a);
                if (adds.Count > 0 && ids.Count > MaxLots) { ok.Why = "full"; yield break; }
                string want = IndexText(ids);
                Resp w = new Resp();
                yield return Call("PATCH", MsgUrl(Index), Body(want), w);
                // A failed write starts over from a fresh read.
                if (w.Code != 200) { Report("writing the index", w); continue; }
                Resp v = new Resp();
                yield return Call("GET", MsgUrl(Index), null, v);
                // A mismatch means another player wrote in between. After a random 0.3–1.0 s pause
                // the loop merges again from their version. After four tries ok stays false.
                if (v.Code == 200 && ContentOf(v.Text) == want) { ok.Ok = true; yield break; }
                yield return new WaitForSecondsRealtime(0.3f + UnityEngine.Random.value * 0.7f);
            }
        }

        // Queues a lot to be posted. _pending and MaxLots limit how many lots there can be.
        // DepositLocal is the fallback when posting fails.
        internal static bool TryDeposit(string prefab, int quality, int variant, string extra, int pieces, int eachPrice)
        {
            if (!Active || pieces <= 0 || BrareViaPlugin.Instance == null) return false;
            if (_lots.Count + _pending >= MaxLots) return false;
            // The lot holds at most MaxPerItem pieces (at least 1). For example, with 500 pieces
            // and MaxPerItem 200 the lot is 200.
            int want = Mathf.Min(pieces, Mathf.Max(1, PlayerMarket.MaxPerItem.Value));
            string text = LotText(prefab, Mathf.Max(1, quality), Mathf.Max(0, variant), want, eachPrice, extra);
            if (text.Length > 1990) return false;
            // _pending counts queued lots not yet in _lots, so the MaxLots check above covers them
            // too.
            _pending++;
            _jobs.Enqueue(DepositJob(prefab, quality, variant, extra, want, eachPrice, text));
            return true;
        }

        private static System.Collections.IEnumerator DepositJob(string prefab, int quality, int variant, string extra, int n, int eachPrice, string text)
        {
            bool done = false;
            Flag idx = new Flag();
            yield return EnsureIndex(idx);
            if (idx.Ok)
            {
                Resp p = new Resp();
                yield return Call("POST", _hook + "?wait=true", Body(text), p);
                string id = p.Code == 200 ? IdOf(p.Text) : null;
                if (id != null && IdOk.IsMatch(id))
                {
                    Flag ok = new Flag();
                    yield return UpdateIndex(new List<string> { id }, new List<string>(), ok);
                    if (ok.Ok)
                    {
                        PlayerListing mine = ParseLot(text, id); // our own lot shows at once
                        if (mine != null) { _lots[id] = mine; _dirty = true; }
                        done = true;
                    }
                    else
                    {
                        Resp x = new Resp();
                        // A posted lot that the index does not list would never be seen, so it is
                        // deleted before falling back to local stock.
                        yield return Call("DELETE", MsgUrl(id), null, x);
                    }
                }
                else if (p.Code != 0) Report("posting a lot", p);
            }
            // This is reached on every path, so each TryDeposit releases its slot exactly once.
            _pending = Mathf.Max(0, _pending - 1);
            if (!done)
            {
                BrareViaPlugin.Log.LogInfo("SharedMarket: could not post a lot; it is kept in the local stock instead.");
                PlayerMarket.DepositLocal(prefab, quality, variant, extra, n, eachPrice);
            }
        }

        // ---- buying one lot ----
        private static bool _buying;   // only one buy at a time
        internal static bool Busy { get { return _buying; } }

        // The buyer's own delete is the exclusive claim: exactly one client gets the 204. From then on the
        // lot is ours alone. done gets what was taken (0 on failure) and a message to show, or null.
        internal static void Claim(PlayerListing l, int want, Action<int, string> done)
        {
            if (!Active || l == null || l.LotId == null || want <= 0 || _buying || BrareViaPlugin.Instance == null)
            {
                if (done != null) done(0, "The market is busy, try again.");
                return;
            }
            _buying = true;
            _jobs.Enqueue(ClaimJob(l, want, done));
        }

        private static System.Collections.IEnumerator ClaimJob(PlayerListing l, int want, Action<int, string> done)
        {
            int got = 0;
            string msg = null;
            Resp r = new Resp();
            yield return Call("DELETE", MsgUrl(l.LotId), null, r);
            // Discord answers a successful delete with 204; 200 is accepted too. After this the
            // lot is ours alone.
            if (r.Code == 204 || r.Code == 200)
            {
                // For example, Stack 50 and want 20 give got 20, and a new lot of 30 is posted
                // below.
                got = Mathf.Min(want, l.Stack);
                _lots.Remove(l.LotId);
                _dead.Add(l.LotId);
                _dirty = true;
            }
            else if (r.Code == 404) { _lots.Remove(l.LotId); _dead.Add(l.LotId); _dirty = true; msg = "It was just sold."; }
            else { Report("claiming a lot", r); msg = "Could not reach the market. You were not charged."; }
            // Cleared before the callback, so the callback may start another claim. That claim
            // queues behind this job.
            _buying = false;
            // The buyer is answered before the remainder is reposted, so a slow or failed repost
            // never holds up the purchase.
            try { if (done != null) done(got, msg); } catch (Exception e) { BrareViaPlugin.Log.LogWarning("SharedMarket: " + e.Message); }
            if (got <= 0) yield break;
            // The remainder goes back as a fresh lot (a new id); the index is updated to match.
            int rest = l.Stack - got;
            List<string> adds = new List<string>();
            if (rest > 0)
            {
                string text = LotText(l.Prefab, l.Quality, l.Variant, rest, l.Each, l.Extra);
                Resp p = new Resp();
                yield return Call("POST", _hook + "?wait=true", Body(text), p);
                string id = p.Code == 200 ? IdOf(p.Text) : null;
                if (id != null && IdOk.IsMatch(id))
                {
                    adds.Add(id);
                    PlayerListing mine = ParseLot(text, id);
                    if (mine != null) { _lots[id] = mine; _dirty = true; }
                }
                else PlayerMarket.DepositLocal(l.Prefab, l.Quality, l.Variant, l.Extra, rest, l.Each);
            }
            Flag ok = new Flag();
            // A single index update drops the sold id and adds the new one, if any.
            yield return UpdateIndex(adds, new List<string> { l.LotId }, ok);
        }

        // ---- patterns and state ----
        private static readonly Regex NameOk = new Regex("^[A-Za-z0-9_]{1,64}$", RegexOptions.Compiled);
        private static readonly Regex ExtraOk = new Regex("^[A-Za-z0-9+/=:,~._-]{0,1600}$", RegexOptions.Compiled);
        private static readonly Regex HookOk = new Regex("^https://(?:discord|discordapp)\\.com/api/webhooks/(\\d{15,25})/[A-Za-z0-9_-]{20,120}$", RegexOptions.Compiled);
        private static readonly Regex IdOk = new Regex("^\\d{15,25}$", RegexOptions.Compiled);
        private static readonly Regex IdIn = new Regex("\"id\"\\s*:\\s*\"(\\d{15,25})\"", RegexOptions.Compiled);

        private static readonly Dictionary<string, PlayerListing> _lots = new Dictionary<string, PlayerListing>();
        /// <summary>
        /// Ids that returned 404 or failed to parse as a lot. Cleared only when the webhook
        /// changes.
        /// </summary>
        private static readonly HashSet<string> _dead = new HashSet<string>();
        private static readonly Queue<System.Collections.IEnumerator> _jobs = new Queue<System.Collections.IEnumerator>();
    }
}
