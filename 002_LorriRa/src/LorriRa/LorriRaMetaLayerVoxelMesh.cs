/*
 * Describes a voxel mesh layer: a query string, a config, three color slots, a mesh count and a
 * bounding box, plus the usual version, index page version, id and property map. Serialize writes
 * these in one fixed order and Deserialize reads them in that same order. Every field added here
 * has to go into both methods at the same position. Clone copies all fields and gives the copy its
 * own property map.
 */
using System.IO;
namespace LorriRa
{
	public class LorriRaMetaLayerVoxelMesh : LorriRaMetaLayer
	{
		public double AABB_Min_X = 0;
		public double AABB_Min_Y = 0;
		public double AABB_Min_Z = 0;
		public double AABB_Max_X = 0;
		public double AABB_Max_Y = 0;
		public double AABB_Max_Z = 0;
		/// <summary>
		/// Written through the Base64 helpers, unlike Query and the color attribute strings.
		/// </summary>
		public string Config;
		public string Query;
		/// <summary>
		/// Three color slots, each a string followed by two doubles. Serialize writes each slot as
		/// one group, in order 1, 2, 3.
		/// </summary>
		public string ColorAttr1;
		public double ColorMin1;
		public double ColorMax1;
		public string ColorAttr2;
		public double ColorMin2;
		public double ColorMax2;
		public string ColorAttr3;
		public double ColorMin3;
		public double ColorMax3;
		/// <summary>
		/// Written with the unsigned int helper, between the third color slot and the box.
		/// </summary>
		public uint meshCount;
		
		public LorriRaMetaLayerVoxelMesh() : base(LorriRaMetaID.META_SURFACE_LAYER_VOXMESH) { }
		
		public override void Serialize(System.IO.Stream array)
		{
			base.Serialize (array);
			LorriRaMetaSerializer.SerializeUShort (this.Version, array);
			LorriRaMetaSerializer.SerializeUShort (this.IndexPageVersion, array);
			LorriRaMetaSerializer.SerializeStr (this.Id, array);
			// In the stream Query comes before Config, the reverse of their order in Clone; only
			// the stream order matters when reading.
			LorriRaMetaSerializer.SerializeStr (this.Query, array);
			LorriRaMetaSerializer.SerializeBase64 (this.Config, array);
			
			// First slot: the name is read as a string and the two doubles follow at once, so a
			// slot's three values always sit together.
			LorriRaMetaSerializer.SerializeStr (this.ColorAttr1, array);
			LorriRaMetaSerializer.SerializeDouble (this.ColorMin1, array);
			LorriRaMetaSerializer.SerializeDouble (this.ColorMax1, array);
			
			LorriRaMetaSerializer.SerializeStr (this.ColorAttr2, array);
			LorriRaMetaSerializer.SerializeDouble (this.ColorMin2, array);
			LorriRaMetaSerializer.SerializeDouble (this.ColorMax2, array);
			
			LorriRaMetaSerializer.SerializeStr (this.ColorAttr3, array);
			LorriRaMetaSerializer.SerializeDouble (this.ColorMin3, array);
			LorriRaMetaSerializer.SerializeDouble (this.ColorMax3, array);
			// meshCount sits after the color slots and before the box. Moving it would shift every
			// double that follows.
			LorriRaMetaSerializer.SerializeUInt (this.meshCount, array);
			// The box is written last before properties, unlike IDXMesh, where it follows Config
			// directly.
			LorriRaMetaSerializer.SerializeDouble (this.AABB_Min_X, array);
			LorriRaMetaSerializer.SerializeDouble (this.AABB_Min_Y, array);
			LorriRaMetaSerializer.SerializeDouble (this.AABB_Min_Z, array);
			LorriRaMetaSerializer.SerializeDouble (this.AABB_Max_X, array);
			LorriRaMetaSerializer.SerializeDouble (this.AABB_Max_Y, array);
			LorriRaMetaSerializer.SerializeDouble (this.AABB_Max_Z, array);
			
			this.SerializeProperties (array);
		}

		public override void Deserialize(System.IO.Stream array)
		{
			base.Deserialize (array);
			// The reads follow Serialize exactly: header values, Query, Config, slots 1 to 3,
			// meshCount, box, properties.
			this.Version         = LorriRaMetaSerializer.DeserializeUShort (array);
			this.IndexPageVersion = LorriRaMetaSerializer.DeserializeUShort (array);
			this.Id              = LorriRaMetaSerializer.DeserializeStr (array);
			this.Query           = LorriRaMetaSerializer.DeserializeStr (array);
			this.Config          = LorriRaMetaSerializer.DeserializeBase64 (array);
			
			this.ColorAttr1 = LorriRaMetaSerializer.DeserializeStr (array);
			this.ColorMin1  = LorriRaMetaSerializer.DeserializeDouble (array);
			this.ColorMax1  = LorriRaMetaSerializer.DeserializeDouble (array);
			
			this.ColorAttr2 = LorriRaMetaSerializer.DeserializeStr (array);
			this.ColorMin2  = LorriRaMetaSerializer.DeserializeDouble (array);
			this.ColorMax2  = LorriRaMetaSerializer.DeserializeDouble (array);
			
			this.ColorAttr3 = LorriRaMetaSerializer.DeserializeStr (array);
			this.ColorMin3  = LorriRaMetaSerializer.DeserializeDouble (array);
			this.ColorMax3  = LorriRaMetaSerializer.DeserializeDouble (array);
			this.meshCount  = LorriRaMetaSerializer.DeserializeUInt (array);
			this.AABB_Min_X = LorriRaMetaSerializer.DeserializeDouble (array);
			this.AABB_Min_Y = LorriRaMetaSerializer.DeserializeDouble (array);
			this.AABB_Min_Z = LorriRaMetaSerializer.DeserializeDouble (array);
			this.AABB_Max_X = LorriRaMetaSerializer.DeserializeDouble (array);
			this.AABB_Max_Y = LorriRaMetaSerializer.DeserializeDouble (array);
			this.AABB_Max_Z = LorriRaMetaSerializer.DeserializeDouble (array);
			
			this.DeserializeProperties (array);
		}

		public override LorriRaMetaElement Clone()
		{
			// A new property dictionary separates the clone's keys from the original's; the
			// strings and numbers can be copied as they are.
			return new LorriRaMetaLayerVoxelMesh()
			{
				Version      = this.Version,
				IndexPageVersion = this.IndexPageVersion,
				Id = this.Id,
				Config = this.Config,
				Query = this.Query,
				ColorAttr1 = this.ColorAttr1,
				ColorMin1 = this.ColorMin1,
				ColorMax1 = this.ColorMax1,
				ColorAttr2 = this.ColorAttr2,
				ColorMin2 = this.ColorMin2,
				ColorMax2 = this.ColorMax2,
				ColorAttr3 = this.ColorAttr3,
				ColorMin3 = this.ColorMin3,
				ColorMax3 = this.ColorMax3,
				meshCount = this.meshCount,
				AABB_Min_X = this.AABB_Min_X,
				AABB_Min_Y = this.AABB_Min_Y,
				AABB_Min_Z = this.AABB_Min_Z,
				AABB_Max_X = this.AABB_Max_X,
				AABB_Max_Y = this.AABB_Max_Y,
				AABB_Max_Z = this.AABB_Max_Z,
				Properties = new System.Collections.Generic.Dictionary<string, string>(this.Properties)
			};
		}
	}
}
