namespace CloudClient.LorriRa.SpatialLambda
{
    /// <summary>
    /// The pipeline applied to an entity.
    /// </summary>
    public class LambdaPipeline
    {
    }
}
