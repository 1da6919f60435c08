/*
 * Base class for surfaces. It keeps an attribute set that always gains four default attributes,
 * and a list of image components. After the base data it writes one flag byte: 1 when IsComplex
 * returns true, 0 otherwise. Derived surfaces write their own fields after that byte.
 */
using System.IO;
namespace LorriRa
{
	public abstract class LorriRaMetaSurface : LorriRaMetaComponent
	{
		public System.Collections.Generic.HashSet<LorriRaVoxelAttribute> Attributes;
		public System.Collections.Generic.List<LorriRaMetaComponent> Images = new System.Collections.Generic.List<LorriRaMetaComponent> ();
		
		public LorriRaMetaSurface (System.Collections.Generic.HashSet<LorriRaVoxelAttribute> Attributes) : base(LorriRaMetaID.META_TYPE_SURFACE) 
		{
			// A null set is replaced with a new one. A given set is kept and changed in place, so
			// the caller's set also receives the four defaults added below.
			if (Attributes == null)
			{
				this.Attributes = new System.Collections.Generic.HashSet<LorriRaVoxelAttribute>();
			}	
			else
			{
				this.Attributes = Attributes;
			}
			this.Attributes.Add(LorriRaVoxelAttribute.Vector);
			this.Attributes.Add(LorriRaVoxelAttribute.Faces);
			this.Attributes.Add(LorriRaVoxelAttribute.Color);
			this.Attributes.Add(LorriRaVoxelAttribute.Normal);
		}

		/// <summary>
		/// Overridden to return true by LorriRaMetaSurfaceOperation; here it gives false, so a 0
		/// flag is written.
		/// </summary>
		public virtual bool IsComplex()
		{
			return false;
		}

		public override void Serialize(System.IO.Stream array)
		{
			base.Serialize (array);
			// Deserialize here does not read this flag; DeserializeSurface reads a type byte and
			// then this flag before it calls Deserialize.
			if (this.IsComplex ()) {
				array.WriteByte (1);
			} else {
				array.WriteByte (0);
			}
		}

		public override void Deserialize(System.IO.Stream array)
		{
			base.Deserialize (array);
		}
	}
}
