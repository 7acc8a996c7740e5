using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

// One static engine: the classes run one after another, in name order.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("PathOfValheiman.Tests.ByName", "PathOfValheiman.Tests")]

namespace PathOfValheiman.Tests
{
    /// <summary>Starts the example once per run with the stand-in for Path of Valheiman (`-- pov`).</summary>
    public static class Mod
    {
        private static GameObject s_loader;

        /// <summary>What the start printed.</summary>
        public static string StartLog { get; private set; }

        public static void Start()
        {
            if (s_loader != null) return;
            string root = Path.Combine(Path.GetTempPath(), "eternal-pov-tests-" + Guid.NewGuid().ToString("N"));
            StartLog = Printed(() => s_loader = Example.Program.Start(root, true));
        }

        /// <summary>Types a line as the player would and returns what was printed meanwhile.</summary>
        public static string Typed(string line) { Start(); return Printed(() => Example.Program.Type(line)); }

        public static string Printed(Action action)
        {
            TextWriter old = System.Console.Out;
            var capture = new StringWriter();
            System.Console.SetOut(capture);
            try { action(); }
            finally { System.Console.SetOut(old); }
            return capture.ToString();
        }

        public static Type Type(string name) => typeof(BrareVia.BrareViaPlugin).Assembly.GetType("BrareVia." + name, true);

        /// <summary>The static members of one of Eternal's types, by name.</summary>
        public static Traverse Eternal(string type) => Traverse.Create(Type(type));

        public static Character Creature(string prefab, Vector3 at)
        {
            Start();
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            Example.Program.Run(2);
            return go.GetComponent<Character>();
        }
    }

    public sealed class ByName : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) =>
            testCollections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
    }
}
