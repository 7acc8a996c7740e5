// Stand-in for the game's own assemblies: how the stand-ins of the HUD, the inventory window and the map build the
// parts their prefabs hold, as plain UI objects on a root canvas, which covers the screen (a screen pixel is a unit).
using System;
using UnityEngine;

internal static class UiParts
{
    // The object becomes a root canvas, which the engine makes cover the screen.
    internal static RectTransform Canvas(GameObject go)
    {
        go.AddComponent<Canvas>();
        return (RectTransform)go.transform;
    }

    // A part whose anchor and pivot are the same point of its parent (0,0 bottom left .. 1,1 top right), at an offset from it.
    internal static RectTransform Part(string name, Transform parent, Vector2 anchor, Vector2 at, Vector2 size, params Type[] components)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        foreach (Type type in components) go.AddComponent(type);
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
        rt.anchoredPosition = at;
        rt.sizeDelta = size;
        return rt;
    }

    // A part as big as its parent.
    internal static RectTransform Whole(string name, Transform parent, params Type[] components)
    {
        RectTransform rt = Part(name, parent, Vector2.zero, Vector2.zero, Vector2.zero, components);
        rt.anchorMax = Vector2.one;
        return rt;
    }
}
