namespace CloudClient.LorriRa
{
    /// <summary>
    /// Whatever a renderer built for one piece of a cell; released when the cell drops it.
    /// </summary>
    public interface ILorriRaCellResource
    {
        void Release();
    }
}
