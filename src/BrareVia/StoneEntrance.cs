using System;
using UnityEngine;

namespace BrareVia
{
    // StoneEntrance -- dresses the doorway of a Stone of Sveigoir under one child,
    // EntranceDressing: the DoorTouch slab the player looks at to touch the doorway
    // (EndlessPortalInteract), the glowing word SVEIGDIR over it with runes down both sides
    // ([Portals] DoorwayRunes, flaring on a touch through RuneGlow) and a torch either side
    // ([Portals] DoorwayTorches). The doorway is the portal trigger's: 1.8 m wide, 2.8 m high,
    // its front towards +z.
    internal static class StoneEntrance
    {
        private static readonly Color RuneColour = new Color(0.45f, 0.9f, 1f, 1f);
        private static readonly Color FlameColour = new Color(1f, 0.55f, 0.15f, 1f);

        internal static void Dress(GameObject stone, int layer)
        {
            // Dressing is done once; a stone that already has EntranceDressing is left as it is.
            if (stone == null || stone.transform.Find("EntranceDressing") != null) return;
            try
            {
                var root = new GameObject("EntranceDressing");
                root.transform.SetParent(stone.transform, false);

                // Solid, so the look ray (which skips triggers) finds it.
                var touch = new GameObject("DoorTouch");
                touch.transform.SetParent(root.transform, false);
                // A negative layer leaves the slab on its default layer.
                if (layer >= 0) touch.layer = layer;
                var box = touch.AddComponent<BoxCollider>();
                // The slab spans 0.2 to 3.0 m up and 0.3 m deep, the doorway's 1.8 m width.
                box.center = new Vector3(0f, 1.6f, 0f);
                box.size = new Vector3(1.8f, 2.8f, 0.3f);

                // With the setting not yet bound, runes and torches are added.
                if (BrareViaPlugin.DoorwayRunes == null || BrareViaPlugin.DoorwayRunes.Value) Runes(root.transform);
                if (BrareViaPlugin.DoorwayTorches == null || BrareViaPlugin.DoorwayTorches.Value)
                {
                    Torch(root.transform, -1.4f);
                    Torch(root.transform, 1.4f);
                }
            }
            catch (Exception e) { BrareViaPlugin.Log.LogWarning("Stone of Sveigoir: could not dress the doorway: " + e.Message); }
        }

        private static void Runes(Transform root)
        {
            var runes = new GameObject("Runes");
            runes.transform.SetParent(root, false);
            Material glow = CaveDoor.GlowMaterial(RuneColour);
            // Its own copy, as RuneGlow changes the colour and the cave doors share theirs.
            Material mat = glow != null ? new Material(glow) { name = "EternalDoorRunes" } : null;

            var word = new GameObject("Word");
            word.transform.SetParent(runes.transform, false);
            // 3.3 m up and 0.8 m in front. The half turn makes the word read from the +z side.
            word.transform.localPosition = new Vector3(0f, 3.3f, 0.8f);
            word.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            TextMesh tm = word.AddComponent<TextMesh>();
            tm.font = VikingStyle.Font();
            tm.text = "SVEIGDIR";
            tm.fontSize = 64;
            tm.characterSize = 0.05f;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            MeshRenderer mr = word.GetComponent<MeshRenderer>();
            // The text shows its glyphs only with its font's own material, so it is set only when
            // a font was found.
            if (mr != null && tm.font != null) mr.sharedMaterial = tm.font.material;

            // Strokes down both sides, tilted in turn like carved runes.
            for (int side = -1; side <= 1; side += 2)
                for (int i = 0; i < 5; i++)
                {
                    GameObject bar = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    CaveDoor.StripCollider(bar);
                    bar.name = "Rune";
                    bar.transform.SetParent(runes.transform, false);
                    // Five bars per side, 0.7 to 2.7 m up in 0.5 m steps, 1.15 m out. The tilt
                    // flips per bar and is mirrored by side.
                    bar.transform.localPosition = new Vector3(side * 1.15f, 0.7f + i * 0.5f, 0.8f);
                    bar.transform.localRotation = Quaternion.Euler(0f, 0f, (i % 2 == 0 ? 25f : -25f) * side);
                    bar.transform.localScale = new Vector3(0.05f, 0.32f, 0.03f);
                    if (mat != null) bar.GetComponent<Renderer>().sharedMaterial = mat;
                }

            Light light = runes.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = RuneColour;
            light.range = 5f;
            light.shadows = LightShadows.None;
            // mat may be null when no glow material exists; RuneGlow gets it as it is.
            runes.AddComponent<RuneGlow>().Init(light, mat, tm, RuneColour);
        }

        private static void Torch(Transform root, float x)
        {
            var torch = new GameObject("Torch");
            torch.transform.SetParent(root, false);
            // At x ±1.4, just outside the 1.8 m doorway (0.9 m each side), and 0.9 m in front.
            torch.transform.localPosition = new Vector3(x, 0f, 0.9f);
            GameObject post = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            CaveDoor.StripCollider(post);
            post.transform.SetParent(torch.transform, false);
            post.transform.localPosition = new Vector3(0f, 0.6f, 0f);
            // A primitive cylinder is 2 m tall, so 0.6 scale at 0.6 m up fills 0 to 1.2 m, and the
            // flame at 1.3 m sits on top.
            post.transform.localScale = new Vector3(0.08f, 0.6f, 0.08f);
            Material wood = CaveDoor.TintedStone(new Color(0.3f, 0.2f, 0.12f, 1f));
            if (wood != null) post.GetComponent<Renderer>().sharedMaterial = wood;
            GameObject flame = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            CaveDoor.StripCollider(flame);
            flame.transform.SetParent(torch.transform, false);
            flame.transform.localPosition = new Vector3(0f, 1.3f, 0f);
            flame.transform.localScale = new Vector3(0.18f, 0.26f, 0.18f);
            Material fire = CaveDoor.GlowMaterial(FlameColour);
            if (fire != null) flame.GetComponent<Renderer>().sharedMaterial = fire;
            Light light = flame.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = FlameColour;
            light.range = 6f;
            light.intensity = 1.2f;
            light.shadows = LightShadows.None;
        }
    }
}
