using System;
using UnityEngine;

namespace BrareVia
{
    // A console test for the totem nodes: grants or removes the node pairs directly.
    //   eternal_testtotems assault | protection | breaker | break | spawn | off
    // `break` sweeps around the player for Ward Totems and hits them, no hit on an enemy needed.
    // `assault` gives 0_b52 plus 0_b52b, `protection` gives 0_b52 plus 0_b52a, `breaker` gives
    // 1_b53 plus 1_b53a. Only the five test nodes are ever removed.
    internal static class TotemTest
    {
        private const string Key = "eternal_skilltree_nodes";
        /// <summary>
        /// All five are stripped on every change, so a new mode replaces the previous test pair.
        /// </summary>
        private static readonly string[] Test = { "0_b52", "0_b52a", "0_b52b", "1_b53", "1_b53a" };

        internal static void Run(Terminal.ConsoleEventArgs args)
        {
            var context = args?.Context;
            try
            {
                var p = Player.m_localPlayer;
                if (p == null)
                {
                    context?.AddString("Eternal: no local player found.");
                    return;
                }
                // The mode is the lowercased second argument; when it is missing, the text is
                // empty and the usage line is shown.
                string mode = args?.Args != null && args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "";
                switch (mode)
                {
                    case "assault":
                        Set(p, "0_b52", "0_b52b");
                        context?.AddString("Eternal: Spirit Tide with Assault is on. Go near an enemy.");
                        break;
                    case "protection":
                        Set(p, "0_b52", "0_b52a");
                        context?.AddString("Eternal: Spirit Tide with Protection is on. Go near an enemy.");
                        break;
                    case "breaker":
                        Set(p, "1_b53", "1_b53a");
                        context?.AddString("Eternal: Totem Breaker is on. Hit something with Ward Totems around it (or use: eternal_testtotems spawn).");
                        break;
                    case "break":
                        // Owns is never checked on this path, so the sweep runs whether or not
                        // breaker nodes are held.
                        int n = TotemBreaker.Sweep(p.transform.position, p, "you");
                        context?.AddString("Eternal: Totem Breaker sweep around you: " + n + " Ward Totem(s) hit. The log says what was found and whether they fell.");
                        break;
                    case "off":
                        Set(p);
                        context?.AddString("Eternal: the test nodes are taken away.");
                        break;
                    case "spawn":
                        Spawn(p, context);
                        break;
                    default:
                        context?.AddString("Eternal: eternal_testtotems assault | protection | breaker | break | spawn | off");
                        break;
                }
            }
            catch (Exception e)
            {
                // Failures are shown in the console instead of thrown.
                context?.AddString("Eternal: " + e.Message);
            }
        }

        /// <summary>
        /// Non-test entries keep their order, trimmed, with empty ones dropped. The given nodes are
        /// appended after them.
        /// </summary>
        private static void Set(Player p, params string[] give)
        {
            var nodes = new System.Collections.Generic.List<string>();
            if (p.m_customData.TryGetValue(Key, out string data) && !string.IsNullOrEmpty(data))
            {
                foreach (var part in data.Split(','))
                {
                    var id = part.Trim();
                    if (id.Length > 0 && Array.IndexOf(Test, id) < 0) nodes.Add(id);
                }
            }
            foreach (var g in give) nodes.Add(g);
            // With nothing given and nothing else held, an empty string is stored, which Owns
            // treats as no nodes.
            p.m_customData[Key] = string.Join(",", nodes.ToArray());
        }

        // Drive the whole ability without the user's aim: a Boar a few metres ahead with four more
        // Boars around it renamed to Ward Totem, their AI switched off so they stay put. Turn the
        // breaker on and hit the middle one; all four should fall in one hit.
        private static void Spawn(Player p, Terminal context)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Boar") : null;
            if (prefab == null) { context?.AddString("Eternal: the Boar prefab was not found."); return; }
            var fwd = p.transform.position + p.transform.forward * 8f;
            Spawn1(prefab, fwd, false);
            for (int i = 0; i < 4; i++)
            {
                float a = i * Mathf.PI * 0.5f;
                Spawn1(prefab, fwd + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 6f, true);
            }
            context?.AddString("Eternal: a boar with four stand-in Ward Totems around it. Turn the breaker on (eternal_testtotems breaker) and hit the one in the middle.");
        }

        private static void Spawn1(GameObject prefab, Vector3 pos, bool totem)
        {
            // Each boar is placed 0.5 m above the ground height.
            if (ZoneSystem.instance != null) pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 0.5f;
            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            var c = go.GetComponent<Character>();
            if (c == null) return;
            if (totem)
            {
                // The raw name contains "totem", so IsTotem matches it. The middle boar keeps its
                // name and can still start a sweep.
                c.m_name = "Ward Totem";
                var ai = go.GetComponent<BaseAI>();
                if (ai != null) ai.enabled = false;
            }
        }
    }
}
