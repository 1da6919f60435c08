namespace CloudClient.LorriRa
{
    /// <summary>
    /// A cell resource that holds nothing, so Release may be called any number of times.
    /// </summary>
    public class NullResource : ILorriRaCellResource
    {
        public void Release()
        {
            // Nothing to release for null resource
        }
    }
}
