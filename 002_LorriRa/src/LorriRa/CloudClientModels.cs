/*
 * Defines the integer codes shared by the client models: layer merge modes, metadata type and
 * surface layer identifiers, CSG operation codes, an ortho overlay value, texture pixel formats
 * and block model types, plus a voxel attribute enum and a matching set of bit masks. Each group
 * is its own numbering space starting at zero, so a value means something only together with its
 * group. Attribute identifiers and masks do not line up by position, so converting between them
 * needs an explicit mapping.
 */
using System.Text.Json.Serialization;

namespace LorriRa
{
    /// <summary>
    /// Merge mode codes are sequential rather than bit values, so they cannot be OR-ed together: 1
    /// | 2 = 3 is Override, not Min plus Max.
    /// </summary>
    public static class LorriRaLayerMergeMode
    {
        public const int None     = 0;
        public const int Min      = 1;
        public const int Max      = 2;
        public const int Override = 3;
    }

    public static class LorriRaMetaID
    {
        /// <summary>
        /// Type IDs and surface layer IDs overlap: 0 is both META_TYPE_SURFACE and
        /// META_SURFACE_LAYER_HM, so the field holding a value decides which list applies.
        /// </summary>
        public const int META_TYPE_SURFACE    = 0;
        public const int META_TYPE_ORTHOIMG   = 1;
        public const int META_TYPE_POINTCLOUD = 2;
        public const int META_TYPE_MESH       = 3;
        public const int META_TYPE_VOXELS     = 4;
        public const int META_TYPE_DENSITY    = 5;
        public const int META_TYPE_BLOCKTREE  = 6;
        public const int META_TYPE_VECTOR     = 7;
        public const int META_TYPE_SURFACE_COMPOSITE = 8;

        public const int META_SURFACE_LAYER_HM          = 0;
        public const int META_SURFACE_LAYER_BM          = 1;
        public const int META_SURFACE_LAYER_VG_PYTHON   = 2;
        public const int META_SURFACE_LAYER_VOXOP       = 3;
        public const int META_SURFACE_LAYER_HM_TEXT     = 4;
        public const int META_SURFACE_LAYER_MT          = 5;
        public const int META_SURFACE_LAYER_VOXMESH     = 6;
        public const int META_SURFACE_LAYER_IDXMESH     = 7;
        public const int META_SURFACE_LAYER_VOXPC       = 8;
        public const int META_SURFACE_LAYER_PLANEGEN    = 9;
        /// <summary>
        /// No layer constant has the value 10; the IDs jump from 9 to 11.
        /// </summary>
        public const int META_SURFACE_LAYER_ORTHO_VOX   = 11;
        public const int META_SURFACE_LAYER_SURF_COMPOSITE = 12;

        // CSG operation codes
        public const int META_OP_NONE         = 0;
        public const int META_OP_UNION        = 1;
        public const int META_OP_INTERSECTION = 2;
        public const int META_OP_COMPLEMENT   = 3;
        public const int META_OP_ATTRIBUTES   = 4;

        // Ortho overlay
        public const int ORTHO_OVERLAY_NONE  = 0;
        public const int ORTHO_OVERLAY_DIFF  = 1;

        // Texture pixel formats
        public const byte TEXTURE_PIXEL_FORMAT_NONE  = 0;
        public const byte TEXTURE_PIXEL_FORMAT_ATC   = 1;
        public const byte TEXTURE_PIXEL_FORMAT_DXT   = 2;
        public const byte TEXTURE_PIXEL_FORMAT_ETC   = 3;
        public const byte TEXTURE_PIXEL_FORMAT_BGRA  = 4;
        public const byte TEXTURE_PIXEL_FORMAT_JPEG  = 5;
        public const byte TEXTURE_PIXEL_FORMAT_PNG   = 6;

        // Block model types
        public const int META_BLOCKMODEL_TYPE_V0 = 0;
        public const int META_BLOCKMODEL_TYPE_V1 = 1;
        public const int META_BLOCKMODEL_TYPE_V2 = 2;
        public const int META_BLOCKMODEL_TYPE_V3 = 3;
        public const int META_BLOCKMODEL_TYPE_V4 = 4;
    }

    /// <summary>
    /// Values are sequential identifiers, not flags. Use LorriRaVoxelAttributeMask when a set of
    /// attributes is needed.
    /// </summary>
    public enum LorriRaVoxelAttribute
    {
        Color        = 0,
        Material     = 1,
        Volume       = 2,
        Normal       = 3,
        Tangent      = 4,
        UV           = 5,
        Vector       = 6,
        ColorDifference = 7,
        VoxelIndex   = 8,
        Faces        = 9,
    }

    /// <summary>
    /// Each mask is a distinct power of two, so masks combine with bitwise OR and are tested with
    /// AND, e.g. MaskVolume | MaskColor = 1 | 4 = 5. A mask is not 1 shifted by the enum value:
    /// Volume is 2 in LorriRaVoxelAttribute, yet MaskVolume is 1, and 1 &lt;&lt; 2 = 4 is
    /// MaskColor.
    /// </summary>
    public static class LorriRaVoxelAttributeMask
    {
        public const int MaskVolume          = 1;
        public const int MaskMaterial        = 2;
        public const int MaskColor           = 4;
        public const int MaskVector          = 8;
        public const int MaskNormal          = 16;
        public const int MaskTangent         = 32;
        public const int MaskUV              = 64;
        public const int MaskColorDifference = 128;
        public const int MaskVoxelIndex      = 256;
        public const int MaskFaces           = 512;
    }
}
