// Stand-in for the game's own assemblies: Utils, small helpers on game objects.
using UnityEngine;

public static class Utils
{
    // A spawned copy is named after its prefab with "(Clone)" after it.
    public static string GetPrefabName(GameObject gameObject)
    {
        return GetPrefabName(gameObject.name);
    }

    private static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).TrimEnd();
    }
}
