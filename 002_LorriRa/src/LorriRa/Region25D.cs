/*
 * Holds a 2.5D region as a flat x,y outline in world coordinates plus a height band, and maps it
 * into VF space through the transform's WC_TO_VF. loadFromString fills the outline and heights,
 * and the other methods read them, so it must run first. updateVFCoords, breakdownRegion and
 * breakdownRegionOrtho each transform every vertex twice, once at MinHeight and once at MaxHeight.
 * From those pairs, updateVFCoords caches a VF outline and height range, while the two breakdown
 * methods take a VF bounding box and split it into blocks of cells at one LOD.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LorriRa
{
    public class Region25D
    {
        public string id;
        /// <summary>
        /// Interleaved pairs x0,y0,x1,y1,… with an even length, filled by loadFromString.
        /// </summary>
        public double[] Points;    
        public double MinHeight, MaxHeight;

        /// <summary>
        /// Same layout and length as Points, but each pair holds the VF X and VF Z of the vertex at
        /// MinHeight.
        /// </summary>
        public double[] VFPoints;
        /// <summary>
        /// Range of VF Y over every vertex at both heights.
        /// </summary>
        public double VFMinHeight, VFMaxHeight;

        /// <summary>
        /// Expected format: "1,min,max,x0,y0,x1,y1,...". Returns false on a wrong tag, fewer than
        /// five fields or an odd coordinate count; a non-numeric field throws from double.Parse.
        /// Numbers use the invariant culture, so "." is the decimal point everywhere.
        /// </summary>
        public bool loadFromString(string region)
        {
            string[] strList = region.Split(',');
            // Split returns at least one element, so index 0 exists; five fields is the tag, two
            // heights and one x,y pair.
            if (strList[0] != "1" || strList.Length < 5)
                return false;

            MinHeight = double.Parse(strList[1], CultureInfo.InvariantCulture);
            MaxHeight = double.Parse(strList[2], CultureInfo.InvariantCulture);

            // MinHeight and MaxHeight are already overwritten when this returns false. Example:
            // "1,0,10,1,2,3,4" has 7 fields, which gives 4 coordinates and 2 vertices, while 6
            // fields gives 3 and is rejected.
            if ((strList.Length - 3) % 2 != 0)
                return false;

            int numVertices = (strList.Length - 3) / 2;
            Points = new double[numVertices * 2];
            for (int i = 0; i < numVertices; i++)
            {
                Points[i * 2] = double.Parse(strList[3 + i * 2], CultureInfo.InvariantCulture);
                Points[i * 2 + 1] = double.Parse(strList[3 + i * 2 + 1], CultureInfo.InvariantCulture);
            }

            return true;
        }

        public void updateVFCoords(CloudClient.LorriRa.LorriRaAffineTransform affineTransform)
        {
            // Seeded with the opposite extremes so the first vertex sets both bounds; with no
            // vertices they stay at those extremes.
            VFMinHeight = double.MaxValue;
            VFMaxHeight = double.MinValue;

            VFPoints = new double[Points.Length];
            for (int i = 0, count = Points.Length / 2; i < count; i++)
            {
                // The transform is applied at both heights because VF Y can depend on world Z, so
                // the top and bottom of the band can land at different VF heights.
                CloudClient.LorriRa.LorriRaAffineTransform.sAffineVector v = affineTransform.WC_TO_VF(new CloudClient.LorriRa.LorriRaAffineTransform.sAffineVector { X = Points[2 * i], Y = Points[2 * i + 1], Z = MinHeight });
                CloudClient.LorriRa.LorriRaAffineTransform.sAffineVector v1 = affineTransform.WC_TO_VF(new CloudClient.LorriRa.LorriRaAffineTransform.sAffineVector { X = Points[2 * i], Y = Points[2 * i + 1], Z = MaxHeight });

                // Only the MinHeight point supplies the outline; its VF Y goes into the height
                // range instead.
                VFPoints[2 * i + 0] = v.X;
                VFPoints[2 * i + 1] = v.Z;

                VFMinHeight = Math.Min(VFMinHeight, Math.Min(v.Y, v1.Y));
                VFMaxHeight = Math.Max(VFMaxHeight, Math.Max(v.Y, v1.Y));
            }
        }

        public List<CloudClient.LorriRa.CellRange> breakdownRegion(int baseLOD, int rangeDimension, CloudClient.LorriRa.LorriRaAffineTransform affineTransform)
        {
            List<CloudClient.LorriRa.CellRange> cellRange = new List<CloudClient.LorriRa.CellRange>();

            // A null transform yields null rather than an empty list.
            if (affineTransform == null)
                return null;

            // Axis-aligned box in VF space covering every vertex at both heights.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

            for (int i = 0, count = Points.Length / 2; i < count; i++)
            {
                CloudClient.LorriRa.LorriRaAffineTransform.sAffineVector v = affineTransform.WC_TO_VF(new CloudClient.LorriRa.LorriRaAffineTransform.sAffineVector { X = Points[2 * i], Y = Points[2 * i + 1], Z = MinHeight });
                CloudClient.LorriRa.LorriRaAffineTransform.sAffineVector v1 = affineTransform.WC_TO_VF(new CloudClient.LorriRa.LorriRaAffineTransform.sAffineVector { X = Points[2 * i], Y = Points[2 * i + 1], Z = MaxHeight });

                minX = Math.Min(minX, Math.Min(v.X, v1.X));
                minY = Math.Min(minY, Math.Min(v.Y, v1.Y));
                minZ = Math.Min(minZ, Math.Min(v.Z, v1.Z));

                maxX = Math.Max(maxX, Math.Max(v.X, v1.X));
                maxY = Math.Max(maxY, Math.Max(v.Y, v1.Y));
                maxZ = Math.Max(maxZ, Math.Max(v.Z, v1.Z));
            }

            // The cell edge doubles per LOD step, so baseLOD 0 gives 30 and baseLOD 2 gives 120.
            double cellSize = (1 << baseLOD) * 30.0;

            int cellX0, cellY0, cellZ0, cellX1, cellY1, cellZ1;
            // Floor puts a negative coordinate in the cell below zero. Cell indices are inclusive at
            // both ends.
            cellX0 = (int)Math.Floor(minX / cellSize);
            // Example: minY -10 with cellSize 30 floors to cell -1, while 29.9 gives cell 0.
            cellY0 = (int)Math.Floor(minY / cellSize);
            cellZ0 = (int)Math.Floor(minZ / cellSize);
            cellX1 = (int)Math.Floor(maxX / cellSize);
            cellY1 = (int)Math.Floor(maxY / cellSize);
            cellZ1 = (int)Math.Floor(maxZ / cellSize);

            // rangeDimension must be at least 1 for these loops to advance. With cells 0..4 and
            // rangeDimension 2, blocks start at 0, 2 and 4 and are clipped to 0–1, 2–3 and 4–4.
            // The list comes out ordered by Z, then X, then Y.
            for (int cellZ = cellZ0; cellZ <= cellZ1; cellZ += rangeDimension)
            {
                for (int cellX = cellX0; cellX <= cellX1; cellX += rangeDimension)
                {
                    for (int cellY = cellY0; cellY <= cellY1; cellY += rangeDimension)
                    {
                        cellRange.Add(new CloudClient.LorriRa.CellRange
                        {
                            cellX0 = Math.Max(cellX0, cellX),
                            cellX1 = Math.Min(cellX1, cellX + rangeDimension - 1),
                            cellY0 = Math.Max(cellY0, cellY),
                            cellY1 = Math.Min(cellY1, cellY + rangeDimension - 1),
                            cellZ0 = Math.Max(cellZ0, cellZ),
                            cellZ1 = Math.Min(cellZ1, cellZ + rangeDimension - 1),
                            lod = baseLOD,
                        });
                    }
                }
            }

            return cellRange;
        }

        /// <summary>
        /// Projects onto the VF X/Z plane and ignores VF Y. Each block gets cellY0 = cellY1 = 0,
        /// and blocks are not clipped: with cells 0..4 and rangeDimension 2, the last X block is
        /// 4–5.
        /// </summary>
        public List<CloudClient.LorriRa.CellRange> breakdownRegionOrtho(int baseLOD, int rangeDimension, CloudClient.LorriRa.LorriRaAffineTransform affineTransform)
        {
            List<CloudClient.LorriRa.CellRange> cellRange = new List<CloudClient.LorriRa.CellRange>();

            if (affineTransform == null)
                return null;

            double minX = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxZ = double.MinValue;

            for (int i = 0, count = Points.Length / 2; i < count; i++)
            {
                CloudClient.LorriRa.LorriRaAffineTransform.sAffineVector v = affineTransform.WC_TO_VF(new CloudClient.LorriRa.LorriRaAffineTransform.sAffineVector { X = Points[2 * i], Y = Points[2 * i + 1], Z = MinHeight });
                CloudClient.LorriRa.LorriRaAffineTransform.sAffineVector v1 = affineTransform.WC_TO_VF(new CloudClient.LorriRa.LorriRaAffineTransform.sAffineVector { X = Points[2 * i], Y = Points[2 * i + 1], Z = MaxHeight });

                minX = Math.Min(minX, Math.Min(v.X, v1.X));
                minZ = Math.Min(minZ, Math.Min(v.Z, v1.Z));

                maxX = Math.Max(maxX, Math.Max(v.X, v1.X));
                maxZ = Math.Max(maxZ, Math.Max(v.Z, v1.Z));
            }

            double cellSize = (1 << baseLOD) * 30.0;

            int cellX0, cellY0, cellX1, cellY1;
            cellX0 = (int)Math.Floor(minX / cellSize);
            // Despite its name, this local holds the VF Z cell range and is written to
            // cellZ0/cellZ1 below.
            cellY0 = (int)Math.Floor(minZ / cellSize);
            cellX1 = (int)Math.Floor(maxX / cellSize);
            cellY1 = (int)Math.Floor(maxZ / cellSize);

            for (int cellY = cellY0; cellY <= cellY1; cellY += rangeDimension)
            {
                for (int cellX = cellX0; cellX <= cellX1; cellX += rangeDimension)
                {
                    cellRange.Add(new CloudClient.LorriRa.CellRange
                    {
                        cellX0 = cellX,
                        cellX1 = cellX + rangeDimension - 1,
                        cellY0 = 0,
                        cellY1 = 0,
                        cellZ0 = cellY,
                        cellZ1 = cellY + rangeDimension - 1,
                        lod = baseLOD,
                    });
                }
            }

            return cellRange;
        }
    
        /// <summary>
        /// Copies the id, the heights, the outline and the VF outline into a new region; a missing
        /// outline stays null.
        /// </summary>
        public Region25D Clone()
        {
            Region25D region = new Region25D();

            region.id = id;
            region.MinHeight = MinHeight;
            region.MaxHeight = MaxHeight;
            region.VFMinHeight = VFMinHeight;
            region.VFMaxHeight = VFMaxHeight;
            // The clone gets its own arrays, so writing into them leaves this region's outline
            // unchanged.
            region.Points = (double[])Points?.Clone();
            region.VFPoints = (double[])VFPoints?.Clone();

            return region;
        }   
    }

}
