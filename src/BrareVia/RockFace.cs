using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrareVia
{
    // RockFace -- the rock cliff round Thor's Stone of Sveigoir ([Thor] StoneRockFace): a mesh
    // fitted to the ground, not an edit of the terrain. Its front runs across the Stone along
    // the crown line, leaves the doorway open under a lintel, and its top runs back into the
    // hillside that ThorHill raises. Heights come from Height, which ThorHill shares, so the
    // hill meets the top of the cliff. Built on every peer, the same for each from the Stone's
    // position.
    internal static class RockFace
    {
        private const float Crown = 0.35f, HalfWidth = 23f, Step = 1.5f, Back = 4f, Door = 1.5f, Lintel = 3.2f;

        /// <summary>Cliff height above the ground at column lx (metres along the Stone's x),
        /// highest at the doorway and lower towards the ends; ph is the Stone's own phase.</summary>
        internal static float Height(float lx, float ph)
        {
            float t = Mathf.Clamp01(Mathf.Abs(lx) / HalfWidth);
            float h = Mathf.Lerp(11f, 3f, t * t) + (Mathf.PerlinNoise(lx * 0.18f + ph, ph * 0.5f) - 0.5f) * 2.5f;
            return Mathf.Max(1.5f, h);
        }

        /// <summary>True once the cliff stands; false while the ground under it is not loaded.</summary>
        internal static bool TryBuild(Transform stone, ZNetScene scene)
        {
            if (stone == null) return false;
            if (stone.Find("RockFace") != null) return true;
            try
            {
                int mask = LayerMask.GetMask(new[] { "terrain" });
                float baseY = stone.position.y;
                float ph = Mathf.Abs(stone.position.x * 0.37f + stone.position.z * 0.19f) % 60f + 5f;
                var v = new List<Vector3>();
                var tris = new List<int>();
                int columns = 0;
                for (float lx = -HalfWidth; lx <= HalfWidth + 0.01f; lx += Step)
                {
                    Vector3 wp = stone.TransformPoint(new Vector3(lx, 0f, Crown));
                    if (!Physics.Raycast(new Vector3(wp.x, wp.y + 80f, wp.z), Vector3.down, out RaycastHit hit, 220f, mask)) return false;
                    float ground = hit.point.y - baseY;
                    float top = ground + Height(lx, ph);
                    // Inside the doorway the face starts at the lintel, so the way in stays open.
                    float bottom = Mathf.Abs(lx) < Door ? Mathf.Max(ground, Lintel) : ground - 1f;
                    float jitter = (Mathf.PerlinNoise(lx * 0.4f + ph, 3f) - 0.5f) * 0.8f;
                    // Per column: face bottom, face top, top edge set back and a little lower.
                    v.Add(new Vector3(lx, bottom, Crown + jitter));
                    v.Add(new Vector3(lx, top, Crown + jitter));
                    v.Add(new Vector3(lx, top - 1.5f, Crown - Back));
                    if (columns > 0)
                    {
                        int a = v.Count - 6, b = v.Count - 3;
                        // Front face (towards +z) and top, wound to face out.
                        tris.AddRange(new[] { a, b, b + 1, a, b + 1, a + 1 });
                        tris.AddRange(new[] { a + 1, b + 1, b + 2, a + 1, b + 2, a + 2 });
                    }
                    columns++;
                }
                var mesh = new Mesh { name = "EternalRockFace" };
                mesh.SetVertices(v);
                mesh.SetTriangles(tris, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();

                var go = new GameObject("RockFace");
                go.transform.SetParent(stone, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                Material rock = EndlessPortal.RockMaterial(scene);
                if (rock != null) mr.sharedMaterial = rock;
                go.AddComponent<MeshCollider>().sharedMesh = mesh;
                BrareViaPlugin.Log.LogInfo("Thor: the rock cliff stands round his Stone (" + columns + " columns).");
                return true;
            }
            catch (Exception e)
            {
                BrareViaPlugin.Log.LogWarning("Thor: the rock cliff could not be made: " + e.Message);
                // A failure is not retried forever: the caller counts its tries.
                return false;
            }
        }
    }
}
