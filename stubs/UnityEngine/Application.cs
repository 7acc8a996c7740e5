// Stand-in for the Unity engine: Application, Screen (fixed 1920x1080), Random (seeded System.Random, the engine's ranges),
// Resources (objects alive in memory; built-in resources are blank), SystemInfo (a player's machine: its graphics device is the stand-in's, pictures kept in memory), Profiling.Profiler.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Always true in this stub, unlike Unity, where it reports whether the player's window has
        /// focus.
        /// </summary>
        public static bool isFocused => true;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        /// <summary>
        /// Always 60 Hz in this stub, unlike Unity, which reports the display's refresh rate.
        /// </summary>
        public RefreshRate refreshRateRatio => new RefreshRate { numerator = 60, denominator = 1 };
        public override string ToString() => width + " x " + height + " @ " + refreshRateRatio.value + "Hz";
    }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0.0 : (double)numerator / denominator;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
        public static Resolution currentResolution => new Resolution { width = width, height = height };
    }

    public static class Random
    {
        /// <summary>
        /// Starts from seed 0, so every run gives the same numbers until InitState is called,
        /// unlike Unity, which seeds differently at each start.
        /// </summary>
        private static System.Random s_random = new System.Random(0);

        public static void InitState(int seed) => s_random = new System.Random(seed);

        // 0..1 inclusive
        public static float value => (float)(s_random.Next(0, 0x1000001) / (double)0x1000000);

        // min..max inclusive
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        // min..max-1; max when max <= min
        public static int Range(int minInclusive, int maxExclusive)
            => maxExclusive <= minInclusive ? minInclusive : (int)(minInclusive + (long)(s_random.NextDouble() * ((long)maxExclusive - minInclusive)));

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = s_random.NextDouble() * 2.0 * Math.PI, r = Math.Sqrt(s_random.NextDouble());
                return new Vector2((float)(Math.Cos(angle) * r), (float)(Math.Sin(angle) * r));
            }
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> s_builtin = new Dictionary<string, Object>();

        // Every live object of the type, active or not, including ones kept out of the scene.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveOf<T>(typeof(T), true).ToArray();

        public static Object[] FindObjectsOfTypeAll(Type type) => Object.LiveOf<Object>(type, true).ToArray();

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!s_builtin.TryGetValue(typeof(T).Name + "/" + path, out Object o) || !o)
            {
                o = (Object)Activator.CreateInstance(typeof(T), true);
                o.name = path;
                s_builtin[typeof(T).Name + "/" + path] = o;
            }
            return (T)o;
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always 0 in this stub, unlike Unity, which reports the graphics card's memory in
        /// megabytes.
        /// </summary>
        public static int graphicsMemorySize => 0;
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.OpenGLCore;
        public static string graphicsDeviceName => "Stand-in device";
        public static Rendering.CopyTextureSupport copyTextureSupport => Rendering.CopyTextureSupport.Basic | Rendering.CopyTextureSupport.DifferentTypes;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static int processorCount => Environment.ProcessorCount;
        public static string processorType => Environment.ProcessorCount + " x " + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture;
        public static string deviceUniqueIdentifier => Environment.MachineName;
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        // Bytes the managed heap uses.
        public static long GetMonoUsedSizeLong() => System.GC.GetTotalMemory(false);
    }
}
