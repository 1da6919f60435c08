using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace CloudClient.LorriRa.SpatialLambda
{
    /// <summary>
    /// Attribute metadata for SpatialLambda
    /// </summary>
    public class AttributeMeta
    {
        /// <summary>
        /// The name of the attribute.
        /// </summary>
        public string Name;

        /// <summary>
        /// The method of aggregation at multi-space generation time.
        /// </summary>
        public AttributeAggregator Aggregator;

        /// <summary>
        /// The data type of attribute.
        /// </summary>
        public AttributeType Type;
    }

    /// <summary>
    /// Bound stepping for generator initialization
    /// </summary>
    public class BoundStepping
    {
        public double StepX;
        public double StepY;
        public double StepZ;
    }

    /// <summary>
    /// Generator initialization result
    /// </summary>
    public class SpatialLambdaGeneratorInitResult : SpatialLambdaResult
    {
        /// <summary>
        /// The pipeline applied to the entity.
        /// </summary>
        public LambdaPipeline Pipeline;

        /// <summary>
        /// The amount of physical memory needed on the GPU.
        /// </summary>
        public ulong RequiredRamGPU;

        /// <summary>
        /// The amount of physical memory needed on the CPU.
        /// </summary>
        public ulong RequiredRamCPU;

        /// <summary>
        /// The amount of hard disk space needed in the temporary folders.
        /// </summary>
        public ulong RequiredHardDrive;

        /// <summary>
        /// The minimum bounds.
        /// </summary>
        public double BoundsMinX;

        /// <summary>
        /// The minimum bounds.
        /// </summary>
        public double BoundsMinY;
        
        /// <summary>
        /// The minimum bounds.
        /// </summary>
        public double BoundsMinZ;
        
        /// <summary>
        /// The maximum bounds.
        /// </summary>
        public double BoundsMaxX;
        
        /// <summary>
        /// The maximum bounds.
        /// </summary>
        public double BoundsMaxY;
        
        /// <summary>
        /// The maximum bounds.
        /// </summary>
        public double BoundsMaxZ;

        /// <summary>
        /// The bound stepping.
        /// </summary>
        public List<BoundStepping> BoundSteps;

        /// <summary>
        /// The attribute metadata.
        /// </summary>
        public List<AttributeMeta> Attributes;

        /// <summary>
        /// The entity properties coming from the pipeline.
        /// </summary>
        public Dictionary<string, string> EntityProperties;

        /// <summary>
        /// Initializes a new instance of the <see cref="SpatialLambdaGeneratorInitResult"/> class.
        /// </summary>
        public SpatialLambdaGeneratorInitResult() : base()
        {
            // Lists start empty so callers can append without null checks; EntityProperties and
            // Pipeline stay null until assigned.
            BoundSteps = new List<BoundStepping>();
            Attributes = new List<AttributeMeta>();
        }
    }
}
