/*
 * Combines one child surface, or two, under an operation code, and carries a list of image
 * component bytes. Serialize writes the version, the code, the image list, OpA, OpB when present,
 * then the attributes and properties. Deserialize reads OpB only when OpId is not META_OP_NONE, so
 * OpB must be set exactly when the code differs from it. Each child is read through
 * DeserializeSurface.
 */
using System.IO;
using System.Collections.Generic;
namespace LorriRa
{
	public class LorriRaMetaSurfaceOperation : LorriRaMetaSurface
	{
		public byte OpId;
		public LorriRaMetaSurface OpA;
		public LorriRaMetaSurface OpB;
		public System.Collections.Generic.List<byte> ImageComponents = new System.Collections.Generic.List<byte> ();

		public LorriRaMetaSurfaceOperation (HashSet<LorriRaVoxelAttribute> Attributes) : base(Attributes) { }

		/// <summary>
		/// Returning true makes the base Serialize write 1, which DeserializeSurface passes on to
		/// createSurface as the complex flag.
		/// </summary>
		public override bool IsComplex()
		{
			return true;
		}

		public override void Serialize(System.IO.Stream array)
		{
			base.Serialize (array);
			LorriRaMetaSerializer.SerializeUShort (this.Version, array);
			array.WriteByte (this.OpId);
			// Both the count and each entry are one byte, so only lists of up to 255 entries
			// round-trip.
			array.WriteByte ((byte)(this.ImageComponents.Count));
			foreach (byte c in this.ImageComponents)
				array.WriteByte (c);
			
			// OpA is used directly and must be non-null when serializing.
			this.OpA.Serialize (array);
			if (this.OpB != null)
				this.OpB.Serialize (array);
			
			// The attribute count comes before the values, and the values are written in enum
			// declaration order.
			array.WriteByte ((byte)Attributes.Count);
			foreach (LorriRaVoxelAttribute att in System.Enum.GetValues(typeof(LorriRaVoxelAttribute))) {
				if (this.Attributes.Contains (att)) {
					array.WriteByte ((byte)att);
				}
			}
			this.SerializeProperties (array);
		}
		
		private LorriRaMetaSurface DeserializeSurface (Stream array)
		{
			// Reads the type byte, then the complex flag (1 means complex); the factory creates
			// the matching class, and that instance reads the rest.
			int type = array.ReadByte ();
			int complex = array.ReadByte ();
			LorriRaMetaSurface res = LorriRaMetaSerializer.createSurface (type, complex == 1);
			res.Deserialize (array);
			return res;
		}

		public override void Deserialize(System.IO.Stream array)
		{
			base.Deserialize (array);
			this.Version = LorriRaMetaSerializer.DeserializeUShort (array);
			this.OpId = (byte)array.ReadByte ();
			int imageCount = array.ReadByte ();
			// The list already exists from its field initializer, so it is cleared first; without
			// this, calling Deserialize again would append to old entries.
			this.ImageComponents.Clear ();
			for (int i = 0; i < imageCount; ++i) {
				int compIndex = array.ReadByte ();
				this.ImageComponents.Add ((byte)compIndex);
			}
			this.OpA = DeserializeSurface (array);
			this.OpB = null;
			// This is the only check that decides whether a second surface follows in the stream.
			if (this.OpId != LorriRaMetaID.META_OP_NONE) {
				this.OpB = DeserializeSurface (array); 
			}
			int count = array.ReadByte ();
			// A fresh set replaces the one the constructor filled, so only the attributes listed
			// in the stream are kept.
			this.Attributes = new HashSet<LorriRaVoxelAttribute> ();
			for (int i = 0; i < count; ++i) {
				this.Attributes.Add ((LorriRaVoxelAttribute)array.ReadByte ());
			}
			this.DeserializeProperties (array);
		}

		/// <summary>
		/// OpA and OpB are cloned deeply and ImageComponents is copied, but Attributes is the same
		/// instance as in the original.
		/// </summary>
		public override LorriRaMetaElement Clone()
		{
			// Passing this.Attributes makes the base constructor add its four defaults to the set
			// that both objects share.
			return new LorriRaMetaSurfaceOperation(this.Attributes)
			{
				Version = this.Version,
				OpId = this.OpId,
				ImageComponents = new System.Collections.Generic.List<byte>(this.ImageComponents),
				OpA = this.OpA != null ? (LorriRaMetaSurface)this.OpA.Clone () : null,
				OpB = this.OpB != null ? (LorriRaMetaSurface)this.OpB.Clone () : null,
				Properties = new System.Collections.Generic.Dictionary<string, string>(this.Properties)
			};
		}
	}

}
