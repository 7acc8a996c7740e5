using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

// The engine stand-in is one static world, so test classes run one after another, always in
// the same order.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Eternal.Tests.ByName", "Eternal.Tests")]

namespace Eternal.Tests
{
    /// <summary>
    /// Starts the plug-in once per test run exactly as the example does (loader folders under a
    /// temporary root, BrareViaPlugin added, then the game's world and a local player).
    /// </summary>
    public static class Mod
    {
        private static GameObject s_loader;

        /// <summary>The folder the loader's paths point at.</summary>
        public static string Root { get; private set; }

        public static void Start()
        {
            if (s_loader != null) return;
            Root = Path.Combine(Path.GetTempPath(), "eternal-tests-" + Guid.NewGuid().ToString("N"));
            s_loader = Example.Program.Start(Root);
        }

        /// <summary>Types a line as the player would (console, or chat for '/...') and returns all that was printed meanwhile.</summary>
        public static string Typed(string line)
        {
            return Printed(() => Example.Program.Type(line));
        }

        /// <summary>Runs an action with the started mod and returns what it printed (log and console).</summary>
        public static string Printed(Action action)
        {
            Start();
            TextWriter old = System.Console.Out;
            var capture = new StringWriter();
            System.Console.SetOut(capture);
            try { action(); }
            finally { System.Console.SetOut(old); }
            return capture.ToString();
        }
    }

    /// <summary>Orders the test classes by name, so every run meets the same shared state.</summary>
    public sealed class ByName : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
        }
    }
}
