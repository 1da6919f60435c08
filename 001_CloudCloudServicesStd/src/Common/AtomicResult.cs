using System;

namespace Cloud.CloudServices.Std.Common;
    /// <summary>
    /// Represents the result of an atomic operation
    /// </summary>
    public class AtomicResult
    {
        /// <summary>
        /// Gets or sets a value indicating whether the operation was successful
        /// </summary>
        public bool Result { get; set; }
        
        /// <summary>
        /// Gets or sets the time the operation completed
        /// </summary>
        public DateTime Time { get; set; }
        
        /// <summary>
        /// Gets or sets the token associated with the operation
        /// </summary>
        public string Token { get; set; } = string.Empty;

        /// <summary>
        /// Creates a successful result with the specified token
        /// </summary>
        /// <param name="token">The operation token</param>
        /// <returns>A successful AtomicResult</returns>
        public static AtomicResult Success(string token = "")
        {
            // Time is set in UTC when the result is created, not when the operation ran.
            return new AtomicResult { Result = true, Token = token, Time = DateTime.UtcNow };
        }

        /// <summary>
        /// Creates a failed result with the specified token
        /// </summary>
        /// <param name="token">The operation token</param>
        /// <returns>A failed AtomicResult</returns>
        public static AtomicResult Failure(string token = "")
        {
            return new AtomicResult { Result = false, Token = token, Time = DateTime.UtcNow };
        }
    }
