using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SynoFen.Licensing
{
    /// <summary>One license key the user registered. The key is the identity: several keys per Rhino is supported.</summary>
    internal sealed class LicenseRecord
    {
        /// <summary>The status written when the server no longer knows this computer's activation.</summary>
        internal const string ActivationRemovedStatus = "activation_removed";

        /// <summary>The key itself, as typed. Anything reported carries its last 6 chars only.</summary>
        [JsonPropertyName("key")]
        public string Key { get; set; } = "";

        /// <summary>The activation bound to this computer; null when none could be made.</summary>
        [JsonPropertyName("activation_id")]
        public string ActivationId { get; set; }

        /// <summary>Unix seconds of the last answer that *judged the key*. Drives expiry.</summary>
        [JsonPropertyName("last_success")]
        public long LastSuccess { get; set; }

        /// <summary>The last <c>status</c> field read from a validate response.</summary>
        [JsonPropertyName("status")]
        public string Status { get; set; } = "";

        /// <summary>Polar benefit_id, for debugging why a key gave no entitlements.</summary>
        [JsonPropertyName("benefit_id")]
        public string BenefitId { get; set; }

        /// <summary>The sub-entitlements the benefit mapped to. Empty ⇒ grants nothing.</summary>
        [JsonPropertyName("entitlements")]
        public List<string> Entitlements { get; set; } = new List<string>();

        /// <summary>The purchaser's email, taken from validate — lets the dialog say "licensed to …".</summary>
        [JsonPropertyName("email")]
        public string Email { get; set; }

        /// <summary>Polar-reported expiry, if any. Informational.</summary>
        [JsonPropertyName("expires_at")]
        public string ExpiresAt { get; set; }

        /// <summary>
        /// Hours since LastSuccess on the local clock; with LastSuccess 0 this is the whole Unix
        /// epoch, so a record that never validated is never fresh or usable.
        /// </summary>
        [JsonIgnore] public double AgeHours => (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - LastSuccess) / 3600.0;
        [JsonIgnore] public bool IsGranted => string.Equals(Status, "granted", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The activation is gone and the key produced nothing since (validate ⇒ 404 with an
        /// activation id). Kept apart so a removed activation and a bad key don't read identical.
        /// </summary>
        [JsonIgnore] public bool IsActivationRemoved => string.Equals(Status, ActivationRemovedStatus, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Fresh = granted and validated within FreshHours (24); such keys are skipped by the
        /// silent refresh.
        /// </summary>
        [JsonIgnore] public bool IsFresh => IsGranted && AgeHours <= LicenseConfig.FreshHours;
        /// <summary>
        /// Usable = granted and validated within GraceDays (3) × 24 = 72 hours; only usable keys
        /// contribute entitlements.
        /// </summary>
        [JsonIgnore] public bool IsUsable => IsGranted && AgeHours <= LicenseConfig.GraceDays * 24.0;

        /// <summary>Days of unverified offline use left on this key's own clock. Negative once it runs out.</summary>
        [JsonIgnore] public double DaysLeft => LicenseConfig.GraceDays - AgeHours / 24.0;
    }

    /// <summary>The whole cache file.</summary>
    internal sealed class LicenseStore
    {
        /// <summary>
        /// Compared against LicenseConfig.CacheVersion on read; files from a higher version are
        /// ignored rather than misread.
        /// </summary>
        [JsonPropertyName("version")]
        public int Version { get; set; } = 1;

        [JsonPropertyName("licenses")]
        public List<LicenseRecord> Licenses { get; set; } = new List<LicenseRecord>();
    }
}
