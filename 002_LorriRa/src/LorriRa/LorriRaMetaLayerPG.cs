/*
 * Defines a layer holding four doubles, PlaneA to PlaneD, with binary Serialize and Deserialize
 * and a Clone that copies them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace LorriRa
{
	public class LorriRaMetaLayerPG : LorriRaMetaLayer
    {
		public double PlaneA;
		public double PlaneB;
		public double PlaneC;
		public double PlaneD;

		public LorriRaMetaLayerPG() : base(LorriRaMetaID.META_SURFACE_LAYER_PLANEGEN)
		{
		}

		/// <summary>
		/// This layout has no IndexPageVersion: type byte, Version, Id, four doubles, then
		/// properties. With an empty Id and no properties that is 1+2+2+32+2 = 39 bytes.
		/// </summary>
		public override void Serialize(Stream array)
        {
			base.Serialize(array);
			LorriRaMetaSerializer.SerializeUShort(Version, array);
			LorriRaMetaSerializer.SerializeStr(Id, array);
			LorriRaMetaSerializer.SerializeDouble(PlaneA, array);
		    LorriRaMetaSerializer.SerializeDouble(PlaneB, array);
	        LorriRaMetaSerializer.SerializeDouble(PlaneC, array);
	        LorriRaMetaSerializer.SerializeDouble(PlaneD, array);
		    SerializeProperties(array);
        }
        public override void Deserialize(Stream array)
        {
	        base.Deserialize(array);
	        Version = LorriRaMetaSerializer.DeserializeUShort(array);
	        Id = LorriRaMetaSerializer.DeserializeStr(array);
	        PlaneA = LorriRaMetaSerializer.DeserializeDouble(array);
	        PlaneB = LorriRaMetaSerializer.DeserializeDouble(array);
	        PlaneC = LorriRaMetaSerializer.DeserializeDouble(array);
	        PlaneD = LorriRaMetaSerializer.DeserializeDouble(array);
	        DeserializeProperties(array);
        }
        
        /// <summary>
        /// IndexPageVersion is not copied, matching its absence from the layout, so a clone always
        /// holds 0 there.
        /// </summary>
        public override LorriRaMetaElement Clone()
        {
	        return new LorriRaMetaLayerPG()
	        {
		        Version = Version,
		        Id = Id,
		        PlaneA = PlaneA,
		        PlaneB = PlaneB,
		        PlaneC = PlaneC,
		        PlaneD = PlaneD,
		        Properties = new Dictionary<string, string>(Properties)
	        };
        }
	}
}
