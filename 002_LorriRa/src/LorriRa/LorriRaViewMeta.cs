/*
 * Holds a view's metadata: components with a mask and a material index for each, optional clipping
 * planes, an optional 2.5D region and a material list. It turns this into a byte stream and back
 * through LorriRaMetaSerializer. Serialize and Deserialize share one field order (version,
 * components, clipping planes, region, materials), with each group preceded by a ushort count.
 * Equals serializes both objects and compares the bytes, so it sees only what Serialize writes.
 * Clone and Deserialize rebuild image links between components only after every component exists,
 * because a link may point to a later entry.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;


namespace LorriRa
{
    public class LorriRaViewMeta 
	{
        /// <summary>
        /// Components, ComponentMasks and ComponentMaterials are parallel lists: entry i of the
        /// mask and material lists belongs to Components[i], and Serialize and Clone walk them with
        /// one shared counter.
        /// </summary>
        public List<LorriRaMetaComponent> Components { get; private set; }
        public List<ushort> ComponentMasks { get; private set; }
        public List<ushort> ComponentMaterials { get; private set; }        
        public List<Material> Materials { get; private set; }
        public Dictionary<int, int> componentMap = new Dictionary<int, int>();
        public ushort Version;
        /// <summary>
        /// Flat array of plane coefficients, four doubles per plane; Serialize writes it only when
        /// its length is a multiple of four.
        /// </summary>
        public double[] ClippingPlanes;
        public Region25D Region25D;
        /// <summary>
        /// Serialize does not write this list, so Equals ignores it; Clone copies its string
        /// entries into a new list.
        /// </summary>
        public List<string> ComponentSources = new List<string>();

        /// <summary>
        /// Stores the given lists by reference and resets Version to 0; Clone passes fresh empty
        /// lists and then sets Version through an object initializer, which runs after this body.
        /// </summary>
        public LorriRaViewMeta(List<LorriRaMetaComponent> Components, List<ushort> ComponentMasks, List<ushort> ComponentMaterials, List<Material> Materials)
        {
            this.Components = Components;
            this.ComponentMasks = ComponentMasks;
            this.ComponentMaterials = ComponentMaterials;            
            this.Materials = Materials;
            Version = 0;
        }

        /// <summary>
        /// Starts with empty lists; Version stays 0, and ClippingPlanes and Region25D stay null.
        /// </summary>
        public LorriRaViewMeta()
        {
            Components = new List<LorriRaMetaComponent>();
            ComponentMasks = new List<ushort>();
            ComponentMaterials = new List<ushort>();            
            Materials = new List<Material>();
        }

        /// <summary>
        /// An overload, not an override of object.Equals, so it is chosen only when the argument's
        /// static type is LorriRaViewMeta. Equality means identical serialized bytes, so
        /// ComponentSources does not count, and a clipping-plane array of length 6 compares equal
        /// to none at all.
        /// </summary>
        public bool Equals(LorriRaViewMeta meta)
        {
            if (meta == null)
                return false;

            MemoryStream a = new MemoryStream();
            MemoryStream b = new MemoryStream();

            this.Serialize(a);
            meta.Serialize(b);

            // compare length
            if (a.Length != b.Length)
                return false;

            // compare each byte
            byte[] aA = a.ToArray();
            byte[] aB = b.ToArray();
            // Lengths already match at this point, so indexing aB within aA's bounds stays in
            // range.
            for (int i = 0; i < aA.Length; ++i)
            {
                if (aA[i] != aB[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Writes fields in the order Deserialize reads them. ComponentMasks and ComponentMaterials
        /// need at least Components.Count entries, or the indexing throws
        /// ArgumentOutOfRangeException. Counts are cast to ushort, which keeps only their low 16
        /// bits.
        /// </summary>
        public void Serialize(Stream array)
        {
            LorriRaMetaSerializer.SerializeUShort(Version, array);

            // Serialize components
            LorriRaMetaSerializer.SerializeUShort((ushort)Components.Count, array);
            int cI = 0;
            foreach (var comp in Components)
            {
                // For each component, the mask and material index come before the component's own
                // bytes, matching the read order in Deserialize.
                LorriRaMetaSerializer.SerializeUShort(ComponentMasks[cI], array);
                LorriRaMetaSerializer.SerializeUShort(ComponentMaterials[cI], array);
                comp.Serialize(array);
                cI++;
            }

            // Serialize clipping planes        
            if (ClippingPlanes != null && ClippingPlanes.Length % 4 == 0)
            {
                // The count is planes, not doubles: eight coefficients write 2 followed by eight
                // doubles, while a length of 6 fails the check and writes 0 with no doubles.
                LorriRaMetaSerializer.SerializeUShort((ushort)(ClippingPlanes.Length / 4), array);
                foreach (var cp in ClippingPlanes)
                {
                    LorriRaMetaSerializer.SerializeDouble(cp, array);
                }
            }
            else
            {
                // A zero count makes Deserialize set ClippingPlanes to null.
                LorriRaMetaSerializer.SerializeUShort(0, array);
            }

            // Serialize region 25D
            if (Region25D != null && Region25D.VFPoints!=null && Region25D.VFPoints.Length > 0 && Region25D.VFPoints.Length % 2 == 0)
            {
                // The count is points, each an x,y pair: six values write 3, then the six doubles,
                // then the minimum and maximum heights. An absent, empty or odd-length point array
                // writes only 0, so the heights are dropped too.
                LorriRaMetaSerializer.SerializeUShort((ushort)(Region25D.VFPoints.Length / 2), array);
                foreach (var cp in Region25D.VFPoints)
                {
                    LorriRaMetaSerializer.SerializeDouble(cp, array);
                }
                LorriRaMetaSerializer.SerializeDouble(Region25D.VFMinHeight, array);
                LorriRaMetaSerializer.SerializeDouble(Region25D.VFMaxHeight, array);
            }
            else
            {
                LorriRaMetaSerializer.SerializeUShort(0, array);
            }

            // Serialize materials
            if (Materials!=null)
            {
                // A null list is written as zero materials and comes back from Deserialize as an
                // empty list.
                LorriRaMetaSerializer.SerializeUShort((ushort)Materials.Count, array);
                foreach (var mat in Materials)
                {
                    mat.Serialize(array);
                }
            }
            else
            {
                LorriRaMetaSerializer.SerializeUShort(0, array);
            }
        }

        /// <summary>
        /// Replaces every serialized field with new objects read from the stream, leaving
        /// ComponentSources untouched. A component type that no factory recognizes throws
        /// InvalidDataException.
        /// </summary>
        public void Deserialize(Stream array)
        {
            // Deserialize version
            this.Version = LorriRaMetaSerializer.DeserializeUShort(array);

            // Deserialize components
            this.Components = new List<LorriRaMetaComponent>();
            ushort compCount = LorriRaMetaSerializer.DeserializeUShort(array);
            this.ComponentMasks = new List<ushort>();
            this.ComponentMaterials = new List<ushort>();
            for (uint i = 0; i < compCount; i++)
            {
                ComponentMasks.Add(LorriRaMetaSerializer.DeserializeUShort(array));
                ComponentMaterials.Add(LorriRaMetaSerializer.DeserializeUShort(array));
                // The type byte, and for surfaces and voxels one more flag byte, are consumed here
                // to choose the factory, so comp.Deserialize starts reading after them. A flag
                // value of 1 passes true to the factory, and any other value passes false.
                int compType = array.ReadByte();
                LorriRaMetaComponent comp = null;
                if (compType == (byte)LorriRaMetaComponentType.Surface)
                {
                    int complex = array.ReadByte();
                    comp = LorriRaMetaSerializer.createSurface(compType, complex == 1);
                }
                else if (compType == (byte)LorriRaMetaComponentType.Voxels)
                {
                    int volType = array.ReadByte();
                    comp = LorriRaMetaSerializer.createVoxels(compType, volType == 1);
                }
                else
                {
                    comp = LorriRaMetaSerializer.createComponent(compType);
                }
                if (comp == null)
                    throw new InvalidDataException("Unknown component type " + compType + ".");
                comp.Deserialize(array);
                Components.Add(comp);
            }

            // fix references of surface operations and auxiliary components
            foreach (var comp in Components)
            {
                // Image references are resolved only after every component has been read, so an
                // index may point to a later component. Only surface operations carry
                // ImageComponents; layer stacks keep no images.
                if (comp is LorriRaMetaSurfaceOperation surfOp)
                {
                    // Each byte index becomes a component reference. 0xFF, or any index at or past
                    // Components.Count, is skipped: with three components, indices 0, 2 and 5
                    // yield two images.
                    surfOp.Images = new List<LorriRaMetaComponent>();
                    foreach (byte auxCompIndex in surfOp.ImageComponents)
                    {
                        if (auxCompIndex == 0xFF || auxCompIndex >= this.Components.Count) // Invalid or out of range index, skipped
                            continue;
                        surfOp.Images.Add(this.Components[auxCompIndex]);
                    }                    
                }
            }                

            // Deserialize clipping planes
            ushort clippingCount = LorriRaMetaSerializer.DeserializeUShort(array);
            if (clippingCount > 0)
            {
                // A count of 2 reads eight doubles, four per plane.
                this.ClippingPlanes = new double[4 * clippingCount];
                for (int i = 0; i < 4 * clippingCount; i++)
                {
                    this.ClippingPlanes[i] = LorriRaMetaSerializer.DeserializeDouble(array);
                }
            }
            else
            {
                this.ClippingPlanes = null;
            }

            // Deserialize Region25D
            ushort region25DCount = LorriRaMetaSerializer.DeserializeUShort(array);
            // When the count is zero, Region25D is cleared, as ClippingPlanes is above.
            if (region25DCount > 0)
            {
                this.Region25D = new Region25D();
                // A count of 3 reads six point coordinates, then the two heights.
                this.Region25D.VFPoints = new double[2 * region25DCount];
                for (int i = 0; i < 2 * region25DCount; i++)
                {
                    this.Region25D.VFPoints[i] = LorriRaMetaSerializer.DeserializeDouble(array);
                }
                this.Region25D.VFMinHeight = LorriRaMetaSerializer.DeserializeDouble(array);
                this.Region25D.VFMaxHeight = LorriRaMetaSerializer.DeserializeDouble(array);
            }
            else
            {
                this.Region25D = null;
            }

            // Materials come last, as in Serialize; each one is a new Material filled by its own
            // Deserialize.
            this.Materials = new List<Material>();
            // Deserialize materials
            ushort matCount = LorriRaMetaSerializer.DeserializeUShort(array);
            for (int i = 0; i < matCount; i++)
            {
                Material m = new Material();
                m.Deserialize(array);
                this.Materials.Add(m);
            }
        }

        /// <summary>
        /// Deep copy: components, the region and materials are cloned through their own Clone
        /// methods, the clipping-plane array is copied, and ComponentSources entries go into a new
        /// list.
        /// </summary>
        public LorriRaViewMeta Clone() 
        {
            LorriRaViewMeta clon = new LorriRaViewMeta(new List<LorriRaMetaComponent>(), new List<ushort>(), new List<ushort>(), new List<Material>())
            {
                Version = this.Version
            };

            // Maps each original component to its clone, so that the second pass can point the
            // copied image lists at clones rather than at originals.
            Dictionary<LorriRaMetaComponent, LorriRaMetaComponent> clonMap = new Dictionary<LorriRaMetaComponent, LorriRaMetaComponent>();
            int ci = 0;
            foreach (var comp in Components)
            {
                LorriRaMetaComponent compC = (LorriRaMetaComponent)(comp.Clone());
                clonMap[comp] = compC;
                clon.Components.Add(compC);
                
                clon.ComponentMasks.Add(this.ComponentMasks[ci]);
                clon.ComponentMaterials.Add(this.ComponentMaterials[ci]);

                ci++;
            }
            ci = 0;
            // Runs only after every component has been cloned, because an image may refer to a
            // later component. Every image must be one of Components, or the map lookup throws
            // KeyNotFoundException.
            foreach (var comp in Components)
            {
                if (comp.Type == (byte)LorriRaMetaComponentType.Surface)
                {
                    // A component whose Type is Surface must be a LorriRaMetaSurface for these
                    // casts to succeed; ci pairs each original with its clone by position.
                    LorriRaMetaSurface surf = (LorriRaMetaSurface)comp;
                    LorriRaMetaSurface surfC = (LorriRaMetaSurface)(clon.Components[ci]);
                    surfC.Images = new List<LorriRaMetaComponent>();
                    foreach (var aComp in surf.Images)
                    {
                        surfC.Images.Add(clonMap[aComp]);
                    }
                }
                ci++;
            }

            if (this.ClippingPlanes!=null)
            {
                clon.ClippingPlanes = new double[this.ClippingPlanes.Length];
                Array.Copy(this.ClippingPlanes, clon.ClippingPlanes, this.ClippingPlanes.Length);
            }

            if (this.Region25D != null) 
            {
                clon.Region25D = this.Region25D.Clone();
            }

            foreach (var mat in this.Materials) 
            {
                var matC = mat.Clone();
                clon.Materials.Add(matC);
            }

            foreach (var cs in this.ComponentSources) 
            {
                clon.ComponentSources.Add(cs);
            }

            return clon;
        }

        /// <summary>
        /// Searches a surface tree depth-first. A non-complex surface is treated as a layer stack
        /// and its layers are checked by Type. A complex surface is treated as an operation, and
        /// its operands are searched recursively, OpA before OpB, skipping null operands. The first
        /// match returns true.
        /// </summary>
        public static bool HasSurfaceLayerType(LorriRaMetaSurface surface, byte surfaceLayerType)
        {
            if (!surface.IsComplex())
            {
                LorriRaMetaLayerStack stckLayer = (LorriRaMetaLayerStack)surface;
                foreach (var layer in stckLayer.LayerStack)
                {
                    if (layer.Type == surfaceLayerType)
                        return true;
                }
            }
            else
            {
                LorriRaMetaSurfaceOperation surfOp = (LorriRaMetaSurfaceOperation)surface;
                if (surfOp.OpA != null && HasSurfaceLayerType(surfOp.OpA, surfaceLayerType))
                    return true;

                if (surfOp.OpB != null && HasSurfaceLayerType(surfOp.OpB, surfaceLayerType))
                    return true;
            }

            return false;
        }

    }
}
