namespace CloudClient.LorriRa.SpatialLambda
{
    /// <summary>
    /// The data type of an attribute.
    /// </summary>
    public enum AttributeType
    {
    }
}
