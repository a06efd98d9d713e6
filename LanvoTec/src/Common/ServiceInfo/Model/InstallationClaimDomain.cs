using System;
using System.Collections.Generic;

namespace LanvoTec.Common.ServiceInfo.Model
{
    public class InstallationClaimDomain
    {
        public Guid InstallationId { get; set; }
        public List<ServiceClaimDomain> ServiceClaims { get; set; } = new List<ServiceClaimDomain>();
    }

    public class ServiceClaimDomain
    {
        public ClaimName ClaimName { get; set; }
        public string ResourceType { get; set; }
        public bool Include { get; set; }
        public List<ConfigClaimDomain> ConfigClaims { get; set; } = new List<ConfigClaimDomain>();
    }

    public class ConfigClaimDomain
    {
        public Guid ConfigId { get; set; }
        public bool Include { get; set; }
    }

    public class PermissionDomain
    {
    }
}
