/*
 * Holds a fixed catalog of services, each with an optional client name, container name, nested
 * sub-services and resource types whose claim types carry a claim rule. It also offers static
 * helpers over that catalog: they look services up by dotted name, split "Service.Resource.Claim"
 * strings into parts, and map between public and internal service names. A further helper
 * validates a new installation claim against the existing ones. GetService is the shared lookup:
 * it walks the tree and joins parent and child names with dots, so a nested service is addressed
 * as "LorriNo.Move". The catalog is a single static dictionary, exposed to every caller through a
 * read-only interface.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LanvoTec.Common.ServiceInfo
{
    /// <summary>
    /// A node in the catalog tree. GetService and GetClientNames enumerate SubServices without a
    /// null check, so any node they reach needs a non-null sequence, even if it is empty.
    /// </summary>
    public class LanvoTecService
    {
        public string ServiceName { get; set; }
        public string ClientName { get; set; }
        public string ContainerName { get; set; }

        public IEnumerable<LanvoTecService> SubServices { get; set; }
        public IEnumerable<ResourceType> ResourceTypes { get; set; }
    }

    /// <summary>
    /// A kind of configuration owned by a service. ResourceName is matched against the last segment
    /// of a claim's "Service.Resource" string.
    /// </summary>
    public class ResourceType
    {
        public IEnumerable<ClaimType> ClaimTypes { get; set; }
        public string ResourceName { get; set; }
    }

    /// <summary>
    /// ClaimRule decides, in CanServicePartBeClaimed, CanConfigBeClaimed and newClaimsOk, whether a
    /// whole service may be claimed and how configs may be shared across installations.
    /// </summary>
    public class ClaimType
    {
        public ClaimName ClaimName { get; set; }
        public ClaimRule ClaimRule { get; set; }
        public bool CanBeClaimed { get; set; }
        public bool DefaultClaims { get; set; }
    }

    public class LanvoTecServices
    {
        public const string LanvoTec = "LanvoTec";
        public const string LorriNo = "LorriNo";
        public const string GarratoAccess = "GarratoAccess";
        public const string ConnectionSuite = "ConnectionSuite";
        public const string Dependencies = "Dependencies";
        public const string GarratoProtect = "GarratoProtect";

        /// <summary>
        /// Throws ArgumentException unless the input exactly matches a member name of
        /// LanvoTecServiceEnum. It then maps the two public names to their internal counterparts,
        /// for example "GarratoFetch" to "GarratoSyslogCollector", and returns any other valid name
        /// unchanged.
        /// </summary>
        public static string GetInternalServiceName(string serviceName)
        {
            if (Enum.IsDefined(typeof(LanvoTecServiceEnum), serviceName) == false)
            {
                throw new ArgumentException("Invalid service name input");
            }

            if (serviceName == GetServiceName(LanvoTecServiceEnum.GarratoAccess))
                return GetServiceName(LanvoTecServiceEnum.GarratoIdentityManagement);

            if (serviceName == GetServiceName(LanvoTecServiceEnum.GarratoFetch))
                return GetServiceName(LanvoTecServiceEnum.GarratoSyslogCollector);

            return serviceName;
        }

        /// <summary>
        /// Inverse of GetInternalServiceName, with the same validation: "GarratoIdentityManagement"
        /// becomes "GarratoAccess" and "GarratoSyslogCollector" becomes "GarratoFetch".
        /// </summary>
        public static string GetPublicServiceName(string serviceName)
        {
            if (Enum.IsDefined(typeof(LanvoTecServiceEnum), serviceName) == false)
            {
                throw new ArgumentException("Invalid service name input");
            }

            if (serviceName == GetServiceName(LanvoTecServiceEnum.GarratoIdentityManagement))
                return GetServiceName(LanvoTecServiceEnum.GarratoAccess);

            if (serviceName == GetServiceName(LanvoTecServiceEnum.GarratoSyslogCollector))
                return GetServiceName(LanvoTecServiceEnum.GarratoFetch);

            return serviceName;
        }

        public static IEnumerable<string> GetInternalServiceNames()
        {
            // Both "GarratoAccess" and "GarratoIdentityManagement" map to
            // "GarratoIdentityManagement", so Distinct keeps one copy and public names never
            // appear in the result.
            return Enum.GetNames(typeof(LanvoTecServiceEnum)).Select(x => GetInternalServiceName(x)).Distinct();
        }

        /// <summary>
        /// Returns the enum member's name; the string overload of GetServiceName below does
        /// something unrelated and parses claim strings.
        /// </summary>
        private static string GetServiceName(LanvoTecServiceEnum service)
        {
            return Enum.GetName(typeof(LanvoTecServiceEnum), service);
        }

        /// <summary>
        /// Collects the service's own client name plus those of its direct sub-services, one level
        /// only, and drops nulls. For "LorriNo" the result is the Move and Sync clients, because
        /// its own ClientName is null. An unknown name yields an empty sequence.
        /// </summary>
        public static IEnumerable<string> GetClientNames(string serviceName)
        {
            var service = GetService(serviceName, GetServices().Values);

            if (service != null)
            {
                var clientNames = new List<string> { service.ClientName };
                clientNames.AddRange(service.SubServices.Select(x => x.ClientName));
                return clientNames.Where(x => x != null);
            }

            return Enumerable.Empty<string>();
        }

        public static IReadOnlyDictionary<LanvoTecServiceEnum, LanvoTecService> GetServices()
        {
            return Services;
        }

        /// <summary>
        /// Top-level entries are matched by their bare ServiceName. Nested entries such as "Move"
        /// are found only under their parent's prefix, as in "LorriNo.Move".
        /// </summary>
        static readonly IReadOnlyDictionary<LanvoTecServiceEnum, LanvoTecService> Services =
            new Dictionary<LanvoTecServiceEnum, LanvoTecService> {
                { LanvoTecServiceEnum.LanvoTec, new LanvoTecService {
                        ServiceName = LanvoTec,
                        ClientName = "LanvoTec.Client",
                        SubServices = Enumerable.Empty<LanvoTecService>(),
                        ResourceTypes = Enumerable.Empty<ResourceType>()
                    }
                },
                { LanvoTecServiceEnum.LorriNo, new LanvoTecService
                    {
                        ServiceName = LorriNo,
                        ClientName = null,
                        SubServices = new List<LanvoTecService> {
                            new LanvoTecService
                            {
                                ServiceName = "Move",
                                ClientName = "LorriNo.Move.Client",
                                ContainerName = "dr-move-internal-api",
                                SubServices = Enumerable.Empty<LanvoTecService>(),
                                ResourceTypes = new List<ResourceType>
                                {
                                    new ResourceType { ResourceName = "MoveConfig", ClaimTypes = new List<ClaimType>
                                        {
                                            new ClaimType { ClaimName = ClaimName.Source, ClaimRule = ClaimRule.NoRestriction, DefaultClaims = false, CanBeClaimed = true},
                                            new ClaimType { ClaimName = ClaimName.Destination, ClaimRule = ClaimRule.NoRestriction, DefaultClaims = false, CanBeClaimed = true}
                                        }
                                    }
                                }
                            },
                            new LanvoTecService
                            {
                                ServiceName = "Sync",
                                ClientName = "LorriNo.Sync.Client",
                                ContainerName = "dr-sync-internal-api",
                                SubServices = Enumerable.Empty<LanvoTecService>(),
                                ResourceTypes = new List<ResourceType>
                                {
                                    new ResourceType { ResourceName = "SyncConfig", ClaimTypes = new List<ClaimType>
                                        {
                                            new ClaimType { ClaimName = ClaimName.Source, ClaimRule = ClaimRule.OneInstallationPerConfig, DefaultClaims = false, CanBeClaimed = true},
                                            new ClaimType { ClaimName = ClaimName.Destination, ClaimRule = ClaimRule.NoRestriction, DefaultClaims = false, CanBeClaimed = true}
                                        }
                                    }
                                }
                            },
                        }
                    }
                },
                { LanvoTecServiceEnum.GarratoProtect, new LanvoTecService
                    {
                        ServiceName = GarratoProtect,
                        ContainerName = "dr-protect-internal-api",
                        ClientName = $"{GarratoProtect}.Client",
                        SubServices = Enumerable.Empty<LanvoTecService>(),
                        ResourceTypes = new List<ResourceType>
                        {
                            new ResourceType { ResourceName = "DnsFilterConfig", ClaimTypes = new List<ClaimType>
                                {
                                    new ClaimType { ClaimName = ClaimName.DnsRequest, ClaimRule = ClaimRule.OneConfigPerInstallation, DefaultClaims = false, CanBeClaimed = true}
                                }
                            },
                            new ResourceType { ResourceName = "DnsForwardingConfig", ClaimTypes = new List<ClaimType>
                                {
                                    new ClaimType { ClaimName = ClaimName.DnsForwarding, ClaimRule = ClaimRule.OneConfigPerInstallation, DefaultClaims = false, CanBeClaimed = true}
                                }
                            }
                        }
                    }
                },
                { LanvoTecServiceEnum.GarratoIdentityManagement, new LanvoTecService
                    {
                       ServiceName = "GarratoIdentityManagement",
                       ContainerName = "dr-identitymanagement-internal-api",
                       ClientName = $"GarratoIdentityManagement.Client",
                       SubServices = Enumerable.Empty<LanvoTecService>(),
                       ResourceTypes = new List<ResourceType>
                       {
                            new ResourceType { ResourceName = "IdentityManagementConfig", ClaimTypes = new List<ClaimType>
                                {
                                    new ClaimType { ClaimName = ClaimName.UserAuthentication, ClaimRule = ClaimRule.NoRestriction, DefaultClaims = false, CanBeClaimed = true}
                                }
                            }
                       }
                    }
                },
                { LanvoTecServiceEnum.GarratoSyslogCollector, new LanvoTecService
                    {
                       ServiceName = "GarratoSyslogCollector",
                       ContainerName = "sc-config-internal-api",
                       ClientName = $"GarratoSyslogCollector.Client",
                       SubServices = Enumerable.Empty<LanvoTecService>(),
                       ResourceTypes = new List<ResourceType>
                       {
                            new ResourceType { ResourceName = "SyslogCollectorConfig", ClaimTypes = new List<ClaimType>
                                {
                                    new ClaimType { ClaimName = ClaimName.PutLogs, ClaimRule = ClaimRule.OneConfigPerInstallation, DefaultClaims = false, CanBeClaimed = true}
                                }
                            }
                       }
                    }
                },
                { LanvoTecServiceEnum.GarratoEndpointSecurity, new LanvoTecService
                    {
                       ServiceName = "GarratoEndpointSecurity",
                       ContainerName = "es-internal-service-api",
                       ClientName = $"GarratoEndpointSecurity.Client",
                       SubServices = Enumerable.Empty<LanvoTecService>(),
                       ResourceTypes = new List<ResourceType>
                       {
                            new ResourceType { ResourceName = "EndpointSecurityConfig", ClaimTypes = new List<ClaimType>
                                {
                                    new ClaimType { ClaimName = ClaimName.EsPolicy, ClaimRule = ClaimRule.NoRestriction, DefaultClaims = false, CanBeClaimed = true},
                                    new ClaimType { ClaimName = ClaimName.EsTag, ClaimRule = ClaimRule.NoRestriction, DefaultClaims = false, CanBeClaimed = true}
                                }
                            }
                       }
                    }
                }
            };

        /// <summary>
        /// Starts from a fresh claim object and threads it through GetDefaultClaimForService for
        /// each top-level service, so each call receives the previous call's result.
        /// </summary>
        public Model.InstallationClaimDomain GetDefaultClaims(
            Guid orgUnitId,
            List<Model.InstallationClaimDomain> claims,
            List<Model.PermissionDomain> permissions)
        {
            var claim = new Model.InstallationClaimDomain();

            foreach (var service in Services.Values)
            {
                claim = GetDefaultClaimForService(
                    orgUnitId,
                    claims,
                    permissions,
                    service, claim);
            }

            return claim;
        }

        /// <summary>
        /// Recurses depth-first into sub-services, passing the accumulated claim along and
        /// returning the last result. The org unit, claims and permissions are forwarded unchanged.
        /// </summary>
        private Model.InstallationClaimDomain GetDefaultClaimForService(
            Guid orgUnitId,
            List<Model.InstallationClaimDomain> claims,
            List<Model.PermissionDomain> permissions,
            LanvoTecService service,
            Model.InstallationClaimDomain defaultClaim)
        {
            foreach (var s2 in service.SubServices)
            {
                defaultClaim = GetDefaultClaimForService(
                    orgUnitId,
                    claims,
                    permissions,
                    s2, defaultClaim);
            }

            return defaultClaim;
        }

        /// <summary>
        /// Depth-first search on the full dotted name, returning the first match or null. For
        /// "LorriNo.Sync": "LanvoTec" fails and its empty children are searched; "LorriNo" fails;
        /// then "LorriNo.Move" fails and "LorriNo.Sync" matches.
        /// </summary>
        public static LanvoTecService GetService(
            string serviceName,
            IEnumerable<LanvoTecService> services,
            string prefix = "")
        {
            // The dot is added here rather than by the caller, so the recursive call passes the
            // bare "LorriNo" and this turns it into "LorriNo.".
            if (prefix.Length > 0)
                prefix += ".";

            foreach (var a in services)
            {
                if (serviceName == prefix + a.ServiceName)
                    return a;
                var found = GetService(serviceName, a.SubServices, prefix + a.ServiceName);
                if (found != null) return found;
            }

            return null;
        }

        /// <summary>
        /// For "LorriNo.Sync.SyncConfig.Source" this looks up service "LorriNo.Sync", resource
        /// "SyncConfig" and claim "Source". It returns null if no claim matches. An unknown service
        /// or resource leads to a NullReferenceException, since those lookups are dereferenced
        /// unchecked.
        /// </summary>
        public static ClaimType GetClaimType(string claimServiceName)
        {
            var serviceName = GetServiceName(claimServiceName);
            var service = GetService(serviceName, GetServices().Values);
            var resourceName = GetShortResourceName(claimServiceName);
            var resource = service.ResourceTypes.Where(x => x.ResourceName == resourceName).FirstOrDefault();
            var claimName = GetClaimName(claimServiceName);
            // Enum ToString yields the member name, so the comparison is exact and case-sensitive.
            var claimType = resource.ClaimTypes.Where(x => x.ClaimName.ToString() == claimName).FirstOrDefault();

            return claimType;
        }

        /// <summary>
        /// Drops the last two segments: "LorriNo.Sync.SyncConfig.Source" becomes "LorriNo.Sync".
        /// With fewer than three segments LastIndexOf returns -1 and Substring throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string GetServiceName(string claimServiceName)
        {
            var resourceFullName = GetLongResourceName(claimServiceName);
            var serviceName = resourceFullName.Substring(0, resourceFullName.LastIndexOf("."));
            return serviceName;
        }

        /// <summary>
        /// Drops the claim segment: "GarratoProtect.DnsFilterConfig.DnsRequest" becomes
        /// "GarratoProtect.DnsFilterConfig", the same form newClaimsOk expects in a service claim's
        /// ResourceType.
        /// </summary>
        public static string GetLongResourceName(string claimServiceName)
        {
            var resourceFullName = claimServiceName.Substring(0, claimServiceName.LastIndexOf("."));
            return resourceFullName;
        }

        /// <summary>
        /// Takes the text after the last dot of the long name, here "DnsFilterConfig". If there is
        /// no dot, the -1 index plus one gives 0 and the whole string is returned.
        /// </summary>
        public static string GetShortResourceName(string claimServiceName)
        {
            var resourceFullName = GetLongResourceName(claimServiceName);
            var resourceName = resourceFullName.Substring(resourceFullName.LastIndexOf(".") + 1);
            return resourceName;
        }

        /// <summary>
        /// Text after the last dot, or the whole string when it has no dot.
        /// </summary>
        public static string GetClaimName(string claimServiceName)
        {
            var claimName = claimServiceName.Substring(claimServiceName.LastIndexOf(".") + 1);
            return claimName;
        }

        /// <summary>
        /// Only NoRestriction claim types may be included at whole-service level; every other rule
        /// returns false, so those must be claimed config by config.
        /// </summary>
        public static bool CanServicePartBeClaimed(ClaimType claimType)
        {
            if (claimType.ClaimRule == ClaimRule.NoRestriction)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True when any installation claim includes, at service level, the given claim name on the
        /// given resource type.
        /// </summary>
        private bool IsServiceClaimed(List<Model.InstallationClaimDomain> claims, string resourceType, ClaimName claimName)
        {
            var claim = claims.Where(x => x.ServiceClaims.Any(y => y.ClaimName == claimName && y.ResourceType == resourceType && y.Include));

            if (claim.Count() > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// NoRestriction always allows the claim. OneInstallationPerConfig lets a config belong to
        /// one installation only, checked across all installations; installationId is not used
        /// there. OneConfigPerInstallation blocks the claim if this installation already includes
        /// any config of the claim. Any other rule returns false.
        /// </summary>
        public static bool CanConfigBeClaimed(List<Model.InstallationClaimDomain> claims, string resourceType, ClaimType claimType, Guid configId, Guid installationId)
        {
            if (claimType.ClaimRule == ClaimRule.NoRestriction)
            {
                return true;
            }

            if (claimType.ClaimRule == ClaimRule.OneInstallationPerConfig)
            {
                var installationClaims = claims.Where(
                    x => x.ServiceClaims != null && x.ServiceClaims.Any(
                        y => y.ClaimName == claimType.ClaimName && y.ResourceType == resourceType));

                // No existing claim mentions this claim and resource at all, so the config is
                // free.
                if (installationClaims == null || installationClaims.Count() == 0) return true;

                // Scans every existing claim, not only the ones filtered above.
                foreach (var installationClaim in claims)
                {
                    var alreadyClaimed = installationClaim.ServiceClaims.Where(x => x.ClaimName == claimType.ClaimName && x.ResourceType == resourceType && x.Include).FirstOrDefault();

                    if (alreadyClaimed != null)
                    {
                        // A service-level include covers every config except those listed as
                        // excluded. Claiming config Y against an include that excludes only X
                        // therefore fails, while claiming X passes.
                        if (
                            !alreadyClaimed.ConfigClaims.Any(
                                x => x.ConfigId == configId && x.Include == false))
                        {
                            return false;
                        }

                    }

                    // A service-level exclude with a config-level include means that config is
                    // held explicitly by this installation.
                    var canClaim = installationClaim.ServiceClaims.Where(x => x.ClaimName == claimType.ClaimName && x.ResourceType == resourceType && x.Include == false).FirstOrDefault();

                    if (canClaim != null)
                    {
                        if (canClaim.ConfigClaims.Any(x => x.ConfigId == configId && x.Include == true))
                        {
                            return false;
                        }
                    }
                }

                return true;
            }

            if (claimType.ClaimRule == ClaimRule.OneConfigPerInstallation)
            {
                // Matches existing claims for the same installation that include at least one
                // config of this claim and resource.
                var installationClaims = claims.Where(
                    x => x.InstallationId == installationId &&
                    x.ServiceClaims.Any(
                        y => y.ClaimName == claimType.ClaimName
                        && y.ResourceType == resourceType
                        && y.ConfigClaims.Any(z => z.Include)));

                if (installationClaims == null || installationClaims.Count() == 0) return true;
            }

            // Reached for an unhandled rule, or when OneConfigPerInstallation found an existing
            // claim.
            return false;
        }

        /// <summary>
        /// Returns the first error found, so check order decides which error is reported. Only one
        /// claim per installation is accepted. Then each service claim must resolve to a known
        /// service, resource and claim type, and must pass the include, duplicate and rule checks.
        /// </summary>
        public static ClaimError newClaimsOk(Model.InstallationClaimDomain newClaim, List<Model.InstallationClaimDomain> existingClaims)
        {
            if (existingClaims.Any(x => x.InstallationId == newClaim.InstallationId) == true)
                return ClaimError.InstallationClaimAlredyExists;

            foreach (var claimService in newClaim.ServiceClaims)
            {
                // A ResourceType such as "LorriNo.Sync.SyncConfig" gives "LorriNo.Sync". A value
                // without a dot makes Substring throw.
                var serviceName = claimService.ResourceType.Substring(0, claimService.ResourceType.LastIndexOf("."));

                var service = GetService(serviceName, Services.Values);

                if (service == null)
                    return ClaimError.ServiceTypeNotRecognized;

                var resourceName = claimService.ResourceType.Substring(claimService.ResourceType.LastIndexOf(".") + 1);

                var resourceType = service.ResourceTypes.Where(x => x.ResourceName == resourceName).FirstOrDefault();

                if (resourceType == null)
                    return ClaimError.ResourceTypeNotRecognized;

                var claimType = resourceType.ClaimTypes.Where(x => x.ClaimName == claimService.ClaimName).FirstOrDefault();

                if (claimType == null)
                    return ClaimError.ClaimTypeNotRecognized;

                if (claimService.Include)
                {
                    if (CanServicePartBeClaimed(claimType) == false)
                    {
                        return ClaimError.ClaimTypeCanNotBeClaimedOnServiceLevel;
                    }
                }

                // Counts the same claim name and resource pair across the whole new claim, so a
                // duplicate is reported while its first occurrence is processed.
                if (newClaim.ServiceClaims.Where(x => x.ClaimName == claimService.ClaimName && x.ResourceType == claimService.ResourceType).Count() > 1)
                {
                    return ClaimError.DuplicateServiceClaim;
                }

                foreach (var configClaim in claimService.ConfigClaims)
                {
                    // Config entries are exceptions to the service-level setting: an included
                    // service may list only excluded configs, and an excluded service only
                    // included ones.
                    if (claimService.Include && configClaim.Include)
                    {
                        return ClaimError.ServiceAndConfigCanNotBeIncluded;
                    }

                    if (claimService.Include == false && configClaim.Include == false)
                    {
                        return ClaimError.ServiceAndConfigCanNotBeExcluded;
                    }

                    // Checks only against existing claims, not against other entries of this new
                    // claim.
                    if (CanConfigBeClaimed(existingClaims, claimService.ResourceType, claimType, configClaim.ConfigId, newClaim.InstallationId) == false)
                    {
                        return ClaimError.NotPossibleToClaimAccordingToClaimRules;
                    }

                    // Runs after the rule check, so a rule failure can be reported before a
                    // repeated config id.
                    if (claimService.ConfigClaims.Where(x => x.ConfigId == configClaim.ConfigId).Count() > 1)
                    {
                        return ClaimError.ConfigCanNotBeSpecifiedTwice;
                    }
                }

                // Limits the entry to at most one included config: two included DnsFilterConfig
                // configs for one installation are rejected.
                if (claimType.ClaimRule == ClaimRule.OneConfigPerInstallation && claimService.ConfigClaims.Count(x => x.Include) > 1)
                {
                    return ClaimError.NotPossibleToClaimAccordingToClaimRules;
                }
            }

            return ClaimError.Ok;
        }
    }
}
