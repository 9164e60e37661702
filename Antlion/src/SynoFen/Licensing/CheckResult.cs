using System;

namespace SynoFen.Licensing
{
    /// <summary>The answer to "may this run": entitlements held, those missing, and the message to show.</summary>
    internal sealed class CheckResult
    {
        /// <summary>
        /// Ok is true only when every required entitlement is in the union of usable keys.
        /// </summary>
        public bool Ok;
        /// <summary>
        /// Only set when Ok; it is the smallest DaysLeft among the keys supplying the requirement.
        /// </summary>
        public double DaysLeft;
        public string Email;

        /// <summary>Allowed, but a day or less of offline use remains.</summary>
        public bool NearExpiry => Ok && DaysLeft <= 1.0;

        public string Message = "";
        public string[] Entitlements = Array.Empty<string>();
        /// <summary>
        /// Holds the required names the usable keys don't cover; with no keys at all it is the
        /// whole requirement list.
        /// </summary>
        public string[] Missing = Array.Empty<string>();
    }

    /// <summary>The outcome of registering one key.</summary>
    internal sealed class RegisterResult
    {
        public bool Ok;
        public int HttpStatus;
        public string Message = "";
        public string Diagnosis = "";
    }
}
