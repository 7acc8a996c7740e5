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

        Transform transform = null;
        // Starts at -1 so the first match is always taken. Later matches replace it only with
        // strictly more descendants.
        int num = -1;
        foreach (Transform transform2 in root.GetComponentsInChildren<Transform>(includeInactive: true)) {
            string text = transform2.name.ToLowerInvariant();
            // Forearm markers. An arm match must contain "arm" but not armour, hand or finger
            // names.
            bool flag = text.Contains("fore") || text.Contains("lowerarm") || text.Contains("elbow");
            bool flag2 = text.Contains("arm") && !text.Contains("armor") && !text.Contains("armour") && !text.Contains("hand") && !text.Contains("finger");
            // An upper-arm match must also carry no forearm marker. The side comes from
            // "right"/"left" or an r_/r./_r/.r prefix or suffix, and likewise for l.
            if ((fore ? (!flag) : (!flag2) || flag) || (right ? (!text.Contains("right") && !text.StartsWith("r_") && !text.StartsWith("r.") && !text.EndsWith("_r") && !text.EndsWith(".r")) : (!text.Contains("left") && !text.StartsWith("l_") && !text.StartsWith("l.") && !text.EndsWith("_l") && !text.EndsWith(".l")))) {
                continue;
            }

            // The count includes the bone itself.
            int num2 = transform2.GetComponentsInChildren<Transform>(includeInactive: true).Length;
            if (num2 > num) {
                transform = transform2;
                num = num2;
            }
        }

        return transform;
    }
}
