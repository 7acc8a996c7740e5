/*
 * Draws a health bar for the creature the local player aims at or last damaged, and moves the
 * game's boss bars to sit under the hotbar. Apply patches Character.ApplyDamage so
 * ApplyDamagePostfix can record the last creature the player hit. EndOfFrame measures the hotbar's
 * bottom edge and centre in screen pixels, stacks any boss bars there, and leaves the next free y
 * and the centre in _below and _mid. LateUpdateInner reads those two fields to place the target
 * bar, building the bar's UI the first time a target is shown. Until EndOfFrame has run, the
 * defaults 900 and 960 are used.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia
{
    // The game's own boss bar, brought down to just under the hotbar, plus a target bar for the creature you aim at or last hit.
    internal sealed class EnemyBar : MonoBehaviour
    {
        internal static ConfigEntry<bool> BossUnder;
        internal static ConfigEntry<bool> Target;

        private static Character _lastHit;
        /// <summary>
        /// Starting 100 s in the past keeps the 8-second last-hit window in Current closed at
        /// startup.
        /// </summary>
        private static float _lastHitAt = -100f;
        private CanvasGroup _group;
        private RectTransform _box;
        private RectTransform _fill;
        private Text _name;
        private Text _hp;
        /// <summary>
        /// Box size in units of the 1920x1080 reference resolution set in Build.
        /// </summary>
        private const float W = 380f, H = 46f;

        public static void Init(ConfigFile cfg)
        {
            BossUnder = cfg.Bind("Window", "BossBarUnderHotbar", true, EternalLocalization.ConfigText("The game's boss health bar sits right under the hotbar. Your own setting."));
            Target = cfg.Bind("Window", "TargetBar", true, EternalLocalization.ConfigText("A health bar under the hotbar for the creature you aim at or last hit. Your own setting."));
        }

        public static void Apply(Harmony h)
        {
            // The method is looked up by name; if it is not found, nothing is patched and the bar
            // follows only the hover target.
            var ad = AccessTools.Method(typeof(Character), "ApplyDamage");
            if (ad != null)
            {
                HarmonyExtensions.SafePatch(h, ad, null,
                    new HarmonyMethod(typeof(EnemyBar).GetMethod(nameof(ApplyDamagePostfix))));
            }
        }

        /// <summary>
        /// __0 is ApplyDamage's first argument, bound by position. Damage taken by the local player
        /// is ignored, and only hits made by the local player are recorded.
        /// </summary>
        public static void ApplyDamagePostfix(Character __instance, HitData __0)
        {
            try
            {
                if (__0 == null || Player.m_localPlayer == null || __instance == Player.m_localPlayer) { return; }
                if (__0.GetAttacker() == Player.m_localPlayer)
                {
                    _lastHit = __instance;
                    _lastHitAt = Time.time;
                }
            }
            catch { }
        }

        private void Build()
        {
            var root = new GameObject("EDTargetBar");
            // The root is kept across scene loads, and _group staying non-null keeps
            // LateUpdateInner from calling Build again.
            UnityEngine.Object.DontDestroyOnLoad(root);
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 4;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A match value of 1 scales by screen height only, so the bar keeps its size relative
            // to the height.
            scaler.matchWidthOrHeight = 1f;
            _group = root.AddComponent<CanvasGroup>();
            _group.interactable = false;
            _group.blocksRaycasts = false;
            // The bar starts invisible; LateUpdateInner sets alpha to 1 only when there is a
            // target to show.
            _group.alpha = 0f;

            var box = new GameObject("Box", typeof(RectTransform), typeof(Image), typeof(Outline));
            box.transform.SetParent(root.transform, false);
            _box = (RectTransform)box.transform;
            // Anchored at the canvas's bottom-left with a top-centre pivot, so anchoredPosition in
            // LateUpdateInner places the box's top centre, measured up and across from the
            // bottom-left corner.
            _box.anchorMin = _box.anchorMax = Vector2.zero;
            _box.pivot = new Vector2(0.5f, 1f);
            _box.sizeDelta = new Vector2(W, H);
            var bg = box.GetComponent<Image>();
            Color ib = InventoryLook.InventoryBrown();
            // Wood you can see through a little, like the rest of the menu, with a thin dark ring.
            bg.color = new Color(ib.r, ib.g, ib.b, 0.9f);
            bg.raycastTarget = false;
            var outline = box.GetComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
            outline.effectDistance = new Vector2(2f, -2f);

            _name = Label(box.transform, 15, TextAnchor.UpperCenter, new Color(1f, 0.86f, 0.6f));
            var nr = _name.rectTransform;
            nr.anchorMin = new Vector2(0f, 1f); nr.anchorMax = new Vector2(1f, 1f);
            nr.pivot = new Vector2(0.5f, 1f);
            // A negative width against full-width anchors insets the label 6 units on each side.
            nr.sizeDelta = new Vector2(-12f, 20f);
            nr.anchoredPosition = new Vector2(0f, -3f);

            var track = new GameObject("Track", typeof(RectTransform), typeof(Image));
            track.transform.SetParent(box.transform, false);
            var tr = (RectTransform)track.transform;
            tr.anchorMin = new Vector2(0f, 0f); tr.anchorMax = new Vector2(1f, 0f);
            tr.pivot = new Vector2(0.5f, 0f);
            tr.sizeDelta = new Vector2(-16f, 14f);
            tr.anchoredPosition = new Vector2(0f, 6f);
            var tbg = track.GetComponent<Image>();
            tbg.color = new Color(0.15f, 0.02f, 0.02f, 0.9f);
            tbg.raycastTarget = false;

            var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fill.transform.SetParent(track.transform, false);
            _fill = (RectTransform)fill.transform;
            // The fill spans the whole track, and its width is then set only through anchorMax.x.
            // With zero offsets, the fill's share of the track equals the health fraction.
            _fill.anchorMin = Vector2.zero; _fill.anchorMax = new Vector2(1f, 1f);
            _fill.pivot = new Vector2(0f, 0.5f);
            _fill.offsetMin = _fill.offsetMax = Vector2.zero;
            var fi = fill.GetComponent<Image>();
            fi.color = new Color(0.72f, 0.05f, 0.04f, 1f);
            fi.raycastTarget = false;

            _hp = Label(track.transform, 12, TextAnchor.MiddleCenter, Color.white);
            var hr = _hp.rectTransform;
            hr.anchorMin = Vector2.zero; hr.anchorMax = Vector2.one;
            hr.offsetMin = hr.offsetMax = Vector2.zero;
        }

        private static Text Label(Transform parent, int size, TextAnchor a, Color c)
        {
            var go = new GameObject("T", typeof(RectTransform), typeof(Text), typeof(Outline));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            // The game's own lettering, whatever language it is drawn in.
            t.font = VikingStyle.Font();
            t.fontSize = size;
            t.alignment = a;
            t.color = c;
            t.raycastTarget = false;
            // Overflow keeps long names and numbers from wrapping or being cut off.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            var o = go.GetComponent<Outline>();
            o.effectColor = new Color(0f, 0f, 0f, 0.9f);
            o.effectDistance = new Vector2(1f, -1f);
            return t;
        }

        private static Character Current()
        {
            var p = Player.m_localPlayer;
            if (p == null) { return null; }
            Character c = null;
            try { c = p.GetHoverCreature(); } catch { }
            // Within a few seconds of the last hit, keep the bar on that creature.
            if (c == null && _lastHit != null && Time.time - _lastHitAt < 8f) { c = _lastHit; }
            // Bosses are left to the game's own boss bars. Dead creatures and the player never get
            // the bar.
            if (c == null || c.IsDead() || c == p || c.IsBoss()) { return null; }
            // If IsTamed throws, the creature is treated as not tamed.
            try { if (c.IsTamed()) { return null; } } catch { }
            // Past 50 m nothing is shown, which also ends the last-hit fallback early.
            if (Vector3.Distance(c.transform.position, p.transform.position) > 50f) { return null; }
            return c;
        }

        // A hidden HUD or the full map puts the bar away.
        private static bool Hidden()
        {
            if (Player.m_localPlayer == null) { return true; }
            try
            {
                if (Hud.instance != null && Fast.Field<bool>(Hud.instance, "m_userHidden")) { return true; }
            }
            catch { }
            try
            {
                if (Minimap.instance != null)
                {
                    // Only the full map covers the bottom; the little map in the corner leaves this alone.
                    if (Fast.Field<object>(Minimap.instance, "m_mode")?.ToString() == "Large") { return true; }
                }
            }
            catch { }
            return false;
        }

        private void LateUpdate()
        {
            Optimizer.Run("EnemyBar LateUpdate", LateUpdateInner);
        }

        private void LateUpdateInner()
        {
            try
            {
                // These are the screen-pixel values written by the most recent EndOfFrame.
                float top = _below, mid = _mid;
                if (Target == null || !Target.Value)
                {
                    if (_group != null) { _group.alpha = 0f; }
                    return;
                }
                Character c = Current();
                if (c == null || Hidden())
                {
                    if (_group != null) { _group.alpha = 0f; }
                    return;
                }
                if (_group == null) { Build(); }
                _group.alpha = 1f;
                // Canvas units are screen pixels divided by the box's scale. For example, at 1440
                // px height the scale is about 1.333, so a y of 900 px becomes 675. The guard
                // avoids dividing by zero before layout.
                float sy = _box.lossyScale.y > 0.0001f ? _box.lossyScale.y : 1f;
                // Your own placement, inside the game screen; HUD Designer can move this.
                HudLayout.Own["own/target"] = _box;
                Vector2 tgt = HudLayout.OwnOffsetPx("own/target");
                // The HUD Designer offset is in pixels and is added before dividing by the scale.
                var pos = new Vector2((mid + tgt.x) / sy, (top + tgt.y) / sy);
                // The position is rewritten only when it has moved more than 0.5 units.
                if ((_box.anchoredPosition - pos).sqrMagnitude > 0.25f) { _box.anchoredPosition = pos; }

                int lvl = 1;
                try { lvl = c.GetLevel(); } catch { }
                // A creature at level 3 gets " **" after its name; level 1 gets nothing.
                string stars = lvl > 1 ? " " + new string('*', lvl - 1) : "";
                // The name comes from the nemesis network name first, then the nemesis manager,
                // then the localized creature name.
                string nm = (EternalNemesisSystem.NemesisManager.NetworkName(c)
                             ?? EternalNemesisSystem.NemesisFeature.Manager?.NameOf(c)
                             ?? Vault.Localize(c.m_name)) + stars;
                if (_name.text != nm) { _name.text = nm; }

                // A floor of 1 on max health avoids dividing by zero, and clamping keeps overheal
                // from running past the track. For example, 45 / 120 gives a fill of 0.375.
                float hp = c.GetHealth(), max = Mathf.Max(1f, c.GetMaxHealth());
                float f = Mathf.Clamp01(hp / max);
                if (Mathf.Abs(_fill.anchorMax.x - f) > 0.001f) { _fill.anchorMax = new Vector2(f, 1f); }
                // Rounding up shows 0.4 health as 1, so a living creature never reads 0.
                string txt = Mathf.CeilToInt(hp) + " / " + Mathf.CeilToInt(max);
                if (_hp.text != txt) { _hp.text = txt; }
            }
            catch (Exception e)
            {
                // Only the first failure of this component is logged, so an error repeated each
                // frame does not flood the log.
                if (!_told) { _told = true; BrareViaPlugin.Log.LogWarning("Enemy bar: " + e.Message); }
            }
        }

        private static float _below = 900f;
        private static float _mid = 960f;
        private bool _told;

        // After the game has placed its hotbar each frame, the game's boss bar is moved to sit just under it.
        public static void EndOfFrame()
        {
            try
            {
                var g = HotbarPlace.BottomPx();
                // NaN means the hotbar's position is unknown, so the code falls back to 120 px
                // below the top of the screen.
                float top = float.IsNaN(g) ? Screen.height - 120f : g;
                float mid = HotbarPlace.MidPx();
                top -= 6f;
                // When boss bars are placed, top comes back as the y under the lowest one, so the
                // target bar stacks beneath them.
                if (BossUnder != null && BossUnder.Value) { top = PlaceBoss(top, mid); }
                _below = top;
                _mid = mid;
            }
            catch { }
        }

        // The game's own boss bar, stacked under the hotbar and under any bars that are already there.
        private static float PlaceBoss(float top, float mid)
        {
            var hud = EnemyHud.instance;
            if (hud == null) { return top; }
            // The game's enemy HUD table is read by reflection: keys are characters, values hold
            // the bar's GameObject in m_gui.
            var d = Fast.Field<System.Collections.IDictionary>(hud, "m_huds");
            if (d == null) { return top; }
            foreach (System.Collections.DictionaryEntry e in d)
            {
                if (!(e.Key is Character c) || c == null || !c.IsBoss()) { continue; }
                var go = Fast.Field<GameObject>(e.Value, "m_gui");
                // Bars without a RectTransform or not active in the hierarchy are skipped and take
                // no space in the stack.
                if (go == null || !(go.transform is RectTransform rt) || !go.activeInHierarchy) { continue; }
                // The visible content, not the invisible stretch around it.
                var co = new Vector3[4];
                rt.GetWorldCorners(co);
                // The world corners run bottom-left, top-left, top-right, bottom-right. From them
                // the code takes the top edge, the horizontal centre and the height.
                float upper = Mathf.Max(co[1].y, co[2].y);
                float cx = (Mathf.Min(co[0].x, co[1].x) + Mathf.Max(co[2].x, co[3].x)) * 0.5f;
                float size = upper - Mathf.Min(co[0].y, co[3].y);
                // The shift puts the bar's top edge at top and its centre on the hotbar's centre.
                // It is applied only when the shift exceeds 0.5.
                var delta = new Vector3(mid - cx, top - upper, 0f);
                if (delta.sqrMagnitude > 0.25f) { rt.position += delta; }
                // The next bar starts 6 below this one; a bar 40 tall placed at 900 leaves top at
                // 854.
                top -= size + 6f;
            }
            return top;
        }
    }
}
