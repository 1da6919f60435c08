/*
 * Keeps the data of one cell as a set of layers keyed by a byte layer id, where each layer
 * subclass owns one or more ILorriRaCellResource slots and releases them on request. Each Set
 * method in LorriRaCellData takes the shared lock, finds the layer of the kind it needs or
 * replaces whatever layer sat under that id, then releases the resource already in the target slot
 * and stores a new NullResource there. Release walks every layer, releases it and empties the map,
 * so the cell then holds no layers until a Set call adds one.
 */
using System.Collections.Generic;

namespace CloudClient.LorriRa
{
	public class LorriRaCellDataLayer
	{
		/// <summary>
		/// The base holds no resources and does nothing; each subclass overrides this to release
		/// its own slots.
		/// </summary>
		public virtual void Release()
		{
		}
	}

	public class LorriRaCellDataLayerMesh : LorriRaCellDataLayer
	{
		/// <summary>
		/// Indexed by the submesh number passed to SetMeshData; a slot stays null until that
		/// submesh is first set.
		/// </summary>
		public ILorriRaCellResource[] meshes = new ILorriRaCellResource[7]; // 7 submeshes

		public override void Release()
		{
			// Null slots are skipped, so a layer with only some submeshes set releases just those.
			for (int i = 0; i < meshes.Length; i++)
			{
				if (meshes[i] != null)
				{
					meshes[i].Release();
				}
			}
		}
	}

	public class LorriRaCellDataLayerOrtho : LorriRaCellDataLayer
	{
		/// <summary>
		/// Indexed by textureType in SetTextureData; slots that were never set stay null and are
		/// skipped here.
		/// </summary>
		public ILorriRaCellResource[] textures = new ILorriRaCellResource[3]; // 3 texture types

		public override void Release()
		{
			for (int i = 0; i < textures.Length; i++)
			{
				if (textures[i] != null)
				{
					textures[i].Release();
				}
			}
		}
	}

	public class LorriRaCellDataLayerPoints : LorriRaCellDataLayer
	{
		/// <summary>
		/// Null until SetPointData first runs on this layer, hence the null-conditional release.
		/// </summary>
		public ILorriRaCellResource points;

		public override void Release()
		{
			points?.Release();
		}
	}

	public class LorriRaCellDataLayerVoxels : LorriRaCellDataLayer
	{
		public ILorriRaCellResource voxels;

		public override void Release()
		{
			voxels?.Release();
		}
	}

	public class LorriRaCellDataLayerDensity : LorriRaCellDataLayer
	{
		public ILorriRaCellResource density;

		public override void Release()
		{
			density?.Release();
		}
	}

	public class LorriRaCellDataLayerBlocks : LorriRaCellDataLayer
	{
		public ILorriRaCellResource blocks;

		public override void Release()
		{
			blocks?.Release();
		}
	}

	public class LorriRaCellDataLayerVectors : LorriRaCellDataLayer
	{
		public ILorriRaCellResource vectors;

		public override void Release()
		{
			vectors?.Release();
		}
	}

	public class LorriRaCellDataLayerComposite : LorriRaCellDataLayer
	{
		public ILorriRaCellResource composite;

		public override void Release()
		{
			composite?.Release();
		}
	}

	public class LorriRaCellData
	{
		public readonly ulong CellId;
		/// <summary>
		/// Each layer id maps to exactly one layer object, so one id holds only one layer kind at a
		/// time.
		/// </summary>
		private readonly Dictionary<byte, LorriRaCellDataLayer> _layers;
		/// <summary>
		/// Guards _layers and every slot inside the layers; all Set methods and Release take it, so
		/// a replace and a release never interleave.
		/// </summary>
		private readonly object _lockObject = new object();

		public LorriRaCellData(ulong cellId)
		{
			CellId = cellId;
			_layers = new Dictionary<byte, LorriRaCellDataLayer>();
		}

		public void SetMeshData(byte layer, byte submesh, MeshData meshData)
		{
			lock (_lockObject)
			{
				// A layer id holding a different layer kind is released and replaced by a fresh mesh
				// layer.
				if (!_layers.TryGetValue(layer, out var cellDataLayer) || !(cellDataLayer is LorriRaCellDataLayerMesh meshLayer))
				{
					meshLayer = new LorriRaCellDataLayerMesh();
					// The displaced layer is released before its dictionary entry is overwritten,
					// so its resources are not dropped still held.
					cellDataLayer?.Release();
					_layers[layer] = meshLayer;
				}

				// A submesh of 7 or more still creates or replaces the layer but fills no slot:
				// submesh 9 against the 7-slot array skips this block entirely.
				if (submesh < meshLayer.meshes.Length)
				{
					// The old resource is released before being overwritten, so setting the same
					// submesh twice frees the first one.
					meshLayer.meshes[submesh]?.Release();
					meshLayer.meshes[submesh] = new NullResource();
				}
			}
		}

		public void SetPointData(byte layer, PointData pointData)
		{
			lock (_lockObject)
			{
				// Same find-or-replace as the mesh case: if layer 2 holds a mesh layer, that layer
				// and all its submeshes are released and a points layer takes its place.
				if (!_layers.TryGetValue(layer, out var cellDataLayer) || !(cellDataLayer is LorriRaCellDataLayerPoints pointsLayer))
				{
					pointsLayer = new LorriRaCellDataLayerPoints();
					cellDataLayer?.Release();
					_layers[layer] = pointsLayer;
				}

				pointsLayer.points?.Release();
				pointsLayer.points = new NullResource();
			}
		}

		public void SetTextureData(byte layer, byte textureType, TextureData textureData)
		{
			lock (_lockObject)
			{
				if (!_layers.TryGetValue(layer, out var cellDataLayer) || !(cellDataLayer is LorriRaCellDataLayerOrtho textureLayer))
				{
					textureLayer = new LorriRaCellDataLayerOrtho();
					cellDataLayer?.Release();
					_layers[layer] = textureLayer;
				}

				// Texture types 0 to 2 fill a slot; a type of 3 or more only ensures the layer
				// exists.
				if (textureType < textureLayer.textures.Length)
				{
					textureLayer.textures[textureType]?.Release();
					textureLayer.textures[textureType] = new NullResource();
				}
			}
		}

		public void SetVoxelData(byte layer, VoxelData voxelData)
		{
			lock (_lockObject)
			{
				if (!_layers.TryGetValue(layer, out var cellDataLayer) || !(cellDataLayer is LorriRaCellDataLayerVoxels voxelsLayer))
				{
					voxelsLayer = new LorriRaCellDataLayerVoxels();
					cellDataLayer?.Release();
					_layers[layer] = voxelsLayer;
				}

				voxelsLayer.voxels?.Release();
				voxelsLayer.voxels = new NullResource();
			}
		}

		public void SetDensityData(byte layer, DensityData densityData)
		{
			lock (_lockObject)
			{
				if (!_layers.TryGetValue(layer, out var cellDataLayer) || !(cellDataLayer is LorriRaCellDataLayerDensity densityLayer))
				{
					densityLayer = new LorriRaCellDataLayerDensity();
					cellDataLayer?.Release();
					_layers[layer] = densityLayer;
				}

				densityLayer.density?.Release();
				densityLayer.density = new NullResource();
			}
		}

		public void SetBlockData(byte layer, BlockData blockData)
		{
			lock (_lockObject)
			{
				if (!_layers.TryGetValue(layer, out var cellDataLayer) || !(cellDataLayer is LorriRaCellDataLayerBlocks blocksLayer))
				{
					blocksLayer = new LorriRaCellDataLayerBlocks();
					cellDataLayer?.Release();
					_layers[layer] = blocksLayer;
				}

				blocksLayer.blocks?.Release();
				blocksLayer.blocks = new NullResource();
			}
		}

		public void SetVectorData(byte layer, VectorData vectorData)
		{
			lock (_lockObject)
			{
				if (!_layers.TryGetValue(layer, out var cellDataLayer) || !(cellDataLayer is LorriRaCellDataLayerVectors vectorsLayer))
				{
					vectorsLayer = new LorriRaCellDataLayerVectors();
					cellDataLayer?.Release();
					_layers[layer] = vectorsLayer;
				}

				vectorsLayer.vectors?.Release();
				vectorsLayer.vectors = new NullResource();
			}
		}

		public void SetCompositeData(byte layer, SurfCompositeData compositeData)
		{
			lock (_lockObject)
			{
				if (!_layers.TryGetValue(layer, out var cellDataLayer) || !(cellDataLayer is LorriRaCellDataLayerComposite compositeLayer))
				{
					compositeLayer = new LorriRaCellDataLayerComposite();
					cellDataLayer?.Release();
					_layers[layer] = compositeLayer;
				}

				compositeLayer.composite?.Release();
				compositeLayer.composite = new NullResource();
			}
		}

		/// <summary>
		/// Frees every resource the cell holds and leaves it empty but reusable.
		/// </summary>
		public void Release()
		{
			lock (_lockObject)
			{
				foreach (var layer in _layers.Values)
				{
					layer.Release();
				}
				// Cleared after releasing, so later Set calls build fresh layers instead of
				// writing into released ones.
				_layers.Clear();
			}
		}
	}
}
