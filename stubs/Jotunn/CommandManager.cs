// Replacement for Jotunn's CommandManager: registers a Jotunn console command with the game console stand-in
// (Terminal), which runs it when its name is typed.
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        /// <summary>
        /// Makes a game console command of the same name and help text. The console passes the typed words with the
        /// command name first; Run gets only the words after it.
        /// </summary>
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray()), cmd.IsCheat);
        }
    }
}
