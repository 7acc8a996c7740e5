/*
 * Odin's dialogue comes from here: a greeting and titled topics of questions and answers, parsed
 * from a plain-text file beside the other Eternal files, or from an inheritor's text while a
 * Succession is active. Load keeps the parsed lists until the file's last write time changes, and
 * first adds the Angelic relics topic to any file that lacks it. Parse rebuilds the shared
 * Greeting and Topics fields in place, and Default is used when the file is missing or cannot be
 * read. Enchantments builds a separate topic each time it is called, filling current settings,
 * prices and gates into each answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace BrareVia
{
    // Odin's lines: a greeting, and topics of questions with his answers. They live in
    // Eternal_odin.txt and are read again whenever that file changes.
    internal static class OdinLines
    {
        /// <summary>
        /// One titled group of question and answer pairs, kept in the order they were read.
        /// </summary>
        internal sealed class Topic { public string Title; public List<(string q,string a)> Items = new List<(string q,string a)>(); }

        /// <summary>
        /// Raw greeting text, which may still hold `{player}`. Callers run it through Fill before
        /// showing it.
        /// </summary>
        internal static string Greeting = "";
        /// <summary>
        /// Parse clears and refills this same list rather than replacing it, so any reference to it
        /// held elsewhere sees the new contents.
        /// </summary>
        internal static readonly List<Topic> Topics = new List<Topic>();
        /// <summary>
        /// UTC write time of the file when it was last parsed. The default value forces the next
        /// Load to read the file again.
        /// </summary>
        static DateTime _read;
        /// <summary>
        /// True while Topics and Greeting hold the Succession text, not the file's.
        /// </summary>
        static bool _succLoaded;

        internal static string FilePath
        {
            // Built from EternalPaths.Dir on every access, so it follows any change to that
            // directory.
            get { return Path.Combine(EternalPaths.Dir, "Eternal_odin.txt"); }
        }

        internal static void Ensure()
        {
            // Creates the file with Default only when it does not exist yet, so edits are kept.
            // Write errors are swallowed, and Load still falls back to Default.
            try { if (!File.Exists(FilePath)) File.WriteAllText(FilePath, Default, Encoding.UTF8); } catch { }
            Load();
        }

        internal static void Load()
        {
            // Under a Succession the inheritor speaks in their own words; if those cannot
            // be read, the file is used instead.
            if (Succession.Active)
            {
                // Succession text is parsed once and kept until the Succession ends. File changes
                // are ignored meanwhile.
                if (_succLoaded) return;
                // Clearing _read means that once the Succession ends, the file is read again even
                // if it has not changed. If this throws, control falls through to the file branch.
                try { Parse(Succession.OdinText()); _succLoaded = true; _read = default; return; } catch { }
            }
            if (_succLoaded) { _succLoaded = false; _read = default(DateTime); Topics.Clear(); }
            try
            {
                // A missing file gets DateTime.MinValue, so it compares equal to nothing real.
                var t = File.Exists(FilePath) ? File.GetLastWriteTimeUtc(FilePath) : DateTime.MinValue;
                // Skips only when the write time is unchanged and something was parsed. A file
                // that yields no topics is re-read on every call.
                if (t == _read && Topics.Count > 0) return;
                var text = File.Exists(FilePath) ? File.ReadAllText(FilePath, Encoding.UTF8) : Default;
                // Case-insensitive search for the topic's title line. An edited file without it
                // gets the Angelic topic appended after a blank line.
                if (text.IndexOf("[The Angelic relics]", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    text = text.TrimEnd() + "\n\n" + AngelicLoreTopic + "\n";
                    // Saving back changes the file's write time. That is why _read is taken again
                    // below and not from `t`; otherwise the next Load would treat its own write as
                    // an edit.
                    if (File.Exists(FilePath)) File.WriteAllText(FilePath, text, Encoding.UTF8);
                }
                // With no file on disk, `t` is MinValue and Default is parsed. Topics then has
                // items, so later calls skip until the file appears.
                _read = File.Exists(FilePath) ? File.GetLastWriteTimeUtc(FilePath) : t;
                Parse(text);
            }
            catch { Parse(Default); }
        }

        // The enchantments Odin offers, with the current settings filled into his answers.
        // An answer whose text cannot be built is left out.
        internal static Topic Enchantments()
        {
            // Built fresh on every call and not added to Topics, so answers show settings as they
            // are now. Each answer goes through L, which drops only that answer if it throws.
            var t = new Topic { Title = "Enchantments" };
            L(t, "What can you enchant?", ()
                => "Seven things, one of each at a time: your helmet, to sense the Corrupted "
                   + "Stones of Sveigðir; your cape, with the Raven Stone, to fly; your weapon, "
                   + "with the Thrúðr Stone, to strike with lightning; your greaves, with the "
                   + "Bifröst Stone, to cross the world in a step; your breastplate, with the "
                   + "Valkyrie Stone, to gather the souls of what you kill; your belt or utility "
                   + "item, with the Norn Stone, to turn a death back; and your shield, with the "
                   + "Loki Stone, to bend your blows to a creature's weakness. Wear or hold what "
                   + "you want enchanted and ask me. If you enchant a new piece, my mark leaves the "
                   + "old one." + Waiting());
            L(t, "The helmet: sensing the stones", ()
                => (StoneSense.PriceText() == "free" ? "Freely" : "For " + StoneSense.PriceText())
                   + " I enchant the helmet you wear. While you wear it, the nearest Corrupted Stones of "
                   + "Sveigðir within " + $"{StoneSense.SenseDistance.Value:0}" + " m "
                   + "show on your compass, with how far they are."
                   + (CorruptedStones.MapCircles.Value && StoneMapCircles.NeedsHelmet
                     ? " Only then do their circles of runes show on your map and minimap: from "
                       + $"{CorruptedStones.MapRevealDistance.Value:0}" + " m before a circle's edge "
                       + "they appear, and they narrow as you draw near. Without the enchanted helmet "
                       + "the map shows nothing of them."
                     : "")
                   + " The Wishbone does not sense them.");
            L(t, "The Raven Stone: flight", ()
                => "For " + Flight.PriceText() + " I enchant your cape. Jump, then jump again in the "
                   + "air, and you fly. Hold Jump to rise, Crouch to sink, Run to go faster. "
                   + "Flying tires you (" + $"{Flight.StaminaPerSecond.Value:0.#}" + " stamina a second); "
                   + "when you are spent you sink gently to the ground, and landing never hurts. "
                   + "You cannot rise more than " + $"{Flight.MaxHeight.Value:0}" + " m above the land "
                   + "or the sea, and the Raven Stone sleeps in the BrareVia, under the earth, "
                   + "and in the storm of awakened stones.");
            // Null checks treat an unbound DamageType or Scaling as off. A type of "Strongest"
            // reads as plain "damage". With scaling, the cap shown is Bonus × 1.5, e.g. a Bonus of
            // 20 shows "up to 30".
            L(t, "The Thrúðr Stone: lightning", ()
                => "For " + ThrudrStone.PriceText() + " I enchant the weapon in your hand: it strikes "
                   + "with " + $"{ThrudrStone.Damage():0}" + " more "
                   + (ThrudrStone.DamageType != null && ThrudrStone.DamageType.Value == "Strongest"
                     ? "damage" : "lightning damage")
                   + (ThrudrStone.Scaling != null && ThrudrStone.Scaling.Value
                     ? " for you now. It grows as you grow in power, up to "
                       + $"{ThrudrStone.Bonus.Value * 1.5f:0}"
                     : "")
                   + ", and lightning crawls along it while you hold it. Others see it too. It counts "
                   + "only in your own hand.");
            // Any ClickMode other than "Click" adds a modifier: "CtrlClick" names Ctrl, and every
            // other value names Alt.
            L(t, "The Bifröst Stone: travel", ()
                => "For " + BifrostStone.PriceText() + " I enchant your greaves. While you wear them, "
                   + "open the map and click where you want to be, and you are there. A click on a "
                   + "portal or one of your marks still does what it always did. " + "It cannot reach "
                   + "out of the BrareVia or from under the earth."
                   + (BifrostStone.ClickMode != null && BifrostStone.ClickMode.Value != "Click"
                     ? " In your world it needs "
                       + (BifrostStone.ClickMode.Value == "CtrlClick" ? "Ctrl" : "Alt")
                       + " held as you click." : ""));
            // The stamina-loss sentence is left out when StaminaLoss is 0 or less.
            L(t, "The Valkyrie Stone: souls", ()
                => "For " + ValkyrieStone.PriceText() + " I enchant your breastplate. While you wear "
                   + "it, every creature you kill gives you a soul (" + $"{ValkyrieStone.PerBoss.Value}"
                   + " for a boss), up to " + $"{ValkyrieStone.MaxSouls.Value}" + "; "
                   + "you see them on your screen and they stay with you. Press "
                   + ValkyrieStone.SpendKey.Value + " to spend " + $"{ValkyrieStone.SpendCost.Value}"
                   + " of them: you are healed by " + $"{ValkyrieStone.SpendHeal.Value:0}" + "% and "
                   + "your stamina is refilled by " + $"{ValkyrieStone.SpendStamina.Value:0}" + "%. "
                   + (ValkyrieStone.StaminaLoss.Value > 0f
                     ? "The stone has its price: you tire sooner, with "
                       + $"{ValkyrieStone.StaminaLoss.Value:0.#}" + "% less stamina while you wear it."
                     : ""));
            // Cooldown is divided by 60 for display, e.g. 300 shows as "5 minutes" and 90 as "1.5
            // minutes". The once-per-dungeon sentence appears only when that option is set.
            L(t, "The Norn Stone: a death turned back", ()
                => "For " + NornStone.PriceText() + " I enchant the belt or utility item you wear. "
                   + "While you wear it, time keeps your last " + $"{NornStone.Back.Value:0}"
                   + " seconds. " + "When a blow would kill you, time loops: you stand where you stood "
                   + "then, with the health and stamina you had then (at least "
                   + $"{NornStone.MinHealth.Value:0}" + "% of your health), " + "what is round you is "
                   + "thrown back, and nothing can hurt you for " + $"{NornStone.Guard.Value:0}"
                   + " seconds. " + "Then the stone rests for " + $"{NornStone.Cooldown.Value / 60f:0.#}"
                   + " minutes. "
                   + (NornStone.OncePerDungeon.Value ? "In an Endless Dungeon it saves you once in a run. " : "")
                   + "It undoes only your place and your body: lost items, broken gear and fallen "
                   + "creatures stay as they are.");
            // The Coins fee is named only when Fee is above 0. Give and Get are shown as their
            // plain numbers.
            L(t, "The Loki Stone: weakness and trade", ()
                => "For " + LokiStone.PriceText() + " I enchant the shield you hold. While you wear "
                   + "it, your blows turn into the kind of damage the creature is weakest to: "
                   + $"{LokiStone.BendPercent.Value:0}" + "% of each blow bends to fire against the "
                   + "draugr, frost against the trolls, and so on; a creature with no weakness takes "
                   + "the blow as it is. " + "It is also how I trade: wearing that shield, give me "
                   + LokiStone.Give.Value.ToString() + " of a material and I give you "
                   + LokiStone.Get.Value.ToString() + " of another of its own kind"
                   + (LokiStone.Fee.Value > 0 ? string.Format(", for {0} Coins", LokiStone.Fee.Value) : "")
                   + ". I never trade a material for one of a later tier.");
            L(t, "How can I find the Corrupted Stones from afar?", ()
                => StoneMapCircles.FindText());
            L(t, "How do the Corrupted Stones work?", ()
                => "Walk up to one (within " + $"{CorruptedStones.WakeDistance.Value:0.#}" + " m) and it "
                   + "awakens by itself; there is nothing to press. For " + $"{CorruptedStones.WaveMinutes.Value:0.#}"
                   + " minutes it sends a wave of that land's creatures every " + $"{CorruptedStones.WaveSeconds.Value:0}"
                   + " seconds, " + "and " + $"{CorruptedStones.EliteCount.Value}" + " elites at moments you cannot foresee. "
                   + CorruptedStones.WinRuleText() + " Then it bursts apart, leaves gear made for you, "
                   + "and another rises far away. " + "If nobody still alive stands within "
                   + $"{CorruptedStones.FailDistance.Value:0}" + " m of it for ten seconds, the creatures vanish and the "
                   + "stone waits for you to try again.");
            // Under a Succession the inheritor speaks, so Thrúðr is named through Thor, not as
            // Odin's own granddaughter.
            L(t, "Why is it called the Thrúðr Stone?", ()
                => Succession.Active
                    ? "Thrúðr is Thor's daughter, Odin's granddaughter, and her name means strength. "
                      + "The stone carries her name and the lightning of her father."
                    : "Thrúðr is my granddaughter, and her name means strength. "
                      + "The stone carries her name and the lightning of her father.");
            return t;
        }

        /// <summary>
        /// The answer delegate runs right away, inside the try. If building the text throws, that
        /// question is skipped and the rest of the topic is kept.
        /// </summary>
        static void L(Topic t, string q, Func<string> a) { try { t.Items.Add((q, a())); } catch { } }

        // What he adds while there is still an enchantment the character has not earned.
        internal static string Waiting()
        {
            // Each stone's gate is passed to StoneSense.Waiting. A non-empty result is the name
            // put before "has fallen", and means that stone is not yet earned.
            var w = new List<string>();
            string a;
            if ((a = StoneSense.Waiting(StoneSense.Gate.Value)).Length > 0) w.Add("The helmet".ToString() + " waits until " + a + " has fallen");
            if ((a = StoneSense.Waiting(Flight.Gate.Value)).Length > 0) w.Add("the Raven Stone".ToString() + " waits until " + a + " has fallen");
            if ((a = StoneSense.Waiting(ThrudrStone.Gate.Value)).Length > 0) w.Add("the Thrúðr Stone".ToString() + " waits until " + a + " has fallen");
            if ((a = StoneSense.Waiting(BifrostStone.Gate.Value)).Length > 0) w.Add("the Bifröst Stone".ToString() + " waits until " + a + " has fallen");
            if ((a = StoneSense.Waiting(ValkyrieStone.Gate.Value)).Length > 0) w.Add("the Valkyrie Stone".ToString() + " waits until " + a + " has fallen");
            if ((a = StoneSense.Waiting(NornStone.Gate.Value)).Length > 0) w.Add("the Norn Stone".ToString() + " waits until " + a + " has fallen");
            if ((a = StoneSense.Waiting(LokiStone.Gate.Value)).Length > 0) w.Add("the Loki Stone".ToString() + " waits until " + a + " has fallen");
            // Returns "" when nothing is waiting, so the first answer in Enchantments ends
            // unchanged.
            if (w.Count == 0) return "";
            // Entries are joined with "; ". Only "The helmet" starts with a capital, so the first
            // letter is raised. E.g. if only the Raven and Norn stones wait, the text reads "The
            // Raven Stone waits until … has fallen; the Norn Stone waits until … has fallen."
            var s = string.Join("; ", w.ToArray()) + ".";
            // The leading blank line sets the note off as its own paragraph after the first
            // Enchantments answer.
            return "\n\nNot all of it is yours yet. " + char.ToUpper(s[0]) + s.Substring(1);
        }

        // Puts the local player's name in for `{player}`.
        internal static string Fill(string s)
        {
            // Null or empty input gives "", never null.
            if (string.IsNullOrEmpty(s)) return "";
            // Without a local player, e.g. on the main menu, "wanderer" is used. Every `{player}`
            // in the text is replaced.
            var name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "wanderer";
            return s.Replace("{player}", name);
        }

        /// <summary>
        /// Reads the line format that Default's header describes. Lines are trimmed first, and the
        /// prefix checks run in a fixed order: comment, greeting, [title], Q:, A:, then plain
        /// lines.
        /// </summary>
        static void Parse(string text)
        {
            // Starts from empty, so a text with no GREETING: line leaves Greeting as "".
            Topics.Clear(); Greeting = "";
            Topic cur = null; string q = null; var ans = new StringBuilder();
            // Saves the pending question under the current topic, then always resets it. A
            // question before any [Title] line is therefore dropped, as is answer text gathered
            // with no question.
            void Flush() { if (cur != null && q != null) cur.Items.Add((q, ans.ToString().Trim())); q = null; ans.Clear(); }
            bool inGreeting = false;
            // Removing '\r' lets files saved with Windows line endings parse the same way.
            foreach (var raw in text.Replace("\r", "").Split('\n'))
            {
                var l = raw.Trim();
                // Checked after trimming, so indented lines starting with # are skipped too, even
                // in the middle of an answer.
                if (l.StartsWith("#")) continue;
                // Takes the text after the 9-character prefix. The lines that follow belong to the
                // greeting until a title or Q: line.
                if (l.StartsWith("GREETING:", StringComparison.OrdinalIgnoreCase))
                { Flush(); Greeting = l.Substring(9).Trim(); inGreeting = true; continue; }
                // Any trimmed line wrapped in brackets starts a new topic, e.g. "[ The gods ]"
                // becomes "The gods". Later questions belong to it.
                if (l.StartsWith("[") && l.EndsWith("]"))
                { Flush(); inGreeting = false; cur = new Topic { Title = l.Substring(1, l.Length - 2).Trim() }; Topics.Add(cur); continue; }
                // A new question closes the previous one. Its answer is whatever A: and following
                // lines supply.
                if (l.StartsWith("Q:", StringComparison.OrdinalIgnoreCase))
                { Flush(); inGreeting = false; q = l.Substring(2).Trim(); continue; }
                // The A: text is appended to the answer now being gathered. This check comes
                // before the greeting check, so an A: line never extends the greeting.
                if (l.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                { ans.Append(l.Substring(2).Trim()); continue; }
                // Greeting continuation: a blank line adds "\n", and other lines are joined with a
                // space. Blank lines after the greeting therefore end up in it until the next
                // title or Q: line.
                if (inGreeting) { Greeting += l.Length == 0 ? "\n" : " " + l; continue; }
                // Plain lines outside any question are ignored.
                if (q == null) continue;
                // A blank line inside an answer becomes a paragraph break "\n\n", but only once
                // the answer has text. Trailing breaks are trimmed at Flush.
                if (l.Length == 0) { if (ans.Length > 0) ans.Append("\n\n"); }
                else ans.Append(ans.Length > 0 && ans[ans.Length - 1] != '\n' ? " " + l : l);
            }
            // Saves the last question, which no later Q: or title line would close.
            Flush();
        }

        /// <summary>
        /// Part of Default, and also appended by Load to existing files whose text lacks its title
        /// line.
        /// </summary>
        private const string AngelicLoreTopic =
            "[The Angelic relics]\n"
            + "Q: What are these Angelic weapons and armor?\n"
            + "A: They are not forged beneath any sun I know, nor shaped by the hands of the dwarves. "
            + "Their making belongs to a place beyond time, beyond the turning of the seasons and the "
            + "count of the Nine Worlds. Somehow, pieces of that far place have crossed into our world. "
            + "I cannot tell whether they were cast out, lost, or sent here. I know only that they do not "
            + "belong to any age that has passed or any age yet to come.\n\n"
            + "Q: Where did the Angelic gear come from?\n"
            + "A: Beyond the roots of Yggdrasil there are mysteries even my ravens cannot bring me. "
            + "This gear bears the silence of that country. It may have travelled through a wound in "
            + "the weave of fate, or followed a road that exists only when no time is passing. Do not "
            + "mistake my words for certainty, warrior. I have watched the worlds since their first "
            + "dawn, and even I cannot name the hand that brought these relics here.\n\n"
            + "Q: Why have the Angelic relics appeared in this world?\n"
            + "A: Perhaps they seek a bearer. Perhaps their arrival is an accident older than the "
            + "stars. The Norns cannot show me their beginning, and I will not pretend to know their "
            + "end. Treat each piece with reverence. Its power was made beyond the reach of ordinary "
            + "craft, and its presence here may yet change the fate of this land.\n\n"
            + "Q: Can you enchant or alter Angelic equipment?\n"
            + "A: No. The blessing within an Angelic relic is already bound to it. I may teach you of "
            + "the stones, but I will not lay another enchantment upon such a piece, nor unmake the "
            + "power it carries. What came from beyond time must keep the mark of its own making.";

        /// <summary>
        /// Written to a new file by Ensure and parsed whenever reading fails. Its # lines explain
        /// the format to anyone editing the file, and Parse skips them.
        /// </summary>
        private const string Default =
@"# Odin's words. Edit freely: this file is read again when it changes.
# GREETING: his first words ({player} = the player's name).  [Title] = a topic.  Q: a question.  A: his answer (may continue on the next lines).
GREETING: Hail, {player}. You walk where the old world ended and a new one began. I have watched the north for a long age. Ask, and I will tell you how the Norse came to this place.

[Before the world]
Q: How did everything begin?
A: Before there was earth or sky there was Ginnungagap, the great yawning void. Fire lay to the south in Muspelheim, ice to the north in Niflheim. Where they met, the frost melted and a giant named Ymir took shape, and with him the cow Audhumla, whose milk fed him.

Q: Where did I come from?
A: Audhumla licked the salt ice until a man appeared: Buri. His grandsons were my brothers Vili and Ve and I. We killed Ymir and made the world from him: earth from his flesh, seas from his blood, mountains from his bones, the sky from his skull.

Q: What are the nine worlds?
A: Yggdrasil, the great ash tree, holds them: Asgard of the Aesir, Vanaheim of the Vanir, Alfheim, Midgard where men live, Jotunheim of the giants, Svartalfheim, Niflheim, Muspelheim and Helheim. Some tellers count other names, but the tree holds them all together.

[The gods]
Q: Who are the Aesir and the Vanir?
A: Two families of gods. The Aesir are warriors and rulers: myself, Thor, Tyr, Baldr. The Vanir keep fertility and the harvest: Njord, Freyr, Freyja. We fought a long war, tired of it, and ended it with a truce and an exchange of hostages. Our peoples have been one house since.

Q: Why do you have only one eye?
A: I gave the other to Mimir's well for a drink of its wisdom. I hung nine nights on Yggdrasil, pierced by my own spear, to win the runes. Wisdom is never free, {player}.

Q: What is Valhalla?
A: My hall in Asgard. The Valkyries carry the bravest of the slain there. They feast and fight each day and heal by evening, and they wait for Ragnarok, when they will stand beside me against the wolf and the giants.

[The Viking Age]
Q: When did the Viking Age begin?
A: Men date it to the raid on the monastery of Lindisfarne in the year 793. Long before that, northern farmers had been trading, fishing and fighting along every coast. The longship made the sea a road instead of a wall.

Q: Why did the Norse leave their homes?
A: Many reasons. Good land was scarce, kings were growing strong and the proud would not kneel to them, and silver could be won across the water. Some sailed to raid, many to trade, and many to settle in Britain, Ireland, Normandy, and the lands of the Rus.

Q: How did the Norse govern themselves?
A: By the Thing, an assembly of free men who judged disputes and made law. The Althing in Iceland, founded about 930, is the most famous. Even a jarl or a king was bound by the Thing's judgment.

Q: How far did they go?
A: Constantinople, where Norse warriors guarded the emperor. Down the rivers of the east. West to Iceland and Greenland, and about the year 1000 Leif Erikson reached a shore he called Vinland, across the western sea.

[The end of the old age]
Q: Why did the Viking Age fade?
A: Kings grew strong and the Norse lands became Christian kingdoms, with a church, laws and taxes of their own. Many scholars end the age in 1066, when Harald Hardrada fell at Stamford Bridge. The old ways did not vanish in a day, but they passed into story.

Q: What became of the old gods?
A: Men stopped making offerings, but they did not stop telling the tales. The poets of Iceland wrote them down, so that even forgotten gods might be remembered. A god lives as long as he is spoken of.

[The tenth world]
Q: What is this place?
A: A tenth world, set apart from the nine, made for the warriors who fell and for those not yet ready to rest. The Valkyries bring them here. The land is harsh and the beasts are old and angry.

Q: Why were you sent here?
A: The Forsaken, ancient powers of this land, grew strong and cruel. Those who are brought here can lift the trophies from their fallen and carry the weight of that old war. If you grow strong enough, the land will be a little safer for the next to arrive.

Q: What should I do?
A: Hunt, build, learn, and do not waste your death. Face each Forsaken in its time, with preparation rather than pride. The old tales say courage is good, but a well-forged axe is better.

" + AngelicLoreTopic + @"
";
    }
}
