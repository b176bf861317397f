// Stand-in for the game's navigation data (RoR2.Navigation): node graphs as plain arrays of nodes and links that
// callers can read, replace and put back (Awake rebuilds nothing but the caches), with the range and nearest-node
// queries the directors and callers use. Positions are plain vectors; no line-of-sight or physics.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum HullClassification { Human, Golem, BeetleQueen, Count }
    [Flags] public enum HullMask { None = 0, Human = 1, Golem = 2, BeetleQueen = 4 }

    [Serializable]
    public partial class SerializableBitArray
    {
        public readonly int length; readonly bool[] bits;
        public SerializableBitArray(int length) { this.length = length; bits = new bool[length]; }
        public bool this[int index] { get => bits[index]; set => bits[index] = value; }
    }
}

namespace RoR2.Navigation
{
    [Flags] public enum NodeFlags : byte { None = 0, NoCeiling = 1, TeleporterOK = 2, NoCharacterSpawn = 4, NoChestSpawn = 8, NoShrineSpawn = 16 }

    public partial class MapNodeGroup : MonoBehaviour
    {
        public enum GraphType { Ground, Air, Rail, Count }
        public NodeGraph nodeGraph;
        public GraphType graphType;
    }

    public partial class NodeGraph : ScriptableObject
    {
        [Serializable] public partial struct NodeIndex : IEquatable<NodeIndex>
        {
            public int nodeIndex;
            public NodeIndex(int nodeIndex) { this.nodeIndex = nodeIndex; }
            public static readonly NodeIndex invalid = new(-1);
            public bool Equals(NodeIndex o) => nodeIndex == o.nodeIndex;
            public override bool Equals(object o) => o is NodeIndex n && Equals(n);
            public override int GetHashCode() => nodeIndex;
            public static bool operator ==(NodeIndex a, NodeIndex b) => a.nodeIndex == b.nodeIndex;
            public static bool operator !=(NodeIndex a, NodeIndex b) => a.nodeIndex != b.nodeIndex;
        }
        [Serializable] public partial struct LinkIndex { public int linkIndex; public static readonly LinkIndex invalid = new() { linkIndex = -1 }; }
        [Serializable] public partial struct LinkListIndex { public int index; public uint size; }
        [Serializable] public partial struct Node
        {
            public Vector3 position; public LinkListIndex linkListIndex; public HullMask forbiddenHulls;
            public SerializableBitArray lineOfSightMask; public byte gateIndex; public NodeFlags flags;
        }
        [Serializable] public partial struct Link
        {
            public NodeIndex nodeIndexA, nodeIndexB; public float distanceScore, maxSlope, minJumpHeight;
            public int hullMask, jumpHullMask; public byte gateIndex;
        }

        public Node[] nodes = Array.Empty<Node>();
        public Link[] links = Array.Empty<Link>();

        public void Awake() { nodes ??= Array.Empty<Node>(); links ??= Array.Empty<Link>(); }
        public int GetNodeCount() => nodes.Length;
        bool Valid(NodeIndex n) => n.nodeIndex >= 0 && n.nodeIndex < nodes.Length;
        static bool Allows(Node n, HullMask mask) => (n.forbiddenHulls & mask) == 0;
        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position)
        { position = Valid(nodeIndex) ? nodes[nodeIndex.nodeIndex].position : Vector3.zero; return Valid(nodeIndex); }
        public bool GetNodeFlags(NodeIndex nodeIndex, out NodeFlags flags) { flags = Valid(nodeIndex) ? nodes[nodeIndex.nodeIndex].flags : NodeFlags.None; return Valid(nodeIndex); }
        /// <summary>
        /// Gate state is ignored in this stub: a node counts as active whenever its forbiddenHulls
        /// share no bit with hullMask. The game also leaves out nodes whose gateIndex names a
        /// closed gate.
        /// </summary>
        public List<NodeIndex> GetActiveNodesForHullMask(HullMask hullMask)
            => Enumerable.Range(0, nodes.Length).Where(i => Allows(nodes[i], hullMask)).Select(i => new NodeIndex(i)).ToList();
        public LinkIndex[] GetActiveNodeLinks(NodeIndex nodeIndex)
        {
            if (!Valid(nodeIndex)) return Array.Empty<LinkIndex>();
            var l = nodes[nodeIndex.nodeIndex].linkListIndex;
            return Enumerable.Range(l.index, (int)l.size).Where(i => i >= 0 && i < links.Length).Select(i => new LinkIndex { linkIndex = i }).ToArray();
        }
        bool ValidLink(LinkIndex l) => l.linkIndex >= 0 && l.linkIndex < links.Length;
        public bool IsLinkSuitableForHull(LinkIndex linkIndex, HullClassification hull) => ValidLink(linkIndex) && (links[linkIndex.linkIndex].hullMask & (1 << (int)hull)) != 0;
        public bool IsLinkSuitableForHull(LinkIndex linkIndex, HullMask hullMask) => ValidLink(linkIndex) && (links[linkIndex.linkIndex].hullMask & (int)hullMask) != 0;
        public bool GetLinkNeedsJump(LinkIndex linkIndex, HullMask hullMask) => ValidLink(linkIndex) && (links[linkIndex.linkIndex].jumpHullMask & (int)hullMask) != 0;
        public NodeIndex GetLinkStartNode(LinkIndex linkIndex) => ValidLink(linkIndex) ? links[linkIndex.linkIndex].nodeIndexA : NodeIndex.invalid;
        public NodeIndex GetLinkEndNode(LinkIndex linkIndex) => ValidLink(linkIndex) ? links[linkIndex.linkIndex].nodeIndexB : NodeIndex.invalid;
        public NodeIndex FindClosestNode(Vector3 position, HullClassification hullClassification, float maxDistance = float.PositiveInfinity)
        {
            var mask = (HullMask)(1 << (int)hullClassification); int best = -1; float bestSq = maxDistance * maxDistance;
            for (int i = 0; i < nodes.Length; i++)
                if (Allows(nodes[i], mask)) { float d = (nodes[i].position - position).sqrMagnitude; if (d <= bestSq) { bestSq = d; best = i; } }
            return new NodeIndex(best);
        }
        public List<NodeIndex> FindNodesInRange(Vector3 position, float minRange, float maxRange, HullMask hullMask)
            => FindNodesInRangeWithFlagConditions(position, minRange, maxRange, hullMask, NodeFlags.None, NodeFlags.None, false);
        public List<NodeIndex> FindNodesInRangeWithFlagConditions(Vector3 position, float minRange, float maxRange, HullMask hullMask, NodeFlags requiredFlags, NodeFlags forbiddenFlags, bool preventOverhead)
        {
            var result = new List<NodeIndex>(); float min = minRange * minRange, max = maxRange * maxRange;
            for (int i = 0; i < nodes.Length; i++)
            {
                var n = nodes[i]; float d = (n.position - position).sqrMagnitude;
                if (d < min || d > max || !Allows(n, hullMask) || (n.flags & requiredFlags) != requiredFlags || (n.flags & forbiddenFlags) != 0) continue;
                if (preventOverhead && n.position.y > position.y + 10f) continue;
                result.Add(new NodeIndex(i));
            }
            return result;
        }

        // Stand-in only: a flat grid of nodes linked to their four neighbours, for the content bootstrap's scenes.
        public static NodeGraph Grid(string name, Vector3 center, int half, float spacing)
        {
            var g = CreateInstance<NodeGraph>(); g.name = name;
            int side = half * 2 + 1; var nodes = new Node[side * side]; var links = new List<Link>();
            for (int x = 0; x < side; x++) for (int z = 0; z < side; z++)
            {
                int i = x * side + z, first = links.Count;
                foreach (var (dx, dz) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                {
                    int nx = x + dx, nz = z + dz; if (nx < 0 || nz < 0 || nx >= side || nz >= side) continue;
                    links.Add(new Link { nodeIndexA = new NodeIndex(i), nodeIndexB = new NodeIndex(nx * side + nz), distanceScore = spacing, hullMask = (int)(HullMask.Human | HullMask.Golem | HullMask.BeetleQueen) });
                }
                bool edge = x == 0 || z == 0 || x == side - 1 || z == side - 1;
                nodes[i] = new Node { position = center + new Vector3((x - half) * spacing, 0f, (z - half) * spacing), flags = edge ? NodeFlags.NoCharacterSpawn : NodeFlags.None, linkListIndex = new LinkListIndex { index = first, size = (uint)(links.Count - first) } };
            }
            g.nodes = nodes; g.links = links.ToArray(); return g;
        }
    }
}
