/*
 * Defines a layer that stores Code text, a voxel size, an origin and a map of named inputs. On
 * disk the inputs become records of five strings, keyed by a token taken from each "input_value_"
 * key. Deserialize expands each record back into four dictionary entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;

namespace LorriRa
{
	public class LorriRaMetaLayerPython : LorriRaMetaLayer
    {
		public string Code;
		/// <summary>
		/// Keys take the form input_value_, input_type_, input_filter_ or input_label_ followed by
		/// a shared token. Only tokens that have an input_value_ key are written.
		/// </summary>
		public Dictionary<string, string> Inputs;
        public double VoxelSize;
        public double OriginX;
        public double OriginY;
        public double OriginZ;

        /// <summary>
        /// Code.Clone returns the same string instance, and a null Code stays null. Inputs and
        /// Properties get new dictionaries.
        /// </summary>
        public override LorriRaMetaElement Clone()
        {
	        return new LorriRaMetaLayerPython()
	        {
		        Version = Version,
		        Id = Id,
		        Code = (string)Code?.Clone(),
		        Inputs = new Dictionary<string, string>(Inputs),
		        OriginX = OriginX,
		        OriginY = OriginY,
		        OriginZ = OriginZ,
		        VoxelSize = VoxelSize,
		        Type = Type,
		        Properties = new Dictionary<string, string>(Properties)
	        };
        }

        public LorriRaMetaLayerPython() : base(LorriRaMetaID.META_SURFACE_LAYER_VG_PYTHON)
		{
		}

		public override void Serialize(Stream array)
        {
			base.Serialize(array);
			LorriRaMetaSerializer.SerializeUShort(Version, array);
			LorriRaMetaSerializer.SerializeStr(Id, array);
			// Numbers are written and read as invariant-culture text, so a file reads the same
			// under every culture.
			LorriRaMetaSerializer.SerializeStr(VoxelSize.ToString(CultureInfo.InvariantCulture), array);
			LorriRaMetaSerializer.SerializeStr(OriginX.ToString(CultureInfo.InvariantCulture), array);
			LorriRaMetaSerializer.SerializeStr(OriginY.ToString(CultureInfo.InvariantCulture), array);
			LorriRaMetaSerializer.SerializeStr(OriginZ.ToString(CultureInfo.InvariantCulture), array);
			// A null Code is written as length 0 and reads back as an empty string.
			LorriRaMetaSerializer.SerializeStr(Code, array);
			var inputLayers = new List<string[]>();
			foreach (var pair in Inputs)
			{
				// Only input_value_ keys start a record. A key of any other form survives a round
				// trip only as one of the four fields of such a token.
				if (pair.Key.IndexOf("input_value_") == 0)
				{
					// The token is the remainder of the key: input_value_dem gives dem, which is
					// then used to look up input_type_dem, input_filter_dem and input_label_dem.
					var layerToken = pair.Key.Substring("input_value_".Length, pair.Key.Length - "input_value_".Length);
                    var type = "0";
                    var filter = "0";
                    var label = "";
                    // When a key is absent, TryGetValue sets the variable to null, replacing its
                    // starting value, and SerializeStr then writes an empty string.
                    Inputs.TryGetValue("input_type_" + layerToken, out type);
                    Inputs.TryGetValue("input_filter_" + layerToken, out filter);
                    Inputs.TryGetValue("input_label_" + layerToken, out label);
                    inputLayers.Add(new string[] { layerToken, type, pair.Value, filter, label });
				}
			}
			// The record count is written as decimal text, so 2 records become "2" (01 00 32),
			// which Convert.ToInt32 parses on read.
			LorriRaMetaSerializer.SerializeStr(inputLayers.Count.ToString(), array);
			foreach (var record in inputLayers)
			{
				// Each record is written as token, type, value, filter, label, and Deserialize
				// reads the token and then the four values in that order.
				LorriRaMetaSerializer.SerializeStr(record[0], array);
				LorriRaMetaSerializer.SerializeStr(record[1], array);
				LorriRaMetaSerializer.SerializeStr(record[2], array);
				LorriRaMetaSerializer.SerializeStr(record[3], array);
				LorriRaMetaSerializer.SerializeStr(record[4], array);
			}
            SerializeProperties(array);
        }
        public override void Deserialize(Stream array)
        {
	        base.Deserialize(array);
	        Version = LorriRaMetaSerializer.DeserializeUShort(array);
	        Id = LorriRaMetaSerializer.DeserializeStr(array);
	        VoxelSize = Convert.ToDouble(LorriRaMetaSerializer.DeserializeStr(array), CultureInfo.InvariantCulture);
	        OriginX = Convert.ToDouble(LorriRaMetaSerializer.DeserializeStr(array), CultureInfo.InvariantCulture);
	        OriginY = Convert.ToDouble(LorriRaMetaSerializer.DeserializeStr(array), CultureInfo.InvariantCulture);
	        OriginZ = Convert.ToDouble(LorriRaMetaSerializer.DeserializeStr(array), CultureInfo.InvariantCulture);
	        Code = LorriRaMetaSerializer.DeserializeStr(array);
	        var layers = Convert.ToInt32(LorriRaMetaSerializer.DeserializeStr(array));
	        // Inputs is replaced rather than cleared, and every record restores all four keys, so
	        // an absent type, filter or label comes back as an empty string.
	        Inputs = new Dictionary<string, string>();
	        for(var l = 0; l < layers; l++)
	        {
		        var token = LorriRaMetaSerializer.DeserializeStr(array);
		        Inputs["input_type_" + token] = LorriRaMetaSerializer.DeserializeStr(array);
		        Inputs["input_value_" + token] = LorriRaMetaSerializer.DeserializeStr(array);
		        Inputs["input_filter_" + token] = LorriRaMetaSerializer.DeserializeStr(array);
		        Inputs["input_label_" + token] = LorriRaMetaSerializer.DeserializeStr(array);
	        }

	        DeserializeProperties(array);
        }
	}
}
