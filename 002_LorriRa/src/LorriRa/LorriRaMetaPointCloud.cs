/*
 * Describes a point cloud component as a version, an index page version, an id, a Config string
 * and the property map. It writes them to a stream and reads them back in the same order. It
 * derives from LorriRaMetaComponent rather than the layer class, so it declares Id itself.
 */
using System.IO;
namespace LorriRa
{
	public class LorriRaMetaPointCloud : LorriRaMetaComponent
	{
		public string Id;
		public string Config;

		public LorriRaMetaPointCloud() : base (LorriRaMetaID.META_TYPE_POINTCLOUD) { }
	
		public override void Serialize(System.IO.Stream array)
		{
			base.Serialize (array);
			LorriRaMetaSerializer.SerializeUShort (this.Version, array);
			LorriRaMetaSerializer.SerializeUShort (this.IndexPageVersion, array);
			LorriRaMetaSerializer.SerializeStr (this.Id, array);
			// Config uses the Base64 helpers, just as the mesh layers do, and is read back with
			// DeserializeBase64 at the same spot.
			LorriRaMetaSerializer.SerializeBase64 (this.Config, array);		
			this.SerializeProperties (array);
		}

		public override void Deserialize(System.IO.Stream array)
		{
			base.Deserialize (array);
			this.Version      = LorriRaMetaSerializer.DeserializeUShort (array);
			this.IndexPageVersion = LorriRaMetaSerializer.DeserializeUShort (array);
			this.Id                = LorriRaMetaSerializer.DeserializeStr(array);		
			this.Config            = LorriRaMetaSerializer.DeserializeBase64 (array);			
			this.DeserializeProperties (array);
		}

		public override LorriRaMetaElement Clone()
		{
			// Properties gets a new dictionary, so key changes on the clone do not reach the
			// original.
			return new LorriRaMetaPointCloud()
			{
				Properties = new System.Collections.Generic.Dictionary<string, string>(this.Properties),
				Version = this.Version,
				IndexPageVersion = this.IndexPageVersion,
				Id = this.Id,
				Config = this.Config			
			};
		}
	}
}
