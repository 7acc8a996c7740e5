/*
 * Destroys every ItemDrop in the scene whose network view this client owns and returns how many
 * went; a failure on one item is logged and the loop goes on, while a failure of the scan itself
 * is logged and returns the count so far.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrareVia
{
    // Clears the loose items lying on the ground that this client owns.
    internal static class WorldClutter
    {
        // Destroys the loose items this client owns. Returns how many were cleared.
        internal static int ClearNow()
        {
            // Without a local player nothing is scanned.
            if (Player.m_localPlayer == null) return 0;
            int n = 0;
            try
            {
                // Unsorted lookup of all loaded ItemDrop objects.
                ItemDrop[] all = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
                for (int i = 0; i < all.Length; i++)
                {
                    ItemDrop d = all[i];
                    if (d == null) continue;
                    try
                    {
                        ZNetView zn = d.GetComponent<ZNetView>();
                        if (zn == null || !zn.IsValid()) continue;
                        // Items owned by another peer are left alone; only the owner destroys them
                        // through ZNetView.
                        if (!zn.IsOwner()) continue;
                        zn.Destroy();
                        n++;
                    }
                    catch (Exception e)
                    {
                        BrareViaPlugin.Log.LogDebug("WorldClutter: skip one item — " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("WorldClutter.ClearNow failed: " + e.Message);
            }
            if (n > 0) BrareViaPlugin.Log.LogInfo($"WorldClutter: cleared {n} loose item(s) from the ground.");
            return n;
        }
    }
}
