using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia;

/// <summary>
/// Shows every portal in the world on the map and minimap, and optionally lets
/// you travel through a portal by clicking it on the big map.
///
/// The server gathers the portal list and sends it to whoever asks; each
/// portal gets a pin with its name and the portal's own icon. Teleporting is
/// done by this mod rather than the game: clicking on a portal marks the frame
/// handled and skips the game's own map click.
/// </summary>
internal static class PortalMap
{
    internal static ConfigEntry<bool> Show;
    internal static ConfigEntry<bool> Teleport;

    private const string RpcList = "ED_PortalList";
    private const string RpcData = "ED_PortalData";
    private const string RpcRename = "ED_PortalRename";

    private static readonly int TagKey = "tag".GetStableHashCode();

    private static readonly Dictionary<ZDOID, Portal> _portals = new Dictionary<ZDOID, Portal>(); // set: client, from the server; main thread

    private static float _askedAt = -999f; // set: client main thread
    private static float _readAt = -999f;  // set: client main thread

    private static readonly Dictionary<int, bool> _isPortal = new Dictionary<int, bool>(); // set: client main
    internal static int HandledFrame = -1;   // a click on a portal this frame

    // ---- public surface the menu uses --------------------------------------

    internal static IEnumerable<Portal> All => _portals.Values;

    internal static event Action Updated;

    // ---- asking and receiving ----------------------------------------------

    // A message name must be registered on the sending side before its first
    // InvokeRoutedRPC, or nothing leaves this machine at all. That is why
    // registration is done again whenever the routed RPC instance changes,
    // at the top of RequestNow, Tick and Rename.
    private static ZRoutedRpc _for;

    // The server side's ZDO dictionary, found once: the first
    // Dictionary<ZDOID, ZDO> field of ZDOMan, read at request time.
    private static FieldInfo _objects;

    internal static void RequestNow()
    {
        Register();
        long server = ServerPeer();
        // With no server, the ask time is not stamped, so Tick may still ask later.
        if (server == 0) return;
        _askedAt = Time.time;
        ZPackage free = new ZPackage();
        // The request carries one int that OnList never reads; only the sender id decides who gets
        // the reply.
        free.Write(0);
        if (server == Me)
        {
            // Rewound so the local handler reads from the start, as it would with a received
            // package.
            free.SetPos(0);
            OnList(Me, free);
            return;
        }
        ZRoutedRpc.instance?.InvokeRoutedRPC(server, RpcList, new object[] { free });
    }

    /// <summary>
    /// Put this player on the other side of a portal, facing away from it, the
    /// way stepping into it would. Returns false when they cannot travel now
    /// (it is the game's own TeleportTo check, which covers dead and already
    /// teleporting).
    /// </summary>
    internal static bool Travel(Portal to)
    {
        Player me = Player.m_localPlayer;
        if (me == null || to == null || me.IsDead() || me.IsTeleporting()) return false;
        // Lands 1.5 units in front of the portal along its facing and 0.5 up. Example: a portal at
        // (10,0,0) facing +z puts the player at (10,0.5,1.5).
        Vector3 into = to.Pos + to.Rot * Vector3.forward * 1.5f + Vector3.up * 0.5f;
        if (me.TeleportTo(into, to.Rot, true))
        {
            me.Message(MessageHud.MessageType.Center, "To " + to.Name, 0, null);
            return true;
        }
        me.Message(MessageHud.MessageType.Center, "You cannot travel right now.", 0, null);
        return false;
    }

    public static void Init(ConfigFile cfg)
    {
        Show = cfg.Bind("Portals", "ShowOnMap", true,
            EternalLocalization.ConfigText("Show every portal in the world on the map and minimap, with a portal icon and its name."));
        Teleport = cfg.Bind("Portals", "ClickToTeleport", true,
            EternalLocalization.ConfigText("Click a portal on the big map to go there, from anywhere and whatever you carry. Leaving an endless dungeon this way deletes it, as any way out does."));
    }

    public static void Apply(Harmony h)
    {
        MethodInfo click = AccessTools.Method(typeof(Minimap), "OnMapLeftClick");
        if (click != null)
            h.SafePatch(click,
                prefix: new HarmonyMethod(typeof(PortalMap).GetMethod("LeftClickPrefix")) { priority = Priority.First });
        else BrareViaPlugin.Log.LogWarning(
            "Portals: Minimap.OnMapLeftClick not found; clicking a portal on the map does nothing.");
    }

    private static void Register()
    {
        ZRoutedRpc r = ZRoutedRpc.instance;
        // Registration happens once per routed RPC instance.
        if (r == null || r == _for) return;
        _for = r;
        try
        {
            r.Register<ZPackage>(RpcList, OnList);
            r.Register<ZPackage>(RpcData, OnData);
            r.Register<ZPackage>(RpcRename, OnRename);
        }
        catch (Exception e)
        {
            BrareViaPlugin.Log.LogWarning("Portals: could not register messages: " + e.Message);
        }
    }

    private static long Me => ZDOMan.GetSessionID();

    private static long ServerPeer()
    {
        if (ZNet.instance == null) return 0;
        // On the server, or in single player, the request goes to itself.
        if (ZNet.instance.IsServer()) return Me;
        List<ZNetPeer> peers = ZNet.instance.GetPeers();
        // On a client, the first peer is taken as the server.
        return peers != null && peers.Count > 0 ? peers[0].m_uid : 0;
    }

    // ---- the map update ----------------------------------------------------

    public static void Tick()
    {
        Register();

        Minimap mm = Minimap.instance;
        Player me = Player.m_localPlayer;
        if (mm == null || me == null) return;

        if (!PortalSystem.Active)
        {
            // When the portal system is off, the pins and the list are dropped.
            if (_portals.Count > 0) Clear();
            return;
        }
        if (!Show.Value) { RemovePins(); return; }

        // Ask again sometimes, so a portal put down later comes up as well.
        // On the big map the list is asked for more often, so a portal opened
        // while it is open is there when the menu reads it.
        bool big = false;
        // If the mode cannot be read, the small-map interval is used.
        try { big = Fast.Field<Minimap.MapMode>(mm, "m_mode") == Minimap.MapMode.Large; } catch { }
        float every = big ? 5f : 60f;
        // A new ask needs both a stale list (no reply for 5 s on the big map, 60 s otherwise) and
        // 6 s since the last ask, so an unanswered ask is retried no faster than every 6 s.
        // Example: a reply at t=100 on the small map allows the next ask after t=160.
        if (Time.time - _readAt > every && Time.time - _askedAt > 6f)
        {
            _askedAt = Time.time;
            long server = ServerPeer();
            if (server == 0) return;
            ZPackage free = new ZPackage();
            free.Write(0);
            if (server == Me)
            {
                free.SetPos(0);
                OnList(Me, free);
                return;
            }
            ZRoutedRpc.instance?.InvokeRoutedRPC(server, RpcList, new object[] { free });
        }
    }

    /// <summary>Ask the server to rename a portal (its name is synced storage).</summary>
    internal static void Rename(ZDOID id, string name)
    {
        Register();
        long server = ServerPeer();
        if (server == 0 || id == ZDOID.None) return;
        // A rename of a listed portal inside a ward this player has no access to is dropped here.
        // Portals not in the list are sent unchecked.
        if (_portals.TryGetValue(id, out Portal at) && !PrivateArea.CheckAccess(at.Pos, 0f, true, false)) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(id);
        pkg.Write(name ?? "");
        if (server == Me) { pkg.SetPos(0); OnRename(Me, pkg); return; }
        ZRoutedRpc.instance?.InvokeRoutedRPC(server, RpcRename, new object[] { pkg });
    }

    private static void OnRename(long sender, ZPackage pkg)
    {
        // Only the server writes the name. Other machines ignore the message.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
        try
        {
            ZDOID id = pkg.ReadZDOID();
            string name = (pkg.ReadString() ?? "").Trim();
            // Trimmed first, then capped at 40 characters.
            if (name.Length > 40) name = name.Substring(0, 40);
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null || !IsPortal(zdo.GetPrefab())) return;
            // The server takes ownership before the write, so the name is set as the ZDO's owner.
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set("tag", name);
        }
        catch (Exception e)
        {
            BrareViaPlugin.Log.LogWarning("Portals: rename failed: " + e.Message);
        }
    }

    private static void OnList(long sender, ZPackage pkg)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
        try
        {
            // The server's ZDO objects; the same objects are what every
            // client is synced against.
            if (_objects == null)
                _objects = typeof(ZDOMan).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(f => f.FieldType == typeof(Dictionary<ZDOID, ZDO>));
            // If no such field is found, objs stays null and an empty list is sent, which makes
            // every client drop all its portals and their pins.
            Dictionary<ZDOID, ZDO> objs = _objects?.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
            // All portals, including the ones inside brarevia (the
            // menu counts them separately and only offers the real ones).
            List<ZDO> portals = new List<ZDO>();
            if (objs != null)
                foreach (ZDO d in objs.Values)
                    if (d != null && IsPortal(d.GetPrefab())) portals.Add(d);

            ZPackage outp = new ZPackage();
            outp.Write(portals.Count);
            foreach (ZDO d in portals)
            {
                outp.Write(d.m_uid);
                outp.Write(d.GetPosition());
                outp.Write(d.GetRotation());
                // TagKey is the hash of the same "tag" key that OnRename writes.
                outp.Write(d.GetString(TagKey, ""));
            }
            // A local request is answered directly, rewound so OnData reads from the start.
            if (sender == Me) { outp.SetPos(0); OnData(Me, outp); }
            else ZRoutedRpc.instance?.InvokeRoutedRPC(sender, RpcData, new object[] { outp });
        }
        catch (Exception e)
        {
            BrareViaPlugin.Log.LogWarning("Portals: list failed: " + e.Message);
        }
    }

    private static bool IsPortal(int hash)
    {
        bool v;
        // Every answer is cached per prefab hash for the session, false ones included.
        if (_isPortal.TryGetValue(hash, out v)) return v;
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
        v = prefab != null && prefab.GetComponent<TeleportWorld>() != null;
        _isPortal[hash] = v;
        return v;
    }

    private static void OnData(long sender, ZPackage pkg)
    {
        try
        {
            // Stamped before the Minimap check, so a reply that arrives with no map still counts
            // as read and delays the next ask.
            _readAt = Time.time;
            Minimap mm = Minimap.instance;
            if (mm == null) return;

            int n = pkg.ReadInt();
            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            for (int i = 0; i < n; i++)
            {
                ZDOID id = pkg.ReadZDOID();
                Vector3 pos = pkg.ReadVector3();
                Quaternion rot = pkg.ReadQuaternion();
                string tag = pkg.ReadString();
                seen.Add(id);

                Portal p;
                if (!_portals.TryGetValue(id, out p))
                    _portals[id] = p = new Portal { Id = id };
                p.Pos = pos;
                p.Rot = rot;
                // The portal's own name, or a generic one for a portal that
                // has not been given a name yet.
                string name = string.IsNullOrEmpty(tag) ? "Portal" : tag;
                if (Show.Value && PortalSystem.Active)
                {
                    // The pin is rebuilt only when it is missing, the name changed, or the portal
                    // moved more than 0.5 units (0.25 is that distance squared).
                    if (p.Pin == null || p.Name != name || (p.Pin.m_pos - pos).sqrMagnitude > 0.25f)
                    {
                        if (p.Pin != null) mm.RemovePin(p.Pin);
                        p.Pin = AddPin(mm, pos, name);
                    }
                    // Reapplied on every reply, so the portal sprite stays on the pin even when
                    // the pin is not rebuilt.
                    UseIcon(p.Pin);
                }
                // Kept even while pins are hidden, so the next reply compares against the current
                // name.
                p.Name = name;
            }

            // Pins of portals that were taken down.
            foreach (ZDOID id in _portals.Keys.Where(k => !seen.Contains(k)).ToList())
            {
                if (_portals[id].Pin != null) mm.RemovePin(_portals[id].Pin);
                _portals.Remove(id);
            }

            // Caught on its own, so a failing listener is not reported as a bad list. The pins are
            // already updated by then.
            try { Updated?.Invoke(); }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Portals: menu update: " + e.Message); }
        }
        catch (Exception e)
        {
            BrareViaPlugin.Log.LogWarning("Portals: bad list: " + e.Message);
        }
    }

    private static void RemovePins()
    {
        Minimap mm = Minimap.instance;
        foreach (Portal p in _portals.Values)
        {
            if (p.Pin != null)
            {
                if (mm != null) mm.RemovePin(p.Pin);
                // The list is kept. With Pin null, the next reply rebuilds the pins once Show is
                // on again.
                p.Pin = null;
            }
        }
    }

    private static void Clear()
    {
        Minimap mm = Minimap.instance;
        foreach (Portal p in _portals.Values)
            if (p.Pin != null && mm != null) mm.RemovePin(p.Pin);
        _portals.Clear();
        // Marks the list stale, so a refresh is asked for as soon as the 6 s gap allows.
        _readAt = -999f;
    }

    /// <summary>Is this pin one of the portal pins this mod added?</summary>
    internal static bool IsPortalPin(Minimap.PinData pin)
    {
        if (pin == null) return false;
        foreach (Portal p in _portals.Values)
            if (p.Pin == pin) return true;
        return false;
    }

    internal sealed class Portal
    {
        /// <summary>The portal's id, so its name can be changed later.</summary>
        public ZDOID Id;
        public Vector3 Pos;
        public Quaternion Rot;
        public string Name;
        public Minimap.PinData Pin;
    }

    // ---- the map pin -------------------------------------------------------

    // The game's own pin a portal uses: with its name, and its map icon.
    private static MethodInfo _addPin; // found once; client main thread
    private static bool _looked;       // client main thread

    private static Minimap.PinData AddPin(Minimap mm, Vector3 pos, string name)
    {
        if (!_looked)
        {
            // Any AddPin overload with at least five parameters that starts
            // with the position, type, name and two bools is enough; the rest
            // are filled with their defaults.
            _looked = true;
            _addPin = AccessTools.GetDeclaredMethods(typeof(Minimap))
                .Where(m => m.Name == "AddPin" && m.ReturnType == typeof(Minimap.PinData))
                .FirstOrDefault(m =>
                {
                    ParameterInfo[] ps = m.GetParameters();
                    return ps.Length >= 5 && ps[0].ParameterType == typeof(Vector3)
                        && ps[1].ParameterType == typeof(Minimap.PinType)
                        && ps[2].ParameterType == typeof(string) && ps[3].ParameterType == typeof(bool)
                        && ps[4].ParameterType == typeof(bool);
                });
        }
        if (_addPin == null) return null;
        ParameterInfo[] p = _addPin.GetParameters();
        object[] args = new object[p.Length];
        args[0] = pos;
        // Icon4 is only the pin type. UseIcon swaps in the portal's sprite when one was found.
        args[1] = Minimap.PinType.Icon4;
        args[2] = name;
        args[3] = false;
        args[4] = false;
        // Parameters after the fifth take their declared default, or else zero or null.
        for (int i = 5; i < p.Length; i++)
            args[i] = p[i].HasDefaultValue ? p[i].DefaultValue
                : p[i].ParameterType.IsValueType ? Activator.CreateInstance(p[i].ParameterType) : null;
        Minimap.PinData pin = _addPin.Invoke(mm, args) as Minimap.PinData;
        UseIcon(pin);
        return pin;
    }

    private static void UseIcon(Minimap.PinData pin)
    {
        if (pin == null) return;
        Sprite icon = Icon();
        if (icon == null) return;
        if (pin.m_icon != icon) pin.m_icon = icon;
        Image img = Fast.Field<Image>(pin, "m_iconElement");
        // The on-screen image is updated too, since it may already hold the old sprite.
        if (img != null && img.sprite != icon) img.sprite = icon;
    }

    private static Sprite _icon;
    private static bool _iconLooked;

    private static Sprite Icon()
    {
        // The lookup runs once. A miss is kept, and pins keep the game's Icon4 sprite.
        if (_iconLooked) return _icon;
        _iconLooked = true;
        foreach (string piece in new[] { "portal_stone", "portal_wood", "portal" })
        {
            GameObject g = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(piece) : null;
            Piece p = g != null ? g.GetComponent<Piece>() : null;
            if (p != null && p.m_icon != null) { _icon = p.m_icon; BrareViaPlugin.Log.LogInfo("Portals: map icon from '" + piece + "'."); break; }
        }
        if (_icon == null)
            BrareViaPlugin.Log.LogInfo("Portals: no portal icon found; the game's pin icon is used.");
        return _icon;
    }

    // ---- click to teleport -------------------------------------------------

    // A left click on the big map. When the click is on one of this mod's
    // portal pins, the player travels there and the game's own click handling
    // is skipped.
    public static bool LeftClickPrefix(Minimap __instance)
    {
        try
        {
            // Returning true lets the game handle the click as usual.
            if (!PortalSystem.Active || !Show.Value || !Teleport.Value || _portals.Count == 0) return true;
            Player me = Player.m_localPlayer;
            if (me == null || me.IsDead() || me.IsTeleporting()) return true;

            Traverse t = Traverse.Create(__instance);
            Vector3 world = t.Method("ScreenToWorldPoint", new[] { typeof(Vector3) })
                .GetValue<Vector3>(new object[] { Input.mousePosition });

            // The same distance the game uses to pick a map pin, measured
            // against the icon on screen when there is one, otherwise against
            // world distance.
            float zoom = t.Field("m_largeZoom").FieldExists() ? t.Field("m_largeZoom").GetValue<float>() : 0.1f;
            float removeRadius = (t.Field("m_removeRadius").FieldExists()
                                     ? t.Field("m_removeRadius").GetValue<float>() : 128f) * zoom * 2f;

            Portal best = null;
            float bestDist = removeRadius;
            float bestOnScreen = float.MaxValue;
            foreach (Portal p in _portals.Values)
            {
                if (MapPins.ScreenPos(p.Pin, out Vector2 s, out float half))
                {
                    float d = ((Vector2)Input.mousePosition - s).magnitude;
                    // A hit is within 1.1 times the icon's half size on screen. The closest hit
                    // wins.
                    if (d <= half * 1.1f && d < bestOnScreen) { bestOnScreen = d; best = p; }
                }
            }
            // World distance is only used when no icon on screen was hit.
            if (best == null)
            {
                foreach (Portal p in _portals.Values)
                {
                    float d = new Vector2(p.Pos.x - world.x, p.Pos.z - world.z).magnitude;
                    if (d < bestDist) { bestDist = d; best = p; }
                }
            }
            if (best == null) return true;

            // Marked handled before travelling, so the click counts as this mod's even when Travel
            // fails.
            HandledFrame = Time.frameCount;
            if (Travel(best))
            {
                // Go back to the small map after travelling.
                try
                {
                    AccessTools.Method(typeof(Minimap), "SetMapMode")
                        ?.Invoke(__instance, new object[] { Minimap.MapMode.Small });
                }
                catch { }
            }
            // False skips the game's own click handling, so no pin is placed there, whether or not
            // the travel worked.
            return false;
        }
        catch (Exception e)
        {
            BrareViaPlugin.Log.LogWarning("Portals: map click: " + e.Message);
            // On any error, the game handles the click.
            return true;
        }
    }
}
