/*
 * Loads Thor's dialogue (a name, a greeting and topics of question and answer pairs) from a text
 * file, and creates or updates that file first. Load calls Ensure, which moves the player's own
 * topics over from the Odin file, writes Default when no file exists, replaces a file that exactly
 * matches one of the listed built-in texts, and rewrites a set of known sentences. Load then
 * parses the file only when its write time or the Succession state has changed. NoOdin rewrites
 * sentences about Odin in memory, and Parse refills the shared static Name, Greeting and Topics.
 * MergeDefaults then adds every built-in topic and question the file lacks. Fill swaps {…}
 * placeholders for values from the stone settings, because the parsed lines still hold them raw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BrareVia
{
    // Thor speaks from a file (Eternal_thor.txt), hot-loaded on every
    // conversation. Edit it in Notepad and the next "talk to Thor" reads it.
    internal static class ThorLines
    {
        /// <summary>
        /// The last-write time (UTC) of the lines file when it was last parsed. Load skips parsing
        /// while the file's time still equals this value. Load resets it to default(DateTime) to
        /// force the next read.
        /// </summary>
        private static DateTime _read;
        /// <summary>
        /// The value of Succession.Active seen at the last Load. When it changes, the cached read
        /// is dropped, because Parse transforms the text differently while Succession is active.
        /// </summary>
        private static bool _wasHeir;

        /// <summary>
        /// The built-in lines. Ensure writes this text when no file exists. Load parses it when the
        /// file can't be read. MergeDefaults parses it as the source of topics and questions that
        /// must be present. Placeholders in braces stay in the text and are only replaced by Fill.
        /// </summary>
        internal const string Default =
            "# Eternal - Thor's lines.\n" +
            "# Edit this file freely: the game reads it again the next time you talk to him (no need to rebuild or restart).\n" +
            "# NAME:      the name shown over him and in his window\n" +
            "# GREETING:  what he says when you start talking (it may go on over the next lines)\n" +
            "# [Topic]    starts a topic (a button in his window)\n" +
            "# Q:         a question you can ask (a button)\n" +
            "# A:         his answer; it may go on over the next lines; an empty line starts a new paragraph\n" +
            "# These are filled in from your settings: {stones} {wave_minutes} {wave_seconds} {elites} {gear} {awaken_after} {wake_distance} {player}\n" +
            "# Lines starting with # are ignored.\n" +
            "\n" +
            "NAME: Thor\n" +
            "GREETING: Hail, {player}! I am Thor, son of Odin, breaker of giants. The tenth world groans under strange stones and stranger halls, and I have little patience for either. Ask, and I will tell you what I know.\n" +
            "\n" +
            "[The Corrupted Stones of Sveigðir]\n" +
            "Q: What are the Corrupted Stones of Sveigðir?\n" +
            "A: {stones_text}\n" +
            "Q: What are the Corrupted Stones?\n" +
            "A: Circles of old stone, poisoned by Sveigðir's hate. {stones} of them stand across this world, in every land from the meadows to the ashes. Red mist clings to them, and a storm gathers when you come near.\n" +
            "Q: When do they appear?\n" +
            "A: {appear}\n" +
            "Q: How do I find them?\n" +
            "A: {find_stones}\n" +
            "Q: How do I awaken them?\n" +
            "A: Walk close to them (within {wake_distance} metres) and they awaken by themselves. For {wave_minutes} minutes, the land's creatures come at you, a new wave every {wave_seconds} seconds. More come for every friend who stands with you.\n" +
            "Q: What are the elites?\n" +
            "A: {elites} champions come during the fight, at moments no one can foresee: strong, swift, hardened and warded. Kill them, and each leaves a weapon or armour fit for one who fights beside you.\n" +
            "Q: How do I win?\n" +
            "A: {win_rule} The stones burst like a fallen god, leave {gear} pieces of fine gear, and are gone. New stones rise far away.\n" +
            "Q: And if I fall?\n" +
            "A: If no one still alive stands within {fail_distance} paces for ten heartbeats, the creatures vanish. The stones wait. Return when you are ready.\n" +
            "Q: Why do you watch the fights?\n" +
            "A: A god may watch. A god may not fight your battles for you. When it is over, I return here.\n" +
            "Q: What is the storm?\n" +
            "A: The stones call the sky. Rain and wind when you come near; when you wake them, my lightning answers, and it strikes your enemies, not you.\n" +
            "\n" +
            "[The BrareVia]\n" +
            "Q: What are the BrareVia?\n" +
            "A: The Stone of Sveigoir opens them: the regular BrareVia and the procedural cave dungeons, one picked at random each time. Each run is rebuilt for its own party.\n" +
            "Q: How do I enter one?\n" +
            "A: Look at the Stone of Sveigoir and press your use key. It sends you into a regular Endless Dungeon or a cave dungeon, picked at random, and once Kall has fallen you may choose.\n" +
            "Q: Which dungeons can I enter?\n" +
            "A: Forest Crypts and Troll Caves from the start. Each great foe you slay opens more: the Sunken Crypt, the Frost Cave, the Infested Mine, and those beyond.\n" +
            "Q: What happens when I die or leave?\n" +
            "A: The dungeon is gone for good. A new run begins again at the Stone of Sveigoir.\n" +
            "Q: How hard are they?\n" +
            "A: The creatures follow your strength: your gear, your skill with your weapon. Never trivial, never hopeless. Elite bosses wait deep inside.\n" +
            "Q: What do I gain?\n" +
            "A: Gear, gold, and glory. Chests and elites hold loot fit for your strength. With Path of Valheiman, more rolls the deeper you go.\n" +
            "Q: Can my friends come?\n" +
            "A: Yes. While a run is open, friends who use the same Stone join the same run.\n" +
            "\n" +
            "[The Tale of Sveigðir]\n" +
            "Q: Who was Sveigðir?\n" +
            "A: A king of the Ynglings, Fjölnir's son. He swore to find Godheim and my father, and he rode east for years with twelve companions. His wife Vana bore him a son, and still he went seeking.\n" +
            "Q: What became of him?\n" +
            "A: He came to a stone as great as a hall. At dusk a dwarf stood in its door and called him in to meet Odin. Sveigðir ran in, and the stone closed. Men say he died there. I say he found my father.\n" +
            "Q: Did he find Odin?\n" +
            "A: He found him, and a crown beside him. My father made him a god-king of the stone halls, and the halls never end. That is why the dungeons stand on his Stones.\n" +
            "Q: Then why are the Corrupted Stones poisoned?\n" +
            "A: A crown is a heavy gift. Sveigðir sat in the dark so long that he forgot the sky. His longing went out through the old stones, and it turned to hate.\n" +
            "Q: Can he be freed?\n" +
            "A: Break the stones, and his hate grows thin. Whether he will walk out of the stone, I cannot say. My father keeps his own counsel.\n" +
            "\n" +
            "[Thor and His Kin]\n" +
            "Q: What of your hammer?\n" +
            "A: Mjölnir returns to my hand however far it flies. The giants have learned to dislike that.\n" +
            "Q: Where are your goats?\n" +
            "A: Tanngrisnir and Tanngnjóstr? Eaten, and risen again, and eaten. Do not ask a hungry god about his dinner.\n";

        /// <summary>
        /// Ensure compares the lines file with this exact text, ignoring carriage returns. On a
        /// match it overwrites the file with Default, so a copy nobody edited is refreshed. It is
        /// never parsed.
        /// </summary>
        private const string OldDefault5 =
            "# Eternal - Thor's lines.\n" +
            "# Edit this file freely: the game reads it again the next time you talk to him (no need to rebuild or restart).\n" +
            "# NAME:      the name shown over him and in his window\n" +
            "# GREETING:  what he says when you start talking (it may go on over the next lines)\n" +
            "# [Topic]    starts a topic (a button in his window)\n" +
            "# Q:         a question you can ask (a button)\n" +
            "# A:         his answer; it may go on over the next lines; an empty line starts a new paragraph\n" +
            "# These are filled in from your settings: {stones} {wave_minutes} {wave_seconds} {elites} {gear} {awaken_after} {wake_distance} {player}\n" +
            "# Lines starting with # are ignored.\n" +
            "\n" +
            "NAME: Thor\n" +
            "GREETING: Hail, {player}! I am Thor, son of Odin, breaker of giants. The tenth world groans under strange stones and stranger halls, and I have little patience for either. Ask, and I will tell you what I know.\n" +
            "\n" +
            "[The Corrupted Stones of Sveigðir]\n" +
            "Q: What are the Corrupted Stones of Sveigðir?\n" +
            "A: {stones_text}\n" +
            "Q: What are the Corrupted Stones?\n" +
            "A: Circles of old stone, poisoned by Sveigðir's hate. {stones} of them stand across this world, in every land from the meadows to the ashes. Red mist clings to them, and a storm gathers when you come near.\n" +
            "Q: When do they appear?\n" +
            "A: {appear}\n" +
            "Q: How do I find them?\n" +
            "A: Come within five hundred paces and their circle of runes shows on your map. It shrinks as you draw near.\n" +
            "Q: How do I awaken them?\n" +
            "A: Walk close to them (within {wake_distance} metres) and they awaken by themselves. For {wave_minutes} minutes, the land's creatures come at you, a new wave every {wave_seconds} seconds. More come for every friend who stands with you.\n" +
            "Q: What are the elites?\n" +
            "A: {elites} champions come during the fight, at moments no one can foresee: strong, swift, hardened and warded. Kill them, and each leaves a weapon or armour fit for one who fights beside you.\n" +
            "Q: How do I win?\n" +
            "A: Hold until the time runs out, then kill every creature the stones called. The stones burst like a fallen god, leave {gear} pieces of fine gear, and are gone. New stones rise far away.\n" +
            "Q: And if I fall?\n" +
            "A: If no one stands within sixty paces for ten heartbeats, the creatures vanish. The stones wait. Return when you are ready.\n" +
            "Q: Why do you watch the fights?\n" +
            "A: A god may watch. A god may not fight your battles for you. When it is over, I return here.\n" +
            "Q: What is the storm?\n" +
            "A: The stones call the sky. Rain and wind when you come near; when you wake them, my lightning answers, and it strikes your enemies, not you.\n" +
            "\n" +
            "[The BrareVia]\n" +
            "Q: What are the BrareVia?\n" +
            "A: Regular BrareVia are opened by Odin. The Stone of Sveigoir opens procedural cave dungeons; both are rebuilt for their own runs.\n" +
            "Q: How do I enter one?\n" +
            "A: The Stone of Sveigoir opens cave dungeons. Speak to Odin for regular BrareVia.\n" +
            "Q: Which dungeons can I enter?\n" +
            "A: Forest Crypts and Troll Caves from the start. Each great foe you slay opens more: the Sunken Crypt, the Frost Cave, the Infested Mine, and those beyond.\n" +
            "Q: What happens when I die or leave?\n" +
            "A: The dungeon is gone for good. Cave runs begin again at the Stone of Sveigoir; regular Endless Dungeon runs begin again with Odin.\n" +
            "Q: How hard are they?\n" +
            "A: The creatures follow your strength: your gear, your skill with your weapon. Never trivial, never hopeless. Elite bosses wait deep inside.\n" +
            "Q: What do I gain?\n" +
            "A: Gear, gold, and glory. Chests and elites hold loot fit for your strength. With Path of Valheiman, more rolls the deeper you go.\n" +
            "Q: Can my friends come?\n" +
            "A: The Stone keeps its own cave run. Odin keeps regular Endless Dungeon runs separate; friends can join the same active run through the same entrance.\n" +
            "\n" +
            "[The Tale of Sveigðir]\n" +
            "Q: Who was Sveigðir?\n" +
            "A: A king of the Ynglings, Fjölnir's son. He swore to find Godheim and my father, and he rode east for years with twelve companions. His wife Vana bore him a son, and still he went seeking.\n" +
            "Q: What became of him?\n" +
            "A: He came to a stone as great as a hall. At dusk a dwarf stood in its door and called him in to meet Odin. Sveigðir ran in, and the stone closed. Men say he died there. I say he found my father.\n" +
            "Q: Did he find Odin?\n" +
            "A: He found him, and a crown beside him. My father made him a god-king of the stone halls, and the halls never end. That is why the dungeons stand on his Stones.\n" +
            "Q: Then why are the Corrupted Stones poisoned?\n" +
            "A: A crown is a heavy gift. Sveigðir sat in the dark so long that he forgot the sky. His longing went out through the old stones, and it turned to hate.\n" +
            "Q: Can he be freed?\n" +
            "A: Break the stones, and his hate grows thin. Whether he will walk out of the stone, I cannot say. My father keeps his own counsel.\n" +
            "\n" +
            "[Thor and His Kin]\n" +
            "Q: What of your hammer?\n" +
            "A: Mjölnir returns to my hand however far it flies. The giants have learned to dislike that.\n" +
            "Q: Where are your goats?\n" +
            "A: Tanngrisnir and Tanngnjóstr? Eaten, and risen again, and eaten. Do not ask a hungry god about his dinner.\n";

        /// <summary>
        /// Compared with the file in Ensure like the other listed texts. A match means the file is
        /// untouched and is replaced by Default. It has one topic question more than Default, and a
        /// match still drops it.
        /// </summary>
        private const string OldDefault4 =
            "# Eternal - Thor's lines.\n" +
            "# Edit this file freely: the game reads it again the next time you talk to him (no need to rebuild or restart).\n" +
            "# NAME:      the name shown over him and in his window\n" +
            "# GREETING:  what he says when you start talking (it may go on over the next lines)\n" +
            "# [Topic]    starts a topic (a button in his window)\n" +
            "# Q:         a question you can ask (a button)\n" +
            "# A:         his answer; it may go on over the next lines; an empty line starts a new paragraph\n" +
            "# These are filled in from your settings: {stones} {wave_minutes} {wave_seconds} {elites} {gear} {awaken_after} {wake_distance} {player}\n" +
            "# Lines starting with # are ignored.\n" +
            "\n" +
            "NAME: Thor\n" +
            "GREETING: Hail, {player}! I am Thor, son of Odin, breaker of giants. The tenth world groans under strange stones and stranger halls, and I have little patience for either. Ask, and I will tell you what I know.\n" +
            "\n" +
            "[The Corrupted Stones of Sveigðir]\n" +
            "Q: What are the Corrupted Stones of Sveigðir?\n" +
            "A: {stones_text}\n" +
            "Q: What are the Corrupted Stones?\n" +
            "A: Circles of old stone, poisoned by Sveigðir's hate. {stones} of them stand across this world, in every land from the meadows to the ashes. Red mist clings to them, and a storm gathers when you come near.\n" +
            "Q: When do they appear?\n" +
            "A: {appear}\n" +
            "Q: How do I find them?\n" +
            "A: Come within five hundred paces and their circle of runes shows on your map. It shrinks as you draw near. Or let me enchant your helmet: wear it, and the nearest stones show on your compass.\n" +
            "Q: What does your enchantment do?\n" +
            "A: For a few coins and two thunderstones I put my mark on the helmet you wear. While you wear it, the nearest Corrupted Stones show on your compass with how far they are, and which way to turn. One helmet at a time: when you find a better one, bring it to me and my mark moves to it.\n" +
            "Q: How do I awaken them?\n" +
            "A: Walk close to them (within {wake_distance} metres) and they awaken by themselves. For {wave_minutes} minutes, the land's creatures come at you, a new wave every {wave_seconds} seconds. More come for every friend who stands with you.\n" +
            "Q: What are the elites?\n" +
            "A: {elites} champions come during the fight, at moments no one can foresee: strong, swift, hardened and warded. Kill them, and each leaves a weapon or armour fit for one who fights beside you.\n" +
            "Q: How do I win?\n" +
            "A: Hold until the time runs out, then kill every creature the stones called. The stones burst like a fallen god, leave {gear} pieces of fine gear, and are gone. New stones rise far away.\n" +
            "Q: And if I fall?\n" +
            "A: If no one stands within sixty paces for ten heartbeats, the creatures vanish. The stones wait. Return when you are ready.\n" +
            "Q: Why do you watch the fights?\n" +
            "A: A god may watch. A god may not fight your battles for you. When it is over, I return here.\n" +
            "Q: What is the storm?\n" +
            "A: The stones call the sky. Rain and wind when you come near; when you wake them, my lightning answers, and it strikes your enemies, not you.\n" +
            "\n" +
            "[The BrareVia]\n" +
            "Q: What are the BrareVia?\n" +
            "A: Regular BrareVia are opened by Odin. The Stone of Sveigoir opens procedural cave dungeons; both are rebuilt for their own runs.\n" +
            "Q: How do I enter one?\n" +
            "A: The Stone of Sveigoir opens cave dungeons. Speak to Odin for regular BrareVia.\n" +
            "Q: Which dungeons can I enter?\n" +
            "A: Forest Crypts and Troll Caves from the start. Each great foe you slay opens more: the Sunken Crypt, the Frost Cave, the Infested Mine, and those beyond.\n" +
            "Q: What happens when I die or leave?\n" +
            "A: The dungeon is gone for good. Cave runs begin again at the Stone of Sveigoir; regular Endless Dungeon runs begin again with Odin.\n" +
            "Q: How hard are they?\n" +
            "A: The creatures follow your strength: your gear, your skill with your weapon. Never trivial, never hopeless. Elite bosses wait deep inside.\n" +
            "Q: What do I gain?\n" +
            "A: Gear, gold, and glory. Chests and elites hold loot fit for your strength. With Path of Valheiman, more rolls the deeper you go.\n" +
            "Q: Can my friends come?\n" +
            "A: The Stone keeps its own cave run. Odin keeps regular Endless Dungeon runs separate; friends can join the same active run through the same entrance.\n" +
            "\n" +
            "[The Tale of Sveigðir]\n" +
            "Q: Who was Sveigðir?\n" +
            "A: A king of the Ynglings, Fjölnir's son. He swore to find Godheim and my father, and he rode east for years with twelve companions. His wife Vana bore him a son, and still he went seeking.\n" +
            "Q: What became of him?\n" +
            "A: He came to a stone as great as a hall. At dusk a dwarf stood in its door and called him in to meet Odin. Sveigðir ran in, and the stone closed. Men say he died there. I say he found my father.\n" +
            "Q: Did he find Odin?\n" +
            "A: He found him, and a crown beside him. My father made him a god-king of the stone halls, and the halls never end. That is why the dungeons stand on his Stones.\n" +
            "Q: Then why are the Corrupted Stones poisoned?\n" +
            "A: A crown is a heavy gift. Sveigðir sat in the dark so long that he forgot the sky. His longing went out through the old stones, and it turned to hate.\n" +
            "Q: Can he be freed?\n" +
            "A: Break the stones, and his hate grows thin. Whether he will walk out of the stone, I cannot say. My father keeps his own counsel.\n" +
            "\n" +
            "[Thor and His Kin]\n" +
            "Q: What of your hammer?\n" +
            "A: Mjölnir returns to my hand however far it flies. The giants have learned to dislike that.\n" +
            "Q: Where are your goats?\n" +
            "A: Tanngrisnir and Tanngnjóstr? Eaten, and risen again, and eaten. Do not ask a hungry god about his dinner.\n" +
            "Q: Why is it called the Thrúðr Stone?\n" +
            "A: Thrúðr is my daughter, and her name means strength. The stone carries her name and my lightning.\n";

        /// <summary>
        /// Another exact text that Ensure treats as an untouched built-in copy. A file equal to it,
        /// carriage returns aside, is overwritten with Default. One changed character anywhere
        /// keeps the file as it is.
        /// </summary>
        private const string OldDefault3 =
            "# Eternal - Thor's lines.\n" +
            "# Edit this file freely: the game reads it again the next time you talk to him (no need to rebuild or restart).\n" +
            "# NAME:      the name shown over him and in his window\n" +
            "# GREETING:  what he says when you start talking (it may go on over the next lines)\n" +
            "# [Topic]    starts a topic (a button in his window)\n" +
            "# Q:         a question you can ask (a button)\n" +
            "# A:         his answer; it may go on over the next lines; an empty line starts a new paragraph\n" +
            "# These are filled in from your settings: {stones} {wave_minutes} {wave_seconds} {elites} {gear} {awaken_after} {player}\n" +
            "# Lines starting with # are ignored.\n" +
            "\n" +
            "NAME: Thor\n" +
            "GREETING: Hail, {player}! I am Thor, son of Odin. The tenth world groans under strange stones and stranger halls. Ask, and I will tell you what I know.\n" +
            "\n" +
            "[The Corrupted Stones of Sveigðir]\n" +
            "Q: What are the Corrupted Stones?\n" +
            "A: Circles of old stone, poisoned by Sveigðir's hate. {stones} of them stand across this world, in every land from the meadows to the ashes. Red mist clings to them, and a storm gathers when you come near.\n" +
            "Q: When do they appear?\n" +
            "A: {appear}\n" +
            "Q: How do I find them?\n" +
            "A: Come within five hundred paces and their circle of runes shows on your map. It shrinks as you draw near. Or let me enchant your helmet: wear it, and the nearest stones show on your compass, and you hear them call when you are close.\n" +
            "Q: What does your enchantment do?\n" +
            "A: For a few coins and two thunderstones I put my mark on the helmet you wear. While you wear it, the nearest Corrupted Stones show on your compass with how far they are, and you hear them call, faster as you draw near. One helmet at a time: when you find a better one, bring it to me and my mark moves to it.\n" +
            "Q: How do I awaken them?\n" +
            "A: Walk close to them (within {wake_distance} metres) and they awaken by themselves. For {wave_minutes} minutes, the land's creatures come at you, a new wave every {wave_seconds} seconds. More come for every friend who stands with you.\n" +
            "Q: What are the elites?\n" +
            "A: {elites} champions come during the fight, at moments no one can foresee: strong, swift, hardened and warded. Kill them, and each leaves a weapon or armour fit for one who fights beside you.\n" +
            "Q: How do I win?\n" +
            "A: Hold until the time runs out, then kill every creature the stones called. The stones burst like a fallen god, leave {gear} pieces of fine gear, and are gone. New stones rise far away.\n" +
            "Q: And if I fall?\n" +
            "A: If no one stands within sixty paces for ten heartbeats, the creatures vanish. The stones wait. Return when you are ready.\n" +
            "Q: Why do you watch the fights?\n" +
            "A: A god may watch. A god may not fight your battles for you. When it is over, I return here.\n" +
            "Q: What is the storm?\n" +
            "A: The stones call the sky. Rain and wind when you come near; when you wake them, my lightning answers, and it strikes your enemies, not you.\n" +
            "\n" +
            "[The BrareVia]\n" +
            "Q: What are the BrareVia?\n" +
            "A: Halls built anew each time you enter: hundreds of rooms of one land's creatures, high in the sky. No two are the same.\n" +
            "Q: How do I enter one?\n" +
            "A: Ask me. Choose \"Send me into an Endless Dungeon\", pick a dungeon you have earned, and I will send you. The world fades, and you stand at the gate.\n" +
            "Q: Which dungeons can I enter?\n" +
            "A: Forest Crypts and Troll Caves from the start. Each great foe you slay opens more: the Sunken Crypt, the Frost Cave, the Infested Mine, and those beyond.\n" +
            "Q: What happens when I die or leave?\n" +
            "A: The dungeon is gone for good. You wake here with me, not in your bed, and your grave waits beside me. Ask, and I will open a new one.\n" +
            "Q: How hard are they?\n" +
            "A: The creatures follow your strength: your gear, your skill with your weapon. Never trivial, never hopeless. Elite bosses wait deep inside.\n" +
            "Q: What do I gain?\n" +
            "A: Gear, gold, and glory. Chests and elites hold loot fit for your strength. With Path of Valheiman, more rolls the deeper you go.\n" +
            "Q: Can my friends come?\n" +
            "A: While a dungeon I opened stands, I send everyone who asks into that same one, so friends fight together. When it is gone, I open a new one.\n";

        /// <summary>
        /// Used only in Ensure's equality test. A file that matches gets Default, so nothing from
        /// this text reaches the game through that path.
        /// </summary>
        private const string OldDefault2 =
            "# Eternal - Thor's lines.\n" +
            "# Edit this file freely: the game reads it again the next time you talk to him (no need to rebuild or restart).\n" +
            "# NAME:      the name shown over him and in his window\n" +
            "# GREETING:  what he says when you start talking (it may go on over the next lines)\n" +
            "# [Topic]    starts a topic (a button in his window)\n" +
            "# Q:         a question you can ask (a button)\n" +
            "# A:         his answer; it may go on over the next lines; an empty line starts a new paragraph\n" +
            "# These are filled in from your settings: {stones} {wave_minutes} {wave_seconds} {elites} {gear} {awaken_after} {player}\n" +
            "# Lines starting with # are ignored.\n" +
            "\n" +
            "NAME: Thor\n" +
            "GREETING: Hail, {player}! I am Thor, son of Odin. The tenth world groans under strange stones and stranger halls. Ask, and I will tell you what I know.\n" +
            "\n" +
            "[The Corrupted Stones of Sveigðir]\n" +
            "Q: What are the Corrupted Stones?\n" +
            "A: Circles of old stone, poisoned by Sveigðir's hate. {stones} of them stand across this world, in every land from the meadows to the ashes. Red mist clings to them, and a storm gathers when you come near.\n" +
            "Q: When do they appear?\n" +
            "A: They rise when {awaken_after}. Hugin will tell you when it happens.\n" +
            "Q: How do I find them?\n" +
            "A: Come within five hundred paces and their circle of runes shows on your map. It shrinks as you draw near. Wear the Wishbone and you will sense them close by, as you sense buried treasure.\n" +
            "Q: How do I awaken them?\n" +
            "A: Walk close to them (within {wake_distance} metres) and they awaken by themselves. For {wave_minutes} minutes, the land's creatures come at you, a new wave every {wave_seconds} seconds. More come for every friend who stands with you.\n" +
            "Q: What are the elites?\n" +
            "A: {elites} champions come during the fight, at moments no one can foresee: strong, swift, hardened and warded. Kill them, and each leaves a weapon or armour fit for one who fights beside you.\n" +
            "Q: How do I win?\n" +
            "A: Hold until the time runs out, then kill every creature the stones called. The stones burst like a fallen god, leave {gear} pieces of fine gear, and are gone. New stones rise far away.\n" +
            "Q: And if I fall?\n" +
            "A: If no one stands within sixty paces for ten heartbeats, the creatures vanish. The stones wait. Return when you are ready.\n" +
            "Q: Why do you watch the fights?\n" +
            "A: A god may watch. A god may not fight your battles for you. When it is over, I return here.\n" +
            "Q: What is the storm?\n" +
            "A: The stones call the sky. Rain and wind when you come near; when you wake them, my lightning answers, and it strikes your enemies, not you.\n" +
            "\n" +
            "[The BrareVia]\n" +
            "Q: What are the BrareVia?\n" +
            "A: Halls built anew each time you enter: hundreds of rooms of one land's creatures, high in the sky. No two are the same.\n" +
            "Q: How do I enter one?\n" +
            "A: Ask me. Choose \"Send me into an Endless Dungeon\", pick a dungeon you have earned, and I will send you. The world fades, and you stand at the gate.\n" +
            "Q: Which dungeons can I enter?\n" +
            "A: Forest Crypts and Troll Caves from the start. Each great foe you slay opens more: the Sunken Crypt, the Frost Cave, the Infested Mine, and those beyond.\n" +
            "Q: What happens when I die or leave?\n" +
            "A: The dungeon is gone for good. You wake here with me, not in your bed, and your grave waits beside me. Ask, and I will open a new one.\n" +
            "Q: How hard are they?\n" +
            "A: The creatures follow your strength: your gear, your skill with your weapon. Never trivial, never hopeless. Elite bosses wait deep inside.\n" +
            "Q: What do I gain?\n" +
            "A: Gear, gold, and glory. Chests and elites hold loot fit for your strength. With Path of Valheiman, more rolls the deeper you go.\n" +
            "Q: Can my friends come?\n" +
            "A: While a dungeon I opened stands, I send everyone who asks into that same one, so friends fight together. When it is gone, I open a new one.\n";

        /// <summary>
        /// The last text in Ensure's equality test. A matching file is replaced by Default, and any
        /// other file goes on to the sentence rewrites.
        /// </summary>
        private const string OldDefault =
            "# Eternal - Thor's lines.\n" +
            "# Edit this file freely: the game reads it again the next time you talk to him (no need to rebuild or restart).\n" +
            "# NAME:      the name shown over him and in his window\n" +
            "# GREETING:  what he says when you start talking (it may go on over the next lines)\n" +
            "# [Topic]    starts a topic (a button in his window)\n" +
            "# Q:         a question you can ask (a button)\n" +
            "# A:         his answer; it may go on over the next lines; an empty line starts a new paragraph\n" +
            "# These are filled in from your settings: {stones} {wave_minutes} {wave_seconds} {elites} {gear} {awaken_after} {player}\n" +
            "# Lines starting with # are ignored.\n" +
            "\n" +
            "NAME: Thor\n" +
            "GREETING: Hail, {player}! I am Thor, son of Odin. The tenth world groans under strange stones and stranger halls. Ask, and I will tell you what I know.\n" +
            "\n" +
            "[The Corrupted Stones of Sveigðir]\n" +
            "Q: What are the Corrupted Stones?\n" +
            "A: Circles of old stone, poisoned by Sveigðir's hate. {stones} of them stand across this world, in every land from the meadows to the ashes. Red mist clings to them, and a storm gathers when you come near.\n" +
            "Q: When do they appear?\n" +
            "A: They rise when {awaken_after}. Hugin will tell you when it happens.\n" +
            "Q: How do I find them?\n" +
            "A: Come within five hundred paces and their circle of runes shows on your map. It shrinks as you draw near. Wear the Wishbone and you will sense them close by, as you sense buried treasure.\n" +
            "Q: How do I awaken them?\n" +
            "A: Walk close to them (within {wake_distance} metres) and they awaken by themselves. For {wave_minutes} minutes, the land's creatures come at you, a new wave every {wave_seconds} seconds. More come for every friend who stands with you.\n" +
            "Q: What are the elites?\n" +
            "A: {elites} champions come during the fight, at moments no one can foresee: strong, swift, hardened and warded. Kill them, and each leaves a weapon or armour fit for one who fights beside you.\n" +
            "Q: How do I win?\n" +
            "A: Hold until the time runs out, then kill every creature the stones called. The stones burst like a fallen god, leave {gear} pieces of fine gear, and are gone. New stones rise far away.\n" +
            "Q: And if I fall?\n" +
            "A: If no one stands within sixty paces for ten heartbeats, the creatures vanish. The stones wait. Return when you are ready.\n" +
            "Q: Why do you watch the fights?\n" +
            "A: A god may watch. A god may not fight your battles for you. When it is over, I return here.\n" +
            "Q: What is the storm?\n" +
            "A: The stones call the sky. Rain and wind when you come near; when you wake them, my lightning answers, and it strikes your enemies, not you.\n" +
            "\n" +
            "[The BrareVia]\n" +
            "Q: What are the BrareVia?\n" +
            "A: Regular BrareVia are opened by Odin. The Stone of Sveigoir opens procedural cave dungeons; both are rebuilt for their own runs.\n" +
            "Q: How do I enter one?\n" +
            "A: The Stone of Sveigoir opens cave dungeons. Speak to Odin for regular BrareVia.\n" +
            "Q: Which dungeons can I enter?\n" +
            "A: Forest Crypts and Troll Caves from the start. Each great foe you slay opens more: the Sunken Crypt, the Frost Cave, the Infested Mine, and those beyond.\n" +
            "Q: What happens when I die or leave?\n" +
            "A: The dungeon is gone for good. Cave runs begin again at the Stone of Sveigoir; regular Endless Dungeon runs begin again with Odin.\n" +
            "Q: How hard are they?\n" +
            "A: The creatures follow your strength: your gear, your skill with your weapon. Never trivial, never hopeless. Elite bosses wait deep inside.\n" +
            "Q: What do I gain?\n" +
            "A: Gear, gold, and glory. Chests and elites hold loot fit for your strength. With Path of Valheiman, more rolls the deeper you go.\n" +
            "Q: Can my friends come?\n" +
            "A: Each Stone opens one dungeon, and it is not shared. Build your own Stones, far enough apart, and go together into battle elsewhere.\n";

        /// <summary>
        /// The lines file sits in EternalPaths.Dir. Every read and write here goes through this
        /// path, and the Odin file is looked for in the same folder.
        /// </summary>
        internal static string FilePath => Path.Combine(EternalPaths.Dir, "Eternal_thor.txt");

        /// <summary>
        /// Copies the player's own topics out of Eternal_odin.txt into the Thor file, then renames
        /// the Odin file so this runs only once per Odin file. A topic counts as the player's own
        /// when its title is neither in the fixed list of Odin topics nor already a topic in the
        /// Thor file.
        /// </summary>
        private static void MigrateOdinFile()
        {
            // Every failure is caught and logged as a warning, so a locked or unreadable file
            // never stops Ensure from going on.
            try
            {
                // The file name is fixed. When the file is absent the method returns at once,
                // which is the normal case on every Load after the first migration.
                string oldFile = Path.Combine(EternalPaths.Dir, "Eternal_odin.txt");
                if (!File.Exists(oldFile)) return;

                // Titles of the Odin file's own topics. These are never copied. The match ignores
                // case, so "the gods" is skipped as well.
                var builtInTitles = new HashSet<string>(new[]
                {
                    "Before the world", "The gods", "The Viking Age", "The end of the old age",
                    "The tenth world", "The Angelic relics"
                }, StringComparer.OrdinalIgnoreCase);
                // When no Thor file exists yet, its titles are taken from Default. The custom
                // sections are then appended to Default, and that text becomes the new file.
                string currentThor = File.Exists(FilePath)
                    ? File.ReadAllText(FilePath, Encoding.UTF8)
                    : Default;
                // Titles already in the Thor file, collected so a topic the player already has
                // there is not copied a second time.
                var currentTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Carriage returns are removed before splitting, so files saved with CRLF or with
                // LF give the same lines.
                foreach (string raw in currentThor.Replace("\r", "").Split('\n'))
                {
                    // Only the trimmed line is tested, so "  [Title]  " still counts as a topic
                    // header.
                    string line = raw.Trim();
                    // The title is the text between the brackets, trimmed. "[ My Topic ]" gives
                    // "My Topic".
                    if (line.StartsWith("[") && line.EndsWith("]"))
                        currentTitles.Add(line.Substring(1, line.Length - 2).Trim());
                }

                // Collects the kept sections in file order. Each section starts with a blank line
                // so it stands apart from the text before it.
                var customSections = new StringBuilder();
                // Counts the copied sections. When it stays zero the Thor file is not written,
                // although the Odin file is still renamed.
                int customCount = 0;
                // Whether the lines being read belong to a section that is copied. It starts
                // false, so anything before the first header is dropped.
                bool keep = false;
                // The Odin file is read as UTF-8 with carriage returns removed, the same way as
                // the Thor file above.
                foreach (string rawOdin in File.ReadAllText(oldFile, Encoding.UTF8).Replace("\r", "").Split('\n'))
                {
                    // The trimmed copy decides what a line is. The untrimmed raw line is what gets
                    // copied, so indentation inside answers survives.
                    string line = rawOdin.Trim();
                    // Each header decides on its own whether its section is kept, up to the next
                    // header.
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        // The title is compared with the built-in set and with the current Thor
                        // titles. It is not added to either set, so a custom title repeated inside
                        // the Odin file is copied each time it appears.
                        string title = line.Substring(1, line.Length - 2).Trim();
                        // Example: "[My Saga]" is copied when the Thor file has no topic of that
                        // name. "[The gods]" never is.
                        keep = !builtInTitles.Contains(title) && !currentTitles.Contains(title);
                        // The header line itself is appended by the shared line at the end of the
                        // loop, after this blank separator.
                        if (keep)
                        {
                            // Counted per copied header, and shown in the log message below.
                            customCount++;
                            // The separator goes before the header, so two copied sections end up
                            // one blank line apart.
                            customSections.Append('\n');
                        }
                    }
                    else if (line.StartsWith("NAME:", StringComparison.OrdinalIgnoreCase) ||
                             line.StartsWith("GREETING:", StringComparison.OrdinalIgnoreCase))
                    {
                        // NAME and GREETING lines belong to Odin. They end any kept section and
                        // are not copied. Lines after them are dropped too, until the next header
                        // starts a section that is kept.
                        keep = false;
                        // Skips the shared append below, so the NAME or GREETING line itself is
                        // never copied.
                        continue;
                    }
                    // Header, question, answer and blank lines of a kept section are all copied as
                    // written.
                    if (keep) customSections.Append(rawOdin).Append('\n');
                }

                // Trailing whitespace is trimmed off the current Thor text before the sections are
                // appended. This gives exactly one newline before the first copied section's blank
                // separator.
                if (customCount > 0)
                    File.WriteAllText(FilePath, currentThor.TrimEnd() + "\n" + customSections, Encoding.UTF8);

                // The Odin file is renamed rather than deleted. Its content stays on disk, and
                // File.Exists above no longer finds it on later loads.
                string migrated = oldFile + ".migrated";
                // File.Move fails when the target exists, so an earlier .migrated file is removed
                // first.
                if (File.Exists(migrated)) File.Delete(migrated);
                // When the move throws after the Thor file was written, the Odin file stays. The
                // next Load finds its topics in the Thor file already and copies none again.
                File.Move(oldFile, migrated);
                // Logged once per migration with the number of copied sections, which may be zero.
                BrareViaPlugin.Log.LogInfo(
                    "Thor: Eternal_odin.txt moved on (" + customCount +
                    " of your own topic(s) added to Eternal_thor.txt); the old file is now Eternal_odin.txt.migrated.");
            }
            catch (Exception e)
            {
                // On failure the Odin file stays in place, so the whole migration is tried again
                // on the next Load.
                BrareViaPlugin.Log.LogWarning("Thor: could not migrate Eternal_odin.txt: " + e.Message);
            }
        }

        /// <summary>
        /// Makes sure the lines file exists and carries the current built-in wording. A hand-edited
        /// file keeps the player's text apart from a fixed list of sentence swaps. Load calls it on
        /// every conversation, so a deleted file is written again the next time.
        /// </summary>
        internal static void Ensure()
        {
            // Migration runs first, because it may itself create the Thor file from Default plus
            // the copied topics. That file then counts as hand-edited in the steps below.
            MigrateOdinFile();
            // Write errors are logged as warnings. Load then still reads whatever file exists, or
            // uses Default.
            try
            {
                // A missing file is written from Default and nothing else is done. Default already
                // has the newest sentences, so no rewrite is needed.
                if (!File.Exists(FilePath))
                {
                    // Written as UTF-8, so names such as Sveigðir and Mjölnir keep their letters.
                    File.WriteAllText(FilePath, Default, Encoding.UTF8);
                    // Returns early, because the file now holds exactly Default.
                    return;
                }
                // Refresh the untouched built-in copy; keep any hand-edited lines file.
                string cur = File.ReadAllText(FilePath, Encoding.UTF8).Replace("\r", "");
                // The equality is exact apart from carriage returns. A file saved with CRLF line
                // endings still matches, while one added space makes it hand-edited and keeps it.
                if (cur == OldDefault5.Replace("\r", "") || cur == OldDefault4.Replace("\r", "") || cur == OldDefault.Replace("\r", "") ||
                    cur == OldDefault2.Replace("\r", "") || cur == OldDefault3.Replace("\r", ""))
                {
                    // The matching copy is overwritten with Default. Questions Default lacks are
                    // dropped, and Default's new ones are gained.
                    File.WriteAllText(FilePath, Default, Encoding.UTF8);
                    // Returns without the sentence rewrites, which have nothing left to change in
                    // Default.
                    return;
                }
                // The file is read again, this time keeping carriage returns. The rewrites and the
                // comparison below then work on exactly what is on disk, and CRLF endings survive
                // the write.
                string original = File.ReadAllText(FilePath, Encoding.UTF8);
                // Each Replace swaps one whole built-in sentence in a hand-edited file, in this
                // order. Some results are rewritten again in memory by NoOdin on every Load. For
                // example, "high in the sky. No two are the same." becomes "...high in the sky
                // above an entrance chosen by Odin. ..." here, and NoOdin then turns that into
                // "...above the Stone of Sveigoir". A sentence the player has reworded is left
                // alone. The map sentence becomes the {find_stones} placeholder, and text that
                // follows it on the line is kept.
                string migrated = original
                    .Replace("Ask me. Choose \"Send me into an Endless Dungeon\", pick a dungeon you have earned, and I will send you.",
                             "The Stone of Sveigoir opens cave dungeons. Ask Odin to enter the regular BrareVia.")
                    .Replace("Build a Stone of Sveigoir with your hammer. Look at it, press your use key, and choose a dungeon you have earned.",
                             "The Stone of Sveigoir opens cave dungeons. Ask Odin to enter the regular BrareVia.")
                    .Replace("You wake here with me, not in your bed, and your grave waits beside me. Ask, and I will open a new one.",
                             "You wake at the Stone, not in your bed, and your grave waits beside it. The Stone is ready to open a new one.")
                    .Replace("While a dungeon I opened stands, I send everyone who asks into that same one, so friends fight together. When it is gone, I open a new one.",
                             "The Stone keeps its own cave run. Odin keeps regular Endless Dungeon runs separate; friends can join the same active run through the same entrance.")
                    .Replace("I am Thor, son of Odin. The tenth world groans under strange stones and stranger halls. Ask, and I will tell you what I know.",
                             "I am Thor, son of Odin, breaker of giants. The tenth world groans under strange stones and stranger halls, and I have little patience for either. Ask, and I will tell you what I know.")
                    .Replace("Come within five hundred paces and their circle of runes shows on your map. It shrinks as you draw near.",
                             "{find_stones}")
                    .Replace("hundreds of rooms of one land's creatures, high in the sky. No two are the same.",
                             "hundreds of rooms of one land's creatures, high in the sky above an entrance chosen by Odin. No two are the same.");
                // The file is written only when some sentence changed. Its write time then stays
                // the same, and Load does not parse it again without need.
                if (migrated != original)
                    File.WriteAllText(FilePath, migrated, Encoding.UTF8);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Thor: could not write his lines file: " + e.Message); }
        }

        /// <summary>
        /// Shared with other code and overwritten by every Parse call. After Load it holds the
        /// file's NAME, or "Thor" when the file gives none.
        /// </summary>
        internal static string Name = "Thor";
        /// <summary>
        /// The greeting after Load. It holds raw placeholders such as {player}. It keeps a "\n" for
        /// each blank line between the GREETING line and the first topic, so Default gives a
        /// greeting ending in a newline.
        /// </summary>
        internal static string Greeting = "";
        /// <summary>
        /// The list object is readonly and never replaced; only its contents are cleared and
        /// refilled. Code holding a reference always sees the latest parse, including the brief
        /// mid-merge states inside MergeDefaults.
        /// </summary>
        internal static readonly List<Topic> Topics = new List<Topic>();

        /// <summary>
        /// Refreshes Name, Greeting and Topics from the lines file. It is meant to be called before
        /// each conversation. The steps run in order: Ensure, a cached read, NoOdin, Parse, then
        /// MergeDefaults. Built-in questions are therefore always present, even when the file is
        /// missing, unreadable or unchanged.
        /// </summary>
        internal static void Load()
        {
            // Runs every time, before the cache check. Rewrites it makes change the file's write
            // time, so they are parsed at once.
            Ensure();
            // Fallback text. It stays Default when reading throws, so Thor then speaks his
            // built-in lines.
            string text = Default;
            try
            {
                // Only re-read on change; never blank what we already have.
                bool heir = Succession.Active;
                // A change in Succession.Active clears the cached time. The file is then parsed
                // again with or without the Succession transform in Parse.
                if (heir != _wasHeir) { _wasHeir = heir; _read = default(DateTime); }
                // The time is read in UTC, so clock changes between local time zones don't force
                // or hide a re-read.
                DateTime t = File.GetLastWriteTimeUtc(FilePath);
                // Nothing is parsed while the file is unchanged and topics exist. The Topics.Count
                // check forces a parse on the first call, when _read is default(DateTime) and
                // Topics is empty.
                if (t == _read && Topics.Count > 0) return;
                // The time is stored before the file is read.
                _read = t;
                // The file text goes through NoOdin before parsing. The file on disk keeps its
                // Odin sentences, and they are rewritten in memory on each read.
                text = NoOdin(File.ReadAllText(FilePath, Encoding.UTF8));
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Thor: could not read his lines; the built-in ones are used: " + e.Message); }
            // Parsed with the Succession transform. This replaces Name, Greeting and every topic.
            Parse(text, true);
            // Adds built-in topics and questions missing from the parsed text. When the file is
            // Default itself, every topic and question matches and nothing is added.
            MergeDefaults();
            // Logs the totals after merging, so the counts include the built-in questions that
            // were added.
            BrareViaPlugin.Log.LogInfo("Thor: his lines read (" + Topics.Count + " topic(s), " + Topics.Sum(x => x.Items.Count) + " question(s)).");
        }

        /// <summary>The player's own Thor file often still speaks of Odin opening the dungeons.
        /// Keep old files working by naming the Stone of Sveigoir.</summary>
        private static string NoOdin(string t)
        {
            // Null and empty text are returned as they are, because Replace can't run on null.
            if (string.IsNullOrEmpty(t)) return t;
            // Each Replace swaps one exact sentence. Text the player has changed passes through.
            // The last swap finishes what Ensure's rewrite started, and turns "above an entrance
            // chosen by Odin" into "above the Stone of Sveigoir".
            return t
                .Replace("Regular BrareVia are opened by Odin. The Stone of Sveigoir opens procedural cave dungeons; both are rebuilt for their own runs.",
                         "The Stone of Sveigoir opens them: the regular BrareVia and the procedural cave dungeons, one picked at random each time. Each run is rebuilt for its own party.")
                .Replace("The Stone of Sveigoir opens cave dungeons. Speak to Odin for regular BrareVia.",
                         "Look at the Stone of Sveigoir and press your use key. It sends you into a regular Endless Dungeon or a cave dungeon, picked at random, and once Kall has fallen you may choose.")
                .Replace("The Stone of Sveigoir opens cave dungeons. Ask Odin to enter the regular BrareVia.",
                         "Look at the Stone of Sveigoir and press your use key. It sends you into a regular Endless Dungeon or a cave dungeon.")
                .Replace("Cave runs begin again at the Stone of Sveigoir; regular Endless Dungeon runs begin again with Odin.",
                         "A new run begins again at the Stone of Sveigoir.")
                .Replace("The Stone keeps its own cave run. Odin keeps regular Endless Dungeon runs separate; friends can join the same active run through the same entrance.",
                         "While a run is open, friends who use the same Stone join the same run.")
                .Replace("above an entrance chosen by Odin", "above the Stone of Sveigoir");
        }

        /// <summary>The players' own file keeps their own topics, but a topic or question Thor gains in a
        /// game update must reach them too. Fill in every built-in topic and question their file lacks.</summary>
        private static void MergeDefaults()
        {
            // Any failure is logged. Topics may then hold whatever the last completed step left in
            // it.
            try
            {
                // Saves the file's name and greeting first, because each Parse call below
                // overwrites Name and Greeting.
                string name = Name, greeting = Greeting;
                // A copy of the player's topics. The next Parse clears the shared list, and this
                // copy keeps those Topic objects.
                var own = Topics.ToList();
                // Default is parsed with the same Succession transform as the file, so built-in
                // text is compared in the form the player sees.
                Parse(Default, true);
                // Keeps the Topic objects parsed from Default. They become the entries added to
                // the player's list below.
                var built = Topics.ToList();
                // VikingStories text is parsed without the Succession transform. Its topics join
                // the set of topics that must be present.
                Parse(VikingStories.Text(), false);
                // Built-in topics now come in Default order, followed by the VikingStories topics.
                built.AddRange(Topics.ToList());
                // Default is parsed a third time only to get back its own name and greeting. The
                // VikingStories parse reset Name and Greeting.
                Parse(Default, true);
                string bName = Name, bGreeting = Greeting;
                // Puts the player's topics back into the shared list. The built-in parse results
                // are dropped except the copies held in built.
                Topics.Clear();
                Topics.AddRange(own);
                // Parse always leaves a non-empty Name, so the saved name from the file is
                // normally the one kept.
                Name = string.IsNullOrEmpty(name) ? bName : name;
                // A file without a GREETING line parses to an empty greeting. It then gets the
                // built-in greeting.
                Greeting = string.IsNullOrEmpty(greeting) ? bGreeting : greeting;
                // Counts added questions. A whole missing topic counts as all of its questions.
                int added = 0;
                // Titles and questions match without regard to case. A topic the player renamed
                // counts as missing, and the built-in one is added beside it.
                foreach (var bt in built)
                {
                    // Takes the first topic with the same title. Questions are merged into that
                    // one, even when the file repeats the title.
                    var t = Topics.FirstOrDefault(x => string.Equals(x.Title, bt.Title, StringComparison.OrdinalIgnoreCase));
                    // A missing topic is appended after the player's topics, with all its
                    // questions. Example: a file without "[Thor and His Kin]" gains that topic and
                    // adds 2 to the count.
                    if (t == null) { Topics.Add(bt); added += bt.Items.Count; continue; }
                    // Each built-in question is compared by its question text only. A player who
                    // reworded an answer keeps that answer, while a removed question comes back
                    // with the built-in answer.
                    foreach (var qa in bt.Items)
                        if (!t.Items.Any(x => string.Equals(x.Item1, qa.Item1, StringComparison.OrdinalIgnoreCase)))
                        { t.Items.Add(qa); added++; }
                }
                // Logged only when something was added.
                if (added > 0) BrareViaPlugin.Log.LogInfo("Thor: " + added + " of his built-in question(s) were missing from your lines file and are added.");
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Thor: could not add his built-in lines: " + e.Message); }
        }

        /// <summary>
        /// Builds Name, Greeting and Topics from lines-file text. It always clears them first, so
        /// the result never mixes two texts. Line kinds: # comments, NAME:, GREETING: with
        /// continuation lines, [Title] headers, Q: questions, and answer text after A: that can run
        /// over the next lines.
        /// </summary>
        private static void Parse(string text, bool transform = true)
        {
            // When transform is true and Succession is active, the whole text goes through
            // Succession.ThorText before any line is read.
            if (transform && Succession.Active) text = Succession.ThorText(text);
            // The reset is unconditional. An empty text gives no topics, the name "Thor" and an
            // empty greeting.
            Topics.Clear(); Name = "Thor"; Greeting = "";
            // The topic being filled. It is null until the first header, and questions read while
            // it is null are dropped.
            Topic cur = null;
            // The question waiting for its answer. Null means answer text outside a question is
            // collected but thrown away.
            string q = null;
            // Answer text for q. It is cleared after each question, whether or not the question
            // was stored.
            var a = new StringBuilder();
            // Stores the pending question with its trimmed answer, but only when both a topic and
            // a question exist. It clears the buffer either way. Example: "Q: Hi" then "A:  Hail
            // " with a trailing blank line stores ("Hi", "Hail"), because the "\n\n" from the
            // blank line is trimmed away.
            void Flush() { if (cur != null && q != null) cur.Items.Add((q, a.ToString().Trim())); q = null; a.Clear(); }
            // True while lines after GREETING: belong to the greeting. Any NAME, header or Q line
            // ends it.
            bool greet = false;
            // Carriage returns are removed first, so CRLF and LF files give the same lines.
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                // Leading and trailing spaces are ignored on every line, so indentation never
                // shows in the text.
                string line = raw.TrimEnd().Trim();
                // A # line is skipped even inside an answer or greeting. It neither adds text nor
                // breaks a paragraph.
                if (line.StartsWith("#")) continue;
                // The prefix match ignores case. Five characters cut "NAME:"; "name: Thor" gives
                // "Thor". A later NAME line replaces an earlier one.
                if (line.StartsWith("NAME:", StringComparison.OrdinalIgnoreCase)) { Name = line.Substring(5).Trim(); greet = false; continue; }
                // Nine characters cut "GREETING:". Following lines add to the greeting until greet
                // is turned off.
                if (line.StartsWith("GREETING:", StringComparison.OrdinalIgnoreCase)) { Greeting = line.Substring(9).Trim(); greet = true; continue; }
                // A header stores the pending question and starts a new topic. A title repeated
                // later makes a second Topic with the same title, not a merge.
                if (line.StartsWith("[") && line.EndsWith("]"))
                { Flush(); greet = false; cur = new Topic { Title = line.Substring(1, line.Length - 2).Trim() }; Topics.Add(cur); continue; }
                // A new question stores the one before it. A question directly after another, with
                // no A: line, is stored with an empty answer.
                if (line.StartsWith("Q:", StringComparison.OrdinalIgnoreCase)) { Flush(); greet = false; q = line.Substring(2).Trim(); continue; }
                // Each A: line appends its text with no separator. Two A: lines for one question
                // run together, as in "A: Hail" then "A: friend" giving "Hailfriend".
                if (line.StartsWith("A:", StringComparison.OrdinalIgnoreCase)) { a.Append(line.Substring(2).Trim()); continue; }
                // Continuation lines are joined with a space, and a blank line adds "\n".
                // "GREETING: Hail," then "friend" gives "Hail, friend".
                if (greet) { Greeting += line.Length == 0 ? "\n" : " " + line; continue; }
                // Any other line is answer text when a question is open. Otherwise, for example
                // between a header and its first Q, it is ignored.
                if (q != null)
                {
                    // A blank line starts a new paragraph. A following line is then joined without
                    // a leading space. Example: "A: One", "two", "", "Three" gives "One
                    // two\n\nThree".
                    if (line.Length == 0) a.Append("\n\n");
                    else a.Append((a.Length > 0 && a[a.Length - 1] != '\n') ? " " + line : line);
                }
            }
            // Stores the last question, which no later header or Q line would otherwise store.
            Flush();
            // An empty "NAME:" line would leave the name blank, so it falls back to "Thor".
            if (Name.Length == 0) Name = "Thor";
        }

        /// <summary>
        /// One topic button: a title and its questions in file order. Items hold (question, answer)
        /// pairs with placeholders still unfilled.
        /// </summary>
        internal sealed class Topic
        {
            /// <summary>
            /// Used as the button label and, without regard to case, as the key MergeDefaults
            /// matches on.
            /// </summary>
            public string Title;
            /// <summary>
            /// Item1 is the question and Item2 the answer. Questions with the same text may appear
            /// twice when the file repeats them.
            /// </summary>
            public List<(string, string)> Items = new List<(string, string)>();
        }

        /// <summary>
        /// Builds a new "Thor's counsel" topic on each call from EndlessHugin's texts. It is not
        /// stored in Topics, so MergeDefaults and Parse never touch it.
        /// </summary>
        internal static Topic Counsel()
        {
            // The title is fixed and never read from the lines file.
            var t = new Topic { Title = "Thor's counsel" };
            // Adds one question whose answer comes from the given function. When
            // Thor.HandlesDungeons is true, each "Stone of Sveigoir" in the answer becomes "me",
            // so Thor speaks of himself. If the function throws, the question is left out and the
            // others still come.
            void T(string q, Func<string> a) { try { t.Items.Add((q, a().Replace("Stone of Sveigoir", Thor.HandlesDungeons ? "me" : "Stone of Sveigoir"))); } catch { } }
            // The answers are produced when Counsel runs, so they match the state at that moment.
            T("Inside a dungeon", EndlessHugin.InsideText);
            T("When a dungeon fades", EndlessHugin.ResetText);
            T("Dungeon maps", EndlessHugin.MapsText);
            // Only when Thor doesn't handle dungeons himself does this question appear. When he
            // does, the Stone has no part to explain.
            if (!Thor.HandlesDungeons) T("The Stone of Sveigoir", EndlessHugin.PortalText);
            // Holds three or four questions, fewer if a text function throws.
            return t;
        }

        /// <summary>Thor's figures are filled in from the player's settings, so he speaks true.</summary>
        internal static string Fill(string s)
        {
            // Null and empty strings both give "", so callers never get null back.
            if (string.IsNullOrEmpty(s)) return "";
            // When anything throws, the unfilled string is returned, so raw placeholders show
            // rather than nothing.
            try
            {
                // A null setting counts as empty. Surrounding spaces are ignored before the key is
                // matched.
                string key = (CorruptedStones.AppearAfterKey.Value ?? "").Trim();
                // With no key, {awaken_after} reads "the very start". Otherwise the key goes
                // through Pretty, so "defeated_bonemass" gives "Bonemass falls".
                string waits = key.Length == 0 ? "the very start" : Pretty(key);
                // Replaced in this order. Text inserted by StonesText, FindText and WinRuleText is
                // itself filled only for placeholders replaced after it, which are {fail_distance}
                // and {player}. The "0.#" format drops a zero decimal, so 3.0 prints "3" and 2.5
                // prints "2.5". The "0" format prints whole numbers, so 12.6 would print "13".
                // Numbers use the current culture, so the decimal mark may be a comma. {player}
                // becomes "traveller" when there is no local player.
                return s
                    .Replace("{stones}", CorruptedStones.Count.Value.ToString())
                    .Replace("{wave_minutes}", CorruptedStones.WaveMinutes.Value.ToString("0.#"))
                    .Replace("{wave_seconds}", CorruptedStones.WaveSeconds.Value.ToString("0"))
                    .Replace("{elites}", CorruptedStones.EliteCount.Value.ToString())
                    .Replace("{gear}", CorruptedStones.StoneDrops.Value.ToString())
                    .Replace("{awaken_after}", waits)
                    .Replace("{appear}", key.Length == 0
                        ? "They have stood since this world began, in every land, waiting."
                        : "They rise when " + waits + ". Watch for them then.")
                    .Replace("{wake_distance}", CorruptedStones.WakeDistance.Value.ToString("0.#"))
                    .Replace("{stones_text}", EndlessHugin.StonesText())
                    .Replace("{find_stones}", StoneMapCircles.FindText())
                    .Replace("{win_rule}", CorruptedStones.WinRuleText())
                    .Replace("{fail_distance}", CorruptedStones.FailDistance.Value.ToString("0"))
                    .Replace("{player}", Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "traveller");
            }
            catch { return s; }
        }

        /// <summary>
        /// Turns a setting key into words for "They rise when …". Case is ignored. An unknown key
        /// is returned exactly as given, so the sentence then shows the raw key.
        /// </summary>
        private static string Pretty(string key)
        {
            // Lower-cased with the invariant culture, so "DEFEATED_GDKING" and "defeated_gdking"
            // both match, whatever the system language.
            switch (key.ToLowerInvariant())
            {
                // Example: key "defeated_eikthyr" makes {appear} read "They rise when Eikthyr
                // falls. Watch for them then."
                case "defeated_eikthyr": return "Eikthyr falls";
                // Here the phrase starts with "the", because it ends a sentence that begins "They
                // rise when".
                case "defeated_gdking": return "the Elder falls";
                // "defeated_bonemass" gives "Bonemass falls".
                case "defeated_bonemass": return "Bonemass falls";
                // "defeated_dragon" gives "Moder falls".
                case "defeated_dragon": return "Moder falls";
                // "defeated_goblinking" gives "Yagluth falls".
                case "defeated_goblinking": return "Yagluth falls";
                // Again the phrase starts with "the", as it ends the "They rise when" sentence.
                case "defeated_queen": return "the Queen falls";
                // "defeated_fader" gives "Fader falls".
                case "defeated_fader": return "Fader falls";
                // Returns the trimmed key as it stood in the settings, in its original case.
                default: return key;
            }
        }
    }
}
