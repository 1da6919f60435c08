using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace CloudClient.LorriRa.SpatialLambda
{
    /// <summary>
    /// Process operation result
    /// </summary>
    public class SpatialLambdaProcessResult : SpatialLambdaResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SpatialLambdaProcessResult"/> class.
        /// </summary>
        public SpatialLambdaProcessResult() : base() { }
    }
}
