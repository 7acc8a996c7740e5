// Stand-in for the Unity engine: UnityEngine.LowLevel / UnityEngine.PlayerLoop (the frame's phases; EngineLoop.Step calls the
// update delegates a caller put under a phase), FrameTiming (no frame timings are captured: no graphics device here).
using System;

namespace UnityEngine.PlayerLoop
{
    public struct Initialization { }
    public struct PreLateUpdate { }
    public struct PostLateUpdate { }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();

        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    public static class PlayerLoop
    {
        /// <summary>
        /// Only three top-level phases exist here; Unity's default loop has more, such as
        /// FixedUpdate and Update, each with engine subsystems.
        /// </summary>
        private static PlayerLoopSystem s_current = new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.Initialization), subSystemList = new PlayerLoopSystem[0] },
                new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.PreLateUpdate), subSystemList = new PlayerLoopSystem[0] },
                new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.PostLateUpdate), subSystemList = new PlayerLoopSystem[0] }
            }
        };

        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(s_current);

        public static void SetPlayerLoop(PlayerLoopSystem loop) => s_current = Copy(loop);

        private static PlayerLoopSystem Copy(PlayerLoopSystem s)
        {
            if (s.subSystemList != null)
            {
                var subs = new PlayerLoopSystem[s.subSystemList.Length];
                for (int i = 0; i < subs.Length; i++) subs[i] = Copy(s.subSystemList[i]);
                s.subSystemList = subs;
            }
            return s;
        }

        // Runs every update delegate under the top-level phase of the given type.
        internal static void RunPhase(Type phase)
        {
            // A top-level system of any other type is kept but never run, unlike Unity, which runs
            // every system.
            if (s_current.subSystemList == null) return;
            foreach (PlayerLoopSystem s in s_current.subSystemList)
                if (s.type == phase) Run(s);
        }

        private static void Run(PlayerLoopSystem s)
        {
            if (s.updateDelegate != null)
            {
                try { s.updateDelegate(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            if (s.subSystemList != null)
                foreach (PlayerLoopSystem sub in s.subSystemList) Run(sub);
        }
    }
}

namespace UnityEngine
{
    public struct FrameTiming
    {
        public double cpuFrameTime;
        public double gpuFrameTime;
    }

    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }

        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }
}
