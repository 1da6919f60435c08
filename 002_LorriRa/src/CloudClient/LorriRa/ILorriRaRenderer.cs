/*
 * Declares what a renderer gives the client. There is one Bake method for each kind of decoded
 * cell data, taking the cluster id, cell id and layer, plus a submesh or texture type where that
 * data has one, and returning an ILorriRaCellResource for that piece. Further calls cover the
 * scene: begin, clear, new and swapped scenes, the origin, and cells that are completed,
 * invalidated or destroyed.
 */
using System.Collections.Generic;

namespace CloudClient.LorriRa
{
    /// <summary>
    /// Turns decoded cell data into renderable resources and follows the scene's lifecycle.
    /// </summary>
    public interface ILorriRaRenderer
    {
        ILorriRaCellResource BakeCellMesh(ushort clusterId, ulong cellId, byte layer, byte submesh, MeshData meshData);
        ILorriRaCellResource BakeCellPoints(ushort clusterId, ulong cellId, byte layer, PointData pointData);
        ILorriRaCellResource BakeCellTexture(ushort clusterId, ulong cellId, byte layer, byte textureType, TextureData textureData);
        ILorriRaCellResource BakeCellVoxels(ushort clusterId, ulong cellId, byte layer, VoxelData voxelData);
        ILorriRaCellResource BakeCellDensity(ushort clusterId, ulong cellId, byte layer, DensityData densityData);
        ILorriRaCellResource BakeCellBlocks(ushort clusterId, ulong cellId, byte layer, BlockData blockData);
        ILorriRaCellResource BakeCellVectors(ushort clusterId, ulong cellId, byte layer, VectorData vectorData);
        ILorriRaCellResource BakeCellComposite(ushort clusterId, ulong cellId, byte layer, SurfCompositeData compositeData);
        void Begin();
        void Clear();
        void InvalidateCell(ulong cell);
        void NewScene(Dictionary<ulong, bool[]> nextSceneData);
        void NotifyCellComplete(LorriRaCellData cellData);
        void NotifyCellDestroyed(ulong cellId);
        void SetLorriRaOrigin(double x, double y, double z);
        void SwapScene(Dictionary<ulong, bool[]> nextSceneData, LorriRaCellCache cellCache);
    }
}
