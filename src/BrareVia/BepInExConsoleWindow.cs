using System;
using System.Runtime.InteropServices;
using BepInEx.Logging;
using BepInLogging = BepInEx.Logging.Logger;

namespace BrareVia
{
    // Shows or hides the BepInEx console window from inside the game. If a console window already exists it is
    // simply shown again. Otherwise a new console is allocated and a log listener is added that writes every
    // log entry to it.
    internal static class BepInExConsoleWindow
    {
        private const int SW_HIDE = 0;

        private const int SW_SHOW = 5;

        /// <summary>
        /// True only while the current console was allocated by Open. It decides whether Close
        /// frees the console or only hides it.
        /// </summary>
        private static bool _weAllocated;

        private static ILogListener _sink;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AllocConsole();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeConsole();

        internal static bool IsOpen()
        {
            IntPtr h = GetConsoleWindow();
            // A console window that exists but is hidden counts as closed.
            return h != IntPtr.Zero && IsWindowVisible(h);
        }

        internal static void Open()
        {
            IntPtr h = GetConsoleWindow();
            if (h != IntPtr.Zero)
            {
                ShowWindow(h, SW_SHOW);
                return;
            }
            // If allocation fails, nothing is recorded and no listener is added.
            if (!AllocConsole())
            {
                return;
            }
            _weAllocated = true;
            try
            {
                System.Console.Title = "Eternal / BepInEx Log";
            } catch { }
            // The guard keeps a single listener, so entries are never written twice after repeated
            // open and close cycles.
            if (_sink == null)
            {
                _sink = new ConsoleSink();
                try
                {
                    BepInLogging.Listeners.Add(_sink);
                } catch { }
            }
        }

        // A console this class allocated is freed together with its log listener; a console that existed before
        // is only hidden.
        internal static void Close()
        {
            IntPtr h = GetConsoleWindow();
            if (!_weAllocated)
            {
                if (h != IntPtr.Zero)
                {
                    ShowWindow(h, SW_HIDE);
                }
                return;
            }
            if (_sink != null)
            {
                try
                {
                    // The listener is removed before the console is freed, so no entry is written
                    // between the two steps.
                    BepInLogging.Listeners.Remove(_sink);
                } catch { }
                _sink = null;
            }
            FreeConsole();
            _weAllocated = false;
        }

        private sealed class ConsoleSink : ILogListener
        {
            public LogLevel CurrentLoggingLevel
            {
                get
                {
                    // Reporting All makes the listener receive entries of every level.
                    return LogLevel.All;
                }
            }

            public void LogEvent(object sender, LogEventArgs e)
            {
                try
                {
                    // Write errors are swallowed so a failing console never interrupts the logger.
                    System.Console.WriteLine(e.ToString());
                } catch { }
            }

            public void Dispose()
            {
            }
        }
    }
}
