using UnityEngine;

namespace BrareVia;

/// <summary>A perk: a stat and its value.</summary>
internal struct Perk {
    public PerkStat Stat;

    public float Value;

    public Perk(PerkStat s, float v) {
        Stat = s;
        Value = v;
    }
}

internal static class TrollGear {
    /// <summary>Finds the upper or fore arm bone on one side of a rig, whatever its naming
    /// style; among the matches the one with the most children wins.</summary>
    internal static Transform Limb(Transform root, bool right, bool fore) {
        if (root == null) {
            return null;
        }

        Transform best = null;
        // Starts at -1 so the first match is always taken. Later matches replace it only with
        // strictly more descendants.
        int bestCount = -1;
        foreach (Transform t in root.GetComponentsInChildren<Transform>(includeInactive: true)) {
            string lower = t.name.ToLowerInvariant();
            // Forearm markers. An arm match must contain "arm" but not armour, hand or finger
            // names.
            bool isForearm = lower.Contains("fore") || lower.Contains("lowerarm") || lower.Contains("elbow");
            bool isArm = lower.Contains("arm") && !lower.Contains("armor") && !lower.Contains("armour") && !lower.Contains("hand") && !lower.Contains("finger");
            // An upper-arm match must also carry no forearm marker. The side comes from
            // "right"/"left" or an r_/r./_r/.r prefix or suffix, and likewise for l.
            if ((fore ? (!isForearm) : (!isArm) || isForearm) || (right ? (!lower.Contains("right") && !lower.StartsWith("r_") && !lower.StartsWith("r.") && !lower.EndsWith("_r") && !lower.EndsWith(".r")) : (!lower.Contains("left") && !lower.StartsWith("l_") && !lower.StartsWith("l.") && !lower.EndsWith("_l") && !lower.EndsWith(".l")))) {
                continue;
            }

            // The count includes the bone itself.
            int count = t.GetComponentsInChildren<Transform>(includeInactive: true).Length;
            if (count > bestCount) {
                best = t;
                bestCount = count;
            }
        }

        return best;
    }
}
