/*
 * Console cheat command that gives the local player one "HelmetEternal" item. It reads an optional
 * quality argument, clamps it to between 1 and the configured maximum, adds the item to the
 * inventory, and then applies the helmet stats to the item's shared data.
 */
using Eternal.Logic;
using Jotunn.Entities;
using UnityEngine;

namespace Eternal.Commands
{
    /// <summary>
    /// Console command that gives the local player the Eternal helmet.
    /// </summary>
    internal sealed class GiveHelmetCommand : ConsoleCommand
    {
        public override string Name { get { return "eternal_give"; } }
        public override string Help { get { return "Gives the Eternal helmet. Usage: eternal_give [quality]"; } }
        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Print("There is no local player.");
                return;
            }

            int quality = 1;
            // With no argument, quality stays 1. A non-numeric argument prints the usage text and
            // stops before anything is added.
            if (args.Length > 0 && !int.TryParse(args[0], out quality))
            {
                Print(Help);
                return;
            }
            // For example, "eternal_give 9" with a maximum of 4 gives quality 4, and "0" or a
            // negative number becomes 1.
            quality = Mathf.Clamp(quality, 1, ConfigManager.MaxQuality.Value);

            ItemDrop.ItemData item = player.GetInventory().AddItem(
                "HelmetEternal", 1, quality, 0, player.GetPlayerID(), player.GetPlayerName(), true, false);

            if (item == null)
            {
                Print("Could not add the helmet: the inventory is full or the item is not registered.");
                return;
            }

            // Stats are applied only after the item exists, so a failed add leaves nothing half
            // set up.
            EternalHelmet.ApplyStats(item.m_shared);
            Print("Eternal helmet, quality " + quality + ", added.");
            Log.Info("Helmet", "eternal_give: quality " + quality);
        }

        private static void Print(string text)
        {
            // Without a console instance, the messages are silently dropped.
            if (Console.instance != null) Console.instance.Print(text);
        }
    }
}
