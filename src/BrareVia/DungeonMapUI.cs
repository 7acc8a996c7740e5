/*
 * Update polls once a second which DungeonCache entry matches the cave around the player. A new
 * entry resets the trail and the zoom, while the explored set lives on in the entry itself. Every
 * frame, Update also marks rooms explored by their distance to the player, grows the trail, and
 * handles the toggle key, Escape and the wheel. OnGUI picks the panel, span and centre for the
 * small map or the overlay. It then draws the rooms, doors, trail, creatures and the player
 * through ToScreen, Clip, Dot and Box. LargeOpen is static and shared, and Close only clears it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrareVia
{
    // DungeonMapUI -- the map of an Eternal cave dungeon, drawn from the rooms DungeonCache
    // keeps for the cave you are in. Rooms show once you come within ExploreRadius of them
    // (RevealAll: all at once), with the doors, a fading trail of where you walked and the
    // creatures near you. A small map sits bottom right, ViewMeters across round you; ToggleKey
    // switches to a big overlay (north up, the wheel zooms, Esc or the key closes it). Off with
    // [DungeonMap] Enabled, or WithPathOfValheiman = PathOfValheiman while that mod is there.
    internal sealed class DungeonMapUI : MonoBehaviour
    {
        /// <summary>One room as the map draws it: its floor rectangle in world x/z.</summary>
        internal sealed class CachedRoom
        {
            public int Id;
            public Vector3 Center;
            /// <summary>
            /// Half sizes: a room spans Center ± Extents on x and z.
            /// </summary>
            public Vector3 Extents;
            /// <summary>
            /// The room's colour follows these flags in order: entrance, then boss, then corridor,
            /// then plain room.
            /// </summary>
            public bool Entrance;
            public bool Boss;
            public bool Corridor;
            /// <summary>Door points in x/z (y holds world z).</summary>
            public Vector2[] Doors;
        }

        internal static bool LargeOpen { get; private set; }
        /// <summary>The big overlay is the map that takes the wheel.</summary>
        internal static bool OverlayOpen => LargeOpen;

        private DungeonCache.Entry _entry;
        private readonly List<Vector3> _trail = new List<Vector3>();
        /// <summary>
        /// The zoom stays between 1 and 8 and applies only to the overlay.
        /// </summary>
        private float _zoom = 1f;
        private float _nextLook;

        private static bool Wanted =>
            BrareViaPlugin.MapEnabled != null && BrareViaPlugin.MapEnabled.Value
            && !(PovBridge.Present && BrareViaPlugin.MapWithPov != null && BrareViaPlugin.MapWithPov.Value == "PathOfValheiman");

        private void Update()
        {
            Player p = Player.m_localPlayer;
            // Leaving the world or switching the map off drops the entry; it is looked up again at
            // the next one-second check.
            if (!Wanted || p == null) { Close(); _entry = null; return; }
            Vector3 me = p.transform.position;
            if (Time.time >= _nextLook)
            {
                _nextLook = Time.time + 1f;
                DungeonCache.Entry now = null;
                if (ScaryCaveSkyDungeon.TryCaveAt(me, out ScaryCaveDungeonInstance cave) && cave != null) DungeonCache.TryGet(cave.SiteOrigin, out now);
                // Entries are compared by reference. Returning to the same entry keeps its trail,
                // and a different one starts fresh.
                if (now != _entry) { _entry = now; _trail.Clear(); _zoom = 1f; }
            }
            if (_entry == null) { Close(); return; }

            float reach = BrareViaPlugin.MapExploreRadius != null ? BrareViaPlugin.MapExploreRadius.Value : 14f;
            foreach (CachedRoom r in _entry.Rooms)
            {
                // dx and dz give the distance from the player to the room's rectangle, which is 0
                // inside it. With reach 14, a room centred at x 0 with extent 5 and the player at
                // x 17, dz 0: dx is 12, so the room counts as explored.
                float dx = Mathf.Max(0f, Mathf.Abs(me.x - r.Center.x) - r.Extents.x);
                float dz = Mathf.Max(0f, Mathf.Abs(me.z - r.Center.z) - r.Extents.z);
                if (dx * dx + dz * dz <= reach * reach) _entry.Explored.Add(r.Id);
            }
            // A point is added only after moving more than 2 m (squared, 4) from the last one, and
            // the oldest points are dropped beyond the length limit (default 80).
            if (BrareViaPlugin.MapTrail != null && BrareViaPlugin.MapTrail.Value && (_trail.Count == 0 || (_trail[_trail.Count - 1] - me).sqrMagnitude > 4f))
            {
                _trail.Add(me);
                int keep = BrareViaPlugin.MapTrailLength != null ? BrareViaPlugin.MapTrailLength.Value : 80;
                while (_trail.Count > keep) _trail.RemoveAt(0);
            }

            // Exploring and the trail are updated even while typing; only the keys are ignored
            // then.
            if (ModalInput.Typing) return;
            if (BrareViaPlugin.MapKey != null && Input.GetKeyDown(BrareViaPlugin.MapKey.Value)) { LargeOpen = !LargeOpen; _zoom = 1f; }
            else if (LargeOpen && Input.GetKeyDown(KeyCode.Escape)) { Close(); MapEscGuard.EscUsedFrame = Time.frameCount; }
            // Each wheel step multiplies or divides the zoom by 1.2. Three steps in give about
            // 1.73.
            if (LargeOpen && Input.mouseScrollDelta.y != 0f) _zoom = Mathf.Clamp(_zoom * (Input.mouseScrollDelta.y > 0f ? 1.2f : 1f / 1.2f), 1f, 8f);
        }

        private static void Close() { LargeOpen = false; }

        private void OnGUI()
        {
            Player p = Player.m_localPlayer;
            if (_entry == null || p == null || !Wanted) return;
            Rect panel;
            float opacity, span;
            Vector2 centre;
            Vector3 me = p.transform.position;
            if (LargeOpen)
            {
                // The margin is a fraction of the screen height and is applied on all four sides.
                // At 1080 px and 0.1 it is 108 px.
                float m = Screen.height * (BrareViaPlugin.MapOverlayMargin != null ? BrareViaPlugin.MapOverlayMargin.Value : 0.1f);
                panel = new Rect(m, m, Screen.width - 2f * m, Screen.height - 2f * m);
                opacity = BrareViaPlugin.MapOverlayOpacity != null ? BrareViaPlugin.MapOverlayOpacity.Value : 0.85f;
                float wanted = BrareViaPlugin.MapLargeViewMeters != null ? BrareViaPlugin.MapLargeViewMeters.Value : 0f;
                // A LargeViewMeters of 0 means the whole dungeon. Zoom divides the span, so a 200
                // m dungeon at zoom 2 shows 100 m.
                span = (wanted > 0f ? wanted : _entry.Size) / _zoom;
                // The overlay is centred on the dungeon only at zoom 1 with the whole-dungeon
                // span; otherwise it follows the player.
                centre = _zoom > 1f || wanted > 0f ? new Vector2(me.x, me.z) : new Vector2(_entry.MinX + _entry.Size * 0.5f, _entry.MinZ + _entry.Size * 0.5f);
            }
            else
            {
                float size = BrareViaPlugin.MapSmallSize != null ? BrareViaPlugin.MapSmallSize.Value : 210f;
                float lift = BrareViaPlugin.MapBottomLift != null ? BrareViaPlugin.MapBottomLift.Value : 0.18f;
                // The panel sits 12 px from the right edge, with its bottom raised by lift times
                // the screen height. At 1080 px, 0.18 and 210 px, its top is at 675.6.
                panel = new Rect(Screen.width - size - 12f, Screen.height * (1f - lift) - size, size, size);
                opacity = BrareViaPlugin.MapOpacity != null ? BrareViaPlugin.MapOpacity.Value : 0.92f;
                float wanted = BrareViaPlugin.MapViewMeters != null ? BrareViaPlugin.MapViewMeters.Value : 55f;
                span = wanted > 0f ? wanted : _entry.Size;
                centre = wanted > 0f ? new Vector2(me.x, me.z) : new Vector2(_entry.MinX + _entry.Size * 0.5f, _entry.MinZ + _entry.Size * 0.5f);
            }
            // Pixels per metre, measured over the panel's shorter side; the Max guards against a
            // zero span. A 210 px panel showing 55 m gives about 3.8.
            float scale = Mathf.Min(panel.width, panel.height) / Mathf.Max(1f, span);
            // Box changes GUI.color, so the colour is restored before the label is drawn.
            Color keep = GUI.color;
            Box(panel, new Color(0f, 0f, 0f, 0.6f * opacity));
            bool all = BrareViaPlugin.MapRevealAll != null && BrareViaPlugin.MapRevealAll.Value;
            foreach (CachedRoom r in _entry.Rooms)
            {
                if (!all && !_entry.Explored.Contains(r.Id)) continue;
                Color c = r.Entrance ? new Color(0.4f, 0.85f, 0.4f) : r.Boss ? new Color(0.85f, 0.25f, 0.2f) : r.Corridor ? new Color(0.45f, 0.45f, 0.45f) : new Color(0.65f, 0.65f, 0.6f);
                c.a = opacity;
                // North is up, so the top-left corner of a room is its min x and max z.
                Vector2 a = ToScreen(new Vector2(r.Center.x - r.Extents.x, r.Center.z + r.Extents.z), centre, scale, panel);
                Box(Clip(new Rect(a.x, a.y, r.Extents.x * 2f * scale, r.Extents.z * 2f * scale), panel), c);
                if (r.Doors != null)
                    foreach (Vector2 d in r.Doors) Dot(ToScreen(d, centre, scale, panel), 4f, new Color(0.95f, 0.8f, 0.3f, opacity), panel);
            }
            for (int i = 0; i < _trail.Count; i++)
                Dot(ToScreen(new Vector2(_trail[i].x, _trail[i].z), centre, scale, panel), 3f, new Color(0.5f, 0.8f, 1f, opacity * (i + 1) / _trail.Count), panel);
            if (BrareViaPlugin.MapShowCreatures == null || BrareViaPlugin.MapShowCreatures.Value)
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c is Player || c.IsDead()) continue;
                    Vector3 at = c.transform.position;
                    // Creatures are kept only if they lie inside the dungeon's square bounds;
                    // whether their room has been explored is not checked.
                    if (at.x < _entry.MinX || at.x > _entry.MinX + _entry.Size || at.z < _entry.MinZ || at.z > _entry.MinZ + _entry.Size) continue;
                    Dot(ToScreen(new Vector2(at.x, at.z), centre, scale, panel), 5f, new Color(1f, 0.3f, 0.25f, opacity), panel);
                }
            Dot(ToScreen(new Vector2(me.x, me.z), centre, scale, panel), 7f, new Color(1f, 1f, 1f, opacity), panel);
            GUI.color = keep;
            GUI.Label(new Rect(panel.x + 6f, panel.y + 4f, panel.width - 12f, 22f),
                "Dungeon map (" + (BrareViaPlugin.MapKey != null ? BrareViaPlugin.MapKey.Value.ToString() : "N") + (LargeOpen ? " closes" : " for the big map") + ")");
        }

        // North (+z) is up: world x/z to a point in the panel.
        private static Vector2 ToScreen(Vector2 world, Vector2 centre, float scale, Rect panel)
        {
            // GUI y grows downward, so world z is subtracted. A point 10 m north of the centre at
            // scale 4 lands 40 px above the panel's centre.
            return new Vector2(panel.center.x + (world.x - centre.x) * scale, panel.center.y - (world.y - centre.y) * scale);
        }

        private static Rect Clip(Rect r, Rect panel)
        {
            float x0 = Mathf.Max(r.xMin, panel.xMin), y0 = Mathf.Max(r.yMin, panel.yMin);
            float x1 = Mathf.Min(r.xMax, panel.xMax), y1 = Mathf.Min(r.yMax, panel.yMax);
            // When the rectangles do not overlap, an empty rect comes back, which Box then skips.
            return x1 > x0 && y1 > y0 ? new Rect(x0, y0, x1 - x0, y1 - y0) : new Rect(0f, 0f, 0f, 0f);
        }

        private static void Dot(Vector2 at, float size, Color c, Rect panel)
        {
            // Only the centre must lie inside the panel, so a dot at the edge can overhang by half
            // its size.
            if (!panel.Contains(at)) return;
            Box(new Rect(at.x - size * 0.5f, at.y - size * 0.5f, size, size), c);
        }

        private static void Box(Rect r, Color c)
        {
            if (r.width <= 0f || r.height <= 0f) return;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
        }
    }
}
