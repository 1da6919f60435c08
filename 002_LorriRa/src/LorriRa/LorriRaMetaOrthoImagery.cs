/*
 * Describes an ortho-imagery source, writes it to a binary stream, reads it back and makes copies.
 * After the base data and two versions, optional parts are written behind one-byte flags: the
 * diffuse and normal formats, a block of WMS settings and a block of WMTS settings. A part whose
 * flag is off is left out of the stream, and on reading its fields keep whatever values the
 * instance already held. Deserialize mirrors Serialize step by step, so a field added to one must
 * be added to the other at the same position.
 */
using System;
using System.Collections.Generic;
using System.IO;

#pragma warning disable 162

namespace LorriRa
{
    public class LorriRaMetaOrthoImagery : LorriRaMetaComponent
    {
        public string Id;
        public string SourceId;
        public string Config;
        /// <summary>
        /// The default of 2 stays in place after Deserialize whenever the diffuse flag reads as
        /// off, because no format byte follows in that case.
        /// </summary>
        public byte DiffuseFormat = 2;
        public bool Diffuse;
        public byte NormalFormat = 2;
        public bool Normal;
        public bool Decompress;
        public byte Overlay;
        public byte MinLOD;
        public bool IsWMS;
        public string WMS_ServerURL;
        public string WMS_Version;
        public ushort WMS_MapSize;
        public string WMS_MapFormat;
        public string WMS_ExceptionFormat;
        public string WMS_CRS;
        /// <summary>
        /// Sets how many entries of WMS_Layers are written; the list's own Count is not used, so
        /// the list must hold at least this many entries.
        /// </summary>
        public byte WMS_LayerCount;
        /// <summary>
        /// Read back as exactly WMS_LayerCount strings, in the order they were written.
        /// </summary>
        public List<string> WMS_Layers = new List<string>();
        public string WMS_InputWorldDatum;
        public string WMS_InputWorldProjection;
        public string WMS_ProjectionParameter0;
        public string WMS_ProjectionParameter1;
        public string WMS_ProjectionParameter2;
        public string WMS_ProjectionParameter3;
        public string WMS_ProjectionParameter4;
        public string WMS_ProjectionParameter5;
        public bool IsWMTS;
        public string WMTS_ServerURL;
        public string WMTS_Version;
        public string WMTS_TileFormat;
        public string WMTS_TileMatrixSet;
        public string WMTS_TileLayer;

        public LorriRaMetaOrthoImagery()
            : base(LorriRaMetaID.META_TYPE_ORTHOIMG)
        { }

        public override void Serialize(Stream array)
        {
            base.Serialize(array);
            LorriRaMetaSerializer.SerializeUShort(Version, array);
            LorriRaMetaSerializer.SerializeUShort(IndexPageVersion, array);

            // A set flag is followed by the format byte, and a clear flag is the only byte for
            // this part: Diffuse true with format 2 writes 1 then 2, while Diffuse false writes
            // just 0.
            if (Diffuse)
            {
                array.WriteByte(1);
                array.WriteByte(DiffuseFormat);
            }
            else array.WriteByte(0);

            if (Normal)
            {
                array.WriteByte(1);
                array.WriteByte(NormalFormat);
            }
            else array.WriteByte(0);

            // Decompress is one byte, 1 or 0, and Overlay and MinLOD are written as raw bytes.
            array.WriteByte((byte)(Decompress ? 1 : 0));
            array.WriteByte(Overlay);

            LorriRaMetaSerializer.SerializeStr(Id, array);
            LorriRaMetaSerializer.SerializeStr(SourceId, array);
            LorriRaMetaSerializer.SerializeBase64(Config, array);

            array.WriteByte(MinLOD);

            // The flag byte is written in both cases, and the WMS fields follow only when it is 1.
            array.WriteByte((byte)(IsWMS ? 1 : 0));
            if (IsWMS)
            {
                LorriRaMetaSerializer.SerializeStr(WMS_ServerURL, array);
                LorriRaMetaSerializer.SerializeStr(WMS_Version, array);
                // The map size is the only numeric WMS field and uses the ushort helper; the other
                // WMS fields are strings.
                LorriRaMetaSerializer.SerializeUShort(WMS_MapSize, array);
                LorriRaMetaSerializer.SerializeStr(WMS_MapFormat, array);
                LorriRaMetaSerializer.SerializeStr(WMS_ExceptionFormat, array);
                LorriRaMetaSerializer.SerializeStr(WMS_CRS, array);
                // Only the first WMS_LayerCount layers are written: with a count of 2 and a list
                // of 3, the third layer does not reach the stream.
                array.WriteByte(WMS_LayerCount); // WMS_Layers
                for (byte i = 0; i < WMS_LayerCount; ++i)
                    LorriRaMetaSerializer.SerializeStr(WMS_Layers[i], array);
                LorriRaMetaSerializer.SerializeStr(WMS_InputWorldDatum, array);
                LorriRaMetaSerializer.SerializeStr(WMS_InputWorldProjection, array);
                // The six projection parameters are written as strings in order, from 0 to 5.
                LorriRaMetaSerializer.SerializeStr(WMS_ProjectionParameter0, array);
                LorriRaMetaSerializer.SerializeStr(WMS_ProjectionParameter1, array);
                LorriRaMetaSerializer.SerializeStr(WMS_ProjectionParameter2, array);
                LorriRaMetaSerializer.SerializeStr(WMS_ProjectionParameter3, array);
                LorriRaMetaSerializer.SerializeStr(WMS_ProjectionParameter4, array);
                LorriRaMetaSerializer.SerializeStr(WMS_ProjectionParameter5, array);
            }

            array.WriteByte((byte)(IsWMTS ? 1 : 0));
            if (IsWMTS)
            {
                LorriRaMetaSerializer.SerializeStr(WMTS_ServerURL, array);
                LorriRaMetaSerializer.SerializeStr(WMTS_Version, array);
                LorriRaMetaSerializer.SerializeStr(WMTS_TileFormat, array);
                LorriRaMetaSerializer.SerializeStr(WMTS_TileMatrixSet, array);
                LorriRaMetaSerializer.SerializeStr(WMTS_TileLayer, array);
            }
            SerializeProperties(array);
        }

        public override void Deserialize(Stream array)
        {
            base.Deserialize(array);
            Version = LorriRaMetaSerializer.DeserializeUShort(array);
            IndexPageVersion = LorriRaMetaSerializer.DeserializeUShort(array);

            // Only a byte of exactly 1 turns a flag on; any other value, including -1 at end of
            // stream, leaves it off, and the format byte is then not read.
            Diffuse = array.ReadByte() == 1;
            if (Diffuse)
                DiffuseFormat = (byte)array.ReadByte();
            Normal = array.ReadByte() == 1;
            if (Normal)
                NormalFormat = (byte)array.ReadByte();

            Decompress = array.ReadByte() == 1;

            // The cast turns a -1 from a short stream into 255.
            Overlay = (byte)array.ReadByte();

            Id = LorriRaMetaSerializer.DeserializeStr(array);
            SourceId = LorriRaMetaSerializer.DeserializeStr(array);
            Config = LorriRaMetaSerializer.DeserializeBase64(array);

            MinLOD = (byte)array.ReadByte();

            // When the flag is off, the WMS fields and the layer list keep their previous values,
            // because nothing is read for them.
            IsWMS = array.ReadByte() == 1;
            if (IsWMS)
            {
                WMS_ServerURL = LorriRaMetaSerializer.DeserializeStr(array);
                WMS_Version = LorriRaMetaSerializer.DeserializeStr(array);
                WMS_MapSize = LorriRaMetaSerializer.DeserializeUShort(array);
                WMS_MapFormat = LorriRaMetaSerializer.DeserializeStr(array);
                WMS_ExceptionFormat = LorriRaMetaSerializer.DeserializeStr(array);
                WMS_CRS = LorriRaMetaSerializer.DeserializeStr(array);
                // The count is read before the layers and bounds the loop, so a count of 0 leaves
                // the list empty.
                WMS_LayerCount = (byte)array.ReadByte();
                // The list is cleared first, so an instance that already has layers holds only the
                // ones read.
                WMS_Layers.Clear();
                for (byte i = 0; i < WMS_LayerCount; ++i)
                {
                    string layerId = LorriRaMetaSerializer.DeserializeStr(array);
                    WMS_Layers.Add(layerId);
                }
                WMS_InputWorldDatum = LorriRaMetaSerializer.DeserializeStr(array);
                WMS_InputWorldProjection = LorriRaMetaSerializer.DeserializeStr(array);
                WMS_ProjectionParameter0 = LorriRaMetaSerializer.DeserializeStr(array);
                WMS_ProjectionParameter1 = LorriRaMetaSerializer.DeserializeStr(array);
                WMS_ProjectionParameter2 = LorriRaMetaSerializer.DeserializeStr(array);
                WMS_ProjectionParameter3 = LorriRaMetaSerializer.DeserializeStr(array);
                WMS_ProjectionParameter4 = LorriRaMetaSerializer.DeserializeStr(array);
                WMS_ProjectionParameter5 = LorriRaMetaSerializer.DeserializeStr(array);
            }

            // The WMTS block is read last before the properties, matching its position in
            // Serialize.
            IsWMTS = array.ReadByte() == 1;
            if (IsWMTS)
            {
                WMTS_ServerURL = LorriRaMetaSerializer.DeserializeStr(array);
                WMTS_Version = LorriRaMetaSerializer.DeserializeStr(array);
                WMTS_TileFormat = LorriRaMetaSerializer.DeserializeStr(array);
                WMTS_TileMatrixSet = LorriRaMetaSerializer.DeserializeStr(array);
                WMTS_TileLayer = LorriRaMetaSerializer.DeserializeStr(array);
            }
            DeserializeProperties(array);
        }

        /// <summary>
        /// WMS_Layers is copied into a new list, so adding to or removing from either list leaves
        /// the other record as it was.
        /// </summary>
        public override LorriRaMetaElement Clone()
        {
            // Flags and numbers are copied by value, and strings are shared immutable references;
            // only Properties and WMS_Layers need new collections.
            return new LorriRaMetaOrthoImagery()
            {
                Properties = new Dictionary<string, string>(Properties),
                Version = Version,
                IndexPageVersion = IndexPageVersion,
                Id = Id,
                SourceId = SourceId,
                Config = Config,
                Diffuse = Diffuse,
                DiffuseFormat = DiffuseFormat,
                Normal = Normal,
                NormalFormat = NormalFormat,
                Decompress = Decompress,
                Overlay = Overlay,
                MinLOD = MinLOD,
                IsWMS = IsWMS, WMS_ServerURL = WMS_ServerURL, WMS_Version = WMS_Version, WMS_MapSize = WMS_MapSize, WMS_MapFormat = WMS_MapFormat, WMS_ExceptionFormat = WMS_ExceptionFormat, WMS_CRS = WMS_CRS, WMS_LayerCount = WMS_LayerCount,
                WMS_Layers = new List<string>(WMS_Layers),
                WMS_InputWorldDatum = WMS_InputWorldDatum, WMS_InputWorldProjection = WMS_InputWorldProjection,
                WMS_ProjectionParameter0 = WMS_ProjectionParameter0,
                WMS_ProjectionParameter1 = WMS_ProjectionParameter1,
                WMS_ProjectionParameter2 = WMS_ProjectionParameter2,
                WMS_ProjectionParameter3 = WMS_ProjectionParameter3,
                WMS_ProjectionParameter4 = WMS_ProjectionParameter4,
                WMS_ProjectionParameter5 = WMS_ProjectionParameter5,
                IsWMTS = IsWMTS, WMTS_ServerURL = WMTS_ServerURL, WMTS_Version = WMTS_Version, WMTS_TileFormat = WMTS_TileFormat, WMTS_TileMatrixSet= WMTS_TileMatrixSet, WMTS_TileLayer = WMTS_TileLayer
            };
        }
    }
}
