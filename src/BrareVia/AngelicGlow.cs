/*
 * Adds client-side, rarity-coloured visuals for Angelic items through Harmony postfixes. Init and
 * InitItemGlow bind the config entries, and Apply then patches InventoryGrid.UpdateGui and
 * Player.Update. The Player.Update postfix runs a throttled scan around the local player that
 * attaches a point light and spark particles to nearby Angelic drops, up to a cap. The grid
 * postfix, throttled per grid, places a pulsing tinted image behind each slot that holds an
 * Angelic item and hides it in every other slot. Create and AuraMaterial build a white-gold
 * particle aura under a player from a soft texture drawn in code, and static caches for materials,
 * timers and scratch collections are shared across calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    /// <summary>
    /// Rarity-coloured glows for Angelic gear: a light and sparks on dropped items and a soft
    /// backdrop behind Angelic items in inventory slots.
    /// </summary>
    internal static class AngelicGlow
    {
        /// <summary>
        /// Bound in Init under the "Angelic" section as the worn-aura settings.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> BaseIntensity;
        internal static ConfigEntry<float> PerPieceIntensity;
        internal static ConfigEntry<float> ParticleRatePerPiece;

        // ---- DROPPED-ITEM SIGHTING GLOW ----
        // Dropped Angelic items shimmer in rarity colour (purple / green / gold) so they can be
        // found. Pure client-side effect; does not touch drops or prices.
        internal static ConfigEntry<bool> ItemGlowEnabled;     // glow on dropped Angelic items
        internal static ConfigEntry<bool> SlotGlowEnabled;     // glow on Angelic items in inventory slots
        internal static ConfigEntry<float> GlowStrength;       // multiplier on the Angelic lights
        /// <summary>
        /// Drawn once by AuraMaterial and kept for every later call.
        /// </summary>
        private static Texture2D _auraTexture;
        /// <summary>
        /// Once this is set, AuraMaterial returns it at once without searching for a shader again.
        /// </summary>
        private static Material _auraMaterial;
        /// <summary>
        /// Reflection handles for the x and y fields of a slot position that is not a Vector2i;
        /// they are taken from the first such position seen and reused for all later ones.
        /// </summary>
        private static FieldInfo _posX;
        private static FieldInfo _posY;

        /// <summary>
        /// ScanDroppedItems finds a drop's glow by this child name, so AddItemGlow must create the
        /// child under exactly the same name.
        /// </summary>
        private const string ItemGlowName = "Eternal_Angelic_ItemGlow";
        /// <summary>
        /// Time.time after which the next drop scan may run; it starts at 0, so the first call
        /// scans.
        /// </summary>
        private static float _nextItemScan;
        /// <summary>
        /// Bound in InitItemGlow; ScanDroppedItems falls back to 40 m and 8 glows while these are
        /// null.
        /// </summary>
        internal static ConfigEntry<float> ItemGlowRange;
        internal static ConfigEntry<int> ItemGlowMax;
        /// <summary>
        /// GridPostfix looks up each slot's backdrop child by this name to reuse or hide it.
        /// </summary>
        private const string SlotGlowName = "Eternal_Angelic_SlotGlow";

        // Warn once, not once a frame
        private static bool _slotWarned;

        /// <summary>
        /// Binds the worn-aura settings; each AcceptableValueRange keeps the stored value inside
        /// its stated bounds.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Angelic", "EquippedCelestialGlowEnabled", true,
                EternalLocalization.ConfigText("DEFAULT ON. Gives players wearing Angelic equipment a clear, soft white-gold body aura with a bright core. The glow strengthens with each equipped Angelic piece."));
            BaseIntensity = cfg.Bind("Angelic", "GlowBaseIntensity", 0.42f,
                new ConfigDescription(EternalLocalization.T("cfg.angelic.glow_base", "Legacy setting; no direct light is cast onto worn armor."), new AcceptableValueRange<float>(0f, 2f)));
            PerPieceIntensity = cfg.Bind("Angelic", "GlowIntensityPerPiece", 0.20f,
                new ConfigDescription(EternalLocalization.T("cfg.angelic.glow_per_piece", "Legacy setting; worn armor is not illuminated by an Angelic point light."), new AcceptableValueRange<float>(0f, 1f)));
            ParticleRatePerPiece = cfg.Bind("Angelic", "GlowParticlesPerSecondPerPiece", 1f,
                new ConfigDescription(EternalLocalization.T("cfg.angelic.glow_particles", "Low-rate soft aura wisps emitted around players wearing Angelic gear."), new AcceptableValueRange<float>(0f, 20f)));
        }

        /// <summary>
        /// Until this runs, ItemGlowEnabled and SlotGlowEnabled are null, so the drop scan and the
        /// grid postfix both return early, and Strength() falls back to 1.
        /// </summary>
        internal static void InitItemGlow(ConfigFile cfg)
        {
            ItemGlowEnabled = cfg.Bind("Angelic", "DroppedItemGlowEnabled", true,
                EternalLocalization.ConfigText("Angelic items lying on the ground glow (purple Ordinary, green Rare, gold Legendary) with a light and drifting sparks, so they can be spotted."));
            ItemGlowRange = cfg.Bind("Angelic", "DroppedItemGlowRange", 40f,
                new ConfigDescription(EternalLocalization.T("cfg.angelic.drop_glow_range", "How near (metres) a dropped Angelic item must be to get its glow (was 80)."), new AcceptableValueRange<float>(5f, 120f)));
            // Caps how many drops within range carry a glow at once; the range is 1 to 50.
            ItemGlowMax = cfg.Bind("Angelic", "DroppedItemGlowMax", 8,
                new ConfigDescription(EternalLocalization.ConfigText("Most dropped Angelic items glowing at once. Each glow is a real light and a particle system, so a pile of drops no longer lights up all at once."), new AcceptableValueRange<int>(1, 50)));
            SlotGlowEnabled = cfg.Bind("Angelic", "InventorySlotGlowEnabled", true,
                EternalLocalization.ConfigText("Angelic items glow softly behind their icon in inventory, chest and forge slots, in the colour of their rarity."));
            // Strength() also floors this value at 0.1, so the light multiplier can never reach
            // zero.
            GlowStrength = cfg.Bind("Angelic", "GlowStrength", 3f,
                new ConfigDescription(EternalLocalization.T("cfg.angelic.glow_strength", "Multiplier on every Angelic light (worn aura, dropped items). The original values were too faint to see in the game's lighting."), new AcceptableValueRange<float>(0.5f, 10f)));
        }

        /// <summary>
        /// Each target is looked up by name. If UpdateGui is missing, the slot glow is skipped
        /// without a log entry; if Player.Update is missing, a warning is logged and nothing is
        /// patched for drops.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            MethodInfo grid = AccessTools.Method(typeof(InventoryGrid), "UpdateGui");
            if (grid != null) harmony.SafePatch(grid, postfix: new HarmonyMethod(typeof(AngelicGlow), nameof(GridPostfix)));

            // Type.EmptyTypes picks the parameterless Update overload.
            MethodInfo update = AccessTools.Method(typeof(Player), "Update", Type.EmptyTypes);
            if (update == null)
            {
                BrareViaPlugin.Log.LogWarning("AngelicGlow: Player.Update not found; dropped-item glow scan unavailable.");
                return;
            }
            harmony.SafePatch(update, postfix: new HarmonyMethod(typeof(AngelicGlow), nameof(PlayerUpdatePostfix)));
            BrareViaPlugin.Log.LogInfo("AngelicGlow: player hook installed for dropped-item glow only; equipped-player aura disabled.");
        }

        /// <summary>
        /// Diagnostic one-line summary of the shared caches. _needGlow is cleared at the end of
        /// each scan, so its count is normally zero between scans.
        /// </summary>
        internal static string Census()
        {
            return $"Angelic glow: {Visuals.Count} player aura(s), {_mats.Count} shared material(s), {_slotNext.Count} grid timer(s), {_needGlow.Count} queued";
        }

        /// <summary>
        /// Counts distinct worn items that are both Angelic and have an intrinsic stone assigned.
        /// The shared _seen set makes one item that appears in both hand slots count once. Example:
        /// the same Angelic weapon in m_rightItem and m_leftItem plus a qualifying Angelic helmet
        /// gives 2, not 3. Because _seen is shared scratch, this is not re-entrant.
        /// </summary>
        private static int EquippedCount(Player p)
        {
            int n = 0;
            string[] slots = WornSlots;
            HashSet<ItemDrop.ItemData> distinct = _seen;
            distinct.Clear();
            foreach (string slot in slots)
            {
                // Reads each slot by field name from the WornSlots list.
                ItemDrop.ItemData item = Fast.Field<ItemDrop.ItemData>(p, slot);
                if (item == null || !distinct.Add(item)) continue;
                if (AngelicItems.IsAngelic(item) && AngelicItems.HasAssignedIntrinsicStone(item)) n++;
            }
            return n;
        }

        /// <summary>
        /// Returns 1 while the config is unbound; otherwise returns the configured multiplier
        /// floored at 0.1, so the default 3 gives 3.
        /// </summary>
        private static float Strength()
        {
            return GlowStrength == null ? 1f : Mathf.Max(0.1f, GlowStrength.Value);
        }

        /// <summary>
        /// Caches materials per shader and colour. The colour is reduced to Color32 bytes, so
        /// colours that differ by less than one byte step share a material. The key XORs the packed
        /// RGBA bytes with the shader's instance id.
        /// </summary>
        private static Material SharedMaterial(Shader shader, Color c)
        {
            Color32 k = c;
            int key = ((k.r << 24) ^ (k.g << 16) ^ (k.b << 8) ^ k.a) ^ shader.GetInstanceID();
            Material mat;
            // A cached material that Unity has destroyed compares equal to null and is rebuilt in
            // the same slot.
            if (!_mats.TryGetValue(key, out mat) || mat == null) _mats[key] = mat = new Material(shader) { color = c };
            return mat;
        }

        /// <summary>
        /// Returns the first shader found among the four names, or null; AddItemGlow then keeps the
        /// renderer's default material.
        /// </summary>
        private static Shader ParticleShader()
        {
            return Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended") ??
                   Shader.Find("Particles/Standard Unlit") ?? Shader.Find("UI/Default");
        }

        // Purple Ordinary, green Rare, gold Legendary.
        internal static Color RarityColor(ItemDrop.ItemData item)
        {
            // Any tier other than "legendary" or "rare", including null or unknown tiers, falls
            // through to purple.
            string tier = AngelicRarity.GetTier(item);
            if (tier == "legendary") return new Color(1f, 0.82f, 0.30f, 1f);
            if (tier == "rare") return new Color(0.35f, 0.90f, 0.40f, 1f);
            return new Color(0.65f, 0.40f, 1f, 1f);
        }

        private static void ScanDroppedItems(Player local)
        {
            // Runs at most once every 3 seconds of scaled game time.
            if (ItemGlowEnabled == null || !ItemGlowEnabled.Value || local == null || Time.time < _nextItemScan) return;
            _nextItemScan = Time.time + 3f;

            // Reads ItemDrop.s_instances by reflection; if the field is missing or not enumerable,
            // the scan does nothing.
            IEnumerable instances = ItemInstances?.GetValue(null) as IEnumerable;
            if (instances == null) return;

            Vector3 p = local.transform.position;
            float range = ItemGlowRange != null ? ItemGlowRange.Value : 40f;
            // Squared distances avoid a square root per drop; the default 40 m compares against
            // 1600.
            float rangeSq = range * range;
            int max = ItemGlowMax != null ? ItemGlowMax.Value : 8;
            int active = 0;

            // Pass 1. Clean up glows on items no longer Angelic, count what is still glowing, and
            // queue nearby Angelic drops that have no glow yet. Pass 2 adds glows up to the cap.
            _needGlow.Clear();
            foreach (object o in instances)
            {
                ItemDrop drop = o as ItemDrop;
                if (drop == null || drop.m_itemData == null) continue;
                // Drops beyond range are skipped entirely, so any glow they already carry is
                // neither counted nor removed.
                if ((drop.transform.position - p).sqrMagnitude > rangeSq) continue;

                Transform existing = drop.transform.Find(ItemGlowName);
                // Drops that are no longer Angelic lose any glow they carry; Angelic drops that
                // already glow count toward the cap.
                if (!AngelicItems.IsAngelic(drop.m_itemData))
                {
                    if (existing != null) UnityEngine.Object.Destroy(existing.gameObject);
                }
                else if (existing != null)
                {
                    active++;
                }
                else
                {
                    _needGlow.Add(drop);
                }
            }

            // active grows with each glow added. Example: max 8, 5 already glowing and 6 queued
            // gives glows to the first 3 queued; the other 3 wait for a later scan. The order
            // follows s_instances enumeration, not distance.
            for (int i = 0; i < _needGlow.Count && active < max; i++, active++) AddItemGlow(_needGlow[i]);
            // Cleared again so the list does not keep references to drops between scans.
            _needGlow.Clear();
        }

        /// <summary>
        /// Builds one glow child under the drop. Tier scales the effect by k = 1, 1.3 or 1.8. For a
        /// legendary drop at the default strength of 3, this gives range 5.3, intensity 0.9 × 1.8 ×
        /// 3 = 4.86 and 10.8 sparks per second.
        /// </summary>
        private static void AddItemGlow(ItemDrop drop)
        {
            Color c = RarityColor(drop.m_itemData);
            string tier = AngelicRarity.GetTier(drop.m_itemData);
            float k = tier == "legendary" ? 1.8f : tier == "rare" ? 1.3f : 1f;

            GameObject glow = new GameObject(ItemGlowName);
            // Parenting with worldPositionStays false keeps the 0.35 m local lift above the drop's
            // pivot.
            glow.transform.SetParent(drop.transform, false);
            glow.transform.localPosition = new Vector3(0f, 0.35f, 0f);

            Light l = glow.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c;
            l.range = 3.5f + k;
            l.intensity = 0.9f * k * Strength();
            l.shadows = LightShadows.None;

            ParticleSystem ps = glow.AddComponent<ParticleSystem>();
            // The system is stopped and cleared first because Unity does not allow main.duration
            // to be changed while a system is playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.duration = 2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 0.40f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.10f);
            main.startColor = new Color(c.r, c.g, c.b, 0.9f);
            // World simulation leaves sparks that were already emitted where they spawned if the
            // drop moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var em = ps.emission;
            em.rateOverTime = 6f * k;

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.35f;

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.y = new ParticleSystem.MinMaxCurve(0.25f, 0.60f);
            vel.x = new ParticleSystem.MinMaxCurve(-0.1f, 0.1f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.1f, 0.1f);

            // Adding a ParticleSystem also adds its ParticleSystemRenderer, which is why
            // GetComponent finds one here.
            var r = glow.GetComponent<ParticleSystemRenderer>();
            Shader s = ParticleShader();
            if (s != null) r.sharedMaterial = SharedMaterial(s, new Color(c.r, c.g, c.b, 0.9f));

            ps.Play(true);
        }

        // One image per slot element, tinted by the rarity of the Angelic item it holds.
        public static void GridPostfix(InventoryGrid __instance)
        {
            try
            {
                if (SlotGlowEnabled == null || !SlotGlowEnabled.Value || __instance == null) return;
                int k = __instance.GetInstanceID();
                // Each grid is refreshed at most every 0.1 s of unscaled time, keyed by the grid's
                // instance id, so slots still update while the game is paused.
                if (_slotNext.TryGetValue(k, out float next) && Time.unscaledTime < next) return;
                _slotNext[k] = Time.unscaledTime + 0.1f;

                Inventory inv = Fast.Field<Inventory>(__instance, "m_inventory");
                IList elements = Fast.Field<IList>(__instance, "m_elements");
                if (inv == null || elements == null) return;

                // Alpha pulses between 0.16 and 0.40 with a period of about 2.86 s (2π / 2.2). It
                // is sampled once per refresh, so every slot in the grid shares the same alpha.
                float a = 0.28f + 0.12f * Mathf.Sin(Time.unscaledTime * 2.2f);
                foreach (object el in elements)
                {
                    if (el == null) continue;
                    GameObject go = Fast.Field<GameObject>(el, "m_go");
                    if (go == null) continue;

                    // The position is read as an object: Vector2i takes the direct path, and any
                    // other type goes through the cached reflection fields.
                    object pos = Fast.Field<object>(el, "m_pos");
                    ItemDrop.ItemData item = null;
                    if (pos != null)
                    {
                        int x, y;
                        if (pos is Vector2i) { x = ((Vector2i)pos).x; y = ((Vector2i)pos).y; }
                        else
                        {
                            // The field handles come from the first non-Vector2i position type
                            // seen and are reused for every later one.
                            if (_posX == null) { _posX = pos.GetType().GetField("x"); _posY = pos.GetType().GetField("y"); }
                            x = (int)_posX.GetValue(pos);
                            y = (int)_posY.GetValue(pos);
                        }
                        // With no position, item stays null and the slot's backdrop is hidden
                        // below.
                        item = inv.GetItemAt(x, y);
                    }

                    Transform t = go.transform.Find(SlotGlowName);
                    // Empty or non-Angelic slots only deactivate their backdrop, so it can be
                    // reused when an Angelic item returns.
                    if (item == null || !AngelicItems.IsAngelic(item))
                    {
                        if (t != null) t.gameObject.SetActive(false);
                        continue;
                    }

                    Image img;
                    if (t == null)
                    {
                        // Each backdrop is a stretched UI Image; with no sprite assigned, an Image
                        // draws a plain rectangle in its colour.
                        GameObject gg = new GameObject(SlotGlowName, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                        gg.transform.SetParent(go.transform, false);
                        // Tucked inside the border so it does not bleed into the neighbouring slot.
                        RectTransform rt = (RectTransform)gg.transform;
                        rt.anchorMin = Vector2.zero;
                        rt.anchorMax = Vector2.one;
                        rt.offsetMin = new Vector2(2f, 2f);
                        rt.offsetMax = new Vector2(-2f, -2f);
                        // UI children draw in sibling order, so making the backdrop the first
                        // sibling puts it behind the icon.
                        gg.transform.SetAsFirstSibling();
                        img = gg.GetComponent<Image>();
                        // With raycastTarget off, the backdrop does not catch clicks or drags
                        // meant for the slot.
                        img.raycastTarget = false;
                        t = gg.transform;
                    }
                    else
                    {
                        img = t.GetComponent<Image>();
                    }

                    t.gameObject.SetActive(true);
                    Color col = RarityColor(item);
                    col.a = a;
                    img.color = col;
                }
            }
            catch (Exception e)
            {
                // Only the first failure is logged and later ones are dropped silently. A failure
                // stops the pass, so slots after the failing one are not updated on that refresh.
                if (!_slotWarned) { _slotWarned = true; BrareViaPlugin.Log.LogWarning($"Angelic slot glow: {e.GetType().Name}: {e.Message}"); }
            }
        }

        /// <summary>
        /// Handles to one player aura as returned by Create, which leaves Light null and NextUpdate
        /// at 0.
        /// </summary>
        private sealed class Visual
        {
            public GameObject Root;
            public Light Light;
            public ParticleSystem Particles;
            public float NextUpdate;
        }

        /// <summary>
        /// Census reports the count of this map.
        /// </summary>
        private static readonly Dictionary<int, Visual> Visuals = new Dictionary<int, Visual>();
        private static readonly Color Aura = new Color(0.94f, 0.97f, 1.00f, 1f);
        /// <summary>
        /// Field names on Player that EquippedCount reads as worn slots.
        /// </summary>
        private static readonly string[] WornSlots = { "m_helmetItem", "m_chestItem", "m_legItem", "m_shoulderItem", "m_utilityItem", "m_rightItem", "m_leftItem" };
        /// <summary>
        /// Scratch set that EquippedCount clears and refills on each call.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData> _seen = new HashSet<ItemDrop.ItemData>();
        private static readonly Dictionary<int, Material> _mats = new Dictionary<int, Material>();
        /// <summary>
        /// Null if ItemDrop has no such field; the ?. in ScanDroppedItems then ends the scan.
        /// </summary>
        private static readonly FieldInfo ItemInstances = AccessTools.Field(typeof(ItemDrop), "s_instances");
        private static readonly List<ItemDrop> _needGlow = new List<ItemDrop>();
        /// <summary>
        /// Next allowed refresh time per grid instance id, used by GridPostfix.
        /// </summary>
        private static readonly Dictionary<int, float> _slotNext = new Dictionary<int, float>();
        /// <summary>
        /// Builds the aura material lazily. Texel alpha is (1 − d)² × 0.34, where d is the squared
        /// distance from the centre normalised to the radius. The centre is about 0.34, d = 0.25
        /// gives 0.75² × 0.34 ≈ 0.19, and corners where d &gt; 1 are fully transparent.
        /// </summary>
        private static Material AuraMaterial()
        {
            if (_auraMaterial != null) return _auraMaterial;
            if (_auraTexture == null)
            {
                const int size = 64;
                _auraTexture = new Texture2D(size, size, TextureFormat.RGBA32, false, true)
                {
                    name = "Eternal_Angelic_SoftGlow",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                Color[] pixels = new Color[size * size];
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        float dx = (x + 0.5f - size * 0.5f) / (size * 0.5f);
                        float dy = (y + 0.5f - size * 0.5f) / (size * 0.5f);
                        float d = dx * dx + dy * dy;
                        float a = Mathf.Clamp01(1f - d);
                        a = (a * a) * 0.34f;
                        pixels[y * size + x] = new Color(1f, 1f, 1f, a);
                    }
                }
                _auraTexture.SetPixels(pixels);
                // Uploads the pixels and marks the texture non-readable, which frees the CPU copy,
                // so SetPixels cannot be used on it again.
                _auraTexture.Apply(false, true);
            }

            Shader shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended") ??
                            Shader.Find("Particles/Standard Unlit") ??
                            Shader.Find("Sprites/Default") ??
                            Shader.Find("Unlit/Transparent");
            // Returns without caching when no shader is found, so the next call retries the
            // lookup; the texture stays cached.
            if (shader == null) return null;
            _auraMaterial = new Material(shader) { name = "Eternal_Angelic_SoftGlow_Material" };
            if (_auraMaterial.HasProperty("_MainTex")) _auraMaterial.SetTexture("_MainTex", _auraTexture);
            _auraMaterial.color = new Color(1f, 0.98f, 0.91f, 0.82f);
            return _auraMaterial;
        }

        /// <summary>
        /// Attaches a white-gold aura 0.95 m above the player's pivot. The particle system is
        /// created stopped, with an emission rate of zero, and Create never calls Play.
        /// </summary>
        private static Visual Create(Player player)
        {
            GameObject root = new GameObject("Eternal_Angelic_Celestial_Aura");
            root.transform.SetParent(player.transform, false);
            root.transform.localPosition = new Vector3(0f, 0.95f, 0f);

            Light light = null;

            GameObject particleObject = new GameObject("Soft_WhiteGold_Aura");
            particleObject.transform.SetParent(root.transform, false);
            particleObject.transform.localPosition = Vector3.zero;
            ParticleSystem particles = particleObject.AddComponent<ParticleSystem>();
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.loop = true;
            main.duration = 2.5f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.85f, 1.25f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.025f, 0.09f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.15f, 1.75f);
            main.startColor = new Color(1f, 0.98f, 0.91f, 0.34f);
            // Local simulation makes the wisps follow the player as they move.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 32;

            var em = particles.emission;
            em.rateOverTime = 0f;

            var shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.48f;

            var velocity = particles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.y = new ParticleSystem.MinMaxCurve(0.015f, 0.08f);
            velocity.x = new ParticleSystem.MinMaxCurve(-0.025f, 0.025f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.025f, 0.025f);

            var color = particles.colorOverLifetime;
            color.enabled = true;
            Gradient fade = new Gradient();
            // Wisps fade in to 0.28 alpha by 18% of their life, ease to 0.18 by 72% and fade out
            // to 0 at the end.
            fade.SetKeys(
                new[] { new GradientColorKey(new Color(1f, 1f, 0.97f), 0f), new GradientColorKey(new Color(1f, 0.94f, 0.8f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.28f, 0.18f), new GradientAlphaKey(0.18f, 0.72f), new GradientAlphaKey(0f, 1f) });
            color.color = new ParticleSystem.MinMaxGradient(fade);

            var renderer = particleObject.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.alignment = ParticleSystemRenderSpace.View;
            renderer.sortingFudge = 1f;
            Material auraMaterial = AuraMaterial();
            if (auraMaterial != null) renderer.sharedMaterial = auraMaterial;

            return new Visual { Root = root, Light = light, Particles = particles, NextUpdate = 0f };
        }

        /// <summary>
        /// Scans only for the local player. Exceptions are logged at debug level on every
        /// occurrence, with only the message text.
        /// </summary>
        public static void PlayerUpdatePostfix(Player __instance)
        {
            try
            {
                if (__instance != null && __instance == Player.m_localPlayer)
                    ScanDroppedItems(__instance);
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogDebug($"Angelic dropped-item glow scan: {e.Message}");
            }
        }
    }
}
