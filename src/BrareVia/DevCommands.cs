using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Turns Valheim's own dev commands on by themselves, and ONLY where that is safe: a single player
    /// world (this game is the server, not a dedicated host, ZNet.m_openServer is false) with nobody
    /// else in it - no other peers.
    ///
    /// The check runs once a second; when it no longer holds, the flag this turned on is turned off again.
    /// </summary>
    internal static class DevCommands
    {
        internal static ConfigEntry<bool> SinglePlayer;

        private static System.Reflection.FieldInfo _cheat;
        private static System.Reflection.FieldInfo _openServer;
        private static bool _looked;
        private static bool _turnedOn;
        /// <summary>
        /// Turning the flag on happens once per ZNet instance, so a player who switches dev
        /// commands off keeps them off until a new world starts or the setting changes.
        /// </summary>
        private static ZNet _for;          // the world this was turned on for
        private static float _nextCheck;

        public static void Init(ConfigFile cfg)
        {
            SinglePlayer = cfg.Bind("Debug", "DevCommandsSinglePlayer", true, EternalLocalization.ConfigText(
                "Turn on dev commands (as 'devcommands' in the F5 console) by themselves in single player: a " +
                "world started without 'Start server'. Never on servers or worlds you host for others. Your " +
                "own setting."));
            // A change of the setting lets the next check decide again for this world.
            SinglePlayer.SettingChanged += (s, e) => _for = null;
        }

        private static void Look()
        {
            if (_looked) return;
            _looked = true;
            _cheat = AccessTools.Field(typeof(Terminal), "m_cheat");
            _openServer = AccessTools.Field(typeof(ZNet), "m_openServer");
            if (_cheat == null)
                BrareViaPlugin.Log.LogWarning("DevCommands: Terminal.m_cheat not found, dev commands are not turned on by themselves.");
        }

        /// <summary>Single player, and nobody else around to be let in on that: no other server peer, not
        /// a dedicated host, and no server other players can join.</summary>
        private static bool Alone()
        {
            ZNet zn = ZNet.instance;
            if (zn == null || !zn.IsServer()) return false;
            // A throwing IsDedicated falls through to the remaining checks.
            try { if (zn.IsDedicated()) return false; } catch { }
            try
            {
                if (_openServer != null)
                {
                    // Reads the field whether it is static or an instance field.
                    object open = _openServer.IsStatic ? _openServer.GetValue(null) : _openServer.GetValue(zn);
                    if (open is bool b && b) return false;
                }
            }
            catch { }
            var peers = zn.GetPeers();
            // A null peer list counts as alone.
            return peers == null || peers.Count == 0;
        }

        public static void Tick()
        {
            // Uses unscaledTime so a pause or a changed time scale does not delay the check.
            if (SinglePlayer == null || Player.m_localPlayer == null || Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + Jit.Of(1f);
            Look();
            if (_cheat == null) return;
            bool wanted = SinglePlayer.Value && Alone();
            bool on = false;
            // If the flag cannot be read, this check is skipped without changing anything.
            try { on = (bool)_cheat.GetValue(null); } catch { return; }
            if (wanted && !on && !ReferenceEquals(_for, ZNet.instance))
            {
                _for = ZNet.instance;
                _cheat.SetValue(null, true);
                _turnedOn = true;
                BrareViaPlugin.Log.LogInfo("DevCommands: on (single player).");
                try { Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Dev commands on (single player)"); } catch { }
            }
            else if (!wanted && on && _turnedOn)
            {
                // someone else has been let in, or the setting switched off: go back to the game's own value
                _cheat.SetValue(null, false);
                _turnedOn = false;
                BrareViaPlugin.Log.LogInfo("DevCommands: off (not single player any more, or the setting is off).");
            }
        }
    }
}
