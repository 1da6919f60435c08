/*
 * Checks the LorriRa geometry helpers: the affine mapping between VF and world coordinates,
 * Region25D parsing, VF conversion and breakdown into cell ranges, and Vector3d arithmetic. The
 * region tests all use Identity, so the expected cell numbers can be worked out by hand from the
 * world values.
 */
using CloudClient.LorriRa;
using static CloudClient.LorriRa.LorriRaAffineTransform;

namespace LorriRa.Tests;

public class GeometryTests
{
    private static sAffineVector Vec(double x, double y, double z) => new() { X = x, Y = y, Z = z };

    // World X/Y/Z maps to VF X/Z/Y with no offset: the world centre sits on the VF centre.
    private static LorriRaAffineTransform Identity() => new(Vec(640 * 1024 * 768.0, 640 * 1024 * 768.0, 120 * 1024.0), 3.0, eTransformMode.TM_YZ_SWAP);

    [Theory]
    [InlineData(eTransformMode.TM_YZ_ROTATE, -3.0)]
    [InlineData(eTransformMode.TM_YZ_SWAP, 3.0)]
    public void AffineTransform_MapsVoxelToWorldAndBack(eTransformMode mode, double worldYOffset)
    {
        var transform = new LorriRaAffineTransform(Vec(100, 200, 300), 6.0, mode);
        // Offsets of 1, 2 and 3 from TVF come out as +2 on world X, +4 on world Z and ±6 on world
        // Y. That is two world units per step at 6.0, with VF Y feeding world Z and VF Z feeding
        // world Y. The rotate mode flips the sign on world Y.
        var vf = Vec(transform.TVF[0] + 1, transform.TVF[1] + 2, transform.TVF[2] + 3);

        var wc = transform.VF_TO_WC(vf);
        Assert.Equal((102.0, 200 + 2 * worldYOffset, 304.0), (wc.X, wc.Y, wc.Z));

        var back = transform.WC_TO_VF(wc);
        Assert.Equal((vf.X, vf.Y, vf.Z), (back.X, back.Y, back.Z));
    }

    [Fact]
    public void Region_LoadsFromStringAndRefusesMalformedText()
    {
        var region = new Region25D();
        // After the leading 1 come the minimum height, the maximum height and then the X,Y pairs
        // of the outline.
        Assert.True(region.loadFromString("1,0,30,0,0,100,0,100,70"));
        Assert.Equal((0.0, 30.0), (region.MinHeight, region.MaxHeight));
        Assert.Equal(new[] { 0.0, 0, 100, 0, 100, 70 }, region.Points);

        // A leading value other than 1, or an odd number of outline values, returns false, but a
        // non-number throws FormatException instead.
        Assert.False(new Region25D().loadFromString("2,0,30,0,0,100,0"));
        Assert.False(new Region25D().loadFromString("1,0,30,0"));
        Assert.False(new Region25D().loadFromString("1,0,30,0,0,100"));
        Assert.Throws<FormatException>(() => new Region25D().loadFromString("1,low,30,0,0"));
    }

    [Fact]
    public void Region_UpdatesVFCoords()
    {
        var region = new Region25D();
        region.loadFromString("1,-10,30,0,5,100,0");

        var clone = region.Clone();
        region.updateVFCoords(Identity());

        // Under Identity the VF outline and heights equal the world ones.
        Assert.Equal(new[] { 0.0, 5, 100, 0 }, region.VFPoints);
        Assert.Equal((-10.0, 30.0), (region.VFMinHeight, region.VFMaxHeight));

        // A clone taken before the VF coordinates keeps the outline and computes the same ones.
        clone.updateVFCoords(Identity());
        Assert.Equal(region.VFPoints, clone.VFPoints);
    }

    [Fact]
    public void Region_BreaksDownIntoClippedAndOrthoRanges()
    {
        var region = new Region25D();
        region.loadFromString("1,0,30,0,0,100,0,100,70");

        // Cells of 30 units: X 0..3, Y 0..1, Z 0..2, in blocks of two.
        var ranges = region.breakdownRegion(0, 2, Identity())!;
        Assert.Equal(4, ranges.Count);
        Assert.All(ranges, r => Assert.Equal((0, 1, 0), (r.cellY0, r.cellY1, r.lod)));
        // Blocks of two are cut at the region's edge: Z covers cells 0 to 2, so the second Z block
        // is 2..2 rather than 2..3.
        Assert.Equal(new[] { (0, 1, 0, 1), (2, 3, 0, 1), (0, 1, 2, 2), (2, 3, 2, 2) },
            ranges.Select(r => (r.cellX0, r.cellX1, r.cellZ0, r.cellZ1)));

        // At level 1, 100/60 and 70/60 both floor to cell 1 and 30/60 floors to cell 0, so a
        // single block of two covers everything.
        var ortho = region.breakdownRegionOrtho(1, 2, Identity())!;
        // Cells of 60 units: X 0..1, Z 0..1, one unclipped block.
        var block = Assert.Single(ortho);
        Assert.Equal((0, 1, 0, 0, 0, 1, 1), (block.cellX0, block.cellX1, block.cellY0, block.cellY1, block.cellZ0, block.cellZ1, block.lod));

        // Negative coordinates fall in the cells below zero: X -40..-10 is cells -2..-1.
        var negative = new Region25D();
        negative.loadFromString("1,0,30,-40,0,-10,0,-10,70");
        // Cells come from flooring, not truncating: -40/30 is -1.33 and gives -2, while -10/30 is
        // -0.33 and gives -1.
        var below = Assert.Single(negative.breakdownRegion(0, 4, Identity())!);
        Assert.Equal((-2, -1), (below.cellX0, below.cellX1));
        Assert.Equal(-2, Assert.Single(negative.breakdownRegionOrtho(0, 4, Identity())!).cellX0);

        // Without a transform, both breakdowns return null.
        Assert.Null(region.breakdownRegion(0, 2, null!));
        Assert.Null(region.breakdownRegionOrtho(0, 2, null!));
    }

    [Fact]
    public void Vector3d_SubtractsAndMeasures()
    {
        var a = new Vector3d { x = 5, y = 7, z = 9 };
        var b = new Vector3d { x = 1, y = 2, z = 3 };

        var diff = a - b;

        Assert.Equal((4.0, 5.0, 6.0), (diff.x, diff.y, diff.z));
        // A 3-4-5 triangle from the origin checks Distance.
        Assert.Equal(5.0, Vector3d.Distance(new Vector3d(), new Vector3d { x = 3, y = 4 }));
    }
}
