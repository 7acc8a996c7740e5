// Stand-in for the Unity engine: the engine ships its types in module assemblies
// (UnityEngine.CoreModule, UnityEngine.ImageConversionModule, UnityEngine.AudioModule ...).
// Here they all live in the stand-in assembly, so a lookup by module name resolves to it.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class ModuleResolve
    {
        [ModuleInitializer]
        internal static void Register()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
                args.Name != null && args.Name.StartsWith("UnityEngine", StringComparison.Ordinal) ? typeof(ModuleResolve).Assembly : null;
        }
    }
}
