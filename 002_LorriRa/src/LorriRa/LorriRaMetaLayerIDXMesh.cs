/*
 * Describes an indexed-mesh surface layer as a Config string, a bounding box of six doubles, and
 * the version, index page version, id and property map that the other layers also carry. It writes
 * these to a stream and reads them back. Serialize and Deserialize walk the same fields in the
 * same order, so a change to one must be made to the other or written streams stop reading back.
 * Clone builds a copy that can be edited without touching the original.
 */
using System.IO;
namespace LorriRa
{
	public class LorriRaMetaLayerIDXMesh : LorriRaMetaLayer
	{
		/// <summary>
		/// Box corners: the three Min values are written before the three Max values, each in X, Y,
		/// Z order.
		/// </summary>
		public double AABB_Min_X = 0;
		public double AABB_Min_Y = 0;
		public double AABB_Min_Z = 0;
		public double AABB_Max_X = 0;
		public double AABB_Max_Y = 0;
		public double AABB_Max_Z = 0;
		public string Config;
		
		public LorriRaMetaLayerIDXMesh() : base(LorriRaMetaID.META_SURFACE_LAYER_IDXMESH) { }
		
		public override void Serialize(System.IO.Stream array)
		{
			// The base element's data is written before this layer's fields, and Deserialize
			// likewise calls the base first, so both sides stay aligned.
			base.Serialize (array);
			LorriRaMetaSerializer.SerializeUShort (this.Version, array);
			LorriRaMetaSerializer.SerializeUShort (this.IndexPageVersion, array);
			LorriRaMetaSerializer.SerializeStr (this.Id, array);
			
			// Config uses the Base64 helpers on both sides, while Id uses the plain string
			// helpers; swapping one helper without the other would misread everything after it.
			LorriRaMetaSerializer.SerializeBase64 (this.Config, array);
			LorriRaMetaSerializer.SerializeDouble (this.AABB_Min_X, array);
			LorriRaMetaSerializer.SerializeDouble (this.AABB_Min_Y, array);
			LorriRaMetaSerializer.SerializeDouble (this.AABB_Min_Z, array);
			LorriRaMetaSerializer.SerializeDouble (this.AABB_Max_X, array);
			LorriRaMetaSerializer.SerializeDouble (this.AABB_Max_Y, array);
			LorriRaMetaSerializer.SerializeDouble (this.AABB_Max_Z, array);
			
			// Properties come last, after the box, matching DeserializeProperties at the end of
			// Deserialize.
			this.SerializeProperties (array);
		}

		public override void Deserialize(System.IO.Stream array)
		{
			base.Deserialize (array);
			this.Version         = LorriRaMetaSerializer.DeserializeUShort (array);
			this.IndexPageVersion = LorriRaMetaSerializer.DeserializeUShort (array);
			this.Id              = LorriRaMetaSerializer.DeserializeStr (array);
			
			this.Config          = LorriRaMetaSerializer.DeserializeBase64 (array);
			this.AABB_Min_X = LorriRaMetaSerializer.DeserializeDouble (array);
			this.AABB_Min_Y = LorriRaMetaSerializer.DeserializeDouble (array);
			this.AABB_Min_Z = LorriRaMetaSerializer.DeserializeDouble (array);
			this.AABB_Max_X = LorriRaMetaSerializer.DeserializeDouble (array);
			this.AABB_Max_Y = LorriRaMetaSerializer.DeserializeDouble (array);
			this.AABB_Max_Z = LorriRaMetaSerializer.DeserializeDouble (array);
			
			this.DeserializeProperties (array);
		}

		/// <summary>
		/// Properties gets a new dictionary, so adding or removing keys on the clone leaves the
		/// original's map alone. The other fields are numbers or immutable strings, so copying them
		/// is enough.
		/// </summary>
		public override LorriRaMetaElement Clone()
		{
			return new LorriRaMetaLayerIDXMesh()
			{
				Version      = this.Version,
				IndexPageVersion = this.IndexPageVersion,
				Id = this.Id,
				Config = this.Config,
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
