/*
 * Implements ILorriRaRenderer while drawing nothing: every Bake method returns a new NullResource,
 * and every scene, cell and origin method has an empty body. No state is kept between calls, so
 * calls may come in any order.
 */
using System.Collections.Generic;

namespace CloudClient.LorriRa
{
	public class NullRenderer : ILorriRaRenderer
	{
		/// <summary>
		/// Each call hands back a separate instance, so the caller receives its own object per
		/// slot; all arguments go unread.
		/// </summary>
		public ILorriRaCellResource BakeCellMesh(ushort clusterId, ulong cellId, byte layer, byte submesh, MeshData meshData)
		{
			return new NullResource();
		}

		public ILorriRaCellResource BakeCellPoints(ushort clusterId, ulong cellId, byte layer, PointData pointData)
		{
			return new NullResource();
		}

		public ILorriRaCellResource BakeCellTexture(ushort clusterId, ulong cellId, byte layer, byte textureType, TextureData textureData)
		{
			return new NullResource();
		}

		public ILorriRaCellResource BakeCellVoxels(ushort clusterId, ulong cellId, byte layer, VoxelData voxelData)
		{
			return new NullResource();
		}

		public ILorriRaCellResource BakeCellDensity(ushort clusterId, ulong cellId, byte layer, DensityData densityData)
		{
			return new NullResource();
		}

		public ILorriRaCellResource BakeCellBlocks(ushort clusterId, ulong cellId, byte layer, BlockData blockData)
		{
			return new NullResource();
		}

		public ILorriRaCellResource BakeCellVectors(ushort clusterId, ulong cellId, byte layer, VectorData vectorData)
		{
			return new NullResource();
		}

		public ILorriRaCellResource BakeCellComposite(ushort clusterId, ulong cellId, byte layer, SurfCompositeData compositeData)
		{
			return new NullResource();
		}

		/// <summary>
		/// Begin, Clear and the notification methods below accept their calls and change nothing.
		/// </summary>
		public void Begin()
		{
		}

		public void Clear()
		{
		}

		public void InvalidateCell(ulong cell)
		{
		}

		public void NewScene(Dictionary<ulong, bool[]> nextSceneData)
		{
		}

		public void NotifyCellComplete(LorriRaCellData cellData)
		{
		}

		public void NotifyCellDestroyed(ulong cellId)
		{
		}

		public void SetLorriRaOrigin(double x, double y, double z)
		{
		}

		/// <summary>
		/// Neither the scene data nor the cell cache is read.
		/// </summary>
		public void SwapScene(Dictionary<ulong, bool[]> nextSceneData, LorriRaCellCache cellCache)
		{
		}
	}
}
