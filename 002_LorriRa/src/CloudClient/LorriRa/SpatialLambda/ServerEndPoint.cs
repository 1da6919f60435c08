using System.Collections.Generic;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace CloudClient.LorriRa.SpatialLambda
{
    /// <summary>
    /// Server endpoints for SpatialLambda REST API
    /// </summary>
    public class ServerEndPoint
    {
        public string RESTHost; // HTTP host
        public Dictionary<string, string> RESTEndPoints; // RESTEndPoint["entity"]
        public string ContentServerHost; // content server host
        public int ContentServerPort; // content server port
        public bool ContentServerUsesSSL; // communicate to service using SSL?

        public ServerEndPoint()
        {
            RESTEndPoints = new Dictionary<string, string>();
            // Default relative paths for the REST routes; callers may overwrite them by key after
            // construction.
            RESTEndPoints["entity"] = "entity.ashx";
            RESTEndPoints["file"] = "file.ashx";
            RESTEndPoints["event"] = "event.ashx";
        }
    }
}
