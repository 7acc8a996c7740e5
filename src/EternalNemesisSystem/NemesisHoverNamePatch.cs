using System;
using System.Text.RegularExpressions;
using BrareVia;

namespace EternalNemesisSystem
{
    /// <summary>
    /// How a Nemesis's name is read from the game's hover name: Path of Valheiman's reading when
    /// it is installed and renames creatures, never a plain vanilla name.
    /// </summary>
    internal static class NemesisHoverNamePatch
    {
        private static readonly Regex Tags = new Regex("<[^>]*>");

        internal static bool HasPoV => PovBridge.Present;

        internal static string StripRichText(string text)
        {
            return string.IsNullOrEmpty(text) ? "" : Tags.Replace(text, "").Trim();
        }

        /// <summary>True when the name is only the creature's own (its prefab or its localized name), with or without the Nemesis suffix.</summary>
        internal static bool IsPlainVanillaName(Character character, string name)
        {
            string n = StripRichText(name);
            if (n.EndsWith(" Nemesis", StringComparison.OrdinalIgnoreCase)) n = n.Substring(0, n.Length - 8).Trim();
            if (n.Length == 0) return true;
            if (character == null) return false;
            string local = character.m_name;
            try { if (Localization.instance != null) local = Localization.instance.Localize(character.m_name); } catch { }
            return string.Equals(n, Utils.GetPrefabName(character.gameObject), StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, character.m_name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, local, StringComparison.OrdinalIgnoreCase);
        }
    }
}
