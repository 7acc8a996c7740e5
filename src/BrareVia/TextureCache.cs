using System;
using BepInEx.Configuration;
using UnityEngine;

namespace BrareVia;

// Graphics performance.
//
//   - Texture memory: when there is enough video memory, the game is told to keep more of it. This
//     only reaches the texture-streaming budget and the background upload buffer.
//   - Shaders: shaders are prepared on the graphics card while the player stands still, so that the
//     first time an effect is used its shader is not compiled (or at least not all at once).
//   - Memory: while standing still nothing is allocating, so the script's own garbage collection can
//     run then, less often, rather than at a random moment in a fight.
internal static class TextureCache
{
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<int> BudgetMb = null!;
    internal static ConfigEntry<int> UploadMb = null!;

    internal static void Init(ConfigFile cfg)
    {
        Enabled = cfg.Bind("Graphics", "KeepMoreTexturesInVideoMemory", true,
            EternalLocalization.ConfigText(
            "(not compiled, untested) Raise the game's texture-streaming budget and background upload " +
            "buffer once per session, so more textures stay in video memory. Turn off to leave the game's " +
            "own values alone."));
        BudgetMb = cfg.Bind("Graphics", "TextureStreamingBudgetMB", 0, new ConfigDescription(
            EternalLocalization.ConfigText(
            "Video memory (MB) the game's texture streaming may use before it drops detail. 0 = automatic: " +
            "40% of your video memory, between 1024 and 6000. Only matters when texture streaming is on " +
            "(see the log line starting 'TextureCache')."),
            new AcceptableValueRange<int>(0, 16000)));
        UploadMb = cfg.Bind("Graphics", "TextureUploadBufferMB", 64, new ConfigDescription(
            EternalLocalization.ConfigText(
            "Size (MB) of the buffer textures are uploaded through in the background. The game's own is " +
            "small (16). Larger = fewer stalls when a lot loads at once, a little more memory. 0 = leave it."),
            new AcceptableValueRange<int>(0, 256)));
        Idle.WarmShaders = cfg.Bind("Graphics", "WarmUpShaders", true,
            EternalLocalization.ConfigText(
            "(not compiled, untested) While you stand still, prepare the graphics-card shaders Eternal's own " +
            "effects use, one at a time, so they do not cause a hitch the first time they appear. Off = leave it to the game."));
        Idle.TidyMemory = cfg.Bind("Graphics", "TidyMemoryWhileStill", true,
            EternalLocalization.ConfigText(
            "(not compiled, untested) While you stand still, clear out unused script memory now and then " +
            "(at most once every 2 minutes, and only after it has grown by 150 MB or more), so the game's " +
            "own clean-up is less likely to land in the middle of a fight. Off = leave it to the game."));
    }

    private static bool _done;

    internal static void ApplyOnce()
    {
        // The flag is set before the try, so a failure partway is not retried on a later call; the
        // settings are touched at most once per session.
        if (_done) return;
        _done = true;
        try
        {
            // All four are read before anything changes, so both log lines can show the game's own
            // values and the "before -> after" pair.
            int vram = SystemInfo.graphicsMemorySize;
            bool streaming = QualitySettings.streamingMipmapsActive;
            float budget = QualitySettings.streamingMipmapsMemoryBudget;
            int buffer = QualitySettings.asyncUploadBufferSize;
            if (Enabled == null || !Enabled.Value)
            {
                BrareViaPlugin.Log.LogInfo(string.Format(
                    "TextureCache: off. Video memory {0} MB; texture streaming {1}, budget {2:0} MB; upload buffer {3} MB.",
                    vram, streaming ? "on" : "off", budget, buffer));
                return;
            }
            // Automatic budget is 40% of video memory, clamped. 8192 MB gives 3276.8; 2048 MB
            // gives 819.2, raised to 1024; 24576 MB gives 9830.4, capped at 6000. A reported size
            // of 0 gives 1024.
            float want = BudgetMb.Value > 0 ? BudgetMb.Value : Mathf.Clamp(vram * 0.4f, 1024f, 6000f);
            // Only ever raises the budget. A larger value the game already uses is kept.
            if (want > budget)
                QualitySettings.streamingMipmapsMemoryBudget = want;
            // 0 leaves the buffer alone, and a buffer already at least this size is never shrunk.
            if (UploadMb.Value > 0 && UploadMb.Value > buffer)
            {
                // Persistent, so the larger buffer is not allocated again each time it is used.
                QualitySettings.asyncUploadBufferSize = UploadMb.Value;
                QualitySettings.asyncUploadPersistentBuffer = true;
            }
            BrareViaPlugin.Log.LogInfo(string.Format(
                "TextureCache: video memory {0} MB; texture streaming {1}; budget {2:0} -> {3:0} MB; upload buffer {4} -> {5} MB.",
                vram, streaming ? "on" : "off (the budget has no effect then)",
                budget, QualitySettings.streamingMipmapsMemoryBudget,
                buffer, QualitySettings.asyncUploadBufferSize));
        }
        catch (Exception ex)
        {
            // Logged at debug level only. Whatever was set before the exception stays set.
            BrareViaPlugin.Log.LogDebug("TextureCache: " + ex.Message);
        }
    }
}
