/*
 * Three metadata records describe a mesh, a vector source and a block tree, and each can write
 * itself to a stream, read itself back and make a copy. Each Serialize writes the base component
 * data and a version first, then its own fields, and ends with the property map; Deserialize reads
 * the same fields in the same order. Nested layers are written by the layer objects themselves. On
 * reading, each layer is built from a leading type byte through a LorriRaMetaSerializer factory
 * method before it reads its own data. Every record also carries a list of image component bytes,
 * preceded by a one-byte count.
 */
using System;
using System.Collections.Generic;
using System.IO;
#pragma warning disable 162

namespace LorriRa
{
    public class LorriRaMetaIndexedMesh : LorriRaMetaComponent
    {
        /// <summary>
        /// Set only by the constructor and by Deserialize, which replaces it with a newly created
        /// layer.
        /// </summary>
        public LorriRaMetaLayer Layer
        {
            get;
            private set;
        }

        /// <summary>
        /// Written with a one-byte count, so it must hold at most 255 entries to round-trip.
        /// </summary>
        public List<byte> ImageComponents = new List<byte>();

        public LorriRaMetaIndexedMesh(LorriRaMetaLayer Layer)
            : base(LorriRaMetaID.META_TYPE_MESH)
        {
            this.Layer = Layer;
            // A new mesh starts at version 1; Deserialize overwrites this with the stored value.
            Version = 1;
        }

        public override void Serialize(Stream array)
        {
            base.Serialize(array);
            LorriRaMetaSerializer.SerializeUShort(Version, array);
            // No type byte is written here, yet Deserialize reads one before the layer's data, so
            // Layer.Serialize is expected to put that byte first.
            Layer.Serialize(array);
            array.WriteByte((byte)ImageComponents.Count);
            foreach (byte component in ImageComponents)
                array.WriteByte(component);
            SerializeProperties(array);
        }

        public override void Deserialize(Stream array)
        {
            base.Deserialize(array);
            Version = LorriRaMetaSerializer.DeserializeUShort(array);
            int layerType = array.ReadByte();
            // The factory picks the layer class from the byte, and the new layer then reads the
            // rest of its own data.
            Layer = LorriRaMetaSerializer.createMeshLayer(layerType);
            Layer.Deserialize(array);
            // At end of stream ReadByte returns -1, and the List constructor then throws for the
            // negative capacity.
            int imageComponentsCount = array.ReadByte();
            ImageComponents = new List<byte>(imageComponentsCount);
            for (int i = 0; i < imageComponentsCount; ++i)
            {
                // Each component is one raw byte; a -1 from a short stream becomes 255 through the
                // cast.
                int ccomp = array.ReadByte();
                ImageComponents.Add((byte)ccomp);
            }
            DeserializeProperties(array);
        }

        /// <summary>
        /// The copy shares the same Layer object and gets its own ImageComponents list.
        /// </summary>
        public override LorriRaMetaElement Clone()
        {
            return new LorriRaMetaIndexedMesh(Layer)
            {
                Properties = new Dictionary<string, string>(Properties),
                Version = Version,
                ImageComponents = new List<byte>(ImageComponents)
            };
        }
    }

    public class LorriRaMetaVector : LorriRaMetaComponent
    {
        public string Id;
        public string SourceType;
        public double AABB_Min_X;
        public double AABB_Min_Y;
        public double AABB_Min_Z;
        public double AABB_Max_X;
        public double AABB_Max_Y;
        public double AABB_Max_Z;
        public ushort AttributeCount;

        /// <summary>
        /// Written after AttributeCount, with the same one-byte count as the mesh's list.
        /// </summary>
        public List<byte> ImageComponents = new List<byte>();

        public LorriRaMetaVector()
            : base(LorriRaMetaID.META_TYPE_VECTOR)
        { }

        /// <summary>
        /// Version and IndexPageVersion come first, then the Id and SourceType strings, and
        /// Deserialize must read them in exactly this order.
        /// </summary>
        public override void Serialize(Stream array)
        {
            base.Serialize(array);
            LorriRaMetaSerializer.SerializeUShort(Version, array);
            LorriRaMetaSerializer.SerializeUShort(IndexPageVersion, array);
            LorriRaMetaSerializer.SerializeStr(Id, array);
            LorriRaMetaSerializer.SerializeStr(SourceType, array);
            // The box is written as the three minimum coordinates and then the three maximums,
            // each as a double.
            LorriRaMetaSerializer.SerializeDouble(AABB_Min_X, array);
            LorriRaMetaSerializer.SerializeDouble(AABB_Min_Y, array);
            LorriRaMetaSerializer.SerializeDouble(AABB_Min_Z, array);
            LorriRaMetaSerializer.SerializeDouble(AABB_Max_X, array);
            LorriRaMetaSerializer.SerializeDouble(AABB_Max_Y, array);
            LorriRaMetaSerializer.SerializeDouble(AABB_Max_Z, array);
            LorriRaMetaSerializer.SerializeUShort(AttributeCount, array);
            array.WriteByte((byte)ImageComponents.Count);
            foreach (byte component in ImageComponents)
                array.WriteByte(component);

            SerializeProperties(array);
        }

        public override void Deserialize(Stream array)
        {
            base.Deserialize(array);
            Version = LorriRaMetaSerializer.DeserializeUShort(array);
            IndexPageVersion = LorriRaMetaSerializer.DeserializeUShort(array);
            Id = LorriRaMetaSerializer.DeserializeStr(array);
            SourceType = LorriRaMetaSerializer.DeserializeStr(array);
            AABB_Min_X = LorriRaMetaSerializer.DeserializeDouble(array);
            AABB_Min_Y = LorriRaMetaSerializer.DeserializeDouble(array);
            AABB_Min_Z = LorriRaMetaSerializer.DeserializeDouble(array);
            AABB_Max_X = LorriRaMetaSerializer.DeserializeDouble(array);
            AABB_Max_Y = LorriRaMetaSerializer.DeserializeDouble(array);
            AABB_Max_Z = LorriRaMetaSerializer.DeserializeDouble(array);
            AttributeCount = LorriRaMetaSerializer.DeserializeUShort(array);

            int imageComponentsCount = array.ReadByte();
            ImageComponents = new List<byte>(imageComponentsCount);
            for (int i = 0; i < imageComponentsCount; ++i)
            {
                int ccomp = array.ReadByte();
                ImageComponents.Add((byte)ccomp);
            }

            DeserializeProperties(array);
        }

        /// <summary>
        /// The clone gets its own copy of ImageComponents.
        /// </summary>
        public override LorriRaMetaElement Clone() {
            return new LorriRaMetaVector() {
                Properties = new Dictionary<string, string>(Properties),
                ImageComponents = new List<byte>(ImageComponents),
                Version = Version, IndexPageVersion = IndexPageVersion, Id = Id, Type = Type, SourceType = SourceType,
                AABB_Min_X = AABB_Min_X, AABB_Min_Y = AABB_Min_Y, AABB_Min_Z = AABB_Min_Z,
                AABB_Max_X = AABB_Max_X, AABB_Max_Y = AABB_Max_Y, AABB_Max_Z = AABB_Max_Z,
                AttributeCount = AttributeCount,
            };
        }
    }

    public class LorriRaMetaBlockTree : LorriRaMetaComponent
    {
        /// <summary>
        /// Written with a one-byte count, so more than 255 layers cannot round-trip.
        /// </summary>
        public List<LorriRaMetaLayer> LayerStack;

        public List<byte> ImageComponents = new List<byte>();

        public LorriRaMetaBlockTree(List<LorriRaMetaLayer> LayerStack)
            : base(LorriRaMetaID.META_TYPE_BLOCKTREE)
        {
            this.LayerStack = LayerStack;
        }

        public override void Serialize(Stream array)
        {
            base.Serialize(array);
            LorriRaMetaSerializer.SerializeUShort(Version, array);
            // The count byte comes before the layers, and each layer then writes itself in turn.
            array.WriteByte((byte)LayerStack.Count);
            foreach (var L in LayerStack)
                L.Serialize(array);
            array.WriteByte((byte)ImageComponents.Count);
            foreach (byte component in ImageComponents)
                array.WriteByte(component);
            SerializeProperties(array);
        }

        public override void Deserialize(Stream array)
        {
            Version = LorriRaMetaSerializer.DeserializeUShort(array);
            int layerCount = array.ReadByte();
            LayerStack = new List<LorriRaMetaLayer>();
            for (int i = 0; i < layerCount; ++i)
            {
                // Each layer's class comes from a byte passed to createBlockLayer, and that layer
                // reads its own fields before the next type byte is read.
                var L = LorriRaMetaSerializer.createBlockLayer(array.ReadByte());
                L.Deserialize(array);
                LayerStack.Add(L);
            }

            int imageComponentsCount = array.ReadByte();
            ImageComponents = new List<byte>(imageComponentsCount);
            for (int i = 0; i < imageComponentsCount; ++i)
            {
                int ccomp = array.ReadByte();
                ImageComponents.Add((byte)ccomp);
            }

            DeserializeProperties(array);
        }
        /// <summary>
        /// The copy shares the LayerStack list with the original and gets its own ImageComponents
        /// list.
        /// </summary>
        public override LorriRaMetaElement Clone()
        {
            return new LorriRaMetaBlockTree(LayerStack)
            {
                Properties = new Dictionary<string, string>(Properties),
                Version = Version,
                ImageComponents = new List<byte>(ImageComponents)
            };
        }
    }
}
