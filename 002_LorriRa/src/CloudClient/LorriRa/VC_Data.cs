/*
 * Inflates compressed byte arrays and parses byte arrays into typed per-cell containers for
 * meshes, points, voxels, vectors, textures, density, blocks and composites. The mesh, point,
 * voxel and vector decoders walk the bytes with one advancing offset. Each reads a count header,
 * allocates its container from that count, then fills it section by section; optional arrays are
 * allocated only when a flag byte or flag bit asks for them. Texture, density, block and composite
 * payloads are not parsed, only wrapped with their cell identifiers. LorriRaCellCache keeps one
 * cell record per id in a dictionary guarded by a single lock.
 */
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using System.Collections.Generic;
using System;
using System.IO;

namespace CloudClient.LorriRa
{
    // Component types and operations
    public class AttributeGradient
    {
        public string Id;
        public double Min;
        public double Max;
    }

    public class OperationComponent
    {
        public int component;
        public int operandA;
        public int operandB;
        public byte operation;
    }

    // Compression utilities
    public static class LorriRaCompression
    {
        /// <summary>
        /// Inflates the whole buffer in memory and returns a new array of the inflated bytes.
        /// Nothing here catches errors from the inflater, so they propagate to the caller.
        /// </summary>
        public static byte[] DecompressBytes(byte[] compressed)
        {
            using (var memoryStream = new MemoryStream(compressed))
            using (var outputStream = new MemoryStream())
            using (var inputStream = new InflaterInputStream(memoryStream))
            {
                // The inflater is read until it is exhausted; ToArray then copies only the bytes
                // actually written to the output.
                CopyStream(inputStream, outputStream);
                return outputStream.ToArray();
            }
        }

        // Helper method to copy stream data
        private static void CopyStream(Stream input, Stream output)
        {
            // Reads in 2000-byte chunks. Read returning 0 marks the end of input, and each pass
            // writes only the len bytes just read, so a short final chunk never copies stale
            // buffer contents.
            byte[] buffer = new byte[2000];
            int len;
            while ((len = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, len);
            }
            output.Flush();
        }
    }

    // Decoding utilities
    public static class LorriRaCodec
    {
        /// <summary>
        /// Reads, in order: an int32 vertex count, an int32 face count, then all X, all Y and all Z
        /// as int32. Next come an optional color flag byte with RGBA per vertex, then all first
        /// face corners, all second and all third as int32. Last are an optional normal flag byte
        /// with three float32 per vertex, and uvChannelCount blocks of float32 u,v pairs. Returns
        /// null on a short header, a zero count or a missing position; later sections stop early
        /// and keep zeros.
        /// </summary>
        public static MeshData DecodeMeshData(ushort clusterId, ulong cellId, byte layer, byte submesh,
                                    byte uvChannelCount, byte[] decompressedData)
        {
            uint ptr = 0;
            // Eight bytes are needed for the two count fields.
            if (decompressedData.Length < 8) return null;

            // Counts are read as signed ints and cast to uint. A negative value such as -1 becomes
            // 4294967295, and the size checks below then reject it.
            uint vertexCount = (uint)LorriRaUtility.raw_byte_to_int(decompressedData, (int)ptr);
            ptr += 4;
            uint faceCount = (uint)LorriRaUtility.raw_byte_to_int(decompressedData, (int)ptr);
            ptr += 4;

            if (vertexCount == 0 || faceCount == 0) return null;
            // These comparisons are done in 64-bit so count * 12 cannot wrap; for example, 10
            // vertices need 120 bytes after the header. Each section is tested on its own against
            // the remaining length, so the per-read checks below still guard every section.
            if ((ulong)vertexCount * 12 > (ulong)decompressedData.Length - ptr) return null;
            if ((ulong)faceCount * 4 > (ulong)decompressedData.Length - ptr) return null;

            // The UV arrays are allocated before decoding, so the UV loop at the end has arrays to
            // write into.
            var meshData = new MeshData(clusterId, cellId, layer, submesh, vertexCount, faceCount);
            if (uvChannelCount > 0)
                meshData.AllocateVertexUVChannels(uvChannelCount);

            // The 0 and 1 defaults never survive. vertexCount is at least 1 here, so the first
            // value on each axis overwrites both min and max before Math.Min and Math.Max take
            // over.
            bool firstX = false, firstY = false, firstZ = false;
            meshData.AABB[0, 0] = 0; meshData.AABB[0, 1] = 0; meshData.AABB[0, 2] = 0;
            meshData.AABB[1, 0] = 1; meshData.AABB[1, 1] = 1; meshData.AABB[1, 2] = 1;

            // Read X coordinates
            for (uint i = 0; i < vertexCount; i++)
            {
                // A missing position aborts the whole decode with null, unlike the later sections,
                // which stop and keep what they have.
                if (ptr + 4 > decompressedData.Length) return null;
                int x = LorriRaUtility.raw_byte_to_int(decompressedData, (int)ptr);
                ptr += 4;
                // Worked values: x = 0 gives -80532636.7625 / 2147483647, about -0.0375; x =
                // int.MaxValue gives about 1.0125; x = int.MinValue gives about -1.0875. Vertices
                // keep the float cast while the box keeps the double.
                double xDouble = (1.05 * x - 80532636.7625) / int.MaxValue;
                // The stream stores each axis as a separate block, but Vertices interleaves them:
                // vertex i's X goes to index 3*i.
                meshData.Vertices[3 * i] = (float)xDouble;
                if (firstX)
                {
                    meshData.AABB[0, 0] = Math.Min(meshData.AABB[0, 0], xDouble);
                    meshData.AABB[1, 0] = Math.Max(meshData.AABB[1, 0], xDouble);
                }
                else
                {
                    meshData.AABB[0, 0] = xDouble;
                    meshData.AABB[1, 0] = xDouble;
                    firstX = true;
                }
            }

            // Read Y coordinates
            for (uint i = 0; i < vertexCount; i++)
            {
                if (ptr + 4 > decompressedData.Length) return null;
                int y = LorriRaUtility.raw_byte_to_int(decompressedData, (int)ptr);
                ptr += 4;
                // Same scaling as X; Y fills slot 3*i+1 and the second column of the box.
                double yDouble = (1.05 * y - 80532636.7625) / int.MaxValue;
                meshData.Vertices[3 * i + 1] = (float)yDouble;
                if (firstY)
                {
                    meshData.AABB[0, 1] = Math.Min(meshData.AABB[0, 1], yDouble);
                    meshData.AABB[1, 1] = Math.Max(meshData.AABB[1, 1], yDouble);
                }
                else
                {
                    meshData.AABB[0, 1] = yDouble;
                    meshData.AABB[1, 1] = yDouble;
                    firstY = true;
                }
            }

            // Read Z coordinates
            for (uint i = 0; i < vertexCount; i++)
            {
                if (ptr + 4 > decompressedData.Length) return null;
                int z = LorriRaUtility.raw_byte_to_int(decompressedData, (int)ptr);
                ptr += 4;
                // Z fills slot 3*i+2. After this loop, ptr sits exactly at 8 + 12 * vertexCount.
                double zDouble = (1.05 * z - 80532636.7625) / int.MaxValue;
                meshData.Vertices[3 * i + 2] = (float)zDouble;
                if (firstZ)
                {
                    meshData.AABB[0, 2] = Math.Min(meshData.AABB[0, 2], zDouble);
                    meshData.AABB[1, 2] = Math.Max(meshData.AABB[1, 2], zDouble);
                }
                else
                {
                    meshData.AABB[0, 2] = zDouble;
                    meshData.AABB[1, 2] = zDouble;
                    firstZ = true;
                }
            }

            // Check for color array
            if (ptr >= decompressedData.Length) return meshData;
            // A mesh that ends right after the positions has already returned above, with every
            // face index still zero. The flag byte is consumed whatever its value, so any value
            // other than 1 just means no color block follows.
            bool hasColors = decompressedData[ptr] == 1;
            ptr++;

            if (hasColors)
            {
                meshData.AllocateVertexColors();
                for (uint i = 0; i < vertexCount; i++)
                {
                    // Short color data stops the loop and leaves the remaining colors at 0,0,0,0
                    // instead of failing the decode.
                    if (ptr + 4 > decompressedData.Length) break;
                    byte r = decompressedData[ptr++];
                    byte g = decompressedData[ptr++];
                    byte b = decompressedData[ptr++];
                    byte a = decompressedData[ptr++];
                    meshData.Colors[4 * i] = r;
                    meshData.Colors[4 * i + 1] = g;
                    meshData.Colors[4 * i + 2] = b;
                    meshData.Colors[4 * i + 3] = a;
                }
            }

            // Read faces
            for (uint i = 0; i < faceCount; i++)
            {
                // Faces come as three planar blocks, all first corners then all second then all
                // third, interleaved into Faces[3*i + k]. Once one block runs short, ptr stops
                // moving and the following blocks break at once, leaving zeros.
                if (ptr + 4 > decompressedData.Length) break;
                uint f = (uint)LorriRaUtility.raw_byte_to_int(decompressedData, (int)ptr);
                ptr += 4;
                meshData.Faces[3 * i] = f;
            }

            for (uint i = 0; i < faceCount; i++)
            {
                if (ptr + 4 > decompressedData.Length) break;
                uint f = (uint)LorriRaUtility.raw_byte_to_int(decompressedData, (int)ptr);
                ptr += 4;
                meshData.Faces[3 * i + 1] = f;
            }

            for (uint i = 0; i < faceCount; i++)
            {
                if (ptr + 4 > decompressedData.Length) break;
                uint f = (uint)LorriRaUtility.raw_byte_to_int(decompressedData, (int)ptr);
                ptr += 4;
                meshData.Faces[3 * i + 2] = f;
            }

            // Check for normals
            if (ptr < decompressedData.Length)
            {
                // Normals are looked at only when a byte remains after the faces, and 1 is the
                // only value that means present.
                bool hasNormals = decompressedData[ptr] == 1;
                ptr++;

                if (hasNormals)
                {
                    meshData.AllocateVertexNormals();
                    for (uint i = 0; i < vertexCount; i++)
                    {
                        // A normal is read only when all 12 bytes of the triple are present; a
                        // partial triple is skipped.
                        if (ptr + 12 > decompressedData.Length) break;
                        float nx = LorriRaUtility.raw_byte_to_float(decompressedData, (int)ptr);
                        ptr += 4;
                        float ny = LorriRaUtility.raw_byte_to_float(decompressedData, (int)ptr);
                        ptr += 4;
                        float nz = LorriRaUtility.raw_byte_to_float(decompressedData, (int)ptr);
                        ptr += 4;

                        meshData.Normals[3 * i] = nx;
                        meshData.Normals[3 * i + 1] = ny;
                        meshData.Normals[3 * i + 2] = nz;
                    }
                }
            }

            // Read UV channels
            for (byte ch = 0; ch < uvChannelCount; ch++)
            {
                // Each channel is a block of VertexCount u,v pairs. After one short read, ptr no
                // longer advances, so every remaining channel also breaks immediately and keeps
                // zeros.
                for (uint i = 0; i < vertexCount; i++)
                {
                    if (ptr + 8 > decompressedData.Length) break;
                    float u = LorriRaUtility.raw_byte_to_float(decompressedData, (int)ptr);
                    ptr += 4;
                    float v = LorriRaUtility.raw_byte_to_float(decompressedData, (int)ptr);
                    ptr += 4;

                    if (meshData.UVs != null && ch < meshData.UVs.Length)
                    {
                        meshData.UVs[ch][2 * i] = u;
                        meshData.UVs[ch][2 * i + 1] = v;
                    }
                }
            }

            return meshData;
        }

        /// <summary>
        /// Reads an int32 point count, then X, Y and Z blocks of int32, then an optional color flag
        /// byte with RGBA per point. Returns null on a bad header or a short X block. A short Y or
        /// Z block returns the partly filled object instead.
        /// </summary>
        public static PointData DecodePointData(ushort clusterId, ulong cellId, byte layer, byte[] decompressedData)
        {
            uint ptr = 0;
            if (decompressedData.Length < 4) return null;

            uint pointCount = (uint)LorriRaUtility.raw_byte_to_int(decompressedData, (int)ptr);
            ptr += 4;

            if (pointCount == 0) return null;
            // This passes when the rest holds one int per point, enough for the X block; Y, Z and
            // colors rely on the per-read checks. For 5 points the test needs 20 bytes, while all
            // three axes take 60.
            if ((ulong)pointCount * 4 > (ulong)decompressedData.Length - ptr) return null;

            var pointData = new PointData(clusterId, cellId, layer, pointCount);

            // AABB starts at the array default of zero, and the first value on each axis seeds
            // both min and max.
            bool firstX = false, firstY = false, firstZ = false;

            // Read X coordinates
            for (uint i = 0; i < pointCount; i++)
            {
                if (ptr + 4 > decompressedData.Length) return null;
                int x = LorriRaUtility.raw_byte_to_int(decompressedData, (int)ptr);
                ptr += 4;
                double xDouble = (1.05 * x - 80532636.7625) / int.MaxValue;
                pointData.Points[3 * i] = (float)xDouble;
                if (firstX)
                {
                    pointData.AABB[0, 0] = Math.Min(pointData.AABB[0, 0], xDouble);
                    pointData.AABB[1, 0] = Math.Max(pointData.AABB[1, 0], xDouble);
                }
                else
                {
                    pointData.AABB[0, 0] = xDouble;
                    pointData.AABB[1, 0] = xDouble;
                    firstX = true;
                }
            }

            // Read Y coordinates
            for (uint i = 0; i < pointCount; i++)
            {
                // From here on, truncation returns what was decoded. Missing coordinates stay
                // zero, and an axis with no values keeps a box of 0..0.
                if (ptr + 4 > decompressedData.Length) return pointData;
                int y = LorriRaUtility.raw_byte_to_int(decompressedData, (int)ptr);
                ptr += 4;
                double yDouble = (1.05 * y - 80532636.7625) / int.MaxValue;
                pointData.Points[3 * i + 1] = (float)yDouble;
                if (firstY)
                {
                    pointData.AABB[0, 1] = Math.Min(pointData.AABB[0, 1], yDouble);
                    pointData.AABB[1, 1] = Math.Max(pointData.AABB[1, 1], yDouble);
                }
                else
                {
                    pointData.AABB[0, 1] = yDouble;
                    pointData.AABB[1, 1] = yDouble;
                    firstY = true;
                }
            }

            // Read Z coordinates
            for (uint i = 0; i < pointCount; i++)
            {
                if (ptr + 4 > decompressedData.Length) return pointData;
                int z = LorriRaUtility.raw_byte_to_int(decompressedData, (int)ptr);
                ptr += 4;
                double zDouble = (1.05 * z - 80532636.7625) / int.MaxValue;
                pointData.Points[3 * i + 2] = (float)zDouble;
                if (firstZ)
                {
                    pointData.AABB[0, 2] = Math.Min(pointData.AABB[0, 2], zDouble);
                    pointData.AABB[1, 2] = Math.Max(pointData.AABB[1, 2], zDouble);
                }
                else
                {
                    pointData.AABB[0, 2] = zDouble;
                    pointData.AABB[1, 2] = zDouble;
                    firstZ = true;
                }
            }

            // Check for color array
            if (ptr < decompressedData.Length)
            {
                // Without a flag byte, or with any value other than 1, Colors stays null.
                bool hasColors = decompressedData[ptr] == 1;
                ptr++;

                if (hasColors)
                {
                    pointData.AllocateColors();
                    for (uint i = 0; i < pointCount; i++)
                    {
                        if (ptr + 4 > decompressedData.Length) break;
                        byte r = decompressedData[ptr++];
                        byte g = decompressedData[ptr++];
                        byte b = decompressedData[ptr++];
                        byte a = decompressedData[ptr++];
                        pointData.Colors[4 * i] = r;
                        pointData.Colors[4 * i + 1] = g;
                        pointData.Colors[4 * i + 2] = b;
                        pointData.Colors[4 * i + 3] = a;
                    }
                }
            }

            return pointData;
        }

        /// <summary>
        /// Reads an int32 voxel count, then three uint16 coordinates per voxel (interleaved), then
        /// a flags byte. Bit 1 adds uint16 materials, bit 4 adds RGBA colors and bit 2 adds float32
        /// vectors, read in that order.
        /// </summary>
        public static VoxelData DecodeVoxelData(ushort clusterId, ulong cellId, byte layer, byte[] decompressedData)
        {
            uint ptr = 0;
            if (decompressedData.Length < 4) return null;

            uint voxelCount = (uint)LorriRaUtility.raw_byte_to_int(decompressedData, (int)ptr);
            ptr += 4;

            if (voxelCount == 0) return null;
            // This test asks for two bytes per voxel while coordinates take six; for example, 10
            // voxels pass with 20 bytes, though 60 are read.
            if ((ulong)voxelCount * 2 > (ulong)decompressedData.Length - ptr) return null;

            var voxelData = new VoxelData(clusterId, cellId, layer, voxelCount);

            // Read coordinates
            for (uint i = 0; i < voxelCount; i++)
            {
                // Short coordinate data returns the object early, with the remaining coordinates
                // zero and no optional arrays.
                if (ptr + 6 > decompressedData.Length) return voxelData;
                ushort x = LorriRaUtility.raw_byte_to_short(decompressedData, (int)ptr);
                ptr += 2;
                ushort y = LorriRaUtility.raw_byte_to_short(decompressedData, (int)ptr);
                ptr += 2;
                ushort z = LorriRaUtility.raw_byte_to_short(decompressedData, (int)ptr);
                ptr += 2;
                voxelData.Coordinates[3 * i] = x;
                voxelData.Coordinates[3 * i + 1] = y;
                voxelData.Coordinates[3 * i + 2] = z;
            }

            // Check flags
            if (ptr < decompressedData.Length)
            {
                // The flags byte is read only when bytes remain; without it, all three optional
                // arrays stay null.
                byte flags = decompressedData[ptr++];

                if ((flags & 1) != 0)
                {
                    voxelData.AllocateMaterials();
                    for (uint i = 0; i < voxelCount; i++)
                    {
                        if (ptr + 2 > decompressedData.Length) break;
                        ushort mat = LorriRaUtility.raw_byte_to_short(decompressedData, (int)ptr);
                        ptr += 2;
                        voxelData.Materials[i] = mat;
                    }
                }

                // The colors block follows the materials block in the stream even though its bit
                // is higher. Reordering these blocks would shift every later offset.
                if ((flags & 4) != 0)
                {
                    voxelData.AllocateColors();
                    for (uint i = 0; i < voxelCount; i++)
                    {
                        if (ptr + 4 > decompressedData.Length) break;
                        byte r = decompressedData[ptr++];
                        byte g = decompressedData[ptr++];
                        byte b = decompressedData[ptr++];
                        byte a = decompressedData[ptr++];
                        voxelData.Colors[4 * i] = r;
                        voxelData.Colors[4 * i + 1] = g;
                        voxelData.Colors[4 * i + 2] = b;
                        voxelData.Colors[4 * i + 3] = a;
                    }
                }

                // Vectors come last and are read only as full 12-byte triples; a short tail leaves
                // zeros.
                if ((flags & 2) != 0)
                {
                    voxelData.AllocateVectors();
                    for (uint i = 0; i < voxelCount; i++)
                    {
                        if (ptr + 12 > decompressedData.Length) break;
                        float vx = LorriRaUtility.raw_byte_to_float(decompressedData, (int)ptr);
                        ptr += 4;
                        float vy = LorriRaUtility.raw_byte_to_float(decompressedData, (int)ptr);
                        ptr += 4;
                        float vz = LorriRaUtility.raw_byte_to_float(decompressedData, (int)ptr);
                        ptr += 4;
                        voxelData.Vectors[3 * i] = vx;
                        voxelData.Vectors[3 * i + 1] = vy;
                        voxelData.Vectors[3 * i + 2] = vz;
                    }
                }
            }

            return voxelData;
        }

        /// <summary>
        /// No parsing is done: the array reference is stored together with the caller's type,
        /// format and size, and only an empty array gives null.
        /// </summary>
        public static TextureData DecodeTextureData(ushort clusterId, ulong cellId, byte layer, byte textureType, byte format, ushort size, byte[] decompressedData)
        {
            if (decompressedData.Length == 0) return null;
            return new TextureData(clusterId, cellId, layer, textureType, format, size, decompressedData);
        }

        /// <summary>
        /// Same rule as textures: a non-empty array is wrapped as is, and an empty one gives null.
        /// </summary>
        public static DensityData DecodeDensityData(ushort clusterId, ulong cellId, byte layer, byte[] decompressedData)
        {
            if (decompressedData.Length == 0) return null;
            return new DensityData(clusterId, cellId, layer, decompressedData);
        }

        /// <summary>
        /// The block payload is kept undecoded; an empty array gives null.
        /// </summary>
        public static BlockData DecodeBlockData(ushort clusterId, ulong cellId, byte layer, byte[] decompressedData)
        {
            if (decompressedData.Length == 0) return null;
            return new BlockData(clusterId, cellId, layer, decompressedData);
        }

        /// <summary>
        /// Reads an int32 count followed by float32 x,y,z triples. Null on a bad header; short data
        /// stops the loop and keeps zeros.
        /// </summary>
        public static VectorData DecodeVectorData(ushort clusterId, ulong cellId, byte layer, byte[] decompressedData)
        {
            uint ptr = 0;
            if (decompressedData.Length < 4) return null;

            uint vectorCount = (uint)LorriRaUtility.raw_byte_to_int(decompressedData, (int)ptr);
            ptr += 4;

            if (vectorCount == 0) return null;
            // This asks for four bytes per vector while each takes twelve, so the loop's own check
            // guards the tail.
            if ((ulong)vectorCount * 4 > (ulong)decompressedData.Length - ptr) return null;

            var vectorData = new VectorData(clusterId, cellId, layer, vectorCount);

            for (uint i = 0; i < vectorCount; i++)
            {
                if (ptr + 12 > decompressedData.Length) break;
                float x = LorriRaUtility.raw_byte_to_float(decompressedData, (int)ptr);
                ptr += 4;
                float y = LorriRaUtility.raw_byte_to_float(decompressedData, (int)ptr);
                ptr += 4;
                float z = LorriRaUtility.raw_byte_to_float(decompressedData, (int)ptr);
                ptr += 4;
                vectorData.Vectors[3 * i] = x;
                vectorData.Vectors[3 * i + 1] = y;
                vectorData.Vectors[3 * i + 2] = z;
            }

            return vectorData;
        }

        /// <summary>
        /// The composite payload is stored undecoded; an empty array gives null.
        /// </summary>
        public static SurfCompositeData DecodeCompositeData(ushort clusterId, ulong cellId, byte layer, byte[] decompressedData)
        {
            if (decompressedData.Length == 0) return null;
            return new SurfCompositeData(clusterId, cellId, layer, decompressedData);
        }
    }

    // Data buffer class for serialization
    [System.Serializable]
    public class DataBuffer
    {
        public object indices;
        public object headers;
        public object data;
    }

    /// <summary>
    /// Sized once at construction. Vertices and Faces are readonly references whose contents stay
    /// writable, and each optional array stays null until its Allocate method runs. Strides are 3
    /// for positions, normals and faces, 4 for colors and 2 per UV channel.
    /// </summary>
    public class MeshData
    {
        public readonly ushort ClusterId;
        public readonly ulong CellId;
        public readonly byte Layer;
        public readonly byte Submesh;
        public readonly uint VertexCount;
        public readonly uint FaceCount;
        public readonly float[] Vertices;
        public float[] Normals;
        public float[][] UVs;
        public byte[] Colors;
        public readonly uint[] Faces;
        public uint[] VoxelIndices;
        /// <summary>
        /// AABB[0, axis] holds the minimum and AABB[1, axis] the maximum, with axis 0, 1 and 2 for
        /// X, Y and Z.
        /// </summary>
        public readonly double[,] AABB;
        public bool HasNormals { get; private set; }
        /// <summary>
        /// Set only by AllocateVertexUVChannels; there is no separate flag for UVs.
        /// </summary>
        public byte UVChannelCount { get; private set; }
        public bool HasColors { get; private set; }
        public bool HasVoxelIndices { get; private set; }
        /// <summary>
        /// The constructor sets this to 1.0.
        /// </summary>
        public float UVScale;

        public MeshData(ushort clusterId, ulong cellId, byte layer, byte submesh,
            uint vertexCount, uint faceCount)
        {
            ClusterId = clusterId;
            CellId = cellId;
            Layer = layer;
            Submesh = submesh;
            VertexCount = vertexCount;
            FaceCount = faceCount;
            HasNormals = false;
            UVChannelCount = 0;
            HasColors = false;
            HasVoxelIndices = false;
            Vertices = new float[3 * VertexCount];
            Faces = new uint[3 * FaceCount];
            AABB = new double[2, 3];
            UVScale = 1.0f;
        }

        /// <summary>
        /// Calling any Allocate method again replaces the array with a fresh zeroed one, discarding
        /// earlier contents.
        /// </summary>
        public void AllocateVertexNormals()
        {
            HasNormals = true;
            Normals = new float[3 * VertexCount];
        }

        /// <summary>
        /// Allocates one array of 2 * VertexCount floats per channel; a count of 0 gives an empty
        /// outer array.
        /// </summary>
        public void AllocateVertexUVChannels(byte channelCount)
        {
            UVChannelCount = channelCount;
            UVs = new float[channelCount][];
            for (byte i = 0; i < channelCount; i++)
            {
                UVs[i] = new float[2 * VertexCount];
            }
        }

        public void AllocateVertexColors()
        {
            HasColors = true;
            Colors = new byte[4 * VertexCount];
        }

        /// <summary>
        /// Allocates one uint per vertex, stride 1.
        /// </summary>
        public void AllocateVoxelIndices()
        {
            HasVoxelIndices = true;
            VoxelIndices = new uint[VertexCount];
        }
    }

    /// <summary>
    /// Keeps the caller's array reference. Size and Format are stored as given and are not compared
    /// with Data.Length.
    /// </summary>
    public class TextureData
    {
        public readonly ushort ClusterId;
        public readonly ulong CellId;
        public readonly byte Layer;
        public readonly byte TextureType;
        public readonly byte Format;
        public readonly ushort Size;
        public readonly byte[] Data;

        public TextureData(ushort clusterId, ulong cellId, byte layer,
                         byte textureType, byte format, ushort size, byte[] data)
        {
            ClusterId = clusterId;
            CellId = cellId;
            Layer = layer;
            TextureType = textureType;
            Format = format;
            Size = size;
            Data = data;
        }
    }

    /// <summary>
    /// Points has stride 3, Colors has stride 4 and is null until AllocateColors runs, and AABB
    /// uses the same layout as in MeshData.
    /// </summary>
    public class PointData
    {
        public readonly ushort ClusterId;
        public readonly ulong CellId;
        public readonly byte Layer;
        public readonly uint PointCount;
        public readonly float[] Points;
        public byte[] Colors { get; private set; }
        public readonly double[,] AABB;

        public PointData(ushort clusterId, ulong cellId, byte layer, uint pointCount)
        {
            ClusterId = clusterId;
            CellId = cellId;
            Layer = layer;
            PointCount = pointCount;
            Points = new float[3 * pointCount];
            AABB = new double[2, 3];
        }

        public void AllocateColors()
        {
            Colors = new byte[4 * PointCount];
        }
    }

    /// <summary>
    /// Coordinates are uint16 with stride 3. Materials has stride 1, Colors stride 4 and Vectors
    /// stride 3, each null until allocated.
    /// </summary>
    public class VoxelData
    {
        public readonly ushort ClusterId;
        public readonly ulong CellId;
        public readonly byte Layer;
        public readonly uint VoxelCount;
        public readonly ushort[] Coordinates;
        public ushort[] Materials { get; private set; }
        public byte[] Colors { get; private set; }
        public float[] Vectors { get; private set; }

        public VoxelData(ushort clusterId, ulong cellId, byte layer, uint voxelCount)
        {
            ClusterId = clusterId;
            CellId = cellId;
            Layer = layer;
            VoxelCount = voxelCount;
            Coordinates = new ushort[3 * voxelCount];
        }

        public void AllocateMaterials()
        {
            Materials = new ushort[VoxelCount];
        }

        public void AllocateColors()
        {
            Colors = new byte[4 * VoxelCount];
        }

        public void AllocateVectors()
        {
            Vectors = new float[3 * VoxelCount];
        }
    }

    /// <summary>
    /// Wraps the caller's array reference together with the cell identifiers.
    /// </summary>
    public class DensityData
    {
        public readonly ushort ClusterId;
        public readonly ulong CellId;
        public readonly byte Layer;
        public readonly byte[] Data;

        public DensityData(ushort clusterId, ulong cellId, byte layer, byte[] data)
        {
            ClusterId = clusterId;
            CellId = cellId;
            Layer = layer;
            Data = data;
        }
    }

    /// <summary>
    /// Same shape as DensityData: identifiers plus the undecoded array.
    /// </summary>
    public class BlockData
    {
        public readonly ushort ClusterId;
        public readonly ulong CellId;
        public readonly byte Layer;
        public readonly byte[] Data;

        public BlockData(ushort clusterId, ulong cellId, byte layer, byte[] data)
        {
            ClusterId = clusterId;
            CellId = cellId;
            Layer = layer;
            Data = data;
        }
    }

    /// <summary>
    /// Vectors holds x,y,z per entry, stride 3, sized from the count header.
    /// </summary>
    public class VectorData
    {
        public readonly ushort ClusterId;
        public readonly ulong CellId;
        public readonly byte Layer;
        public readonly uint VectorCount;
        public readonly float[] Vectors;

        public VectorData(ushort clusterId, ulong cellId, byte layer, uint vectorCount)
        {
            ClusterId = clusterId;
            CellId = cellId;
            Layer = layer;
            VectorCount = vectorCount;
            Vectors = new float[3 * vectorCount];
        }
    }

    /// <summary>
    /// Same shape as DensityData, for composite payloads.
    /// </summary>
    public class SurfCompositeData
    {
        public readonly ushort ClusterId;
        public readonly ulong CellId;
        public readonly byte Layer;
        public readonly byte[] Data;

        public SurfCompositeData(ushort clusterId, ulong cellId, byte layer, byte[] data)
        {
            ClusterId = clusterId;
            CellId = cellId;
            Layer = layer;
            Data = data;
        }
    }

    /// <summary>
    /// Every method reads or changes the dictionary only while holding _lockObject, so calls from
    /// different threads see a consistent map. The returned cell objects themselves are not guarded
    /// by this lock.
    /// </summary>
    public class LorriRaCellCache
    {
        private readonly Dictionary<ulong, LorriRaCellData> _cells;
        private readonly object _lockObject = new object();

        public LorriRaCellCache()
        {
            _cells = new Dictionary<ulong, LorriRaCellData>();
        }

        /// <summary>
        /// Lookup and insertion happen under one lock, so concurrent callers asking for the same id
        /// get the same instance.
        /// </summary>
        public LorriRaCellData GetOrCreateCell(ulong cellId)
        {
            lock (_lockObject)
            {
                if (!_cells.TryGetValue(cellId, out var cellData))
                {
                    cellData = new LorriRaCellData(cellId);
                    _cells[cellId] = cellData;
                }
                return cellData;
            }
        }

        public void RemoveCell(ulong cellId)
        {
            lock (_lockObject)
            {
                // Release runs while the lock is held and before the entry is removed. An unknown
                // id does nothing.
                if (_cells.TryGetValue(cellId, out var cell))
                {
                    cell.Release();
                    _cells.Remove(cellId);
                }
            }
        }

        public void Clear()
        {
            lock (_lockObject)
            {
                // Releases every cell and then empties the map, so the dictionary is not changed
                // during the foreach.
                foreach (var cell in _cells.Values)
                {
                    cell.Release();
                }
                _cells.Clear();
            }
        }

        public int Count
        {
            get
            {
                lock (_lockObject)
                {
                    // The value is read under the lock but can be stale as soon as the lock is
                    // released.
                    return _cells.Count;
                }
            }
        }
    }
}
