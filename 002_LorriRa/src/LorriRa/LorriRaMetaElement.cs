/*
 * Provides the binary encoding used by the metadata elements: fixed-width numbers, ASCII strings
 * behind a ushort length, and base64 text stored as its raw bytes. Factory methods turn a numeric
 * type ID into a new, empty element or layer. LorriRaMetaElement holds the type byte, two version
 * fields and a string property map. Each subclass shown writes the type byte through
 * base.Serialize, then its own fields, and ends with SerializeProperties. Deserialize must read in
 * exactly the order Serialize wrote, because no field carries a tag and only strings and payloads
 * carry a length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace LorriRa
{
    /// <summary>
    /// Stateless helpers. Each writer appends at the stream's current position, and each reader
    /// consumes the bytes its matching writer produced.
    /// </summary>
    public static class LorriRaMetaSerializer
    {
	/// <summary>
	/// Writes a ushort character count, then one ASCII byte per character, so "abc" becomes 03 00
	/// 61 62 63. The ASCII encoder turns every char into one byte, replacing non-ASCII ones with
	/// '?', so the count matches the bytes. Null and empty both write only 00 00 and read back as
	/// an empty string. The cast keeps the low 16 bits, so a string must stay within 65535
	/// characters.
	/// </summary>
	public static void SerializeStr(string str, Stream array)
	{
	    if(!string.IsNullOrEmpty(str))
	    {
		    SerializeUShort((ushort)str.Length, array);
		    var bytes = System.Text.Encoding.ASCII.GetBytes(str);
            array.Write(bytes,0, bytes.Length);
		    
	    }
	    else
	    {
		    SerializeUShort(0, array);
	    }
		
	}

	/// <summary>
	/// Reads the two-byte count, then that many bytes into a new buffer. A count of 0 gives an
	/// empty string.
	/// </summary>
	public static string DeserializeStr(Stream array)
	{
		ushort length = DeserializeUShort(array);
		byte[] readByte = new byte[length];
        array.Read(readByte, 0, length);
        return System.Text.Encoding.ASCII.GetString(readByte);
	}
    /// <summary>
    /// Decodes the text and stores the raw bytes behind a ushort byte count, so "AQID" is written
    /// as 03 00 01 02 03. An empty string writes just 00 00, and Convert.FromBase64String throws on
    /// null, so callers must pass base64 text.
    /// </summary>
    public static void SerializeBase64(string base64Encoded, Stream array)
    {
        byte[] bytes = Convert.FromBase64String(base64Encoded);
        SerializeUShort((ushort)bytes.Length, array);
        array.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Re-encodes the stored bytes as standard padded base64. The text read back can therefore
    /// differ in form from what was written (for example whitespace, which the decoder ignores)
    /// while holding the same bytes.
    /// </summary>
    public static string DeserializeBase64(Stream array)
    {
        ushort l = DeserializeUShort(array);
        byte[] readByte = new byte[l];
        array.Read(readByte, 0, l);
        return Convert.ToBase64String(readByte);
    }
    /// <summary>
    /// Writes the low byte first, so 0x0102 becomes 02 01. Each call fills its own buffer, so
    /// threads that serialize at the same time do not share one.
    /// </summary>
    public static void SerializeUShort(ushort value, Stream array)
    {
        var intBytes = new byte[2];
		for (int n = 0; n < 2; n++)
		{
			// The byte cast keeps the low 8 bits, and the shift brings the next byte down for the
			// second pass.
			intBytes[n] = (byte) value;
			value >>= 8;
		} 
		array.Write(intBytes, 0, intBytes.Length);
    }

    /// <summary>
    /// Pairs with SerializeUShort: it reads the two bytes that method wrote and combines them with
    /// BitConverter.
    /// </summary>
    public static ushort DeserializeUShort(Stream array)
    {
		byte[] outBytes = new byte[2];
	    array.Read(outBytes, 0, 2);
	    return BitConverter.ToUInt16(outBytes, 0);
    }

    /// <summary>
    /// This and the other BitConverter-based pairs write and read matching widths: 4 bytes for
    /// uint, 8 for long, ulong and double, and 2 for short.
    /// </summary>
    public static uint DeserializeUInt(Stream array)
    {
        byte[] bytes = new byte[4];
        array.Read(bytes, 0, 4);
        return BitConverter.ToUInt32(bytes, 0);
    }

    public static void SerializeUInt(uint value, Stream array)
    {
        var outBytes = BitConverter.GetBytes(value);
        array.Write(outBytes, 0, outBytes.Length);
    }

    public static void SerializeLong(long value, Stream array)
    {
        var outBytes = BitConverter.GetBytes(value);
        array.Write(outBytes, 0, outBytes.Length);
    }

    public static long DeserializeLong(Stream array)
    {
        byte[] outBytes = new byte[8];
        array.Read(outBytes, 0, 8);
        return BitConverter.ToInt64(outBytes, 0);
    }
    
    public static void SerializeULong(ulong value, Stream array)
    {
        var outBytes = BitConverter.GetBytes(value);
        array.Write(outBytes, 0, outBytes.Length);
    }

    public static ulong DeserializeULong(Stream array)
    {
        byte[] outBytes = new byte[8];
        array.Read(outBytes, 0, 8);
        return BitConverter.ToUInt64(outBytes, 0);
    }
    
    public static void SerializeShort(short value, Stream array)
    {
        var outBytes = BitConverter.GetBytes(value);
        array.Write(outBytes, 0, outBytes.Length);
    }

    public static short DeserializeShort(Stream array)
    {
        byte[] outBytes = new byte[2];
        array.Read(outBytes, 0, 2);
        return BitConverter.ToInt16(outBytes, 0);
    }

    public static void SerializeDouble(double value, Stream array)
    {
        var outBytes = BitConverter.GetBytes(value);
        array.Write(outBytes, 0, outBytes.Length);
    }

    public static double DeserializeDouble(Stream array)
    {
	    byte[] outBytes = new byte[8];
        array.Read(outBytes, 0, 8);
        return BitConverter.ToDouble(outBytes, 0);
    }

    /// <summary>
    /// Plain base64 decode that returns the bytes and writes nothing.
    /// </summary>
    public static byte[] atob(string base64Encoded)
    {
        return Convert.FromBase64String(base64Encoded);
    }

    /// <summary>
    /// Picks the operation surface when isOperation is set, otherwise a layer stack; both are built
    /// with null constructor arguments.
    /// </summary>
    internal static LorriRaMetaSurface createSurface(int type, bool isOperation)
    {
        if (isOperation)
        {
            return new LorriRaMetaSurfaceOperation(null);
        }
        else
        {
            return new LorriRaMetaLayerStack(null, null, null);
        }
    }
    
    /// <summary>
    /// Same choice as createSurface, giving either the operation form or the final voxels form,
    /// each built from null arguments.
    /// </summary>
    internal static LorriRaMetaVoxels createVoxels(int type, bool isOperation)
    {
        if (isOperation)
        {
            return new LorriRaMetaVoxelsOperation(null, null);
        }
        else
        {
            return new LorriRaMetaVoxelsFinal(null, null, null, null);
        }
    }

    /// <summary>
    /// Maps a surface layer ID to a new, empty layer of the matching class through an if/else
    /// chain. An ID that matches none of the listed constants returns null, so callers must check
    /// the result.
    /// </summary>
    internal static LorriRaMetaLayer createSurfaceLayer(int type)
    {
	    LorriRaMetaLayer retvalue = null;
        if(type == LorriRaMetaID.META_SURFACE_LAYER_HM)
            retvalue = new LorriRaMetaLayerHM();
        else
        if(type == LorriRaMetaID.META_SURFACE_LAYER_BM)
            retvalue = new LorriRaMetaLayerBM();
        else
        if(type == LorriRaMetaID.META_SURFACE_LAYER_MT)
            retvalue = new LorriRaMetaLayerMT();
        else
        if(type == LorriRaMetaID.META_SURFACE_LAYER_VG_PYTHON)
            retvalue = new LorriRaMetaLayerPython();
        else
        if(type == LorriRaMetaID.META_SURFACE_LAYER_VOXMESH)
            retvalue = new LorriRaMetaLayerVoxelMesh();
        else
        if(type == LorriRaMetaID.META_SURFACE_LAYER_VOXOP)
            retvalue = new LorriRaMetaLayerVoxOp();
        else
        if(type == LorriRaMetaID.META_SURFACE_LAYER_VOXPC)
            retvalue = new LorriRaMetaLayerVOXPC();
        else
        if(type == LorriRaMetaID.META_SURFACE_LAYER_ORTHO_VOX)
            retvalue = new LorriRaMetaLayerORTHOVOX();
        else
        if(type == LorriRaMetaID.META_SURFACE_LAYER_PLANEGEN)
            retvalue = new LorriRaMetaLayerPG();
        else
        if(type == LorriRaMetaID.META_SURFACE_LAYER_SURF_COMPOSITE)
            retvalue = new LorriRaMetaLayerSurfComposite();
        return retvalue;
    }
    
    /// <summary>
    /// Only the BM and MT layer IDs produce a layer; every other ID returns null.
    /// </summary>
    internal static LorriRaMetaLayer createBlockLayer(int type)
    {
        LorriRaMetaLayer retvalue = null;
        if(type == LorriRaMetaID.META_SURFACE_LAYER_BM)
            retvalue = new LorriRaMetaLayerBM();
        if (type == LorriRaMetaID.META_SURFACE_LAYER_MT) 
            retvalue = new LorriRaMetaLayerMT();

        return retvalue;
    }

    /// <summary>
    /// Only the voxel mesh, indexed mesh and ortho-voxel IDs produce a layer; every other ID
    /// returns null.
    /// </summary>
    internal static LorriRaMetaLayer createMeshLayer(int type)
    {
        LorriRaMetaLayer retvalue = null;
        if(type == LorriRaMetaID.META_SURFACE_LAYER_VOXMESH)
            retvalue = new LorriRaMetaLayerVoxelMesh();
        if (type == LorriRaMetaID.META_SURFACE_LAYER_IDXMESH) 
            retvalue = new LorriRaMetaLayerIDXMesh();
        if (type == LorriRaMetaID.META_SURFACE_LAYER_ORTHO_VOX)
            retvalue = new LorriRaMetaLayerORTHOVOX();
        return retvalue;
    }

    /// <summary>
    /// Maps a component type ID to a new instance. The voxels ID always gives the final,
    /// non-operation form, and an unknown ID returns null.
    /// </summary>
    internal static LorriRaMetaComponent createComponent(int type)
    {
        if (type == LorriRaMetaID.META_TYPE_ORTHOIMG)
        {
            return new LorriRaMetaOrthoImagery();
        }
        else
        if (type == LorriRaMetaID.META_TYPE_POINTCLOUD)
        {
            return new LorriRaMetaPointCloud();
        }
        else
        if (type == LorriRaMetaID.META_TYPE_MESH)
        {
            return new LorriRaMetaIndexedMesh(null);
        }
        else
        if (type == LorriRaMetaID.META_TYPE_VOXELS)
        {
            return new LorriRaMetaVoxelsFinal(null, null, null, null);
        }
        else
        if (type == LorriRaMetaID.META_TYPE_BLOCKTREE)
        {
            return new LorriRaMetaBlockTree(null);
        }
        else
        if (type == LorriRaMetaID.META_TYPE_DENSITY)
        {
            return new LorriRaMetaDensity();
        }
        else
        if (type == LorriRaMetaID.META_TYPE_VECTOR)
        {
            return new LorriRaMetaVector();
        }
        else
        if (type == LorriRaMetaID.META_TYPE_SURFACE_COMPOSITE)
        {
            return new LorriRaMetaSurfComposite();
        }
        else
        {
            return null;
        }
    }
    }
    
    
    
    /// <summary>
    /// Base of every element. Type names the concrete class on disk, Properties holds free-form
    /// string pairs, and the two version fields are written only by subclasses that include them in
    /// their layout.
    /// </summary>
    public abstract class LorriRaMetaElement
    {
        public byte Type;
        public Dictionary<string, string> Properties;
        public ushort IndexPageVersion;
        public ushort Version;

        public abstract LorriRaMetaElement Clone();

        /// <summary>
        /// Versions start at 0 and Properties starts as an empty map, so a new element can
        /// serialize its properties without a null check.
        /// </summary>
        public LorriRaMetaElement(byte type)
        {
            Type = type;
            Version = 0;
            IndexPageVersion = 0;
            Properties = new Dictionary<string, string>();
        }

        /// <summary>
        /// Writes only the type byte. Every override shown calls this first and then appends its
        /// own fields.
        /// </summary>
        public virtual void Serialize(Stream array)
        {
            array.WriteByte(Type);
        }

        /// <summary>
        /// Reads nothing, although Serialize writes the type byte. The stream must therefore
        /// already be past that byte when a subclass's Deserialize runs, because the subclass reads
        /// Version next.
        /// </summary>
        public virtual void Deserialize(Stream array)
        {
        }

        /// <summary>
        /// Adds the pair or replaces it: a duplicate key overwrites the earlier value.
        /// </summary>
        public void addProperty(string key, string value)
        {
            Properties[key] = value;
        }

        /// <summary>
        /// Writes a ushort pair count, then each key and value as strings in the dictionary's
        /// enumeration order. One pair {"a":"b"} gives 01 00, then 01 00 61, then 01 00 62.
        /// </summary>
        public void SerializeProperties(Stream array)
        {
            LorriRaMetaSerializer.SerializeUShort((ushort)Properties.Count, array);
            foreach (var pair in Properties)
            {
                LorriRaMetaSerializer.SerializeStr(pair.Key, array);
                LorriRaMetaSerializer.SerializeStr(pair.Value, array);
            }
        }

        /// <summary>
        /// Clears existing entries first, so the result holds only what the stream contains. If a
        /// key repeats in the stream, the last value wins.
        /// </summary>
        public void DeserializeProperties(Stream array)
        {
            Properties.Clear();
            ushort props = LorriRaMetaSerializer.DeserializeUShort(array);
            for (var pn = 0; pn < props; pn++)
            {
                var key = LorriRaMetaSerializer.DeserializeStr(array);
                var value = LorriRaMetaSerializer.DeserializeStr(array);
                Properties[key] = value;
            }
        }
    }
}
