using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BrareVia;

/// <summary>
/// The open state is only this component's fields. Opening, closing and sliding happen without any
/// network call.
/// </summary>
internal sealed class CaveDoor : MonoBehaviour, Interactable
{
    private string _title = "Door";
    private Transform _slab;
    private Collider[] _cols;
    private float _t;
    private bool _open;
    private float _lift;
    private HoverText _hover;
    private string _shown;
    private float _baseY;
    private float _nextNear;
    private bool _autoOpened;

    // one material shared by all the slabs (stone tints are cached materials of their own)
    private static Material _slabMat;
    private static readonly Dictionary<int, Material> _tint = new Dictionary<int, Material>();
    private static readonly Dictionary<int, Material> _glow = new Dictionary<int, Material>();
    private static bool _told;

    // ---- RPC-free interaction ------------------------------------------------
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Holding the key does nothing, and nobody but the local player can toggle the door.
        if (hold || user != Player.m_localPlayer) return false;
        _open = !_open;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // ---- slide -----------------------------------------------------------------
    private void Update()
    {
        if (_slab == null) return;

        // standing next to a shut one opens it; once an auto-opened door is shut, it waits a while before opening by itself again
        if (!_open && _t <= 0.01f && Time.time >= _nextNear)
        {
            _nextNear = Time.time + 0.3f;
            Player p = Player.m_localPlayer;
            if (p != null)
            {
                Vector3 d = p.transform.position - transform.position;
                if (Mathf.Abs(d.y) < 6f
                    && new Vector2(d.x, d.z).sqrMagnitude < 10.240001f)
                {
                    _open = true;
                    _autoOpened = true;
                }
            }
        }
        // When a door that opened itself gets shut, the next check is pushed 8 s ahead. Otherwise
        // a player standing beside it would reopen it on the next 0.3 s poll and could never close
        // it.
        if (_autoOpened && !_open)
        {
            _autoOpened = false;
            _nextNear = Time.time + 8f;
        }

        float target = _open ? 1f : 0f;
        // This block runs only while _t is moving. A door that has never moved keeps the colliders
        // it was built with, which are enabled.
        if (!Mathf.Approximately(_t, target))
        {
            // The slide moves at 0.8 per second, so a full open or close takes 1.25 s.
            _t = Mathf.MoveTowards(_t, target, Time.deltaTime * 0.8f);
            Vector3 p0 = _slab.localPosition;
            // Lift is height + 0.3, so the slab rises clear of its own height. For r = 1.5 that is
            // 3.5 + 0.3 = 3.8 m.
            _slab.localPosition = new Vector3(p0.x, _baseY + _lift * Mathf.SmoothStep(0f, 1f, _t), p0.z);
            // Colliders switch off only once _t reaches 0.85. SmoothStep(0.85) is about 0.94, so
            // the slab is about 94% raised before anyone can walk under it. They come back once it
            // is fully open and clear overhead, so the slab can still be used to close the door.
            bool solid = _t < 0.85f || _t >= 1f;
            if (_cols != null)
                foreach (Collider c in _cols)
                    if (c != null && c.enabled != solid) c.enabled = solid;
        }

        if (_hover == null)
            _hover = GetComponent<HoverText>() ?? gameObject.AddComponent<HoverText>();
        string text = _title + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (_open ? "Close" : "Open");
        // The hover text is assigned only when it changes, not every frame.
        if (text != _shown) { _shown = text; _hover.m_text = text; }
    }

    // ---- build -----------------------------------------------------------------
    /// <summary>The slab door: a slab on the building layer whose collider slides up
    /// into the lintel. It's solid until it's most of the way open, so you can't run
    /// under it.</summary>
    internal static GameObject Build(CaveDoorSpec spec, bool hasBiome, Heightmap.Biome biome, Transform parent,
        ScaryCaveDungeonInstance inst)
    {
        if (spec.Arch) return BuildArch(spec, parent, inst);

        // The radius is never below 1.5. At r = 1.5 the slab is 3.9 m wide and 3.5 m tall.
        float r = Mathf.Max(1.5f, spec.Radius);
        float width = r * 2f + 0.9f;
        float height = r * 2f + 0.5f;        // a little taller than the hole
        GameObject go = new GameObject("EternalCaveDoor");
        go.transform.SetParent(parent, false);
        go.transform.position = spec.Pos;
        go.transform.rotation = Quaternion.Euler(0f, spec.OutYaw, 0f);

        int pieceLayer = LayerMask.NameToLayer("piece");
        GameObject slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
        slab.name = "Slab";
        slab.transform.SetParent(go.transform, false);
        slab.transform.localScale = new Vector3(width, height, 0.6f);
        // The cube is centred on its origin, so this puts its bottom 0.15 m below the root.
        float baseY = height * 0.5f - 0.15f;                    // sunk the tiniest bit into the floor
        slab.transform.localPosition = new Vector3(0f, baseY, 0f);
        // the building stone — the same rock the portal churches are — and no shadow
        MeshRenderer mr = slab.GetComponent<MeshRenderer>();
        if (mr != null)
        {
            Material m = SlabMaterial();
            if (m != null) mr.sharedMaterial = m;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        // NameToLayer returns -1 when the layer is missing, and in that case the slab keeps the
        // default layer.
        if (pieceLayer >= 0) slab.layer = pieceLayer;

        // the surround: a lintel on two jambs around the slab, so it reads as a
        // proper stone doorway and the slab recedes into it as it opens
        try { Dress(slab.transform, go.transform, width, height, 0.6f, baseY, r); }
        catch (Exception ex) { BrareViaPlugin.Log.LogWarning("Cave door stonework failed: " + ex.Message); }

        CaveDoor cd = go.AddComponent<CaveDoor>();
        cd._slab = slab.transform;
        cd._baseY = baseY;
        cd._lift = height + 0.3f;
        // Only the slab's own colliders are read. The trim under it has had its colliders
        // stripped.
        cd._cols = slab.GetComponents<Collider>();
        cd._title = hasBiome ? "Door to the " + Name(biome) : "Stone door";

        if (hasBiome && CaveSettings.DoorSymbols != null && CaveSettings.DoorSymbols.Value)
        {
            try
            {
                Color c = ColourOf(biome);
                // The front face carries the light and the back face does not, so each door has at
                // most one symbol light.
                Medallion(slab.transform, biome, c, false, height, true);
                Medallion(slab.transform, biome, c, true, height, false);
            }
            catch (Exception ex) { BrareViaPlugin.Log.LogWarning("Cave door symbol failed: " + ex.Message); }
        }

        if (inst != null) inst.Spawned.Add(go);
        return go;
    }

    /// <summary>The arch: the same stones, bent up over the opening. No slab, so no bolts
    /// and nothing to walk into.</summary>
    private static GameObject BuildArch(CaveDoorSpec spec, Transform parent, ScaryCaveDungeonInstance inst)
    {
        float r = Mathf.Max(1.5f, spec.Radius);
        Material stone = TintedStone(new Color(0.62f, 0.58f, 0.54f, 1f));
        Material keystone = TintedStone(new Color(0.80f, 0.76f, 0.70f, 1f));
        // With no stone material the arch is not built, and Build returns null for it.
        if (stone == null) return null;

        GameObject go = new GameObject("EternalCaveArch");
        go.transform.SetParent(parent, false);
        go.transform.position = spec.Pos;
        go.transform.rotation = Quaternion.Euler(0f, spec.OutYaw, 0f);

        float lift = r + 0.275f;
        const int stones = 10;
        for (int i = 0; i < stones; i++)
        {
            // i = 0 gives 9 degrees and i = 9 gives 171 degrees. The arch centre sits at height r,
            // with a radius of r + 0.275.
            float a = (i + 0.5f) / stones * Mathf.PI;       // 0..pi: from one leg over the apex to the other
            Vector3 pos = new Vector3(Mathf.Cos(a) * lift, r + Mathf.Sin(a) * lift, 0f);
            // Each stone's width is one tenth of the half-circle's arc length plus 12%, so
            // neighbouring stones overlap with no gaps.
            GameObject st = Block(go.transform, pos, new Vector3(Mathf.PI * lift / stones * 1.12f, 0.55f, 0.9f),
                (i == stones / 2 - 0f || i == stones / 2 - 1) ? stone : stone);
            st.transform.localRotation = Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg + 90f);   // radial, like real voussoirs
        }
        // The keystone sits 0.05 m above the apex radius, on top of the two crown stones.
        Block(go.transform, new Vector3(0f, r + lift + 0.05f, 0f), new Vector3(0.75f, 0.8f, 1.05f), keystone ?? stone);
        // the uprights into the ground, so it reads as planted there
        Block(go.transform, new Vector3(-lift, r * 0.5f, 0f), new Vector3(0.55f, r + 0.1f, 0.9f), stone);
        Block(go.transform, new Vector3(lift, r * 0.5f, 0f), new Vector3(0.55f, r + 0.1f, 0.9f), stone);

        if (inst != null) inst.Spawned.Add(go);
        return go;
    }

    /// <summary>A doorway around a slab: two jambs and a lintel, and on each face of the
    /// slab a stone frame, a dark inset panel and iron studs at the frame's corners.</summary>
    private static void Dress(Transform slab, Transform root, float w, float h, float thick, float baseY, float r)
    {
        Material stone = TintedStone(new Color(0.74f, 0.70f, 0.66f, 1f));   // the church rock, lifted a touch
        Material dark = TintedStone(new Color(0.42f, 0.40f, 0.38f, 1f));
        Material iron = TintedStone(new Color(0.16f, 0.15f, 0.15f, 1f));
        // Without stone nothing is dressed at all; the darker tints are only used alongside it.
        if (stone == null) return;

        // With a 0.6 slab the surround is 1.05 deep, standing 0.225 proud of each face.
        float depth = thick + 0.45f;                    // proud of the slab all round
        // jambs
        Block(root, new Vector3(-(r + 0.2f), baseY, 0f), new Vector3(0.5f, h, depth), stone);
        Block(root, new Vector3(r + 0.2f, baseY, 0f), new Vector3(0.5f, h, depth), stone);
        // lintel
        Block(root, new Vector3(0f, baseY + h * 0.5f - 0.2f, 0f), new Vector3(2f * r + 1.4f, 0.55f, depth), stone);

        // the trim rides on the slab, with the slab's scale undone
        GameObject work = new GameObject("Stonework");
        work.transform.SetParent(slab, false);
        Vector3 s = slab.localScale;
        // The trim is parented to the slab so it rises with it. The inverse scale lets its sizes
        // be given in metres.
        work.transform.localScale = new Vector3(1f / s.x, 1f / s.y, 1f / s.z);
        work.transform.localPosition = Vector3.zero;
        // For r = 1.5 and h = 3.5, hx is 1.25, top is 1.15, bot is -1.3 and len is 2.45.
        float hx = r - 0.25f;
        float top = h * 0.5f - 0.6f;
        float bot = -h * 0.5f + 0.45f;
        float mid = (top + bot) * 0.5f;
        float len = top - bot;
        for (int side = -1; side <= 1; side += 2)
        {
            // This is 0.05 m outside the slab face. The panel sits at 0.025 m and the studs at
            // 0.12 m, so each layer stays in front of the one below it.
            float z = side * (thick * 0.5f + 0.05f);
            // the frame: a head, a foot and two legs
            Block(work.transform, new Vector3(0f, top, z), new Vector3(2f * hx + 0.3f, 0.30f, 0.1f), stone);
            Block(work.transform, new Vector3(0f, bot, z), new Vector3(2f * hx + 0.3f, 0.30f, 0.1f), stone);
            Block(work.transform, new Vector3(-hx, mid, z), new Vector3(0.3f, len, 0.1f), stone);
            Block(work.transform, new Vector3(hx, mid, z), new Vector3(0.3f, len, 0.1f), stone);
            // the dark panel inside the frame
            float hx2 = hx - 0.3f;             // inside each leg
            float top2 = top - 0.3f;           // inside the head and the foot
            float bot2 = bot + 0.3f;
            float pz = side * (thick * 0.5f + 0.025f);      // on the slab, just behind the frame
            Block(work.transform, new Vector3(0f, (top2 + bot2) * 0.5f, pz), new Vector3(2f * hx2, top2 - bot2, 0.05f), dark);
            if (iron != null)
            {
                // iron studs at the frame's corners
                foreach (float fx in new[] { -hx, hx })
                    foreach (float fy in new[] { top, bot })
                        Stud(work.transform, new Vector3(fx, fy, side * (thick * 0.5f + 0.12f)), 0.34f, iron, side);
            }
        }
    }

    private static GameObject Block(Transform parent, Vector3 pos, Vector3 size, Material m)
    {
        GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
        StripCollider(g);
        g.transform.SetParent(parent, false);
        g.transform.localPosition = pos;
        g.transform.localScale = size;
        MeshRenderer mr = g.GetComponent<MeshRenderer>();
        if (mr != null) { mr.sharedMaterial = m; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; }
        return g;
    }

    private static void Stud(Transform parent, Vector3 pos, float diameter, Material m, int side)
    {
        GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        StripCollider(g);
        g.transform.SetParent(parent, false);
        g.transform.localPosition = pos;
        // Unity's cylinder is 2 units tall along Y, so a scale of 0.07 makes a stud 0.14 m deep.
        g.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);      // the long axis INTO the board
        g.transform.localScale = new Vector3(diameter, 0.07f, diameter);
        MeshRenderer mr = g.GetComponent<MeshRenderer>();
        if (mr != null) { mr.sharedMaterial = m; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; }
    }

    // ---- shared materials (no per-piece material leak) --------------------------
    internal static Material TintedStone(Color c)
    {
        // Each channel is packed as 8 bits into one int, and alpha is ignored. For example, 0.74
        // gives 188. Colours that differ only in alpha or by less than 1/255 share one material.
        int key = ((int)(c.r * 255) << 16) | ((int)(c.g * 255) << 8) | (int)(c.b * 255);
        // The m != null check catches a cached material that has since been destroyed, and
        // rebuilds it.
        if (_tint.TryGetValue(key, out Material m) && m != null) return m;
        Material slab = SlabMaterial();
        if (slab == null) return null;
        // The tint goes on a copy so that the shared slab material keeps its own colour.
        m = new Material(slab) { name = "EternalCaveDoorStone" };
        // Shaders without _Color keep the copied colour.
        if (m.HasProperty("_Color")) m.color = c;
        _tint[key] = m;
        return m;
    }

    /// <summary>The way out from the cave's far side: a plain arch with a glowing disc in
    /// it, and a touch to leave.</summary>
    internal static GameObject BuildExit(Vector3 pos, float faceYaw, Transform parent, ScaryCaveDungeonInstance inst)
    {
        GameObject go = new GameObject("EternalCaveExit");
        go.transform.SetParent(parent, false);
        go.transform.position = pos;
        go.transform.rotation = Quaternion.Euler(0f, faceYaw, 0f);
        int pieceLayer = LayerMask.NameToLayer("piece");

        Material stone = TintedStone(new Color(0.74f, 0.70f, 0.66f, 1f));
        Material dark = TintedStone(new Color(0.42f, 0.40f, 0.38f, 1f));
        if (stone != null)
        {
            // a U of stone to walk through: two legs and a capping lintel
            GameObject l1 = Block(go.transform, new Vector3(-1.6f, 2.1f, 0f), new Vector3(0.8f, 4.2f, 0.9f), stone);
            GameObject l2 = Block(go.transform, new Vector3(1.6f, 2.1f, 0f), new Vector3(0.8f, 4.2f, 0.9f), stone);
            GameObject l3 = Block(go.transform, new Vector3(0f, 4.5f, 0f), new Vector3(4f, 0.8f, 0.9f), stone);
            Block(go.transform, new Vector3(0f, 0.1f, 0f), new Vector3(4f, 0.2f, 1.1f), dark ?? stone);     // plinth

            // Only the legs and lintel are solid. The plinth stays without a collider, so it can
            // be walked over.
            foreach (GameObject piece in new[] { l1, l2, l3 })
            {
                piece.AddComponent<BoxCollider>();
                if (pieceLayer >= 0) piece.layer = pieceLayer;
            }
        }

        // the disc in the arch, and the button (a box over the opening to use)
        Color gold = new Color(0.55f, 0.95f, 0.85f, 1f);
        Material glowMat = GlowMaterial(gold);
        if (glowMat != null) Disc(go.transform, new Vector3(0f, 2.1f, 0f), 2.6f, 0.05f, glowMat);

        GameObject hit = new GameObject("Use");
        hit.transform.SetParent(go.transform, false);
        hit.transform.localPosition = new Vector3(0f, 2.1f, 0f);
        // This box covers the opening. Its Exit component is what gets used when the player
        // presses use inside the arch.
        hit.AddComponent<BoxCollider>().size = new Vector3(2.8f, 4.0f, 0.5f);
        if (pieceLayer >= 0) hit.layer = pieceLayer;
        hit.AddComponent<Exit>().Inst = inst;

        GameObject lgt = new GameObject("Glow");
        lgt.transform.SetParent(go.transform, false);
        lgt.transform.localPosition = new Vector3(0f, 2.2f, 1.6f);
        Light l = lgt.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = gold;
        l.range = 12f;
        l.intensity = 1.4f;
        l.shadows = LightShadows.None;

        if (inst != null) inst.Spawned.Add(go);
        return go;
    }

    /// <summary>The biome's mark on one face of the slab: a dark disc, a ring of twelve
    /// ticks, the biome's glyph and its name, all in the biome's colour.</summary>
    private static void Medallion(Transform slab, Heightmap.Biome biome, Color col, bool back, float h, bool light)
    {
        GameObject root = new GameObject("Symbol");
        root.transform.SetParent(slab, false);
        Vector3 s = slab.localScale;                                    // undo the slab's scale
        root.transform.localScale = new Vector3(1f / s.x, 1f / s.y, 1f / s.z);
        // localPosition is in the slab's scaled units. z 0.55 times the 0.6 slab thickness is 0.33
        // m, just outside the 0.3 m face. y 0.12 times h gives 0.42 m up when h is 3.5.
        root.transform.localPosition = new Vector3(0f, 0.12f, back ? -0.55f : 0.55f);
        root.transform.localRotation = back ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity;
        // h = 3.5 gives 1.4, and the result is clamped to between 1.4 and 2.4 m.
        float wide = Mathf.Clamp(h * 0.40f, 1.4f, 2.4f);

        Material glowM = GlowMaterial(col);
        Material inkM = GlowMaterial(new Color(0.05f, 0.05f, 0.07f, 1f));
        // With no glow shader the symbol is left out entirely. The dark backing falls back to the
        // glow colour.
        if (glowM == null) return;

        // the ground behind the signs: a dark disc
        Disc(root.transform, new Vector3(0f, 0f, -0.02f), wide * 1.0f, 0.03f, inkM ?? glowM);

        // the ring around it: twelve ticks
        for (int i = 0; i < 12; i++)
        {
            // There is a tick every 30 degrees, starting at the top and running clockwise.
            // Rotating by -a points each tick outward.
            float a = i * 30f;
            float rr = wide * 0.46f;
            Vector3 p = new Vector3(Mathf.Sin(a * Mathf.Deg2Rad) * rr, Mathf.Cos(a * Mathf.Deg2Rad) * rr, 0f);
            Bar(root.transform, p, new Vector2(wide * 0.06f, wide * 0.16f), -a, glowM);
        }

        Glyph(root.transform, biome, wide, glowM);

        // and the name, in words, under it
        try { Label(root.transform, Name(biome).ToUpperInvariant(), new Vector3(0f, -wide * 0.62f, 0.03f), col, wide); }
        catch { }

        if (light && CaveSettings.DoorLights != null && CaveSettings.DoorLights.Value)
        {
            GameObject lg = new GameObject("Glow");
            lg.transform.SetParent(root.transform, false);
            lg.transform.localPosition = new Vector3(0f, 0f, 1.4f);
            Light l = lg.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = col;
            l.range = 7f;
            l.intensity = 1.1f;
            l.shadows = LightShadows.None;
        }
    }

    private static void Glyph(Transform t, Heightmap.Biome biome, float s, Material m)
    {
        switch (biome)
        {
            case Heightmap.Biome.Meadows:
                Bar(t, new Vector3(0, -0.05f * s, 0), new Vector2(0.06f * s, 0.55f * s), 0, m);
                Bar(t, new Vector3(-0.13f * s, 0.07f * s, 0), new Vector2(0.10f * s, 0.3f * s), -40f, m);
                Bar(t, new Vector3(0.13f * s, 0.07f * s, 0), new Vector2(0.10f * s, 0.3f * s), 40f, m);
                Disc(t, new Vector3(0, 0.22f * s, 0), 0.14f * s, 0.05f, m);
                break;
            case Heightmap.Biome.BlackForest:   // a tiered tree
                Bar(t, new Vector3(0, -0.26f * s, 0), new Vector2(0.07f * s, 0.14f * s), 0, m);
                Bar(t, new Vector3(0, -0.14f * s, 0), new Vector2(0.52f * s, 0.07f * s), 0, m);
                Bar(t, new Vector3(0, 0.00f * s, 0), new Vector2(0.38f * s, 0.07f * s), 0, m);
                Bar(t, new Vector3(0, 0.14f * s, 0), new Vector2(0.24f * s, 0.07f * s), 0, m);
                Bar(t, new Vector3(0, 0.26f * s, 0), new Vector2(0.09f * s, 0.09f * s), 0, m);
                break;
            case Heightmap.Biome.Swamp:
                for (int i = -1; i <= 1; i++)
                {
                    float y = (i == 0 ? 0.12f : 0.02f) * s;
                    Bar(t, new Vector3(i * 0.20f * s, y, 0), new Vector2(0.07f * s, 0.2f * s), 0, m);
                    Disc(t, new Vector3(i * 0.20f * s, y - 0.14f * s, 0), 0.10f * s, 0.05f, m);
                }
                Bar(t, new Vector3(0, -0.25f * s, 0), new Vector2(0.6f * s, 0.05f * s), 0, m);
                break;
            case Heightmap.Biome.Mountain:      // a peak on a base line
                Bar(t, new Vector3(-0.15f * s, 0.02f * s, 0), new Vector2(0.07f * s, 0.56f * s), -30f, m);
                Bar(t, new Vector3(0.15f * s, 0.02f * s, 0), new Vector2(0.07f * s, 0.56f * s), 30f, m);
                Bar(t, new Vector3(0, -0.26f * s, 0), new Vector2(0.62f * s, 0.06f * s), 0, m);
                break;
            case Heightmap.Biome.Plains:        // a sun
                Disc(t, Vector3.zero, 0.26f * s, 0.05f, m);
                for (int i = 0; i < 8; i++)
                {
                    float a = i * 45f;
                    Vector3 p = new Vector3(Mathf.Sin(a * Mathf.Deg2Rad) * 0.27f * s, Mathf.Cos(a * Mathf.Deg2Rad) * 0.27f * s, 0);
                    Bar(t, p, new Vector2(0.06f * s, 0.13f * s), -a, m);
                }
                break;
            case Heightmap.Biome.Mistlands:     // an eye
                Bar(t, Vector3.zero, new Vector2(0.36f * s, 0.36f * s), 45f, m);
                Disc(t, Vector3.zero, 0.12f * s, 0.07f, GlowMaterial(new Color(0.05f, 0.05f, 0.07f, 1f)) ?? m);
                break;
            case Heightmap.Biome.Ashlands:      // a flame
                Bar(t, new Vector3(0, -0.08f * s, 0), new Vector2(0.30f * s, 0.30f * s), 45f, m);
                Bar(t, new Vector3(0, 0.17f * s, 0), new Vector2(0.16f * s, 0.16f * s), 45f, m);
                break;
            case Heightmap.Biome.DeepNorth:     // a six-armed star
                // Three bars crossing at 60 degrees give six arms.
                for (int i = 0; i < 3; i++) Bar(t, Vector3.zero, new Vector2(0.06f * s, 0.62f * s), i * 60f, m);
                break;
            default:                            // a plain disc
                Disc(t, Vector3.zero, 0.2f * s, 0.05f, m);
                break;
        }
    }

    private static void Bar(Transform parent, Vector3 pos, Vector2 size, float rotZ, Material m)
    {
        GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
        StripCollider(g);
        g.transform.SetParent(parent, false);
        g.transform.localPosition = pos;
        g.transform.localRotation = Quaternion.Euler(0f, 0f, rotZ);
        g.transform.localScale = new Vector3(size.x, size.y, 0.05f);
        MeshRenderer mr = g.GetComponent<MeshRenderer>();
        if (mr != null) { mr.sharedMaterial = m; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; }
    }

    private static void Disc(Transform parent, Vector3 pos, float diameter, float thick, Material m)
    {
        GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        StripCollider(g);
        g.transform.SetParent(parent, false);
        g.transform.localPosition = pos;
        g.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        g.transform.localScale = new Vector3(diameter, thick, diameter);
        MeshRenderer mr = g.GetComponent<MeshRenderer>();
        if (mr != null) { mr.sharedMaterial = m; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; }
    }

    /// <summary>Removes a primitive's collider: the trim is for looks only.</summary>
    internal static void StripCollider(GameObject g)
    {
        Collider c = g.GetComponent<Collider>();
        // DestroyImmediate removes the collider now rather than at the end of the frame. Nothing
        // can touch the trim even for one frame, and the exit's added BoxCollider is the only
        // collider on its piece.
        if (c != null) UnityEngine.Object.DestroyImmediate(c);
    }

    /// <summary>The biome's name, in words, over a door.</summary>
    private static void Label(Transform parent, string text, Vector3 pos, Color col, float scale)
    {
        GameObject go = new GameObject("Name");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);    // the same way the rest of the door reads
        TextMesh tm = go.AddComponent<TextMesh>();
        tm.font = VikingStyle.Font();
        tm.text = text;
        tm.fontSize = 64;
        tm.characterSize = 0.035f * scale;
        tm.anchor = TextAnchor.MiddleCenter;
        tm.alignment = TextAlignment.Center;
        tm.color = col;
        MeshRenderer mr = go.GetComponent<MeshRenderer>();
        if (mr != null && tm.font != null)
        {
            mr.sharedMaterial = tm.font.material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        // the name never draws through a wall: it hides whenever something solid stands
        // between the camera and it, when the camera is behind it, or when it's too far off
        if (mr != null) go.AddComponent<DoorLabelOcclusion>().Init(mr);
    }

    private static Material SlabMaterial()
    {
        if (_slabMat != null) return _slabMat;
        // the building stone the portal churches are made of — found live on a church piece,
        // copied and given a grey stone tint
        try
        {
            Material m = EndlessPortal.RockMaterial(ZNetScene.instance);
            if (m != null)
            {
                _slabMat = new Material(m) { name = "EternalCaveDoorSlab" };
                if (_slabMat.HasProperty("_Color")) _slabMat.color = new Color(0.62f, 0.58f, 0.55f, 1f);
                return _slabMat;
            }
        }
        catch { }
        Shader s = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
        // A fallback is cached too, so once it is in use the church rock is never tried again.
        // Only a complete failure (null) is retried on the next call.
        _slabMat = s != null
            ? new Material(s) { color = new Color(0.28f, 0.26f, 0.25f, 1f), name = "EternalCaveDoorSlabFallback" }
            : null;
        return _slabMat;
    }

    /// <summary>The symbols are flat and glow in the biome's own colour. An unlit colour
    /// shader needs no lighting setup at all, and none of these pieces ever have a shadow.</summary>
    internal static Material GlowMaterial(Color c)
    {
        int key = ((int)(c.r * 255) << 16) | ((int)(c.g * 255) << 8) | (int)(c.b * 255);
        if (_glow.TryGetValue(key, out Material m) && m != null) return m;
        // The shaders are tried in this order, and the first one found is used.
        Shader s = Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default")
            ?? Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Standard");
        if (s == null)
        {
            // This warns once per session, not once per colour.
            if (!_told) { _told = true; BrareViaPlugin.Log.LogWarning("Cave door: no simple shader found; the biome symbols are left out."); }
            return null;
        }
        m = new Material(s) { name = "EternalCaveDoorGlow", color = c };
        _glow[key] = m;
        return m;
    }

    // ---- what each place is ------------------------------------------------------
    internal static string Name(Heightmap.Biome b)
    {
        switch (b)
        {
            case Heightmap.Biome.Meadows: return "Meadows";
            case Heightmap.Biome.BlackForest: return "Black Forest";
            case Heightmap.Biome.Swamp: return "Swamp";
            case Heightmap.Biome.Mountain: return "Mountain";
            case Heightmap.Biome.Plains: return "Plains";
            case Heightmap.Biome.Mistlands: return "Mistlands";
            case Heightmap.Biome.Ashlands: return "Ashlands";
            case Heightmap.Biome.DeepNorth: return "Deep North";
            // A biome not listed here shows its enum name.
            default: return b.ToString();
        }
    }

    internal static Color ColourOf(Heightmap.Biome b)
    {
        switch (b)
        {
            case Heightmap.Biome.Meadows: return new Color(0.55f, 0.85f, 0.35f, 1f);
            case Heightmap.Biome.BlackForest: return new Color(0.20f, 0.65f, 0.30f, 1f);
            case Heightmap.Biome.Swamp: return new Color(0.62f, 0.38f, 0.85f, 1f);
            case Heightmap.Biome.Mountain: return new Color(0.50f, 0.75f, 1.00f, 1f);
            case Heightmap.Biome.Plains: return new Color(1.00f, 0.85f, 0.30f, 1f);
            case Heightmap.Biome.Mistlands: return new Color(0.55f, 0.95f, 0.90f, 1f);
            case Heightmap.Biome.Ashlands: return new Color(1.00f, 0.40f, 0.15f, 1f);
            case Heightmap.Biome.DeepNorth: return new Color(0.80f, 0.90f, 1.00f, 1f);
            default: return new Color(0.80f, 0.80f, 0.80f, 1f);
        }
    }

    // ---- the way out -------------------------------------------------------------
    internal sealed class Exit : MonoBehaviour, Interactable
    {
        internal ScaryCaveDungeonInstance Inst;
        private HoverText _hover;
        private float _lockUntil;   // one use per few seconds

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player p = user as Player;
            // Holding the key does nothing, and only the local player can use the exit. After a
            // use, the exit stays locked for 6 s.
            if (hold || p == null || p != Player.m_localPlayer || Time.time < _lockUntil) return false;
            if (Inst == null || !Inst.HasReturn)
            {
                p.Message(MessageHud.MessageType.Center, "The way out is sealed.");
                // A sealed exit still counts as used so the message shows. It is not locked, so it
                // can be tried again at once.
                return true;
            }
            // The lock is set before teleporting, so repeated presses during the jump are ignored.
            _lockUntil = Time.time + 6f;
            p.Message(MessageHud.MessageType.Center, "You climb out of the cave.");
            p.TeleportTo(Inst.ReturnPos, p.transform.rotation, true);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        private void Update()
        {
            if (_hover == null)
            {
                _hover = GetComponent<HoverText>() ?? gameObject.AddComponent<HoverText>();
                // This text never changes, so it is set only once.
                _hover.m_text = "Way out\n" + "[<color=yellow><b>$KEY_Use</b></color>] Leave the cave";
            }
        }
    }

    // hides the biome name whenever something solid is in the way between the camera and it
    private sealed class DoorLabelOcclusion : MonoBehaviour
    {
        private Renderer _r;
        private float _next;

        // the layer mask, built once and shared
        private static int _mask = -1;
        private const float MaxDist = 30f;

        internal void Init(Renderer r)
        {
            _r = r;
            // The name starts hidden so it never shows through a wall before the first check.
            r.enabled = false;      // hidden until the first check
        }

        private void LateUpdate()
        {
            if (_r == null) return;
            // re-checked ten times a second
            if (Time.unscaledTime < _next) return;
            // Unscaled time keeps the check running when the game's time scale changes.
            _next = Time.unscaledTime + 0.1f;
            bool show = false;
            try
            {
                Camera c = Camera.main;
                if (c != null)
                {
                    // The mask is built once and shared by every label.
                    if (_mask < 0)
                        _mask = LayerMask.GetMask(new[] { "Default", "static_solid", "terrain", "piece", "Default_small", "piece_nonsolid" });
                    Vector3 eye = c.transform.position;
                    Vector3 at = transform.position;
                    Vector3 to = at - eye;
                    float dist = to.magnitude;
                    // shown only within range, from the side the name faces, with nothing
                    // solid on the line from the eye to just short of the name
                    bool facing = Vector3.Dot(transform.forward, to) > 0f;
                    if (dist < MaxDist && facing)
                        show = !Physics.Linecast(eye, at - to / Mathf.Max(dist, 0.01f) * 0.15f, _mask, QueryTriggerInteraction.Ignore);
                }
            }
            catch { show = false; }     // can't tell: hidden, the safe answer is the wall
            if (_r.enabled != show) _r.enabled = show;
        }
    }
}
