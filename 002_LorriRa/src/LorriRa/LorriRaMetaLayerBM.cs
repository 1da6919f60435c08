/*
 * Defines two layer types that carry an AABB as six doubles (min and max for X, Y and Z), each
 * with its own fixed binary layout. LorriRaMetaLayerBM also holds base64 Config, a query string,
 * colour and pattern attributes with ranges, and a one-byte BlockModelType.
 * LorriRaMetaLayerSurfComposite holds only the box besides the common fields. In each class,
 * Serialize, Deserialize and Clone list the fields by hand, so adding a field means changing all
 * three together and keeping the read order equal to the write order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace LorriRa
{
	/// <summary>
	/// The fields are written in the order Serialize lists them, not the order they are declared
	/// here.
	/// </summary>
	public class LorriRaMetaLayerBM : LorriRaMetaLayer
    {
		public double AABB_Min_X;
		public double AABB_Min_Y;
		public double AABB_Min_Z;
		public double AABB_Max_X;
		public double AABB_Max_Y;
		public double AABB_Max_Z;
		public string Config;
		public string Query;

		public string ColorAttr;
        public double ColorMin;
        public double ColorMax;
        public string PatternAttr;
        public double PatternMin;
        public double PatternMax;
        public byte BlockModelType;

		/// <summary>
		/// The box starts at zero. The strings start null, which SerializeStr writes as empty, but
		/// Config must hold base64 text before Serialize is called, because SerializeBase64 decodes
		/// it.
		/// </summary>
		public LorriRaMetaLayerBM() : base(LorriRaMetaID.META_SURFACE_LAYER_BM)
		{
			AABB_Min_X = 0;
			AABB_Min_Y = 0;
			AABB_Min_Z = 0;
			AABB_Max_X = 0;
			AABB_Max_Y = 0;
			AABB_Max_Z = 0;
		}

		/// <summary>
		/// With every string empty the record is 98 bytes: 1 type byte, 2+2 for the versions, 2 for
		/// Id, 1 for the model type, 2 each for Query, Config, ColorAttr and PatternAttr, 16+16 for
		/// the two ranges, 48 for the box and 2 for an empty property count.
		/// </summary>
		public override void Serialize(Stream array)
        {
			base.Serialize(array);
			LorriRaMetaSerializer.SerializeUShort(Version, array);
            LorriRaMetaSerializer.SerializeUShort(IndexPageVersion, array);
			LorriRaMetaSerializer.SerializeStr(Id, array);
            // The model type sits between Id and Query, so Deserialize must read it at exactly
            // this point.
            array.WriteByte(BlockModelType);
            LorriRaMetaSerializer.SerializeStr(Query, array);
			LorriRaMetaSerializer.SerializeBase64(Config, array);
			LorriRaMetaSerializer.SerializeStr(ColorAttr, array);
			LorriRaMetaSerializer.SerializeDouble(ColorMin, array);
			LorriRaMetaSerializer.SerializeDouble(ColorMax, array);
			LorriRaMetaSerializer.SerializeStr(PatternAttr, array);
			LorriRaMetaSerializer.SerializeDouble(PatternMin, array);
			LorriRaMetaSerializer.SerializeDouble(PatternMax, array);
			LorriRaMetaSerializer.SerializeDouble(AABB_Min_X, array);
        	LorriRaMetaSerializer.SerializeDouble(AABB_Min_Y, array);
        	LorriRaMetaSerializer.SerializeDouble(AABB_Min_Z, array);
        	LorriRaMetaSerializer.SerializeDouble(AABB_Max_X, array);
        	LorriRaMetaSerializer.SerializeDouble(AABB_Max_Y, array);
        	LorriRaMetaSerializer.SerializeDouble(AABB_Max_Z, array);
			SerializeProperties(array);
        }
        /// <summary>
        /// Mirrors Serialize field for field; moving one read shifts every later value.
        /// </summary>
        public override void Deserialize(Stream array)
        {
	        base.Deserialize(array);
	        Version = LorriRaMetaSerializer.DeserializeUShort(array);
	        IndexPageVersion = LorriRaMetaSerializer.DeserializeUShort(array);
	        Id = LorriRaMetaSerializer.DeserializeStr(array);
	        // At end of stream ReadByte returns -1, and the byte cast stores that as 255.
	        BlockModelType = (byte)array.ReadByte();
	        Query = LorriRaMetaSerializer.DeserializeStr(array);
	        // Config comes back as base64 re-encoded from the stored bytes.
	        Config = LorriRaMetaSerializer.DeserializeBase64(array);
	        ColorAttr = LorriRaMetaSerializer.DeserializeStr(array);
	        ColorMin = LorriRaMetaSerializer.DeserializeDouble(array);
	        ColorMax = LorriRaMetaSerializer.DeserializeDouble(array);
	        PatternAttr = LorriRaMetaSerializer.DeserializeStr(array);
	        PatternMin = LorriRaMetaSerializer.DeserializeDouble(array);
	        PatternMax = LorriRaMetaSerializer.DeserializeDouble(array);
	        AABB_Min_X = LorriRaMetaSerializer.DeserializeDouble(array);
	        AABB_Min_Y = LorriRaMetaSerializer.DeserializeDouble(array);
	        AABB_Min_Z = LorriRaMetaSerializer.DeserializeDouble(array);
	        AABB_Max_X = LorriRaMetaSerializer.DeserializeDouble(array);
	        AABB_Max_Y = LorriRaMetaSerializer.DeserializeDouble(array);
	        AABB_Max_Z = LorriRaMetaSerializer.DeserializeDouble(array);
	        DeserializeProperties(array);
        }
        
        /// <summary>
        /// Type is not listed because the constructor sets it. The string fields refer to the same
        /// immutable instances, while Properties gets its own dictionary, so edits to the clone's
        /// map do not reach the source.
        /// </summary>
        public override LorriRaMetaElement Clone()
        {
	        return new LorriRaMetaLayerBM()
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
		        BlockModelType = BlockModelType,
		        AABB_Min_X = AABB_Min_X,
		        AABB_Min_Y = AABB_Min_Y,
		        AABB_Min_Z = AABB_Min_Z,
		        AABB_Max_X = AABB_Max_X,
		        AABB_Max_Y = AABB_Max_Y,
		        AABB_Max_Z = AABB_Max_Z,
		        Properties = new Dictionary<string, string>(Properties)
	        };
        }
    }
    /// <summary>
    /// Layout: type byte, Version, IndexPageVersion, Id, six box doubles, then properties. With an
    /// empty Id and no properties that is 1+2+2+2+48+2 = 57 bytes.
    /// </summary>
    public class LorriRaMetaLayerSurfComposite : LorriRaMetaLayer
    {
	    public double AABB_Min_X;
	    public double AABB_Min_Y;
	    public double AABB_Min_Z;
	    public double AABB_Max_X;
	    public double AABB_Max_Y;
	    public double AABB_Max_Z;

	    

	    public LorriRaMetaLayerSurfComposite() : base(LorriRaMetaID.META_SURFACE_LAYER_SURF_COMPOSITE)
	    {
		    AABB_Min_X = 0;
		    AABB_Min_Y = 0;
		    AABB_Min_Z = 0;
		    AABB_Max_X = 0;
		    AABB_Max_Y = 0;
		    AABB_Max_Z = 0;
	    }

	    public override void Serialize(Stream array)
	    {
		    base.Serialize(array);
		    LorriRaMetaSerializer.SerializeUShort(Version, array);
		    LorriRaMetaSerializer.SerializeUShort(IndexPageVersion, array);
		    LorriRaMetaSerializer.SerializeStr(Id, array);
		    LorriRaMetaSerializer.SerializeDouble(AABB_Min_X, array);
		    LorriRaMetaSerializer.SerializeDouble(AABB_Min_Y, array);
		    LorriRaMetaSerializer.SerializeDouble(AABB_Min_Z, array);
		    LorriRaMetaSerializer.SerializeDouble(AABB_Max_X, array);
		    LorriRaMetaSerializer.SerializeDouble(AABB_Max_Y, array);
		    LorriRaMetaSerializer.SerializeDouble(AABB_Max_Z, array);
		    SerializeProperties(array);
	    }
	    /// <summary>
	    /// Reads back in exactly the order Serialize wrote.
	    /// </summary>
	    public override void Deserialize(Stream array)
	    {
		    base.Deserialize(array);
		    Version = LorriRaMetaSerializer.DeserializeUShort(array);
		    IndexPageVersion = LorriRaMetaSerializer.DeserializeUShort(array);
		    Id = LorriRaMetaSerializer.DeserializeStr(array);
		    AABB_Min_X = LorriRaMetaSerializer.DeserializeDouble(array);
		    AABB_Min_Y = LorriRaMetaSerializer.DeserializeDouble(array);
		    AABB_Min_Z = LorriRaMetaSerializer.DeserializeDouble(array);
		    AABB_Max_X = LorriRaMetaSerializer.DeserializeDouble(array);
		    AABB_Max_Y = LorriRaMetaSerializer.DeserializeDouble(array);
		    AABB_Max_Z = LorriRaMetaSerializer.DeserializeDouble(array);
		    DeserializeProperties(array);
	    }
	    
	    /// <summary>
	    /// Copies the versions, Id and box, and gives Properties a new dictionary.
	    /// </summary>
	    public override LorriRaMetaElement Clone()
	    {
		    return new LorriRaMetaLayerSurfComposite()
		    {
			    Version = Version,
			    IndexPageVersion = IndexPageVersion,
			    Id = Id,
				AABB_Min_X = AABB_Min_X,
				AABB_Min_Y = AABB_Min_Y,
				AABB_Min_Z = AABB_Min_Z,
				AABB_Max_X = AABB_Max_X,
				AABB_Max_Y = AABB_Max_Y,
				AABB_Max_Z = AABB_Max_Z,
			    Properties = new Dictionary<string, string>(Properties)
		    };
	    }
    }
}
