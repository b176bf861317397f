/*
 * Breadth-first search backwards from a goal node over directed edges, returning for each node
 * from 0 to count-1 whether it can reach the goal.
 */
using System.Collections.Generic;

namespace BazaarGauntlet;

internal static class GauntletRoutePlan
{
    internal static bool[] Reaches(int count, int goal, IEnumerable<(int from, int to)> edges)
    {
        var reaches = new bool[count];
        // An out-of-range goal gives an all-false array, and edges touching any out-of-range node
        // are ignored.
        if (goal < 0 || goal >= count)
            return reaches;

        var predecessors = new List<int>[count];
        for (var index = 0; index < count; index++)
            predecessors[index] = new List<int>();

        foreach (var edge in edges)
        {
            if (edge.from < 0 || edge.from >= count || edge.to < 0 || edge.to >= count)
                continue;

            // Walk the graph backwards.
            predecessors[edge.to].Add(edge.from);
        }

        var queue = new Queue<int>();
        queue.Enqueue(goal);
        reaches[goal] = true;
        while (queue.Count > 0)
        {
            foreach (var previous in predecessors[queue.Dequeue()])
            {
                // Marking nodes as they are enqueued keeps each one queued at most once, so cycles
                // and duplicate edges still finish; for edges 0→1 and 1→2 with goal 2, nodes 2, 1
                // and 0 are marked in that order.
                if (reaches[previous])
                    continue;

                reaches[previous] = true;
                queue.Enqueue(previous);
            }
        }

        return reaches;
    }
}
