/*
 * Builds Hugin's tutorial texts about Eternal from the live config, adds them once to a Tutorial's
 * m_texts list, and can rewrite them later, so each message names only rules and keys actually in
 * force. TutorialAwake stores the Tutorial it filled in _tutorial, which is what Refresh later
 * walks. Those two, PlacePiecePostfix and InventoryChanged are shaped as Harmony postfixes that
 * Hook can attach by method name. InventoryChanged checks the local player's inventory against the
 * parsed stone cost (cached in _cost) and starts a delayed display, with _pending stopping a
 * second one from starting during the wait. NearestStone and LandingSpot compute positions around
 * a built stone or the player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Hugin's tutorial texts about Eternal: the Stone of Sveigoir, the inside of a dungeon, what
    /// happens when it fades, the dungeon maps and the Corrupted Stones of Sveigðir.
    ///
    /// When Thor speaks instead of Hugin, none of these texts are registered.
    /// </summary>
    internal static class EndlessHugin
    {
        /// <summary>
        /// These names serve both as each entry's m_name and as the key given to HaveSeenTutorial,
        /// so Add, Refresh and InventoryChanged all find the texts through them.
        /// </summary>
        public const string KPortal = "BrareVia_Portal2";
        public const string KInside = "BrareVia_Inside2";
        public const string KReset = "BrareVia_Reset2";
        public const string KMaps = "BrareVia_Maps1";
        public const string KTotems = "BrareVia_Totems1";

        /// <summary>
        /// The Tutorial last filled by TutorialAwake; it stays null until then, and Refresh returns
        /// without doing anything while it is null.
        /// </summary>
        private static Tutorial _tutorial;

        /// <summary>
        /// Takes the Harmony instance, but in this body it patches nothing and only writes the log
        /// line.
        /// </summary>
        public static void Apply(Harmony h)
        {
            // Thor said it all.
            BrareViaPlugin.Log.LogInfo("Hugin: silent about Eternal - Thor tells it all.");
        }

        // ---- patching ---------------------------------------------------

        private static void Hook(Harmony h, Type t, string method, string postfix)
        {
            // AccessTools.Method also finds non-public methods; a null result means no method of
            // that name, and then only this one message stays unhooked.
            MethodInfo m = AccessTools.Method(t, method);
            if (m == null)
            {
                BrareViaPlugin.Log.LogWarning("Hugin: " + t.Name + "." + method +
                    " not found; that Hugin message is disabled.");
                return;
            }

            try
            {
                // The postfix is looked up by name among this class's private static methods, so
                // the string must match one exactly. A patch failure is caught here, so the other
                // hooks are still tried.
                h.SafePatch(m, postfix: new HarmonyMethod(typeof(EndlessHugin)
                    .GetMethod(postfix, BindingFlags.Static | BindingFlags.NonPublic)));
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Hugin: could not patch " + t.Name + "." + method + ": " + e.Message);
            }
        }

        // ---- the tutorial messages --------------------------------------

        private static void TutorialAwake(Tutorial __instance)
        {
            try
            {
                // Nothing is added when Hugin is off or the game object has no text list.
                if (!BrareViaPlugin.HuginEnabled.Value || __instance == null || __instance.m_texts == null) return;
                if (Thor.InsteadOfHugin) return;
                // Stored before the texts are added, so Refresh can find this instance later even
                // if one Add throws.
                _tutorial = __instance;
                // Each text is built from the config at this moment. Add skips names already
                // present, so running this again on the same Tutorial adds no duplicates.
                Add(__instance, KPortal, "Eternal",   "The Stone of Sveigoir", PortalText());
                Add(__instance, KInside, "Eternal",   "Inside the dungeon",    InsideText());
                Add(__instance, KReset,  "Eternal",   "When the dungeon fades", ResetText());
                Add(__instance, KMaps,   "Eternal",   "Dungeon maps",          MapsText());
                Add(__instance, KTotems, "Eternal",   "Corrupted Stones of Sveigðir", StonesText());
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Hugin: could not register tutorial texts: " + e.Message);
            }
        }

        // Rewrites the registered texts, so they follow a config change without a restart.
        public static void Refresh()
        {
            if (_tutorial == null || _tutorial.m_texts == null) return;
            // Only m_text is replaced, and only for the five names above; topic, label and every
            // other entry are left as they are.
            foreach (Tutorial.TutorialText txt in _tutorial.m_texts)
            {
                if (txt == null) continue;
                if (txt.m_name == KPortal) txt.m_text = PortalText();
                else if (txt.m_name == KInside) txt.m_text = InsideText();
                else if (txt.m_name == KReset) txt.m_text = ResetText();
                else if (txt.m_name == KMaps) txt.m_text = MapsText();
                else if (txt.m_name == KTotems) txt.m_text = StonesText();
            }
        }

        private static void Add(Tutorial t, string name, string topic, string label, string text)
        {
            // Entries are unique by m_name; a null entry in the list is skipped instead of
            // throwing.
            if (t.m_texts.Any(x => x != null && x.m_name == name)) return;
            t.m_texts.Add(new Tutorial.TutorialText { m_name = name, m_topic = topic, m_label = label, m_text = text });
        }

        // The messages are assembled from the config the stone actually follows, because a
        // message that names requirements or a key that isn't true is worse than no
        // message at all.
        internal static string PortalText()
        {
            // With the stone at spawn the text points to Thor; otherwise it lists the build cost
            // through CostWords.
            bool spawnStone = Thor.StoneAtSpawn;
            string build = spawnStone
                ? "The Stone of Sveigoir stands near Thor at the world's spawn.\n\n"
                : "You carry what it takes to build a Stone of Sveigoir: " + CostWords() +
                    ". Build it with the hammer (Misc tab).\n\n";

            // When PortalKey is null, the text names E as the key.
            return build +
                   "Look at its doorway and press " + (BrareViaPlugin.PortalKey != null ? BrareViaPlugin.PortalKey.Value.ToString() : "E") +
                   " to touch it and enter a cave dungeon. The Stone of Sveigoir opens the regular BrareVia and the cave dungeons, one picked at random.";
        }

        internal static string InsideText()
        {
            // Each optional clause appears only while its switch is on, so the text changes with
            // the difficulty, drop and crafting settings.
            return "This dungeon runs far longer than any crypt, and it belongs to one biome only. " +
                   "What lurks here is chosen by the gear you wear and your skill" +
                   ((Difficulty.PovActive || EternalSkillTree.Active) ? " and level" : "") +
                   ". Elite brutes wait in its largest rooms, and they grow stronger as you do. " +
                   "They are not the true bosses of the world." +
                   (BrareViaPlugin.NoProgressionDrops.Value
                       ? " They carry no trophies or boss relics."
                       : "") +
                   "\n\nA map of this dungeon is drawn over your minimap. Press " +
                   BrareViaPlugin.MapKey.Value + " for a large one, and use the Map settings button below your inventory to change either. " +
                   "Creatures you have found appear on it and follow as they move." +
                   "\n\nTake the exit door to return to the place where you entered." +
                   (BrareViaPlugin.NoCrafting.Value
                       ? "\n\nNothing can be crafted in this dungeon, and no crafting station can be built here."
                       : "") +
                   "\n\nLeave in any way, or die, and this dungeon is gone for good.";
        }

        // Saying what the stones are for.
        internal static string StonesText()
        {
            // The key comparison ignores case, so "Defeated_Bonemass" also gives the Bonemass
            // opening. "0.#" keeps at most one decimal: 12.34 gives "12.3" and 5 gives "5".
            return (string.Equals(CorruptedStones.AppearAfterKey.Value, "defeated_bonemass",
                        StringComparison.OrdinalIgnoreCase) ? "With Bonemass gone, something has stirred. " : "Something has stirred. ")
                + "Corrupted Stones of Sveigðir have suddenly appeared all around the world, in every " +
                  "land, wrapped in red mist.\n\n"
                + "Walk up to one (within " + CorruptedStones.WakeDistance.Value.ToString("0.#") +
                  " m) and it awakens by itself. For " + CorruptedStones.WaveMinutes.Value.ToString("0.#") +
                  " minutes it sends wave after wave of that land's creatures, and " +
                  CorruptedStones.EliteCount.Value + " fearsome elites among them. " +
                  (CorruptedStones.RequireClear.Value
                      ? "Hold until the time runs out and slay everything it sent, and the stone bursts apart"
                      : "Hold until the time runs out, and the stone bursts apart") +
                  ", leaving gear made for you, and another rises far away.\n\n"
                + "If nobody is left standing near it, the creatures vanish, the stone goes quiet and " +
                  "waits for you to try again.";
        }

        internal static string MapsText()
        {
            // The crypt clause depends on MapVanillaDungeons, and the Path of Valheiman paragraph
            // appears only when PovBridge.Present is true.
            return "A map of this dungeon is drawn for you, room by room, in brarevia" +
                   (BrareViaPlugin.MapVanillaDungeons.Value
                       ? " and in the world's own crypts, caves and mines"
                       : "") +
                   ". Press " + BrareViaPlugin.MapKey.Value +
                   " for a large one; the mouse wheel zooms it." +
                   (PovBridge.Present
                       ? "\n\nPath of Valheiman draws a dungeon map of its own. While this one is shown, that one is " +
                         "hidden. If you would rather keep Path of Valheiman's map, open your inventory, press Map " +
                         "settings below it, and set \"Map to use\" to Path of Valheiman. You can change it back at any time."
                       : "") +
                   "\n\nThe Map settings button below your inventory changes how visible, how close and how large the " +
                   "maps are, and whether they appear in the world's own dungeons.";
        }

        internal static string ResetText()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // The first two paragraphs are always present; only the loot paragraph below depends
            // on the config.
            sb.Append("This dungeon lasts for one run: it is not cleared on a timer.");
            sb.Append("\n\nIf you die here, or leave in any way, the dungeon is deleted for good. " +
                      "Return to the same entrance to open another one; your tombstone is carried back to " +
                      "that entrance.");
            // Appended only when it is actually in force, because telling the player about a
            // system that is off is a lie.
            if (PovBridge.Present && BrareViaPlugin.LootGateEnabled.Value)
            {
                sb.Append("\n\nLoot from here follows the bosses already felled: ");
                // Values are compared ignoring case; any value other than NextBiome or Theme gives
                // the third wording.
                string bm = BrareViaPlugin.LootBiomeMode.Value;
                sb.Append(bm.Equals("NextBiome", StringComparison.OrdinalIgnoreCase)
                    ? "it comes from the next biome you are meant to conquer."
                    : bm.Equals("Theme", StringComparison.OrdinalIgnoreCase)
                        ? "it comes from the dungeon's own biome once its boss has fallen."
                        : "it comes only from biomes whose boss has fallen.");
            }
            return sb.ToString();
        }

        // The recipe phrased for a person: "240 Copper, 200 Tin, 100 Obsidian Chunk and 50 Wood".
        private static string CostWords()
        {
            // Splits "Copper:240,Tin:200,Wood" into "240 Copper", "200 Tin" and "1 Wood". The
            // amount is copied as text and is not parsed, unlike in Cost, so "Tin:x" reads "x
            // Tin".
            List<string> parts = BrareViaPlugin.PortalCost.Value
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(':'))
                .Select(kv => (kv.Length > 1 ? kv[1].Trim() : "1") + " " + kv[0].Trim())
                .ToList();
            // Reached when the config holds only commas, so no entries remain.
            if (parts.Count == 0) return "gathered materials";
            if (parts.Count == 1) return parts[0];
            // Three parts give "240 Copper, 200 Tin and 1 Wood"; two give "240 Copper and 200
            // Tin".
            return string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts.Last();
        }

        // ---- the stone --------------------------------------------------

        private static void PlacePiecePostfix(object[] __args)
        {
            // The first argument of Player.PlacePiece is the piece; a Stone of Sveigoir's object
            // name carries the prefab's "stonerift" prefix.
            Piece piece = __args != null && __args.Length > 0 ? __args[0] as Piece : null;
            // The prefix test is ordinal and therefore case-sensitive.
            if (piece != null && piece.gameObject.name.StartsWith("stonerift", StringComparison.Ordinal))
            {
                // Passes the built stone's position, so the message can be placed beside that
                // stone.
                ShowNear(KPortal, piece.transform.position);
            }
        }


        /// <summary>
        /// The config text _cost was parsed from; a different text forces a new parse.
        /// </summary>
        private static string _costSrc;
        private static List<(string, int)> _cost;
        /// <summary>
        /// True from the moment a pickup display is scheduled until its coroutine clears it.
        /// </summary>
        private static bool _pending;

        // Parsed once, and only again when the config text changes.
        private static List<(string mat, int need)> Cost()
        {
            string raw = BrareViaPlugin.PortalCost.Value;
            // Compared by string value, so only an edit to the cost text causes a new parse.
            if (_cost != null && raw == _costSrc) return _cost;
            _costSrc = raw;
            _cost = raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Split(':'))
                .Select(kv =>
                {
                    int n;
                    // A missing or non-numeric count becomes 1: "Tin:x" and "Tin" both need 1 Tin.
                    // int.TryParse accepts surrounding spaces, so "Tin: 200" needs 200.
                    return (mat: kv[0].Trim(), need: kv.Length > 1 && int.TryParse(kv[1], out n) ? n : 1);
                })
                .ToList();
            return _cost;
        }

        private static void InventoryChanged(Inventory __instance)
        {
            try
            {
                string trigger = BrareViaPlugin.HuginPickupTrigger.Value;
                // "Off" (any case) turns the pickup trigger off; "All" needs every material in
                // full, and any other value fires on the first material held.
                if (_pending || !BrareViaPlugin.HuginEnabled.Value ||
                    trigger.Equals("Off", StringComparison.OrdinalIgnoreCase)) return;
                Player p = Player.m_localPlayer;
                // GetAllItems walks the grid and allocates a list. This is called on every
                // change to every inventory in the game, so the cheap tests go first.
                if (p == null || __instance == null || !ReferenceEquals(__instance, p.GetInventory())) return;
                // Once the portal text has been seen, it is shown again only while HuginAlwaysShow
                // is on.
                if (!BrareViaPlugin.HuginAlwaysShow.Value && p.HaveSeenTutorial(KPortal)) return;

                List<(string mat, int need)> need = Cost();
                // With no cost entries, the pickup never triggers the message.
                if (need.Count == 0) return;
                List<ItemDrop.ItemData> items = __instance.GetAllItems();
                bool any = false, all = true;
                // Stacks are summed across slots by drop prefab name, ignoring case. Needing 240
                // Copper while holding stacks of 100 and 50 gives have 150: any becomes true and
                // all false, so "All" does not fire but the other mode does.
                foreach (var (mat, n) in need)
                {
                    int have = 0;
                    foreach (ItemDrop.ItemData it in items)
                        if (it != null && it.m_dropPrefab != null && string.Equals(it.m_dropPrefab.name, mat, StringComparison.OrdinalIgnoreCase)) have += it.m_stack;
                    if (have > 0) any = true;
                    if (have < n) all = false;
                }
                bool fire = trigger.Equals("All", StringComparison.OrdinalIgnoreCase) ? all : any;
                if (!fire) return;

                // Set before the coroutine starts, so further inventory changes during the delay
                // return at the first test.
                _pending = true;
                BrareViaPlugin.Instance.StartCoroutine(PickupShow());
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Hugin pickup check failed: " + e.Message); }
        }

        private static IEnumerator PickupShow()
        {
            // _pending is cleared only after the wait, so at most one pickup display is waiting at
            // a time.
            yield return new WaitForSeconds(1.5f);
            _pending = false;
            Show(KPortal);
        }


        public static void Show(string key)
        {
            // No stone position is passed, so nothing ties the message to a stone.
            ShowNear(key, null);
        }

        public static void ShowNear(string key, Vector3? stone)
        {
        }

        // The nearest built Stone of Sveigoir within 25 m of `from`, or null when there is none.
        private static Vector3? NearestStone(Vector3 from)
        {
            Vector3? best = null;
            // 625 is 25 squared and is compared with sqrMagnitude, avoiding a square root: a stone
            // 20 m away gives 400 and counts, one 30 m away gives 900 and does not.
            float bestD = 625f;
            // FindObjectsSortMode.None: the order is not used, and sorting every Piece in a
            // loaded world only to pick a minimum by distance is wasted work every cast.
            foreach (Piece p in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                // Matches the same case-sensitive "stonerift" prefix as PlacePiecePostfix.
                if (p == null || !p.gameObject.name.StartsWith("stonerift", StringComparison.Ordinal)) continue;
                float d = (p.transform.position - from).sqrMagnitude;
                if (d < bestD) { bestD = d; best = p.transform.position; }
            }
            return best;
        }

        // Where Hugin lands: beside the stone, or 4 m ahead of the player.
        private static Vector3 LandingSpot(Player p, Vector3? stone)
        {
            Vector3 me = p.transform.position;

            if (stone.HasValue)
            {
                // He stands to the stone's side, conspicuous without blocking the doorway.
                Vector3 out_ = me - stone.Value;
                // Flattened so Hugin stands at the stone's height and is not lifted or sunk by a
                // slope between player and stone.
                out_.y = 0f;
                // A player standing on the stone's point gives no direction, so the player's
                // facing is used instead.
                if (out_.sqrMagnitude < 0.01f) out_ = p.transform.forward;
                out_.Normalize();
                // Cross(up, out) is horizontal and at right angles to out: for out (0,0,1) it is
                // (1,0,0), and the spot is stone + (1.5, 0, 2.5).
                Vector3 side = Vector3.Cross(Vector3.up, out_);
                return stone.Value + out_ * 2.5f + side * 1.5f;
            }

            var cam = GameCamera.instance;
            // The camera's direction is flattened; when looking nearly straight up or down it
            // shrinks toward zero, and the player's facing takes its place.
            Vector3 fwd = cam != null ? cam.transform.forward : p.transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = p.transform.forward;
            return me + fwd.normalized * 4f;
        }

        public static IEnumerator ShowLater(string key, float seconds)
        {
            // An iterator only: it waits and shows the message only when a caller runs it with
            // StartCoroutine.
            yield return new WaitForSeconds(seconds);
            Show(key);
        }
    }
}
