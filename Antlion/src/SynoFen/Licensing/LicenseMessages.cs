/*
 * Builds every licensing sentence the user sees as plain strings. Most are fixed text, while some
 * fill in the plugin name, the customer's email, a device limit, the remaining hours or the API
 * host. PluginName is shared static state read by NoLicense and GraceExpired, so it should be
 * assigned before those run. ForOutcome turns a NetResponse's classified outcome into one of the
 * network messages below.
 */
using System;
using System.Collections.Generic;

namespace SynoFen.Licensing
{
  // Every user-visible licensing sentence lives here, so wording and tone are reviewed in
  // exactly one place. A sentence should describe WHY something happened and WHAT to do, not
  // just that something went wrong.
  internal static class LicenseMessages
  {
    /// <summary>
    /// Being a static field, this value is shared across the whole process, and the default text
    /// stays until something assigns it.
    /// </summary>
    public static string PluginName = "This plugin"; // each plugin sets this at load

    /// <summary>
    /// Re-evaluated on every access, so each network message names whatever host
    /// LicenseConfig.ApiHost gives at that moment.
    /// </summary>
    private static string Host => LicenseConfig.ApiHost.Host;

    public static string LicensedTo(string email) =>
      !string.IsNullOrWhiteSpace(email) ? $"Licensed to {email}" : "Licensed.";

    public static string OfflineWarning(double daysLeft)
    {
      // Partial hours round up and the result is never below one: daysLeft 0.5 gives 12, 0.01
      // gives ceiling(0.24) = 1, and zero or negative days give 1 through Math.Max.
      int hours = Math.Max(1, (int)Math.Ceiling(daysLeft * 24));
      return $"Licensed — offline for {hours} more hour(s). Connect to the internet to continue.";
    }

    /// <summary>
    /// LostKey's sentence goes after a newline, so this message always spans two lines.
    /// </summary>
    public static string NoLicense() =>
      $"No license found. Add the {PluginName} License component and enter your key.\n" + LostKey();

    public static string LostKey() =>
      "Lost your key? Find it any time at https://polar.sh/synofen/portal (sign in with your purchase email).";

    /// <summary>
    /// The names are joined with ", ", so {"a", "b"} reads "requires a, b, which"; an empty
    /// sequence leaves a blank where the names would be.
    /// </summary>
    public static string MissingEntitlements(IEnumerable<string> missing) =>
      $"This component requires {string.Join(", ", missing)}, which isn't included in your current licenses.";

    public static string UnknownBenefit() =>
      "This key was registered, but this version doesn't recognize it yet. " +
      "Update the plugin to use it.";

    public static string KeyNotRecognised() =>
      "This license key was not recognized. Check for typos, or contact support.";

    public static string SubscriptionInactive() =>
      "Your subscription is no longer active. Renew from the customer portal to continue.";

    /// <summary>
    /// A null limit falls to the generic wording, while a limit of 3 produces "You've reached the
    /// device limit (3). ".
    /// </summary>
    public static string DeviceLimit(int? limit) =>
      (limit is int l ? $"You've reached the device limit ({l}). " : "You've reached the device limit for this license. ") +
      "Release an unused device in the customer portal, then try again.\n" +
      "https://polar.sh/synofen/portal";

    public static string ActivationRefused() =>
      "This computer could not be registered. Two things cause this: the device limit is " +
      "full (release an unused device), or the subscription is no longer active (renew " +
      "it). Both are on the customer portal.\n" +
      "https://polar.sh/synofen/portal";

    public static string ActivationRemoved() =>
      "This computer's registration was removed from your account, so it is " +
      "no longer active here. Your license key is still valid — flip Register to True to " +
      "register this computer again.";

    public static string RegisterAlreadyOn() =>
      "Register is already set to True, so opening this file did not re-register it. To " +
      "register this computer, flip Register to False and back to True.";

    public static string GraceExpired() =>
      $"{PluginName} could not confirm your license for a few days, so it is paused. " +
      "Connect to the internet - it checks again the next time a component recomputes " +
      "(at most once a minute) and unlocks by itself. To check right away, flip Register " +
      "to True on the License component.";

    public static string ConfigError() =>
      "License configuration error. Please contact support.";

    public static string Registered(string email) =>
      !string.IsNullOrWhiteSpace(email)
        ? $"License registered on this computer — {email}"
        : "License registered on this computer.";

    /// <summary>
    /// LicenseNet adds this to the User-Agent header once, when its shared client is first built,
    /// so later changes do not reach requests.
    /// </summary>
    public static string UserAgent = "plugin.dev.lab/1.0 (+https://synofen.github.io)";

    // Each names the exact host, because IT teams cannot unblock what they cannot see.
    public static string Dns() =>
      $"Can't resolve {Host}. Your network may block external DNS — ask IT to allow {Host}.";

    public static string Tcp() =>
      $"Can't reach {Host} (port 443). Ask IT to allow outbound HTTPS to {Host}.";

    /// <summary>
    /// Shown for NetOutcome.Ssl, which LicenseNet assigns when an AuthenticationException or
    /// CryptographicException appears anywhere in the exception's inner chain.
    /// </summary>
    public static string Ssl() =>
      $"Your network inspects HTTPS traffic, so the certificate couldn't be verified. " +
      $"Ask IT to allow {Host} through inspection.";

    public static string ProxyAuth() =>
      $"A proxy on your network requires authentication. Ask IT to allow {Host} without authentication.";

    /// <summary>
    /// ForOutcome's default branch sends Ok, Denied and HttpError here, and each of those carries
    /// the real HTTP status read from the response.
    /// </summary>
    public static string ServerTrouble(int status) =>
      $"{Host} returned an unexpected response (HTTP {status}). Please try again in a few minutes.";

    // The one place outcomes become sentences.
    public static string ForOutcome(NetResponse res) => res.Outcome switch
    {
      NetOutcome.Dns => Dns(),
      NetOutcome.Tcp => Tcp(),
      NetOutcome.Timeout => Tcp(), // slow, not refused
      NetOutcome.Ssl => Ssl(),
      NetOutcome.ProxyAuth => ProxyAuth(),
      NetOutcome.CfBlocked => Tcp(), // Cloudflare/WAF rejecting us, not Polar
      NetOutcome.ConfigError => ConfigError(),
      _ => ServerTrouble(res.Status),
    };
  }
}
