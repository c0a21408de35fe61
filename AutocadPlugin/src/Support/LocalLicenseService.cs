/*
 * Plain data types for license checks. They are a result built through three factory methods, a
 * record of stored license state with timestamps, counters and hashes, and a payload paired with
 * its signature. None of them holds logic beyond construction.
 */
using System;

namespace AutocadPlugin.Support
{
    internal sealed class LicenseCheckResult2
    {
        public bool IsOk { get; private set; }
        public string Message { get; private set; }
        public int OfflineDaysUsed { get; private set; }
        public bool CanRetryAfterLocalLicense { get; private set; }

        /// <summary>
        /// Failure leaves OfflineDaysUsed at 0 and CanRetryAfterLocalLicense false; only
        /// RetryableFailure sets the retry flag, from its argument.
        /// </summary>
        public static LicenseCheckResult2 Success(int offlineDaysUsed) { return new LicenseCheckResult2 { IsOk = true, OfflineDaysUsed = offlineDaysUsed, Message = "OK" }; }
        public static LicenseCheckResult2 Failure(string message) { return new LicenseCheckResult2 { IsOk = false, Message = message }; }
        public static LicenseCheckResult2 RetryableFailure(string message, bool canRetry) { return new LicenseCheckResult2 { IsOk = false, Message = message, CanRetryAfterLocalLicense = canRetry }; }
    }

    internal sealed class LicenseState
    {
        public DateTime LastOnlineUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public int OfflineDaysUsed { get; set; }
        public string HardwareHash { get; set; }
        public string LicenseHash { get; set; }

        public int LicenseHashVersion { get; set; }
    }

    internal sealed class SignedPayload
    {
        public string Payload { get; set; }
        public string Signature { get; set; }
    }
}
