/*
 * Keeps one coin balance, either in a sealed file on the PC or through ServerPurse, and wires it
 * into the game with Harmony patches. Apply binds the Vault settings and patches the trader GUI,
 * PoV merchants, Inventory.RemoveItem and Humanoid.Pickup; ApplyBeyond adds Beyond's hooks on its
 * own. Every balance change runs through AddToBalance or TakeFromBalance, which forward to
 * ServerPurse when ServerKept is true and otherwise change the lazily loaded _balance and rewrite
 * the file. A purchase works by flag: an enter prefix sets _buying, RemovePrefix cuts the coin
 * count the trader removes from the bag by what the purses paid, and an exit finalizer clears the
 * flag. Sales and pickups note the bag's coins before the game call and move the gain into the
 * balance afterwards.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace BrareVia
{
    // The coin pouch: a gold balance kept in a sealed file (EternalPaths). Picking up coins puts them
    // straight in. Traders see your bag's coins plus the balance and take payment from the pouch
    // first, then from the bag. Coins from selling to a trader go into the balance. The pouch is not
    // a character save, so it reaches every single-player character. A multiplayer server keeps each
    // player's balance itself (ServerPurse).
    internal static class CoinPurse
    {
        // "Magic Purse" with PathOfValheiman: both cannot use the one coin stash, so Auto lets the
        // POV Magic Purse have the coins whenever a character has it.
        internal static ConfigEntry<AutoMode> Mode;
        internal static ConfigEntry<bool> AutoDeposit;
        internal static ConfigEntry<bool> Traders;
        internal static ConfigEntry<bool> SellToPurse;
        /// <summary>
        /// Balance kept on this PC. It is only valid after Load and is only used while ServerKept
        /// is false.
        /// </summary>
        private static int _balance;
        private static bool _loaded;
        /// <summary>
        /// True only while a trader purchase runs and TradersOn held when it started; RemovePrefix
        /// acts only then.
        /// </summary>
        private static bool _buying;
        /// <summary>
        /// A counter, not a flag: it is above zero while DepositBag removes coins itself, so
        /// RemovePrefix does not treat that removal as a trader's payment.
        /// </summary>
        private static int _ownRemove;
        /// <summary>
        /// Coin stack size seen by PickupPrefix, handed to PickupPostfix; both reset it.
        /// </summary>
        private static int _pickupCoins;
        /// <summary>
        /// Cached only once a real name is found; while the prefab is missing, every read looks it
        /// up again.
        /// </summary>
        private static string _coinName;
        /// <summary>
        /// Set when Beyond's Coins method is hooked; TotalFunds is then left alone so the balance
        /// is not added to Beyond's funds twice.
        /// </summary>
        private static bool _beyondCoinsHooked;
        /// <summary>
        /// Nesting depth of hooked PoV Buy/OnAnswer calls, so _buying is cleared only when the
        /// outermost call exits.
        /// </summary>
        private static int _povBuyDepth;

        /// <summary>
        /// The file sits in EternalPaths.Dir; Load and Save both use this path.
        /// </summary>
        private static string FilePath { get { return Path.Combine(EternalPaths.Dir, "Eternal_purse.txt"); } }

        internal static bool PovThere { get { return PovBridge.Present; } }
        internal const string BeyondGuid = "modder.beyond";
        private static bool? _beyond;
        private static object _beyondPlugin;  // the (valid) type, or null
        private static bool _beyondLooked;
        /// <summary>
        /// Chainloader is asked once; the answer is cached for the rest of the session.
        /// </summary>
        internal static bool BeyondThere { get { if (!_beyond.HasValue) _beyond = Chainloader.PluginInfos.ContainsKey(BeyondGuid); return _beyond.Value; } }

        // While Beyond's own shop is open, Beyond takes the payment (its hooks below hand it coins),
        // so the game's trader path leaves the pouch alone.
        internal static bool TradersOn { get { return Traders.Value && !BeyondShopOpen(); } }

        // Whether Beyond's shop window is open (its Shop lives on Beyond's client and holds the open
        // trader, or none while closed). If Beyond is there but its shop is unreadable, it counts as
        // open, so the pouch does not pay twice.
        internal static bool BeyondShopOpen()
        {
            if (!BeyondThere) return false;
            try
            {
                var gui = StoreGui.instance;
                // No trader open in the game's StoreGui means neither shop is open, so the answer
                // is false.
                var vanilla = gui != null ? Fast.Field<Trader>(gui, "m_trader") : null;
                if (vanilla == null) return false;
                // The type lookup is done only once; a failed lookup stays null and then counts as
                // open.
                if (!_beyondLooked) { _beyondLooked = true; _beyondPlugin = AccessTools.TypeByName("Beyond.Plugin.BeyondPlugin"); }
                var t = _beyondPlugin as Type;
                if (t == null) return true;   // Beyond present but shop unreadable: keep Beyond's own shop coins-only
                // Walks Instance, then Runtime, then Client, then Shop; any null link ends as a
                // closed shop (false).
                var instance = AccessTools.Property(t, "Instance")?.GetValue(null, null);
                instance = instance != null ? AccessTools.Property(instance.GetType(), "Runtime")?.GetValue(instance, null) : null;
                instance = instance != null ? AccessTools.Property(instance.GetType(), "Client")?.GetValue(instance, null) : null;
                instance = instance != null ? AccessTools.Property(instance.GetType(), "Shop")?.GetValue(instance, null) : null;
                if (instance == null) return false;
                var shopTrader = AccessTools.Field(instance.GetType(), "_trader")?.GetValue(instance) as Trader;
                // Open only when Beyond's shop holds the very trader that StoreGui has open.
                return shopTrader != null && shopTrader == vanilla;
            }
            catch { return true; }
        }
        /// <summary>
        /// On: always true. Auto: true only while PoV's Magic Purse is not open for the local
        /// character. Off: never.
        /// </summary>
        internal static bool PurseOn
        {
            get
            {
                return Mode.Value == AutoMode.On
                    || (Mode.Value == AutoMode.Auto && !PovPurseOpen);
            }
        }
        /// <summary>
        /// Equals PurseOn except under Mode On with PoV's purse open, where pickups and sales leave
        /// coins to PoV.
        /// </summary>
        internal static bool TakesCoins { get { return PurseOn && !PovPurseOpen; } }

        // Path of Valheiman's own answer (Valheiman.Api.Purse.Open) for the local character, read at
        // most once a second.
        internal static bool PovPurseOpen
        {
            get
            {
                if (!PovThere) return false;
                // Within a second of the last real read, the cached answer is returned.
                if (Time.unscaledTime < _povOpenUntil) return _povOpenLast;
                _povOpenUntil = Time.unscaledTime + 1f;
                if (!_povOpenLooked)
                {
                    _povOpenLooked = true;
                    var purse = AccessTools.TypeByName("Valheiman.Api.Purse");
                    // Resolved only once; a null result is kept too, so a missing API is not
                    // searched for again.
                    _povOpen = purse != null ? AccessTools.Method(purse, "Open", new[] { typeof(Player) }) : null;
                }
                var localPlayer = Player.m_localPlayer;
                // PoV is loaded but its Open method is missing: reads as open, which turns the
                // pouch off in Auto.
                if (_povOpen == null) return _povOpenLast = true;   // cannot say no, so step aside
                // Without a local player the answer is closed, and that answer is also cached for
                // a second.
                if (localPlayer == null) return _povOpenLast = false;
                try
                {
                    var r = _povOpen.Invoke(null, new object[] { localPlayer });
                    // Anything but a boolean true counts as closed; an exception thrown by the
                    // call counts as open.
                    return _povOpenLast = r is bool b && b;
                }
                catch { return _povOpenLast = true; }
            }
        }
        /// <summary>
        /// True when PoV's purse is open and the pouch is not on, that is in Auto or Off with the
        /// Magic Purse taken.
        /// </summary>
        internal static bool PovPurse { get { return PovPurseOpen && !PurseOn; } }
        private static MethodInfo _povOpen;
        private static bool _povOpenLooked;
        private static bool _povOpenLast;
        private static float _povOpenUntil;

        internal static string PurseShown
        {
            get
            {
                // On and Off show the enum name; Auto also shows which side holds coins right now.
                if (Mode.Value != AutoMode.Auto) return Mode.Value.ToString();
                return PurseOn ? "Auto (on)" : "Auto (PoV)";
            }
        }

        /// <summary>
        /// Binds Mode, AutoDeposit, Traders, SellToPurse and PcPurseOnServers, which the getters
        /// above read, then installs every patch except Beyond's. Each patch is optional: a target
        /// that is not found is logged or skipped and the others still go in.
        /// </summary>
        public static void Apply(Harmony h)
        {
            var cfg = BrareViaPlugin.Instance.Config;
            Mode = cfg.Bind("Vault", "Mode", AutoMode.Auto, EternalLocalization.ConfigText("The pouch holds your coins, shared by all your characters. Auto: on, except for a character that has taken Path of Valheiman's Magic Purse passive (its Magic Purse holds that character's coins; the pouch keeps what it already had). On: always (the pouch and the Magic Purse would both take coins). Off: the pouch holds no coins."));
            AutoDeposit = cfg.Bind("Vault", "AutoDeposit", true, EternalLocalization.ConfigText("Coins you pick up go straight into the pouch."));
            Traders = cfg.Bind("Vault", "TradersUsePurse", true, EternalLocalization.ConfigText("Traders take payment from the pouch first, then from coins in your bag. In Beyond's own shop Beyond takes the payment, and Eternal hands it coins from the pouch when you carry too few."));
            SellToPurse = cfg.Bind("Vault", "SellToPurse", true, EternalLocalization.ConfigText("Coins from selling to a trader go into the pouch."));
            InventoryLook.DropOld(cfg, "Purse", new[] { "PanelOffset", "PurseTab", "Bank" });
            PcPurseOnServers = cfg.Bind("Vault", "PcPurseOnServers", false, EternalLocalization.ConfigText("The host's setting. Off (default): on this server each player's pouch is kept by the server (one balance per player account; files on players' PCs do not count here). On: players bring the pouch kept on their own PC (sealed against editing by hand, but a player's own PC is theirs). Single player and the host's own pouch always use the PC's."));
            try
            {
                // The console commands are registered in a postfix to Terminal.InitTerminal, after
                // the game has set up its own commands.
                var init = AccessTools.Method(typeof(Terminal), "InitTerminal");
                if (init != null)
                    HarmonyExtensions.SafePatch(h, init, null, new HarmonyMethod(typeof(CoinPurse), nameof(TerminalPostfix)), null, null);
            }
            catch { }
            // GetPlayerCoins gets a postfix that adds the purses. BuySelectedItem and SellItem
            // each get a prefix and a finalizer, so their flags are cleared even if the game's
            // method throws.
            Patch(h, typeof(StoreGui), "GetPlayerCoins", null, nameof(CoinsPostfix), null);
            Patch(h, typeof(StoreGui), "BuySelectedItem", nameof(BuyEnter), null, nameof(BuyExit));
            Patch(h, typeof(StoreGui), "SellItem", nameof(SellPrefix), null, nameof(SellExit));
            try
            {
                // PoV's types are found through PovLegacyCompat. Merchants.Coins(Player) gets the
                // coin-count postfix, and Buy and OnAnswer on both types get the same enter/exit
                // pair that the game's purchase uses.
                var merchants = PovLegacyCompat.FindType("PassiveTree.Encounters.Merchants");
                var merchantsUi = PovLegacyCompat.FindType("PassiveTree.Encounters.MerchantsUi");
                var coins = merchants != null ? PovLegacyCompat.Method(merchants, "Coins", new[] { typeof(Player) }) : null;
                if (coins != null)
                    HarmonyExtensions.SafePatch(h, coins, null, new HarmonyMethod(typeof(CoinPurse), nameof(PovCoinsPostfix)), null, null);
                else
                    BrareViaPlugin.Log.LogWarning("Purse: Path of Valheiman's Merchants.Coins not found; its merchants do not see the pouch.");
                foreach (var t in new[] { merchantsUi, merchants })
                {
                    if (t == null) continue;
                    foreach (var name in new[] { "Buy", "OnAnswer" })
                    {
                        var m = PovLegacyCompat.Method(t, name, null);
                        if (m != null)
                            HarmonyExtensions.SafePatch(h, m, new HarmonyMethod(typeof(CoinPurse), nameof(PovBuyEnter)), null, null,
                                new HarmonyMethod(typeof(CoinPurse), nameof(PovBuyExit)));
                    }
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Purse: Path of Valheiman merchant hooks: " + e.Message);
            }
            // Every declared RemoveItem overload whose first two parameters are (string, int) is
            // patched, so RemovePrefix can read the name at __args[0] and the count at __args[1]
            // whichever overload runs.
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(Inventory)))
            {
                var ps = m.GetParameters();
                if (m.Name == "RemoveItem" && ps.Length >= 2 && ps[0].ParameterType == typeof(string) && ps[1].ParameterType == typeof(int))
                    HarmonyExtensions.SafePatch(h, m, new HarmonyMethod(typeof(CoinPurse), nameof(RemovePrefix)), null, null, null);
            }
            // Every Pickup overload whose first parameter is a GameObject gets the prefix/postfix
            // pair.
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(Humanoid)))
            {
                if (m.Name == "Pickup" && m.GetParameters().Length >= 1 && m.GetParameters()[0].ParameterType == typeof(GameObject))
                    HarmonyExtensions.SafePatch(h, m, new HarmonyMethod(typeof(CoinPurse), nameof(PickupPrefix)),
                        new HarmonyMethod(typeof(CoinPurse), nameof(PickupPostfix)), null, null);
            }
        }

        /// <summary>
        /// Resolves the target by type and name only and attaches the named CoinPurse methods; a
        /// missing target is logged and that hook is skipped.
        /// </summary>
        private static void Patch(Harmony h, Type t, string name, string prefix = null, string postfix = null, string finalizer = null)
        {
            var target = AccessTools.Method(t, name);
            if (target == null)
            {
                BrareViaPlugin.Log.LogWarning("Purse: " + t.Name + "." + name + " not found, that part is off.");
                return;
            }
            HarmonyExtensions.SafePatch(h, target,
                prefix != null ? new HarmonyMethod(typeof(CoinPurse), prefix) : null,
                postfix != null ? new HarmonyMethod(typeof(CoinPurse), postfix) : null,
                null,
                finalizer != null ? new HarmonyMethod(typeof(CoinPurse), finalizer) : null);
        }

        /// <summary>
        /// Both commands print the same Status lines into the console that ran them.
        /// </summary>
        private static void TerminalPostfix()
        {
            try
            {
                new Terminal.ConsoleCommand("eternal_pouch", "Eternal: whether the pouch holds coins for this character, where it is kept, and where it shows.",
                    new Terminal.ConsoleEvent(args =>
                    {
                        foreach (var line in Status()) args.Context.AddString(line);
                    }));
                new Terminal.ConsoleCommand("eternal_purse", "Eternal: the same as eternal_pouch (its old name).",
                    new Terminal.ConsoleEvent(args =>
                    {
                        foreach (var line in Status()) args.Context.AddString(line);
                    }));
            }
            catch { }
        }

        // What the pouch does for this character and why: the mode, whether PoV's Magic Purse is open,
        // the balance and where it is kept, where the pouch shows, and whether traders and pickups use
        // it. Shown by eternal_pouch / eternal_purse in the Valheim console.
        internal static ConfigEntry<bool> PcPurseOnServers;
        /// <summary>
        /// PovPurseOpen is read once into povHere so every line of one report agrees.
        /// </summary>
        internal static List<string> Status()
        {
            var lines = new List<string>();
            bool povHere = PovPurseOpen;
            lines.Add(string.Format("Eternal's pouch (coins): [Vault] Mode = {0} -> {1}.",
                Mode.Value, PurseOn ? "ON for this character" : "OFF for this character"));
            // Explains an off state: the Off setting comes first, and only then the PoV purse.
            if (!PurseOn && Mode.Value == AutoMode.Off)
                lines.Add("  It holds no coins because [Vault] Mode = Off.");
            else if (!PurseOn && povHere)
                lines.Add("  It steps aside because this character has Path of Valheiman's Magic Purse"
                    + " (that holds the coins). The pouch keeps the coins it already had.");
            if (PurseOn && povHere)
                lines.Add("  Warning: [Vault] Mode = On with the Magic Purse: the pouch and the Magic Purse"
                    + " both take coins.");
            // The balance and where it is kept come from ServerKept, the same test that Balance
            // uses.
            lines.Add(string.Format("  Balance: {0:N0} coins, kept {1}.",
                Balance, ServerKept ? "by this server" : "on this PC"));
            lines.Add("  Shows: " + (ThunderPouch.DockToTree ? "beside the skill tree window (K)"
                : ThunderPouch.DockBottom ? "under the inventory" : "beside the inventory")
                + " ([Vault] Dock)"
                + (ThunderPouch.AtTraders != null && ThunderPouch.AtTraders.Value
                    ? ", and beside traders and Thor." : "."));
            lines.Add("  Traders use it: " + (Traders.Value ? "yes" : "no ([Vault] TradersUsePurse = false)")
                + "; pickups go in: " + (AutoDeposit.Value && TakesCoins ? "yes" : "no") + ".");
            return lines;
        }

        // True for a client connected to a server that keeps each player's pouch itself.
        internal static bool ServerKept
        {
            get
            {
                // A host or single player (IsServer, or no ZNet) never counts. A client counts
                // only while connected and while PcPurseOnServers is unset or false.
                return ZNet.instance != null && !ZNet.instance.IsServer()
                    && ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected
                    && (PcPurseOnServers == null || !PcPurseOnServers.Value);
            }
        }

        internal static int Balance
        {
            get
            {
                // On a server-kept pouch the file is never read; the figure comes from
                // ServerPurse.Shown.
                if (ServerKept) return ServerPurse.Shown;
                Load();
                return _balance;
            }
        }

        /// <summary>
        /// Reads the file at most once per session. _loaded is set before reading, so a failed read
        /// is not retried and the balance stays at 0.
        /// </summary>
        private static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                long coins; bool sealWrong;
                bool fromFile = Seal.Read("purse", FilePath, "coins", out coins, out sealWrong);
                // Stored values above int.MaxValue are clamped; when Seal.Read returns false the
                // balance is 0.
                _balance = fromFile ? (int)Math.Min(int.MaxValue, coins) : 0;
                // A read that worked but came back with sealWrong set is written again at once, so
                // the file carries a fresh seal.
                if (fromFile && sealWrong) Save();   // a coins-only file from the old (unsigned) version
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Purse: could not read " + FilePath + ": " + e.Message);
            }
        }

        /// <summary>
        /// Writes a .tmp file first and then moves it over the real file, so a failure while
        /// writing leaves the previous file as it was.
        /// </summary>
        private static void Save()
        {
            try
            {
                string tmp = FilePath + ".tmp";
                long n; string lines = Seal.Lines("purse", "coins", _balance, out n);
                File.WriteAllText(tmp, "# Eternal's coin purse / bank, shared by all your characters on this PC. Sealed: changed by hand, it is refused.\n" + lines);
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(tmp, FilePath);
                // Seal.Saved gets the number that Seal.Lines handed out for these lines, and only
                // after the move has worked.
                Seal.Saved("purse", n);
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Purse: could not save " + FilePath + ": " + e.Message);
            }
        }

        // Every change to the balance goes through AddToBalance and TakeFromBalance, which log it here
        // with the calling path (up to three frames).
        private static void Journal(int delta, int after)
        {
            try
            {
                // Skipping two frames drops Journal itself and AddToBalance or TakeFromBalance, so
                // the path starts at whoever asked for the change.
                var st = new StackTrace(2, false);
                var path = new List<string>();
                for (int i = 0; i < st.FrameCount && path.Count < 3; i++)
                {
                    var m = st.GetFrame(i)?.GetMethod();
                    if (m == null) continue;
                    string who = (m.DeclaringType != null ? m.DeclaringType.Name + "." : "") + m.Name;
                    // Harmony's generated method frames and delegate frames are skipped. A logged
                    // line reads like "Purse: +50 (CoinPurse.DepositBag <-
                    // CoinPurse.PickupPostfix) -> 1,250".
                    if (who.Contains("DMD<") || who.StartsWith("Delegate")) continue;   // anonymous closure
                    path.Add(who);
                }
                BrareViaPlugin.Log.LogInfo(string.Format("Purse: {0}{1:N0} ({2}) -> {3:N0}{4}",
                    delta >= 0 ? "+" : "", delta, string.Join(" <- ", path.ToArray()), after,
                    ServerKept ? " (server)" : ""));
            }
            catch { }
        }

        /// <summary>
        /// Zero or negative amounts do nothing. It logs the expected total first, then either hands
        /// n to ServerPurse or adds to the file balance, clamped at int.MaxValue (2,147,483,000
        /// plus 1,000 stays 2,147,483,647), and saves at once.
        /// </summary>
        internal static void AddToBalance(int n)
        {
            if (n <= 0) return;
            Journal(n, Balance + n);
            if (ServerKept) { ServerPurse.Add(n); return; }
            Load();
            _balance = (int)Math.Min(int.MaxValue, (long)_balance + n);
            Save();
        }

        /// <summary>
        /// Returns the coins actually taken, never more than n or the balance: asking 300 of 120
        /// takes 120 and leaves 0. On a server-kept pouch the return value is whatever
        /// ServerPurse.Take reports.
        /// </summary>
        internal static int TakeFromBalance(int n)
        {
            if (n <= 0) return 0;
            int leavePath = Balance;
            int leaving = Math.Min(n, leavePath);
            // Nothing is logged when the balance is empty.
            if (leaving > 0) Journal(-leaving, leavePath - leaving);
            if (ServerKept) return ServerPurse.Take(n);
            Load();
            // Math.Max keeps the result at zero or above, so a negative balance is not raised by a
            // "payment".
            int paid = Math.Max(0, Math.Min(n, _balance));
            if (paid > 0)
            {
                _balance -= paid;
                Save();
            }
            return paid;
        }

        /// <summary>
        /// Prefers the trader GUI's coin prefab and falls back to the ObjectDB item named Coins;
        /// returns null before ObjectDB exists.
        /// </summary>
        internal static ItemDrop CoinPrefab()
        {
            try
            {
                if (StoreGui.instance != null && StoreGui.instance.m_coinPrefab != null) return StoreGui.instance.m_coinPrefab;
            }
            catch { }
            var odb = ObjectDB.instance;
            if (odb == null) return null;
            var go = odb.GetItemPrefab("Coins");
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }

        /// <summary>
        /// The shared m_name of the coin item, the token that inventories count and remove by.
        /// Until the prefab can be found it answers $item_coins without caching it.
        /// </summary>
        internal static string CoinName
        {
            get
            {
                if (_coinName != null) return _coinName;
                string name = CoinPrefab()?.m_itemData?.m_shared?.m_name;
                if (name != null) _coinName = name;
                return name ?? "$item_coins";
            }
        }

        private static float _povCoinsUntil;
        private static int _povCoins;
        /// <summary>
        /// Coins PoV reports for the player; reads are cached for a quarter of a second because
        /// trader coin counts are asked often.
        /// </summary>
        private static int PovOutside(Player p)
        {
            if (Time.unscaledTime < _povCoinsUntil) return _povCoins;
            _povCoinsUntil = Time.unscaledTime + 0.25f;
            return _povCoins = StoneSense.PurseOutsideOf(p);
        }

        /// <summary>
        /// Any failure counts as no coins in the bag.
        /// </summary>
        internal static int BagCoins(Player p)
        {
            try { return p.GetInventory().CountItems(CoinName); }
            catch { return 0; }
        }

        // The coins a trader may take from purses on top of the bag: each purse that is on for this
        // character (a purse that is off adds 0).
        internal static int Spendable(Player p)
        {
            if (p == null) return 0;
            int n = 0;
            if (PurseOn) n += Balance;
            if (PovPurseOpen) n += PovOutside(p);
            return n;
        }

        // Pays up to {n} coins of a trader's price from the purses. Returns how many came from purses.
        internal static int PayFromPurse(Player p, int n)
        {
            if (p == null || n <= 0) return 0;
            int paid = 0;
            if (PurseOn) paid += TakeFromBalance(n);
            if (paid < n && PovPurseOpen)
            {
                // PoV's amount is about to change, so the quarter-second cache is cleared for the
                // next read.
                _povCoinsUntil = 0f;
                paid += n - paid - StoneSense.PayFromPurseOf(p, n - paid, true);
            }
            return paid;
        }

        /// <summary>
        /// Moves up to max coins from the bag into the balance and returns the count; it can never
        /// take more than the bag holds.
        /// </summary>
        internal static int DepositBag(Player p, int max = int.MaxValue)
        {
            if (p == null) return 0;
            int n = Math.Min(max, BagCoins(p));
            if (n <= 0) return 0;
            // While the counter is raised, RemovePrefix ignores this removal even inside a
            // purchase. The finally block keeps the counter right if RemoveItem throws, and in
            // that case nothing is credited.
            _ownRemove++;
            try { p.GetInventory().RemoveItem(CoinName, n); }
            finally { _ownRemove--; }
            AddToBalance(n);
            return n;
        }

        // A dragged stack dropped on the pouch: coins go into the balance, a pocket's own item is put
        // into its pocket.
        internal static bool TryDepositDragged()
        {
            var gui = InventoryGui.instance;
            var p = Player.m_localPlayer;
            if (gui == null || p == null) return false;
            var t = Traverse.Create(gui);
            var item = t.Field("m_dragItem").GetValue<ItemDrop.ItemData>();
            if (item == null || item.m_shared == null) return false;
            var fromInv = t.Field("m_dragInventory").GetValue<Inventory>();
            if (fromInv == null || fromInv != p.GetInventory()) return false;
            // Uses m_dragAmount if the GUI has that field, else the whole stack, clamped to
            // 1..stack: 80 dragged from a stack of 50 becomes 50, and 0 becomes 1.
            int amount = t.Field("m_dragAmount").FieldExists()
                ? t.Field("m_dragAmount").GetValue<int>() : item.m_stack;
            amount = Mathf.Clamp(amount, 1, Math.Max(1, item.m_stack));
            string stackName = item.m_shared.m_name;
            bool isCoin = stackName == CoinName;
            var pouch = isCoin ? null : ThunderPouch.OfName(stackName);
            if (!isCoin && (pouch == null || !pouch.Usable)) return false;
            try
            {
                // SetupDragItem(null, null, 1) drops the drag from the GUI before the coins or
                // items are moved.
                var setDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
                if (setDrag != null) setDrag.Invoke(gui, new object[] { null, null, 1 });
            }
            catch { }
            if (isCoin)
            {
                // DepositBag counts coins anywhere in the bag up to the amount, not only the
                // dragged stack.
                int got = DepositBag(p, amount);
                p.Message(MessageHud.MessageType.Center,
                    got > 0 ? "Deposited " + got + " coins." : "No coins to deposit.");
            }
            else
                pouch.Put(p, amount, false);
            return true;
        }

        /// <summary>
        /// Adds coin stacks of at most the prefab's max stack until the wanted amount is met or the
        /// bag is full, then takes exactly what landed from the balance. With want 250 and a max
        /// stack of 100 it adds 100, 100 and then 50.
        /// </summary>
        internal static int Withdraw(Player p, int n)
        {
            var prefab = CoinPrefab();
            if (p == null || prefab == null || n <= 0) return 0;
            var inv = p.GetInventory();
            int want = Math.Min(n, Balance);
            int got = 0;
            int maxStack = Math.Max(1, prefab.m_itemData.m_shared.m_maxStackSize);
            while (got < want)
            {
                var drop = prefab.m_itemData.Clone();
                drop.m_stack = Math.Min(maxStack, want - got);
                drop.m_dropPrefab = prefab.gameObject;
                // CanAddItem is checked first, so a full bag ends the loop before AddItem is
                // tried.
                if (!inv.CanAddItem(drop) || !inv.AddItem(drop)) break;
                got += drop.m_stack;
            }
            if (got > 0) TakeFromBalance(got);
            if (got < want) p.Message(MessageHud.MessageType.Center,
                got == 0 ? "No room for coins in your bag." : "Only room for " + got + " coins.");
            return got;
        }

        // Beyond: its coin count and shop funds include the pouch, and before Beyond charges a
        // purchase or a carried-coin payment, coins the bag lacks are withdrawn from the pouch into it.
        internal static void ApplyBeyond(Harmony h)
        {
            if (!BeyondThere) return;
            try
            {
                var adapter = AccessTools.TypeByName("Beyond.Plugin.Integration.PovAdapter");
                var coins = adapter != null ? AccessTools.Method(adapter, "Coins", new[] { typeof(Player) }) : null;
                if (coins != null && coins.ReturnType == typeof(int))
                {
                    HarmonyExtensions.SafePatch(h, coins, null, new HarmonyMethod(typeof(CoinPurse), nameof(BeyondCoinsPostfix)), null, null);
                    _beyondCoinsHooked = true;
                    BrareViaPlugin.Log.LogInfo("Purse: Beyond counts Eternal's purse as coins you carry.");
                }
                var shop = AccessTools.TypeByName("Beyond.Plugin.Integration.BeyondShop");
                var funds = shop != null ? AccessTools.PropertyGetter(shop, "TotalFunds") : null;
                // TotalFunds is patched only when the Coins hook did not go in, so the balance is
                // counted once.
                if (funds != null && !_beyondCoinsHooked)
                    HarmonyExtensions.SafePatch(h, funds, null, new HarmonyMethod(typeof(CoinPurse), nameof(BeyondFundsPostfix)), null, null);
                else if (funds == null)
                    BrareViaPlugin.Log.LogWarning("Purse: Beyond's shop funds not found; Beyond's shop shows only the bank and your bag.");
                var batch = AccessTools.TypeByName("Beyond.Core.PurchaseBatch");
                MethodInfo add = null;
                if (batch != null)
                {
                    foreach (var m in AccessTools.GetDeclaredMethods(batch))
                    {
                        var ps = m.GetParameters();
                        // Add is matched by six parameters with an int price at 2, a long funds at
                        // 4 and an int sets at 5, the positions that BeyondAddPrefix reads.
                        if (m.Name == "Add" && ps.Length == 6 && ps[2].ParameterType == typeof(int)
                            && ps[4].ParameterType == typeof(long) && ps[5].ParameterType == typeof(int))
                        {
                            add = m;
                            break;
                        }
                    }
                }
                if (add != null)
                    HarmonyExtensions.SafePatch(h, add, new HarmonyMethod(typeof(CoinPurse), nameof(BeyondAddPrefix)) { priority = 0 }, null, null, null);
                else
                    BrareViaPlugin.Log.LogWarning("Purse: Beyond's purchase not found; Eternal's purse does not pay in Beyond's shop.");
                if (funds != null && add != null)
                    BrareViaPlugin.Log.LogInfo("Purse: Beyond found; its shop can take coins from Eternal's purse.");
                var bank = AccessTools.TypeByName("Beyond.Plugin.Integration.BankInventory");
                var take = bank != null ? AccessTools.Method(bank, "TakeCoins") : null;
                if (take != null && take.GetParameters().Length >= 2 && take.GetParameters()[1].ParameterType == typeof(int))
                {
                    // Priority 800 puts this prefix ahead of prefixes of normal priority
                    // (Harmony's default is 400).
                    HarmonyExtensions.SafePatch(h, take, new HarmonyMethod(typeof(CoinPurse), nameof(BeyondTakePrefix)) { priority = 800 }, null, null, null);
                    BrareViaPlugin.Log.LogInfo("Purse: Beyond's carried-coin payments can take coins from Eternal's purse.");
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Purse: Beyond hook failed: " + e.Message);
            }
        }

        /// <summary>
        /// Beyond uses the pouch only when traders may use it and this character's coins go to the
        /// pouch.
        /// </summary>
        private static bool BeyondPays { get { return Traders != null && Traders.Value && TakesCoins; } }

        /// <summary>
        /// Tops the bag up to the cost and no further: with 40 in the bag, a cost of 100 and a
        /// balance of 500, it withdraws 60 and Beyond takes its 100 from the bag. A bag that
        /// already holds enough is left alone.
        /// </summary>
        private static void BeyondTakePrefix(object[] __args)
        {
            try
            {
                if (!BeyondPays || __args.Length < 2) return;
                var p = __args[0] as Player;
                if (p == null || p != Player.m_localPlayer) return;
                if (!(__args[1] is int cost) || cost <= 0 || Balance <= 0) return;
                int inBag = BagCoins(p);
                if (inBag >= cost) return;
                int got = Withdraw(p, Math.Min(cost - inBag, Balance));
                if (got > 0)
                    BrareViaPlugin.Log.LogInfo(string.Format("Purse: put {0} coins from the purse into your bag for a Beyond payment of {1}.", got, cost));
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Purse: Beyond payment top-up failed: " + e.Message);
            }
        }

        /// <summary>
        /// Adds only the pouch balance, not PoV's coins, clamped at int.MaxValue, and only for the
        /// local player.
        /// </summary>
        private static void BeyondCoinsPostfix(Player player, ref int __result)
        {
            try
            {
                if (!BeyondPays || player == null || player != Player.m_localPlayer) return;
                int n = Balance;
                if (n > 0) __result = (int)Math.Min(int.MaxValue, (long)__result + n);
            }
            catch { }
        }

        /// <summary>
        /// Funds are a long here, so the balance is added without a clamp.
        /// </summary>
        private static void BeyondFundsPostfix(ref long __result)
        {
            if (!BeyondPays || Player.m_localPlayer == null) return;
            try { __result = __result + Balance; }
            catch { }
        }

        /// <summary>
        /// Works out the cost of the sets already in the batch plus the new ones. If that exceeds
        /// the funds and the pouch can cover the whole gap, it withdraws the gap into the bag and
        /// raises the funds argument: 2 sets already plus 1, at 50 each, costs 150; with funds of
        /// 100 it withdraws 50 and funds become 150.
        /// </summary>
        private static void BeyondAddPrefix(object __instance, object[] __args)
        {
            try
            {
                if (!BeyondPays) return;
                var p = Player.m_localPlayer;
                if (p == null || Balance <= 0) return;
                if (!(__args[2] is int price) || !(__args[4] is long funds) || !(__args[5] is int sets)
                    || price <= 0 || sets <= 0) return;
                int already = 0;
                // Sets is read through reflection; when it is missing or unreadable it counts as
                // 0.
                try { already = (int)(AccessTools.Property(__instance.GetType(), "Sets")?.GetValue(__instance, null) ?? 0); }
                catch { }
                long total = (long)(already + sets) * price;
                if (total <= funds) return;
                long missing = total - funds;
                // A gap larger than the balance draws nothing, so a purchase is never half paid
                // from the pouch.
                if (missing > Balance) return;
                int got = Withdraw(p, (int)missing);
                if (got > 0)
                {
                    // Changing __args[4] changes the funds value that Beyond's Add receives.
                    __args[4] = funds + got;
                    BrareViaPlugin.Log.LogInfo(string.Format("Purse: put {0} coins from the purse into your bag for Beyond's shop.", got));
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Purse: Beyond purchase top-up failed: " + e.Message);
            }
        }

        /// <summary>
        /// The trader GUI sees the bag plus Spendable: 30 in the bag and a pouch of 200 read as
        /// 230, so prices up to 230 can be bought.
        /// </summary>
        private static void CoinsPostfix(ref int __result)
        {
            if (!TradersOn) return;
            try { __result = __result + Spendable(Player.m_localPlayer); }
            catch { }
        }

        /// <summary>
        /// __0 is the Player passed to PoV's Merchants.Coins; other players' counts are left alone.
        /// </summary>
        private static void PovCoinsPostfix(ref int __result, Player __0)
        {
            if (!TradersOn || __0 == null || __0 != Player.m_localPlayer) return;
            try { __result = __result + Spendable(__0); }
            catch { }
        }

        /// <summary>
        /// Each nested entry raises the depth and reads TradersOn again.
        /// </summary>
        private static void PovBuyEnter()
        {
            _povBuyDepth++;
            _buying = TradersOn;
        }
        /// <summary>
        /// The finalizer returns the exception unchanged, so an error in PoV's purchase still
        /// reaches its caller.
        /// </summary>
        private static System.Exception PovBuyExit(System.Exception __exception)
        {
            if (--_povBuyDepth <= 0)
            {
                _povBuyDepth = 0;
                _buying = false;
            }
            return __exception;
        }

        /// <summary>
        /// Reads TradersOn once, when the purchase starts.
        /// </summary>
        private static void BuyEnter()
        {
            _buying = TradersOn;
        }
        private static System.Exception BuyExit(System.Exception __exception)
        {
            _buying = false;
            return __exception;
        }

        // While a trader's purchase runs, the coins it removes from the bag are paid from the purses first.
        private static void RemovePrefix(Inventory __instance, object[] __args)
        {
            // Removals made by DepositBag itself (_ownRemove) are not payments.
            if (!_buying || _ownRemove > 0) return;
            Player p = Player.m_localPlayer;
            if (p == null || !ReferenceEquals(__instance, p.GetInventory())) return;
            var coinName = __args[0] as string;
            if (coinName == null || coinName != CoinName) return;
            int n = __args[1] is int i ? i : 0;
            if (n <= 0) return;
            int paid = PayFromPurse(p, n);
            __args[1] = n - paid;
        }

        // selling a trader's payment: remember the bag before, deposit what appeared
        private static int _sellBagBefore = -1;

        private static void SellPrefix()
        {
            Player p = Player.m_localPlayer;
            // Bag coins are recorded only when sale coins should go into the pouch for this
            // character.
            _sellBagBefore = SellToPurse.Value && TakesCoins && p != null ? BagCoins(p) : -1;
        }
        private static System.Exception SellExit(System.Exception __exception)
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (_sellBagBefore >= 0 && p != null)
                {
                    // Only the gain is moved: 120 coins before the sale and 170 after deposits 50,
                    // and the first 120 stay in the bag.
                    int gained = BagCoins(p) - _sellBagBefore;
                    if (gained > 0) DepositBag(p, gained);
                }
            }
            catch { }
            // Reset on every exit, so the next sale starts fresh even after an error.
            _sellBagBefore = -1;
            return __exception;
        }

        /// <summary>
        /// Notes the size of a coin stack before Pickup runs, and only for the local player with
        /// AutoDeposit on and the pouch taking coins.
        /// </summary>
        private static void PickupPrefix(Humanoid __instance, object[] __args)
        {
            _pickupCoins = 0;
            if (!AutoDeposit.Value || !TakesCoins || !ReferenceEquals(__instance, Player.m_localPlayer)) return;
            var go = __args[0] as GameObject;
            var item = go != null ? go.GetComponent<ItemDrop>()?.m_itemData : null;
            if (item != null && item.m_shared != null && item.m_shared.m_name == CoinName) _pickupCoins = item.m_stack;
        }
        private static void PickupPostfix(Humanoid __instance, bool __result)
        {
            // A pickup that failed, or one by anyone but the local player, clears the stored count
            // without a deposit.
            if (_pickupCoins <= 0 || !__result || !ReferenceEquals(__instance, Player.m_localPlayer)) { _pickupCoins = 0; return; }
            int n = _pickupCoins; _pickupCoins = 0;
            // DepositBag caps the amount at the coins now in the bag, so a pickup that only partly
            // fitted moves no more than landed.
            int got = DepositBag((Player)__instance, n);
            if (got > 0)
                ((Player)__instance).Message(MessageHud.MessageType.TopLeft,
                    "+" + got + " coins to your pouch (" + Balance + ")");
        }
    }
}
