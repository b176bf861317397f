/*
 * The arena's navigation layouts: square grids of points relative to FortressBattlefield.Origin,
 * on the flat fighting floor (ground) or above it (air), within the 174 m that the rescue and
 * boundary code count as the floor. Neighbors are the up to eight adjacent points. A point that
 * lacks one of its four straight neighbors lies on the rim and is an Edge, where nothing spawns.
 */
using System.Collections.Generic;

namespace BazaarGauntlet
{
    internal sealed class FortressBattlefieldGrid
    {
        const float Radius = 174f;
        readonly List<(int x, int z)> cells = new();
        readonly Dictionary<(int, int), int> lookup = new();
        readonly float spacing, height;

        FortressBattlefieldGrid(float spacing, float height)
        {
            this.spacing = spacing; this.height = height;
            int reach = (int)(Radius / spacing);
            for (int x = -reach; x <= reach; x++)
                for (int z = -reach; z <= reach; z++)
                    if ((x * x + z * z) * spacing * spacing <= Radius * Radius) { lookup[(x, z)] = cells.Count; cells.Add((x, z)); }
        }

        internal static FortressBattlefieldGrid Ground() => new(12f, 0f);
        internal static FortressBattlefieldGrid Air() => new(24f, 20f);
        internal int Count => cells.Count;
        internal (float, float, float) Position(int index) => (cells[index].x * spacing, height, cells[index].z * spacing);

        internal IEnumerable<int> Neighbors(int index)
        {
            var (x, z) = cells[index];
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    if ((dx != 0 || dz != 0) && lookup.TryGetValue((x + dx, z + dz), out int neighbor)) yield return neighbor;
        }

        internal bool Edge(int index)
        {
            var (x, z) = cells[index];
            return !lookup.ContainsKey((x + 1, z)) || !lookup.ContainsKey((x - 1, z)) || !lookup.ContainsKey((x, z + 1)) || !lookup.ContainsKey((x, z - 1));
        }
    }
}
