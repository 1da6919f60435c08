/*
 * Defines a layer holding base64 Config, a MinLOD byte and a colour attribute with its range, with
 * Serialize, Deserialize and Clone all listing these fields in the same order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace LorriRa
{
	public class LorriRaMetaLayerHM : LorriRaMetaLayer
    {
        public string Config;
		public byte MinLOD;

		public string ColorAttr;
		public double ColorMin;
		public double ColorMax;

		/// <summary>
		/// ColorAttr starts empty rather than null. Config has no default and must hold base64 text
		/// before Serialize, since SerializeBase64 decodes it.
		/// </summary>
		public LorriRaMetaLayerHM() : base(LorriRaMetaID.META_SURFACE_LAYER_HM)
		{
			Version = 0;
			IndexPageVersion = 0;
			ColorAttr = "";
			ColorMin = 0;
			ColorMax = 0;
		}

		public override void Serialize(Stream array)
        {
			base.Serialize(array);
			LorriRaMetaSerializer.SerializeUShort(Version, array);
            LorriRaMetaSerializer.SerializeUShort(IndexPageVersion, array);
			LorriRaMetaSerializer.SerializeStr(Id, array);
			LorriRaMetaSerializer.SerializeBase64(Config, array);
			// In this layout the single byte comes after Config, so Deserialize reads MinLOD right
			// after the payload.
			array.WriteByte(MinLOD);
			LorriRaMetaSerializer.SerializeStr(ColorAttr, array);
			LorriRaMetaSerializer.SerializeDouble(ColorMin, array);
			LorriRaMetaSerializer.SerializeDouble(ColorMax, array);
			SerializeProperties(array);
        }
        
        public override void Deserialize(Stream array)
        {
	        base.Deserialize(array);
	        Version = LorriRaMetaSerializer.DeserializeUShort(array);
	        IndexPageVersion = LorriRaMetaSerializer.DeserializeUShort(array);
	        Id = LorriRaMetaSerializer.DeserializeStr(array);
	        Config = LorriRaMetaSerializer.DeserializeBase64(array);
	        // At end of stream ReadByte gives -1, which the cast stores as 255.
	        MinLOD = (byte)array.ReadByte();
	        ColorAttr = LorriRaMetaSerializer.DeserializeStr(array);
	        ColorMin = LorriRaMetaSerializer.DeserializeDouble(array);
	        ColorMax = LorriRaMetaSerializer.DeserializeDouble(array);
	        DeserializeProperties(array);
        }

        
        /// <summary>
        /// String fields share their instances, and Properties is copied into a new dictionary.
        /// </summary>
        public override LorriRaMetaElement Clone()
        {
	        return new LorriRaMetaLayerHM()
	        {
		        Version = Version,
		        IndexPageVersion = IndexPageVersion,
		        Id = Id,
		        Config = Config,
		        MinLOD = MinLOD,
		        ColorAttr = ColorAttr,
		        ColorMin = ColorMin,
		        ColorMax = ColorMax,
		        Properties = new Dictionary<string, string>(Properties)
	        };
        }
	}
}
