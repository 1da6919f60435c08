namespace CloudClient.LorriRa
{
    /// <summary>
    /// An inclusive block of cells at one level of detail.
    /// </summary>
    public class CellRange
    {
        public int cellX0, cellX1;
        public int cellY0, cellY1;
        public int cellZ0, cellZ1;
        public int lod;
    }
}
