/*
 * Describes a surface layer made of a version, an index page version, an id, a bounding box of six
 * doubles and the property map, with no config string. It writes these to a stream and reads them
 * back. Serialize and Deserialize must keep the same field order. Clone gives a copy whose
 * property map is separate from the original's.
 */
using System.IO;
namespace LorriRa
{
	public class LorriRaMetaLayerVOXPC : LorriRaMetaLayer
	{
		/// <summary>
		/// Box corners: all three Min values come first in the stream, then the three Max values.
		/// </summary>
		public double AABB_Min_X = 0;
		public double AABB_Min_Y = 0;
		public double AABB_Min_Z = 0;
		public double AABB_Max_X = 0;
		public double AABB_Max_Y = 0;
		public double AABB_Max_Z = 0;

		public LorriRaMetaLayerVOXPC() : base(LorriRaMetaID.META_SURFACE_LAYER_VOXPC) { }
		
		public override void Serialize(System.IO.Stream array)
		{
			// The base element's data comes first, matching the base call at the start of
			// Deserialize.
			base.Serialize (array);
			LorriRaMetaSerializer.SerializeUShort (this.Version, array);
			LorriRaMetaSerializer.SerializeUShort (this.IndexPageVersion, array);
			LorriRaMetaSerializer.SerializeStr (this.Id, array);
			LorriRaMetaSerializer.SerializeDouble (this.AABB_Min_X, array);
			LorriRaMetaSerializer.SerializeDouble (this.AABB_Min_Y, array);
			LorriRaMetaSerializer.SerializeDouble (this.AABB_Min_Z, array);
			LorriRaMetaSerializer.SerializeDouble (this.AABB_Max_X, array);
			LorriRaMetaSerializer.SerializeDouble (this.AABB_Max_Y, array);
			LorriRaMetaSerializer.SerializeDouble (this.AABB_Max_Z, array);
			// Properties follow the box directly, since this layer has no Config between Id and
			// the box.
			this.SerializeProperties (array);
		}

		public override void Deserialize(System.IO.Stream array)
		{
			base.Deserialize (array);
			this.Version         = LorriRaMetaSerializer.DeserializeUShort (array);
			this.IndexPageVersion = LorriRaMetaSerializer.DeserializeUShort (array);
			this.Id              = LorriRaMetaSerializer.DeserializeStr (array);
			this.AABB_Min_X      = LorriRaMetaSerializer.DeserializeDouble (array);
			this.AABB_Min_Y      = LorriRaMetaSerializer.DeserializeDouble (array);
			this.AABB_Min_Z      = LorriRaMetaSerializer.DeserializeDouble (array);
			this.AABB_Max_X      = LorriRaMetaSerializer.DeserializeDouble (array);
			this.AABB_Max_Y      = LorriRaMetaSerializer.DeserializeDouble (array);
			this.AABB_Max_Z      = LorriRaMetaSerializer.DeserializeDouble (array);
			this.DeserializeProperties (array);
		}

		/// <summary>
		/// Only Properties needs a new container; every other field is a number or an immutable
		/// string.
		/// </summary>
		public override LorriRaMetaElement Clone()
		{
			return new LorriRaMetaLayerVOXPC()
			{
				Version = this.Version,
				IndexPageVersion = this.IndexPageVersion,
				Id = this.Id,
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
