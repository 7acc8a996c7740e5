using System.Collections.Generic;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// One titled block of the character sheet. Every row keeps a coloured label, a coloured value
    /// with an optional small note beside it, and the source letter that picked the colour.
    ///
    /// Source colours:  C=gold · P=jade · E=blue · anything else=parchment.
    /// </summary>
    internal sealed class SheetSec   // one titled block
    {
        public string Title;
        public readonly List<string> L = new List<string>();   // rows:  "<color=..>label</color>"
        public readonly List<string> V = new List<string>();   // and           "<value>   <note>"
        public readonly List<char>   S = new List<char>();     // and    source letter

        internal static string Col(char src)
        {
            // Any other letter, including the default 'G', gives parchment.
            return src == 'P' ? "#8ce678" : src == 'E' ? "#6ec8ff" : src == 'C' ? "#f0cf73" : "#e1d7c3";
        }

        // strings never wrap: anything too long is shortened with an ellipsis.
        private static string Cut(string t, int n) => t != null && t.Length > n ? t.Substring(0, n - 1) + "…" : t;

        public void Add(string label, string value, string note = null, char src = 'G')
        {
            // A 35-character label keeps its first 29 characters plus the ellipsis, 30 in all; the
            // value is never shortened.
            label = Cut(label, 30);
            // An empty note becomes null, so the row gets no note markup.
            note  = string.IsNullOrEmpty(note) ? null : Cut(note, 20);
            L.Add("<color=" + Col(src) + ">" + label + "</color>");
            S.Add(src);
            V.Add("<color=" + Col(src) + ">" + value + "</color>" + (string.IsNullOrEmpty(note)
                  ? "" : "  <color=#9a8f78><size=10>" + note + "</size></color>"));
        }
        public void Plain(string label, string value = "")
        {
            // All three lists grow together so index i names one row in each; plain rows carry no
            // colour markup.
            L.Add(label); V.Add(value); S.Add('G');
        }
    }

    internal sealed class SheetBar
    {
        public string Name, Val, Note;
        public float  Frac;
        public bool   Show;
    }
}
