using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using BrareVia;

namespace BrareVia
{
    internal sealed class ThorBody : MonoBehaviour, Interactable
    {
        public bool Talks;
        /// Set once the fight is over: he flies back to the spawn and is gone.
        public bool Leaving;
        public Vector3 Home;
        Vector3 _flyTo;
        float _flyStart;
        bool _dressed;
        VisEquipment _vis;
        static bool _listed;

        /// Thor is his colours: the cape is tinted from the config, once a
        /// second while it is missing (the equipment paints it on when his
        /// body has loaded, some way after he shows).
        bool _dyed;
        int _dyeTries;
        float _dyeTry;

        /// Returned only once he has been put in place.
        internal static ThorBody Make(Vector3 at, bool talks)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("Player");
            if (prefab == null)
            {
                BrareViaPlugin.Log.LogWarning("Thor: the game's player body was not found.");
                return null;
            }
            // Born in a hidden cradle, as the clone is: a body born as a
            // child of a live tree wakes with the tree, and would step into
            // the world per the game's own rules before he has been dressed
            // and put in place.
            GameObject holder = new GameObject("EternalThorHolder");
            holder.SetActive(false);
            GameObject go;
            // The player body carries its own ZNetView: network init is held
            // off while it is copied, so the copy never registers itself.
            bool was = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            // finally puts back the flag's earlier value, not false, so a throwing Instantiate
            // never leaves network init held off for every later spawn in the game.
            try { go = UnityEngine.Object.Instantiate(prefab, holder.transform); }
            finally { ZNetView.m_forceDisableInit = was; }
            go.name = "EternalThor";

            // STRIP the body's own components before it wakes: only its look
            // (VisEquipment) and its view are kept. The rest is destroyed,
            // not disabled.
            for (int pass = 0; pass < 4; pass++)
            {
                foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // Destroyed components compare equal to null, so entries already removed are
                    // skipped.
                    if (mb == null || mb is VisEquipment || mb is ZNetView) continue;
                    try { UnityEngine.Object.DestroyImmediate(mb); } catch { }
                }
            }

            var rb = go.GetComponent<Rigidbody>();
            if (rb != null)
            {
                // Kinematic with gravity off: only Update moves him, and nothing in the physics
                // pushes him off his spot.
                rb.isKinematic = true;
                rb.useGravity = false;
                rb.detectCollisions = true;  // still solid
            }
            // The root advances with the clip by default: applied against no
            // ground, that walks the body down through the bedrock instead of
            // letting it rest on its feet.
            Type animatorType = Type.GetType(
                "UnityEngine.Animator, UnityEngine.AnimationModule");
            var applyrm = animatorType?.GetProperty("applyRootMotion");
            // If the type or the property cannot be found, root motion stays as the clip has it.
            if (animatorType != null && applyrm != null)
            {
                foreach (var anim in go.GetComponentsInChildren(animatorType, true))
                {
                    try { applyrm.SetValue(anim, false, null); } catch { }
                }
            }
            // The named layer, not a fixed number: the numbers are assigned
            // when the game starts, and the game's own code reads them by
            // name too.
            int pieceLayer = LayerMask.NameToLayer("piece");
            if (pieceLayer >= 0) go.layer = pieceLayer;
            // He is deactivated before leaving the inactive holder, so unparenting does not wake
            // him.
            go.SetActive(false);
            go.transform.SetParent(null, false);
            // DontDestroyOnLoad takes only root objects, so the unparenting above must come first.
            UnityEngine.Object.DontDestroyOnLoad(go);
            // The holder is destroyed only after he has left it; destroying it earlier would take
            // him with it.
            UnityEngine.Object.Destroy(holder);

            // Added while inactive, so Talks and Home are set before any Update sees them.
            var body = go.AddComponent<ThorBody>();
            body.Talks = talks;
            body.Home = at;
            go.transform.position = at;
            // Woken with network init still held off, already in place.
            bool was2 = ZNetView.m_forceDisableInit;
            // This also restores the earlier value, as above.
            ZNetView.m_forceDisableInit = true;
            try { go.SetActive(true); }
            finally { ZNetView.m_forceDisableInit = was2; }
            return body;
        }

        void Dress()
        {
            // _dressed is set only once VisEquipment is found, so dressing is retried each frame
            // until then.
            if (_dressed) return;
            _vis = GetComponent<VisEquipment>();
            if (_vis == null) return;
            _dressed = true;

            // Once, into the log: the exact signatures this game's build has.
            if (!_listed)
            {
                _listed = true;
                var names = AccessTools.GetDeclaredMethods(typeof(VisEquipment))
                    .Where(m => m.Name.StartsWith("Set", StringComparison.Ordinal))
                    .Select(m => m.Name + "(" + string.Join(",", m.GetParameters()
                        .Select(pp => pp.ParameterType.Name).ToArray()) + ")")
                    .ToArray();
                BrareViaPlugin.Log.LogInfo("Thor: VisEquipment offers " + string.Join(" ", names));
            }

            // The body is drawn from the look the game builds from these,
            // and decays without them.
            Call("SetModel", 0);
            string helmet = Succession.HelmetFor(Thor.Item(Thor.Helmet, "helmet"));
            Put("SetHelmetItem", "m_helmetItem",
                helmet.Equals("none", StringComparison.OrdinalIgnoreCase) ? "" : helmet);
            Put("SetChestItem", "m_chestItem", Thor.Item(Thor.Chest, "chest"));
            Put("SetLegItem", "m_legItem", Thor.Item(Thor.Legs, "legs"));
            Put("SetRightItem", "m_rightItem", Succession.WeaponFor(Thor.Item(Thor.Weapon, "weapon")));
            Put("SetLeftItem", "m_leftItem", (Thor.Shield.Value ?? "").Trim());
            string cape = (Thor.Cape.Value ?? "").Trim();
            Put("SetShoulderItem", "m_shoulderItem",
                cape.Equals("none", StringComparison.OrdinalIgnoreCase) ? "" : cape);
            Put("SetHairItem", "m_hairItem", Thor.Item(Thor.Hair, "hair"));
            Put("SetBeardItem", "m_beardItem", Thor.Item(Thor.Beard, "beard"));
            if (ColorUtility.TryParseHtmlString(Succession.HairColourFor(Thor.HairColour.Value),
                out Color hairColor))
            {
                // Alpha is dropped. "#FF8000" gives (1, 0.5, 0).
                Vector3 hair = new Vector3(hairColor.r, hairColor.g, hairColor.b);
                Call("SetHairColor", hair);
                // His look is built at spawn, before this is set: the field
                // is set as well, so a later rebuild cannot fall back to the
                // palette white.
                var f = AccessTools.Field(typeof(VisEquipment), "m_hairColor");
                // Set only when the field exists as a Vector3; otherwise only the setter call
                // applies.
                if (f != null && f.FieldType == typeof(Vector3))
                {
                    f.SetValue(_vis, hair);
                }
            }
            var zsel = GetComponent<ZNetView>();
            BrareViaPlugin.Log.LogInfo(
                "Thor: dressed (helmet setting '" + Thor.Helmet.Value + "' -> '" + helmet
                + "', helmet '" + Fast.Field<string>(_vis, "m_helmetItem")
                + "', weapon '" + Fast.Field<string>(_vis, "m_rightItem")
                + "', hair '" + Fast.Field<string>(_vis, "m_hairItem")
                + "', beard '" + Fast.Field<string>(_vis, "m_beardItem")
                + "'; network object: " + (zsel != null && zsel.IsValid()
                    ? "yes - his look may not show" : "no, as it should be") + ").");
        }

        /// The string set first and always, then the setter: some renderers
        /// take names, some take hashes - whichever overload the game has
        /// for that slot.
        void Put(string setter, string field, string item)
        {
            item = item ?? "";
            try
            {
                var f = AccessTools.Field(typeof(VisEquipment), field);
                if (f != null && f.FieldType == typeof(string)) f.SetValue(_vis, item);
            }
            catch { }
            var ms = AccessTools.GetDeclaredMethods(typeof(VisEquipment))
                .Where(x => x.Name == setter).ToList();
            // The by-name overload wins whenever both exist.
            var byName = ms.FirstOrDefault(x => x.GetParameters().Length >= 1
                && x.GetParameters()[0].ParameterType == typeof(string));
            var m = byName
                ?? ms.FirstOrDefault(x => x.GetParameters().Length >= 1
                    && x.GetParameters()[0].ParameterType == typeof(int));
            if (m == null) return;
            try
            {
                var ps = m.GetParameters();
                var args = new object[ps.Length];
                // The first parameter is the item, by name or by hash; every
                // further parameter gets its default.
                args[0] = m == byName
                    ? (object)item : (item.Length > 0 ? item.GetStableHashCode() : 0);
                for (int i = 1; i < ps.Length; i++)
                    args[i] = ps[i].ParameterType == typeof(int) ? 0
                        : ps[i].ParameterType.IsValueType
                            ? Activator.CreateInstance(ps[i].ParameterType) : null;
                m.Invoke(_vis, args);
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogWarning("Thor: " + setter + ": " + ex.Message);
            }
        }

        void Call(string name, params object[] args)
        {
            try
            {
                var all = AccessTools.GetDeclaredMethods(typeof(VisEquipment))
                    .Where(x => x.Name == name).ToList();
                bool Matches(System.Reflection.MethodInfo x)
                {
                    var ps = x.GetParameters();
                    for (int i = 0; i < ps.Length && i < args.Length; i++)
                        if (args[i] != null && !ps[i].ParameterType.IsInstanceOfType(args[i]))
                            return false;
                    return true;
                }
                // An overload with exactly as many parameters is preferred. Failing that, a longer
                // one is padded.
                var m = all.FirstOrDefault(x => x.GetParameters().Length == args.Length && Matches(x))
                      ?? all.FirstOrDefault(x => x.GetParameters().Length > args.Length && Matches(x));
                if (m == null) return;
                var ps = m.GetParameters();
                var full = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                    full[i] = i < args.Length ? args[i]
                        : ps[i].ParameterType == typeof(int) ? 0 : null;
                m.Invoke(_vis, full);
            }
            catch (Exception ex)
            {
                BrareViaPlugin.Log.LogWarning("Thor: " + name + ": " + ex.Message);
            }
        }

        internal void FlyAway(Vector3 to)
        {
            Leaving = true;
            _flyTo = to;
            _flyStart = Time.time;
            BrareViaPlugin.Log.LogInfo("Thor: the fight is over; he flies back to the spawn.");
        }

        /// His cape takes the configured colour through its materials'
        /// colour properties. Once a second until it has taken (the
        /// equipment paints it on when his body has loaded, some way after
        /// he shows), then every five seconds.
        void Dye()
        {
            if (_vis == null || Time.time < _dyeTry) return;
            // Tried once a second until the first pass completes, then every five seconds.
            _dyeTry = Time.time + (_dyed ? 5f : 1f);
            string colour = (Succession.CapeColourFor(Thor.CapeColor.Value) ?? "").Trim();
            if (colour.Length == 0 || !ColorUtility.TryParseHtmlString(colour, out Color col))
            {
                // With no colour set or one that cannot be read, he counts as dyed. Checks slow to
                // five seconds and nothing is logged.
                _dyed = true;
                return;
            }
            var ms = Fast.Field<System.Collections.IEnumerable>(_vis, "m_shoulderItemInstances");
            var capes = new List<GameObject>();
            if (ms != null) foreach (var o in ms) { var g = o as GameObject; if (g != null) capes.Add(g); }
            // When the equipment lists no cape instances, any child with "cape" in its name is
            // used instead.
            if (capes.Count == 0)
            {
                foreach (var t in GetComponentsInChildren<Transform>(true))
                    if (t.name.IndexOf("cape", StringComparison.OrdinalIgnoreCase) >= 0)
                        capes.Add(t.gameObject);
            }
            if (capes.Count == 0)
            {
                // Logged once, on the 20th empty try, about 20 s after he shows.
                if (++_dyeTries == 20) BrareViaPlugin.Log.LogInfo("Thor: no cape found on him to dye.");
                return;
            }
            int coloured = 0;
            var seen = new List<string>();
            foreach (var g in capes)
            {
                foreach (var r in g.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderer.materials returns this renderer's own instances, so the tint stays
                    // on him.
                    foreach (var mat in r.materials)
                    {
                        if (mat == null) continue;
                        bool did = false;
                        // The colour goes into the material and into its
                        // renderer's property block too.
                        foreach (string key in new[] { "_Color", "_BaseColor", "_MainColor", "_TintColor", "_ColorTint", "_AlbedoColor" })
                        {
                            if (mat.HasProperty(key))
                            {
                                // A colour already in place still counts as coloured, and it is
                                // not written again.
                                if (mat.GetColor(key) != col)
                                {
                                    mat.SetColor(key, col);
                                    did = true;
                                    var block = new MaterialPropertyBlock();
                                    r.GetPropertyBlock(block);
                                    block.SetColor(key, col);
                                    r.SetPropertyBlock(block);
                                }
                                else did = true;
                            }
                        }
                        // At most three shader entries are kept for the log.
                        if (did) coloured++; else if (seen.Count < 3)
                        {
                            // Kept once a material turns out to have no colour
                            // property by any of the names above: the shaders
                            // at hand, for the log.
                            try
                            {
                                var sh = mat.shader;
                                var props = new System.Collections.Generic.List<string>();
                                for (int pi = 0; pi < sh.GetPropertyCount(); pi++)
                                    if (sh.GetPropertyType(pi) == UnityEngine.Rendering.ShaderPropertyType.Color)
                                        props.Add(sh.GetPropertyName(pi));
                                seen.Add(sh.name + ": " + string.Join(",", props.ToArray()));
                            }
                            catch { }
                        }
                    }
                }
            }
            // Reported only on the first completed pass; later passes just keep the colour
            // applied.
            if (!_dyed)
                BrareViaPlugin.Log.LogInfo(coloured > 0
                    ? string.Format("Thor: his cape dyed {0} ({1} material(s)).", colour, coloured)
                    : "Thor: his cape could not be dyed; its shaders: " + string.Join(" | ", seen.ToArray()));
            _dyed = true;
        }

        void Update()
        {
            Dress();
            Dye();
            Hover();
            Player me = Player.m_localPlayer;
            if (Leaving)
            {
                float t = Time.time - _flyStart;
                Vector3 to = _flyTo - transform.position;
                to.y = 0f;
                // Within 1 m of the target the horizontal push stops. Speeds grow with time: at t
                // = 1 s he moves 48 m/s across and 31 m/s up.
                Vector3 vel = (to.sqrMagnitude > 1f ? to.normalized : Vector3.zero)
                    * (8f + 40f * t) + Vector3.up * (6f + 25f * t);
                transform.position += vel * Time.deltaTime;
                if (vel.sqrMagnitude > 0.01f)
                    transform.rotation = Quaternion.Slerp(transform.rotation,
                        Quaternion.LookRotation(new Vector3(vel.x, 0f, vel.z).sqrMagnitude > 0.01f
                            ? new Vector3(vel.x, 0f, vel.z) : transform.forward),
                        Time.deltaTime * 4f);
                // Removed after 6 s whether or not he arrived; by then he has climbed 6t + 12.5t²
                // = 486 m.
                if (t > 6.0f) Destroy(gameObject);
                return;
            }
            // Planted: the spot holds him. He watches the player from here.
            if ((transform.position - Home).sqrMagnitude > 0.0001f)
                transform.position = Home;
            if (me != null)
            {
                Vector3 to = me.transform.position - transform.position;
                to.y = 0f;
                // He turns only toward a player within 30 m (900 squared), and not toward one
                // standing on his spot.
                if (to.sqrMagnitude < 30f * 30f && to.sqrMagnitude > 0.01f)
                {
                    transform.rotation = Quaternion.Slerp(transform.rotation,
                        Quaternion.LookRotation(to), Time.deltaTime * 3f);
                }
            }
        }

        HoverText _hover;
        string _hoverShown;
        string _hoverName;
        bool _hoverLeaving, _hoverTalks;

        void Hover()
        {
            if (_hover == null)
                _hover = GetComponent<HoverText>() ?? gameObject.AddComponent<HoverText>();
            // The text is rebuilt only when leaving, talking or the name has changed since it was
            // last shown.
            if (_hoverShown != null && _hoverLeaving == Leaving && _hoverTalks == Talks
                && _hoverName == ThorLines.Name) return;
            _hoverLeaving = Leaving;
            _hoverTalks = Talks;
            _hoverName = ThorLines.Name;
            // While leaving he shows no text.
            string now = Leaving ? "" : !Talks ? ThorLines.Name + "\n<color=#9a9a9a>watches the fight in silence</color>"
                : ThorLines.Name + "\n[<color=yellow><b>$KEY_Use</b></color>] Talk";
            if (now != _hoverShown)
            {
                _hoverShown = now;
                _hover.m_text = now;
            }
        }

        /// Point at him, then Use speaks.
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held Use never triggers, and only the local player can start the talk.
            if (hold || Leaving || !Talks || user != Player.m_localPlayer) return false;
            ThorTalk.Show(this);
            return true;
        }

        /// <summary>
        /// Items used on him are always refused.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
