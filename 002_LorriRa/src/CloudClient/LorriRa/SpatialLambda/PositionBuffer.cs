using System;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace CloudClient.LorriRa.SpatialLambda
{
    /// <summary>
    /// Position buffer for generation requests
    /// </summary>
    public class PositionBuffer
    {
        /// <summary>
        /// The number of points in the request.
        /// </summary>
        public UInt32 PointCount;

        /// <summary>
        /// The request coordinates. Where PointCount * 3 is x, y, z * relative offset.
        /// </summary>
        public double[] Coordinates;
    }
}
