// One raised causeway from the lower landing up to the castle, with its own
// ground navigation nodes linked into the map's graph.
namespace BazaarGauntlet;

using System;
using System.Collections.Generic;
using System.Linq;
using HG;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

/// <summary>
/// Fortress component that owns the causeway geometry and, on the server only, a patched ground
/// node graph. Destroying it puts back the original graph and removes the geometry.
/// </summary>
internal sealed class FortressApproach : MonoBehaviour
{
    /// <summary>
    /// Causeway centreline in fortress-local space; Build places it at the fortress centre and
    /// rotates it by the fortress yaw. The first two points lie 20 m below the rest, so the second
    /// segment is the climb from the lower landing.
    /// </summary>
    internal static readonly Vector3[] Route =
    {
        new(82f, -20f, -70f), new(65f, -20f, -67f),
        new(-14f, 0f, -58f), new(-21.416f, 0f, -56.825f), new(-28.107f, 0f, -53.416f),
        new(-33.416f, 0f, -48.107f), new(-36.825f, 0f, -41.416f), new(-38f, 0f, -34f),
        new(-38f, 0f, -26.8f)
    };
    /// <summary>
    /// Full deck width passed to the mesh builder. The three navigation lanes span only 10 m of it.
    /// </summary>
    internal const float Width = 26f;
    private GameObject root;
    private NodeGraph graph;
    /// <summary>
    /// Graph arrays captured before patching. RestoreGraph writes them back, and they stay null on
    /// clients.
    /// </summary>
    private NodeGraph.Node[] originalNodes;
    private NodeGraph.Link[] originalLinks;
    /// <summary>
    /// Marks the one build attempt. It is set even when the build fails or the map is not
    /// ancientloft, so neither case is retried.
    /// </summary>
    private bool attempted;

    /// <summary>
    /// Before the fortress is InCastle, a call only adds the component and leaves the attempt
    /// unmarked, so a later call can still build. Build failures restore the graph and are logged
    /// without rethrowing.
    /// </summary>
    internal static void Ensure(FortressController fortress)
    {
        var approach = fortress.GetComponent<FortressApproach>() ?? fortress.gameObject.AddComponent<FortressApproach>();
        if (approach.attempted || !fortress.InCastle) return;
        approach.attempted = true;
        if (fortress.State.Map != "ancientloft") return;
        try { approach.Build(fortress); }
        catch (Exception error) { approach.RestoreGraph(); GauntletPlugin.Log.LogError("Main causeway unavailable; castle spawning continues. " + error); }
    }

    private void Build(FortressController fortress)
    {
        root = new GameObject("Castle main causeway");
        root.transform.position = fortress.Center;
        root.transform.rotation = Quaternion.Euler(0, fortress.State.Yaw, 0);
        var lifetime = root.AddComponent<FortressMeshLifetime>();
        foreach (var part in FortressCausewayMesh.Build(Route, Width))
        {
            lifetime.Meshes.Add(part.mesh);
            var surface = new GameObject(part.mesh.name, typeof(MeshFilter), typeof(MeshRenderer));
            surface.transform.SetParent(root.transform, false);
            surface.GetComponent<MeshFilter>().sharedMesh = part.mesh;
            if (part.surface == "stone")
            {
                // Only the stone deck is walkable world geometry.
                surface.layer = LayerIndex.world.intVal;
                // The collider shares the render mesh, so the walkable surface matches the drawn
                // deck exactly.
                surface.AddComponent<MeshCollider>().sharedMesh = part.mesh;
            }
            // A failed material lookup leaves this part unrendered, but its collider is already in
            // place and navigation is still built.
            try { surface.GetComponent<MeshRenderer>().sharedMaterial = FortressArchitecture.Surface(part.surface); }
            catch (Exception error) { GauntletPlugin.Log.LogWarning("Causeway material unavailable; collision and navigation remain active. " + error); }
        }
        // Pushes the new collider transforms into physics now, so the Linecast checks in
        // ExtendNavigation already see the deck.
        Physics.SyncTransforms();
        if (NetworkServer.active) ExtendNavigation();
    }

    private void ExtendNavigation()
    {
        graph = SceneInfo.instance.GetNodeGraph(MapNodeGroup.GraphType.Ground);
        originalNodes = NativeAccess.Get<NodeGraph.Node[]>(graph, "nodes");
        originalLinks = NativeAccess.Get<NodeGraph.Link[]>(graph, "links");
        // New nodes and links are appended after the originals. Every original index stays valid,
        // and any index at or above originalNodes.Length is a causeway node.
        var nodes = new List<NodeGraph.Node>(originalNodes);
        var links = new List<NodeGraph.Link>(originalLinks);
        // Collects the node indices of the two end rows: the first row of the first segment and
        // the last row of the last.
        var lower = new List<int>();
        var previous = Array.Empty<int>();
        const float spacing = 4f;
        // Adds one directed link whose maxSlope is the angle above horizontal. The horizontal
        // distance is floored at 0.01 so a vertical link cannot divide by zero. On the climb
        // segment a step rises about 0.95 m over about 3.79 m, which is roughly 14 degrees.
        void Add(int from, int to, int mask)
        {
            var delta = nodes[to].position - nodes[from].position;
            links.Add(new NodeGraph.Link
            {
                nodeIndexA = new NodeGraph.NodeIndex(from), nodeIndexB = new NodeGraph.NodeIndex(to),
                distanceScore = delta.magnitude,
                maxSlope = Mathf.Atan2(Mathf.Abs(delta.y), Mathf.Max(.01f, new Vector2(delta.x, delta.z).magnitude)) * Mathf.Rad2Deg,
                hullMask = mask
            });
        }
        void Link(int a, int b, int mask)
        {
            Add(a, b, mask);
            Add(b, a, mask);
        }
        for (var segment = 0; segment < Route.Length - 1; segment++)
        {
            var a = Route[segment]; var b = Route[segment + 1];
            var side = Vector3.Cross(Vector3.up, b - a).normalized;
            // Each segment gets ceil(length / 4) steps and one more row than steps. The climb is
            // about 82 m long, so it gets 21 steps and 22 rows. A segment's last row and the next
            // segment's first row share a position and are linked like any consecutive rows.
            var steps = Mathf.CeilToInt(Vector3.Distance(a, b) / spacing);
            for (var step = 0; step <= steps; step++)
            {
                var row = new int[3];
                for (var lane = 0; lane < 3; lane++)
                {
                    // Records the index the node is about to take, so that row holds graph
                    // indices.
                    row[lane] = nodes.Count;
                    // Three lanes, 5 m apart across the causeway.
                    var local = Vector3.Lerp(a, b, step / (float)steps) + side * (lane - 1) * 5f;
                    // Converted to world space through root and lifted 0.06 m above the deck.
                    nodes.Add(new NodeGraph.Node { position = root.transform.TransformPoint(local) + Vector3.up * .06f, flags = NodeFlags.None });
                    if ((segment == 0 && step == 0) || (segment == Route.Length - 2 && step == steps)) lower.Add(row[lane]);
                    // Every internal causeway link uses hull mask 7, which sets the low three hull
                    // bits; the check at the end tests one of these bits per hull.
                    if (lane > 0) Link(row[lane - 1], row[lane], 7);
                }
                // Each lane links to the same lane and any adjacent lane of the previous row.
                // Lanes 0 and 2 are never linked across rows.
                if (previous.Length != 0)
                    for (var from = 0; from < 3; from++)
                        for (var to = 0; to < 3; to++)
                            if (Math.Abs(from - to) <= 1) Link(previous[from], row[to], 7);
                previous = row;
            }
        }
        // Both causeway ends connect to nearby, level, unobstructed original
        // ground nodes within 18 m that are not behind a gate.
        foreach (var candidate in lower)
            for (var index = 0; index < originalNodes.Length; index++)
            {
                // nodes[index] is the original node here, because the originals occupy the first
                // indices.
                var from = nodes[candidate].position; var to = nodes[index].position;
                var local = to - from;
                // 324 is 18 squared, so targets must be within 18 m and within 1.2 m of height,
                // and must have gateIndex 0.
                if (Mathf.Abs(local.y) > 1.2f || local.sqrMagnitude > 324f || originalNodes[index].gateIndex != 0) continue;
                var mask = 7 & ~(int)originalNodes[index].forbiddenHulls;
                if (mask == 0 || Physics.Linecast(from + Vector3.up, to + Vector3.up, LayerIndex.world.mask)) continue;
                Link(candidate, index, mask);
            }
        // Sorting by source node makes each node's outgoing links one contiguous range. OrderBy is
        // stable, so insertion order is kept within a node. For example, a node whose links sort
        // to positions 12 to 14 gets index 12 and size 3; a node with no links gets size 0.
        var ordered = links.OrderBy(link => link.nodeIndexA.nodeIndex).ToArray();
        var cursor = 0;
        for (var index = 0; index < nodes.Count; index++)
        {
            var node = nodes[index]; var first = cursor;
            while (cursor < ordered.Length && ordered[cursor].nodeIndexA.nodeIndex == index) cursor++;
            node.linkListIndex = new NodeGraph.LinkListIndex { index = first, size = (uint)(cursor - first) };
            // Each node gets a fresh mask sized to the new node count. Original nodes copy their
            // old bits, capped at the original count, and every node sees itself.
            var mask = new SerializableBitArray(nodes.Count);
            if (index < originalNodes.Length && node.lineOfSightMask != null)
                for (var bit = 0; bit < Math.Min(node.lineOfSightMask.length, originalNodes.Length); bit++) mask[bit] = node.lineOfSightMask[bit];
            mask[index] = true;
            node.lineOfSightMask = mask;
            nodes[index] = node;
        }
        // Original line-of-sight is kept; every link touching the causeway
        // marks its target as visible from its source.
        foreach (var link in ordered)
            if (link.nodeIndexA.nodeIndex >= originalNodes.Length || link.nodeIndexB.nodeIndex >= originalNodes.Length)
                nodes[link.nodeIndexA.nodeIndex].lineOfSightMask[link.nodeIndexB.nodeIndex] = true;
        // Both arrays are replaced before the graph's Awake runs, so it sees a matching pair of
        // nodes and links.
        NativeAccess.Set(graph, "nodes", nodes.ToArray());
        NativeAccess.Set(graph, "links", ordered);
        NativeAccess.Call(graph, "Awake");
        // Each of the three hulls is tested using only non-jump links that carry its bit and that
        // the graph accepts. The search starts at the node nearest root and must reach index
        // originalNodes.Length, the first causeway node at the lower end. Throwing here makes
        // Ensure restore the original graph.
        foreach (var hull in new[] { HullClassification.Human, HullClassification.Golem, HullClassification.BeetleQueen })
        {
            var mask = 1 << (int)hull;
            var connectivity = Enumerable.Range(0, ordered.Length)
                .Where(index => (ordered[index].hullMask & mask) != 0 && (ordered[index].jumpHullMask & mask) == 0 && graph.IsLinkSuitableForHull(new NodeGraph.LinkIndex { linkIndex = index }, hull))
                .Select(index => (ordered[index].nodeIndexA.nodeIndex, ordered[index].nodeIndexB.nodeIndex));
            var start = graph.FindClosestNode(root.transform.position, hull);
            if (!GauntletRoutePlan.Reaches(nodes.Count, start.nodeIndex, connectivity)[originalNodes.Length])
                throw new InvalidOperationException("Causeway does not connect the lower landing to the keep for " + hull);
        }
        GauntletPlugin.Log.LogInfo($"Main causeway: {Width:0}m wide, {nodes.Count - originalNodes.Length} navigation nodes; original ground graph preserved for cleanup.");
    }

    /// <summary>
    /// Repeated calls only clear fields, because the first call nulls the snapshots. When no
    /// snapshot was taken, it writes nothing back.
    /// </summary>
    private void RestoreGraph()
    {
        if (graph && originalNodes != null) { NativeAccess.Set(graph, "nodes", originalNodes); NativeAccess.Set(graph, "links", originalLinks); NativeAccess.Call(graph, "Awake"); }
        graph = null; originalNodes = null; originalLinks = null;
    }

    private void OnDestroy()
    {
        // The graph is restored before the geometry is destroyed.
        RestoreGraph();
        if (root) Object.Destroy(root);
    }
}
