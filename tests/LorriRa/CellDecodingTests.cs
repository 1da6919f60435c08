/*
 * Feeds hand-built little-endian byte blobs to the LorriRaCodec decoders and checks the decoded
 * geometry, colours and bounding boxes. It also checks the null that each decoder returns on empty
 * or truncated input. Bytes and WriteCoordinates assemble the blobs, and Quantise turns doubles
 * into the integers the codec reads. The same class covers zlib inflation, the per-id cell cache
 * and the renderer interface.
 */
using System.IO.Compression;
using CloudClient.LorriRa;
using LorriRa;

namespace LorriRa.Tests;

public class CellDecodingTests
{
    // The inverse of the codec's (1.05 * q - 80532636.7625) / 2147483647.
    private static int Quantise(double value) => (int)Math.Round((value * 2147483647.0 + 80532636.7625) / 1.05);

    private static byte[] Bytes(Action<BinaryWriter> write)
    {
        var stream = new MemoryStream();
        // The writer is disposed before ToArray so all data is flushed; ToArray still works on the
        // closed MemoryStream.
        using (var writer = new BinaryWriter(stream))
            write(writer);
        return stream.ToArray();
    }

    private static void WriteCoordinates(BinaryWriter w, double[] xyz)
    {
        // Writes planar data, all X then all Y then all Z: three vertices give x0 x1 x2 y0 y1 y2
        // z0 z1 z2, and the decoded Vertices are checked in interleaved order.
        for (var axis = 0; axis < 3; axis++)
            for (var i = 0; i < xyz.Length / 3; i++)
                w.Write(Quantise(xyz[3 * i + axis]));
    }

    [Fact]
    public void DecodeMeshData_ReadsVerticesColorsFacesNormalsAndUVs()
    {
        var vertices = new[] { 0.0, 0.0, 0.0, 0.5, 0.0, 0.0, 0.0, 0.5, -0.25 };
        var data = Bytes(w =>
        {
            // Two int counts come first, matching the three vertices and one triangle that follow.
            w.Write(3); w.Write(1);
            WriteCoordinates(w, vertices);
            // A flag byte of 1 announces colours, four RGBA bytes per vertex.
            w.Write((byte)1); w.Write(new byte[] { 255, 0, 0, 255, 0, 255, 0, 255, 0, 0, 255, 255 });
            w.Write(0); w.Write(1); w.Write(2);
            // A second flag byte announces nine normal floats, followed by two UV floats per
            // vertex.
            w.Write((byte)1);
            foreach (var n in new[] { 0f, 0f, 1f, 0f, 1f, 0f, 1f, 0f, 0f }) w.Write(n);
            foreach (var uv in new[] { 0f, 0f, 1f, 0f, 0f, 1f }) w.Write(uv);
        });

        var mesh = LorriRaCodec.DecodeMeshData(7, 42, 1, 2, 1, data);

        Assert.Equal((7, 42ul, (byte)1, (byte)2), (mesh.ClusterId, mesh.CellId, mesh.Layer, mesh.Submesh));
        for (var i = 0; i < vertices.Length; i++)
            Assert.Equal(vertices[i], mesh.Vertices[i], 5);
        Assert.Equal(new uint[] { 0, 1, 2 }, mesh.Faces);
        Assert.True(mesh.HasColors);
        // Bytes 4 to 7 are the RGBA of the second vertex.
        Assert.Equal(new byte[] { 0, 255, 0, 255 }, mesh.Colors[4..8]);
        Assert.True(mesh.HasNormals);
        Assert.Equal(1f, mesh.Normals[2]);
        Assert.Equal(new[] { 0f, 0f, 1f, 0f, 0f, 1f }, mesh.UVs[0]);
        // Row 0 of the AABB holds the minima and row 1 the maxima: the minimum Z is -0.25 and the
        // maximum X is 0.5.
        Assert.Equal(-0.25, mesh.AABB[0, 2], 5);
        Assert.Equal(0.5, mesh.AABB[1, 0], 5);
    }

    [Fact]
    public void DecodeMeshData_RefusesShortOrEmptyInput()
    {
        // Seven bytes cannot hold the two counts, a vertex count of zero is refused, and 20 bytes
        // fall short of the 36 that nine coordinates need.
        Assert.Null(LorriRaCodec.DecodeMeshData(0, 1, 0, 0, 0, new byte[7]));
        Assert.Null(LorriRaCodec.DecodeMeshData(0, 1, 0, 0, 0, Bytes(w => { w.Write(0); w.Write(1); w.Write(0L); })));
        Assert.Null(LorriRaCodec.DecodeMeshData(0, 1, 0, 0, 0, Bytes(w => { w.Write(3); w.Write(1); w.Write(new byte[20]); })));
    }

    [Fact]
    public void DecodePointData_ReadsPositionsAndColors_AndRefusesShortInput()
    {
        var positions = new[] { 0.1, 0.2, 0.3, -0.1, -0.2, -0.3 };
        var data = Bytes(w =>
        {
            // The point layout is an int count, planar coordinates, then a colour flag and RGBA
            // for each point.
            w.Write(2);
            WriteCoordinates(w, positions);
            w.Write((byte)1); w.Write(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
        });

        var points = LorriRaCodec.DecodePointData(7, 43, 2, data);
        Assert.Equal(2u, points.PointCount);
        for (var i = 0; i < positions.Length; i++)
            Assert.Equal(positions[i], points.Points[i], 5);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, points.Colors);
        Assert.Equal(-0.3, points.AABB[0, 2], 5);

        // Each of these gives null: fewer than 4 bytes for the count, a count of zero, and 2
        // points with only 4 of the 24 coordinate bytes.
        Assert.Null(LorriRaCodec.DecodePointData(0, 1, 0, new byte[3]));
        Assert.Null(LorriRaCodec.DecodePointData(0, 1, 0, Bytes(w => w.Write(0))));
        Assert.Null(LorriRaCodec.DecodePointData(0, 1, 0, Bytes(w => { w.Write(2); w.Write(1); })));
    }

    [Fact]
    public void DecodeVoxelData_ReadsCoordinatesMaterialsColorsAndVectors()
    {
        var data = Bytes(w =>
        {
            // The voxel layout is a count, three ushort coordinates per voxel, one byte, a ushort
            // material each, four colour bytes each and three floats each.
            w.Write(2);
            foreach (ushort c in new ushort[] { 1, 2, 3, 4, 5, 6 }) w.Write(c);
            w.Write((byte)7);
            w.Write((ushort)10); w.Write((ushort)11);
            w.Write(new byte[] { 9, 9, 9, 9, 8, 8, 8, 8 });
            foreach (var v in new[] { 1f, 0f, 0f, 0f, 0f, -1f }) w.Write(v);
        });

        var voxels = LorriRaCodec.DecodeVoxelData(7, 44, 3, data);
        Assert.Equal(new ushort[] { 1, 2, 3, 4, 5, 6 }, voxels.Coordinates);
        Assert.Equal(new ushort[] { 10, 11 }, voxels.Materials);
        Assert.Equal(new byte[] { 9, 9, 9, 9, 8, 8, 8, 8 }, voxels.Colors);
        Assert.Equal(-1f, voxels.Vectors[5]);

        Assert.Null(LorriRaCodec.DecodeVoxelData(0, 1, 0, Bytes(w => w.Write(0))));
        Assert.Null(LorriRaCodec.DecodeVoxelData(0, 1, 0, Bytes(w => { w.Write(5); w.Write((ushort)1); })));
    }

    [Fact]
    public void DecodeVectorAndOpaqueData()
    {
        // The vector layout is a count followed by three floats per vector; a short buffer or a
        // missing float gives null.
        var vectors = LorriRaCodec.DecodeVectorData(7, 45, 4, Bytes(w => { w.Write(1); w.Write(1f); w.Write(2f); w.Write(3f); }));
        Assert.Equal(new[] { 1f, 2f, 3f }, vectors.Vectors);
        Assert.Null(LorriRaCodec.DecodeVectorData(0, 1, 0, new byte[2]));
        Assert.Null(LorriRaCodec.DecodeVectorData(0, 1, 0, Bytes(w => { w.Write(2); w.Write(1f); })));

        var bytes = new byte[] { 1, 2, 3 };
        // These four decoders keep the caller's array itself rather than a copy, and return null
        // for empty input.
        Assert.Same(bytes, LorriRaCodec.DecodeTextureData(0, 1, 0, 1, LorriRaMetaID.TEXTURE_PIXEL_FORMAT_PNG, 256, bytes).Data);
        Assert.Same(bytes, LorriRaCodec.DecodeDensityData(0, 1, 0, bytes).Data);
        Assert.Same(bytes, LorriRaCodec.DecodeBlockData(0, 1, 0, bytes).Data);
        Assert.Same(bytes, LorriRaCodec.DecodeCompositeData(0, 1, 0, bytes).Data);
        Assert.Null(LorriRaCodec.DecodeTextureData(0, 1, 0, 1, 0, 256, Array.Empty<byte>()));
        Assert.Null(LorriRaCodec.DecodeDensityData(0, 1, 0, Array.Empty<byte>()));
        Assert.Null(LorriRaCodec.DecodeBlockData(0, 1, 0, Array.Empty<byte>()));
        Assert.Null(LorriRaCodec.DecodeCompositeData(0, 1, 0, Array.Empty<byte>()));
    }

    [Fact]
    public void DecompressBytes_InflatesZlib()
    {
        var original = Enumerable.Range(0, 5000).Select(i => (byte)(i % 7)).ToArray();
        var compressed = new MemoryStream();
        // Disposing the ZLibStream writes the final block and the checksum, so the bytes are taken
        // only after it closes.
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal))
            zlib.Write(original);

        Assert.Equal(original, LorriRaCompression.DecompressBytes(compressed.ToArray()));
    }

    [Fact]
    public void CellCacheAndCellData_KeepOneCellPerId()
    {
        var cache = new LorriRaCellCache();
        var cell = cache.GetOrCreateCell(42);
        // There is one instance per id: asking for 42 again returns the same cell.
        Assert.Same(cell, cache.GetOrCreateCell(42));
        cache.GetOrCreateCell(43);
        Assert.Equal(2, cache.Count);

        cell.SetMeshData(1, 0, new MeshData(0, 42, 1, 0, 3, 1));
        cell.SetMeshData(1, 9, new MeshData(0, 42, 1, 9, 3, 1));
        cell.SetPointData(1, new PointData(0, 42, 1, 2));
        // The remaining setters are only called; nothing reads their values back.
        cell.SetTextureData(2, 5, null!);
        cell.SetVoxelData(3, null!);
        cell.SetDensityData(4, null!);
        cell.SetBlockData(5, null!);
        cell.SetVectorData(6, null!);
        cell.SetCompositeData(7, null!);

        // Removing an id twice is harmless, and a later request for that id builds a new cell.
        cache.RemoveCell(42);
        cache.RemoveCell(42);
        Assert.Equal(1, cache.Count);
        Assert.NotSame(cell, cache.GetOrCreateCell(42));
        cache.Clear();
        Assert.Equal(0, cache.Count);

        ILorriRaRenderer renderer = new NullRenderer();
        Assert.NotNull(renderer.BakeCellMesh(0, 42, 1, 0, new MeshData(0, 42, 1, 0, 3, 1)));
        Assert.NotNull(renderer.BakeCellPoints(0, 42, 1, null!));
    }
}
