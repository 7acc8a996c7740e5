/*
 * Decides on the client whether the camera's aim ray lands on a given interactable, and shows one
 * screen-space hover label. Both Looking overloads cast from Camera.main along its forward
 * direction and sort the hits nearest first. They skip player colliders and let the first
 * remaining hit decide, and one overload also requires a collider name. HoverLabel keeps one
 * lazily built canvas that persists across scenes. Each Show call sets the text and a timestamp,
 * and LateUpdate hides the text once more than 0.15 s pass without a Show, so callers keep it
 * visible by calling Show every frame while the look test holds.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BrareVia;

// Client-only helper: is the local player's aim ray currently hitting a specific collider on a
// specific interactable type?
internal static class LookTarget
{
    /// <summary>
    /// Returns true only when the nearest non-player hit is within reach, is named colliderName and
    /// belongs to this exact instance; a missing camera, no qualifying hit or any exception yields
    /// false.
    /// </summary>
    public static bool Looking(Component self, string colliderName, float maxDist)
    {
        try
        {
            Camera cam = Camera.main;
            if (cam == null || self == null)
                return false;
            // Only fire the (expensive) raycast when the camera is actually near this interactable.
            if ((cam.transform.position - self.transform.position).sqrMagnitude > 20f * 20f)
                return false;

            // RaycastAll returns hits in no set order, hence the sort. The ray is maxDist + 4
            // long: with maxDist 6 and the camera 3 m from the player, a hit at 8.5 m passes the
            // limit of 9, but nothing beyond 10 m is ever hit.
            RaycastHit[] hits = Physics.RaycastAll(cam.transform.position, cam.transform.forward,
                maxDist + 4f, ~0, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            Player local = Player.m_localPlayer;
            float self2cam = local != null ? Vector3.Distance(cam.transform.position, local.transform.position) : 0f;

            foreach (RaycastHit h in hits)
            {
                // Anything under a Player, the local body included, is skipped so it cannot block
                // the ray.
                if (h.collider == null || h.collider.GetComponentInParent<Player>() != null)
                    continue;
                // First hit that is not a player decides. The raycast starts at the camera, so the
                // allowed distance is extended by the distance from camera to the local player.
                if (h.distance > maxDist + self2cam)
                    return false;
                // Comparing the parent lookup with self rejects another object of the same type
                // standing in front.
                return h.collider.name == colliderName &&
                       h.collider.GetComponentInParent(self.GetType()) == self;
            }
        }
        catch (Exception) { }
        return false;
    }

    /// <summary>
    /// Same test without the collider-name check: any collider of this instance counts, with reach
    /// defaulting to 6.
    /// </summary>
    public static bool Looking(Component self, float maxDist = 6f)
    {
        try
        {
            Camera cam = Camera.main;
            if (cam == null || self == null)
                return false;
            if ((cam.transform.position - self.transform.position).sqrMagnitude > 20f * 20f)
                return false;

            RaycastHit[] hits = Physics.RaycastAll(cam.transform.position, cam.transform.forward,
                maxDist + 4f, ~0, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            Player local = Player.m_localPlayer;
            float self2cam = local != null ? Vector3.Distance(cam.transform.position, local.transform.position) : 0f;

            foreach (RaycastHit h in hits)
            {
                if (h.collider == null || h.collider.GetComponentInParent<Player>() != null)
                    continue;
                if (h.distance > maxDist + self2cam)
                    return false;
                return h.collider.GetComponentInParent(self.GetType()) == self;
            }
        }
        catch (Exception) { }
        return false;
    }
}

// A lightweight screen-space Text used for hover labels.
internal sealed class HoverLabel : MonoBehaviour
{
    private static HoverLabel _inst;
    private Text _text;
    /// <summary>
    /// Starts far in the past so a new label counts as stale until the first Show.
    /// </summary>
    private float _last = -99f;

    public static void Show(string text)
    {
        try
        {
            // If Build throws, the exception is swallowed and _inst stays null, so the next Show
            // tries again.
            if (_inst == null)
                _inst = Build();
            if (_inst == null)
                return;
            _inst._text.text = text;
            _inst._text.enabled = true;
            _inst._last = Time.time;
        }
        catch (Exception) { }
    }

    private void LateUpdate()
    {
        // Hide if nothing refreshed us this frame (player looked away).
        if (_text != null && _text.enabled && Time.time - _last > 0.15f)
            _text.enabled = false;
    }

    private static HoverLabel Build()
    {
        GameObject go = new GameObject("EndlessHoverLabel");
        // Kept across scene loads so the single instance is reused rather than rebuilt.
        UnityEngine.Object.DontDestroyOnLoad(go);
        Canvas c = go.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order draws the label above overlay canvases with a lower order.
        c.sortingOrder = 31000;
        var scaler = go.AddComponent<UnityEngine.UI.CanvasScaler>();
        scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // A match of 0.5 weighs width and height equally; at 3840x2160 both ratios are 2, so the
        // label doubles in size.
        scaler.matchWidthOrHeight = 0.5f;

        HoverLabel label = go.AddComponent<HoverLabel>();

        GameObject textGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
        textGo.transform.SetParent(go.transform, false);
        Text txt = textGo.GetComponent<Text>();
        txt.font = VikingStyle.Font();
        txt.fontSize = 26;
        txt.alignment = TextAnchor.MiddleCenter;
        txt.supportRichText = true;
        txt.color = new Color(1f, 0.95f, 0.8f);
        // Not a raycast target, so the label never intercepts UI clicks.
        txt.raycastTarget = false;
        txt.enabled = false;
        RectTransform rt = txt.rectTransform;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(700, 90);
        // Centered horizontally, 110 reference units below screen center.
        rt.anchoredPosition = new Vector2(0, -110f);

        label._text = txt;
        return label;
    }
}
