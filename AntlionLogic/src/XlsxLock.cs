using System.IO;

namespace Antlion.Logic
{
    /// <summary>Detects Excel's sibling lock file (~$&lt;file&gt;) so we never overwrite an open book.</summary>
    public static class XlsxLock
    {
        public static string LockPathOf(string path)
        {
            // A bare file name has no directory part, so the lock path falls back to the current
            // directory.
            string dir = Path.GetDirectoryName(path) ?? "";
            return Path.Combine(dir, "~$" + Path.GetFileName(path));
        }

        /// <summary>
        /// Only the lock file's existence is checked, so a stale lock left behind still reports the
        /// book as held.
        /// </summary>
        public static bool IsHeld(string path) => File.Exists(LockPathOf(path));
    }
}
