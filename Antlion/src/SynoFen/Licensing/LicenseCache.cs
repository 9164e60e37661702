using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace SynoFen.Licensing
{
    /// <summary>
    /// The on-disk record of every registered key. One JSON file under roaming AppData, shared by all
    /// Rhino versions on the machine (Polar caps activations per key, so per-version storage would burn
    /// the limit). Cross-process safety: a named mutex serialises the read-modify-write, and the file is
    /// replaced atomically so a reader never observes a torn write.
    /// </summary>
    internal static class LicenseCache
    {
        /// <summary>
        /// Guards _memory within one process; the named mutex in Persist covers other processes.
        /// </summary>
        private static readonly object _gate = new object();
        private static LicenseStore _memory; // null until first read
        private static bool _writeFailed;    // the last Persist couldn't reach the disk

        private static readonly JsonSerializerOptions _json = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        };

        /// <summary>Process-wide snapshot. Prefer <see cref="All"/> for iteration.</summary>
        public static LicenseStore Load()
        {
            lock (_gate)
            {
                if (_memory != null) return _memory;
                // An unreadable, empty or newer-version file reads as an empty store instead of
                // throwing.
                _memory = ReadFile() ?? new LicenseStore();
                return _memory;
            }
        }

        public static List<LicenseRecord> All()
        {
            // A copy, so callers can iterate while another thread upserts or removes.
            lock (_gate) { return new List<LicenseRecord>(Load().Licenses); }
        }

        /// <summary>Read whatever another process left on disk. Null when there is no usable file.</summary>
        private static LicenseStore ReadFile()
        {
            try
            {
                var path = LicenseConfig.CachePath;
                if (!File.Exists(path)) return null;
                var text = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(text)) return null;
                var store = JsonSerializer.Deserialize<LicenseStore>(text, _json);
                if (store == null) return null;
                // Rejects a file from a newer schema so its fields aren't lost on parse; the next
                // Persist will overwrite it with this version.
                if (store.Version > LicenseConfig.CacheVersion) return null; // written by a newer build
                store.Licenses ??= new List<LicenseRecord>();
                return store;
            }
            catch { return null; }
        }

        /// <summary>Insert or update one key's record (by Key) and persist.</summary>
        public static void Upsert(LicenseRecord record)
        {
            lock (_gate)
            {
                Merge(Load(), record);
                Persist(record, null);
            }
        }

        /// <summary>
        /// The activation no longer exists on the server (revoked/deleted there) but the key may be
        /// perfectly fine: forget the activation id, remember the key, and re-activate next check.
        /// </summary>
        public static void ClearActivation(string key)
        {
            lock (_gate)
            {
                var rec = Load().Licenses.FirstOrDefault(r => r.Key == key);
                // A removal racing with a refresh must not bring the record back.
                if (rec == null) return; // nothing to do, and never resurrect a record that's been removed
                rec.ActivationId = null;
                rec.Status = LicenseRecord.ActivationRemovedStatus;
                Persist(rec, null);
            }
        }

        /// <summary>Forget one key, or all of them when <paramref name="key"/> is null — and persist, so a removal sticks.</summary>
        public static void Remove(string key)
        {
            lock (_gate)
            {
                var store = Load();
                if (key == null) store.Licenses.Clear();
                else store.Licenses.RemoveAll(r => r.Key == key);
                // "*" tells Persist to clear everything, matching a null key here.
                Persist(null, key ?? "*");
            }
        }

        private static void Merge(LicenseStore store, LicenseRecord record)
        {
            var idx = store.Licenses.FindIndex(r => r.Key == record.Key);
            // The key is the identity: an upsert replaces the whole record, so fields not set on
            // the new record are lost.
            if (idx >= 0) store.Licenses[idx] = record; else store.Licenses.Add(record);
        }

        /// <summary>Serialise a read-modify-write across processes, then replace the file atomically.</summary>
        private static void Persist(LicenseRecord upsert, string removeKey)
        {
            Mutex mutex = null;
            try
            {
                // The WaitOne result is ignored, so after a 3-second timeout the write goes ahead
                // without the lock.
                mutex = new Mutex(false, LicenseConfig.MutexName);
                // A poisoned mutex still hands us ownership, so go on either way.
                try { mutex.WaitOne(TimeSpan.FromSeconds(3)); }
                catch (AbandonedMutexException) { }
                // Merging into a fresh read, not _memory, keeps keys other Rhino processes added
                // since this process loaded.
                var store = ReadFile() ?? new LicenseStore(); // re-read under the lock: another process may have written since
                if (removeKey == "*") store.Licenses.Clear();
                else if (removeKey != null) store.Licenses.RemoveAll(r => r.Key == removeKey);
                if (upsert != null) Merge(store, upsert);
                store.Version = LicenseConfig.CacheVersion;
                Directory.CreateDirectory(LicenseConfig.CacheDirectory);
                var path = LicenseConfig.CachePath;
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(store, _json));
                // File.Replace swaps in the complete temp file, so readers see either the old or
                // the new content, never a partial write.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
                // Memory is adopted only after a successful write; on failure the in-memory edit
                // made by the caller stays but the disk copy is older.
                _memory = store;
                _writeFailed = false;
            }
            catch
            {
                // Any failure, mutex or I/O, is swallowed: licensing keeps answering from memory.
                _writeFailed = true; // still answer from memory, and let the UI say it can't save
            }
            finally
            {
                // ReleaseMutex throws when the wait timed out and the mutex isn't owned; that is
                // ignored.
                try { mutex?.ReleaseMutex(); } catch { }
                mutex?.Dispose();
            }
        }

        /// <summary>True when the last save didn't reach the disk, so validations this session won't survive a restart.</summary>
        public static bool WriteFailed => _writeFailed;

        /// <summary>Drop the in-memory view so the next <see cref="Load"/> re-reads disk.</summary>
        public static void InvalidateMemory()
        {
            // Forces the next Load to pick up changes written by other processes.
            lock (_gate) _memory = null;
        }

        /// <summary>The union of entitlements across usable keys.</summary>
        public static System.Collections.Generic.HashSet<string> UnionEntitlements()
        {
            // Case-insensitive, the same comparison Check uses for its union.
            var set = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rec in All().Where(r => r.IsUsable))
                foreach (var e in rec.Entitlements) set.Add(e);
            return set;
        }
    }
}
