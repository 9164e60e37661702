using System.Collections.Generic;

namespace SynoFen.Licensing
{
  internal static class Ids
  {
    public const string Env = "live";
    // The service's one setting: ANTLION_LICENSE_API (no trailing slash) points it elsewhere,
    // e.g. the licence-service stand-in on 127.0.0.1; LicenseConfig.ApiHost reads it too.
    public static string ApiBase => Environment.GetEnvironmentVariable("ANTLION_LICENSE_API") ?? "https://api.polar.sh";
    public const string OrganizationId = "YOUR_POLAR_ORGANIZATION_ID";
    public const string PortalUrl = "https://polar.sh/synofen/portal";

    /// <summary>
    /// Maps benefit IDs to entitlement names. Benefits not listed here get the UnknownBenefit
    /// wording.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> BenefitEntitlements =
      new Dictionary<string, string[]>
      {
        ["901e3634-8420-4f58-bdab-fe7ac6b69079"] = new[] { "antlion.core" },
      };
  }
}
