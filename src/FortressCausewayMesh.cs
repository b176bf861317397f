/*
 * Builds a raised walkway along a polyline as four meshes keyed by material: stone for the deck,
 * underside and end caps, ivory for wall facings and curbs, brass for an inlay line, and energy
 * for short strips. Build first samples the route into cross-sections. Each section gets a lateral
 * vector and a width, thickness and curb height set by its distance from both ends. Build then
 * joins each consecutive pair of sections into quads, and all geometry is finished before the
 * first pair is yielded.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BazaarGauntlet
{
    /// <summary>Continuous tapered route with shared-edge surfaces and curbs.</summary>
    internal static class FortressCausewayMesh
    {
        /// <summary>
        /// Side points to the right of travel, and at segment joints it is lengthened into a miter.
        /// </summary>
        private struct Section { internal Vector3 Center, Side; internal float HalfWidth, Thickness, Curb, Distance; }
        private sealed class Surface
        {
            private readonly List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
            private readonly List<Vector2> uv = new List<Vector2>();
            private readonly List<int> triangles = new List<int>();
            /// <summary>
            /// Each quad gets four unshared vertices with one flat normal; b and d are swapped when
            /// the winding would face away from outward, so callers may pass the corners in either
            /// rotation.
            /// </summary>
            internal void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outward)
            {
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), outward) < 0f) { Vector3 swap = b; b = d; d = swap; }
                int start = vertices.Count; Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
                // Planar UVs at one tile per 3 units: faces with a mostly vertical normal project
                // x and z, while walls project x+z against height.
                foreach (Vector3 v in new[] { a, b, c, d }) { vertices.Add(v); normals.Add(normal); uv.Add(Mathf.Abs(normal.y) > 0.5f ? new Vector2(v.x / 3f, v.z / 3f) : new Vector2((v.x + v.z) / 3f, v.y / 3f)); }
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            internal Mesh Finish(string name) { Mesh m = new Mesh { name = "Causeway " + name }; m.SetVertices(vertices); m.SetNormals(normals); m.SetUVs(0, uv); m.SetTriangles(triangles, 0); m.RecalculateBounds(); return m; }
        }
        private static float Smooth(float t) { t = Mathf.Clamp01(t); return t * t * (3f - 2f * t); }
        /// <summary>
        /// Horizontal perpendicular to the right, so heading along +z gives +x.
        /// </summary>
        private static Vector3 Side(Vector3 direction) { return Vector3.Cross(Vector3.up, direction).normalized; }
        internal static IEnumerable<(string Material, Mesh Mesh)> Build(Vector3[] route, float width)
        {
            Surface stone = new Surface(), ivory = new Surface(), brass = new Surface(), glow = new Surface();
            List<Section> sections = new List<Section>(); float total = 0f, cursor = 0f;
            for (int i = 1; i < route.Length; i++) total += Vector3.Distance(route[i - 1], route[i]);
            for (int part = 0; part < route.Length - 1; part++)
            {
                // Steps keep samples at most 4 units apart, so a 10-unit segment gets 3; later
                // segments skip step 0 because it repeats the shared joint.
                Vector3 start = route[part], end = route[part + 1]; float span = Vector3.Distance(start, end); int steps = Mathf.CeilToInt(span / 4f);
                for (int step = part == 0 ? 0 : 1; step <= steps; step++)
                {
                    float t = (float)step / steps, distance = cursor + span * t, left = total - distance; Vector3 turn = Side(end - start);
                    // At a joint the side is averaged with the next segment's side and divided by
                    // its cosine to the current side, so the edges keep their full width; a
                    // 90-degree turn scales by 1.41, and the 0.6 floor caps sharp turns near 1.67.
                    if (step == steps && part < route.Length - 2) { Vector3 next = Side(route[part + 2] - end), blend = (turn + next).normalized; turn = blend / Mathf.Max(0.6f, Vector3.Dot(blend, turn)); }
                    // Half-width flares by up to 2 over the last 12 units (6 units left adds 1);
                    // thickness rises from 0.025 to 0.825 within 8 units of either end; curbs grow
                    // over the first 10 units and are gone in the last 16.
                    sections.Add(new Section { Center = Vector3.Lerp(start, end, t), Side = turn, Distance = distance, HalfWidth = width * .5f + 2f * Smooth(1f - left / 12f), Thickness = .025f + .8f * Smooth(Mathf.Min(distance, left) / 8f), Curb = .2f * Smooth(Mathf.Min(distance / 10f, (left - 16f) / 12f)) });
                }
                cursor += span;
            }
            for (int i = 1; i < sections.Count; i++)
            {
                Section a = sections[i - 1], b = sections[i]; Vector3 al = a.Center - a.Side * a.HalfWidth, ar = a.Center + a.Side * a.HalfWidth, bl = b.Center - b.Side * b.HalfWidth, br = b.Center + b.Side * b.HalfWidth;
                // Underside corners sit 0.35 inward and Thickness lower, which bevels the side
                // walls.
                Vector3 alb = al + a.Side * .35f - Vector3.up * a.Thickness, arb = ar - a.Side * .35f - Vector3.up * a.Thickness, blb = bl + b.Side * .35f - Vector3.up * b.Thickness, brb = br - b.Side * .35f - Vector3.up * b.Thickness;
                stone.Quad(al, ar, br, bl, Vector3.up); stone.Quad(arb, alb, blb, brb, Vector3.down);
                foreach (float sign in new[] { -1f, 1f })
                {
                    Vector3 low = sign < 0f ? al : ar, high = sign < 0f ? bl : br, lowBottom = sign < 0f ? alb : arb, highBottom = sign < 0f ? blb : brb;
                    // The ivory copy sits 0.01 outside the stone wall so the two faces do not
                    // share a plane.
                    Vector3 outward = (a.Side + b.Side).normalized * sign; stone.Quad(low, high, highBottom, lowBottom, outward);
                    ivory.Quad(low + outward * .01f, high + outward * .01f, highBottom + outward * .01f, lowBottom + outward * .01f, outward);
                    Vector3 lowTop = a.Center + a.Side * sign * (a.HalfWidth - .55f), highTop = b.Center + b.Side * sign * (b.HalfWidth - .55f);
                    // Curbs run 0.55 inside each edge and are skipped only when both ends are
                    // flat, so the ramp up from zero height is still built.
                    if (a.Curb > .001f || b.Curb > .001f)
                    {
                        Vector3 lowRaised = lowTop + Vector3.up * a.Curb, highRaised = highTop + Vector3.up * b.Curb;
                        ivory.Quad(lowRaised - a.Side * .18f, lowRaised + a.Side * .18f, highRaised + b.Side * .18f, highRaised - b.Side * .18f, Vector3.up);
                        ivory.Quad(lowTop, highTop, highRaised, lowRaised, -outward);
                    }
                    Vector3 loadLow = lowTop - a.Side * sign * .75f + Vector3.up * .018f, loadHigh = highTop - b.Side * sign * .75f + Vector3.up * .018f;
                    brass.Quad(loadLow - a.Side * .07f, loadLow + a.Side * .07f, loadHigh + b.Side * .07f, loadHigh - b.Side * .07f, Vector3.up);
                    // Energy strips measure 1 by 0.16 and go on every third pair, only more than
                    // 10 units from the start and 18 from the end.
                    if (i % 3 == 0 && b.Distance < total - 18f && a.Distance > 10f)
                    {
                        Vector3 center = Vector3.Lerp(lowTop, highTop, .5f) + Vector3.up * .025f, direction = (b.Center - a.Center).normalized * .5f, crossAxis = outward * .08f;
                        glow.Quad(center - direction - crossAxis, center - direction + crossAxis, center + direction + crossAxis, center + direction - crossAxis, Vector3.up);
                    }
                }
                // End caps close the first and last cross-sections.
                if (i == 1) stone.Quad(ar, al, alb, arb, (a.Center - b.Center).normalized);
                if (i == sections.Count - 1) stone.Quad(bl, br, brb, blb, (b.Center - a.Center).normalized);
            }
            // A route of fewer than two points gives no sections and yields four empty meshes.
            yield return ("stone", stone.Finish("stone")); yield return ("ivory", ivory.Finish("ivory")); yield return ("brass", brass.Finish("brass")); yield return ("energy", glow.Finish("energy"));
        }
    }
}
