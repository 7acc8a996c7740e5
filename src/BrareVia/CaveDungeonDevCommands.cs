/*
 * Adds the developer console commands and handles the cave dungeon test commands itself. The first
 * call to Tick registers the commands and patches Terminal.InitTerminal with Harmony, so the
 * commands are added again whenever the game rebuilds its command table; later calls only drop
 * destroyed dungeons from the list. The cavespawn, cavehere, caveclear and caveinfo commands all
 * go through Run into TryHandle, which shares the _active list and the debounce fields. The other
 * commands hand off to handlers in other classes. SweepLeftovers destroys cave piece objects in
 * the sky near the player, except pieces that belong to a dungeon still listed in _active.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrareVia;

// Test console commands for the cave dungeon and related features.
//   cavespawn [seed] [theme]   build a cave dungeon in the sky and go to it
//   cavehere [seed] [theme]    build it where you stand
//   caveclear                  remove test dungeons, and cave pieces already left in the sky
//   caveinfo                   rooms in the last one
// eternal_runes [amount]       grant test rune points (E).
// eternal_points [amount]      grant test skill-tree POINTS (not rune currency).
internal static class CaveDungeonDevCommands
{
    /// <summary>
    /// Makes sure the registration and the Harmony patch happen once per process, on the first
    /// Tick.
    /// </summary>
    private static bool _hooked;
    /// <summary>
    /// Dungeons built by these commands. caveinfo reports the last entry, and SweepLeftovers spares
    /// pieces whose parent instance is in this list.
    /// </summary>
    private static readonly List<ScaryCaveDungeonInstance> _active = new List<ScaryCaveDungeonInstance>();
    /// <summary>
    /// Filled the first time SweepLeftovers runs and reused after that; it stays null if the lookup
    /// fails.
    /// </summary>
    private static MethodInfo _destroyZdo;

    // Console chat can reach both our command events and Terminal.TryRunCommand.
    // Normalizing leading "/" and debouncing duplicate events keeps commands to one run.
    private static string _lastHandledLine;
    /// <summary>
    /// Kept in Time.unscaledTime seconds, so a changed time scale does not stretch or shrink the
    /// 250 ms debounce window.
    /// </summary>
    private static float _lastHandledAt;

    /// <summary>
    /// Must be called again and again. Unity's overloaded == makes destroyed dungeon components
    /// compare equal to null, so the loop at the end removes them.
    /// </summary>
    public static void Tick()
    {
        if (!_hooked)
        {
            _hooked = true;
            Register();
            // Register again whenever the game builds its terminal commands.
            var init = AccessTools.Method(typeof(Terminal), "InitTerminal");
            if (init != null)
            {
                // Register runs as a postfix on InitTerminal, so the commands are added again each
                // time after the game rebuilds its command table. GetMethod without binding flags finds
                // only public methods, so Register must stay public.
                var pre = new HarmonyMethod(typeof(CaveDungeonDevCommands).GetMethod(nameof(Register)));
                new Harmony("Eternal.CaveDevCmds").SafePatch(init, null, pre, null);
            }
        }
        // Walks backwards so that RemoveAt does not shift entries that have not been checked yet.
        for (var i = _active.Count - 1; i >= 0; i--) if (_active[i] == null) _active.RemoveAt(i);
    }

    /// <summary>
    /// The ConsoleCommand objects are not stored; creating each one is what adds it. All the
    /// constructors share one try block, so an exception stops any later commands in the list from
    /// being added.
    /// </summary>
    public static void Register()
    {
        try
        {
            // The four cave commands share Run, and Run tells them apart by the first word of the
            // joined arguments.
            new Terminal.ConsoleCommand("cavespawn", "Eternal (test): build a cave dungeon in the sky above you and go to it. cavespawn [seed] [theme]", Run);
            new Terminal.ConsoleCommand("cavehere", "Eternal (test): build a cave dungeon where you stand. cavehere [seed] [theme]", Run);
            new Terminal.ConsoleCommand("caveclear", "Eternal (test): remove the test cave dungeons, and cave pieces left in the sky near you by earlier tests.", Run);
            new Terminal.ConsoleCommand("eternal_clearstrays", "Eternal: remove the creatures within 250 m that stand in a biome that is not theirs (cave creatures that fell to the ground). Tamed ones and bosses are kept.", CaveLeakGuard.ClearStrays);
            new Terminal.ConsoleCommand("eternal_stones", "Eternal: list every Stone of Sveigoir in the world; 'eternal_stones dedupe' keeps the one nearest the spawn and removes the rest.", StoneCleanup.Run);
            new Terminal.ConsoleCommand("eternal_perks", "Eternal: what the skill tree adds now, and what the game's max health / stamina / eitr / weapon damage return (compare with Path of Valheiman's sheet).", EternalSkillTree.PerkReport);
            new Terminal.ConsoleCommand("eternal_runes", "Eternal (test): grant yourself rune points (E). Usage: eternal_runes [amount] (default 100).", GiveRunes);
            new Terminal.ConsoleCommand("eternal_points", "Eternal (test): grant spendable skill-tree points (not rune currency). Usage: eternal_points [amount] (default 10).", GiveTreePoints);
            new Terminal.ConsoleCommand("eternal_testtotems", "Eternal (test): the totem nodes. Usage: eternal_testtotems assault | protection | breaker | break | spawn | off.", TotemTest.Run);
            new Terminal.ConsoleCommand("eternal_capture", "Eternal: save the building pieces around you to a file so a village can be built from them. eternal_capture <name> [radius] [what it is for]", BuildCapture.Run);
            new Terminal.ConsoleCommand("eternal_bible", "Eternal: drops an Eternal Bible in front of you and checks that it is registered (it repairs the lookups if not). eternal_bible bag = into your inventory.", BibleItem.GiveCommand);
            new Terminal.ConsoleCommand("eternal_poker", "Eternal (test): a Viking Poker Deck into your inventory; eternal_poker <card> gives a card instead (SA, H10, DK, CJ, JokerRaven, JokerWolf).", PokerItems.GiveCommand);
            new Terminal.ConsoleCommand("caveinfo", "Eternal (test): rooms in the last test cave dungeon.", Run);
            new Terminal.ConsoleCommand("eternal_angelic", "Eternal (test): inspect or mark an inventory item Angelic. Use: eternal_angelic help.", AngelicTestCommands.Run);
        }
        catch (Exception e) { BrareViaPlugin.Log.LogWarning($"[CaveDevCmd] could not add the cave commands: {e.Message}"); }
    }

    /// <summary>
    /// With no argument it grants 100. When an argument is given, a parse failure or a value
    /// outside 1 to 100000 prints the usage text and grants nothing: "eternal_runes 0" and
    /// "eternal_runes abc" both stop there.
    /// </summary>
    private static void GiveRunes(Terminal.ConsoleEventArgs args)
    {
        try
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                args?.Context?.AddString("Eternal: no local player found.");
                return;
            }

            var amount = 100;
            if (args?.Args != null && args.Args.Length > 1 &&
                (!int.TryParse(args.Args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out amount) ||
                 amount <= 0 || amount > 100000))
            {
                args.Context.AddString("Usage: eternal_runes [amount] — enter a number from 1 to 100000.");
                return;
            }

            // A return value of zero or less counts as a failed save.
            var granted = RunePoints.Give(amount);
            var message = granted > 0
                ? $"Eternal test grant: +{granted:N0} rune points (E). Balance: {RunePoints.Count:N0}."
                : "Eternal could not save the rune point grant. Check the log.";
            args.Context.AddString(message);
            player.Message(MessageHud.MessageType.Center, message);
        }
        catch (Exception e)
        {
            BrareViaPlugin.Log.LogWarning($"[EternalRunes] {e.Message}");
            args?.Context?.AddString("Eternal: rune point grant failed. Check the log.");
        }
    }

    /// <summary>
    /// Same argument rules as GiveRunes, with a default of 10. GiveTestTreePoints returns the new
    /// balance, and a negative result means the grant failed.
    /// </summary>
    private static void GiveTreePoints(Terminal.ConsoleEventArgs args)
    {
        try
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                args?.Context?.AddString("Eternal: no local player found.");
                return;
            }

            var amount = 10;
            if (args?.Args != null && args.Args.Length > 1 &&
                (!int.TryParse(args.Args[1], NumberStyles.Integer, CultureInfo.InvariantCulture,
                     out amount) || amount <= 0 || amount > 100000))
            {
                args.Context.AddString("Usage: eternal_points [amount] — enter a number from 1 to 100000.");
                return;
            }

            var balance = EternalSkillTree.GiveTestTreePoints(player, amount);
            var message = balance >= 0
                ? $"Eternal test grant: +{amount:N0} spendable skill-tree points. POINTS balance: {balance:N0}."
                : "Eternal could not grant skill-tree points. Make sure the Eternal skill tree is enabled and initialized.";
            args?.Context?.AddString(message);
            player.Message(MessageHud.MessageType.Center, message);
        }
        catch (Exception e)
        {
            BrareViaPlugin.Log.LogWarning($"[EternalTreePoints] {e.Message}");
            args?.Context?.AddString("Eternal: skill-tree point grant failed. Check the log.");
        }
    }

    /// <summary>
    /// Args holds the command word as its first element, so the joined line starts with the command
    /// name that TryHandle matches. The result of TryHandle is not used here.
    /// </summary>
    private static void Run(Terminal.ConsoleEventArgs args)
    {
        try { if (args?.Args != null && args.Args.Length > 0) TryHandle(string.Join(" ", args.Args)); }
        catch (Exception e) { BrareViaPlugin.Log.LogWarning($"[CaveDevCmd] {e.Message}"); }
    }

    /// <summary>
    /// Returns true when the line is a cave command or a debounced repeat of one, and false for
    /// anything else, including a blank line.
    /// </summary>
    private static bool TryHandle(string raw)
    {
        // Removes a leading slash so that "/caveinfo" and "caveinfo" count as the same line for
        // the debounce check.
        var line = raw.StartsWith("/") ? raw.Substring(1).Trim() : raw.Trim();
        if (string.IsNullOrEmpty(line)) return false;

        // Vanilla console commands reach both Registered ConsoleCommand.RunActions
        // and Terminal.TryRunCommand. Equivalent commands inside 250 ms are the
        // same user action; a later repeat still works normally.
        if (string.Equals(line, _lastHandledLine, StringComparison.OrdinalIgnoreCase)
            && Time.unscaledTime - _lastHandledAt < 0.25f)
            return true;

        // The line is non-empty after trimming, so parts[0] always exists.
        var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var cmd = parts[0].ToLowerInvariant();

        if (cmd == "cavespawn" || cmd == "cavehere")
        {
            // The debounce fields are only updated for recognized commands, so an unknown line
            // never suppresses a real one.
            _lastHandledLine = line;
            _lastHandledAt = Time.unscaledTime;

            var player = Player.m_localPlayer;
            if (player == null) { Tell("No local player found."); return true; }

            // Without a seed, or with one that does not parse, Environment.TickCount is used, so
            // every such run builds a different layout. A missing or blank theme falls back to
            // "MountainCave02".
            var seed = Environment.TickCount;
            if (parts.Length >= 2 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var s)) seed = s;
            var theme = parts.Length >= 3 && !string.IsNullOrWhiteSpace(parts[2]) ? parts[2].Trim() : "MountainCave02";

            // Uses the configured sky height when the setting exists, and 3500 otherwise.
            var skyY = BrareViaPlugin.SkyHeight != null ? BrareViaPlugin.SkyHeight.Value : 3500f;
            // cavespawn builds at least 120 m above the player. With a sky height of 3500, a
            // player at y 40 gets y 3500, and a player at y 3450 gets y 3570.
            var pos = cmd == "cavehere"
                ? player.transform.position
                : new Vector3(player.transform.position.x, Mathf.Max(player.transform.position.y + 120f, skyY), player.transform.position.z);

            // remove the previous test rather than stacking
            ScaryCaveSkyDungeon.DestroyAll();
            // The list is emptied before the sweep, so no earlier test dungeon escapes it through
            // the _active check.
            _active.Clear();
            var swept = SweepLeftovers(); // any cave pieces left in the sky from earlier runs
            if (swept > 0) BrareViaPlugin.Log.LogInfo($"[CaveDevCmd] removed {swept} leftover cave piece(s) before building.");

            var g = ScaryCaveSkyDungeon.GenerateAndSpawn(pos, seed, theme, null);
            if (g == null) { Tell("Failed to spawn ScaryCaveSkyDungeon (check log)."); return true; }
            // Set from the player's position before the teleport, so the return point is where the
            // command was typed.
            g.ReturnPos = player.transform.position;
            g.HasReturn = true;
            _active.Add(g);

            // drop the player onto the entrance landing, a little above it
            var land = pos + Vector3.up * 2.5f;
            // The target is 2.5 m above the build position, the entrance landing.
            player.TeleportTo(land, player.transform.rotation, true);

            Tell($"Spawned cave dungeon: {g.Rooms.Count} rooms, seed {seed}, theme '{theme}' at ({pos.x:F0}, {pos.y:F0}, {pos.z:F0}). Teleporting to entrance.");
            return true;
        }

        if (cmd == "caveclear")
        {
            _lastHandledLine = line;
            _lastHandledAt = Time.unscaledTime;
            // Counts only entries that are not null, so the reported number can be smaller than
            // the list size.
            var n = 0;
            for (var i = _active.Count - 1; i >= 0; i--)
            {
                var g = _active[i];
                if (g == null) continue;
                ScaryCaveSkyDungeon.Destroy(g);
                n++;
            }
            _active.Clear();
            // Runs after the per-instance loop and also catches dungeons that were never added to
            // _active.
            ScaryCaveSkyDungeon.DestroyAll();
            var swept = SweepLeftovers(); // pieces left behind by earlier test runs
            Tell($"Cleared {n} test cave dungeon(s), {swept} leftover cave piece(s) from earlier tests removed.");
            return true;
        }

        if (cmd == "caveinfo")
        {
            _lastHandledLine = line;
            _lastHandledAt = Time.unscaledTime;
            // Spawning clears the list first, so it normally holds at most one dungeon, and that
            // is the one reported.
            if (_active.Count == 0) { Tell("No active test cave dungeons."); return true; }
            var g = _active[_active.Count - 1];
            // Room types outside these five are still counted in Rooms.Count but appear in none of
            // the per-type totals.
            var small = 0; var med = 0; var large = 0; var tunnel = 0; var boss = 0;
            foreach (var r in g.Rooms)
            {
                if (r.Type == CaveRoomType.SmallRoom) small++;
                else if (r.Type == CaveRoomType.MediumRoom) med++;
                else if (r.Type == CaveRoomType.LargeRoom) large++;
                else if (r.Type == CaveRoomType.Tunnel) tunnel++;
                else if (r.Type == CaveRoomType.AbyssBoss) boss++;
            }
            Tell($"Seed {g.Seed} | Rooms: {g.Rooms.Count} (Tunnels:{tunnel}, S:{small}, M:{med}, L:{large}, Boss:{boss})");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Writes to the log and the center-screen HUD only. Nothing is added to the console output.
    /// </summary>
    private static void Tell(string msg)
    {
        BrareViaPlugin.Log.LogInfo("[CaveDevCmd] " + msg);
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, msg);
    }

    /// <summary>
    /// Prefab names compared against ZDO prefab ids through GetStableHashCode in SweepLeftovers.
    /// </summary>
    private static readonly string[] CavePieceNames =
    {
        "Cave_floor_1", "Cave_ceiling_1", "Cave_wall_1", "Cave_pillar_1",
        "wood_floor_2x2", "stone_floor_2x2", "wood_wall", "stone_wall_2x1", "wood_pole2", "stone_pillar",
    };

    /// <summary>
    /// A ZDO with a non-zero value under this key is treated as still owned by its spawner and is
    /// left alone.
    /// </summary>
    private static readonly int CreatorKey = "creator".GetStableHashCode();

    // Destroy cave pieces within range of the player that have no live dungeon instance.
    // Pieces recorded in _active are skipped.
    private static int SweepLeftovers()
    {
        // Returns 0 without doing anything when there is no local player or the network managers
        // are not up yet.
        var player = Player.m_localPlayer;
        if (player == null || ZDOMan.instance == null || ZNetScene.instance == null) return 0;
        // The method is looked up by reflection once and cached. If it cannot be found, every
        // sweep logs a warning and removes nothing.
        if (_destroyZdo == null) _destroyZdo = AccessTools.Method(typeof(ZDOMan), "DestroyZDO", new[] { typeof(ZDO) });
        if (_destroyZdo == null)
        {
            BrareViaPlugin.Log.LogWarning("[CaveDevCmd] ZDOMan.DestroyZDO not found; leftovers not removed.");
            return 0;
        }

        var names = new HashSet<int>();
        foreach (var n in CavePieceNames) names.Add(n.GetStableHashCode());

        var here = player.transform.position;
        var sessionId = ZDOMan.GetSessionID();
        var removed = 0;

        foreach (var zdo in EndlessReset.AllZdosPublic())
        {
            if (zdo == null || !names.Contains(zdo.GetPrefab())) continue;
            var p = zdo.GetPosition();
            if (p.y < 1000f) continue;                                    // the sky stage, far above
            // Only the horizontal distance counts. The radius is 400 m, compared as squared
            // lengths: a piece at dx 300, dz 300 has 180000 > 160000 and is skipped.
            var d = new Vector3(p.x - here.x, 0f, p.z - here.z);
            if (d.sqrMagnitude > 400f * 400f) continue;                   // too far away
            if (zdo.GetLong(CreatorKey, 0L) != 0L) continue;              // the spawner still owns this
            try
            {
                // A piece that has a live object is destroyed through ZNetScene, which removes the
                // GameObject and its network object together. A piece with no instance is removed
                // by calling DestroyZDO directly. Both paths first take ownership for this
                // session.
                var zn = ZNetScene.instance.FindInstance(zdo);
                if (zn != null)
                {
                    var owner = zn.GetComponentInParent<ScaryCaveDungeonInstance>();
                    if (owner != null && _active.Contains(owner)) continue; // leave live dungeons alone
                    zdo.SetOwner(sessionId);
                    ZNetScene.instance.Destroy(zn.gameObject);
                }
                else
                {
                    zdo.SetOwner(sessionId);
                    _destroyZdo.Invoke(ZDOMan.instance, new object[] { zdo });
                }
                // Counts only pieces whose removal threw no exception; failures are silently
                // skipped.
                removed++;
            }
            catch
            {
            }
        }
        // The number of removed pieces, which cavespawn logs and caveclear shows to the player.
        return removed;
    }
}
