/*
 * Integer codes for entity kinds and for spatial attribute kinds. Each EntityType value is a
 * different power of two, from 2^1 up to 2^30, so the codes can be combined with bitwise OR and
 * tested with AND; 2^30 is the largest power of two that is still a positive int. Attribute uses
 * the plain sequential values 0 to 4, so its codes are single choices and cannot be combined.
 */
using System;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace CloudClient.LorriRa.SpatialLambda
{
    /// <summary>
    /// Defines the types of entities supported by the LorriRa system.
    /// </summary>
    public class EntityType
    {
        /// <summary>
        /// Example of combining: View | Mesh is 2 + 4096 = 4098, and (4098 &amp; Mesh) != 0
        /// confirms that Mesh is set.
        /// </summary>
        public const int View = 2;
        public const int Project = 4;
        public const int VoxelTerrain = 8;
        public const int VoxelOperations = 16;
        public const int BlockModel = 32;
        public const int PointCloud = 64;
        public const int VoxelGenerator = 128;
        public const int PointCloudRaw = 256;
        public const int HeightmapRaw = 512;
        public const int BlockModelRaw = 1024;
        public const int MeshRaw = 2048;
        public const int Mesh = 4096;
        public const int Ortho = 8192;
        public const int Program = 16384;
        public const int Folder = 32768;
        public const int RawDensity = 65536;
        public const int IndexedDensity = 131072;
        public const int MaterialTracking = 262144;
        public const int VoxelMesh = 524288;
        public const int DrillHoles = 1048576;
        public const int DrillHolesRaw = 2097152;
        public const int IndexedOrtho = 4194304;
        public const int VoxelPoints = 8388608;
        public const int VoxelPlane = 16777216;
        public const int WMSOrtho = 33554432;
        public const int VoxelOrtho = 67108864;
        public const int WMSTOrtho = 134217728;
        public const int TerrainComposite = 268435456;
        public const int GeoChemRaw = 536870912;
        public const int GeoChem = 1073741824;
    }

    /// <summary>
    /// Defines the types of spatial attributes that can be processed by spatial lambda functions.
    /// </summary>
    public class Attribute
    {
        /// <summary>
        /// Zero means no attribute; the remaining codes follow one after another.
        /// </summary>
        public const int None = 0;
        public const int Volume = 1;
        public const int Material = 2;
        public const int Color = 3;
        public const int Vector = 4;
    }
}
