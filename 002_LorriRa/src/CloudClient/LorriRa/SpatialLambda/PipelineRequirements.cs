using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace CloudClient.LorriRa.SpatialLambda
{
    #region Support Classes

    /// <summary>
    /// Resource requirements for pipeline execution
    /// </summary>
    public class PipelineRequirements
    {
        /// <summary>
        /// The amount of physical memory needed on the CPU.
        /// </summary>
        public ulong RamCPU;

        /// <summary>
        /// The amount of physical memory needed on the GPU.
        /// </summary>
        public ulong RamGPU;

        /// <summary>
        /// The amount of hard disk space needed in the temporary folders of the system.
        /// </summary>
        public ulong HardDrive;
    }
    #endregion
}
