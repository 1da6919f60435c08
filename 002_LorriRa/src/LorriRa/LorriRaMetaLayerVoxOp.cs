/*
 * Describes a layer that carries only a version, an id and the property map. Unlike the other
 * layer classes here, it writes no IndexPageVersion, and Clone does not copy that value either.
 */
using System.IO;
namespace LorriRa
{
	public class LorriRaMetaLayerVoxOp : LorriRaMetaLayer
	{
		public LorriRaMetaLayerVoxOp() : base(LorriRaMetaID.META_SURFACE_LAYER_VOXOP) { }
		
		public override void Serialize(System.IO.Stream array)
		{
			base.Serialize (array);
			LorriRaMetaSerializer.SerializeUShort (this.Version, array);
			LorriRaMetaSerializer.SerializeStr (this.Id, array);
			// Properties follow Id directly, so Deserialize must read them straight after Id.
			this.SerializeProperties (array);
		}

		public override void Deserialize(System.IO.Stream array)
		{
			base.Deserialize (array);
			this.Version  = LorriRaMetaSerializer.DeserializeUShort (array);
			this.Id       = LorriRaMetaSerializer.DeserializeStr (array);
			this.DeserializeProperties (array);
		}

		public override LorriRaMetaElement Clone()
		{
			return new LorriRaMetaLayerVoxOp()
			{
				Version = this.Version,
				Id = this.Id,
				Properties = new System.Collections.Generic.Dictionary<string, string>(this.Properties)
			};
		}
	}
}
