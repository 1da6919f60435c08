/*
 * Records a surface composite's Id and axis-aligned bounding box, writes it to a binary stream,
 * reads it back in the same field order and makes copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
#pragma warning disable 162

namespace LorriRa
{
    public class LorriRaMetaSurfComposite : LorriRaMetaComponent
    {
        public string Id;
        public double AABB_Min_X;
        public double AABB_Min_Y;
        public double AABB_Min_Z;
        public double AABB_Max_X;
        public double AABB_Max_Y;
        public double AABB_Max_Z;

        /// <summary>
        /// A new instance has a non-null empty Id and a box with all six coordinates at 0 until the
        /// caller fills them in.
        /// </summary>
        public LorriRaMetaSurfComposite() : base(LorriRaMetaID.META_TYPE_SURFACE_COMPOSITE) {
            Id = "";
            AABB_Min_X = 0.0;
            AABB_Min_Y = 0.0;
            AABB_Min_Z = 0.0;
            AABB_Max_X = 0.0;
            AABB_Max_Y = 0.0;
            AABB_Max_Z = 0.0;
        }

        public override void Serialize(Stream array)
        {
            base.Serialize(array);
            // The two versions come before the Id and the box; Deserialize reads the same
            // sequence, ending with the property map.
            LorriRaMetaSerializer.SerializeUShort(Version, array);
            LorriRaMetaSerializer.SerializeUShort(IndexPageVersion, array);
            LorriRaMetaSerializer.SerializeStr(Id, array);
            // The box is written as minimum X, Y and Z, then maximum X, Y and Z, each as a double.
            LorriRaMetaSerializer.SerializeDouble(AABB_Min_X, array);
            LorriRaMetaSerializer.SerializeDouble(AABB_Min_Y, array);
            LorriRaMetaSerializer.SerializeDouble(AABB_Min_Z, array);
            LorriRaMetaSerializer.SerializeDouble(AABB_Max_X, array);
            LorriRaMetaSerializer.SerializeDouble(AABB_Max_Y, array);
            LorriRaMetaSerializer.SerializeDouble(AABB_Max_Z, array);
            SerializeProperties(array);
        }

        public override void Deserialize(Stream array)
        {
            // base.Deserialize runs first to consume what base.Serialize wrote.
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

        public override LorriRaMetaElement Clone()
        {
            // Properties is the only collection, so it is the one field given a new instance; the
            // other fields are copied directly.
            return new LorriRaMetaSurfComposite()
            {
                Properties = new Dictionary<string, string>(Properties),
                Version = Version, IndexPageVersion = IndexPageVersion,
                Id = Id,
                AABB_Min_X = AABB_Min_X, AABB_Min_Y = AABB_Min_Y, AABB_Min_Z = AABB_Min_Z,
                AABB_Max_X = AABB_Max_X, AABB_Max_Y = AABB_Max_Y, AABB_Max_Z = AABB_Max_Z
            };
        }
    }
}
