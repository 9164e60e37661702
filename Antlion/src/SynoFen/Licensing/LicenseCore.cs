using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SynoFen.Licensing
{
    /// <summary>
    /// ONE implementation of "current entitlements" shared by every place that asks the question.
    /// Uses <see cref="LicenseNet"/> for wire transport and the shared <see cref="Ids"/> benefit mapping.
    /// </summary>
    internal static class LicenseCore
    {
        private const string ValidatePath = "/v1/customer-portal/license-keys/validate";
        private const string ActivatePath = "/v1/customer-portal/license-keys/activate";
        private const string OrganizationId = "YOUR_POLAR_ORGANIZATION_ID";

        private static int _refreshing;
        private static long _lastKickTicks;

        // ------------------------------------------------------------------ check / gating

        public static CheckResult Check(string requires)
        {
            // An empty requirement would be trivially satisfied and let a component run ungated.
            if (string.IsNullOrWhiteSpace(requires))
                throw new ArgumentException("requires is mandatory", nameof(requires));
            return Check(new[] { requires });
        }

        /// <summary>Offline-first check; NEVER networks. Missing entitlement(s) ⇒ Ok=false.</summary>
        public static CheckResult Check(string[] requires)
        {
            // Null, empty or blank entries are rejected for the same reason.
            if (requires == null || requires.Length == 0 || requires.Any(string.IsNullOrWhiteSpace))
                throw new ArgumentException("requires is mandatory", nameof(requires));

            var records = LicenseCache.All();
            var result = new CheckResult();
            if (records.Count == 0)
            {
                result.Message = LicenseMessages.NoLicense();
                result.Missing = requires;
                return result;
            }

            var usable = records.Where(r => r.IsUsable).ToList();
            var union = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rec in usable)
                foreach (var ent in rec.Entitlements) union.Add(ent);
            // Sorted ordinally so the list reads the same on every call regardless of record
            // order.
            result.Entitlements = union.OrderBy(x => x, StringComparer.Ordinal).ToArray();
            result.Missing = requires.Where(x => !union.Contains(x)).ToArray();
            result.Ok = result.Missing.Length == 0;
            if (result.Ok)
            {
                // the record that supplies the entitlement carries the expiry and email
                var supplying = usable.Where(r => r.Entitlements.Any(e => requires.Contains(e, StringComparer.OrdinalIgnoreCase))).ToList();
                // Falls back to all usable keys when none lists a required entitlement by the same
                // comparison, so DaysLeft and Email always have a source.
                if (supplying.Count == 0) supplying = usable;
                // The soonest-expiring supplier decides the warning: keys granting 2.0 and 0.4
                // days report 0.4.
                result.DaysLeft = supplying.Min(r => r.DaysLeft);
                // Email comes from the most recently validated supplying key.
                result.Email = supplying.OrderByDescending(r => r.LastSuccess).First().Email;
                result.Message = result.NearExpiry
                    ? LicenseMessages.OfflineWarning(result.DaysLeft)
                    : LicenseMessages.LicensedTo(result.Email);
                return result;
            }

            // Denial reason: "no licence", "a licence that doesn't include this", "an unknown benefit"
            // and "your offline period ran out" are all different asks.
            if (usable.Count == 0)
            {
                // With nothing usable, the order picks the most specific reason: a removed
                // activation first, then granted-but-too-old, then never granted.
                if (records.Any(r => r.IsActivationRemoved)) result.Message = LicenseMessages.ActivationRemoved();
                else if (records.Any(r => r.IsGranted)) result.Message = LicenseMessages.GraceExpired();
                else result.Message = LicenseMessages.SubscriptionInactive();
            }
            else if (usable.Any(r => r.Entitlements.Count == 0))
            {
                // A usable key with no entitlements has a benefit id absent from
                // Ids.BenefitEntitlements.
                result.Message = LicenseMessages.UnknownBenefit();
            }
            else
            {
                result.Message = LicenseMessages.MissingEntitlements(result.Missing);
            }
            return result;
        }

        // ------------------------------------------------------------------ registration

        public static RegisterResult Register(string licenseKey)
        {
            var r = new RegisterResult();
            if (string.IsNullOrWhiteSpace(licenseKey)) { r.Message = LicenseMessages.KeyNotRecognised(); return r; }
            // Trimmed before lookup and storage, so pasted whitespace doesn't create a second
            // record for the same key.
            licenseKey = licenseKey.Trim();

            // activate only when this key has no activation yet
            string activationId = LicenseCache.All().FirstOrDefault(rec => rec.Key == licenseKey)?.ActivationId;
            // Reuses a stored activation, so registering again doesn't spend another activation
            // slot.
            if (string.IsNullOrEmpty(activationId))
            {
                // Invariant culture keeps the label date in yyyy-MM-dd whatever the user's locale.
                var date = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                var label = $"{Environment.MachineName} / {Environment.UserName} ({date})";
                var act = LicenseNet.Post(ActivatePath, new Dictionary<string, object>
                {
                    ["key"] = licenseKey,
                    ["organization_id"] = OrganizationId,
                    ["label"] = label,
                });
                r.HttpStatus = act.Status;
                if (act.Outcome == NetOutcome.Ok)
                {
                    // A successful activation without an id leaves activationId null, and validate
                    // is then sent with no activation.
                    activationId = act.GetString("id");
                }
                else if (act.Outcome == NetOutcome.Denied)
                {
                    // a denial: activation limit reached, unknown key, or refused for another reason
                    var detail = (act.GetString("detail") ?? act.Raw ?? "").ToLowerInvariant();
                    // Matched as lowercased text in the detail, or the raw body when detail is
                    // absent.
                    if (detail.Contains("activation") || detail.Contains("limit"))
                        r.Message = LicenseMessages.DeviceLimit(ActivationLimitHint(act));
                    else if (act.Status == 404)
                        r.Message = LicenseMessages.KeyNotRecognised();
                    else
                        r.Message = LicenseMessages.ActivationRefused();
                    // A denied activation returns without touching the cache.
                    return r;
                }
                else
                {
                    // anything else is a reachability/cert failure on *this* request, not a verdict on the key
                    r.Message = LicenseMessages.ForOutcome(act);
                    r.Diagnosis = act.Outcome.ToString();
                    // Transport failures never change the cache, so an existing record keeps its
                    // offline grace.
                    return r;
                }
            }

            var val = LicenseNet.Post(ValidatePath, new Dictionary<string, object>
            {
                ["key"] = licenseKey,
                ["organization_id"] = OrganizationId,
                ["activation_id"] = string.IsNullOrEmpty(activationId) ? null : activationId,
            });
            r.HttpStatus = val.Status;
            // Diagnosis is overwritten here, so it reflects validate, not activate.
            r.Diagnosis = val.Outcome.ToString();
            switch (val.Outcome)
            {
                case NetOutcome.Ok:
                    var rec = BuildRecord(licenseKey, activationId, val);
                    LicenseCache.Upsert(rec);
                    // An Ok response is stored even when not granted; Check then reports the key
                    // as inactive rather than missing.
                    r.Ok = rec.IsGranted;
                    r.Message = rec.IsGranted
                        ? LicenseMessages.Registered(rec.Email)
                        : LicenseMessages.SubscriptionInactive(); // valid key, but not granted — don't claim registration
                    break;
                case NetOutcome.Denied:
                    // 404 with an activation id means the activation, not the key, is gone.
                    if (val.Status == 404 && !string.IsNullOrEmpty(activationId))
                    {
                        // 404 with an activation id present does not mean the key is bad: the activation
                        // is gone. Forget the dead id and re-activate on the next check; the key is kept.
                        LicenseCache.ClearActivation(licenseKey);
                        r.Message = LicenseMessages.ActivationRemoved();
                        break;
                    }
                    // Any other denial deletes the record, ending offline grace at once.
                    LicenseCache.Remove(licenseKey); // a real denial is a stop: don't coast on stale data
                    r.Message = val.Status == 404
                        ? LicenseMessages.KeyNotRecognised()
                        : LicenseMessages.SubscriptionInactive();
                    break;
                // Network or certificate failures leave the stored record untouched.
                default:
                    r.Message = LicenseMessages.ForOutcome(val);
                    break;
            }
            return r;
        }

        /// <summary>The activation limit from the response's <c>limit_activations</c> field, when positive.</summary>
        private static int? ActivationLimitHint(NetResponse res)
        {
            // Zero, negative or non-numeric values give null, so the message omits a number.
            return int.TryParse(res.GetString("limit_activations"), out var limit) && limit > 0 ? limit : null;
        }

        /// <summary>Build a cache record from a validate response: mapped entitlements, expiry, benefit and email.</summary>
        private static LicenseRecord BuildRecord(string key, string activationId, NetResponse val)
        {
            var benefitId = val.GetString("benefit_id") ?? "";
            // Unknown or missing benefit ids map to no entitlements; the record stays so the
            // dialog can say so.
            var ents = Ids.BenefitEntitlements.TryGetValue(benefitId, out var e)
                ? new List<string>(e) : new List<string>();
            string email = null;
            // Prefers customer.email and falls back to a top-level customer_email field.
            if (val.HasBody && val.Body.TryGetProperty("customer", out var cust) &&
                cust.ValueKind == System.Text.Json.JsonValueKind.Object && cust.TryGetProperty("email", out var ce))
                email = ce.GetString();
            email ??= val.GetString("customer_email");
            return new LicenseRecord
            {
                Key = key,
                ActivationId = activationId,
                LastSuccess = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Status = val.GetString("status") ?? "",
                BenefitId = benefitId,
                Entitlements = ents,
                Email = email,
                ExpiresAt = val.GetString("expires_at"),
            };
        }

        // ------------------------------------------------------------------ silent refresh

        /// <summary>
        /// One detached task re-validating every stale granted record, coalesced within the process.
        /// <paramref name="onRecovered"/> (optional) fires once if at least one key became usable again —
        /// the gate uses it to re-solve open documents. The ping is advisory: the next solve re-reads the
        /// cache itself.
        ///
        /// <paramref name="minIntervalMinutes"/> throttles the KICK, not the work: the gate pings on every GH solve,
        /// and without this every solve after the fresh window elapses would start another refresh. Suppressed
        /// kicks cost nothing — if anything is STILL stale when the interval passes, the next solve kicks again.
        /// 0 = every call.
        /// </summary>
        public static void RefreshIfStale(Action onRecovered = null, double minIntervalMinutes = 0)
        {
            if (minIntervalMinutes > 0)
            {
                // _lastKickTicks of 0 means no kick yet in this process, so the first call always
                // proceeds.
                var last = Interlocked.Read(ref _lastKickTicks);
                if (last != 0 && DateTime.UtcNow.Ticks - last < TimeSpan.FromMinutes(minIntervalMinutes).Ticks)
                    return;
            }
            var all = LicenseCache.All();
            // Only granted keys with an activation are refreshed; removed activations wait for the
            // user to register again.
            var stale = all.Where(r => !r.IsFresh && r.IsGranted && !string.IsNullOrEmpty(r.ActivationId))
                           .Select(r => r.Key).ToList();
            if (stale.Count == 0) return;
            // Snapshot taken before the network calls, so "recovered" means newly usable, not
            // merely revalidated.
            var wasUsable = new HashSet<string>(all.Where(r => r.IsUsable).Select(r => r.Key));
            // Only one refresh task runs per process; concurrent callers return at once.
            if (Interlocked.Exchange(ref _refreshing, 1) == 1) return;
            // Stamped only when a task actually starts, so skipped calls don't push the throttle
            // forward.
            Interlocked.Exchange(ref _lastKickTicks, DateTime.UtcNow.Ticks);
            Task.Run(() =>
            {
                bool recovered = false;
                try
                {
                    foreach (var key in stale)
                    {
                        // Re-read per key: the user may have removed it while earlier requests
                        // were in flight.
                        var cur = LicenseCache.All().FirstOrDefault(r => r.Key == key);
                        if (cur == null) continue;
                        var res = LicenseNet.Post(ValidatePath, new Dictionary<string, object>
                        {
                            ["key"] = key,
                            ["organization_id"] = OrganizationId,
                            ["activation_id"] = string.IsNullOrEmpty(cur.ActivationId) ? null : cur.ActivationId,
                        });
                        if (res.Outcome == NetOutcome.Ok)
                        {
                            var rec = BuildRecord(key, cur.ActivationId, res);
                            LicenseCache.Upsert(rec);
                            if (rec.IsUsable && !wasUsable.Contains(key)) recovered = true;
                        }
                        else if (res.Outcome == NetOutcome.Denied && res.Status == 404 &&
                                 !string.IsNullOrEmpty(cur.ActivationId))
                        {
                            // see Register(): 404 + activation id = the activation is gone, the key may be fine.
                            LicenseCache.ClearActivation(key);
                        }
                        else if (res.Outcome == NetOutcome.Denied) LicenseCache.Remove(key);
                    }
                }
                catch { }
                finally { Interlocked.Exchange(ref _refreshing, 0); }
                if (recovered && onRecovered != null)
                {
                    // Runs on the pool thread; the callback must marshal to the UI itself.
                    try { onRecovered(); } catch { }
                }
            });
        }

        // ------------------------------------------------------------------ Status dialog + maintenance (foreground)

        /// <summary>Plain-text summary for the registration dialog: one line per stored key, days left per key.</summary>
        public static string Status()
        {
            var all = LicenseCache.All();
            if (all.Count == 0) return LicenseMessages.NoLicense();
            var lines = new StringBuilder();
            foreach (var r in all.OrderByDescending(x => x.LastSuccess))
            {
                // Only the last 6 characters are ever shown; shorter keys are shown whole.
                var masked = r.Key.Length > 6 ? r.Key.Substring(r.Key.Length - 6) : r.Key;
                var ents = r.Entitlements.Count > 0 ? string.Join(", ", r.Entitlements) : "not recognized by this version";
                if (r.IsActivationRemoved)
                    lines.AppendLine($"…{masked}  not registered on this computer  —  flip Register to True to register again");
                else if (!r.IsGranted)
                    lines.AppendLine($"…{masked}  inactive  ({ents})");
                else if (r.IsUsable)
                    lines.AppendLine($"…{masked}  {ents}  —  {Math.Max(0, r.DaysLeft).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} day(s) of offline use left");
                else
                    lines.AppendLine($"…{masked}  expired offline period  ({ents})");
            }
            if (all.Any(r => r.Email != null))
                lines.AppendLine(LicenseMessages.LicensedTo(all.First(r => r.Email != null).Email));
            if (LicenseCache.WriteFailed)
                lines.AppendLine("Note: the license file couldn't be saved, so this will be forgotten when Rhino closes.");
            lines.AppendLine();
            lines.AppendLine("Manage your subscription or find your key: https://polar.sh/synofen/portal");
            return lines.ToString().TrimEnd();
        }

        /// <summary>True when any key record is stored.</summary>
        public static bool HasStoredKey => LicenseCache.All().Count > 0;

        /// <summary>Forget stored records — one key by value, or all of them with null.</summary>
        public static void Clear(string key = null)
        {
            LicenseCache.Remove(key);
        }

        /// <summary>A transport-reachability breakdown for the dialog's Diagnose button.</summary>
        public static string Diagnose()
        {
            return LicenseNet.Diagnose();
        }
    }
}
