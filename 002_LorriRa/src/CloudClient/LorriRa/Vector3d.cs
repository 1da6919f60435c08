using System;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using CloudClient.LorriRa.SpatialLambda;
using CloudClient.Interfaces;
using CloudClient.Connections;

namespace CloudClient.LorriRa
{
    #region Vector Math Types

    /// <summary>
    /// Represents a 3D vector with double precision coordinates.
    /// </summary>
    public struct Vector3d
    {
        public double x, y, z;
        
        /// <summary>
        /// Subtracts vector b from vector a.
        /// </summary>
        /// <param name="a">Vector subtracted from.</param>
        /// <param name="b">Vector subtracted.</param>
        /// <returns>Result of a - b.</returns>
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d { 
            x = a.x - b.x, 
            y = a.y - b.y, 
            z = a.z - b.z 
        };
        
        /// <summary>
        /// Calculates the distance between two 3D points.
        /// </summary>
        /// <param name="a">First point.</param>
        /// <param name="b">Second point.</param>
        /// <returns>Distance between points.</returns>
        public static double Distance(Vector3d a, Vector3d b)
        {
            // The sign does not matter because every component is squared.
            var diff = b - a;
            // Example: (0,0,0) to (3,4,0) gives sqrt(9 + 16) = 5.
            return Math.Sqrt(diff.x * diff.x + diff.y * diff.y + diff.z * diff.z);
        }
    }



    #endregion
}
