/*
 * Holds an ordered list of surface layers, each paired with an integer merge mode at the same
 * index, plus the surface's attribute set. Serialize writes a layer count, then each layer's own
 * data followed by its merge-mode byte, then the attributes and properties. Deserialize rebuilds
 * both lists by reading one type byte per layer, creating the layer with
 * LorriRaMetaSerializer.createSurfaceLayer and letting it read itself. Clone copies each layer
 * through that layer's own Clone.
 */
using System.IO;
namespace LorriRa
{
	public class LorriRaMetaLayerStack : LorriRaMetaSurface
	{
		public System.Collections.Generic.List<LorriRaMetaLayer> LayerStack;
		/// <summary>
		/// Must have at least as many entries as LayerStack, because Serialize and Clone index it
		/// with every layer position.
		/// </summary>
		public System.Collections.Generic.List<int> LayerMergeModes;
		public byte type;
		
		public LorriRaMetaLayerStack (System.Collections.Generic.List<LorriRaMetaLayer> layerStack, 
		                                System.Collections.Generic.List<int> layerMergeModes, 
		                                System.Collections.Generic.HashSet<LorriRaVoxelAttribute> Attributes ) 
			:
		base (Attributes)
		{
			// Both lists are kept by reference, so later changes the caller makes to them show up
			// in this stack.
			this.LayerStack = layerStack;
			this.LayerMergeModes = layerMergeModes;
		}
		
		public override void Serialize(System.IO.Stream array)
		{
			base.Serialize (array);
			LorriRaMetaSerializer.SerializeUShort (this.Version, array);
			// The count and each merge mode are cast to one byte, so only 0 to 255 round-trip; 300
			// layers would be written as a count of 44.
			array.WriteByte ((byte)this.LayerStack.Count);
			for (int i = 0; i < this.LayerStack.Count; ++i)
			{
				LorriRaMetaLayer layer = this.LayerStack [i];
				int mergeMode = this.LayerMergeModes [i];
				
				layer.Serialize (array);
				array.WriteByte ((byte)mergeMode);
			}
			
			array.WriteByte ((byte)Attributes.Count);
			// Attributes are written in enum declaration order, not set order, so equal sets give
			// identical bytes.
			foreach (LorriRaVoxelAttribute att in System.Enum.GetValues(typeof(LorriRaVoxelAttribute))) {
				if (this.Attributes.Contains (att)) {
					array.WriteByte ((byte)att);
				}
			}
			this.SerializeProperties (array);
		}

		public override void Deserialize(System.IO.Stream array)
		{
			base.Deserialize (array);
			this.Version = LorriRaMetaSerializer.DeserializeUShort (array);
			
			// At the end of the stream ReadByte returns -1, and the loop then runs zero times.
			int count = array.ReadByte ();
			this.LayerStack =new  System.Collections.Generic.List<LorriRaMetaLayer>();
			this.LayerMergeModes = new System.Collections.Generic.List<int>();
			for (int i = 0; i < count; ++i) {
				// This leading byte chooses the layer class; the new layer then reads the rest of
				// its own data.
				LorriRaMetaLayer layer = LorriRaMetaSerializer.createSurfaceLayer(array.ReadByte ());
				layer.Deserialize (array);
				
				int mergeMode = array.ReadByte ();
				this.LayerStack.Add (layer);
				this.LayerMergeModes.Add (mergeMode);
			}
			
			// Replaces the set, so the four defaults the base constructor added remain only if the
			// stream lists them.
			this.Attributes = new System.Collections.Generic.HashSet<LorriRaVoxelAttribute>();
			count = array.ReadByte ();
			for (int i = 0; i < count; ++i) {
				LorriRaVoxelAttribute newAtt = (LorriRaVoxelAttribute)array.ReadByte ();
				this.Attributes.Add (newAtt);
			}
			this.DeserializeProperties (array);
		}

		public override LorriRaMetaElement Clone()
		{
			System.Collections.Generic.List<LorriRaMetaLayer> newLayerStack = new System.Collections.Generic.List<LorriRaMetaLayer>();
			System.Collections.Generic.List<int> newLayerMergeModes = new System.Collections.Generic.List<int>();
			
			for (int i = 0; i < this.LayerStack.Count; ++i) 
			{
				LorriRaMetaLayer layer = this.LayerStack [i];
				int mergeMode = this.LayerMergeModes  [i];
				newLayerStack.Add ((LorriRaMetaLayer)layer.Clone ());
				newLayerMergeModes.Add (mergeMode);
			}
			
			// Attributes is passed through, not copied, so clone and original share one HashSet,
			// and the base constructor adds its four defaults to that shared set.
			return new LorriRaMetaLayerStack (newLayerStack, newLayerMergeModes, this.Attributes)
			{
				Version = this.Version,
				type = this.type,
				Properties = new System.Collections.Generic.Dictionary<string, string>(this.Properties)
			};
		}
	}
}
