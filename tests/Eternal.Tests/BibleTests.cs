using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace Eternal.Tests
{
    // The Bible reader (opened by using the book) and the Strong's concordance it carries.
    public class BibleTests
    {
        static readonly Type Reader = AccessTools.TypeByName("BrareVia.BibleReaderUI");
        static readonly Type Strongs = AccessTools.TypeByName("BrareVia.StrongsConcordanceSearch");

        static T Get<T>(string field) { return Traverse.Create(Reader).Field(field).GetValue<T>(); }
        static void Call(string method, params object[] args) { Traverse.Create(Reader).Method(method, args).GetValue(); }
        static IList Verses() { return Get<IList>("_verses"); }
        static string VerseText(int number)
        {
            foreach (object v in Verses()) if (Traverse.Create(v).Field("Number").GetValue<int>() == number) return Traverse.Create(v).Field("Text").GetValue<string>();
            return null;
        }
        static string Place() { return Get<int>("_book") + ":" + Get<int>("_chapter") + ":" + Get<int>("_targetVerse"); }

        static void OpenWithBook()
        {
            Mod.Start();
            Player player = Player.m_localPlayer;
            var book = new ItemDrop.ItemData();
            book.m_shared.m_name = "Eternal Bible";
            player.GetInventory().AddItem(book);
            player.m_customData["eternal_bible_bookmark"] = "John|3|16";
            // As when this character has just been loaded: its first open goes to its saved place.
            Traverse.Create(Reader).Field("_storeOwner").SetValue(null);
            player.UseItem(null, book, true);
            Assert.False(player.IsItemEquiped(book));   // the mod took the use; the game's own did not run
            player.GetInventory().RemoveItem(book);
        }

        /// <summary>Escape closes the reader; alone in the world, the game was paused while it was open.</summary>
        static void CloseWithEscape()
        {
            Example.Program.Run(1);
            Assert.True(Game.IsPaused());
            UnityEngine.Input.SetKey(UnityEngine.KeyCode.Escape, true);
            Example.Program.Run(2);
            UnityEngine.Input.SetKey(UnityEngine.KeyCode.Escape, false);
            Assert.False(Get<bool>("_open"));
            Assert.False(Game.IsPaused());
        }

        [Fact]
        public void UsingTheBookOpensTheFullTextAtTheSavedPlace()
        {
            OpenWithBook();
            Assert.True(Get<bool>("_open"));
            Assert.True(Get<bool>("_loaded"));
            var chapters = Get<IDictionary>("Chapters");
            Assert.Equal(1189, chapters.Count);
            Assert.Equal(31102, chapters.Values.Cast<IList>().Sum(l => l.Count));
            // John 3: 36 verses, the reader at verse 16.
            Assert.Equal("42:3:16", Place());
            Assert.Equal(36, Verses().Count);
            Assert.StartsWith("For God so loved the world", VerseText(16));
            CloseWithEscape();
        }

        [Fact]
        public void ReferencesNavigationAndSearch()
        {
            OpenWithBook();
            Call("GoToReference", "Psalm 23:4");
            Assert.Equal("18:23:4", Place());
            Assert.Equal(6, Verses().Count);
            // An unknown book, a chapter past the book's end and a malformed line leave the place as it was.
            foreach (string bad in new[] { "Hezekiah 3", "John 22", "John", "" })
            {
                Call("GoToReference", bad);
                Assert.Equal("18:23:4", Place());
            }
            // A verse past the chapter's end is kept inside it.
            Call("GoToReference", "1 John 3:99");
            Assert.Equal("61:3:24", Place());
            // Chapters run on across books and stop at both ends of the Bible.
            Call("GoToReference", "Malachi 4");
            Call("MoveChapter", 1);
            Assert.Equal("39:1:1", Place());
            Call("MoveChapter", -1);
            Assert.Equal("38:4:1", Place());
            Call("GoToReference", "Genesis 1:5");
            Call("MoveChapter", -1);
            Assert.Equal("0:1:1", Place());
            Call("GoToReference", "Revelation 22");
            Call("MoveChapter", 1);
            Assert.Equal("65:22:1", Place());
            // Search: case-insensitive, canonical order, capped at 100; nothing for an empty query.
            Call("SearchScripture", "only begotten son");
            var hits = Get<IList>("SearchHits");
            Assert.Equal(5, hits.Count);
            Assert.Equal(42, Traverse.Create(hits[0]).Field("BookIndex").GetValue<int>());
            Call("SearchScripture", "the");
            Assert.Equal(100, Get<IList>("SearchHits").Count);
            Call("SearchScripture", "  ");
            Assert.Empty(Get<IList>("SearchHits"));
            CloseWithEscape();
        }

        static string[] Ids(IEnumerable entries) { return entries.Cast<object>().Select(e => Traverse.Create(e).Field("Id").GetValue<string>()).ToArray(); }

        [Fact]
        public void StrongsConcordanceFindsWordsNumbersTransliterationsAndVerseNumbers()
        {
            OpenWithBook();
            object con = Traverse.Create(Reader).Field("Concordance").GetValue();
            Traverse results = Traverse.Create(con).Field("_results");
            Func<string, string> selected = field => Traverse.Create(Traverse.Create(con).Field("_selected").GetValue()).Field(field).GetValue<string>();
            // As the reader's "Search Scripture & Strong's" button, then a frame for the popup.
            Func<string, string[]> show = q =>
            {
                Call("SearchScripture", q);
                Traverse.Create(con).Method("ShowResults", q).GetValue();
                Example.Program.Run(1);
                Assert.True(Traverse.Create(con).Field("_popupOpen").GetValue<bool>());
                return Ids(results.GetValue<IList>());
            };
            string[] grace = show("grace");
            Assert.Equal("G5485", grace[0]);   // whole word in the gloss, the most common first
            Assert.Contains("H2580", grace);
            Assert.StartsWith("grace (106x), Grace (23x), favour (6x)", selected("Renderings"));
            Assert.Equal(new[] { "G5485" }, show("g05485"));
            Assert.Contains("grace(", selected("Gloss"));
            Assert.Equal("H2580", show("chên")[0]);
            Assert.StartsWith("grace (37x)", selected("Renderings"));
            // "Verse Words": John 1:17's numbers in order, each once.
            Call("GoToReference", "John 1:17");
            Example.Program.Run(1);
            Traverse.Create(con).Method("ShowVerseWords").GetValue();
            Example.Program.Run(1);
            Assert.Equal(new[] { "G3754", "G3551", "G1325", "G1223", "G3475", "G5485", "G2532", "G225", "G1096", "G2424", "G5547" }, Ids(results.GetValue<IList>()));
            // An ID query is one entry or none; a bare number is that number in both languages; a filter keeps one.
            Func<string, char, string[]> search = (q, f) => Ids((IEnumerable)Traverse.Create(con).Method("Search", q, f).GetValue());
            Assert.Equal(new[] { "H430", "G430" }, search("430", 'A'));
            Assert.Empty(search("H9999", 'A'));
            Assert.Equal(new[] { "G430" }, search("430", 'G'));
            Assert.Empty(search("zzzqqq", 'A'));
            // The dictionary's gloss follows ":--".
            object h430 = Traverse.Create(Strongs).Field("ById").GetValue<IDictionary>()["H430"];
            Assert.StartsWith("angels, X exceeding", Traverse.Create(h430).Field("Gloss").GetValue<string>());
            // The first Escape closes only the popup.
            UnityEngine.Input.SetKey(UnityEngine.KeyCode.Escape, true);
            Example.Program.Run(2);
            UnityEngine.Input.SetKey(UnityEngine.KeyCode.Escape, false);
            Assert.False(Traverse.Create(con).Field("_popupOpen").GetValue<bool>());
            CloseWithEscape();
        }
    }
}
