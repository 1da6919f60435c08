using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace CloudClient.LorriRa.SpatialLambda
{
    /// <summary>
    /// Generator result
    /// </summary>
    public class SpatialLambdaGeneratorResult : SpatialLambdaResult
    {
        /// <summary>
        /// The attribute values. Attribute name -> values.
        /// </summary>
        public Dictionary<string, double[]> AttributeValues;

        /// <summary>
        /// Initializes a new instance of the <see cref="SpatialLambdaGeneratorResult"/> class.
        /// </summary>
        public SpatialLambdaGeneratorResult() : base()
        {
        }
    }
}
