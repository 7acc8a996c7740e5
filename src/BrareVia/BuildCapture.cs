/*
 * Turns the building pieces around the local player into a text file. Run reads the console
 * arguments, lists each Piece within the radius and writes one pipe-separated line per piece,
 * giving its offset and yaw relative to where the player stands and faces. It then saves the text
 * under Folder and prints a tally per prefab. F writes every number with the invariant culture, so
 * the decimal mark is always a dot. Nothing is saved when listing the pieces fails or none are
 * found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // eternal_capture: records the building pieces around the player, so they can be used
    // as samples for Eternal's own builders.
    //
    //   1. Build the thing in Valheim.
    //   2. Stand in the middle of it, turn until facing the way its front faces, and type
    //      eternal_capture <name> [radius] [-nochests] [-items] [what it is for ...]
    //   3. A file is written that says where every piece is, relative to where you stood and
    //      which way you were facing.
    internal static class BuildCapture
    {
        /// <summary>
        /// Recomputed on each read; the folder itself is only created when a capture is saved.
        /// </summary>
        internal static string Folder => Path.Combine(BepInEx.Paths.BepInExRootPath, "Eternal_Captures");

        internal static void Run(Terminal.ConsoleEventArgs args)
        {
            Terminal term = args.Context;
            Player player = Player.m_localPlayer;
            if (player == null) { term.AddString("Eternal capture: you are not in a world."); return; }

            if (args.Length < 2)
            {
                term.AddString("Eternal capture: stand in the middle of what you built, facing the way its front faces, and type:");
                term.AddString("  eternal_capture <name> [radius] [-nochests] [-items] [what it is for ...]   (-nochests leaves chests out; chests are kept empty unless you add -items)");
                term.AddString("  e.g. eternal_capture hall 18 the jarl's hall, where the ruler sits   (radius 5 to 60, default 20)");
                term.AddString("Files are saved in: " + Folder);
                return;
            }

            // Clean turns every character other than a letter, digit, '_' or '-' into '_', so
            // "../x" becomes "___x".
            string name = Clean(args[1]);
            float radius = 20f;
            int restartFrom = 2;
            // The third argument counts as the radius only if it parses as a number; otherwise the
            // flags or purpose start there. A value of 100 clamps to 60 and 3 clamps to 5.
            if (args.Length > 2 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float r))
            { radius = Mathf.Clamp(r, 5f, 60f); restartFrom = 3; }

            StringBuilder purpose = new StringBuilder();
            bool noChests = false;
            bool items = false;
            for (int i = restartFrom; i < args.Length; i++)
            {
                if (string.Equals(args[i], "-nochests", StringComparison.OrdinalIgnoreCase)) { noChests = true; continue; }
                if (string.Equals(args[i], "-items", StringComparison.OrdinalIgnoreCase)) { items = true; continue; }
                if (purpose.Length > 0) purpose.Append(' ');
                purpose.Append(args[i]);
            }
            if (args.Length > 2 && string.Equals(args[2], "-nochests", StringComparison.OrdinalIgnoreCase)) noChests = true;

            Vector3 centre = player.transform.position;
            float yaw = player.transform.eulerAngles.y;
            List<Piece> pieces = new List<Piece>();
            try { Piece.GetAllPiecesInRadius(centre, radius, pieces); }
            catch (Exception e) { term.AddString("Eternal capture: could not list pieces (" + e.Message + ")."); return; }

            StringBuilder data = new StringBuilder();
            data.AppendLine("# Eternal capture");
            data.AppendLine("name=" + name);
            data.AppendLine("purpose=" + purpose);
            data.AppendLine("radius=" + radius.ToString("0.#", CultureInfo.InvariantCulture));
            data.AppendLine("centre=" + F(centre.x) + "," + F(centre.y) + "," + F(centre.z));
            data.AppendLine("yaw=" + F(yaw));
            data.AppendLine("# prefab|x|z|y above centre|height above ground|rotX|rotY (relative to your facing)|rotZ|extra");

            SortedDictionary<string, int> counts = new SortedDictionary<string, int>();
            int written = 0;
            int skippedChests = 0;
            // Rotating by minus the player's yaw puts offsets in the player's frame. Facing yaw
            // 90, a piece one metre along world +x comes out as rel (0, 0, 1), one metre straight
            // ahead.
            Quaternion undo = Quaternion.Euler(0f, -yaw, 0f);
            foreach (Piece p in pieces)
            {
                if (p == null) continue;
                // Any piece with a Container counts as a chest, and chests are dropped only when
                // -nochests was given.
                if (noChests && p.GetComponent<Container>() != null) { skippedChests++; continue; }

                string prefab = Utils.GetPrefabName(p.gameObject);
                Vector3 rel = undo * (p.transform.position - centre);
                // Without a ZoneSystem the ground falls back to the player's height, so the column
                // becomes the height above the player's feet.
                float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p.transform.position) : centre.y;
                Vector3 rot = p.transform.eulerAngles;
                string extra = "";
                try
                {
                    Sign sign = p.GetComponent<Sign>();
                    // '|' and line breaks are swapped out so the text cannot split the columns or
                    // the line.
                    if (sign != null) extra = "sign:" + sign.GetText().Replace("|", "/").Replace("\n", " ");
                    Container box = p.GetComponent<Container>();
                    // A chest's contents replace any sign text. Each stack is written as prefab
                    // name, 'x' and stack size, and items with no drop prefab are left out.
                    if (box != null && items && box.GetInventory() != null)
                    {
                        List<string> contents = new List<string>();
                        foreach (ItemDrop.ItemData item in box.GetInventory().GetAllItems())
                        {
                            if (item.m_dropPrefab != null)
                                contents.Add(item.m_dropPrefab.name + "x" + item.m_stack);
                        }
                        extra = "chest:" + string.Join(",", contents.ToArray());
                    }
                }
                catch { }

                // The columns are x, z, then y, in the order of the header line. rotY is wrapped
                // into 0 to 360, so a piece at 30 with the player at 350 gives Repeat(-320) = 40.
                data.AppendLine(prefab + "|" + F(rel.x) + "|" + F(rel.z) + "|" + F(rel.y) + "|" +
                                F(p.transform.position.y - ground) + "|" +
                                F(rot.x) + "|" + F(Mathf.Repeat(rot.y - yaw, 360f)) + "|" + F(rot.z) + "|" + extra);
                // A prefab not seen before reads as 0, so its first piece counts as 1.
                counts.TryGetValue(prefab, out int before);
                counts[prefab] = before + 1;
                written++;
            }

            if (written == 0) { term.AddString("Eternal capture: no building pieces within " + radius + " m."); return; }

            try
            {
                Directory.CreateDirectory(Folder);
                // A capture with the same cleaned name overwrites the earlier file.
                string path = Path.Combine(Folder, name + ".txt");
                File.WriteAllText(path, data.ToString());
                term.AddString("Eternal capture: " + written + " piece(s) of '" + name + "' saved to " + path);
                if (noChests) term.AddString("  " + skippedChests + " chest(s) left out.");
                int shown = 0;
                foreach (KeyValuePair<string, int> kv in counts)
                {
                    // The SortedDictionary gives the tally in alphabetical order; after 12 prefabs
                    // the rest are cut off with "...".
                    if (shown++ >= 12) { term.AddString("  ..."); break; }
                    term.AddString("  " + kv.Value + " x " + kv.Key);
                }
            }
            catch (Exception e) { term.AddString("Eternal capture: could not save (" + e.Message + ")."); }
        }

        private static string F(float v)
        {
            // Up to three decimals with trailing zeros dropped, so 1.23456 becomes "1.235" and 2
            // becomes "2".
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string Clean(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in (s ?? ""))
                sb.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
            // An empty input becomes the name "capture".
            return sb.Length == 0 ? "capture" : sb.ToString();
        }
    }
}
