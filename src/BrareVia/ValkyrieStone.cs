/*
 * Tracks an enchantment that rewards kills with a stored soul count and lets the player trade
 * souls for health and stamina. Enchant takes the price and writes one fresh random token into
 * both the worn chest item's custom data and the player's custom data, and Enchanted compares the
 * two, so only the breastplate holding the latest token is active. Harmony patches feed it: a
 * prefix on Character.OnDeath credits souls, locally or through a routed RPC to the killer's
 * client, a prefix on Player.SetMaxStamina shrinks maximum stamina, and postfixes on the item
 * tooltips add a status line. Tick registers the RPC, builds and places the HUD counter and
 * handles the spend key. Init must run before Apply and Tick, which read its config entries.
 */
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
    // The Valkyrie Stone Enchantment: Odin's stone is laid on one breastplate and gives a soul for every
    // creature you kill, up to a maximum; spending souls heals and refills stamina. The price of the stone
    // is a share of your maximum stamina while you wear it.
    internal static class ValkyrieStone
    {
        /// <summary>
        /// Fixed price, not bound to config; Enchant charges it through StoneSense.TryPay and
        /// PriceText shows it.
        /// </summary>
        internal static FixedText Cost;
        internal static ConfigEntry<string> Gate;
        internal static ConfigEntry<int> MaxSouls, PerKill, PerBoss, SpendCost;
        internal static ConfigEntry<float> StaminaLoss, SpendHeal, SpendStamina;
        internal static ConfigEntry<KeyCode> SpendKey;

        /// <summary>
        /// The same key marks the breastplate and the player, and is also the id checked by
        /// AngelicItems.HasIntrinsic; the two stored values must be equal for the stone to work.
        /// </summary>
        private const string Key = "eternal_valkyriestone";
        private const string SoulsKey = "eternal_souls";   // journal on the player
        private const string RpcSoul = "Eternal_Soul";

        /// <summary>
        /// The ZRoutedRpc the handler was registered on, compared by reference so a new instance
        /// gets the handler once and the same one is never registered twice.
        /// </summary>
        private static ZRoutedRpc _rpcFor;
        private static RectTransform _box;
        private static Text _txt;
        /// <summary>
        /// Time.time until which the HUD text uses the brighter colour after a gain.
        /// </summary>
        private static float _flash;
        /// <summary>
        /// Earliest Time.time at which the spend key is read again.
        /// </summary>
        private static float _nextSpend;

        // ---- config ------------------------------------------------------------------------------

        public static void Init(ConfigFile cfg)
        {
            Cost = new FixedText("Coins:2000,Thunderstone:20");
            Gate = cfg.Bind("Thor", "ValkyrieStoneGate", "defeated_queen",
                EternalLocalization.ConfigText("Angelic gear drops with the Valkyrie Stone (souls from kills) only once these world keys are set. World key(s) of the boss(es) that must be beaten first (comma = all of them): defeated_eikthyr, defeated_gdking (the Elder), defeated_bonemass, defeated_dragon (Moder), defeated_goblinking (Yagluth), defeated_queen, defeated_fader. Empty = from the start."));
            MaxSouls = cfg.Bind("Thor", "SoulMax", 100, new BepInEx.Configuration.ConfigDescription(EternalLocalization.ConfigText("Most souls you can hold."), new BepInEx.Configuration.AcceptableValueRange<int>(1, 1000)));
            PerKill = cfg.Bind("Thor", "SoulsPerKill", 1, new BepInEx.Configuration.ConfigDescription(EternalLocalization.ConfigText("Souls for each creature you kill."), new BepInEx.Configuration.AcceptableValueRange<int>(0, 50)));
            PerBoss = cfg.Bind("Thor", "SoulsPerBoss", 10, new BepInEx.Configuration.ConfigDescription(EternalLocalization.ConfigText("Souls for each boss you kill."), new BepInEx.Configuration.AcceptableValueRange<int>(0, 200)));
            SpendCost = cfg.Bind("Thor", "SoulSpendCost", 25, new BepInEx.Configuration.ConfigDescription(EternalLocalization.ConfigText("Souls one press of the soul key spends."), new BepInEx.Configuration.AcceptableValueRange<int>(1, 1000)));
            SpendHeal = cfg.Bind("Thor", "SoulSpendHeal", 30f, new BepInEx.Configuration.ConfigDescription(EternalLocalization.ConfigText("Percent of your health a spend heals."), new BepInEx.Configuration.AcceptableValueRange<float>(0f, 100f)));
            SpendStamina = cfg.Bind("Thor", "SoulSpendStamina", 50f, new BepInEx.Configuration.ConfigDescription(EternalLocalization.ConfigText("Percent of your stamina a spend refills."), new BepInEx.Configuration.AcceptableValueRange<float>(0f, 100f)));
            StaminaLoss = cfg.Bind("Thor", "SoulStaminaLoss", 20f, new BepInEx.Configuration.ConfigDescription(EternalLocalization.ConfigText("The price of the Valkyrie Stone: percent of your maximum stamina you lose while you wear it. 0 = none."), new BepInEx.Configuration.AcceptableValueRange<float>(0f, 90f)));
            SpendKey = cfg.Bind("Thor", "SoulKey", KeyCode.B, EternalLocalization.ConfigText("Key that spends souls (heals you and refills some stamina)."));
        }

        /// <summary>
        /// Each target is looked up by name; a missing one is logged and only that feature is lost,
        /// the rest still patch.
        /// </summary>
        public static void Apply(Harmony h)
        {
            MethodInfo die = AccessTools.Method(typeof(Character), "OnDeath");
            if (die != null)
                h.SafePatch(die, prefix: new HarmonyMethod(typeof(ValkyrieStone).GetMethod("DeathPrefix")));
            else
                BrareViaPlugin.Log.LogWarning("Valkyrie Stone Enchantment: Character.OnDeath not found; kills give no souls.");

            MethodInfo ms = AccessTools.Method(typeof(Player), "SetMaxStamina");
            if (ms != null)
                h.SafePatch(ms, prefix: new HarmonyMethod(typeof(ValkyrieStone).GetMethod("MaxStaminaPrefix")));
            else
                BrareViaPlugin.Log.LogWarning("Valkyrie Stone Enchantment: Player.SetMaxStamina not found; the stone costs no stamina.");

            // Every static GetTooltip overload returning string that takes an ItemData anywhere
            // among its parameters is patched; the postfix that binds __0 is used when the item
            // comes first, otherwise the one that scans __args.
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData)))
            {
                if (m.Name != "GetTooltip" || !m.IsStatic || m.ReturnType != typeof(string)) continue;
                if (!m.GetParameters().Any(p => p.ParameterType == typeof(ItemDrop.ItemData))) continue;
                h.SafePatch(m, postfix: new HarmonyMethod(typeof(ValkyrieStone).GetMethod(
                    Fast.FirstParamIsItem(m) ? "TooltipPostfix0" : "TooltipPostfix")));
            }
        }

        // The item is not always the first argument: locate it by scanning the arguments.
        public static void TooltipPostfix(object[] __args, ref string __result)
        {
            // OfType skips null arguments, and a null __args gives a null item, which leaves the
            // tooltip unchanged.
            TooltipPostfixFor(__args?.OfType<ItemDrop.ItemData>().FirstOrDefault(), ref __result);
        }
        public static void TooltipPostfix0(ItemDrop.ItemData __0, ref string __result)
        {
            TooltipPostfixFor(__0, ref __result);
        }
        private static void TooltipPostfixFor(ItemDrop.ItemData item, ref string __result)
        {
            try
            {
                // Only items carrying a non-empty stone token get a line.
                if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(Key, out string token) || string.IsNullOrEmpty(token)) return;
                // Breastplates with the stone built in get no line here.
                if (AngelicItems.HasIntrinsic(item, Key)) return;
                // An orange line while this breastplate wears the stone; grey once the stone has passed on,
                // so the tooltip explains what it lost.
                Player local = Player.m_localPlayer;
                // Enchanting another breastplate overwrites the player's token, so this item's
                // older token stops matching and the grey line is shown instead.
                bool live = local != null && local.m_customData != null && local.m_customData.TryGetValue(Key, out string tok) && tok == token;
                // The "0.#" format prints 20 as "20" and 12.5 as "12.5".
                __result += live
                    ? $"\n<color=#ff9a3c>Valkyrie Stone Enchantment: kills give souls; {StaminaLoss.Value:0.#}% less stamina</color>"
                    : "\n<color=#8a8a8a>The Valkyrie Stone Enchantment has passed to another breastplate</color>";
            }
            catch { }
        }

        internal static string PriceText() => StoneSense.PriceTextOf(Cost.Value);

        // ---- the stone ---------------------------------------------------------------------------

        private static ItemDrop.ItemData Chest(Player p) => Fast.Field<ItemDrop.ItemData>(p, "m_chestItem");

        /// <summary>
        /// The refusals come first and payment last, so a refused request costs nothing.
        /// </summary>
        internal static void Enchant()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            ItemDrop.ItemData item = Chest(p);
            if (AngelicItems.RejectOdinEnchant(p, item, "Valkyrie Stone")) return;
            if (!StoneSense.Open(Gate.Value, out string stillShut)) { p.Message(MessageHud.MessageType.Center, "Odin: \"The Valkyrie Stone is not for you yet. Come back when " + stillShut + ".\""); return; }
            if (item == null) { p.Message(MessageHud.MessageType.Center, "Odin: \"Put on the breastplate you want me to enchant.\""); return; }
            // The dictionary must exist before the token is written into it below.
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            if (Enchanted(p)) { p.Message(MessageHud.MessageType.Center, "Odin: \"That breastplate already carries the Valkyrie Stone Enchantment.\""); return; }
            if (!StoneSense.TryPay(p, Cost.Value)) return;
            // A new 32 hex digit token each time; storing it on both item and player leaves any
            // earlier breastplate with a stale token.
            string token = Guid.NewGuid().ToString("N");
            MarkProbe.Own(item);
            item.m_customData[Key] = token;
            p.m_customData[Key] = token;
            // Falls back to the raw shared name when no Localization instance exists.
            string nice = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
            p.Message(MessageHud.MessageType.Center, "Odin lays the Valkyrie Stone Enchantment on your " + nice + ". Every kill now gives you a soul.");
            BrareViaPlugin.Log.LogInfo($"Valkyrie Stone Enchantment: on '{item.m_shared.m_name}'.");
        }

        // True while the player wears the breastplate that carries the stone's token.
        internal static bool Enchanted(Player p)
        {
            ItemDrop.ItemData item = Chest(p);
            // A built-in stone counts without any player token.
            if (AngelicItems.HasIntrinsic(item, Key)) return true;
            if (p == null || p.m_customData == null || !p.m_customData.TryGetValue(Key, out string token)
                || string.IsNullOrEmpty(token)) return false;
            // Example: player token "a1", worn item token "a1" gives true; switching to an older
            // breastplate with "b2" gives false.
            return item != null && item.m_customData != null
                   && item.m_customData.TryGetValue(Key, out string wearing) && wearing == token;
        }

        // ---- souls -------------------------------------------------------------------------------

        internal static int Souls(Player p)
        {
            // A missing key or unparsable text reads as 0, and negatives are raised to 0; there is
            // no upper bound here, so a value stored under a higher SoulMax shows until the next
            // write.
            if (p == null || p.m_customData == null || !p.m_customData.TryGetValue(SoulsKey, out string s)) return 0;
            return int.TryParse(s, out int n) ? Mathf.Max(0, n) : 0;
        }

        private static void SetSouls(Player p, int n)
        {
            if (p == null || p.m_customData == null) return;
            // Stored as a decimal string clamped to 0..SoulMax; with max 100, 95 plus 10 stores
            // 100.
            p.m_customData[SoulsKey] = Mathf.Clamp(n, 0, MaxSouls.Value).ToString();
        }

        private static void Gain(int n)
        {
            Player p = Player.m_localPlayer;
            // Kills made while wearing a breastplate without the stone add nothing.
            if (p == null || n <= 0 || !Enchanted(p)) return;
            int have = Souls(p);
            SetSouls(p, have + n);
            _flash = Time.time + 0.6f;
        }

        // A kill seen on another client is sent to the killer's own client.
        private static void RegisterRpc()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _rpcFor) return;
            try
            {
                // Incoming counts are clamped to 0..200, the SoulsPerBoss range; Gain ignores 0.
                rpc.Register<int>(RpcSoul, (sender, n) => Gain(Mathf.Clamp(n, 0, 200)));
                _rpcFor = rpc;
            }
            catch (Exception e)
            {
                // _rpcFor stays unset, so the next Tick tries again.
                BrareViaPlugin.Log.LogWarning("Valkyrie Stone Enchantment: could not register: " + e.Message);
            }
        }

        public static void DeathPrefix(Character __instance)
        {
            try
            {
                // Players and tamed creatures give no souls.
                if (__instance == null || __instance.IsPlayer() || __instance.IsTamed()) return;
                HitData hit = Fast.Field<HitData>(__instance, "m_lastHit");
                // Only a Player attacker on the last hit counts; creature or environment kills
                // give nothing.
                Player killer = hit?.GetAttacker() as Player;
                if (killer == null) return;
                // A boss gives PerBoss instead of PerKill, not both.
                int n = __instance.IsBoss() ? PerBoss.Value : PerKill.Value;
                if (n <= 0) return;
                // The local killer gains directly; another player's gain is routed to the client
                // that owns that player's ZDO, whose handler calls Gain.
                if (killer == Player.m_localPlayer) { Gain(n); return; }
                if (ZRoutedRpc.instance == null) return;
                ZNetView v = killer.GetComponent<ZNetView>();
                if (v != null && v.IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(v.GetZDO().GetOwner(), RpcSoul, n);
            }
            catch { }
        }

        // Lowers the maximum stamina while the local player wears the stone.
        public static void MaxStaminaPrefix(Player __instance, ref float stamina)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || StaminaLoss.Value <= 0f || !Enchanted(__instance)) return;
                // Example: 100 stamina with a 20% loss becomes 80.
                stamina = stamina * (1f - StaminaLoss.Value / 100f);
            }
            catch { }
        }

        // ---- HUD ---------------------------------------------------------------------------------

        private static void EnsureHud()
        {
            // Built once; until the Hud root exists it returns early and the next Tick tries
            // again.
            if (_box != null) return;
            Hud hud = Hud.instance;
            GameObject root = hud != null ? hud.m_rootObject : null;
            if (root == null) return;
            var go = new GameObject("Souls", typeof(RectTransform));
            go.transform.SetParent(root.transform, false);
            _box = (RectTransform)go.transform;
            // Pivot and anchors at the top-left corner, so the position below is measured right
            // and down from it.
            _box.pivot = _box.anchorMin = _box.anchorMax = new Vector2(0f, 1f);
            _box.sizeDelta = new Vector2(190f, 34f);
            _box.anchoredPosition = new Vector2(14f, -230f);
            // The text fills the box; the outline gives it a dark edge.
            var tgo = new GameObject("Text", typeof(RectTransform), typeof(Text), typeof(Outline));
            tgo.transform.SetParent(_box, false);
            var rt = (RectTransform)tgo.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
            _txt = tgo.GetComponent<Text>();
            _txt.font = VikingStyle.Font();
            _txt.fontSize = 15;
            _txt.alignment = TextAnchor.MiddleLeft;
            // Not a raycast target, so clicks pass through the counter.
            _txt.raycastTarget = false;
            _txt.horizontalOverflow = HorizontalWrapMode.Overflow;
            _txt.verticalOverflow = VerticalWrapMode.Overflow;
            Outline o = tgo.GetComponent<Outline>();
            o.effectColor = new Color(0f, 0f, 0f, 0.9f);
            o.effectDistance = new Vector2(1f, -1f);
        }

        public static void Tick()
        {
            // Re-registers only when ZRoutedRpc.instance has changed.
            RegisterRpc();
            Player p = Player.m_localPlayer;
            EnsureHud();

            bool show = p != null && Enchanted(p);
            // The box is placed through HudLayout; it is dropped from there while the stone is off.
            if (_box != null)
            {
                if (show) HudLayout.Own["own/souls"] = _box; else HudLayout.Own.Remove("own/souls");
                // Base position plus the HudLayout offset; it writes only when off by more than
                // 0.1 units, so an unchanged box is not touched.
                Vector2 want = new Vector2(14f, -230f) + HudLayout.OwnOffset("own/souls", _box);
                if ((_box.anchoredPosition - want).sqrMagnitude > 0.01f) _box.anchoredPosition = want;
            }
            if (_txt != null)
            {
                // Hidden by empty text; the box object itself stays.
                if (!show) _txt.text = "";
                else
                {
                    bool flash = Time.time < _flash;
                    _txt.color = flash ? new Color(1f, 0.85f, 0.5f) : new Color(1f, 0.6f, 0.24f);
                    _txt.text = $"Souls {Souls(p)}/{MaxSouls.Value}";
                    try
                    {
                        float lossy = _txt.transform.lossyScale.x;
                        // Keeps the on-screen size steady: lossy scale 0.5 gives 30, 1.0 gives 15,
                        // and 0.2 is treated as 0.3, giving 50, clamped to 40.
                        _txt.fontSize = Mathf.Clamp(Mathf.RoundToInt(15f / Mathf.Max(0.3f, lossy)), 8, 40);
                    }
                    catch { }
                }
            }

            // Spending needs the stone worn, a living player and the cooldown passed.
            if (!show || p.IsDead() || Time.time < _nextSpend) return;
            // No spend while a modal, the chat box or the console has input.
            if (ModalInput.IsModal || (Chat.instance != null && Chat.instance.HasFocus() || Console.IsVisible())) return;
            if (BuildCamera.OwnsKey(SpendKey.Value)) return;
            if (!Input.GetKeyDown(SpendKey.Value)) return;
            // The cooldown starts on the press itself, so a refused press also waits before the
            // next one.
            _nextSpend = Time.time + Jit.Of(1.5f);

            int have = Souls(p);
            int cost = SpendCost.Value;
            // Example: 20 souls with a cost of 25 only reports the shortfall.
            if (have < cost) { p.Message(MessageHud.MessageType.TopLeft, $"The Valkyrie Stone needs {cost} souls ({have}/{MaxSouls.Value})."); return; }

            // Example: 200 max health at 30% heals 60; 100 max stamina at 50% adds 50.
            float heal = p.GetMaxHealth() * SpendHeal.Value / 100f;
            float stam = p.GetMaxStamina() * SpendStamina.Value / 100f;
            // The 0.5 margin counts nearly full health or stamina as full.
            bool wantHealth = p.GetHealth() < p.GetMaxHealth() - 0.5f;
            bool wantStamina = p.GetStamina() < p.GetMaxStamina() - 0.5f;
            // When both are full, no souls are taken.
            if (!wantHealth && !wantStamina) { p.Message(MessageHud.MessageType.TopLeft, "You are unhurt and rested: the souls wait."); return; }

            // Souls are taken before the effects; stamina is added whenever its amount is
            // positive, even if only health was missing.
            SetSouls(p, have - cost);
            if (wantHealth && heal > 0f) p.Heal(heal, true);
            // An exception from AddStamina is ignored, and the souls are already spent.
            if (stam > 0f) { try { p.AddStamina(stam); } catch { } }
            p.Message(MessageHud.MessageType.TopLeft, $"The Valkyrie Stone spends {cost} souls.");
        }
    }
}
