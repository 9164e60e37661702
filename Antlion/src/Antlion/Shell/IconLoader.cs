using System.Collections.Generic;
using System.Reflection;
using System.Drawing;

namespace Antlion.Shell
{
    // Loads a component icon by file stem out of the Shell assembly's embedded resources
    // (Antlion.Shell.Icons.<stem>.png), caching the result so a batch of components instantiated at once
    // does the work once.
    //
    // Returns null on a miss. A null icon is a COSMETIC failure (the component still appears in the panel
    // and works), so this never throws; the first miss lists the resource names the assembly carries.
    internal static class IconLoader
    {
        private const string Prefix = "Antlion.Shell.Icons.";
        private static readonly Dictionary<string, Bitmap> _cache =
            new Dictionary<string, Bitmap>(System.StringComparer.Ordinal);
        private static readonly object _lock = new object();
        private static bool _reported;

        // stem is the file name without the .png extension, eg "bowl-stand-3d-plus". Null/empty stem -> null.
        internal static Bitmap Load(string stem)
        {
            if (string.IsNullOrWhiteSpace(stem)) return null;
            lock (_lock)
            {
                // Only a stem that gets this far is cached, so blank stems are never stored.
                if (_cache.TryGetValue(stem, out var cached))
                    return cached;                   // may be null: a cached miss is not re-probed

                Bitmap result = null;
                try
                {
                    // typeof(...) rather than Assembly.GetExecutingAssembly(): it stays valid if this is
                    // ever inlined elsewhere.
                    var asm = typeof(IconLoader).Assembly;
                    // A resource name built from stem is case-sensitive. "Bowl-Stand-3D-Plus" misses
                    // where "bowl-stand-3d-plus" hits.
                    using (var s = asm.GetManifestResourceStream(Prefix + stem + ".png"))
                    {
                        if (s != null)
                            // Copy out of the decoder's image: GDI+ keeps the source stream referenced for a
                            // bitmap decoded straight off it, so returning that bitmap and then the using
                            // above runs risks an icon that silently dies after first paint.
                            using (var decoded = new Bitmap(s))
                                result = new Bitmap(decoded);
                        else
                            ReportOnce(asm, stem);
                    }
                }
                catch (System.Exception e)
                {
                    // A decode failure also caches null, so a broken resource is logged once per
                    // stem rather than on every load.
                    Rhino.RhinoApp.WriteLine("[antlion] icon load failed " + stem + ": " + e.Message);
                }
                _cache[stem] = result;
                return result;
            }
        }

        // One diagnostic per bad stem would spam the Rhino command history on every panel refresh; report
        // the miss once and quietly fall back afterwards.
        private static void ReportOnce(Assembly asm, string stem)
        {
            // Reported once per process for any stem, not once per stem. Later misses stay silent.
            if (_reported) return;
            _reported = true;
            // Surface the embedded resource names the assembly ACTUALLY carries, so the next failure is
            // diagnosable from a screenshot of the Rhino command history rather than another round trip.
            var names = asm.GetManifestResourceNames();
            Rhino.RhinoApp.WriteLine("[antlion] icon resource not found: " + Prefix + stem + ".png");
            Rhino.RhinoApp.WriteLine($"[antlion] embedded resources ({names.Length}): {string.Join(", ", names)}");
        }
    }
}
