namespace CloudClient.LorriRa.SpatialLambda
{
    /// <summary>
    /// How an attribute is aggregated at multi-space generation time.
    /// </summary>
    public enum AttributeAggregator
    {
    }
}
