using System.Collections.Generic;
using UnityEngine;

namespace EternalNemesisSystem
{
    /// <summary>
    /// Subtle elite presentation: shades a nemesis's renderer colors slightly toward a tint derived
    /// from its mutations. Fails closed: materials without a color property keep their artwork
    /// untouched.
    /// </summary>
    internal static class NemesisMutationVisuals
    {
        // Instance ids of renderers whose color we have changed, with their original color, so a
        // re-apply doesn't stack.
        private static readonly Dictionary<int, RendererColor> OriginalColors =
            new Dictionary<int, RendererColor>();

        /// <summary>
        /// Averages the colors of all known mutations; white if none of them is known.
        /// </summary>
        private static Color ResolveTint(List<string> mutations)
        {
            // Sums are kept per channel so several mutations blend into one average tint.
            float r = 0f;
            float g = 0f;
            float b = 0f;
            int count = 0;
            foreach (string mutation in mutations)
            {
                Color color;
                switch (mutation)
                {
                    case "Ironhide":
                        color = new Color(0.48f, 0.58f, 0.66f);
                        break;
                    case "Bloodrage":
                        color = new Color(0.72f, 0.2f, 0.18f);
                        break;
                    case "Fleetfoot":
                        color = new Color(0.24f, 0.62f, 0.56f);
                        break;
                    case "Predator":
                        color = new Color(0.42f, 0.3f, 0.56f);
                        break;
                    case "Stormblood":
                        color = new Color(0.3f, 0.48f, 0.78f);
                        break;
                    default:
                        // Unknown mutation names are skipped and not counted, so they never dilute
                        // the average.
                        continue;
                }

                r += color.r;
                g += color.g;
                b += color.b;
                count++;
            }

            if (count != 0)
            {
                // Example: Ironhide and Bloodrage give ((0.48+0.72)/2, (0.58+0.2)/2,
                // (0.66+0.18)/2) = (0.6, 0.39, 0.42).
                return new Color(r / count, g / count, b / count);
            }
            // Reached when the list holds only unknown names, so those renderers still shift
            // slightly toward white.
            return Color.white;
        }

        /// <summary>
        /// Tints the color (<c>_BaseColor</c> or <c>_Color</c>) of the given character's renderers to
        /// reflect its nemesis mutations. Safe to call multiple times; the original color is kept in a
        /// snapshot so the tint never stacks.
        /// Fails closed: if the character is null, has no renderers, or a material has no color
        /// property, we do nothing.
        /// </summary>
        internal static void Apply(Character character, NemesisRecord record)
        {
            if (character == null || character.gameObject == null || record == null) return;
            if (NemesisFeature.EnableMutationVisuals == null || !NemesisFeature.EnableMutationVisuals.Value) return;
            if (record.Mutations == null || record.Mutations.Count == 0) return;

            Color tint = ResolveTint(record.Mutations);
            Renderer[] renderers;
            try
            {
                // Inactive children are included so parts enabled later are tinted too.
                renderers = character.GetComponentsInChildren<Renderer>(true);
            }
            catch { return; }

            if (renderers == null) return;

            foreach (var renderer in renderers)
            {
                if (renderer == null) continue;
                try
                {
                    var material = renderer.sharedMaterial;
                    if (material == null) continue;

                    // When a material has both properties, _BaseColor wins.
                    string property = material.HasProperty("_BaseColor")
                        ? "_BaseColor"
                        : (material.HasProperty("_Color") ? "_Color" : null);
                    if (property == null) continue;

                    int instanceId = renderer.GetInstanceID();

                    RendererColor snapshot;
                    // The snapshot is taken only on first sight, so later calls lerp from the
                    // stored original, not from an already tinted color, and keep the property
                    // chosen then.
                    if (!OriginalColors.TryGetValue(instanceId, out snapshot))
                    {
                        int propertyId = Shader.PropertyToID(property);
                        snapshot = new RendererColor
                        {
                            PropertyId = propertyId,
                            Original = material.GetColor(propertyId),
                        };
                        OriginalColors[instanceId] = snapshot;
                    }

                    // The color goes into a property block rather than onto the shared material,
                    // so other renderers sharing that material keep their color.
                    var block = new MaterialPropertyBlock();
                    // Reading the existing block first keeps any other overrides already set on
                    // this renderer.
                    renderer.GetPropertyBlock(block);

                    // Example: a white original with tint (0.6, 0.39, 0.42) becomes about (0.912,
                    // 0.866, 0.872).
                    Color tinted = Color.Lerp(snapshot.Original, tint, 0.22f);
                    block.SetColor(snapshot.PropertyId, tinted);
                    renderer.SetPropertyBlock(block);
                }
                catch
                {
                    // Fail closed for a single renderer; others may still tint.
                }
            }
        }

        /// <summary>
        /// Snapshot of a renderer's color before tinting, with the property id it was read from.
        /// </summary>
        private sealed class RendererColor
        {
            internal int PropertyId;
            internal Color Original;
        }
    }
}
