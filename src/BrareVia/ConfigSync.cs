using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    /// <summary>
    /// Applies the dungeon host's values on a client for the whole session, so every player meets the
    /// same dungeons.
    /// </summary>
    internal static class ConfigSync
    {
        /// <summary>
        /// Both RPC names must be identical on host and clients, or messages are never delivered.
        /// </summary>
        private const string RpcConfig = "ED_Config";
        private const string RpcRequest = "ED_ConfigReq";
        /// <summary>
        /// Uids of peers that already hold the current settings.
        /// </summary>
        private static readonly HashSet<long> Sent = new HashSet<long>();
        /// <summary>
        /// A new ZRoutedRpc instance means a new session, which triggers registration again.
        /// </summary>
        private static ZRoutedRpc _registeredFor;
        private static bool _dirty;
        private static float _timer;
        private static bool _clientActive;

        /// <summary>
        /// Settings that stay local instead of being shared: per-player presentation (markers, windows,
        /// chat, the debug flag). Everything else is synced, unknown future settings included.
        /// </summary>
        internal static readonly HashSet<string> LocalSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                                                              {
                                                                  "Debug", "General", "Multiplayer", "DungeonMap",
                                                                  "Window", "Vault", "Loot", "Chat", "Performance"
                                                              };

        public static void Init()
        {
            BrareViaPlugin.Instance.Config.SettingChanged += OnChanged;
        }

        private static IEnumerable<ConfigEntryBase> Entries()
        {
            var cfg = BrareViaPlugin.Instance.Config;
            // The keys are copied first, so the caller can write values while this iterates.
            foreach (var key in cfg.Keys.ToList()) yield return cfg[key];
        }

        private static bool IsSynced(ConfigEntryBase e) => !LocalSections.Contains(e.Definition.Section);
        /// <summary>
        /// "Section.Key" is the identifier on the wire and in Original and FromHost.
        /// </summary>
        private static string Id(ConfigEntryBase e) => e.Definition.Section + "." + e.Definition.Key;

        private static int _requests;

        // Our own apply and restore also go through SettingChanged, which would immediately mark the
        // config dirty again.
        internal static bool _applying;              // writes made while applying/restoring
        private static bool _undoFileEdit;           // a manager edit for a locked setting is reverted
        private static float _nextLockMsg;
        private static bool _marked;                 // descriptions already greyed for this session

        private static void OnChanged(object sender, SettingChangedEventArgs args)
        {
            // Writes made by Apply, RestoreOwn, SetQuietly and WriteOwnValuesToFile end here, so
            // they neither mark the config dirty nor count as locked edits.
            if (_applying) return;
            var entry = args?.ChangedSetting;
            if (entry == null) return;
            if (!IsSynced(entry))
            {
                // A save of a local setting while connected writes the host's values too, so the
                // file is rewritten with the player's own values on the next tick.
                if (_clientActive && BrareViaPlugin.Instance.Config.SaveOnConfigSet) _undoFileEdit = true;
                return;
            }
            // While the host's values are in use, a local change to a synced setting is undone;
            // otherwise the change is sent to the clients again.
            if (_clientActive)
            {
                string key = Id(entry), now = entry.GetSerializedValue();
                // Only keys the host sent are locked. A change that lands on the host's value is
                // left alone.
                if (FromHost.TryGetValue(key, out string host) && now != host)
                {
                    // A change back to the player's own remembered value is undone silently. Only
                    // a new value is warned about and scheduled to be removed from the file.
                    bool differedFromBefore = !Original.TryGetValue(key, out string theirs) || theirs != now;
                    SetQuietly(entry, host);                      // undo the change, quietly
                    if (differedFromBefore)
                    {
                        _undoFileEdit = true;
                        BrareViaPlugin.Log.LogWarning("Config: [" + entry.Definition.Section + "] " +
                                                             entry.Definition.Key +
                                                             " is set by the host while you are connected; your change was undone.");
                        if (Time.time >= _nextLockMsg)
                        {
                            // The on-screen notice is held back until the Jit.Of(2f) interval has
                            // passed, so repeated edits do not flood the screen.
                            _nextLockMsg = Time.time + Jit.Of(2f);
                            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                                "Eternal: that setting is locked by the host while you are connected.");
                        }
                    }
                }
            }
            else
            {
                // Outside a client session, any synced change makes ServerTick resend everything
                // to every peer.
                _dirty = true;
            }
        }

        public static void Tick(float dt)
        {
            _timer += dt;
            // The body runs at most once per accumulated second.
            if (_timer < 1f) return;
            _timer = 0f;

            // This does nothing once registered for the current ZRoutedRpc instance.
            RegisterRpcs();
            MarkShared();
            // Every greyed description shares this one Lock object, so flipping it here locks or
            // unlocks all of them at once.
            Lock.ReadOnly = _clientActive;
            if (_undoFileEdit)
            {
                _undoFileEdit = false;
                // The file is repaired here rather than in OnChanged, which can fire while the
                // config file is being read.
                WriteOwnValuesToFile();   // the session files must not retain a locked edit
            }

            ZNet zn = ZNet.instance;
            if (zn == null)
            {
                // Session ended: back to the own values for the next world.
                if (_clientActive) RestoreOwn();
                return;
            }
            if (zn.IsServer())
            {
                ServerTick(zn);
            }
            else
            {
                ClientTick();
            }
        }

        private static void RegisterRpcs()
        {
            var rpc = ZRoutedRpc.instance;
            // ReferenceEquals detects a new instance after a reconnect.
            if (rpc == null || ReferenceEquals(rpc, _registeredFor)) return;
            try
            {
                rpc.Register(RpcConfig, new Action<long, ZPackage>(OnConfigReceived));
                rpc.Register(RpcRequest, new Action<long, ZPackage>(OnConfigRequested));
                _registeredFor = rpc;
                // A new session starts with fresh send and request bookkeeping.
                Sent.Clear();
                _requests = 0;
                _lastRequest = -99f;
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Config sync: could not register RPCs: " + e.Message);
            }
        }

        private static void ServerTick(ZNet zn)
        {
            // Send the settings once to every ready peer, and again to all after a change.
            if (!BrareViaPlugin.SyncConfig.Value || ZRoutedRpc.instance == null) return;
            var ready = zn.GetPeers().Where(p => p.IsReady()).ToList();
            // forget peers that are gone so a rejoin gets the settings again
            Sent.RemoveWhere(id => ready.All(p => p.m_uid != id));
            if (_dirty)
            {
                Sent.Clear();
                _dirty = false;
            }
            foreach (var peer in ready)
            {
                // Add returns false for peers that already have the settings.
                if (!Sent.Add(peer.m_uid)) continue;
                SendTo(peer.m_uid);
            }
        }

        private static void OnConfigRequested(long sender, ZPackage a)
        {
            var zn = ZNet.instance;
            if (zn == null || !zn.IsServer() || !BrareViaPlugin.SyncConfig.Value) return;
            SendTo(sender);
            // Recording the sender keeps ServerTick from sending the same settings again.
            Sent.Add(sender);
        }

        private static void SendTo(long peerId)
        {
            try
            {
                var entries = Entries().Where(IsSynced).ToList();
                ZPackage p = new ZPackage();
                // The wire format is the version, the count, then id/value pairs. OnConfigReceived
                // must read them in this same order.
                p.Write("4.4.39");
                p.Write(entries.Count);
                foreach (var entry in entries)
                {
                    p.Write(Id(entry));
                    p.Write(entry.GetSerializedValue());
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(peerId, RpcConfig, p);
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Config sync: could not send settings: " + e.Message);
            }
        }

        private static long ServerPeerId()
        {
            var peers = ZNet.instance != null ? ZNet.instance.GetPeers() : null;
            // On a client the first peer is taken as the host. 0 means no peer yet.
            return peers != null && peers.Count > 0 ? peers[0].m_uid : 0L;
        }

        private static float _lastRequest = -99f;
        private static void ClientTick()
        {
            // Nobody ever answered while the host mod was missing: stop asking after a while.
            if (_clientActive || ZRoutedRpc.instance == null || _requests >= 20 ||
                Time.time - _lastRequest < 3f || ServerPeerId() == 0)
                return;
            _lastRequest = Time.time;
            _requests++;
            try
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), RpcRequest, new ZPackage());
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Config sync: request failed: " + e.Message);
            }
        }

        // The game's own values per synced setting, remembered before we overwrite them.
        private static readonly Dictionary<string, string> Original = new Dictionary<string, string>();
        // The host's serialized values, to spot (and undo) a change made while connected.
        private static readonly Dictionary<string, string> FromHost = new Dictionary<string, string>();

        private static void OnConfigReceived(long sender, ZPackage pkg)
        {
            var zn = ZNet.instance;
            if (zn == null || zn.IsServer() || ZRoutedRpc.instance == null) return;
            // Only the server may set the dungeon rules.
            if (sender == 0 || sender != ServerPeerId()) return;

            try
            {
                string hostVersion = pkg.ReadString();
                int count = pkg.ReadInt();
                var incoming = new Dictionary<string, string>();
                for (int i = 0; i < count; i++)
                {
                    string id = pkg.ReadString();
                    // For a duplicate id, the last value wins.
                    incoming[id] = pkg.ReadString();
                }
                // A truncated message throws before Apply, so nothing is changed.
                Apply(incoming, hostVersion);
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Config sync: bad settings message ignored: " + e.Message);
            }
        }

        private static void Apply(Dictionary<string, string> incoming, string hostVersion)
        {
            var cfg = BrareViaPlugin.Instance.Config;
            bool saveOnSet = cfg.SaveOnConfigSet;
            // SaveOnConfigSet is restored in finally even if an entry throws.
            cfg.SaveOnConfigSet = false;              // do not write host values into the local file
            _applying = true;
            int changed = 0;
            try
            {
                foreach (var entry in Entries().Where(IsSynced))
                {
                    string id = Id(entry);
                    if (!incoming.TryGetValue(id, out string host)) continue;
                    // Only the first value is remembered, so later host messages never replace the
                    // player's own value with a host value.
                    if (!Original.ContainsKey(id)) Original[id] = entry.GetSerializedValue();
                    FromHost[id] = host;
                    // FromHost is recorded even when the values are equal, so the setting is still
                    // locked.
                    if (entry.GetSerializedValue() == host) continue;
                    try
                    {
                        entry.SetSerializedValue(host);
                        changed++;
                    }
                    catch (Exception e)
                    {
                        BrareViaPlugin.Log.LogWarning("Config sync: could not apply " + id + ": " + e.Message);
                    }
                }
                // The client counts as active even when nothing differed, so locking still
                // applies.
                _clientActive = true;
            }
            finally
            {
                _applying = false;
                cfg.SaveOnConfigSet = saveOnSet;
            }
            AfterChange();
            BrareViaPlugin.Log.LogInfo("Using the host's settings (" + changed + " differed from yours).");
            // A version mismatch only warns; the values are already applied.
            if (hostVersion != "4.4.39")
                BrareViaPlugin.Log.LogWarning("The host runs Eternal " + hostVersion +
                                                     " but you run 4.4.39; behaviour may differ.");
        }

        private static void RestoreOwn()
        {
            var cfg = BrareViaPlugin.Instance.Config;
            bool saveOnSet = cfg.SaveOnConfigSet;
            cfg.SaveOnConfigSet = false;
            _applying = true;
            try
            {
                foreach (var entry in Entries().Where(IsSynced))
                {
                    // Only entries overwritten from the host are restored.
                    if (!Original.TryGetValue(Id(entry), out string value)) continue;
                    if (entry.GetSerializedValue() == value) continue;
                    try
                    {
                        entry.SetSerializedValue(value);
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                _applying = false;
                cfg.SaveOnConfigSet = saveOnSet;
            }
            // Cleared after restoring, so the next session remembers fresh values.
            Original.Clear();
            FromHost.Clear();
            _clientActive = false;
            _requests = 0;
            _lastRequest = -99f;
            AfterChange();
            BrareViaPlugin.Log.LogInfo("Left the server: back to your own Eternal settings.");
        }

        /// <summary>
        /// Sets a value without saving it to the config file and without triggering the sync handler.
        /// </summary>
        private static void SetQuietly(ConfigEntryBase e, string value)
        {
            var cfg = BrareViaPlugin.Instance.Config;
            bool saveOnSet = cfg.SaveOnConfigSet;
            cfg.SaveOnConfigSet = false;
            _applying = true;
            try
            {
                e.SetSerializedValue(value);
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogWarning("Config sync: could not revert " + Id(e) + ": " + ex.Message);
            }
            finally
            {
                _applying = false;
                cfg.SaveOnConfigSet = saveOnSet;
            }
        }

        /// <summary>
        /// Attaches the ReadOnly attribute to the shared settings: managers that understand it show them
        /// greyed out while connected, and any edits are undone.
        /// </summary>
        private static void MarkShared()
        {
            // Runs once per process, so " (Locked...)" is appended to each description only once.
            if (_marked) return;
            _marked = true;

            // The description is replaced through its private setter (or backing field) to carry the
            // attribute.
            var catProp = AccessTools.Property(typeof(ConfigEntryBase), "Description");
            var catSet = catProp != null ? catProp.GetSetMethod(true) : null;
            // The backing field is the fallback when no setter exists.
            var catField = catSet == null
                               ? AccessTools.Field(typeof(ConfigEntryBase), "<Description>k__BackingField")
                               : null;
            if (catSet == null && catField == null)
            {
                BrareViaPlugin.Log.LogInfo("Config: settings cannot be greyed out in a config manager; they are still locked.");
                return;
            }

            // Tags from other mods are kept; an earlier lock attribute is replaced.
            int marked = 0;
            foreach (var entry in Entries().Where(e => IsSynced(e)))
            {
                try
                {
                    var d = entry.Description;
                    var attributes = (d?.Tags ?? new object[0]).Where(t => !(t is ConfigurationManagerAttributes)).Concat(new object[] { Lock }).ToArray();
                    var fields = new ConfigDescription(EternalLocalization.ConfigText(d?.Description + " (Locked to the host's value in multiplayer.)"), d?.AcceptableValues, attributes);
                    if (catSet != null)
                        catSet.Invoke(entry, new object[] { fields });
                    else
                        catField.SetValue(entry, fields);
                    marked++;
                }
                catch
                {
                }
            }
            BrareViaPlugin.Log.LogInfo("Config: " + marked + " shared setting(s) are locked to the host's values while connected to a host.");
        }

        internal sealed class ConfigurationManagerAttributes
        {
            public bool? ReadOnly;
        }
        /// <summary>
        /// ReadOnly starts false; Tick sets it from _clientActive.
        /// </summary>
        private static readonly ConfigurationManagerAttributes Lock = new ConfigurationManagerAttributes { ReadOnly = false };

        /// <summary>
        /// Writes the player's own values back to the config file after a locked edit, then puts the
        /// host's values back in place for the running session.
        /// </summary>
        private static void WriteOwnValuesToFile()
        {
            var cfg = BrareViaPlugin.Instance.Config;
            bool saveOnSet = cfg.SaveOnConfigSet;
            cfg.SaveOnConfigSet = false;
            _applying = true;
            try
            {
                foreach (var e in Entries().Where(IsSynced))
                {
                    if (!Original.TryGetValue(Id(e), out string value)) continue;
                    if (e.GetSerializedValue() == value) continue;
                    try
                    {
                        e.SetSerializedValue(value);
                    }
                    catch
                    {
                    }
                }
                // This saves with the player's own values, then puts the host's values back in
                // memory. Saving on set is off, so the second pass never reaches the file.
                cfg.Save();
                foreach (var e in Entries().Where(IsSynced))
                {
                    if (!FromHost.TryGetValue(Id(e), out string host)) continue;
                    if (e.GetSerializedValue() == host) continue;
                    try
                    {
                        e.SetSerializedValue(host);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Config: could not undo the edit in the file: " + e.Message);
            }
            finally
            {
                _applying = false;
                cfg.SaveOnConfigSet = saveOnSet;
            }
        }

        /// <summary>
        /// Dependants of the dungeon settings that the config change itself does not refresh:
        /// rebuild the portal cost requirement and the rest against the synced values.
        /// </summary>
        internal static void AfterChange()
        {
            // Each refresh has its own try, so one failure does not skip the others.
            try { EndlessPortal.RefreshCost(); } catch (Exception e) { BrareViaPlugin.Log.LogWarning("Portal cost refresh failed: " + e.Message); }
            try { EndlessHugin.Refresh(); } catch { }
            try { ModCompat.Init(); } catch { }
        }
    }
}
