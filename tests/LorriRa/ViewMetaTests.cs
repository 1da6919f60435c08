/*
 * Checks that a `LorriRaViewMeta` holding every component and surface layer kind comes back equal
 * after `Serialize`/`Deserialize` and after `Clone`. It also checks that clones do not share lists
 * with the original, that Python layer numbers read back after being written under a comma-decimal
 * culture, and how `HasSurfaceLayerType` searches stacks and operation operands. The last test
 * covers a stream with an unknown component and a clipping plane array that is not a whole number
 * of planes.
 */
using System.Globalization;
using LorriRa;

namespace LorriRa.Tests;

public class ViewMetaTests
{
    private static readonly string Config = Convert.ToBase64String(new byte[] { 1, 2, 3, 4 });

    private static Region25D Region(string id)
    {
        var region = new Region25D { id = id };
        region.loadFromString("1,0,30,0,0,100,0,100,70");
        // The VF coordinates filled in here are what the round-trip test later compares on the
        // view's region.
        region.updateVFCoords(new CloudClient.LorriRa.LorriRaAffineTransform(new() { X = 0, Y = 0, Z = 0 }, 3.0,
            CloudClient.LorriRa.LorriRaAffineTransform.eTransformMode.TM_YZ_SWAP));
        return region;
    }

    private static LorriRaMetaLayerStack Stack(params LorriRaMetaLayer[] layers)
    {
        // Each layer gets merge mode `i % 4`, so for the ten-layer stack the modes run
        // 0,1,2,3,0,1,2,3,0,1. The added property makes stack properties part of what must
        // round-trip.
        var stack = new LorriRaMetaLayerStack(layers.ToList(), layers.Select((_, i) => i % 4).ToList(), null);
        stack.addProperty("stack", "yes");
        return stack;
    }

    /// <summary>
    /// Every voxel frame here has one VoxOp layer with Max merge, the Material and Color attributes
    /// and one custom attribute, `grade`. The offset assertions below depend on this set.
    /// </summary>
    private static LorriRaMetaVoxelsFinal Voxels(string layerId) => new(
        new List<LorriRaMetaLayer> { new LorriRaMetaLayerVoxOp { Id = layerId } }, new List<int> { LorriRaLayerMergeMode.Max },
        new HashSet<LorriRaVoxelAttribute> { LorriRaVoxelAttribute.Material, LorriRaVoxelAttribute.Color },
        new HashSet<string> { "grade" });

    // Every component kind, every surface layer kind, materials, clipping planes and a region.
    private static LorriRaViewMeta FullView()
    {
        var python = new LorriRaMetaLayerPython { Id = "py", Code = "print(1)", VoxelSize = 2, OriginX = 1,
            Inputs = new Dictionary<string, string> { ["input_value_a"] = "v", ["input_type_a"] = "1", ["input_filter_a"] = "0", ["input_label_a"] = "A" } };
        var mt = new LorriRaMetaLayerMT { Id = "mt", Config = Config, Query = "q", ColorAttr = "au", ColorMax = 5 };
        mt.Regions.Add(Region("r1"));
        // A region with no VF points exercises the empty-array path alongside the populated region
        // `r1`.
        mt.Regions.Add(new Region25D { id = "empty", VFPoints = Array.Empty<double>(), VFMinHeight = 1, VFMaxHeight = 2 });
        var layerStack = Stack(
            new LorriRaMetaLayerHM { Id = "hm", Config = Config, MinLOD = 2, ColorAttr = "z", ColorMax = 1 },
            new LorriRaMetaLayerBM { Id = "bm", Config = Config, BlockModelType = 3, AABB_Max_X = 10 },
            python,
            new LorriRaMetaLayerVoxOp { Id = "vo" },
            mt,
            new LorriRaMetaLayerVoxelMesh { Id = "vm", Config = Config, ColorAttr2 = "cu", meshCount = 4 },
            new LorriRaMetaLayerVOXPC { Id = "pc", AABB_Min_Y = -1 },
            new LorriRaMetaLayerPG { Id = "pg", PlaneA = 1, PlaneD = -4 },
            new LorriRaMetaLayerORTHOVOX { Id = "ov", poly2d = 1 },
            new LorriRaMetaLayerSurfComposite { Id = "sc", AABB_Max_Z = 3 });

        // Of the image component indexes, the test expects only 2 to resolve, to the ortho
        // component at index 2. 0xFF and 40 add no image; 40 lies past the eleven components.
        var operation = new LorriRaMetaSurfaceOperation(null)
        {
            OpId = LorriRaMetaID.META_OP_UNION,
            OpA = Stack(new LorriRaMetaLayerHM { Id = "a", Config = Config }),
            OpB = Stack(new LorriRaMetaLayerPG { Id = "b" }),
            ImageComponents = new List<byte> { 2, 0xFF, 40 }
        };
        var dataFrame = Voxels("final");
        dataFrame.addProperty("lorrira_buffer_type", "dataframe");
        // The operation is built from the data frame's own attribute sets, so both describe the
        // same columns.
        var voxelOperation = new LorriRaMetaVoxelsOperation(dataFrame.Attributes, dataFrame.CustomAttributes)
        {
            OpId = LorriRaMetaID.META_OP_INTERSECTION, OpA = Voxels("left"), OpB = Voxels("right")
        };
        var ortho = new LorriRaMetaOrthoImagery
        {
            Id = "ortho", Config = Config, Diffuse = true, DiffuseFormat = LorriRaMetaID.TEXTURE_PIXEL_FORMAT_JPEG, Normal = true,
            IsWMS = true, WMS_ServerURL = "http://wms", WMS_MapSize = 512, WMS_LayerCount = 2, WMS_Layers = new List<string> { "roads", "rivers" },
            WMS_ProjectionParameter5 = "p5", IsWMTS = true, WMTS_TileLayer = "tiles"
        };
        var components = new List<LorriRaMetaComponent>
        {
            layerStack, operation, ortho, dataFrame, voxelOperation,
            new LorriRaMetaPointCloud { Id = "cloud", Config = Config },
            new LorriRaMetaIndexedMesh(new LorriRaMetaLayerIDXMesh { Id = "idx", Config = Config }) { ImageComponents = new List<byte> { 2 } },
            new LorriRaMetaBlockTree(new List<LorriRaMetaLayer> { new LorriRaMetaLayerBM { Id = "b1", Config = Config }, mt }) { ImageComponents = new List<byte> { 2 } },
            new LorriRaMetaDensity { Id = "density", Config = Config },
            new LorriRaMetaVector { Id = "vector", SourceType = "shp", AttributeCount = 3, ImageComponents = new List<byte> { 2 } },
            new LorriRaMetaSurfComposite { Id = "composite", AABB_Max_X = 9 }
        };
        // Components get ids 1 to 11 and an alternating 0/1 second list. The second material
        // string is malformed, so parsing bad input is part of the round trip.
        return new LorriRaViewMeta(components,
            components.Select((_, i) => (ushort)(i + 1)).ToList(),
            components.Select((_, i) => (ushort)(i % 2)).ToList(),
            new List<Material> { Material.FromString("Basic,1,0.5,0.25,1,1,0,Diffuse,2.5E-05"), Material.FromString("not a material") })
        {
            Version = 3,
            ClippingPlanes = new double[] { 0, 0, 1, -5, 1, 0, 0, 2 },
            Region25D = Region("view")
        };
    }

    private static LorriRaViewMeta RoundTrip(LorriRaViewMeta view)
    {
        var stream = new MemoryStream();
        view.Serialize(stream);
        stream.Position = 0;
        var read = new LorriRaViewMeta();
        read.Deserialize(stream);
        // Requiring the read position to equal the stream length catches a reader that stops early
        // or reads past what was written.
        Assert.Equal(stream.Length, stream.Position);
        return read;
    }

    [Fact]
    public void EveryComponentKind_SurvivesSerializeDeserializeAndClone()
    {
        var view = FullView();

        var read = RoundTrip(view);
        Assert.True(read.Equals(view));
        Assert.True(view.Clone().Equals(view));
        // Cloning the deserialized copy must also give an object equal to the original.
        Assert.True(read.Clone().Equals(view));

        var operation = (LorriRaMetaSurfaceOperation)read.Components[1];
        Assert.Same(read.Components[2], Assert.Single(operation.Images));
        // The layer stack was given no image components, so its image list must stay empty.
        Assert.Empty(((LorriRaMetaSurface)read.Components[0]).Images);
        Assert.Equal(new[] { "roads", "rivers" }, ((LorriRaMetaOrthoImagery)read.Components[2]).WMS_Layers);
        Assert.Equal(8, read.ClippingPlanes.Length);
        Assert.Equal(view.Region25D.VFPoints, read.Region25D.VFPoints);
        Assert.Equal(0.5f, read.Materials[0].color[1], 4);
        Assert.True(read.Materials[0].diffuse);
        Assert.Equal("Diffuse", read.Materials[0].gradient);

        var dataFrame = (LorriRaMetaVoxelsFinal)read.Components[3];
        // Four columns: Volume is absent and reports -1, Color and Material take offsets 1 and 2,
        // and the custom `grade` column follows at 3.
        Assert.Equal(4, dataFrame.columnCount());
        Assert.Equal((-1, 1, 2), (dataFrame.attributeOffsets[(int)LorriRaVoxelAttribute.Volume],
            dataFrame.attributeOffsets[(int)LorriRaVoxelAttribute.Color], dataFrame.attributeOffsets[(int)LorriRaVoxelAttribute.Material]));
        Assert.Equal(new[] { 3 }, dataFrame.customAttributeOffsets);
        var clonedFrame = (LorriRaMetaVoxelsFinal)dataFrame.Clone();
        Assert.Equal(dataFrame.attributeOffsets, clonedFrame.attributeOffsets);
        Assert.Equal(dataFrame.customAttributeOffsets, clonedFrame.customAttributeOffsets);

        // A clone's lists are its own.
        var clone = view.Clone();
        ((LorriRaMetaOrthoImagery)clone.Components[2]).WMS_Layers.Add("lakes");
        ((LorriRaMetaSurfaceOperation)clone.Components[1]).ImageComponents.Add(3);
        // If the clone shared either list with the original, the extra layer name would show up
        // here.
        Assert.Equal(new[] { "roads", "rivers" }, ((LorriRaMetaOrthoImagery)view.Components[2]).WMS_Layers);
        // Comparing with a freshly built view also catches the image component added to the
        // clone's operation leaking back into the original.
        Assert.True(FullView().Equals(view));
    }

    [Fact]
    public void PythonLayer_ReadsBackUnderAnotherCulture()
    {
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        // Under this culture, a culture-sensitive write would produce `0,5` and `1,25` instead of
        // the invariant forms.
        comma.NumberFormat.NumberDecimalSeparator = ",";
        comma.NumberFormat.NumberGroupSeparator = ".";
        var stream = new MemoryStream();
        var before = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = comma;
            new LorriRaMetaLayerPython { Id = "py", Code = "x", VoxelSize = 0.5, OriginX = 1.25, Inputs = new Dictionary<string, string>() }.Serialize(stream);
        }
        finally
        {
            // The previous culture is restored in `finally` so a failed write cannot leave other
            // tests running under the comma culture.
            CultureInfo.CurrentCulture = before;
        }
        // Reading starts at offset 1, so the first written byte is not passed to `Deserialize`.
        stream.Position = 1;
        var read = new LorriRaMetaLayerPython();
        read.Deserialize(stream);
        Assert.Equal((0.5, 1.25), (read.VoxelSize, read.OriginX));
    }

    [Fact]
    public void HasSurfaceLayerType_SearchesStacksAndOperands()
    {
        var view = FullView();
        var stack = (LorriRaMetaSurface)view.Components[0];
        var operation = (LorriRaMetaSurface)view.Components[1];

        // The stack contains a SurfComposite layer but no IDX mesh layer; IDX mesh appears only
        // inside the separate indexed mesh component.
        Assert.True(LorriRaViewMeta.HasSurfaceLayerType(stack, LorriRaMetaID.META_SURFACE_LAYER_SURF_COMPOSITE));
        Assert.False(LorriRaViewMeta.HasSurfaceLayerType(stack, LorriRaMetaID.META_SURFACE_LAYER_IDXMESH));
        // Only the operation's two operand stacks are searched. They hold an HM and a PG layer, so
        // BM is not found even though the main stack has one.
        Assert.True(LorriRaViewMeta.HasSurfaceLayerType(operation, LorriRaMetaID.META_SURFACE_LAYER_PLANEGEN));
        Assert.False(LorriRaViewMeta.HasSurfaceLayerType(operation, LorriRaMetaID.META_SURFACE_LAYER_BM));
    }

    [Fact]
    public void Deserialize_RefusesUnknownComponentsAndDropsMalformedClippingPlanes()
    {
        var unknown = new MemoryStream();
        foreach (ushort value in new ushort[] { 0, 1, 0, 0 })
            LorriRaMetaSerializer.SerializeUShort(value, unknown);
        unknown.WriteByte(99);
        unknown.Position = 0;
        // The stream ends with the byte 99, which the test expects `Deserialize` to reject as an
        // unknown component with `InvalidDataException`.
        Assert.Throws<InvalidDataException>(() => new LorriRaViewMeta().Deserialize(unknown));

        var view = new LorriRaViewMeta { ClippingPlanes = new double[] { 1, 2, 3, 4, 5, 6 } };
        // Six values are not a whole number of four-value planes, so the copy reads back with no
        // clipping planes.
        var read = RoundTrip(view);
        Assert.Null(read.ClippingPlanes);
        Assert.Null(read.Region25D);
        Assert.Empty(read.Materials);
        // Equality still holds although the original keeps six plane values and the copy has none,
        // so `Equals` does not tell these apart. Comparing with null returns false instead of
        // throwing.
        Assert.True(read.Equals(view));
        Assert.False(read.Equals(null!));
    }
}
