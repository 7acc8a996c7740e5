// Replacement for the Jotunn modding library: only the members the mod's files call (config sync event and admin
// flag, image loading, console command base class). There is one machine, so no configuration is ever synchronised.
using System;

namespace Jotunn.Managers
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        /// <summary>True for the first synchronisation after connecting, false for later updates.</summary>
        public bool InitialSynchronization { get; set; }
    }

    /// <summary>Pushes admin-only settings from the server to its clients. With one machine no sync happens, so the event never fires.</summary>
    public static class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;
    }
}

namespace Jotunn.Utils
{
    /// <summary>Tag for a ConfigDescription; IsAdminOnly makes a setting the server's to decide (with one machine: changes nothing).</summary>
    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly { get; set; }
    }

    public static class AssetUtils
    {
        /// <summary>Decodes PNG/JPG bytes into the texture; false when they are not an image.</summary>
        public static bool LoadImage(UnityEngine.Texture2D texture, byte[] data)
        {
            if (texture == null || data == null || data.Length == 0) return false;
            return UnityEngine.ImageConversion.LoadImage(texture, data);
        }
    }
}

namespace Jotunn.Entities
{
    /// <summary>Base class of a console command: its name, help text, whether it is a cheat, and what it does.</summary>
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat { get { return false; } }

        public abstract void Run(string[] args);
    }
}
