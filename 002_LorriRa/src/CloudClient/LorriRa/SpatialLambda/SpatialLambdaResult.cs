using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace CloudClient.LorriRa.SpatialLambda
{
    #region SpatialLambda Data Structures

    /// <summary>
    /// Data structure for SpatialLambda results
    /// </summary>
    public class SpatialLambdaResult
    {
        /// <summary>
        /// Indicates whether the operation was successful.
        /// </summary>
        public bool Success;

        /// <summary>
        /// The error code. Negative if an error occurred.
        /// </summary>
        public int ErrorCode;

        /// <summary>
        /// The user-friendly error message.
        /// </summary>
        public string ErrorMessage;

        /// <summary>
        /// The verbose error information, including stack trace.
        /// </summary>
        public string ErrorData;

        /// <summary>
        /// Same state as the public constructor with defaults: success, code 0, empty strings.
        /// </summary>
        private SpatialLambdaResult()
        {
            Success = true;
            ErrorCode = 0;
            ErrorMessage = "";
            ErrorData = "";
        }

        public SpatialLambdaResult(int errorCode = 0, string errorMessage = "", string errorData = "")
        {
            // Success is derived only from the code: any nonzero code, positive or negative, marks
            // failure regardless of the message.
            Success = errorCode == 0;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
            ErrorData = errorData;
        }
    }
    #endregion
}
