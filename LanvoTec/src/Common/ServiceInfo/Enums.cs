namespace LanvoTec.Common.ServiceInfo
{
    public enum LanvoTecServiceEnum
    {
        LanvoTec,
        LorriNo,
        GarratoProtect,
        GarratoIdentityManagement,
        GarratoSyslogCollector,
        GarratoEndpointSecurity,
        GarratoAccess,
        GarratoFetch
    }

    public enum ClaimName
    {
        Source,
        Destination,
        DnsRequest,
        DnsForwarding,
        UserAuthentication,
        PutLogs,
        EsPolicy,
        EsTag
    }

    public enum ClaimRule
    {
        NoRestriction,
        OneInstallationPerConfig,
        OneConfigPerInstallation
    }

    public enum ClaimError
    {
        Ok,
        InstallationClaimAlredyExists,
        ServiceTypeNotRecognized,
        ResourceTypeNotRecognized,
        ClaimTypeNotRecognized,
        ClaimTypeCanNotBeClaimedOnServiceLevel,
        DuplicateServiceClaim,
        ServiceAndConfigCanNotBeIncluded,
        ServiceAndConfigCanNotBeExcluded,
        NotPossibleToClaimAccordingToClaimRules,
        ConfigCanNotBeSpecifiedTwice
    }
}
