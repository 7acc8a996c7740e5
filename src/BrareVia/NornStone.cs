using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    /// <summary>The Norn Stone Enchantment: Odin lays it on the item that sits in the belt / utility slot.
    /// While it is equipped, the last few seconds of your movement are written down. When a
    /// <i>killing blow</i> would take you, the stone takes that final instant back instead: you
    /// are put where you stood, with your health and stamina, and the creatures round you are
    /// thrown back. Once it has spoken it is spent for a while.
    ///
    /// In the BrareVia it can be limited to once per run; both there and near awake
    /// Corrupted Stones it can be switched off.</summary>
    internal static class NornStone
    {
        internal static FixedText Cost;   // "Coins:3000,Thunderstone:30"
        internal static ConfigEntry<string> Gate;
        internal static ConfigEntry<float> Back;        // seconds to step back
        internal static ConfigEntry<float> Cooldown;    // seconds of rest after it has spoken
        internal static ConfigEntry<float> MinHealth;   // % of health you come back with, at least
        internal static ConfigEntry<float> Guard;       // seconds of invulnerability after it has spoken
        internal static ConfigEntry<float> Push;        // how hard the creatures round you are thrown back
        internal static ConfigEntry<bool> OncePerDungeon;
        internal static ConfigEntry<bool> InDungeons;
        internal static ConfigEntry<bool> AtStones;

        /// <summary>Item custom data key; its value is a random marker (re-enchanting = different marker).</summary>
        private const string Key = "eternal_nornstone";

        public static void Init(ConfigFile cfg)
        {
            Cost = new FixedText("Coins:3000,Thunderstone:30");
            Gate = cfg.Bind("Thor", "NornStoneGate", "defeated_fader", EternalLocalization.ConfigText(
                "Angelic gear drops with the Norn Stone (a death turned back) only once these world keys are set. World key(s) of the boss(es) that must be beaten first (comma = all of them): defeated_eikthyr, defeated_gdking (the Elder), defeated_bonemass, defeated_dragon (Moder), defeated_goblinking (Yagluth), defeated_queen, defeated_fader. Empty = from the start."));
            Back = cfg.Bind("Thor", "TimeLoopBack", 10f, new ConfigDescription(EternalLocalization.ConfigText(
                "How many seconds back time loops (where you stand, your health and stamina)."), new AcceptableValueRange<float>(3f, 30f)));
            Cooldown = cfg.Bind("Thor", "TimeLoopCooldown", 600f, new ConfigDescription(EternalLocalization.ConfigText(
                "Seconds the Norn Stone rests after it has saved you."), new AcceptableValueRange<float>(0f, 7200f)));
            MinHealth = cfg.Bind("Thor", "TimeLoopMinHealth", 50f, new ConfigDescription(EternalLocalization.ConfigText(
                "You come back with at least this percent of your health, even if you had less then."), new AcceptableValueRange<float>(1f, 100f)));
            Guard = cfg.Bind("Thor", "TimeLoopGuard", 4f, new ConfigDescription(EternalLocalization.ConfigText(
                "Seconds you cannot be hurt after time loops."), new AcceptableValueRange<float>(0f, 15f)));
            Push = cfg.Bind("Thor", "TimeLoopPush", 300f, new ConfigDescription(EternalLocalization.ConfigText(
                "How hard the creatures round you are thrown back when time loops. 0 = not at all."), new AcceptableValueRange<float>(0f, 2000f)));
            OncePerDungeon = cfg.Bind("Thor", "TimeLoopOncePerDungeon", true, EternalLocalization.ConfigText(
                "In an Endless Dungeon the Norn Stone saves you once per run (it is ready again after you have left the dungeon and its cooldown is over)."));
            InDungeons = cfg.Bind("Thor", "TimeLoopInDungeons", true, EternalLocalization.ConfigText(
                "The Norn Stone works in the BrareVia."));
            AtStones = cfg.Bind("Thor", "TimeLoopAtStones", true, EternalLocalization.ConfigText(
                "The Norn Stone works near awakened Corrupted Stones of Sveigðir."));
        }

        public static void Apply(Harmony h)
        {
            // The last safe point: a hit that would kill is taken instead. Health 0 is the death;
            // raising it here keeps you standing.
            MethodInfo setHealth = AccessTools.Method(typeof(Character), "SetHealth");
            // If the method is missing, the stone cannot save anyone, but the rest of the add-on
            // still loads.
            if (setHealth != null) h.SafePatch(setHealth, prefix: new HarmonyMethod(typeof(NornStone).GetMethod(nameof(HealthPrefix))));
            else BrareViaPlugin.Log.LogWarning("Norn Stone Enchantment: Character.SetHealth not found; the stone cannot turn a death back.");
            // No damage lands while the guard after a turn-back lasts.
            MethodInfo dmg = AccessTools.Method(typeof(Character), "RPC_Damage");
            if (dmg != null) h.SafePatch(dmg, prefix: new HarmonyMethod(typeof(NornStone).GetMethod(nameof(DamagePrefix))));
            else BrareViaPlugin.Log.LogWarning("Norn Stone Enchantment: Character.RPC_Damage not found; there is no protection after a loop.");
            // ItemData.GetTooltip is the static (ItemData, qualityLevel) overload.
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData)))
            {
                if (m.Name != "GetTooltip" || !m.IsStatic || m.ReturnType != typeof(string)) continue;
                if (!m.GetParameters().Any(p => p.ParameterType == typeof(ItemDrop.ItemData))) continue;
                // Overloads that take the item first bind it directly. Others search the arguments
                // for it.
                h.SafePatch(m, postfix: new HarmonyMethod(typeof(NornStone).GetMethod(
                    Fast.FirstParamIsItem(m) ? nameof(TooltipPostfix0) : nameof(TooltipPostfix))));
            }
        }

        public static void TooltipPostfix(object[] __args, ref string __result)
        { TooltipPostfixFor(__args?.OfType<ItemDrop.ItemData>().FirstOrDefault(), ref __result); }
        public static void TooltipPostfix0(ItemDrop.ItemData __0, ref string __result)
        { TooltipPostfixFor(__0, ref __result); }
        private static void TooltipPostfixFor(ItemDrop.ItemData item, ref string __result)
        {
            // Errors are swallowed so a failure here never breaks the tooltip itself.
            try
            {
                if (item == null || item.m_customData == null) return;
                if (!item.m_customData.TryGetValue(Key, out string mark) || string.IsNullOrEmpty(mark)) return;
                // An item whose own charm is the stone already shows it, so no line is added here.
                if (AngelicItems.HasIntrinsic(item, Key)) return;   // its own charm is wrapped with its name

                Player p = Player.m_localPlayer;
                bool ours = p != null && p.m_customData != null
                    && p.m_customData.TryGetValue(Key, out string pm) && pm == mark;
                // The grey line marks an item that still holds an old mark while the player's mark
                // points elsewhere.
                __result += ours
                    ? $"\n<color=#5fe08a>Norn Stone Enchantment: a killing blow turns time back {Back.Value:0} seconds</color>"
                    : "\n<color=#8a8a8a>The Norn Stone Enchantment has passed to another item</color>";
            }
            catch { }
        }

        internal static string PriceText() => StoneSense.PriceTextOf(Cost.Value);

        private static ItemDrop.ItemData Slot(Player p) => Fast.Field<ItemDrop.ItemData>(p, "m_utilityItem");

        /// <summary>Enchant the gear in the belt / utility slot (called by the gateway's action).</summary>
        internal static void Enchant()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            ItemDrop.ItemData utility = Slot(player);
            if (AngelicItems.RejectOdinEnchant(player, utility, "Norn Stone")) return;
            if (!StoneSense.Open(Gate.Value, out string gateMissing))
            {
                player.Message(MessageHud.MessageType.Center,
                    "Odin: \"The Norn Stone is not for you yet. Come back when " + gateMissing + ".\"");
                return;
            }
            if (utility == null)
            {
                player.Message(MessageHud.MessageType.Center, "Odin: \"Put on the belt or utility item you want me to enchant.\"");
                return;
            }
            // The item needs a custom data dictionary before the mark can be stored on it.
            if (utility.m_customData == null) utility.m_customData = new Dictionary<string, string>();
            if (Enchanted(player))
            {
                player.Message(MessageHud.MessageType.Center, "Odin: \"That item already carries the Norn Stone Enchantment.\"");
                return;
            }
            // Payment is taken only after every refusal check, and the marks are written only once
            // it succeeds.
            if (!StoneSense.TryPay(player, Cost.Value)) return;
            string mark = System.Guid.NewGuid().ToString("N");
            MarkProbe.Own(utility);
            utility.m_customData[Key] = mark;
            player.m_customData[Key] = mark;
            string name = Localization.instance != null ? Localization.instance.Localize(utility.m_shared.m_name) : utility.m_shared.m_name;
            player.Message(MessageHud.MessageType.Center,
                "Odin lays the Norn Stone Enchantment on your " + name + ". A death will turn time back.");
            BrareViaPlugin.Log.LogInfo("Norn Stone Enchantment: on '" + utility.m_shared.m_name + "'.");
        }

        /// <summary>The equipped gear carries the player's current mark (carried, shared, or an intrinsic time charm).</summary>
        internal static bool Enchanted(Player p)
        {
            ItemDrop.ItemData utility = Slot(p);
            if (AngelicItems.HasIntrinsic(utility, Key)) return true;
            if (p == null || p.m_customData == null) return false;
            if (!p.m_customData.TryGetValue(Key, out string pm) || string.IsNullOrEmpty(pm)) return false;
            // The mark must match on both player and item. A new enchantment writes a fresh mark,
            // so an item enchanted earlier stops matching.
            return utility != null && utility.m_customData != null
                   && utility.m_customData.TryGetValue(Key, out string im) && im == pm;
        }

        // ---------- where it stands ----------

        /// <summary>High up in the sky level, or at an Endless Dungeon site.</summary>
        private static bool Inside(Vector3 at)
        {
            // Anything above 1000 in height counts as inside, just like an Endless Dungeon site.
            return at.y > 1000f || EndlessPortal.IsSite(at);
        }

        /// <summary>Near an awake Corrupted Stone.</summary>
        private static bool NearAwakeStones(Vector3 at)
        {
            // Without the storm radius setting, 150 m is used. Distance is measured horizontally
            // only.
            float radius = StoneStorm.Radius != null ? StoneStorm.Radius.Value : 150f;
            foreach (CorruptedStone stone in CorruptedStone.Loaded)
            {
                if (stone == null || !stone.IsAwake) continue;
                Vector3 d = stone.transform.position - at; d.y = 0f;
                if (d.magnitude < radius) return true;
            }
            return false;
        }

        // ---------- the last seconds ----------

        private struct Snap { public float At; public Vector3 Pos; public Quaternion Rot; public float Health; public float Stamina; }
        private static readonly List<Snap> _snaps = new List<Snap>();
        private static float _nextSnap, _ready, _guardUntil;
        private static bool _usedHere, _pending;
        private static float _pendingHealth;

        private static bool Available(Player p)
        {
            // The guard blocks a new turn-back as well, so a lethal SetHealth during the guard
            // that does not come through RPC_Damage goes through.
            if (p == null || !Enchanted(p) || _pending || Time.time < _ready || Time.time < _guardUntil || p.IsTeleporting()) return false;
            Vector3 at = p.transform.position;
            bool inside = Inside(at);
            if (inside && !InDungeons.Value) return false;
            if (inside && OncePerDungeon.Value && _usedHere) return false;
            // AtStones is only checked outside the dungeon; inside, InDungeons and OncePerDungeon
            // decide.
            if (!inside && !AtStones.Value && NearAwakeStones(at)) return false;
            return _snaps.Count > 0;
        }

        /// <summary>Character.SetHealth(value): one turn-back for a killing blow. Raising the
        /// health from 0 is what keeps the death from happening.</summary>
        public static void HealthPrefix(Character __instance, ref float health)
        {
            try
            {
                // This only acts on the local player's blow that would bring health to 0 or below;
                // other characters and non-lethal changes are left alone.
                if (health > 0f || __instance == null || __instance != Player.m_localPlayer) return;
                Player me = (Player)__instance;
                if (!Available(me)) return;
                // The oldest point left after trimming is at most Back seconds old, or the only
                // one if just one was taken. Example: Back 10 with a sample about every 0.5 s
                // keeps roughly 21 points.
                Snap snap = _snaps[0]; // the oldest point kept, about Back seconds before this blow
                float max = me.GetMaxHealth();
                // The health comes back as the larger of the remembered value and the MinHealth
                // floor, capped at max. Example: max 200 and MinHealth 50 give a floor of 100, so
                // a remembered 140 stays 140 and a remembered 60 becomes 100.
                health = Mathf.Max(snap.Health, max * MinHealth.Value / 100f);
                health = Mathf.Min(health, max);
                // The move is left to Tick and not done inside SetHealth. _pending also makes
                // Available refuse a second turn-back until Loop has run.
                _pending = true;
                _pendingHealth = health;
                _guardUntil = Time.time + Guard.Value;
                // With Cooldown 0, _ready is now, so only the guard and _pending hold the stone
                // back.
                _ready = Time.time + Cooldown.Value;
                if (Inside(me.transform.position)) _usedHere = true;
                BrareViaPlugin.Log.LogInfo("Norn Stone Enchantment: a killing blow turned back.");
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Norn Stone Enchantment: " + e.Message); }
        }

        /// <summary>Character.RPC_Damage(hit): nothing lands right after the stone has spoken.</summary>
        public static bool DamagePrefix(Character __instance)
            => __instance == null || __instance != Player.m_localPlayer || Time.time >= _guardUntil;

        /// <summary>Called from Tick: put the player back where the stone has them.</summary>
        private static void Loop(Player p)
        {
            _pending = false;
            if (_snaps.Count == 0) return;
            Snap snap = _snaps[0];
            // The points are emptied after use, so a later turn-back needs fresh samples and
            // cannot return to this same spot. Available refuses while none are kept.
            _snaps.Clear();
            // The player is lifted 0.3 units so the return does not start inside the ground.
            Vector3 to = snap.Pos + Vector3.up * 0.3f;
            bool ok = false;
            try { ok = p.TeleportTo(to, snap.Rot, false); } catch { }
            // If TeleportTo throws or returns false, the body is moved by hand: transform and
            // rigidbody both, with the velocity zeroed so the fall or knockback does not carry on.
            if (!ok)
            {
                try
                {
                    p.transform.position = to; p.transform.rotation = snap.Rot;
                    Rigidbody r = p.GetComponent<Rigidbody>();
                    if (r != null) { r.position = to; r.linearVelocity = Vector3.zero; }
                }
                catch { }
            }
            // Stamina snaps back; it can only be topped up.
            try
            {
                // This only tops stamina up; if the player has more now than in the snapshot, the
                // current value is kept.
                float lack = snap.Stamina - p.GetStamina();
                if (lack > 0f) p.AddStamina(lack);
            }
            catch { }
            // The creatures round the spot you come back to are pushed away.
            if (Push.Value > 0f)
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsPlayer() || c.IsTamed() || c.IsDead()) continue;
                    Vector3 d = c.transform.position - to; d.y = 0f;
                    // Only non-tamed, living creatures within 8 m horizontally are pushed; height
                    // is ignored.
                    if (d.sqrMagnitude > 8f * 8f) continue;
                    // This hit carries only a point, a direction and a push force; no damage value
                    // is set here.
                    HitData hit = new HitData();
                    hit.m_point = c.transform.position;
                    // A creature standing on the spot has no direction, so it is pushed along
                    // world forward.
                    hit.m_dir = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward;
                    hit.m_pushForce = Push.Value;
                    c.Damage(hit);
                }
            p.Message(MessageHud.MessageType.Center, "The Norn Stone turns time back.");
        }

        // ---------- the small stone counter in the HUD (a child of Hud.m_rootObject) ----------

        private static UnityEngine.RectTransform _box;
        private static Text _txt;
        private static void EnsureHud()
        {
            if (_box != null) return;
            Hud h = Hud.instance;
            GameObject root = h != null ? h.m_rootObject : null;
            if (root == null) return;
            GameObject bo = new GameObject("NornStone", typeof(RectTransform));
            bo.transform.SetParent(root.transform, false);
            _box = (RectTransform)bo.transform;
            _box.anchorMin = _box.anchorMax = _box.pivot = new Vector2(0f, 1f);
            _box.sizeDelta = new Vector2(190f, 30f);
            _box.anchoredPosition = new Vector2(14f, -262f);
            GameObject go = new GameObject("Text", typeof(RectTransform), typeof(Text), typeof(Outline));
            go.transform.SetParent(_box, false);
            RectTransform rk = (RectTransform)go.transform;
            rk.anchorMin = Vector2.zero; rk.anchorMax = Vector2.one; rk.offsetMax = rk.offsetMin = Vector2.zero;
            _txt = go.GetComponent<Text>();
            _txt.font = VikingStyle.Font(); _txt.fontSize = 15;
            _txt.alignment = TextAnchor.MiddleLeft; _txt.raycastTarget = false;
            _txt.horizontalOverflow = HorizontalWrapMode.Overflow; _txt.verticalOverflow = VerticalWrapMode.Overflow;
            Outline ol = go.GetComponent<Outline>(); ol.effectColor = new Color(0f, 0f, 0f, 0.9f); ol.effectDistance = new Vector2(1f, -1f);
        }

        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            EnsureHud();
            bool ready = p != null && !p.IsDead() && Enchanted(p);
            if (_box != null)
            {
                // The box is registered with the HUD layout only while the stone is active, so it
                // can be moved only then.
                if (ready) HudLayout.Own["own/norn"] = _box; else HudLayout.Own.Remove("own/norn");
                Vector2 basePos = new Vector2(14f, -262f) + HudLayout.OwnOffset("own/norn", _box);
                // The position is written only when it drifts by more than 0.1 units.
                if ((_box.anchoredPosition - basePos).sqrMagnitude > 0.01f) _box.anchoredPosition = basePos;
            }
            if (!ready)
            {
                // When the stone is not ready, the kept points are dropped and any pending
                // turn-back is dropped with them.
                _snaps.Clear();
                _pending = false;
                if (_txt != null) _txt.text = "";
                return;
            }
            Vector3 at = p.transform.position;
            // Leaving the site clears the once-per-run flag, so each new dungeon run counts on its
            // own.
            if (!Inside(at)) _usedHere = false; // left the dungeon; the stone counts again in the next one
            // Loop runs before the new sample, so the point taken right after a turn-back comes
            // from the fresh trail.
            if (_pending) Loop(p);
            if (Time.time >= _nextSnap && !p.IsTeleporting())
            {
                _nextSnap = Time.time + Jit.Of(0.5f);
                // A jump over 30 m between two samples means a teleport or portal. The old points
                // would send the player back to another place, so they are thrown away.
                if (_snaps.Count > 0 && (_snaps[_snaps.Count - 1].Pos - at).sqrMagnitude > 30f * 30f)
                    _snaps.Clear(); // teleport / portal: the earlier points are somewhere else
                _snaps.Add(new Snap { At = Time.time, Pos = at, Rot = p.transform.rotation,
                                      Health = p.GetHealth(), Stamina = p.GetStamina() });
                while (_snaps.Count > 1 && Time.time - _snaps[0].At > Back.Value) _snaps.RemoveAt(0);
            }
            if (_txt == null) return;
            bool inside = Inside(at);
            string s;
            if (inside && OncePerDungeon.Value && _usedHere) s = "Norn Stone: spent here";
            else if (Time.time < _ready) { int left = Mathf.CeilToInt(_ready - Time.time); s = $"Norn Stone: {left / 60}:{left % 60:00}"; }
            else s = "Norn Stone: ready";
            _txt.color = Time.time < _ready || (inside && OncePerDungeon.Value && _usedHere)
                ? new Color(0.62f, 0.62f, 0.62f) : new Color(0.37f, 0.88f, 0.54f);
            _txt.text = s;
            try
            {
                // The font size is divided by the HUD scale so the text keeps its on-screen size.
                // Example: scale 0.5 gives size 30. Results are held within 8 to 40, and scales
                // below 0.3 count as 0.3.
                float f = Mathf.Max(0.3f, _txt.transform.lossyScale.x);
                _txt.fontSize = Mathf.Clamp(Mathf.RoundToInt(15f / f), 8, 40);
            }
            catch { }
        }
    }
}
