/*
 * Describes a surface layer with a bounding box and one extra raw byte, poly2d, along with the
 * usual version, index page version, id and property map. It writes these to a stream and reads
 * them back. Serialize and Deserialize use the same field order, with poly2d placed between Id and
 * the box. Clone returns a copy whose property map is separate from the original's.
 */
using System.IO;
namespace LorriRa
{
	public class LorriRaMetaLayerORTHOVOX : LorriRaMetaLayer
	{
		public double AABB_Min_X = 0;
		public double AABB_Min_Y = 0;
		public double AABB_Min_Z = 0;
		public double AABB_Max_X = 0;
		public double AABB_Max_Y = 0;
		public double AABB_Max_Z = 0;
		/// <summary>
		/// Stored and sent as one unsigned byte, so only values 0 to 255 exist.
		/// </summary>
		public byte poly2d  = 0;
		
		public LorriRaMetaLayerORTHOVOX() : base(LorriRaMetaID.META_SURFACE_LAYER_ORTHO_VOX) { }
		
		public override void Serialize(System.IO.Stream array)
		{
			base.Serialize (array);
			LorriRaMetaSerializer.SerializeUShort (this.Version, array);
			LorriRaMetaSerializer.SerializeUShort (this.IndexPageVersion, array);
			LorriRaMetaSerializer.SerializeStr (this.Id, array);
			// Written with no serializer helper, as exactly one byte right after Id; Deserialize
			// reads it at the same spot.
			array.WriteByte (this.poly2d);
			LorriRaMetaSerializer.SerializeDouble (this.AABB_Min_X, array);
			LorriRaMetaSerializer.SerializeDouble (this.AABB_Min_Y, array);
			LorriRaMetaSerializer.SerializeDouble (this.AABB_Min_Z, array);
			LorriRaMetaSerializer.SerializeDouble (this.AABB_Max_X, array);
			LorriRaMetaSerializer.SerializeDouble (this.AABB_Max_Y, array);
			LorriRaMetaSerializer.SerializeDouble (this.AABB_Max_Z, array);
			// The property map is written after the six box doubles, so it is also the last thing
			// Deserialize reads.
			this.SerializeProperties (array);
		}

		public override void Deserialize(System.IO.Stream array)
		{
			base.Deserialize (array);
			this.Version         = LorriRaMetaSerializer.DeserializeUShort (array);
			this.IndexPageVersion = LorriRaMetaSerializer.DeserializeUShort (array);
			this.Id              = LorriRaMetaSerializer.DeserializeStr (array);
			// ReadByte returns -1 at the end of the stream, and this cast turns that into 255, so
			// a truncated stream is not caught here.
			this.poly2d          = (byte)array.ReadByte ();
			this.AABB_Min_X      = LorriRaMetaSerializer.DeserializeDouble (array);
			this.AABB_Min_Y      = LorriRaMetaSerializer.DeserializeDouble (array);
			this.AABB_Min_Z      = LorriRaMetaSerializer.DeserializeDouble (array);
			this.AABB_Max_X      = LorriRaMetaSerializer.DeserializeDouble (array);
			this.AABB_Max_Y      = LorriRaMetaSerializer.DeserializeDouble (array);
			this.AABB_Max_Z      = LorriRaMetaSerializer.DeserializeDouble (array);
			
			this.DeserializeProperties (array);
		}

		/// <summary>
		/// The new dictionary keeps the clone's property edits apart from the original's; poly2d
		/// and the doubles are value types and are copied directly.
		/// </summary>
		public override LorriRaMetaElement Clone()
		{
			return new LorriRaMetaLayerORTHOVOX()
			{
				Version = this.Version,
				IndexPageVersion = this.IndexPageVersion,
				Id = this.Id,
				poly2d = this.poly2d,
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
