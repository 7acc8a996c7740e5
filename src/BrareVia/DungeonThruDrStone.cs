/*
 * Sells an enchantment that puts bonus damage on the weapon in hand, shows it in item tooltips and
 * draws a lightning aura on weapons that carry a live mark. Init binds the settings and then Apply
 * registers the damage callback and the tooltip postfixes. Enchant writes one fresh id into both
 * the weapon's and the local player's custom data, and Live treats a weapon as carrying the power
 * only while those two ids match, unless it is Angelic gear with the mark built in. DamagePostfix
 * and DamageText both scale the configured bonus by Share. Tick runs at most four times a second:
 * it publishes which hand of the local player holds a live weapon to the player's ZDO, then reads
 * that value for every player and adds or removes a PowerAura component on their weapon visuals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia;

// Thrúðr's Stone: Odin, for Thunderstones and Coins, lays an Enchantment on the weapon in your
// hand. While that weapon is in your hand it adds lightning damage (or damage of its strongest
// type). The mark sits on the weapon itself, and the player remembers which weapon carries it.
// The gate defaults to defeated_goblinking (Yagluth).
internal static class ThrudrStone
{
    /// <summary>
    /// Price in the "Coins:1000,Thunderstone:10" form; Enchant charges it through StoneSense.TryPay
    /// and PriceText formats it for display.
    /// </summary>
    internal static FixedText Cost;
    internal static ConfigEntry<string> Gate;
    internal static ConfigEntry<float> Bonus;
    internal static ConfigEntry<float> MinShare;
    internal static ConfigEntry<bool> Scaling;
    internal static ConfigEntry<string> DamageType;
    internal static ConfigEntry<string> AuraColour;
    internal static ConfigEntry<bool> Aura;
    /// <summary>
    /// The same key is used on the weapon's custom data and on the player's custom data, and Live
    /// matches the two values.
    /// </summary>
    private const string Key = "eternal_thrudrstone";
    /// <summary>
    /// ZDO int that tells other clients which hand to decorate: 0 none, 1 right hand, 2 left hand.
    /// </summary>
    private const string AuraKey = "eternal_ps_aura";
    /// <summary>
    /// Time.time before which Tick does nothing.
    /// </summary>
    private static float _nextAura;

    /// <summary>Above 0 while the stone reads the power itself; the damage bonus adds nothing then.</summary>
    internal static int Suppress;

    public static void Init(ConfigFile cfg)
    {
        Cost = new FixedText("Coins:1000,Thunderstone:10");
        Gate = cfg.Bind("Thor", "ThrudrStoneGate", "defeated_goblinking", EternalLocalization.ConfigText(
            "Angelic gear drops with the Thrúðr Stone (lightning damage) only once these world keys are set. World key(s) of the boss(es) that must be beaten first (comma = all of them): defeated_eikthyr, defeated_gdking (the Elder), defeated_bonemass, defeated_dragon (Moder), defeated_goblinking (Yagluth), defeated_queen, defeated_fader. Empty = from the start."));
        Bonus = cfg.Bind("Thor", "ThrudrStoneDamage", 1500f, new ConfigDescription(EternalLocalization.ConfigText(
            "Extra damage of a weapon with the Thrúðr Stone Enchantment."), new AcceptableValueRange<float>(0f, 100000f)));
        Scaling = cfg.Bind("Thor", "ThrudrStoneScaling", true, EternalLocalization.ConfigText(
            "The Thrúðr Stone's damage grows with your power (Eternal's difficulty: your gear, skill and Path of Valheiman level, about 0 for a fresh character, 1 well geared at the end, up to 1.5): ThrudrStoneDamage x your power, never below ThrudrStoneMinShare (default 1 = 100%, so it always deals at least the full ThrudrStoneDamage and your power multiplies it above that). Off = always ThrudrStoneDamage."));
        MinShare = cfg.Bind("Thor", "ThrudrStoneMinShare", 1f, new ConfigDescription(EternalLocalization.ConfigText(
            "With ThrudrStoneScaling: the least share of ThrudrStoneDamage it ever deals. 1 = always at least 100% (the full damage); your power multiplies it only above that (up to x1.5)."), new AcceptableValueRange<float>(0f, 1.5f)));
        // Runs a one-time migration, guarded by a persisted flag.
        ConfigEntry<bool> raised = StateFlags.Get(cfg, "Thor", "ThrudrStoneMinShareRaisedOnce",
            "Set once when ThrudrStoneMinShare 0.25 (the old default) was raised to 1 (3.30.74). Leave it as it is.");
        // The value is raised only if it still equals the old 0.25 and the flag is unset. The flag
        // is set either way, so a player who later sets 0.25 again keeps it.
        if (!raised.Value)
        {
            if (Mathf.Abs(MinShare.Value - 0.25f) < 0.001f) MinShare.Value = 1f;
            raised.Value = true;
        }
        DamageType = cfg.Bind("Thor", "ThrudrStoneDamageType", "Lightning", new ConfigDescription(EternalLocalization.ConfigText(
            "What kind of damage the Thrúðr Stone adds: Lightning, or Strongest (the weapon's own strongest damage type)."), new AcceptableValueList<string>("Lightning", "Strongest")));
        Aura = cfg.Bind("Thor", "ThrudrStoneAura", true, EternalLocalization.ConfigText(
            "A weapon with the Thrúðr Stone Enchantment crackles with lightning while it is in your hand (others see it too)."));
        AuraColour = cfg.Bind("Thor", "ThrudrStoneAuraColour", "#9CC8FF", EternalLocalization.ConfigText(
            "The colour of the Thrúðr Stone's lightning aura (#RRGGBB)."));
    }

    public static void Apply(Harmony h)
    {
        // The damage bonus goes through the shared damage hook; the tooltip line is added to
        // every GetTooltip overload of the item.
        DamageHook.Register(h, 0, (ItemDrop.ItemData item, ref HitData.DamageTypes d) => DamagePostfix(item, ref d));
        // Every declared GetTooltip overload that returns a string gets a postfix, and the postfix
        // is chosen by how the item reaches it.
        foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData)))
        {
            if (method.Name != "GetTooltip" || method.ReturnType != typeof(string)) continue;
            string target;
            if (method.IsStatic)
            {
                // A static overload with no ItemData parameter cannot name an item, so it is
                // skipped.
                if (!method.GetParameters().Any(p => p.ParameterType == typeof(ItemDrop.ItemData))) continue;
                // If the item is the first parameter it binds as __0; otherwise TooltipPostfix
                // searches __args for it.
                target = Fast.FirstParamIsItem(method) ? "TooltipPostfix0" : "TooltipPostfix";
            }
            else target = "TooltipPostfixInstance";
            // Priority 0 plus the two "after" ids place this postfix after those mods' postfixes,
            // so the stone line is added after their text.
            HarmonyExtensions.SafePatch(h, method, null, new HarmonyMethod(typeof(ThrudrStone).GetMethod(target)) { priority = 0, after = new[] { "prirazo.pathofvalheiman", "randyknapp.mods.epicloot" } }, null, null);
        }
    }

    internal static bool IsLive(ItemDrop.ItemData item) => Live(item);

    private static bool Live(ItemDrop.ItemData item)
    {
        // An item with no custom data cannot carry a mark.
        if (item == null || item.m_customData == null || item.m_customData.Count == 0) return false;
        // Angelic gear carries the stone built in: always live there.
        if (AngelicItems.HasIntrinsic(item, Key)) return true;
        // A missing or empty mark means not live.
        if (!item.m_customData.TryGetValue(Key, out var uid) || string.IsNullOrEmpty(uid)) return false;
        // Otherwise the weapon is live only while its mark matches the one the local player
        // remembers, so the weapon keeps its mark and the power comes back with it.
        var local = Player.m_localPlayer;
        // Only the weapon whose id the local player remembers is live. For example, enchanting
        // sword A with id X and then axe B with id Y leaves the player holding Y, so A no longer
        // matches and its tooltip says the power has passed.
        return local != null && local.m_customData != null
            && local.m_customData.TryGetValue(Key, out var mine) && mine == uid;
    }

    /// <summary>The stone's own scaling factor (Eternal's difficulty power, clamped 0..1.5; 0 with
    /// ThrudrStoneScaling off or when the power cannot be read). The read is wrapped in
    /// <see cref="Suppress"/>.</summary>
    internal static float Power()
    {
        // With scaling off, or before Init has bound the setting, the power is 0, so Share is
        // driven by MinShare alone.
        if (Scaling == null || !Scaling.Value) return 0f;
        // Suppress is raised while the difficulty power is read, so any damage DamagePostfix sees
        // during that read gets no bonus. The finally block lowers it even if the read throws.
        Suppress++;
        try { return Mathf.Clamp(Difficulty.PowerOf(Player.m_localPlayer), 0f, 1.5f); }
        catch { return 0f; }
        finally { Suppress--; }
    }

    /// <summary>The stone's scale: 1 plus your power, never below ThrudrStoneMinShare (clamped
    /// 0..1.5).</summary>
    internal static float Share() => Mathf.Max(1f + Power(), Mathf.Clamp(MinShare != null ? MinShare.Value : 1f, 0f, 1.5f));

    /// <summary>
    /// Bonus times Share. With Bonus 1500 and power 0.5, Share is max(1.5, 1) = 1.5, which gives
    /// 2250. With power 0 and MinShare 1 the result is 1500.
    /// </summary>
    internal static float Damage()
    {
        // Before Init the bonus is 0 rather than an exception.
        if (Bonus == null) return 0f;
        return Bonus.Value * Share();
    }

    /// <summary>The bonus line, e.g. "+2250 lightning damage (1500 + 50% power on top = x1.50)".</summary>
    private static string DamageText()
    {
        // Any setting other than exactly "Strongest" is described as lightning, which matches how
        // DamagePostfix routes it.
        string kind = DamageType != null && DamageType.Value == "Strongest" ? "damage" : "lightning damage";
        // The breakdown is shown only when scaling is on. Power is formatted as a percent, so 0.5
        // shows as "50 %" or similar, depending on the culture.
        string scaling = Scaling != null && Scaling.Value
            ? string.Format(" ({0:0} + {1:P0} power on top = x{2:0.00})", Bonus.Value, Power(), Share())
            : "";
        return string.Format("+{0:0} {1}{2}", Damage(), kind, scaling);
    }

    public static void DamagePostfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
    {
        try
        {
            // Nothing is added while Suppress is raised, before Init, with a zero bonus, or on a
            // weapon that is not live.
            if (Suppress > 0 || Bonus == null || Bonus.Value <= 0f || !Live(__instance)) return;
            float extra = Damage();
            if (extra <= 0f) return;
            // The damage is changed in a local and written back to __result once.
            HitData.DamageTypes d = __result;
            // Any value other than "Strongest" adds the bonus as lightning.
            if (DamageType == null || DamageType.Value != "Strongest")
            {
                d.m_lightning += extra;
                __result = d;
                return;
            }
            // "Strongest": the extra lands on whichever damage type the weapon is already best at.
            float best = d.m_slash;
            int kind = 0;
            if (d.m_blunt > best) { best = d.m_blunt; kind = 1; }
            if (d.m_pierce > best) { best = d.m_pierce; kind = 2; }
            if (d.m_fire > best) { best = d.m_fire; kind = 3; }
            if (d.m_frost > best) { best = d.m_frost; kind = 4; }
            if (d.m_lightning > best) { best = d.m_lightning; kind = 5; }
            if (d.m_poison > best) { best = d.m_poison; kind = 6; }
            if (d.m_spirit > best) { best = d.m_spirit; kind = 7; }
            // m_damage is checked last and handled by the default case.
            if (d.m_damage > best) kind = 8;
            switch (kind)
            {
                case 0: d.m_slash += extra; break;
                case 1: d.m_blunt += extra; break;
                case 2: d.m_pierce += extra; break;
                case 3: d.m_fire += extra; break;
                case 4: d.m_frost += extra; break;
                case 5: d.m_lightning += extra; break;
                case 6: d.m_poison += extra; break;
                case 7: d.m_spirit += extra; break;
                default: d.m_damage += extra; break;
            }
            __result = d;
        }
        catch
        {
        }
    }

    // The tooltip: installed as a static postfix (the item among the arguments, or as the first
    // parameter) and off the instance. The stone line shows only on a weapon carrying the mark;
    // a marked weapon that is no longer live says the power has passed to another.
    private static readonly HashSet<ItemDrop.ItemData> _diagItems = new HashSet<ItemDrop.ItemData>();
    /// <summary>
    /// Takes the first ItemData among the arguments, or null when there is none.
    /// </summary>
    public static void TooltipPostfix(object[] __args, ref string __result) { TooltipPostfixFor(__args?.OfType<ItemDrop.ItemData>().FirstOrDefault(), ref __result); }
    public static void TooltipPostfix0(ItemDrop.ItemData __0, ref string __result) { TooltipPostfixFor(__0, ref __result); }
    public static void TooltipPostfixInstance(ItemDrop.ItemData __instance, ref string __result) { TooltipPostfixFor(__instance, ref __result); }

    private static void TooltipPostfixFor(ItemDrop.ItemData item, ref string __result)
    {
        try
        {
            // Only items carrying a mark get a line; unmarked weapons are left unchanged.
            if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(Key, out string mine) || string.IsNullOrEmpty(mine)) return;
            // If the text already holds either stone line nothing is added again, so the tooltip
            // never carries two copies.
            if (__result != null && (__result.IndexOf("<color=#b07fff>Thrúðr Stone", StringComparison.Ordinal) >= 0
                || __result.IndexOf("The Thrúðr Stone Enchantment has passed", StringComparison.Ordinal) >= 0)) return;
            // an angelic weapon with the built-in mark gets the angelic label
            bool intrinsic = AngelicItems.IsAngelic(item) && string.Equals(mine, "ANGELIC_INTRINSIC", StringComparison.Ordinal);
            // Logs the item's data once per item instance. The set is cleared after it passes 40
            // entries, which bounds its size and lets those items be logged again.
            if (!_diagItems.Contains(item))
            {
                if (_diagItems.Count > 40) _diagItems.Clear();
                _diagItems.Add(item);
                BrareViaPlugin.Log.LogInfo("Thrúðr tooltip on '" + item.m_shared?.m_name + "': Angelic marker " + AngelicItems.IsAngelic(item) + ", stone mark '" + mine + "', data keys: " + string.Join(", ", item.m_customData.Keys.ToArray()));
            }
            // Three outcomes: a live built-in Angelic mark, a live mark laid by Odin, or a grey
            // note that the mark no longer matches the player.
            __result = __result + (Live(item)
                ? (intrinsic
                    ? "\n<color=#ffe08a>Angelic</color> <color=#b07fff>Thrúðr Stone: " + DamageText() + "</color>"
                    : "\n<color=#b07fff>Thrúðr Stone Enchantment (from Odin): " + DamageText() + "</color>")
                : "\n<color=#8a8a8a>The Thrúðr Stone Enchantment has passed to another weapon</color>");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Formats Cost through StoneSense.
    /// </summary>
    internal static string PriceText() => StoneSense.PriceTextOf(Cost.Value);

    /// <summary>A weapon that can wear the Enchantment (one- and two-handed weapons and bows).</summary>
    private static bool IsWeapon(ItemDrop.ItemData i)
    {
        if (i?.m_shared == null) return false;
        // One-handed and both two-handed kinds return true in the switch; bows are accepted in the
        // default branch, and everything else is rejected.
        switch (i.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                return true;
            default:
                return i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        }
    }

    /// <summary>The weapon in hand for Odin's signing: the right hand first, else the left (torches
    /// and shields excluded).</summary>
    private static ItemDrop.ItemData Weapon(Player p)
    {
        // Reads the private hand fields by name, and the right hand is preferred when both hold
        // weapons.
        var right = Fast.Field<ItemDrop.ItemData>(p, "m_rightItem");
        if (IsWeapon(right)) return right;
        var left = Fast.Field<ItemDrop.ItemData>(p, "m_leftItem");
        return IsWeapon(left) ? left : null;
    }

    // The aura: the stone's lightning crackles around a live weapon while it is in hand - your
    // own, and through the replicated value on each player's ZDO, everyone else's.
    public static void Tick()
    {
        // Limits the aura work to four times per second.
        if (Time.time < _nextAura) return;
        _nextAura = Time.time + 0.25f;
        try
        {
            var me = Player.m_localPlayer;
            if (me != null)
            {
                // Stays 0 when the aura setting is off, which clears the aura everywhere. The
                // right hand wins when both hands hold live weapons.
                int is_mine = 0;
                if (Aura.Value)
                {
                    var r = Fast.Field<ItemDrop.ItemData>(me, "m_rightItem");
                    var l = Fast.Field<ItemDrop.ItemData>(me, "m_leftItem");
                    if (IsWeapon(r) && Live(r)) is_mine = 1;
                    else if (IsWeapon(l) && Live(l)) is_mine = 2;
                }
                var zv = me.GetComponent<ZNetView>();
                // The ZDO is written only when the value changes and only by its owner. _mine
                // starts at -1, so the first owned tick always publishes, and if ownership is
                // missing the write is retried on a later tick.
                if (is_mine != _mine && zv != null && zv.IsValid() && zv.IsOwner())
                { zv.GetZDO().Set(AuraKey, is_mine); _mine = is_mine; }
            }
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                int is_theirs = 0;
                if (Aura.Value)
                {
                    // The local player uses its own cached value; Max clamps the initial -1 to
                    // "none".
                    if (p == me) is_theirs = Mathf.Max(0, _mine);
                    else
                    {
                        var zv = p.GetComponent<ZNetView>();
                        // Other players' hands come from the replicated ZDO value, which defaults
                        // to 0.
                        is_theirs = zv != null && zv.IsValid() ? zv.GetZDO().GetInt(AuraKey, 0) : 0;
                    }
                }
                var ve = p.GetComponent<VisEquipment>();
                if (ve == null) continue;
                var ri = Fast.Field<GameObject>(ve, "m_rightItemInstance");
                var li = Fast.Field<GameObject>(ve, "m_leftItemInstance");
                // Each hand's visual instance is toggled separately, so moving the weapon to the
                // other hand moves the aura with it.
                Mark(ri, is_theirs == 1);
                Mark(li, is_theirs == 2);
            }
        }
        catch
        {
        }
    }

    private static void Mark(GameObject weapon, bool on)
    {
        if (weapon == null) return;
        var aura = weapon.GetComponent<PowerAura>();
        // Adds the component only when it is missing and removes it only when it is present, so
        // repeated ticks with the same state change nothing.
        if (on && aura == null)
        {
            weapon.AddComponent<PowerAura>();
            return;
        }
        if (!on && aura != null) UnityEngine.Object.Destroy(aura);
    }

    internal static Color Colour()
    {
        // An unparsable colour string falls back to the default light blue.
        if (AuraColour != null && ColorUtility.TryParseHtmlString(AuraColour.Value, out Color c)) return c;
        return new Color(0.61f, 0.78f, 1f); // light blue
    }

    private static Material _mat;
    private static bool _matLooked;
    internal static Material Mat()
    {
        // The shader search runs at most once. If no listed shader is found, _mat stays null and
        // auras draw only their light.
        if (_matLooked) return _mat;
        _matLooked = true;
        foreach (var name in new[] { "Sprites/Default", "Legacy Shaders/Particles/Additive", "Particles/Standard Unlit", "Unlit/Color", "Hidden/Internal-Colored" })
        {
            var s = Shader.Find(name);
            if (s != null) { _mat = new Material(s); break; }
        }
        return _mat;
    }

    /// <summary>
    /// -1 means nothing has been published to the ZDO yet.
    /// </summary>
    private static int _mine = -1;

    internal static void Enchant()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        ItemDrop.ItemData weapon = Weapon(p);
        // AngelicItems may refuse the weapon before the gate or the hand is checked.
        if (AngelicItems.RejectOdinEnchant(p, weapon, "Thrúðr Stone")) return;
        string name;
        // When the gate is still closed, Open returns in name what is still needed, and that text
        // goes into Odin's reply.
        if (!StoneSense.Open(Gate.Value, out name))
        {
            p.Message(MessageHud.MessageType.Center, "Odin: \"The Thrúðr Stone is not for you yet. Come back when " + name + ".\"", 0, null);
            return;
        }
        if (weapon == null)
        {
            p.Message(MessageHud.MessageType.Center, EternalLocalization.T("stone.thrudr.hold_weapon", "Odin: \"Take the weapon you want me to enchant in your hand.\""), 0, null);
            return;
        }
        // Ensures the weapon has a dictionary the mark can be written into.
        if (weapon.m_customData == null) weapon.m_customData = new Dictionary<string, string>();
        // A weapon that is already live is refused before any payment is taken.
        if (Live(weapon))
        {
            p.Message(MessageHud.MessageType.Center, EternalLocalization.T("stone.thrudr.already", "Odin: \"That weapon already carries the Thrúðr Stone Enchantment.\""), 0, null);
            return;
        }
        // Payment is the last check, so a refusal above never charges the player.
        if (!StoneSense.TryPay(p, Cost.Value)) return;
        // A new id per enchantment. Writing it to the player also unmarks, in effect, any weapon
        // enchanted earlier.
        string uid = Guid.NewGuid().ToString("N");
        MarkProbe.Own(weapon);
        weapon.m_customData[Key] = uid;   // on this weapon only
        p.m_customData[Key] = uid;        // the player, remembering which weapon carries it
        // Uses the localized weapon name when Localization is available, and the raw token
        // otherwise.
        string wname = Localization.instance != null ? Localization.instance.Localize(weapon.m_shared.m_name) : weapon.m_shared.m_name;
        p.Message(MessageHud.MessageType.Center, "Odin lays the Thrúðr Stone Enchantment on your " + wname + ": " + DamageText() + ".", 0, null);
        BrareViaPlugin.Log.LogInfo("Thrúðr Stone Enchantment: on '" + weapon.m_shared.m_name + "'.");
    }
}

/// <summary>A small lightning crackle (a flickering light and a few jagged arcs) around a weapon
/// wearing Thrúðr's Stone; children of the weapon's visual, added and removed by ThrudrStone.Tick.</summary>
internal sealed class PowerAura : MonoBehaviour
{
    /// <summary>
    /// The light and the arcs live under _root, a child of the weapon visual, so destroying _root
    /// removes them all.
    /// </summary>
    private Light _light;
    private readonly LineRenderer[] _arcs = new LineRenderer[3];
    private Renderer[] _parts;
    private GameObject _root;
    private float _next;

    private void Start()
    {
        // Renderers are collected once, inactive ones included, and they set the area the aura
        // covers.
        _parts = GetComponentsInChildren<Renderer>(true);
        _root = new GameObject("EternalPowerAura");
        _root.transform.SetParent(transform, false);
        _light = _root.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.range = 3.5f;
        _light.intensity = 1.5f;
        _light.shadows = LightShadows.None;
        _light.color = ThrudrStone.Colour();
        Material mat = ThrudrStone.Mat();
        // Without a material the arcs are never created and their slots stay null; LateUpdate
        // skips null slots.
        if (mat == null) return;
        for (int i = 0; i < _arcs.Length; i++)
        {
            GameObject a = new GameObject("Arc");
            a.transform.SetParent(_root.transform, false);
            LineRenderer lr = a.AddComponent<LineRenderer>();
            lr.sharedMaterial = mat;
            // Arc points are set in world space from the renderer bounds, so the weapon's
            // transform does not shift them again.
            lr.useWorldSpace = true;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            // Seven points: the two ends lie on the straight line and the five between them are
            // jittered.
            lr.positionCount = 7;
            lr.startWidth = 0.025f;
            lr.endWidth = 0.008f;
            _arcs[i] = lr;
        }
    }

    private void LateUpdate()
    {
        // Runs the per-frame work through Optimizer.Run under this label.
        Optimizer.Run("ThrudrStone LateUpdate", LateUpdateInner);
    }

    private void LateUpdateInner()
    {
        if (_light == null) return;
        // With no usable renderer, the bounds stay a zero-size box at the weapon's position.
        Bounds b = new Bounds(transform.position, Vector3.zero);
        bool any = false;
        if (_parts != null)
        {
            foreach (Renderer r in _parts)
            {
                // Disabled renderers and line renderers are left out of the bounds.
                if (r == null || !r.enabled || r is LineRenderer) continue;
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
        }
        _light.transform.position = b.center;
        // the flicker runs every frame; the arcs are redrawn every 0.05-0.11 s
        _light.intensity = 1.1f + Mathf.PerlinNoise(Time.time * 12f, 0.3f) * 1.4f + (UnityEngine.Random.value < 0.04f ? 2f : 0f);
        if (Time.time < _next) return;
        _next = Time.time + UnityEngine.Random.Range(0.05f, 0.11f);

        Color clr = ThrudrStone.Colour();
        // The jitter scales with the weapon's size but never drops below 0.2. A span of 1 gives
        // offsets of up to 0.06.
        float span = Mathf.Max(0.2f, b.size.magnitude);
        foreach (LineRenderer lr in _arcs)
        {
            if (lr == null) continue;
            // On each redraw each arc has an 80% chance of showing, which makes the crackle
            // flicker.
            bool vis = UnityEngine.Random.value < 0.8f;
            lr.enabled = vis;
            if (!vis) continue;
            Vector3 from = RandomIn(b), to = RandomIn(b);
            for (int i = 0; i < lr.positionCount; i++)
            {
                // t runs over 0, 1/6, ... 1 across the seven points.
                float t = i / (float)(lr.positionCount - 1);
                Vector3 v = Vector3.Lerp(from, to, t);
                if (i > 0 && i < lr.positionCount - 1) v += UnityEngine.Random.insideUnitSphere * span * 0.06f;
                lr.SetPosition(i, v);
            }
            Color c = clr;
            c.a = UnityEngine.Random.Range(0.6f, 1f);
            lr.startColor = c;
            // Each arc fades from the aura colour to white, and both ends share the same random
            // alpha.
            lr.endColor = new Color(1f, 1f, 1f, c.a);
        }
    }

    private static Vector3 RandomIn(Bounds b)
    {
        // Returns a random point anywhere inside the bounds box.
        return b.center + Vector3.Scale(b.extents, new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f)));
    }

    private void OnDestroy()
    {
        // When Mark destroys this component, the light and arcs it created are destroyed with
        // _root.
        if (_root != null) Destroy(_root);
    }
}
