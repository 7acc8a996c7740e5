using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia;

// A progress bar inside the game's loading screens, the start screen's loading screen and the mod's travel screen, and on a
// canvas of its own while the game starts up. It fills with time and with the zones loaded around the player.
internal sealed class LoadingBar : MonoBehaviour
{
    internal static ConfigEntry<bool> Enabled;

    public static void Init(ConfigFile cfg)
    {
        Enabled = cfg.Bind("Window", "RuneLoadingBar", true, EternalLocalization.ConfigText("A rune progress bar inside the game's loading screens and the mod's travel screen. Your own setting."));
    }

    private float _fejdSeenAt = -1f;
    private float _doneAt = -1f;

    // The launch bar stays until the main menu or the character selection shows, the start screen has been up for ten seconds,
    // a player exists or ten minutes have passed; then it fills and fades out.
    private bool _launching;
    private CanvasGroup _launch;
    private float _next;

    private static MethodInfo _isLoaded;
    private static bool _lookedUp;

    private void Start()
    {
        // The launch bar is made only before a player exists, and only when the setting is on.
        if (Player.m_localPlayer != null || !Enabled.Value) return;
        try
        {
            GameObject go_Canvas = new("EDLaunchBar");
            // DontDestroyOnLoad keeps the bar through the scene change from the start screen into
            // the game.
            UnityEngine.Object.DontDestroyOnLoad(go_Canvas);
            Canvas c = go_Canvas.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this canvas above the game's other overlay canvases.
            c.sortingOrder = 32040;
            CanvasScaler sc = go_Canvas.AddComponent<CanvasScaler>();
            sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            sc.referenceResolution = new Vector2(1920, 1080);
            sc.matchWidthOrHeight = 0.5f;
            _launch = go_Canvas.AddComponent<CanvasGroup>();
            _launch.alpha = 1f;
            _launch.interactable = false;
            // The bar never takes clicks.
            _launch.blocksRaycasts = false;
            RuneBarView.Create(go_Canvas.transform as RectTransform, 0.03f);
            _launching = true;
        }
        catch (Exception e) { BrareViaPlugin.Log.LogWarning("Launch bar: " + e.Message); }
    }

    private void TickLaunch()
    {
        if (_launch == null) return;
        if (_launching)
        {
            bool over = false;
            try
            {
                FejdStartup fb = FejdStartup.instance;
                if (fb != null)
                {
                    GameObject menu = Fast.Field<GameObject>(fb, "m_mainMenu");
                    GameObject chars = Fast.Field<GameObject>(fb, "m_characterSelectScreen");
                    over = (menu != null && menu.activeInHierarchy) || (chars != null && chars.activeInHierarchy);
                    if (_fejdSeenAt < 0) _fejdSeenAt = Time.unscaledTime;
                    if (Time.unscaledTime - _fejdSeenAt > 10f) over = true;   // ten seconds on the start screen is enough
                }
            }
            catch { }
            // 600 seconds is the ten-minute limit.
            if (Player.m_localPlayer != null || Time.realtimeSinceStartup > 600f) over = true;
            if (over)
            {
                _launching = false;
                _doneAt = Time.unscaledTime;
                // Fills every bar shown so far, not only the launch bar.
                RuneBarView.FinishAll();
            }
            return;
        }
        // Waits 0.4 s so the full bar is seen, then fades at 3 alpha per second, about a third of
        // a second.
        if (Time.unscaledTime - _doneAt > 0.4f)
        {
            _launch.alpha = Mathf.MoveTowards(_launch.alpha, 0f, Time.unscaledDeltaTime * 3f);
            if (_launch.alpha <= 0.001f)
            {
                // Setting _launch to null stops TickLaunch for good.
                UnityEngine.Object.Destroy(_launch.gameObject);
                _launch = null;
            }
        }
    }

    private void Update()
    {
        TickLaunch();
        // Screens are looked for five times a second, not every frame.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 0.2f;
        try
        {
            Hud hb = Hud.instance;
            if (hb != null)
            {
                object screen = Fast.Field<object>(hb, "m_loadingScreen");
                // the loading screen may be a Component or a GameObject
                Transform ht = screen switch { Component tc => tc.transform, GameObject tg => tg.transform, _ => null };
                // The last argument is the bar's height as a share of the screen height from the
                // bottom. The three screens use 0.03, 0.075 and 0.115.
                Attach(ht as RectTransform, 0.03f);
            }
            FejdStartup bf = FejdStartup.instance;
            if (bf != null) Attach(Fast.Field<GameObject>(bf, "m_loading") is { } lg ? lg.transform as RectTransform : null, 0.075f);
            Attach(EntryScreen.Root, 0.115f);
        }
        catch { }
    }

    private static void Attach(RectTransform screen, float height)
    {
        // Create names the bar EDRuneBar, so a screen never gets a second one.
        if (screen == null || screen.Find("EDRuneBar") != null) return;
        RuneBarView.Create(screen, height);
    }

    // The share of the zones around the reference position that are loaded, 0..1; -1 when that cannot be told.
    internal static float ZoneProgress()
    {
        try
        {
            ZoneSystem zb = ZoneSystem.instance;
            if (zb == null || ZNet.instance == null) return -1;
            Vector3 p = ZNet.instance.GetReferencePosition();
            // Zones are 64 units, centred on multiples of 64. Example: x 95 gives zone 1, and x
            // -33 gives zone -1.
            Vector2i ve = new(Mathf.FloorToInt((p.x + 32f) / 64f), Mathf.FloorToInt((p.z + 32f) / 64f));
            // The lookup happens only once; _lookedUp stops retrying when the method is absent.
            if (_isLoaded == null && !_lookedUp)
            {
                _lookedUp = true;
                _isLoaded = typeof(ZoneSystem).GetMethod("IsZoneLoaded", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null, new[] { typeof(Vector2i) }, null);
            }
            if (_isLoaded == null) return -1;
            // The call works whether IsZoneLoaded is static or not.
            object target = _isLoaded.IsStatic ? null : zb;
            Traverse ar = Traverse.Create(zb).Field("m_activeArea");
            // The radius is clamped to 1..4 and is 2 when the field is absent. The square holds
            // (2d+1)² zones, 25 for d = 2.
            int d = ar.FieldExists() ? Mathf.Clamp(ar.GetValue<int>(), 1, 4) : 2;
            int n = 0, hit = 0;
            for (int dy = -d; dy <= d; dy++)
                for (int dx = -d; dx <= d; dx++)
                {
                    n++;
                    if ((bool)_isLoaded.Invoke(target, new object[] { new Vector2i(ve.x + dx, ve.y + dy) })) hit++;
                }
            return n > 0 ? (float)hit / n : -1;
        }
        catch { return -1; }
    }
}

// The bar itself: a dark red track with an outline, and a red fill that grows from the left with the progress.
internal sealed class RuneBarView : MonoBehaviour
{
    private RectTransform _fill;
    private Image _lit;
    private CanvasGroup _group;
    private float _stripW;

    private static readonly Color Blood = new(0.72f, 0.03f, 0.03f, 1f);

    private float _progress;
    private float _shownAt;
    private const float W = 640f;
    private const float H = 30f;

    internal static void Create(RectTransform screen, float height)
    {
        GameObject go = new("EDRuneBar", typeof(RectTransform), typeof(Image));
        go.transform.SetParent(screen, false);
        // As the last child, the bar draws above the screen's other children.
        go.transform.SetAsLastSibling();
        RectTransform rt = (RectTransform)go.transform;
        // Centred across; height sets the vertical anchor as a share of the parent.
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, height);
        // A 668x48 box around the 640x12 track.
        rt.sizeDelta = new Vector2(668f, 48f);

        var bg = go.GetComponent<Image>();
        bg.color = new Color(0, 0, 0, 0);
        bg.raycastTarget = false;

        float W = RuneBarView.W, S = 12f;
        // the track: a dark red ground with a darker outline
        GameObject track = new("Track", typeof(RectTransform), typeof(Image), typeof(Outline));
        track.transform.SetParent(go.transform, false);
        Image tr = track.GetComponent<Image>();
        tr.color = new Color(0.22f, 0.02f, 0.02f, 0.6f);
        tr.raycastTarget = false;
        Outline outline = track.GetComponent<Outline>();
        outline.effectColor = new Color(0.08f, 0f, 0f, 0.85f);
        outline.effectDistance = new Vector2(1.5f, -1.5f);
        RectTransform trr = tr.rectTransform;
        trr.anchorMin = trr.anchorMax = new Vector2(0.5f, 0.5f);
        trr.sizeDelta = new Vector2(W, S);

        GameObject fillGo = new("Fill", typeof(RectTransform), typeof(Image));
        fillGo.transform.SetParent(track.transform, false);
        Image fill = fillGo.GetComponent<Image>();
        fill.color = Blood;
        fill.raycastTarget = false;
        RectTransform frr = fill.rectTransform;
        // The fill sticks to the track's left edge and spans its height. Only its width changes,
        // set from the progress.
        frr.anchorMin = new Vector2(0, 0);
        frr.anchorMax = new Vector2(0, 1);
        frr.pivot = new Vector2(0, 0.5f);
        frr.anchoredPosition = Vector2.zero;
        frr.sizeDelta = Vector2.zero;

        float width = W;
        var view = go.AddComponent<RuneBarView>();
        view._fill = frr;
        view._lit = fill;
        // A progress of 1 makes the fill exactly as wide as the track.
        view._stripW = width;
    }

    private static Image NewImage(Transform parent, string name, Sprite sprite, Color c)
    {
        GameObject go = new(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        Image img = go.GetComponent<Image>();
        img.sprite = sprite;
        img.color = c;
        img.raycastTarget = false;
        return img;
    }

    private static float _finishAt = -1f;

    private void OnEnable()
    {
        _progress = 0f;
        _shownAt = Time.unscaledTime;
    }

    internal static void FinishAll() { _finishAt = Time.unscaledTime; }

    private void Update()
    {
        bool visible = LoadingBar.Enabled == null || LoadingBar.Enabled.Value;
        if (_fill == null) return;
        // Scale zero hides the bar but keeps Update running, so it shows again when the setting is
        // turned back on.
        transform.localScale = visible ? Vector3.one : Vector3.zero;
        if (!visible) return;
        // Searched for again each frame until a parent CanvasGroup is found.
        if (_group == null) _group = GetComponentInParent<CanvasGroup>();
        if (_group != null && _group.alpha < 0.05f)
        {
            _progress = 0f;
            _shownAt = Time.unscaledTime;         // the screen is hidden: start over when it shows again
            _fill.sizeDelta = new Vector2(0, _fill.sizeDelta.y);
            return;
        }
        // Time alone brings the bar to at most 0.92; loaded zones can bring it to 0.98. It is full once the player is in with the
        // zones loaded, or for two seconds after FinishAll.
        float elapsed = Time.unscaledTime - _shownAt;
        // Example: after 2.5 s t is 0.63 and after 5 s it is 0.86. It reaches the 0.92 cap near
        // 6.3 s.
        float t = Mathf.Min(0.92f, 1f - Mathf.Exp(-elapsed / 2.5f));
        float zone = LoadingBar.ZoneProgress();
        float target = zone >= 0 ? Mathf.Max(t, Mathf.Min(0.98f, zone)) : t;
        if (Player.m_localPlayer != null && zone >= 0.999f) target = 1f;
        // Only bars shown before the FinishAll call are filled, and only for two seconds after it.
        if (_finishAt >= 0 && Time.unscaledTime - _finishAt < 2f && _shownAt < _finishAt)
            target = 1f;
        // the bar only moves forward
        if (target > _progress)
            _progress = Mathf.MoveTowards(_progress, target, Time.unscaledDeltaTime * 1.2f);
        _fill.sizeDelta = new Vector2(_stripW * _progress, _fill.sizeDelta.y);
        _lit.color = Blood;
    }
}
