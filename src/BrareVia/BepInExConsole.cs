using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace BrareVia
{
    // Reads and writes the <c>Enabled</c> entry of the <c>Logging.Console</c> section in BepInEx.cfg, which decides
    // whether BepInEx opens its console window at startup. A change takes effect after the game is restarted.
    internal static class BepInExConsole
    {
        /// <summary>
        /// Resolved on each access from the BepInEx config folder, so it follows Paths.ConfigPath
        /// as it is at that moment.
        /// </summary>
        private static string CfgPath
        {
            get
            {
                return Path.Combine(Paths.ConfigPath, "BepInEx.cfg");
            }
        }

        // Only the <c>Enabled</c> entry inside the <c>Logging.Console</c> section counts; entries of the same name
        // in other sections are skipped.
        internal static bool Get()
        {
            try
            {
                bool logging = false;
                foreach (string l in File.ReadAllLines(CfgPath))
                {
                    string line = l.Trim();
                    // A line starting with "[" opens a new section, so the flag is true only
                    // between the [Logging.Console] header and the next header.
                    if (line.StartsWith("["))
                    {
                        logging = string.Equals(line, "[Logging.Console]", System.StringComparison.OrdinalIgnoreCase);
                        continue;
                    }
                    bool on;
                    // The value is the text after the first '='. A value that bool.TryParse
                    // rejects is skipped, and the search goes on.
                    if (logging && line.StartsWith("Enabled", System.StringComparison.OrdinalIgnoreCase) && line.Contains("=") && bool.TryParse(line.Substring(line.IndexOf('=') + 1).Trim(), out on))
                    {
                        return on;
                    }
                }
            } catch { }
            // A missing file, a read error or no usable entry all read as off.
            return false;
        }

        internal static void Set(bool on)
        {
            try
            {
                string path = CfgPath;
                // A missing file is never created, so the setting cannot be set until BepInEx has
                // written its config.
                if (!File.Exists(path))
                {
                    return;
                }
                string[] lines = File.ReadAllLines(path);
                bool logging = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    if (line.StartsWith("["))
                    {
                        logging = string.Equals(line, "[Logging.Console]", System.StringComparison.OrdinalIgnoreCase);
                        continue;
                    }
                    if (logging && line.StartsWith("Enabled", System.StringComparison.OrdinalIgnoreCase) && line.Contains("="))
                    {
                        // Only the first matching entry is rewritten. The key and '=' stay as
                        // written and only the value is replaced. If no entry is found, the file
                        // is left untouched.
                        int eq = lines[i].IndexOf('=');
                        lines[i] = lines[i].Substring(0, eq + 1) + " " + (on ? "true" : "false");
                        File.WriteAllLines(path, lines);
                        return;
                    }
                }
            } catch { }
        }
    }
}
