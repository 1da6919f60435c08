/*
 * Describes voxel data either as a final layer stack or as an operation that combines two other
 * voxel records, and lays out their attributes as numbered columns. The abstract base keeps the
 * chosen attributes and custom attribute names and maps each one to a column offset. Subclasses
 * write and read their own layers or operands, then the attribute sets and the properties.
 * Whenever the sets or the properties change, generateAttributeOffsets must run again, which is
 * why Deserialize and Clone call it after Properties is set. Serialize writes a complex flag after
 * the base data, and on reading, that flag decides which subclass the factory builds for each
 * operand.
 */
using System;
using System.Collections.Generic;
using System.IO;
#pragma warning disable 162

namespace LorriRa
{
    public abstract class LorriRaMetaVoxels : LorriRaMetaComponent
    {
        /// <summary>
        /// Indexed by the numeric attribute value: -1 marks an attribute that is not in use, and
        /// entries for values outside the enum stay 0.
        /// </summary>
        public int[] attributeOffsets;
        /// <summary>
        /// Holds one offset per custom name, in the set's enumeration order, placed after all
        /// built-in attributes.
        /// </summary>
        public int[] customAttributeOffsets;
        public HashSet<LorriRaVoxelAttribute> Attributes;
        public HashSet<string> CustomAttributes;

        public abstract bool IsComplex();

        public LorriRaMetaVoxels(HashSet<LorriRaVoxelAttribute> Attributes, HashSet<string> CustomAttributes)
            : base(LorriRaMetaID.META_TYPE_VOXELS)
        {
            this.Attributes = Attributes;
            this.CustomAttributes = CustomAttributes;
            generateAttributeOffsets();
        }

        protected void generateAttributeOffsets()
        {
            // When both sets are null, no offsets are built and the arrays keep their previous
            // contents.
            if (Attributes != null || CustomAttributes != null)
            {
                bool useDataFrame = false;
                // Properties is read here, but when this runs from the constructor the object
                // initializers have not yet set it. Deserialize calls this method again after
                // DeserializeProperties, so the dataframe setting read from the stream counts.
                if (Properties.ContainsKey("lorrira_buffer_type"))
                    useDataFrame = (Properties["lorrira_buffer_type"] == "dataframe");

                attributeOffsets = new int[256];
                customAttributeOffsets = new int[CustomAttributes.Count];
                // A dataframe buffer reserves column 0, so the first attribute starts at 1.
                int off = useDataFrame ? 1 : 0;
                // Offsets follow ascending enum value order, not set order. For example, enum
                // values A, B and C with Attributes {C, A}, one custom name and a dataframe buffer
                // give A=1, B=-1, C=2 and the custom name 3.
                foreach (LorriRaVoxelAttribute attribute in Enum.GetValues(typeof(LorriRaVoxelAttribute)))
                {
                    if (Attributes.Contains(attribute))
                    {
                        attributeOffsets[(int)attribute] = off;
                        ++off;
                    }
                    else
                        attributeOffsets[(int)attribute] = -1;
                }
                int toff = 0;
                foreach (string attribute in CustomAttributes)
                {
                    customAttributeOffsets[toff++] = off;
                    ++off;
                }
            }
        }

        public int channelOffset()
        {
            // Multiplies the total attribute count by 64000 and ignores the dataframe column; with
            // 2 attributes and 1 custom name it returns 192000.
            return (64000 * (Attributes.Count + CustomAttributes.Count));
        }

        public int columnCount()
        {
            // Counts every attribute column, plus the dataframe column when present; two
            // attributes, one custom name and a dataframe buffer give 4, one past the highest
            // offset of 3.
            int ccols = 0;
            if (Properties.ContainsKey("lorrira_buffer_type") && Properties["lorrira_buffer_type"] == "dataframe")
                ccols = 1;
            return (Attributes.Count + CustomAttributes.Count + ccols);
        }

        public override void Serialize(Stream array)
        {
            base.Serialize(array);
            // DeserializeVoxels reads a type byte and then this flag to choose which class to
            // create.
            if (IsComplex())
                array.WriteByte(1);
            else array.WriteByte(0);
        }
    }

    public class LorriRaMetaVoxelsFinal : LorriRaMetaVoxels
    {
        public List<LorriRaMetaLayer> LayerStack;
        /// <summary>
        /// Holds one merge mode per layer at the same index, so it must be at least as long as
        /// LayerStack.
        /// </summary>
        public List<int> LayerMergeModes;
        public LorriRaMetaVoxelsFinal(List<LorriRaMetaLayer> LayerStack, List<int> LayerMergeModes,
                                        HashSet<LorriRaVoxelAttribute> Attributes, HashSet<string> CustomAttributes)
            : base(Attributes, CustomAttributes)
        {
            this.LayerStack = LayerStack;
            this.LayerMergeModes = LayerMergeModes;
        }

        public override bool IsComplex()
        {
            return false;
        }

        public override void Serialize(Stream array)
        {
            base.Serialize(array);
            LorriRaMetaSerializer.SerializeUShort(Version, array);
            // Each layer is followed at once by its merge mode as a single byte, so a mode must
            // fit in 0 to 255.
            array.WriteByte((byte)LayerStack.Count);
            for (int i = 0; i < LayerStack.Count; ++i)
            {
                var layer = LayerStack[i];
                int mergeMode = LayerMergeModes[i];
                layer.Serialize(array);
                array.WriteByte((byte)mergeMode);
            }
            // Attributes are written in ascending enum order after a one-byte count, and the
            // custom names follow after a ushort count.
            array.WriteByte((byte)Attributes.Count);
            foreach (LorriRaVoxelAttribute attribute in Enum.GetValues(typeof(LorriRaVoxelAttribute)))
                if (Attributes.Contains(attribute))
                    array.WriteByte((byte)attribute);
            LorriRaMetaSerializer.SerializeUShort((ushort)CustomAttributes.Count, array);
            foreach (string attribute in CustomAttributes)
                LorriRaMetaSerializer.SerializeStr(attribute, array);
            SerializeProperties(array);
        }

        public override void Deserialize(Stream array)
        {
            Version = LorriRaMetaSerializer.DeserializeUShort(array);
            int layerCount = array.ReadByte();
            LayerStack = new List<LorriRaMetaLayer>();
            LayerMergeModes = new List<int>();
            for (int i = 0; i < layerCount; ++i)
            {
                // createSurfaceLayer picks the class from the type byte; the layer then reads its
                // own data, and its merge mode byte comes next.
                var layer = LorriRaMetaSerializer.createSurfaceLayer(array.ReadByte());
                layer.Deserialize(array);
                int mergeMode = array.ReadByte();
                LayerStack.Add(layer);
                LayerMergeModes.Add(mergeMode);
            }
            // New sets replace the ones passed to the constructor, so a record filled by reading
            // does not share its sets with the caller that built it.
            Attributes = new HashSet<LorriRaVoxelAttribute>();
            int attributesCount = array.ReadByte();
            for (int i = 0; i < attributesCount; ++i)
            {
                // Each byte is cast to the enum as read, so values the enum does not define are
                // kept as well.
                LorriRaVoxelAttribute att = (LorriRaVoxelAttribute)(array.ReadByte());
                Attributes.Add(att);
            }
            CustomAttributes = new HashSet<string>();
            ushort customAttributesCount = LorriRaMetaSerializer.DeserializeUShort(array);
            for (int i = 0; i < customAttributesCount; ++i)
            {
                string setAttribute = LorriRaMetaSerializer.DeserializeStr(array);
                CustomAttributes.Add(setAttribute);
            }
            DeserializeProperties(array);
            // The offsets are rebuilt here because the sets and properties were replaced after
            // the constructor ran.
            generateAttributeOffsets();
        }

        /// <summary>
        /// The clone shares the layer list, the merge modes and the attribute sets with the
        /// original. Its offsets are rebuilt once its properties are set.
        /// </summary>
        public override LorriRaMetaElement Clone()
        {
            var clone = new LorriRaMetaVoxelsFinal(LayerStack, LayerMergeModes, Attributes, CustomAttributes)
            {
                Properties = new Dictionary<string, string>(Properties),
                Version = Version
            };
            clone.generateAttributeOffsets();
            return clone;
        }
    }

    public class LorriRaMetaVoxelsOperation : LorriRaMetaVoxels
    {
        public byte OpId;
        /// <summary>
        /// OpA and OpB must be set before Serialize, which calls their Serialize directly; each
        /// operand writes its own complex flag, so operations can be nested inside operations.
        /// </summary>
        public LorriRaMetaVoxels OpA;
        public LorriRaMetaVoxels OpB;
        public LorriRaMetaVoxelsOperation(HashSet<LorriRaVoxelAttribute> Attributes, HashSet<string> CustomAttributes)
            : base(Attributes, CustomAttributes)
        {
        }
        public override bool IsComplex()
        {
            return true;
        }
        public override void Serialize(Stream array)
        {
            base.Serialize(array);
            LorriRaMetaSerializer.SerializeUShort(Version, array);
            array.WriteByte(OpId);
            // OpA is written completely before OpB, which is the order DeserializeVoxels reads
            // them back.
            OpA.Serialize(array);
            OpB.Serialize(array);
            array.WriteByte((byte)Attributes.Count);
            foreach (LorriRaVoxelAttribute attribute in Enum.GetValues(typeof(LorriRaVoxelAttribute)))
                if (Attributes.Contains(attribute))
                    array.WriteByte((byte)attribute);
            LorriRaMetaSerializer.SerializeUShort((ushort)CustomAttributes.Count, array);
            foreach (string attribute in CustomAttributes)
                LorriRaMetaSerializer.SerializeStr(attribute, array);
            SerializeProperties(array);
        }

        public override void Deserialize(Stream array)
        {
            Version = LorriRaMetaSerializer.DeserializeUShort(array);
            OpId = (byte)array.ReadByte();
            OpA = DeserializeVoxels(array);
            OpB = DeserializeVoxels(array);
            Attributes = new HashSet<LorriRaVoxelAttribute>();
            int attributesCount = array.ReadByte();
            for (int i = 0; i < attributesCount; ++i)
            {
                LorriRaVoxelAttribute att = (LorriRaVoxelAttribute)(array.ReadByte());
                Attributes.Add(att);
            }
            CustomAttributes = new HashSet<string>();
            ushort customAttributesCount = LorriRaMetaSerializer.DeserializeUShort(array);
            for (int i = 0; i < customAttributesCount; ++i)
            {
                var setAttribute = LorriRaMetaSerializer.DeserializeStr(array);
                CustomAttributes.Add(setAttribute);
            }
            DeserializeProperties(array);
            generateAttributeOffsets();
        }

        /// <summary>
        /// OpA and OpB are cloned deeply; the attribute sets are shared with the original. The
        /// offsets are rebuilt once the properties are set.
        /// </summary>
        public override LorriRaMetaElement Clone() {
            var clone = new LorriRaMetaVoxelsOperation(Attributes, CustomAttributes)
            {
                Properties = new Dictionary<string, string>(Properties),
                Version = Version,
                OpId = OpId,
                OpA = (LorriRaMetaVoxels)OpA?.Clone(),
                OpB = (LorriRaMetaVoxels)OpB?.Clone()
            };
            clone.generateAttributeOffsets();
            return clone;
        }

        private LorriRaMetaVoxels DeserializeVoxels(Stream array)
        {
            int type = array.ReadByte();
            int complex = array.ReadByte();
            // The factory chooses the voxel class from the type and complex bytes, and the new
            // record then reads its own body, recursing for nested operations.
            var vox = LorriRaMetaSerializer.createVoxels(type, (complex == 1));
            vox.Deserialize(array);
            return vox;
        }
    }
}
