using System;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Steamworks;

namespace BrareVia {
    // Once Kall Fimbulbringer has been killed, Odin and Thor go into hiding and
    // a Viking of the hood takes Thor's place. The Shrine NPC's dialogue is
    // rewritten for him, and his helmet, weapon and colours are swapped.
    internal static class Succession {
        /// <summary>
        /// Stays null until Init binds it, and Active treats a null entry as enabled.
        /// </summary>
        private static ConfigEntry<bool> _on;
        private static ConfigEntry<string> _thorName;
        /// <summary>
        /// A binding failure is only logged, which leaves both fields null; Active and ThorName
        /// then fall back to their built-in behaviour.
        /// </summary>
        internal static void Init(ConfigFile cfg) {
            try {
                _on = cfg.Bind(
                    "Succession", "Enabled", true,
                    "After Kall Fimbulbringer is beaten, Odin and Thor go into "
                    + "hiding and a Viking of the hood takes Thor's place (his "
                    + "talk, his counsel, repairs, and the old stories). "
                    + "Restart the game after changing.");
                _thorName = cfg.Bind(
                    "Succession", "ThorsHeirName", "Ketil Stormhood",
                    "The name of the Viking who stands in for Thor.");
            } catch (Exception e) {
                BrareViaPlugin.Log?.LogWarning(
                    "Succession: config binding failed: " + e.Message);
            }
        }

        // Whether Kall is beaten, cached for a second.
        private static float _at;
        /// <summary>
        /// _cached holds the last defeat check and _at is the unscaled time at which that result
        /// expires.
        /// </summary>
        private static bool _cached;
        internal static bool Active {
            get {
                // A disabled switch returns false at once and leaves the cache untouched, so
                // turning it back on may reuse an older result.
                if (_on != null && !_on.Value) return false;
                // Unscaled time keeps the cache expiring even while the time scale is zero. For
                // example, a check made at 10.3 s is reused until 11.3 s.
                if (Time.unscaledTime < _at) return _cached;
                _at = Time.unscaledTime + 1f;
                // A throwing check counts as not defeated, and that false result is also kept for
                // a full second.
                try { _cached = DungeonChoiceUI.KallDefeated(); }
                catch { _cached = false; }
                return _cached;
            }
        }
        /// <summary>
        /// An unbound or empty setting gives the default name, so the NPC is never left without a
        /// name.
        /// </summary>
        internal static string ThorName {
            get {
                return (_thorName == null || string.IsNullOrEmpty(_thorName.Value))
                    ? "Ketil Stormhood" : _thorName.Value;
            }
        }

        // The line rewriter.
        internal static string ThorText(string t) {
            // Ordinal, case-sensitive replacement: only the exact wording, punctuation included,
            // is rewritten, and a sentence phrased any other way passes through unchanged.
            string R(string s, string from, string to) {
                return s.Replace(from, to);
            }
            // Null or empty text is handed back as it is, with no topics appended.
            if (string.IsNullOrEmpty(t)) return t;
            string h = ThorName;
            // With (?m), ^ and $ match at every line, so each line that starts with NAME: is
            // replaced whole, whatever follows the colon.
            t = Regex.Replace(t, "(?m)^NAME:.*$", "NAME: " + h);
            // The literal {player} token is kept in the new greeting, just as it appears in the
            // other dialogue lines.
            t = Regex.Replace(t, "(?m)^GREETING:.*$",
                "GREETING: Hail, {player}. I am " + h
                + ", a Viking of the hood. Thor held this post until Odin asked "
                + "him to go where the great halls end, and Odin asked me to "
                + "keep it in his place. The tenth world groans under strange "
                + "stones and stranger halls. Ask, and I will tell you what I "
                + "know.");
            // Dialogue: any line that names the lightning or names Thor's father.
            t = R(t, "when you wake them, my lightning answers",
                "when you wake them, Thor's lightning still answers");
            // Whole sentences are matched here, so a script that splits this text across two lines
            // keeps its original wording.
            t = R(t, "A god may watch. A god may not fight your battles for you. When it is over, I return here.",
                "I am no god. I watch, and I do not fight your battles for you. When it is over, I go back to my post.");
            // These three replacements do not overlap, so their order does not change the result.
            t = R(t, "He swore to find Godheim and my father", "He swore to find Godheim and Odin");
            t = R(t, "I say he found my father.", "I say he found Odin.");
            t = R(t, "My father made him a god-king", "Odin made him a god-king");
            t = R(t, "My father keeps his own counsel.",
                "Odin keeps his own counsel, and now he has gone.");
            // Everything from the kin topic's headline on is replaced by the new
            // topics; where there is no such headline, they are appended.
            int at = t.IndexOf("[Thor and His Kin]", StringComparison.Ordinal);
            // The same format as the script: a bracketed topic headline followed by Q:/A: pairs.
            // The trailing newline ends the text.
            const string fresh =
                "[Thor and Odin]\n"
                + "Q: Where is Thor?\n"
                + "A: Gone into hiding, like Odin. They say he waits at the far "
                + "end of the cave dungeons, deep in the halls, and that he is "
                + "stronger now than any foe you have beaten, Kall included. Do "
                + "not walk in unready.\n"
                + "Q: Why you?\n"
                + "A: Odin asked me to take over, and said he had to leave. I do "
                + "not know what he fears. I know I would rather have this post "
                + "than ask.\n"
                + "Q: What of Thor's hammer?\n"
                + "A: Mjölnir returns to Thor's hand however far it flies. The "
                + "giants learned to dislike that. I carry no hammer, only my "
                + "hood.\n"
                + "Q: Where are Thor's goats?\n"
                + "A: Tanngrisnir and Tanngnjóstr? Eaten, and risen again, and "
                + "eaten. Do not ask a hungry man about a god's dinner.\n"
                + "Q: Who is Thrúðr?\n"
                + "A: Thor's daughter, Odin's granddaughter, and her name means "
                + "strength. The stone that carries her name carries her "
                + "father's lightning.\n\n"
                + "[The false gods]\n"
                + "Q: Are Thor and Odin truly gods?\n"
                + "A: I do not think so. I think they are false gods, and worse "
                + "than false: demons that took the names of gods and let men "
                + "worship them. I keep this post because someone must, and "
                + "because the work is useful. I do not kneel to either of them.\n"
                + "Q: Where did they come from?\n"
                + "A: The old teachers of the Book say it began at Babel. Men "
                + "built a tower to make a name for themselves, and the Lord "
                + "confused their speech and scattered them over the earth. I "
                + "believe the powers that men then bowed to went with them, "
                + "under new names in every land: in the north they were called "
                + "Odin and Thor. When that tower fell, those powers came to the "
                + "ends of the world, and one of those ends is this place.\n"
                + "Q: What does the Book say about gods like these?\n"
                + "A: That the nations' gods are no gods. Moses wrote that "
                + "Israel sacrificed to demons, not to God, to gods they had not "
                + "known. A psalm says the same of the sacrifices of Canaan, and "
                + "Paul told the Corinthians that what the pagans offer, they "
                + "offer to demons. I only read what is written, {player}. I do "
                + "not say it as a threat.\n"
                + "Q: What has the flood to do with it?\n"
                + "A: Before Babel there was the flood. The Book says the sons "
                + "of God took wives from among the daughters of men and their "
                + "children were the Nephilim, the mighty men of old, men of "
                + "renown. The earth filled with violence, and the Lord sent the "
                + "flood and kept only Noah and his house. The old Book of "
                + "Enoch, which not every teacher keeps, says the spirits of "
                + "those giants were never at rest and became the demons that "
                + "haunt the world. If that is so, a thunder-god and a one-eyed "
                + "father of the slain are not strange to find.\n"
                + "Q: Are the giants of the north the Nephilim?\n"
                + "A: I cannot say. The Norse told of jotnar, giants of frost "
                + "and stone, and the Book tells of the giants of old, the sons "
                + "of Anak and the Rephaim, who men feared. Whether they are one "
                + "people in two tales, I do not know. I know the Forsaken here "
                + "are older than anything in the sagas.\n"
                + "Q: What are the Forsaken, then?\n"
                + "A: Odin's servants, not his enemies. The tale he tells the "
                + "newly arrived is that the Forsaken are ancient powers gone "
                + "cruel, and that you were brought here to put them down. I "
                + "believe it is the other way round: they are his wardens and "
                + "his hounds. Eikthyr, the Elder, Bonemass, Moder, Yagluth, the "
                + "Queen and Fader each hold a stretch of this land for him, and "
                + "each guards the way to the next.\n"
                + "Q: Why would Odin want to torment men?\n"
                + "A: A false god lives on worship and on fear. The Book says "
                + "the demons the nations bowed to wanted offerings and "
                + "homage, and he has a hall of the slain to fill. A world "
                + "where men fight, die and rise again over and over is a "
                + "harvest to him. I cannot read his mind. I only look at what "
                + "this place does to those brought into it.\n"
                + "Q: Then why do the Forsaken's powers help me?\n"
                + "A: A leash is also a gift to a dog that obeys. Their trophies "
                + "and powers keep you coming back and keep you fighting, and "
                + "each one you take is a step deeper into the hunt he laid "
                + "out. I take no power from them myself. I leave that to you "
                + "to weigh.\n"
                + "Q: Why does Thor wait deep in the dark?\n"
                + "A: He is a god of storms and war, and strong with the old "
                + "power. He went to ground, and a creature like that does not "
                + "hide because it is weak. Do not go in unprepared. He is "
                + "stronger than Kall.\n"
                + "Q: Can you prove any of this?\n"
                + "A: No. I tell you what I believe and why, and I leave it to "
                + "you to weigh it. A man who knows the old books and the old "
                + "gods well can say it plainly and let you judge.\n";
            // When the headline is found, everything from it to the end of the text is dropped,
            // including any topics that follow it. For example, with the headline at index 120,
            // the first 120 characters are kept and the new block goes after them. Otherwise the
            // trailing whitespace is trimmed and a blank line separates the old text from the
            // block.
            t = at >= 0
                ? t.Substring(0, at) + fresh
                : t.TrimEnd() + "\n\n" + fresh;
            return t;
        }

        // The stand-in's gear: each returns the normal value while the
        // succession is not active.
        internal static string HelmetFor(string normal) {
            // The gear methods check Active again on each call, so they follow the state that is
            // cached for up to a second.
            return !Active ? normal : "HelmetMage";
        }
        internal static string WeaponFor(string normal) {
            return !Active ? normal : "";
        }
        internal static string HairColourFor(string normal) {
            // A fixed colour string replaces the normal hair colour.
            return !Active ? normal : "#3A2E25";
        }
        internal static string CapeColourFor(string normal) {
            // A fixed colour string replaces the normal cape colour.
            return !Active ? normal : "#26262E";
        }
    }

    // TMP texts that wake set to end in an ellipsis are switched to plain
    // truncation; any other overflow mode is left alone.
    internal static class TmpEllipsisFix {
        /// <summary>
        /// These are filled once by Apply. The postfix depends on them, and it is only installed
        /// after all three are set.
        /// </summary>
        private static PropertyInfo _overflow;
        private static object _ellipsis;
        private static object _truncate;

        /// <summary>
        /// Resolving the types by name means the code needs no compile-time TMPro reference. If any
        /// type or the property is missing, Apply returns without patching anything.
        /// </summary>
        internal static void Apply(Harmony h) {
            Type tg = AccessTools.TypeByName("TMPro.TextMeshProUGUI");
            Type tp = AccessTools.TypeByName("TMPro.TMP_Text");
            Type enm = AccessTools.TypeByName("TMPro.TextOverflowModes");
            if (tg == null || tp == null || enm == null) return;
            _overflow = tp.GetProperty("overflowMode", BindingFlags.Instance | BindingFlags.Public);
            if (_overflow == null) return;
            // The values are parsed as boxed enum members, which is why the postfix compares them
            // with Equals and not with ==.
            _ellipsis = Enum.Parse(enm, "Ellipsis");
            _truncate = Enum.Parse(enm, "Truncate");
            // Only the UI text class's Awake is patched, so other TMP_Text subclasses keep their
            // overflow mode.
            MethodInfo awake = AccessTools.Method(tg, "Awake");
            if (awake != null)
                h.SafePatch(awake, postfix: new HarmonyMethod(typeof(TmpEllipsisFix), nameof(AwakePostfix)));
        }

        /// <summary>
        /// Runs after each UI text's Awake. Any reflection error is swallowed, so a failed read or
        /// write leaves the component as it was.
        /// </summary>
        private static void AwakePostfix(object __instance) {
            try {
                if (__instance != null && Equals(_overflow.GetValue(__instance, null), _ellipsis))
                    _overflow.SetValue(__instance, _truncate, null);
            } catch {
            }
        }
    }
}
