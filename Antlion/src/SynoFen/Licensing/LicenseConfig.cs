using System;
using System.IO;
using Rhino;

namespace SynoFen.Licensing
{
    /// <summary>
    /// The handful of knobs the licensing stack reads. Everything here is *model*, not wiring —
    /// the org/benefit mapping is in <see cref="Ids"/> so a rebrand touches one file.
    /// </summary>
    internal static class LicenseConfig
    {
        /// <summary>
        /// Hours a <c>validate</c> answer is trusted with no further checks. Past this the key is still
        /// honoured, offline, until the grace period below runs out.
        /// </summary>
        public const double FreshHours = 24.0;

        /// <summary>
        /// Days of offline use, counted from the key's own last successful <c>validate</c>:
        /// a boolean would strand anyone asleep two nights, a longer window trades away the
        /// revocation a cancelled subscription is supposed to get.
        /// </summary>
        public const double GraceDays = 3.0;

        /// <summary>Seconds before a validate/activate request gives up.</summary>
        public const int TimeoutSeconds = 5;

        /// <summary>Vendor folder under roaming AppData — shared across Rhino versions so a grant survives a profile switch.</summary>
        public const string VendorFolder = "plugin.dev.lab";

        /// <summary>File holding every locally stored key record.</summary>
        public const string CacheFileName = "licenses.json";

        /// <summary>Schema version written into the file; files from a newer version are not read.</summary>
        public const int CacheVersion = 1;

        /// <summary>Cross-process mutex name — multiple Rhino versions write the same file at once.</summary>
        public const string MutexName = "plugin.dev.lab.licenses";

        /// <summary>
        /// Extra PEM certificate (file path) accepted *in addition* to the OS trust store, for
        /// TLS-inspecting proxies with a corporate-issued root. Null by default.
        /// </summary>
        public static string ExtraCaBundle = null;

        /// <summary>Directory holding <see cref="CacheFileName"/>.</summary>
        public static string CacheDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), VendorFolder);

        /// <summary>Full path of the cache file.</summary>
        public static string CachePath => Path.Combine(CacheDirectory, CacheFileName);

        /// <summary>The license service (Polar Customer Portal endpoints), as set in <see cref="Ids.ApiBase"/>.</summary>
        public static Uri ApiHost => new Uri(Ids.ApiBase);
    }
}
