using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    // ============================================================
    // Your worlds
    // ------------------------------------------------------------
    // A saved list of worlds, and a join that leaves this one and goes to
    // another: log out to the start screen, then over the next frames fill
    // the address into the start screen's join-by-IP box, press its connect
    // handler and, if needed, type the saved password.
    // ============================================================
    internal static class MultiWorld
    {
        internal sealed class Server
        {
            public string Name;
            public string Address;
            public string Password = "";
            public bool Fav;
            public bool HasPassword => !string.IsNullOrEmpty(Password);
        }
        static readonly List<Server> _list = new List<Server>();
        static bool _loaded;
        internal static List<Server> List { get { Load(); return _list; } }
        // Up to ten favourites.
        internal const int MaxFavourites = 10;
        static string FilePath => Path.Combine(EternalPaths.Dir, "Eternal_worlds.txt");

        // ---------------------------------------------------------
        // The passwords in the file are scrambled with a key only this computer
        // can re-make (its device id mixed with a fixed text), so someone who
        // gets hold of the file does not get them.
        // ------------------------------------------------------------
        static byte[] Key()
        {
            // The key depends on the device id, so a file moved to another machine gives no
            // passwords.
            string dev = "";
            try { dev = SystemInfo.deviceUniqueIdentifier; } catch { }
            using (var sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes("eternal-worlds|" + dev));
        }
        static string Scramble(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            using (var a = Aes.Create())
            {
                // A new IV on every save means the same password is written differently each time.
                a.Key = Key(); a.GenerateIV();
                using (var e = a.CreateEncryptor())
                {
                    byte[] b = Encoding.UTF8.GetBytes(plain);
                    byte[] c = e.TransformFinalBlock(b, 0, b.Length);
                    // Stored as 16 bytes of IV followed by the cipher, all in Base64, which never
                    // holds a tab.
                    return System.Convert.ToBase64String(a.IV.Concat(c).ToArray()); // IV first, then the cipher
                }
            }
        }
        static string Unscramble(string b64)
        {
            if (string.IsNullOrEmpty(b64)) return "";
            try
            {
                byte[] all = System.Convert.FromBase64String(b64);
                // Anything no longer than the IV has no cipher and counts as no password.
                if (all.Length <= 16) return "";
                using (var a = Aes.Create())
                {
                    a.Key = Key(); a.IV = all.Take(16).ToArray();
                    using (var d = a.CreateDecryptor())
                    {
                        byte[] p = d.TransformFinalBlock(all, 16, all.Length - 16);
                        return Encoding.UTF8.GetString(p);
                    }
                }
            }
            catch { return ""; }
        }
        static void Load()
        {
            if (_loaded) return;
            // This is set before reading, so a failed or half-finished read is never retried and
            // the list keeps whatever was read.
            _loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (var l in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    // Each line is name, address, scrambled password and 1 or 0 for the star,
                    // split by tabs. Lines with fewer than two fields or an empty name are
                    // skipped.
                    var f = l.Split('\t');
                    if (f.Length >= 2 && f[0].Length > 0)
                        _list.Add(new Server { Name = f[0], Address = f[1],
                            Password = f.Length > 2 ? Unscramble(f[2]) : "",
                            Fav = f.Length > 3 && f[3] == "1" });
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Worlds list: " + e.Message); }
        }
        static void Save()
        {
            try
            {
                // The whole file is rewritten and every password is scrambled again.
                File.WriteAllLines(FilePath,
                    _list.Select(s => s.Name + "\t" + s.Address + "\t" + Scramble(s.Password) + "\t" + (s.Fav ? "1" : "0")).ToArray(),
                    Encoding.UTF8);
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Worlds list not saved: " + e.Message); }
        }

        internal static string Add(string name, string address, string password)
        {
            Load();
            // Tabs would split the saved line into extra fields.
            name = (name ?? "").Trim().Replace('\t', ' ');
            address = (address ?? "").Trim().Replace('\t', ' ');
            if (name.Length == 0) return "Give the world a name.";
            if (address.Length == 0) return "Give its address, like 192.168.1.20:2456.";
            // The list is counted before a same-name entry is replaced.
            if (_list.Count >= 60) return "Sixty worlds are enough; forget one first.";
            var was = _list.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            // Names are unique regardless of case. A re-saved world moves to the end of the list.
            _list.RemoveAll(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            _list.Add(new Server { Name = name, Address = address, Password = password ?? "",
                Fav = was != null && was.Fav }); // re-saving it keeps its star
            Save();
            // Null means success. Any other return is a message for the player.
            return null;
        }
        internal static void Remove(Server s) { Load(); _list.Remove(s); Save(); }

        /// <summary>Star or unstar one for the quick joins - up to ten.</summary>
        internal static string ToggleFav(Server s)
        {
            Load();
            // The limit is only checked when starring; unstarring always works.
            if (!s.Fav && _list.Count(x => x.Fav) >= MaxFavourites) return "Ten favourites are enough; take one off first.";
            s.Fav = !s.Fav;
            Save();
            return null;
        }

        /// <summary>Names and addresses both match, one blank matches everything -
        /// and the favourites are kept together at the top.</summary>
        internal static List<Server> Find(string search)
        {
            Load();
            search = (search ?? "").Trim();
            return _list
                .Where(x => search.Length == 0 || x.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                    || x.Address.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderByDescending(x => x.Fav).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // ---------------------------------------------------------
        // Leaving; then the start screen pulls it together and the rejoin is
        // finished over the next few frames.
        // ---------------------------------------------------------
        static Server _go;
        static float _since;
        static int _stage;          // 0 nothing, 1 logging out, 3 connecting
        static float _stageAt;
        static bool _typed;

        internal static void Join(Server s)
        {
            Player me = Player.m_localPlayer;
            try
            {
                if (Game.instance == null || me == null) return; // not in a world - nothing to leave
                // _since drives both the 120-second give-up and the 2.5-second wait after logging
                // out.
                _go = s; _stage = 1; _since = Time.unscaledTime; _typed = false;
                BrareViaPlugin.Log.LogInfo("Worlds: leaving for '" + s.Name + "' (" + s.Address + ").");
                MethodInfo lo = AccessTools.Method(typeof(Game), "Logout");
                if (lo == null) { Fail("the game's log-out was not found"); return; }
                // Every input takes its default value, or its type's default.
                var ps = lo.GetParameters().Select(p => p.HasDefaultValue ? p.DefaultValue
                    : (p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null)).ToArray();
                lo.Invoke(Game.instance, ps);
            }
            catch (Exception e) { Fail(e.Message); }
        }

        static void Fail(string why)
        {
            BrareViaPlugin.Log.LogWarning("Worlds: " + why + " - stopped.");
            _go = null; _stage = 0;
        }

        internal static void Tick()
        {
            if (_stage == 0 || _go == null) return;
            try
            {
                // Unscaled time keeps the timer running while the game is paused or slowed.
                if (Time.unscaledTime - _since > 120f) { Fail("it took too long"); return; }
                var fejd = FejdStartup.instance; // the start screen

                if (_stage == 1) // waiting for the old window to finish going
                {
                    // Wait until the start screen exists and the old local player is gone.
                    if (fejd == null || (Game.instance != null && Player.m_localPlayer != null)) return;
                    if (Time.unscaledTime < _since + 2.5f) return; // let the log-out finish
                    // On failure Connect has already called Fail, so the stage is back to 0.
                    if (!Connect(fejd)) return;
                    _stage = 3; _stageAt = Time.unscaledTime;
                }
                else if (_stage == 3) // connecting - type the password if one is asked for
                {
                    // A local player appearing is the only sign of arrival.
                    if (Player.m_localPlayer != null)
                    {
                        BrareViaPlugin.Log.LogInfo("Worlds: arrived.");
                        _go = null; _stage = 0;
                        return;
                    }
                    // The password is typed at most once, and no sooner than a second after
                    // connecting.
                    if (_go.HasPassword && !_typed && Time.unscaledTime > _stageAt + 1f) TypePassword();
                }
            }
            catch (Exception e) { Fail(e.Message); }
        }

        /// <summary>Put the address into the join-by-IP box and join through the
        /// screen's own handler, the same one its Join button uses.</summary>
        static bool Connect(FejdStartup fejd)
        {
            var t = fejd.GetType();
            object box = null; string how = null;
            // the input box whose field name holds "joinIP"
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (f.Name.IndexOf("joinIP", StringComparison.OrdinalIgnoreCase) >= 0
                    && (f.FieldType == typeof(InputField) || f.FieldType.Name.IndexOf("InputField", StringComparison.Ordinal) >= 0))
                { box = f.GetValue(fejd); how = f.Name; break; }
            if (box == null) { Fail("the join-by-IP box was not found"); return false; }
            // The text is set by reflection so either kind of box works. Without a text property
            // the address is not filled in.
            box.GetType().GetProperty("text")?.SetValue(box, _go.Address, null);
            // its handler - nothing else is tried
            MethodInfo mi = null;
            // The names are tried in order. Only a handler with no parameters is taken.
            foreach (var name in new[] { "OnJoinIPConnect", "JoinIPConnect", "OnJoinIP" })
            {
                mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (mi != null) break;
            }
            if (mi == null) { Fail("the join-by-IP handler was not found"); return false; }
            BrareViaPlugin.Log.LogInfo("Worlds: joining " + _go.Address + " through " + t.Name + "." + mi.Name + " (box " + how + ").");
            mi.Invoke(fejd, null);
            return true;
        }

        /// <summary>Type the saved password into the active password box and
        /// press the OK of the window it sits in.</summary>
        static void TypePassword()
        {
            // The first active box whose path holds "password" is used, and no other.
            foreach (var f in UnityEngine.Object.FindObjectsByType<InputField>(FindObjectsSortMode.None))
            {
                if (f == null || !f.gameObject.activeInHierarchy) continue;
                var path = PathOf(f.transform);
                if (path.ToLowerInvariant().Contains("password"))
                {
                    f.text = _go.Password; _typed = true;
                    BrareViaPlugin.Log.LogInfo("Worlds: the saved password was typed.");
                    // Raising onEndEdit lets listeners see the value as if it had been typed.
                    try { f.onEndEdit?.Invoke(f.text); } catch { }
                    // look for the OK button up to three levels above the box
                    var window = f.transform.parent;
                    // The box's parent is searched first, then up to two more levels, and the
                    // first button with a matching label is pressed.
                    for (int hop = 0; hop < 3 && window != null; hop++, window = window.parent)
                    {
                        foreach (var b in window.GetComponentsInChildren<Button>(false))
                        {
                            var lb = b.GetComponentInChildren<Text>();
                            // A button without a Text child is matched by its object name.
                            var said = (lb != null ? lb.text : b.name).Trim().ToLowerInvariant();
                            if (said == "ok" || said == "join" || said == "connect" || said == "enter" || said == "accept" || said == "$menu_ok")
                            {
                                b.onClick.Invoke();
                                return;
                            }
                        }
                    }
                    // Even if no OK button turns up, the password counts as typed and is not tried
                    // again.
                    return;
                }
            }
        }
        static string PathOf(Transform t)
        {
            string s = t.name;
            // Only six ancestors are read. "password" must appear within that part of the path,
            // for example Menu/PasswordDialog/InputField.
            for (int i = 0; i < 6 && t.parent != null; i++) { t = t.parent; s = t.name + "/" + s; }
            return s;
        }
    }

    /// <summary>Runs the world switch every frame.</summary>
    internal sealed class MultiWorldTicker : MonoBehaviour
    {
        /// <summary>
        /// Tick returns at once when no switch is running.
        /// </summary>
        void Update() { MultiWorld.Tick(); }
    }
}
