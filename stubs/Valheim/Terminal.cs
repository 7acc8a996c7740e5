// Stand-in for the game's own assemblies: Terminal, the base of the console and the chat window. Console commands
// register by name in one static table; a typed line runs the matching command with its arguments; output lines
// are kept in the chat buffer and written to standard output.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    /// <summary>What a command's action gets: the words of the typed line (Args[0] is the command) and the terminal it was typed in.</summary>
    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line ?? "";
            Context = context;
            Args = FullLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;

        public string this[int i] => Args[i];
    }

    /// <summary>A console command; making one registers it under its name (a later one of the same name replaces it).</summary>
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool onlyAdmin = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyInWorld = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            this.action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            action?.Invoke(args);
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public static bool m_cheat;

    public InputField m_input;

    public Text m_output;

    public List<string> m_chatBuffer = new List<string>();

    protected virtual void Awake()
    {
        // A terminal made without its window gets a plain input field and output text of its own.
        if (m_input == null)
        {
            GameObject input = new GameObject("input");
            input.transform.SetParent(transform, false);
            m_input = input.AddComponent<InputField>();
        }
        if (m_output == null)
        {
            GameObject output = new GameObject("output");
            output.transform.SetParent(transform, false);
            m_output = output.AddComponent<Text>();
        }
        InitTerminal();
    }

    /// <summary>Fills the command table; runs each time a terminal starts, and commands added in a patch on it are registered again.</summary>
    public static void InitTerminal()
    {
        new ConsoleCommand("help", "Lists the console commands.", args =>
        {
            foreach (ConsoleCommand c in commands.Values)
            {
                args.Context.AddString(c.Command + " - " + c.Description);
            }
        });
    }

    /// <summary>Runs the command a typed line names, with the line's words as its arguments. False when no command of that name is registered.</summary>
    public bool TryRunCommand(string text)
    {
        string line = (text ?? "").Trim();
        if (line.StartsWith("/"))
        {
            line = line.Substring(1).Trim();
        }
        ConsoleEventArgs args = new ConsoleEventArgs(line, this);
        if (args.Length == 0)
        {
            return false;
        }
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            AddString("Unknown command: " + args[0]);
            return false;
        }
        command.RunAction(args);
        return true;
    }

    /// <summary>Hands a line to this terminal as if it had been typed into its input field and sent.</summary>
    public void SubmitLine(string line)
    {
        m_input.text = line;
        InputText();
    }

    /// <summary>Takes the line in the input field, clears the field, and runs it.</summary>
    protected virtual void InputText()
    {
        string text = m_input != null ? m_input.text : "";
        if (m_input != null)
        {
            m_input.text = "";
        }
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        AddString(text);
        TryRunCommand(text);
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
        UpdateChat();
    }

    protected void UpdateChat()
    {
        if (m_output != null)
        {
            m_output.text = string.Join("\n", m_chatBuffer);
        }
    }
}
