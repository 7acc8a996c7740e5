using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
    // ==================================================================
    // Odin, walking into the world to the player. The game's own Odin
    // prefab, stripped of its scripts, with our script on it.
    //
    // Kept deliberately simple, because appearing near a player and
    // disappearing again is a well-worn path: ALL of Odin's behaviour is
    // removed (his chatting, his racing about, his own button), a single
    // script puts him where we want him and reads E, and he is destroyed
    // again after the stay is over. Nothing of his own logic runs.
    // ==================================================================
    internal static class OdinNpc
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> DisplayName;
        internal static ConfigEntry<int> FirstAfterDays;
        internal static ConfigEntry<float> StayMinutes;
        internal static ConfigEntry<float> CooldownMinutes;
        internal static ConfigEntry<float> LeaveDistance;
        internal static ConfigEntry<bool> StayUntilYouLeave;

        private const string StartKey = "eternal_odin_start";
        private static OdinBody _body;

        // What a player sees over his head: the name he is travelling under while
        // his Harvest is running, and back to Odin the rest of the time.
        internal static string Shown
        {
            get { return Succession.Active ? Succession.OdinName : DisplayName.Value; }
        }

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Thor", "Enabled", true,
                EternalLocalization.ConfigText(
                    "Odin comes to find you in the world; press E to talk to him about Viking history and to have your gear enchanted."));
            DisplayName = cfg.Bind("Thor", "DisplayName", "Odin",
                EternalLocalization.ConfigText(
                    "The name players see. (His internal object name is always different, so other mods do not treat him as theirs.)"));
            FirstAfterDays = cfg.Bind("Thor", "FirstAfterDays", 3,
                new ConfigDescription(EternalLocalization.ConfigText(
                    "He first walks up to you this many in-game days after your character started."),
                    new AcceptableValueRange<int>(0, 100)));
            StayMinutes = cfg.Bind("Thor", "StayMinutes", 30f,
                new ConfigDescription(EternalLocalization.ConfigText(
                    "How long he stays near you each time (real minutes) before he disappears."),
                    new AcceptableValueRange<float>(1f, 120f)));
            StayUntilYouLeave = cfg.Bind("Thor", "StayUntilYouLeave", true, EternalLocalization.ConfigText(
                "(not compiled, untested) Odin stays where he stands, to talk, trade and enchant, for as long as you are near him; he is gone only when you walk away (LeaveDistance). The stay time (StayMinutes) is then not used. Off: he leaves after StayMinutes, as before."));
            LeaveDistance = cfg.Bind("Thor", "LeaveDistance", 70f,
                new ConfigDescription(EternalLocalization.ConfigText(
                    "How far (metres) you must walk from Odin before he disappears, when StayUntilYouLeave is on."),
                    new AcceptableValueRange<float>(20f, 300f)));
            CooldownMinutes = cfg.Bind("Thor", "CooldownMinutes", 15f,
                new ConfigDescription(EternalLocalization.ConfigText(
                    "After he disappears, the least wait (real minutes) before he comes again. He only comes when you can afford an enchantment."),
                    new AcceptableValueRange<float>(0f, 600f)));
            // Lines a previous build wrote but no longer has. Sending one to the config
            // manager, which did not know it, made the manager unable to save any value.
            try
            {
                // Read by reflection; if the property is absent, o is null and nothing is removed,
                // and any exception is swallowed.
                IDictionary o = Traverse.Create(cfg).Property("OrphanedEntries").GetValue() as IDictionary;
                foreach (string k in new[] { "Place", "StartTempleOffset", "CustomPosition",
                                             "AbsentMinMinutes", "AbsentMaxMinutes", "CallButton" })
                {
                    // These stale keys are removed only under the "Odin" section; the live entries
                    // are under "Thor".
                    if (o != null) o.Remove(new ConfigDefinition("Odin", k));
                }
            }
            catch { }
            OdinLines.Ensure();
        }

        private static string _lastWhy;
        private static void Why(string reason)
        {
            // The same reason is logged once until a different one comes up, so a condition that
            // lasts does not fill the log on every pass.
            if (reason == _lastWhy) return;
            _lastWhy = reason;
            BrareViaPlugin.Log.LogInfo("Odin: not coming - " + reason + ".");
        }

        private static float _next;
        private static float _leaveAt;          // Odin is staying until real time reaches this
        private static bool _told;
        private static bool _noPrefabTold;
        private static float _nextCookLook;
        private static bool _cookLast;
        private static Vector3 _cookPos;
        private static FieldInfo _cookView;
        private static FieldInfo _cookSlots;
        private static MethodInfo _fireLitMethod;
        private static bool _fireLitLooked;
        internal static bool Present { get { return _body != null; } }

        // Whether any dungeon other than the cave ones has been unlocked.
        internal static bool HasRegularDungeonAccess()
        {
            try
            {
                // Case-insensitive; an empty list or any exception gives false.
                return DungeonChoiceUI.GetUnlockedLocations()
                    .Any(l => !string.Equals(l, "CaveDungeon", System.StringComparison.OrdinalIgnoreCase)
                           && !string.Equals(l, "TimedCave", System.StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

        public static void Tick()
        {
            if (Time.time < _next) return;   // only ~2 times a second
            _next = UnityEngine.Time.time + Jit.Of(0.5f);

            try
            {
            Player p = Player.m_localPlayer;
            if (!Enabled.Value || p == null || ZNetScene.instance == null || ZNet.instance == null || EnvMan.instance == null)
            {
                if (!Enabled.Value) Why("[Odin] Enabled is false in the config");
                Vanish();
                // Reset, so after the player comes back the next chance starts from the 10-second
                // first wait and not from an old cooldown.
                _appearAt = -1f;
                return;
            }
            Vector3 myPos = p.transform.position;
            if (myPos.y > 1000f || myPos.y < -100f || EndlessPortal.IsSite(myPos) || p.IsDead())
            {
                Why(p.IsDead() ? "you are dead" : "you are in an endless dungeon or above 1000 m");
                Vanish();
                // The wait is pushed to at least 20 seconds from now but never shortened, so he
                // does not appear the moment the player is back, and a longer cooldown already set
                // is kept.
                if (_appearAt < 0f || _appearAt < Time.time + 20f) _appearAt = Time.time + 20f;
                return;
            }

            int nowDay = EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
            // Returns without removing him, so a present Odin stays until custom data is there
            // again.
            if (p.m_customData == null) return;
            string s;
            int start;
            if (!p.m_customData.TryGetValue(StartKey, out s) || !int.TryParse(s, out start))
            {
                // A character that has already played is not a new one. Starting its
                // count at "now" made it start over: Odin never came, which is why he
                // seemed absent on everyone else's characters.
                start = HasPlayedBefore(p) ? nowDay - FirstAfterDays.Value : nowDay;
                // Kept in the character's custom data as a day number in text; an entry that does
                // not parse is replaced.
                p.m_customData[StartKey] = start.ToString();
            }
            // Characters made before this change got a fresh count ("now") and so
            // skipped him. Anyone whose character has already played is not new.
            if (nowDay < start + FirstAfterDays.Value && HasPlayedBefore(p))
            {
                start = nowDay - FirstAfterDays.Value;
                p.m_customData[StartKey] = start.ToString();
                BrareViaPlugin.Log.LogInfo(
                    "Odin: this character has played before; his first-visit wait is cleared.");
            }
            // With start 10 and FirstAfterDays 3 this holds on days 10 to 12, and the log reads 3,
            // 2, then 1 day(s) more.
            if (nowDay < start + FirstAfterDays.Value)
            {
                Why(string.Format("waiting for his first visit: {0} more in-game day(s) (FirstAfterDays = {1})",
                    start + FirstAfterDays.Value - nowDay, FirstAfterDays.Value));
                Vanish();
                _appearAt = -1f;
                return;
            }

            if (_body == null)
            {
                // A negative value means no wait is set; the first chance is then about 10 seconds
                // on.
                if (_appearAt < 0f) _appearAt = Time.time + 10f;   // first chance ~10 s after coming here
                if (Time.time < _appearAt) { Why("cooling down after his last visit"); return; }
                // Odin does not come on a schedule or into an empty world. He finds
                // a player only once they can actually use him: enough to pay for the
                // enchantment he would offer, and a fire going with food on it.
                if (!CookingNearby(p, out Vector3 cook)) { Why("waiting until you cook at a fire"); return; }
                if (!StoneSense.CanAffordAny(p)) { Why("no enchantment is affordable yet"); return; }
                string offer = StoneSense.LastOffer;   // CanAffordAny priced it for this purse
                // A spot beside the fire is tried first; open ground 25-45 m away is the fallback.
                // If both fail he is tried again after 5 seconds.
                if (!PickBesideFire(myPos, cook, out Vector3 home) && !PickSpot(myPos, out home))
                { Why("no dry ground found 25-45 m from you"); _appearAt = Time.time + 5f; return; }
                _body = OdinBody.Make(home);
                // A failed prefab copy is not retried for 30 seconds.
                if (_body == null) { Why("the game's Odin prefab could not be made (see warnings above)"); _appearAt = Time.time + 30f; return; }
                // Clearing the last reason makes the next "not coming" line log even if it repeats
                // the one before.
                _lastWhy = null;                       // allow the next "why" log
                StoneSense.LastOffer = offer;          // what he will be selling
                // Set in both modes but read only when StayUntilYouLeave is off.
                _leaveAt = Time.time + StayMinutes.Value * 60f;
                _body.Approach(p);
                BrareViaPlugin.Log.LogInfo(string.Format(
                    "Odin: comes to you from ({0:0}, {1:0}) for {2:0.#} minutes; he offers: {3}.",
                    home.x, home.z, StayMinutes.Value, StoneSense.LastOffer));
            }
            else
            {
                // Is the player walking away? Measure only in the ground plane -
                // a height difference must never make him leave.
                Vector2 away = new Vector2(_body.transform.position.x - myPos.x,
                                           _body.transform.position.z - myPos.z);
                float dist = away.magnitude;
                // Returns before both leave checks, and _leaveAt is not moved, so a timed stay
                // that ran out during the talk ends on the first pass after it closes.
                if (OdinTalk.IsOpen) return;            // never vanish mid-conversation
                if (StayUntilYouLeave.Value)
                {
                    // He is there to be talked to, traded and enchanted; he stays
                    // put for as long as the player is near him, and is gone only
                    // when the player walks off.
                    if (dist > LeaveDistance.Value)
                    {
                        Vanish();
                        ScheduleNext();
                    }
                    return;
                }
                // Stay only so long; then leave, and come back another day.
                if (Time.time >= _leaveAt)
                {
                    Vanish();
                    ScheduleNext();
                    return;
                }
                // Let go of an idle spot the player has walked right past
                if (dist > 90f && PickSpot(myPos, out Vector3 elsewhere))
                {
                    _body.Home = elsewhere;
                    _body.transform.position = elsewhere;
                    _body.Approach(p);
                }
            }
            }
            catch (Exception e)
            {
                // Only the first exception is logged; later ones are swallowed silently.
                if (!_told) { _told = true; BrareViaPlugin.Log.LogWarning("Odin: " + e); }
            }
        }

        // Has this character actually played? A brand-new character is already
        // given a few things and knows a few things from the first loading screen,
        // so only counts well above that starting handful are taken as progress.
        private static bool HasPlayedBefore(Player pl)
        {
            try
            {
                foreach (string name in new[] { "m_knownMaterial", "m_knownRecipes", "m_knownStations",
                    "m_knownBiome", "m_uniques" })
                {
                    ICollection seen = Traverse.Create(pl).Field(name).GetValue() as ICollection;
                    // A new character has a couple of materials, a few recipes for what he is
                    // given and the odd station or biome - a handful of each. A character that
                    // has actually played has far more.
                    if (seen != null && seen.Count >= (name == "m_knownMaterial" ? 15 : name == "m_knownRecipes" ? 30 : 3))
                        return true;
                }
            }
            catch { }
            // Enough recorded statistics that none of it was the first minutes of play. This one
            // is reached only if the player profile exposes its statistics; if there is no such
            // thing the answer is not known, and false is returned.
            try
            {
                PlayerProfile prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                IDictionary stats = prof != null
                    ? Traverse.Create(prof).Field("m_playerStats").Field("m_stats").GetValue() as IDictionary
                    : null;
                if (stats == null) return false;
                // Added as numbers; the seconds and distances among them are left out, so only counts are summed.
                double total = 0;
                foreach (DictionaryEntry entry in stats)
                {
                    string key = Convert.ToString(entry.Key) ?? "";
                    if (key.Contains("Time") || key.Contains("Distance")) continue;
                    // A value that cannot be turned into a number is skipped and adds nothing.
                    try { total += Convert.ToDouble(entry.Value); } catch { }
                }
                // Only counts are summed, so a total over 50
                // means play past the first minutes.
                return total > 50;
            }
            catch { return false; }
        }
        private static void Vanish()
        {
            if (_body == null) return;
            UnityEngine.Object.Destroy(_body.gameObject);
            _body = null;
        }
        private static void ScheduleNext()
        {
            _appearAt = Time.time + CooldownMinutes.Value * 60f;
        }

        // Whether the station's fire burns, asked of the game where it can answer;
        // if it cannot, the fire is taken as lit.
        private static bool FireLit(CookingStation cs)
        {
            try
            {
                if (!_fireLitLooked)
                {
                    _fireLitLooked = true;
                    // Looked up once only; if the game has no such method, every later call skips
                    // straight to the default.
                    _fireLitMethod = AccessTools.Method(typeof(CookingStation), "IsFireLit");
                }
                // Invoked only if it takes no arguments and returns bool, so the cast cannot meet
                // another signature.
                if (_fireLitMethod != null && _fireLitMethod.GetParameters().Length == 0 && _fireLitMethod.ReturnType == typeof(bool))
                    return (bool)_fireLitMethod.Invoke(cs, null);
            }
            catch { }
            // Any station whose fire cannot be asked about counts as lit.
            return true;
        }

        // A lit cooking station with food on it within ten metres of the player.
        // Looked for at most every two seconds; in between the last answer stands.
        private static bool CookingNearby(Player p, out Vector3 fire)
        {
            // Between looks, the position from the last successful find is returned with the
            // cached answer.
            fire = _cookPos;                       // state lives on this class
            if (Time.time < _nextCookLook) return _cookLast;
            _nextCookLook = Time.time + 2f;
            _cookLast = false;
            try
            {
                if (_cookView == null)
                {
                    _cookView = AccessTools.Field(typeof(CookingStation), "m_nview");
                    _cookSlots = AccessTools.Field(typeof(CookingStation), "m_slots");
                }
                foreach (CookingStation cs in UnityEngine.Object.FindObjectsByType<CookingStation>(FindObjectsSortMode.None))
                {
                    // 100 is 10 m squared.
                    if (cs == null || (cs.transform.position - p.transform.position).sqrMagnitude > 100f) continue;
                    if (!FireLit(cs)) continue;

                    // A fire going without anything on it is not cooking.
                    bool laden = true;
                    try
                    {
                        ZNetView nv = _cookView != null ? _cookView.GetValue(cs) as ZNetView : null;
                        Transform[] slots = _cookSlots != null ? _cookSlots.GetValue(cs) as Transform[] : null;
                        // If the view or the slots cannot be read, laden stays true and the
                        // station counts as cooking.
                        if (nv != null && nv.IsValid() && slots != null)
                        {
                            laden = false;
                            for (int i = 0; i < slots.Length; i++)
                                if (!string.IsNullOrEmpty(nv.GetZDO().GetString("slot" + i, "")))
                                { laden = true; break; }
                        }
                    }
                    catch { laden = true; }
                    if (!laden) continue;

                    _cookPos = cs.transform.position;
                    _cookLast = true;
                    // The first station that passes every test is used; others are not compared.
                    break;
                }
            }
            catch { }
            fire = _cookPos;
            return _cookLast;
        }

        // A spot two to three and a half metres from the fire, on dry ground
        // at about the fire's height.
        private static bool PickBesideFire(Vector3 me, Vector3 fire, out Vector3 spot)
        {
            spot = Vector3.zero;
            // 30 is used as the water level when the zone system is not there.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            Vector3 toward = new Vector3(fire.x - me.x, 0f, fire.z - me.z);
            // With the player standing on the fire there is no direction to it, so world forward
            // is used.
            if (toward.sqrMagnitude < 0.01f) toward = Vector3.forward;
            toward.Normalize();
            for (int t = 0; t < 12; t++)
            {
                // The first candidate is dead ahead, beyond the fire as seen from the player;
                // the rest fan out to either side of it.
                float turn = t == 0 ? 0f : UnityEngine.Random.Range(-1.6f, 1.6f);
                float dist = UnityEngine.Random.Range(2.0f, 3.5f);
                Vector3 dir = Quaternion.Euler(0f, turn * Mathf.Rad2Deg, 0f) * toward;
                Vector3 c = new Vector3(fire.x + dir.x * dist, fire.y, fire.z + dir.z * dist);
                // The spot needs ground at least 0.3 m above the water and within 2 m of the
                // fire's height.
                if (!Ground(c, out float y) || y < water + 0.3f || Mathf.Abs(y - fire.y) > 2f) continue;
                spot = new Vector3(c.x, y, c.z);
                return true;
            }
            return false;
        }

        private static bool PickSpot(Vector3 me, out Vector3 spot)
        {
            spot = Vector3.zero;
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            for (int t = 0; t < 16; t++)
            {
                float ang = UnityEngine.Random.value * Mathf.PI * 2f;
                float dist = UnityEngine.Random.Range(25f, 45f);
                Vector3 c = new Vector3(me.x + Mathf.Cos(ang) * dist, me.y, me.z + Mathf.Sin(ang) * dist);
                float y;
                // The spot needs ground at least 0.5 m above the water and within 25 m of the
                // player's height.
                if (!Ground(c, out y) || y < water + 0.5f || Mathf.Abs(y - me.y) > 25f) continue;
                spot = new Vector3(c.x, y, c.z);
                return true;
            }
            return false;
        }

        // Real solid ground at a spot, by casting down: the highest solid thing
        // under the point that is not Odin himself.
        internal static bool Ground(Vector3 at, out float y)
        {
            y = at.y;
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            bool hit = false;
            float best = float.MinValue;
            foreach (RaycastHit h in Physics.RaycastAll(
                new Vector3(at.x, at.y + 200f, at.z), Vector3.down, 600f, mask))
            {
                if (h.collider == null || h.collider.isTrigger) continue;
                // His own colliders are on the piece layer, which is in the mask, so without this
                // skip the ground under him would be his own body.
                if (h.collider.GetComponentInParent<OdinBody>() != null) continue;
                // RaycastAll returns hits in no set order, so the highest point is chosen by
                // comparing, not by taking the first hit.
                if (h.point.y > best) { best = h.point.y; hit = true; }
            }
            if (hit) y = best;
            return hit;
        }
        internal static GameObject FindPrefab()
        {
            ZNetScene zns = ZNetScene.instance;
            if (zns == null) return null;
            // The two usual spellings are asked first, and only then is the whole list searched.
            GameObject odin = zns.GetPrefab("odin") ?? zns.GetPrefab("Odin");
            if (odin != null) return odin;
            // He is registered under whatever this version's prefab is actually called:
            // ask by name and by the Odin component where we can.
            System.Type odinType = AccessTools.TypeByName("Odin");
            foreach (GameObject pre in zns.m_prefabs)
            {
                if (pre == null) continue;
                if (pre.name.Equals("odin", StringComparison.OrdinalIgnoreCase)) return pre;
                // Inactive children are searched too, so a prefab with its Odin component switched
                // off still matches.
                if (odinType != null && pre.GetComponentInChildren(odinType, true) != null) return pre;
            }
            // Warned once only; later failures return null without logging.
            if (!_noPrefabTold)
            {
                _noPrefabTold = true;
                BrareViaPlugin.Log.LogWarning("Odin: the game's Odin prefab was not found.");
            }
            return null;
        }
        /// <summary>
        /// -1 means no time for his next appearance is set yet.
        /// </summary>
        static float _appearAt = -1f;
    }

    // ------------------------------------------------------------------
    // Odin in the world: the game's Odin body, moved only by this script.
    // ------------------------------------------------------------------
    internal sealed class OdinBody : MonoBehaviour, Interactable
    {
        public Vector3 Home;
        private HoverText _hover;
        private string _shown;
        private string _shownName;
        private bool _walking;
        private float _groundAt;

        // He is walking up to you, and stops on your heels rather than standing on you.
        internal void Approach(Player p) { _walking = p != null; }

        internal static OdinBody Make(Vector3 at)
        {
            GameObject pre = OdinNpc.FindPrefab();
            if (pre == null) return null;
            GameObject holder = new GameObject("EternalOdinHolder");
            // Copied under an inactive parent, so the copy starts inactive and none of its scripts
            // wake before they are stripped.
            holder.SetActive(false);
            GameObject go;
            // Copied with ZNetView initialisation held back; the old setting is
            // restored in the finally, even if the copy throws.
            bool initWas = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try { go = UnityEngine.Object.Instantiate(pre, holder.transform); }
            finally { ZNetView.m_forceDisableInit = initWas; }
            go.name = "EternalAllfather";

            // His body and clothes, but none of his scripts.
            for (int pass = 0; pass < 4; pass++)
                foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb == null || mb is ZNetView) continue;
                    try { UnityEngine.Object.DestroyImmediate(mb); } catch { }
                }
            var rb = go.GetComponent<Rigidbody>();
            // Kinematic and without gravity, so physics neither drops nor pushes him; Update sets
            // his position.
            if (rb != null) { rb.isKinematic = true; rb.useGravity = false; }

            // We drive him ourselves: his animator must not try to move him.
            var animT = System.Type.GetType("UnityEngine.Animator, UnityEngine.AnimationModule");
            var rootProp = animT?.GetProperty("applyRootMotion");
            if (animT != null && rootProp != null)
                foreach (var a in go.GetComponentsInChildren(animT, true))
                    try { rootProp.SetValue(a, false, null); } catch { }

            int pieceLayer = LayerMask.NameToLayer("piece");
            var cols = go.GetComponentsInChildren<Collider>(true).Where(c => c != null && !c.isTrigger).ToList();
            // Without a solid collider he could not be hovered or used. The capsule added here
            // spans 0 to 2.2 m above his feet (centre 1.1, height 2.2).
            if (cols.Count == 0)
            {
                var cc = go.AddComponent<CapsuleCollider>();
                cc.radius = 0.6f; cc.height = 2.2f; cc.center = new Vector3(0f, 1.1f, 0f);
                cols.Add(cc);
            }
            if (pieceLayer >= 0)
                foreach (var c in cols) c.gameObject.layer = pieceLayer;   // what Interactable rays are cast at

            go.SetActive(false);   // kept inactive while he is moved out of the holder
            // Made a root object while still inactive, because DontDestroyOnLoad only acts on root
            // objects; the holder is then no longer needed.
            go.transform.SetParent(null, false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            UnityEngine.Object.Destroy(holder);

            var body = go.AddComponent<OdinBody>();
            body.Home = at;
            // Positioned before he wakes, so he is never active at the origin.
            go.transform.position = at;

            // Wake him with ZNetView initialisation held back again.
            bool wasDis = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            // Activating him here is the point where components wake, so initialisation is held
            // back for this step as well.
            try { go.SetActive(true); }
            finally { ZNetView.m_forceDisableInit = wasDis; }

            return body;
        }

        private void Update()
        {
            if (_hover == null) _hover = GetComponent<HoverText>() ?? gameObject.AddComponent<HoverText>();
            // What a player sees over his head, with the key to talk to him.
            // Refreshed only when it changes.
            string shown = OdinNpc.Shown;
            // _shown is null only on the first frame, so the text is always set once.
            if (_shown == null || shown != _shownName)
            {
                _shownName = shown;
                string prompt = shown + "\n[<color=yellow><b>$KEY_Use</b></color>] Talk";
                if (prompt != _shown) { _shown = prompt; _hover.m_text = prompt; }
            }

            Player p = Player.m_localPlayer;

            // Walk up to the player he is with, and stop on his heels rather than standing on him.
            if (_walking && p != null)
            {
                Vector3 to = p.transform.position - Home;
                to.y = 0f;
                // He stops once within 4 m of the player on the ground plane.
                if (to.magnitude <= 4f) { _walking = false; }
                else
                {
                    // At 3.2 m per second, walking from 35 m away to the 4 m stop takes about 10
                    // seconds.
                    Home += to.normalized * (3.2f * Time.deltaTime);   // his walking pace, not a teleport
                    if (Time.time >= _groundAt)
                    {
                        // His height is snapped to the ground at most five times a second and
                        // stays unchanged in between.
                        _groundAt = Time.time + 0.2f;          // a raycast, not one every frame
                        if (OdinNpc.Ground(Home, out float gy)) Home = new Vector3(Home.x, gy, Home.z);
                    }
                }
            }
            // Home is the only thing that moves him; changes under 1 cm are not applied.
            if ((transform.position - Home).sqrMagnitude > 0.0001f) transform.position = Home;

            // He turns to face the player while the player is within thirty metres.
            if (p != null)
            {
                Vector3 look = p.transform.position - transform.position;
                look.y = 0f;
                // 900 is 30 m squared; the lower bound avoids a zero-length LookRotation.
                if (look.sqrMagnitude < 900f && look.sqrMagnitude > 0.01f)
                    transform.rotation = Quaternion.Slerp(transform.rotation,
                        Quaternion.LookRotation(look), Time.deltaTime * 3f);
            }
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key does nothing, and only the local player can open the talk.
            if (hold || user != Player.m_localPlayer) return false;
            OdinTalk.Show(this);
            return true;
        }
        /// <summary>
        /// Using an item on him is always refused.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
