/*
 * Checks the mesh reader against byte streams built in memory, and checks the arena's lifecycle in
 * a running game. Mesh writes a header and lets a callback write the surface block. It then writes
 * a part count, a single part record, the vertex and index counts, the vertex floats and the
 * indices, so each test can break one piece and expect FortressArchitectureData.Read to refuse it.
 * ArenaTests share the "game" collection and drive the run through Game.Arena, Game.ClearPhase,
 * Game.Step and Game.End.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using RoR2;
using Xunit;

namespace BazaarGauntlet.Tests;

public class MeshReaderTests
{
    static byte[] Mesh(Action<BinaryWriter> surfaces, int parts = 1, int vertices = 3, int[] indices = null, bool trailing = false)
    {
        var stream = new MemoryStream();
        // leaveOpen is true, so disposing the writer flushes it without closing the MemoryStream
        // that ToArray reads afterwards.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write("CAST1".ToCharArray());
            surfaces(writer);
            writer.Write(parts);
            // Exactly one part record follows whatever count was written, so parts: 0 leaves that
            // record unclaimed by the count.
            writer.Write("part"); writer.Write(0); writer.Write(0); writer.Write(0); writer.Write(false);
            writer.Write(0); // conditions
            indices ??= new[] { 0, 1, 2 };
            writer.Write(vertices); writer.Write(indices.Length);
            // Eight floats per vertex, counting up from 0: the default three vertices write 24
            // floats.
            for (int i = 0; i < vertices * 8; i++) writer.Write((float)i);
            foreach (var index in indices) writer.Write(index);
            if (trailing) writer.Write((byte)0);
        }
        return stream.ToArray();
    }

    static void OneSurface(BinaryWriter writer) { writer.Write(1); writer.Write("stone"); for (int i = 0; i < 5; i++) writer.Write(1f); }

    [Fact]
    public void ReadsAWellFormedMesh() =>
        Assert.Equal("stone", FortressArchitectureData.Read(new MemoryStream(Mesh(OneSurface))).Surfaces[0].Name);

    [Fact]
    public void RefusesBadMagicCountsIndicesAndTrailingBytes()
    {
        var magic = Mesh(OneSurface); magic[0] = (byte)'X';
        Assert.Throws<InvalidDataException>(() => FortressArchitectureData.Read(new MemoryStream(magic)));
        // A surface count of 25 with no surface records behind it must also be refused.
        Assert.Throws<InvalidDataException>(() => FortressArchitectureData.Read(new MemoryStream(Mesh(w => w.Write(25)))));
        Assert.Throws<InvalidDataException>(() => FortressArchitectureData.Read(new MemoryStream(Mesh(OneSurface, parts: 0))));
        // Index 3 points past the three vertices; any exception satisfies these two cases, not a
        // specific type.
        Assert.ThrowsAny<Exception>(() => FortressArchitectureData.Read(new MemoryStream(Mesh(OneSurface, indices: new[] { 0, 1, 3 }))));
        Assert.ThrowsAny<Exception>(() => FortressArchitectureData.Read(new MemoryStream(Mesh(OneSurface, trailing: true))));
    }

    [Theory]
    [InlineData("castle.meshbin")]
    [InlineData("colosseum.meshbin")]
    [InlineData("commanders.meshbin")]
    public void ShippedMeshesLoad(string name)
    {
        // Embedded resource names are the plugin assembly's namespace prefix plus the assets
        // folder.
        using var stream = typeof(GauntletPlugin).Assembly.GetManifestResourceStream("BazaarGauntlet.assets." + name);
        Assert.NotEmpty(FortressArchitectureData.Read(stream).Parts);
    }
}

[Collection("game")]
public class ArenaTests
{
    [Fact]
    public void TheArenaIsBuiltWithItsGraphsAndReleasedWithTheRun()
    {
        var owner = Game.Arena();
        var battlefield = owner.GetComponent<FortressBattlefield>();
        Assert.NotNull(battlefield);
        // The ground node graph built for the arena holds one node per ground cell of the
        // battlefield grid.
        Assert.Equal(FortressBattlefieldGrid.Ground().Count, SceneInfo.instance.groundNodes.GetNodeCount());
        Assert.NotNull(FortressArchitecture.Surface("energy"));
        // The graph is captured before the run ends, so the check after End looks at the released
        // graph itself.
        var graph = SceneInfo.instance.groundNodes;
        Game.End();
        Assert.NotEqual(FortressBattlefieldGrid.Ground().Count, graph.GetNodeCount());
    }

    [Fact]
    public void AFailedWaveStartIsRetried()
    {
        var owner = Game.Arena();
        var wave = owner.Run.defaultWavePrefab;
        owner.Run.defaultWavePrefab = null; // the native run can start no champion wave now
        try
        {
            // Clearing the horde tries to start the champion wave; with no prefab it fails, and
            // the theme name and RetryWaveAt show that a retry is pending.
            Game.ClearPhase(owner);
            Assert.StartsWith("Retrying ", owner.ThemeName);
            Assert.True(owner.RetryWaveAt > 0);
            // The prefab is restored before stepping so the scheduled retry succeeds within four
            // seconds and commits the boss encounter.
            owner.Run.defaultWavePrefab = wave;
            Game.Step(4f);
            Assert.True(owner.Encounter.Committed);
            Assert.Equal(GauntletPhase.Boss, owner.Encounter.Phase);
        }
        finally { owner.Run.defaultWavePrefab = wave; Game.End(); }
    }
}
