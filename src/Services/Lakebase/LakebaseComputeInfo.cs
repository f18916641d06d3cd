/*
 * Mutable property bag describing a compute resource's address, identifiers, state flags and
 * optional suspend timeout; it contains no logic.
 */
using System;

namespace ElroRia.Services.Lakebase
{
    public sealed class LakebaseComputeInfo
    {
        public string ResourceName { get; set; }

        public string Host { get; set; }

        public string ProjectId { get; set; }
        public string BranchId { get; set; }
        public string EndpointId { get; set; }

        public string State { get; set; }

        public bool Disabled { get; set; }

        public bool ReadOnly { get; set; }

        public TimeSpan? SuspendTimeout { get; set; }
    }
}
