/*
 * Reads and writes two metadata records to a binary stream and makes copies of them.
 * LorriRaMetaDensity writes the base component data, two version numbers, an Id string, its Config
 * text and the property map, and it reads them back in the same order, so Serialize and
 * Deserialize must change together. Material holds a colour, two map flags, a gradient name and an
 * error value. It can be built from a comma-separated text line, and its colour channels are
 * stored in the stream as 16-bit integers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
#pragma warning disable 162

namespace LorriRa
{
    public class LorriRaMetaDensity : LorriRaMetaComponent
    {
        public string Id;
        public string Config;
        public LorriRaMetaDensity()
            : base(LorriRaMetaID.META_TYPE_DENSITY)
        { }

        public override void Serialize(Stream array)
        {
            base.Serialize(array);
            LorriRaMetaSerializer.SerializeUShort(Version, array);
            LorriRaMetaSerializer.SerializeUShort(IndexPageVersion, array);
            LorriRaMetaSerializer.SerializeStr(Id, array);
            // Config uses the Base64 pair of helpers in both methods; if the pairs stopped
            // matching, every field after this one would be read from the wrong position.
            LorriRaMetaSerializer.SerializeBase64(Config, array);
            SerializeProperties(array);
        }

        public override void Deserialize(Stream array)
        {
            base.Deserialize(array);
            Version = LorriRaMetaSerializer.DeserializeUShort(array);
            IndexPageVersion = LorriRaMetaSerializer.DeserializeUShort(array);
            Id = LorriRaMetaSerializer.DeserializeStr(array);
            Config = LorriRaMetaSerializer.DeserializeBase64(array);
            DeserializeProperties(array);
        }

        public override LorriRaMetaElement Clone()
        {
            // Properties gets a new dictionary, so editing the clone's properties leaves the
            // original unchanged; the string fields are shared references, and strings are
            // immutable.
            return new LorriRaMetaDensity()
            {
                Properties = new Dictionary<string, string>(Properties),
                Version = Version, IndexPageVersion = IndexPageVersion,
                Id = Id, Config = Config
            };
        }
    }

    public class Material
    {
        public ushort Version = 0;
        /// <summary>
        /// Each instance gets its own four-element array, filled from items 1 to 4 by FromString;
        /// Deserialize writes into this array in place rather than replacing it.
        /// </summary>
        public float[] color = {1.0f, 1.0f, 1.0f, 1.0f};
        public bool diffuse, normal;
        public string gradient;
        public double simplificationError = 0.00005;

        public static Material FromString(string value) {
            // for example: "Basic,1,1,1,1,1,1,Diffuse,2.3490268455012308E-05"
            Material mt = new Material();
            // Only an input with exactly 9 comma-separated items is parsed. Any other input
            // returns the defaults, which are white, no maps and an error of 0.00005. Item 0 is
            // ignored. Numbers are parsed in the invariant culture, since commas separate items.
            string[] items = value.Split(',');
            // A null value throws at Split; a nine-item line with bad number text throws from
            // Convert.ToDecimal or double.Parse instead of falling back to the defaults.
            if (items.Length == 9) {
                mt.color[0] = (float)Convert.ToDecimal(items[1], CultureInfo.InvariantCulture);
                mt.color[1] = (float)Convert.ToDecimal(items[2], CultureInfo.InvariantCulture);
                mt.color[2] = (float)Convert.ToDecimal(items[3], CultureInfo.InvariantCulture);
                mt.color[3] = (float)Convert.ToDecimal(items[4], CultureInfo.InvariantCulture);
                // Only the exact text "1" turns a map on; "true" or " 1" leave it off.
                mt.diffuse = items[5] == "1";
                mt.normal = items[6] == "1";
                mt.gradient = items[7];
                mt.Version = 0;
                mt.simplificationError = double.Parse(items[8], CultureInfo.InvariantCulture);
            }
            return mt;
        }

        public void Serialize(Stream array) {
            LorriRaMetaSerializer.SerializeUShort(Version, array);
            // Each channel is scaled from the 0..1 range to 0..65535 and truncated: 0.5 gives
            // 32767.5, which is written as 32767, and Deserialize turns that back into about
            // 0.499992.
            LorriRaMetaSerializer.SerializeUShort((ushort)(ushort.MaxValue * color[0]), array);
            LorriRaMetaSerializer.SerializeUShort((ushort)(ushort.MaxValue * color[1]), array);
            LorriRaMetaSerializer.SerializeUShort((ushort)(ushort.MaxValue * color[2]), array);
            LorriRaMetaSerializer.SerializeUShort((ushort)(ushort.MaxValue * color[3]), array);
            array.WriteByte((byte)(diffuse ? 1 : 0));
            array.WriteByte((byte)(normal ? 1 : 0));
            LorriRaMetaSerializer.SerializeStr(gradient, array);
            LorriRaMetaSerializer.SerializeDouble(simplificationError, array);
        }

        public void Deserialize(Stream array) {
            Version = LorriRaMetaSerializer.DeserializeUShort(array);
            color[0] = LorriRaMetaSerializer.DeserializeUShort(array) / (float)ushort.MaxValue;
            color[1] = LorriRaMetaSerializer.DeserializeUShort(array) / (float)ushort.MaxValue;
            color[2] = LorriRaMetaSerializer.DeserializeUShort(array) / (float)ushort.MaxValue;
            color[3] = LorriRaMetaSerializer.DeserializeUShort(array) / (float)ushort.MaxValue;
            // Any byte other than 1 reads as false, including the -1 that ReadByte returns at end
            // of stream.
            diffuse = array.ReadByte() == 1;
            normal = array.ReadByte() == 1;
            gradient = LorriRaMetaSerializer.DeserializeStr(array);
            simplificationError = LorriRaMetaSerializer.DeserializeDouble(array);
        }

        public Material Clone() {
            Material mt = new Material();
            mt.Version = Version;
            // A new array is built so that the clone and the original do not share colour storage.
            mt.color = new float[] { color[0], color[1], color[2], color[3] };
            mt.diffuse = diffuse;
            mt.normal = normal;
            mt.gradient = gradient;
            mt.simplificationError = simplificationError;
            return mt;
        }
    }
}
