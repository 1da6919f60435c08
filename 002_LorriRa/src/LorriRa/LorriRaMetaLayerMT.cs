/*
 * Defines a layer holding base64 Config, a query, colour and pattern attributes with ranges, and a
 * list of Region25D entries. Each entry carries an id, a flat array of double pairs, and a min and
 * max height. Serialize writes the scalar fields, then a one-byte region count and each region,
 * then the properties; Deserialize reads back in that order. Clone copies the regions one at a
 * time into a new list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace LorriRa
{
	public class LorriRaMetaLayerMT : LorriRaMetaLayer
    {
		public string Config;
		public string Query;

		public string ColorAttr;
        public double ColorMin;
        public double ColorMax;
        public string PatternAttr;
        public double PatternMin;
        public double PatternMax;
        public List<Region25D> Regions;

		/// <summary>
		/// Regions starts as an empty list so that Deserialize can call Clear on it.
		/// </summary>
		public LorriRaMetaLayerMT() : base(LorriRaMetaID.META_SURFACE_LAYER_MT)
		{
            Regions = new List<Region25D>();
        }

		public override void Serialize(Stream array)
        {
			base.Serialize(array);
			LorriRaMetaSerializer.SerializeUShort(Version, array);
            LorriRaMetaSerializer.SerializeUShort(IndexPageVersion, array);
			LorriRaMetaSerializer.SerializeStr(Id, array);
			LorriRaMetaSerializer.SerializeStr(Query, array);
			LorriRaMetaSerializer.SerializeBase64(Config, array);
			LorriRaMetaSerializer.SerializeStr(ColorAttr, array);
			LorriRaMetaSerializer.SerializeDouble(ColorMin, array);
			LorriRaMetaSerializer.SerializeDouble(ColorMax, array);
			LorriRaMetaSerializer.SerializeStr(PatternAttr, array);
			LorriRaMetaSerializer.SerializeDouble(PatternMin, array);
			LorriRaMetaSerializer.SerializeDouble(PatternMax, array);

            // A null list is written as a count of 0, so it reads back as an empty list rather
            // than null.
            if (Regions != null)
            {
                // The count is a single byte, so the list can hold at most 255 regions; the cast
                // keeps only the low 8 bits.
                array.WriteByte((byte) Regions.Count);
                foreach (var blockRegion in Regions)
                {
                    LorriRaMetaSerializer.SerializeStr(blockRegion.id, array);
                    // Points are stored as consecutive pairs of doubles, so the count written is
                    // half the array length. A 6-value array records 3 and is followed by all 6
                    // doubles.
                    LorriRaMetaSerializer.SerializeUShort((ushort)(blockRegion.VFPoints.Length / 2), array);
                    for (var i = 0; i < blockRegion.VFPoints.Length; i++)
                    {
                        LorriRaMetaSerializer.SerializeDouble(blockRegion.VFPoints[i], array);
                    }
                    LorriRaMetaSerializer.SerializeDouble(blockRegion.VFMinHeight, array);
                    LorriRaMetaSerializer.SerializeDouble(blockRegion.VFMaxHeight, array);
                }
            }
            else
            {
                array.WriteByte(0);
            }
            SerializeProperties(array);
        }
        public override void Deserialize(Stream array)
        {
	        base.Deserialize(array);
	        Version = LorriRaMetaSerializer.DeserializeUShort(array);
	        IndexPageVersion = LorriRaMetaSerializer.DeserializeUShort(array);
	        Id = LorriRaMetaSerializer.DeserializeStr(array);
	        Query = LorriRaMetaSerializer.DeserializeStr(array);
	        Config = LorriRaMetaSerializer.DeserializeBase64(array);
	        ColorAttr = LorriRaMetaSerializer.DeserializeStr(array);
	        ColorMin = LorriRaMetaSerializer.DeserializeDouble(array);
	        ColorMax = LorriRaMetaSerializer.DeserializeDouble(array);
	        PatternAttr = LorriRaMetaSerializer.DeserializeStr(array);
	        PatternMin = LorriRaMetaSerializer.DeserializeDouble(array);
	        PatternMax = LorriRaMetaSerializer.DeserializeDouble(array);
	        // At end of stream ReadByte gives -1, so the loop runs zero times.
	        var regionsSize = array.ReadByte();
	        // Existing regions are dropped so that repeated Deserialize calls do not pile up
	        // entries.
	        Regions.Clear();
	        for (var r = 0; r < regionsSize; r++)
	        {
		        var newRegion = new Region25D();
		        newRegion.id = LorriRaMetaSerializer.DeserializeStr(array);
		        var pointCount = LorriRaMetaSerializer.DeserializeUShort(array);
		        // Serialize writes both heights even with a count of 0, so they are always read.
		        newRegion.VFPoints = new double[2 * pointCount];
		        // Reads 2 * pointCount doubles, which matches the whole array Serialize wrote when
		        // VFPoints has an even length.
		        for (var i = 0; i < 2 * pointCount; i++)
		        {
			        newRegion.VFPoints[i] = LorriRaMetaSerializer.DeserializeDouble(array);
		        }

		        newRegion.VFMinHeight = LorriRaMetaSerializer.DeserializeDouble(array);
		        newRegion.VFMaxHeight = LorriRaMetaSerializer.DeserializeDouble(array);

		        Regions.Add(newRegion);
	        }
            DeserializeProperties(array);
        }
        
        /// <summary>
        /// Each region goes through its own Clone into a new list from ConvertAll, and a null list
        /// stays null.
        /// </summary>
        public override LorriRaMetaElement Clone()
        {
	        return new LorriRaMetaLayerMT()
	        {
		        Version = Version,
		        IndexPageVersion = IndexPageVersion,
		        Id = Id,
		        Config = Config,
		        Query = Query,
		        ColorAttr = ColorAttr,
		        ColorMin = ColorMin,
		        ColorMax = ColorMax,
		        PatternAttr = PatternAttr,
		        PatternMin = PatternMin,
		        PatternMax = PatternMax,
		        Regions = Regions?.ConvertAll(region => region.Clone()),
		        Properties = new Dictionary<string, string>(Properties)
	        };
        }
    }
}
