/*
 * Defines two data holders. UpdateInfo carries update fields under snake_case property names, with
 * separate URL and hash pairs for generic, zip and exe downloads. LicenseCheckResult records a
 * license check as success, offline or error.
 */
namespace AutocadPlugin.Support
{
    /// <summary>
    /// Сведения о доступном обновлении.
    /// </summary>
    internal sealed class UpdateInfo
    {
        public string status { get; set; }
        public string current_version { get; set; }
        public string latest_version { get; set; }
        public bool update_available { get; set; }
        public bool required { get; set; }
        public string download_url { get; set; }
        public string sha256 { get; set; }
        public string zip_download_url { get; set; }
        public string zip_sha256 { get; set; }
        public string exe_download_url { get; set; }
        public string exe_sha256 { get; set; }
        public string notes { get; set; }
    }

    /// <summary>
    /// Результат проверки лицензии.
    /// </summary>
    internal sealed class LicenseCheckResult
    {
        /// <summary>
        /// The setters are private, so outside code gets a populated result only through the three
        /// factories below.
        /// </summary>
        public bool IsOk { get; private set; }
        public bool IsOffline { get; private set; }
        public string Error { get; private set; }
        public LicenseCheckResponse Response { get; private set; }

        /// <summary>
        /// Only the success factory sets IsOk and Response. Offline sets IsOffline and Error, and a
        /// plain error sets only Error, so IsOk and IsOffline are never both true.
        /// </summary>
        public static LicenseCheckResult FromResponse(LicenseCheckResponse response)
        {
            return new LicenseCheckResult { IsOk = true, Response = response };
        }

        public static LicenseCheckResult FromOffline(string error)
        {
            return new LicenseCheckResult { IsOffline = true, Error = error };
        }

        /// <summary>
        /// Unlike FromOffline, this leaves IsOffline false, which is how callers can tell a
        /// rejection from a connection failure.
        /// </summary>
        public static LicenseCheckResult FromError(string error)
        {
            return new LicenseCheckResult { Error = error };
        }
    }
}
