/*
 * Looks up Strong's numbers for a Unity IMGUI panel, either by free-text query or by the words of
 * the verse the reader is on. The first lookup loads three tab-separated tables from embedded
 * resources into static lists shared by every instance, merging dictionary rows into the
 * concordance rows by normalized ID. Public calls and button clicks only set pending fields.
 * DrawResults applies them on the next Layout event through ApplyPending, which reruns the search
 * and then draws a results list beside a detail pane for the selected entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using TextEncoding = System.Text.Encoding;
using UnityEngine;

namespace BrareVia
{
    // Strong's Concordance, bundled into Eternal.dll. Three tables are embedded as .NET
    // resources and read once, the first time a lookup is made.
    //
    //   StrongsConcordance.tsv -
    //     ID | Original | Transliteration | Pronunciation | Part of Speech |
    //     Dictionary definition | Occurrences | King James renderings
    //   StrongsDictionary.tsv  -
    //     ID | Original | Transliteration | Pronunciation | Part of Speech | Definition
    //     Its definitions fill any gap the concordance rows have. A StrongsDictionary.tsv
    //     in the plugin folder is read as well when present.
    //   KJVStrongs.tsv - book | chapter | verse | Strong's numbers in the order they appear.
    //
    // Purely client-side and read-only.
    internal sealed class StrongsConcordanceSearch
    {
        private const string ConcordanceResource = "Eternal.Bible.StrongsConcordance.tsv";
        private const string DictionaryResource = "Eternal.Bible.StrongsDictionary.tsv";
        private const string VerseResource = "Eternal.Bible.KJVStrongs.tsv";
        private const int MaxResults = 100;

        /// <summary>
        /// Every loaded entry, sorted Hebrew first and then by number once loading finishes; search
        /// results are drawn from this order.
        /// </summary>
        private static readonly List<StrongsEntry> Entries = new List<StrongsEntry>();
        /// <summary>
        /// Keys are normalized IDs such as "H430", so one entry is shared by every table that
        /// mentions the same number.
        /// </summary>
        private static readonly Dictionary<string, StrongsEntry> ById = new Dictionary<string, StrongsEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps VerseKey(book, chapter, verse) to that verse's raw Strong's numbers, in verse order
        /// and possibly repeated.
        /// </summary>
        private static readonly Dictionary<int, string[]> VerseIds = new Dictionary<int, string[]>();

        /// <summary>
        /// Accepts an optional run of leading zeros and either letter case, so "h0430" and "H430"
        /// are the same ID.
        /// </summary>
        private static readonly Regex IdRegex = new Regex(@"^([GHgh])0*(\d+)$", RegexOptions.Compiled);
        private static readonly Regex TagRegex = new Regex(@"<.*?>", RegexOptions.Compiled);
        /// <summary>
        /// Marks where the short gloss begins inside a definition, after a colon and a double dash.
        /// </summary>
        private static readonly Regex GlossRegex = new Regex(@":\s*--", RegexOptions.Compiled);
        /// <summary>
        /// Finds cross-references such as "H0430" in a definition; only capital letters match.
        /// </summary>
        private static readonly Regex SeeRegex = new Regex(@"\b([GH])(\d+)\b", RegexOptions.Compiled);
        private static readonly Regex SeeNoteRegex = new Regex(@"\s*\bsee [GH]\d+", RegexOptions.Compiled);

        /// <summary>
        /// Set at the start of the first load, so a load that throws is not retried and _loadError
        /// keeps the message.
        /// </summary>
        private static bool _loaded;
        private static string _loadError;

        /// <summary>
        /// The pending fields below are written by calls and clicks and are only copied into the
        /// live state by ApplyPending.
        /// </summary>
        private bool _popupOpen;
        private string _title = "STRONG'S CONCORDANCE";
        private string _query = string.Empty;
        private char _filter = 'A';                   // A = all, H = Hebrew, G = Greek
        /// <summary>
        /// Differs from _filter only between a filter click and the next ApplyPending, which reruns
        /// the search when the two differ.
        /// </summary>
        private char _pendingFilter = 'A';
        private bool _verseMode;
        private List<StrongsEntry> _results = new List<StrongsEntry>();
        private StrongsEntry _selected;
        private string _status = string.Empty;
        private Vector2 _resultsScroll;
        private Vector2 _detailScroll;
        private int _book;
        private int _chapter;
        private int _verse;
        private string _reference = string.Empty;
        private string _verseText = string.Empty;
        private GUIStyle _titleStyle;
        private bool _pendingSearch;
        private bool _pendingVerseWords;
        private bool _pendingClose;
        private bool _pendingRefresh;
        private string _pendingQuery;
        private StrongsEntry _pendingSelect;

        internal GUIStyle TextStyle { get; set; }
        internal GUIStyle MutedStyle { get; set; }
        internal GUIStyle ListStyle { get; set; }
        internal bool PopupOpen { get { return _popupOpen; } }

        /// <summary>
        /// Only stores the verse context; nothing is searched until ShowVerseWords is applied, so
        /// call this first.
        /// </summary>
        internal void SetCurrentVerse(int book, int chapter, int verse, string reference, string text)
        {
            _book = book;
            _chapter = chapter;
            _verse = verse;
            _reference = reference ?? string.Empty;
            _verseText = text ?? string.Empty;
        }

        /// <summary>
        /// Clears any pending verse lookup, so whichever of this and ShowVerseWords is called last
        /// wins.
        /// </summary>
        internal void ShowResults(string query)
        {
            _pendingSearch = true;
            _pendingVerseWords = false;
            _pendingQuery = query ?? string.Empty;
        }

        internal void ShowVerseWords()
        {
            _pendingVerseWords = true;
            _pendingSearch = false;
        }

        internal void ClosePopup() { _pendingClose = true; }

        /// <summary>
        /// Order matters: a close is applied before a new search, so a close and a search in the
        /// same frame leave the panel open. A filter change reruns the search in the current mode,
        /// and a clicked selection is applied last, so it overrides the first-result selection a
        /// rerun makes.
        /// </summary>
        internal void ApplyPending()
        {
            if (_pendingClose)
            {
                _pendingClose = false;
                _popupOpen = false;
            }
            if (_pendingSearch)
            {
                _pendingSearch = false;
                _query = (_pendingQuery ?? string.Empty).Trim();
                _verseMode = false;
                // A blank or whitespace query closes the panel instead of listing every entry.
                if (_query.Length == 0)
                {
                    _popupOpen = false;
                }
                else
                {
                    EnsureLoaded();
                    RunSearch();
                    // An ID or all-digit query keeps the panel open even with no hits, so the "no
                    // entries" status is shown; a text query with no hits leaves it closed.
                    _popupOpen = _results.Count > 0 || IdRegex.IsMatch(_query) || _query.All(char.IsDigit);
                    ResetScrolls();
                }
            }
            if (_pendingVerseWords)
            {
                _pendingVerseWords = false;
                _verseMode = true;
                EnsureLoaded();
                RunSearch();
                _popupOpen = true;
                ResetScrolls();
            }
            if (_pendingFilter != _filter)
            {
                _filter = _pendingFilter;
                _pendingRefresh = true;
            }
            if (_pendingRefresh)
            {
                _pendingRefresh = false;
                RunSearch();
                _resultsScroll = Vector2.zero;
            }
            if (_pendingSelect != null)
            {
                _selected = _pendingSelect;
                _pendingSelect = null;
                _detailScroll = Vector2.zero;
            }
        }

        private void ResetScrolls()
        {
            _resultsScroll = Vector2.zero;
            _detailScroll = Vector2.zero;
        }

        /// <summary>
        /// Loading order matters: concordance rows, then the embedded dictionary, then the optional
        /// file, so later non-empty values replace earlier ones. The derived fields are computed
        /// only after every definition is final.
        /// </summary>
        internal static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;

            try
            {
                LoadConcordance(ReadResource(ConcordanceResource));
                LoadDictionary(ReadResource(DictionaryResource));

                // A dictionary dropped next to Eternal.dll replaces/extends the embedded one,
                // so definitions can be refreshed without recompiling the mod.
                string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
                string overridePath = Path.Combine(pluginDir, "StrongsDictionary.tsv");
                // Read after the embedded dictionary, so its non-empty fields win for any number
                // both contain.
                if (File.Exists(overridePath)) LoadDictionary(File.ReadAllText(overridePath, TextEncoding.UTF8));

                LoadVerses(ReadResource(VerseResource));

                foreach (StrongsEntry entry in Entries)
                {
                    // Example: a definition ending ":-- judge, mighty, see H410" gets the gloss
                    // "judge, mighty" once the see-note is stripped and the text trimmed.
                    Match m = GlossRegex.Match(entry.Definition);
                    entry.Gloss = m.Success
                        ? SeeNoteRegex.Replace(entry.Definition.Substring(m.Index + m.Length), string.Empty).Trim()
                        : string.Empty;
                    // Lower-cased once here so the rank-4 substring test in MatchRank only has to
                    // lower-case the query.
                    entry.SearchText = (entry.Id + " " + entry.Transliteration + " " + entry.PartOfSpeech + " " +
                                        entry.Definition + " " + entry.Renderings).ToLowerInvariant();
                    entry.ListLabel = BuildLabel(entry);
                }

                Entries.Sort(delegate(StrongsEntry a, StrongsEntry b)
                {
                    // Any language other than 'G' sorts as Hebrew, ahead of Greek; within a
                    // language entries go by number, so "H2" comes before "H10".
                    int lang = (a.Language == 'G' ? 1 : 0).CompareTo(b.Language == 'G' ? 1 : 0);
                    return lang != 0 ? lang : a.Number.CompareTo(b.Number);
                });

                if (Entries.Count == 0)
                {
                    _loadError = "No Strong's data is embedded in Eternal.dll (see Eternal.csproj).";
                }
            }
            catch (Exception ex)
            {
                _loadError = "Could not load Strong's data: " + ex.Message;
                if (BrareViaPlugin.Log != null) BrareViaPlugin.Log.LogError(_loadError);
            }
        }

        /// <summary>
        /// Returns null when no resource has that name; TabLines then yields no rows, so a missing
        /// table simply leaves its data empty.
        /// </summary>
        private static string ReadResource(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) return null;
                using (StreamReader reader = new StreamReader(s, TextEncoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Example: " h0430 " gives lang 'H', number 430 and "H430". Any other shape, a number that
        /// does not fit an int, or zero returns null.
        /// </summary>
        private static string NormalizeId(string raw, out char lang, out int number)
        {
            lang = 'H';
            number = 0;
            Match m = IdRegex.Match((raw ?? string.Empty).Trim());
            if (!m.Success || !int.TryParse(m.Groups[2].Value, out number) || number <= 0) return null;
            lang = char.ToUpperInvariant(m.Groups[1].Value[0]);
            return lang + number.ToString();
        }

        /// <summary>
        /// Creates the entry on first sight of an ID, so a number found only in the dictionary
        /// still gets an entry with its other fields empty.
        /// </summary>
        private static StrongsEntry GetOrAdd(string rawId)
        {
            char lang;
            int number;
            string id = NormalizeId(rawId, out lang, out number);
            if (id == null) return null;
            StrongsEntry entry;
            if (!ById.TryGetValue(id, out entry))
            {
                entry = new StrongsEntry { Id = id, Language = lang, Number = number };
                ById[id] = entry;
                Entries.Add(entry);
            }
            return entry;
        }

        /// <summary>
        /// Splits on tabs when a line has any tab and on the fallback separator otherwise. Blank
        /// lines and lines starting with '#' are skipped, and the trailing '\r' of a CRLF line is
        /// removed.
        /// </summary>
        private static IEnumerable<string[]> TabLines(string content, char fallbackSeparator)
        {
            if (string.IsNullOrEmpty(content)) yield break;
            foreach (string raw in content.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Length == 0 || line[0] == '#') continue;
                yield return line.IndexOf('\t') >= 0 ? line.Split('\t') : line.Split(fallbackSeparator);
            }
        }

        /// <summary>
        /// Fields present in a row overwrite the entry even when empty; a non-numeric occurrence
        /// count leaves the previous value.
        /// </summary>
        private static void LoadConcordance(string content)
        {
            foreach (string[] p in TabLines(content, '|'))
            {
                StrongsEntry entry = GetOrAdd(p[0]);
                if (entry == null) continue;
                if (p.Length > 1) entry.Original = p[1].Trim();
                if (p.Length > 2) entry.Transliteration = p[2].Trim();
                if (p.Length > 3) entry.Pronunciation = p[3].Trim();
                if (p.Length > 4) entry.PartOfSpeech = p[4].Trim();
                if (p.Length > 5) entry.Definition = p[5].Trim();
                int n;
                if (p.Length > 6 && int.TryParse(p[6], out n)) entry.Occurrences = n;
                if (p.Length > 7) entry.Renderings = p[7].Trim();
            }
        }

        /// <summary>
        /// Unlike LoadConcordance, blank fields are skipped so they never erase a value loaded
        /// earlier.
        /// </summary>
        private static void LoadDictionary(string content)
        {
            foreach (string[] p in TabLines(content, '|'))
            {
                StrongsEntry entry = GetOrAdd(p[0]);
                if (entry == null) continue;
                if (p.Length > 1 && p[1].Trim().Length > 0) entry.Original = p[1].Trim();
                if (p.Length > 2 && p[2].Trim().Length > 0) entry.Transliteration = p[2].Trim();
                if (p.Length > 3 && p[3].Trim().Length > 0) entry.Pronunciation = p[3].Trim();
                if (p.Length > 4 && p[4].Trim().Length > 0) entry.PartOfSpeech = p[4].Trim();

                // Definitions can carry separators of their own, so everything after the
                // word class is the definition, not just field six.
                if (p.Length > 5)
                {
                    // Example: a pipe-split row "H1|...|...|...|noun|father|chief" gives the
                    // definition "father chief"; the separators inside it become spaces.
                    string def = string.Join(" ", p.Skip(5).ToArray()).Trim();
                    if (def.Length > 0) entry.Definition = def;
                }
            }
        }

        private static void LoadVerses(string content)
        {
            foreach (string[] p in TabLines(content, '\t'))
            {
                int book, chapter, verse;
                // Rows with fewer than four fields or non-numeric book, chapter or verse are
                // dropped; a repeated reference replaces the earlier row.
                if (p.Length < 4 || !int.TryParse(p[0], out book) || !int.TryParse(p[1], out chapter) || !int.TryParse(p[2], out verse)) continue;
                VerseIds[VerseKey(book, chapter, verse)] = p[3].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>
        /// Example: book 43, chapter 3, verse 16 gives 43003016. Keys stay distinct only while
        /// chapter and verse are below 1000.
        /// </summary>
        private static int VerseKey(int book, int chapter, int verse)
        {
            return book * 1000000 + chapter * 1000 + verse;
        }

        /// <summary>
        /// Keeps the result at most max characters: with max 34, a longer value becomes its first
        /// 33 characters, trimmed, plus an ellipsis. Null comes back as an empty string.
        /// </summary>
        private static string Clip(string value, int max)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= max) return value ?? string.Empty;
            return value.Substring(0, max - 1).TrimEnd() + "…";
        }

        /// <summary>
        /// Produces "ID  ·  original transliteration — gloss". The gloss falls back to the KJV
        /// renderings and is clipped to 34 characters; empty parts drop out, down to the bare ID.
        /// </summary>
        private static string BuildLabel(StrongsEntry e)
        {
            string word = (e.Original + " " + e.Transliteration).Trim();
            string gloss = Clip(e.Gloss.Length > 0 ? e.Gloss : e.Renderings, 34);
            string text = word.Length > 0 && gloss.Length > 0 ? word + " — " + gloss : (word.Length > 0 ? word : gloss);
            return text.Length > 0 ? e.Id + "  ·  " + text : e.Id;
        }

        /// <summary>
        /// Lower ranks sort first: 0 is an exact transliteration ignoring case, 1 and 2 are
        /// whole-word hits in the gloss and the renderings, 3 is a case-sensitive substring of the
        /// original script, and 4 is any substring of SearchText. 9 means no match.
        /// </summary>
        private static int MatchRank(StrongsEntry e, string query, string lower, Regex word)
        {
            if (e.Transliteration.Length > 0 && string.Equals(e.Transliteration, query, StringComparison.OrdinalIgnoreCase)) return 0;
            if (e.Gloss.Length > 0 && word.IsMatch(e.Gloss)) return 1;
            if (e.Renderings.Length > 0 && word.IsMatch(e.Renderings)) return 2;
            if (e.Original.Length > 0 && e.Original.IndexOf(query, StringComparison.Ordinal) >= 0) return 3;
            if (e.SearchText.IndexOf(lower, StringComparison.Ordinal) >= 0) return 4;
            return 9;
        }

        /// <summary>
        /// The language filter is applied before every branch, so an ID or number query for the
        /// other language returns nothing.
        /// </summary>
        internal List<StrongsEntry> Search(string query, char filter)
        {
            EnsureLoaded();
            string q = (query ?? string.Empty).Trim();

            IEnumerable<StrongsEntry> all = Entries;
            if (filter == 'G' || filter == 'H') all = all.Where(e => e.Language == filter);

            // An empty query lists the first 100 entries in sorted order.
            if (q.Length == 0) return all.Take(MaxResults).ToList();

            Match idMatch = IdRegex.Match(q);
            if (idMatch.Success)
            {
                // Rebuilt with int.Parse so leading zeros drop out; "g025" looks up "G25". At most
                // one entry can match.
                string id = char.ToUpperInvariant(idMatch.Groups[1].Value[0]) + int.Parse(idMatch.Groups[2].Value).ToString();
                return all.Where(e => e.Id == id).ToList();
            }
            int number;
            // A bare number returns the entries of both languages with that number, for example
            // H430 and G430, or only one when filtered. With no such entry it falls through to the
            // text search.
            if (int.TryParse(q, out number))
            {
                List<StrongsEntry> byNumber = all.Where(e => e.Number == number).ToList();
                if (byNumber.Count > 0) return byNumber;
            }

            // English search: an exact transliteration first, then whole-word matches in the
            // gloss, then the KJV renderings, then the original wording, then any text - and
            // ties go to the more common words.
            string lower = q.ToLowerInvariant();
            // Escaped so punctuation in the query is matched literally; \b makes "god" miss
            // "godly" in the gloss and rendering ranks.
            Regex word = new Regex(@"\b" + Regex.Escape(q) + @"\b", RegexOptions.IgnoreCase);
            return all.Select(e => new { Entry = e, Rank = MatchRank(e, q, lower, word) })
                      .Where(x => x.Rank < 9)
                      .OrderBy(x => x.Rank)
                      .ThenByDescending(x => x.Entry.Occurrences)
                      .ThenBy(x => x.Entry.Number)
                      .Take(MaxResults)
                      .Select(x => x.Entry)
                      .ToList();
        }

        /// <summary>
        /// Always resets the selection to the first result, or null; ApplyPending applies a pending
        /// click after this runs.
        /// </summary>
        private void RunSearch()
        {
            if (_verseMode)
            {
                SearchCurrentVerse();
                return;
            }

            _title = "STRONG'S CONCORDANCE  ·  \"" + _query + "\"";
            _results = Search(_query, _filter);
            if (_results.Count > 0)
            {
                _selected = _results[0];
                // "First" is added when the 100-result cap is reached, since more entries may have
                // matched.
                _status = (_results.Count >= MaxResults ? "First " : "") + _results.Count + " Strong's entr" + (_results.Count == 1 ? "y" : "ies") +
                          " for \"" + _query + "\" · best matches first, then the most common words.";
            }
            else
            {
                _selected = null;
                // A load error takes the place of the no-match message, so a failed load is
                // reported where results would be.
                _status = _loadError ?? ("No Strong's entries matched \"" + _query + "\".");
            }
        }

        private void SearchCurrentVerse()
        {
            _title = "STRONG'S CONCORDANCE  ·  " + (_reference.Length > 0 ? _reference : "selected verse");
            string[] ids;
            // A book of 0 means SetCurrentVerse has not supplied a verse, so only the English
            // fallback below can run.
            if (_book > 0 && VerseIds.TryGetValue(VerseKey(_book, _chapter, _verse), out ids))
            {
                List<StrongsEntry> found = new List<StrongsEntry>();
                HashSet<string> seen = new HashSet<string>();
                foreach (string rawId in ids)
                {
                    char lang;
                    int number;
                    string id = NormalizeId(rawId, out lang, out number);
                    // Each number is listed once, at its first position in the verse; numbers of
                    // the filtered-out language are skipped.
                    if (id == null || (_filter != 'A' && _filter != lang) || !seen.Add(id)) continue;
                    StrongsEntry entry;
                    // Numbers tagged in the verse but missing from the loaded tables are left out,
                    // so the count in the status can be lower than the tags.
                    if (ById.TryGetValue(id, out entry)) found.Add(entry);
                }
                _results = found;
                _selected = found.FirstOrDefault();
                _status = found.Count + " Strong's number(s) tagged in " + _reference + ", in the order they appear.";
                return;
            }

            // No tagged verse - match the English words of the text instead.
            string text = TagRegex.Replace(_verseText ?? string.Empty, string.Empty);
            if (text.Trim().Length == 0)
            {
                _results = new List<StrongsEntry>();
                _selected = null;
                _status = "No active verse to look up.";
                return;
            }
            // Splits on anything other than lower-case letters and digits and keeps distinct words
            // of four or more characters, which drops short words such as "the" and "and".
            string[] words = Regex.Split(text.ToLowerInvariant(), @"[^a-z0-9]+")
                                  .Where(t => t.Length >= 4).Distinct().ToArray();
            List<StrongsEntry> ranked = new List<StrongsEntry>();
            foreach (string w in words)
            {
                // Up to five best matches per word, kept in the order the words appear in the
                // verse, with duplicates dropped and the whole list capped at 100.
                foreach (StrongsEntry e in Search(w, _filter).Take(5))
                {
                    if (!ranked.Contains(e)) ranked.Add(e);
                }
            }
            _results = ranked.Take(MaxResults).ToList();
            _selected = _results.FirstOrDefault();
            _status = _results.Count + " match(es) by English word in " + _reference + ".";
        }

        /// <summary>
        /// The panel expects an outer layout context, because it opens with horizontal and vertical
        /// groups and never places itself.
        /// </summary>
        internal void DrawResults()
        {
            // Button handlers and public calls only set the pending fields. Those fields are
            // applied here, on a Layout event, so the results, selection and open state stay
            // fixed while an input event is still working through the same controls.
            if (Event.current.type == EventType.Layout) ApplyPending();
            if (!_popupOpen)
            {
                GUILayout.Label(string.Empty);
                return;
            }

            GUIStyle text = TextStyle ?? GUI.skin.label;
            GUIStyle muted = MutedStyle ?? GUI.skin.label;
            GUIStyle list = ListStyle ?? GUI.skin.button;
            // Built once from whichever text style is in use at the first draw and reused after
            // that.
            if (_titleStyle == null)
            {
                _titleStyle = new GUIStyle(text) { fontSize = 17, fontStyle = FontStyle.Bold, wordWrap = false };
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label(_title, _titleStyle, GUILayout.ExpandWidth(true));
            DrawFilter('A', "All", 52f);
            DrawFilter('H', "Hebrew", 74f);
            DrawFilter('G', "Greek", 66f);
            GUILayout.Space(6f);
            if (GUILayout.Button("X", GUILayout.Width(34f), GUILayout.Height(26f))) _pendingClose = true;
            GUILayout.EndHorizontal();
            GUILayout.Label(_status, muted);
            GUILayout.Space(4f);

            GUILayout.BeginHorizontal(GUILayout.ExpandHeight(true));

            GUILayout.BeginVertical(GUILayout.Width(310f));
            _resultsScroll = GUILayout.BeginScrollView(_resultsScroll, "box", GUILayout.ExpandHeight(true));
            foreach (StrongsEntry e in _results)
            {
                bool selected = _selected != null && _selected.Id == e.Id;
                // The selected row is wrapped in bold tags with an arrow, and rows are compared by
                // ID rather than by reference.
                if (GUILayout.Button(selected ? "<b>▶ " + e.ListLabel + "</b>" : e.ListLabel, list, GUILayout.ExpandWidth(true)))
                {
                    _pendingSelect = e;
                }
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();

            GUILayout.Space(8f);

            GUILayout.BeginVertical(GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
            _detailScroll = GUILayout.BeginScrollView(_detailScroll, "box", GUILayout.ExpandHeight(true));
            if (_selected != null)
            {
                StrongsEntry e = _selected;
                // Any language other than 'H' is shown as Greek.
                GUILayout.Label("<b>" + e.Id + "</b>  (" + (e.Language == 'H' ? "Hebrew" : "Greek") + ")", text);
                DrawField("Original", e.Original, text);
                DrawField("Transliteration", e.Transliteration, text);
                DrawField("Pronunciation", e.Pronunciation, text);
                DrawField("Part of speech", e.PartOfSpeech, text);
                // Shown only when the concordance supplied a positive count.
                if (e.Occurrences > 0) DrawField("Tagged in the KJV", e.Occurrences + " time(s)", text);
                DrawField("KJV renderings", e.Renderings, text);
                GUILayout.Space(6f);
                if (!string.IsNullOrEmpty(e.Definition))
                    DrawField("Definition", e.Definition, text);
                else
                    GUILayout.Label("No dictionary definition is installed for this number.", muted);
                DrawSeeAlso(e, muted, list);
            }
            else
            {
                GUILayout.Label(_loadError ?? "No entry selected.", muted);
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();

            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Each "see" reference in the definition becomes a clickable link: "H0430" resolves to
        /// entry "H430". References that are not loaded, the entry itself and repeats are dropped,
        /// and at most 8 links are shown.
        /// </summary>
        private void DrawSeeAlso(StrongsEntry e, GUIStyle muted, GUIStyle list)
        {
            List<StrongsEntry> related = new List<StrongsEntry>();
            foreach (Match m in SeeRegex.Matches(e.Definition ?? string.Empty))
            {
                StrongsEntry other;
                if (ById.TryGetValue(m.Groups[1].Value + int.Parse(m.Groups[2].Value), out other) && other != e && !related.Contains(other))
                    related.Add(other);
            }
            if (related.Count == 0) return;
            GUILayout.Space(6f);
            GUILayout.Label("See also", muted);
            foreach (StrongsEntry r in related.Take(8))
            {
                if (GUILayout.Button("→ " + r.ListLabel, list, GUILayout.ExpandWidth(true))) _pendingSelect = r;
            }
        }

        /// <summary>
        /// A toggle drawn as a button. Clicking the active filter changes nothing, and clicking
        /// another one only queues it for ApplyPending.
        /// </summary>
        private void DrawFilter(char value, string label, float width)
        {
            if (GUILayout.Toggle(_filter == value, label, "Button", GUILayout.Width(width), GUILayout.Height(26f)) && _filter != value)
                _pendingFilter = value;
        }

        /// <summary>
        /// Empty or null values draw nothing, so entries with missing columns show only the fields
        /// they have.
        /// </summary>
        private static void DrawField(string name, string value, GUIStyle style)
        {
            if (string.IsNullOrEmpty(value)) return;
            GUILayout.Label("<b>" + name + ":</b> " + value, style);
        }
    }

    /// <summary>
    /// One Strong's number, combining the concordance, dictionary and verse data. Gloss, SearchText
    /// and ListLabel are derived by EnsureLoaded and stay empty until it finishes.
    /// </summary>
    internal sealed class StrongsEntry
    {
        /// <summary>
        /// Normalized form such as "H430"; it is the key into ById.
        /// </summary>
        public string Id;
        /// <summary>
        /// 'H' or 'G', taken from the normalized ID.
        /// </summary>
        public char Language;
        public int Number;
        /// <summary>
        /// KJV tag count from the concordance. It breaks rank ties in Search, so more frequent
        /// words come first.
        /// </summary>
        public int Occurrences;
        public string Original = string.Empty;
        public string Transliteration = string.Empty;
        public string Pronunciation = string.Empty;
        public string PartOfSpeech = string.Empty;
        public string Definition = string.Empty;
        public string Gloss = string.Empty;
        public string Renderings = string.Empty;
        public string SearchText = string.Empty;
        public string ListLabel = string.Empty;
    }
}
