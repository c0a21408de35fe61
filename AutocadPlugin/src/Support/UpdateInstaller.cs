/*
 * Offers an update described by server metadata. A dialog shows the version and notes and lets the
 * user choose a ZIP or an EXE, and a save dialog picks the target file. The chosen file is then
 * fetched and kept only if its SHA-256 matches the hash in the metadata. The link may be relative
 * to the configured download root or absolute, but it must keep the root's scheme, host and port.
 * Results and errors reach the user through message boxes rather than exceptions. TryUpdate
 * returns false only when no update is given, and it sets downloaded only after a verified file is
 * in place.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace AutocadPlugin.Support
{
    internal static class UpdateInstaller
    {
        /// <summary>
        /// None stands for a cancelled or closed choice dialog.
        /// </summary>
        private enum DownloadChoice
        {
            None,
            Zip,
            Exe
        }

        /// <summary>
        /// Suggested names in the save dialog; the user may change them.
        /// </summary>
        private const string ZipFileName = "SolreDor.bundle.zip",
        ExeFileName = "SolreDorSetup.exe";

        /// <summary>
        /// Steps run in a fixed order: choice, descriptor, destination, download. The descriptor is
        /// checked before the save dialog, so a missing link or hash is reported without first
        /// asking for a path.
        /// </summary>
        public static bool TryUpdate(UpdateInfo update, string downloadRoot, out bool downloaded)
        {
            downloaded = false;
            if (update == null) return false;

            var choice = PromptChoice(BuildPrompt(update));
            if (choice == DownloadChoice.None) return true;

            try
            {
                var descriptor = choice == DownloadChoice.Zip ? GetZipInfo(update) : GetExeInfo(update);
                // GetZipInfo and GetExeInfo return null when the link or hash is missing or
                // malformed. The throw lands in the catch below, which shows it as a warning.
                if (descriptor == null || string.IsNullOrWhiteSpace(descriptor.DownloadUrl))
                    throw new InvalidDataException("Сервер не вернул ссылку или контрольную сумму выбранного файла.");

                var suggestedFileName = ChooseDestination(choice);
                if (string.IsNullOrWhiteSpace(suggestedFileName))
                    return true;

                var destination = Download(
                    ResolveUrl(downloadRoot, descriptor.DownloadUrl),
                    suggestedFileName,
                    descriptor.Sha256);
                var message = choice == DownloadChoice.Zip
                    ? "Распакуйте ZIP в нужную папку и загрузите RoadHost.dll через NETLOAD."
                    : "Закройте AutoCAD и запустите скачанный EXE-файл.";
                MessageBox.Show(
                    "Файл обновления сохранен:\n" + destination + "\n\n" + message,
                    "Обновление SolreDor",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                downloaded = true;
                return true;
            }
            catch (Exception exception)
            {
                // Any failure, including a hash mismatch or a link to another host, is shown and
                // swallowed, and downloaded stays false.
                MessageBox.Show(
                    "Не удалось скачать обновление SolreDor:\n" + exception.Message,
                    "Обновление SolreDor",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return true;
            }
        }

        /// <summary>
        /// Modal choice dialog. The ZIP and EXE buttons store the choice in form.Tag and close with
        /// OK, while the cancel button, Escape or closing the window give Cancel.
        /// </summary>
        private static DownloadChoice PromptChoice(string prompt)
        {
            using (var form = new Form())
            using (var body = new TextBox())
            using (var zip = new Button())
            using (var exe = new Button())
            using (var cancel = new Button())
            {
                form.Text = "Обновление SolreDor";
                form.StartPosition = FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.ShowInTaskbar = false;
                form.ClientSize = new System.Drawing.Size(560, 360);

                body.Location = new System.Drawing.Point(12, 12);
                body.Size = new System.Drawing.Size(536, 280);
                body.Multiline = true;
                body.ReadOnly = true;
                body.ScrollBars = ScrollBars.Vertical;
                body.BorderStyle = BorderStyle.FixedSingle;
                body.Text = prompt;

                zip.Location = new System.Drawing.Point(12, 308);
                zip.Size = new System.Drawing.Size(150, 32);
                zip.Text = "Скачать ZIP";
                zip.Click += delegate { form.Tag = DownloadChoice.Zip; form.DialogResult = DialogResult.OK; };

                exe.Location = new System.Drawing.Point(172, 308);
                exe.Size = new System.Drawing.Size(150, 32);
                exe.Text = "Скачать EXE";
                exe.Click += delegate { form.Tag = DownloadChoice.Exe; form.DialogResult = DialogResult.OK; };

                cancel.Location = new System.Drawing.Point(428, 308);
                cancel.Size = new System.Drawing.Size(120, 32);
                cancel.Text = "Отмена";
                cancel.DialogResult = DialogResult.Cancel;
                form.CancelButton = cancel;

                form.Controls.AddRange(new Control[] { body, zip, exe, cancel });
                // The && is evaluated before ?:, so the result is None unless the dialog closed
                // with OK and the tag holds a choice.
                return form.ShowDialog() == DialogResult.OK &&
                    form.Tag is DownloadChoice
                    ? (DownloadChoice)form.Tag
                    : DownloadChoice.None;
            }
        }

        /// <summary>
        /// Returns the chosen full path, or null on cancel. The filter, default extension and
        /// suggested name follow the choice.
        /// </summary>
        private static string ChooseDestination(DownloadChoice choice)
        {
            using (var dialog = new SaveFileDialog())
            {
                var isZip = choice == DownloadChoice.Zip;
                dialog.Title = "Куда сохранить обновление SolreDor";
                dialog.Filter = isZip
                    ? "Архив SolreDor (*.zip)|*.zip"
                    : "Установщик SolreDor (*.exe)|*.exe";
                dialog.DefaultExt = isZip
                    ? "zip"
                    : "exe";
                dialog.AddExtension = true;
                dialog.OverwritePrompt = true;
                dialog.FileName = isZip
                    ? ZipFileName
                    : ExeFileName;
                dialog.InitialDirectory = GetDefaultDownloadFolder();

                return dialog.ShowDialog() == DialogResult.OK
                    ? dialog.FileName
                    : null;
            }
        }

        /// <summary>
        /// Uses the Downloads folder under the user profile when it exists, otherwise the Documents
        /// folder.
        /// </summary>
        private static string GetDefaultDownloadFolder()
        {
            var downloads = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads");
            return Directory.Exists(downloads)
                ? downloads
                : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        /// <summary>
        /// Builds the dialog text. A blank version is left out along with its leading space, and
        /// blank notes are replaced by a fixed sentence. The required flag changes only the first
        /// sentence.
        /// </summary>
        private static string BuildPrompt(UpdateInfo update)
        {
            var version = string.IsNullOrWhiteSpace(update.latest_version)
                ? ""
                : " " + update.latest_version.Trim();
            var notes = string.IsNullOrWhiteSpace(update.notes)
                ? "Описание изменений не указано."
                : update.notes.Trim();
            return
                (update.required
                    ? "Доступна обязательная новая версия SolreDor" + version + "."
                    : "Доступна новая версия SolreDor" + version + ".") +
                "\n\nЧто нового:\n" + notes +
                "\n\nВыберите ZIP для ручной распаковки или EXE для установки.";
        }

        /// <summary>
        /// Prefers the dedicated ZIP link and hash. If either is unusable, it falls back to
        /// download_url and sha256, but only when that link looks like a ZIP and that hash is well
        /// formed; otherwise it returns null.
        /// </summary>
        private static DownloadInfo GetZipInfo(UpdateInfo update)
        {
            var zipUrl = update.zip_download_url;
            var zipSha = update.zip_sha256;
            if (!string.IsNullOrWhiteSpace(zipUrl) && IsSha256(zipSha))
                return new DownloadInfo(zipUrl, zipSha);

            var legacyUrl = update.download_url ?? "";
            var legacySha = update.sha256 ?? "";
            if (!IsZipUrl(legacyUrl) || !IsSha256(legacySha))
                return null;

            return new DownloadInfo(legacyUrl, legacySha);
        }

        /// <summary>
        /// The EXE has no fallback: both its link and a well-formed hash are required.
        /// </summary>
        private static DownloadInfo GetExeInfo(UpdateInfo update)
        {
            if (string.IsNullOrWhiteSpace(update.exe_download_url) || !IsSha256(update.exe_sha256))
                return null;
            return new DownloadInfo(update.exe_download_url, update.exe_sha256);
        }

        /// <summary>
        /// For an absolute link only its path is tested, so a query string does not hide the
        /// ending; a relative link is tested as written. A path ending in ".zip" or in a "/zip"
        /// segment counts, in any case.
        /// </summary>
        private static bool IsZipUrl(string downloadUrl)
        {
            if (string.IsNullOrWhiteSpace(downloadUrl)) return false;
            var candidate = downloadUrl;
            Uri parsed;
            if (Uri.TryCreate(downloadUrl, UriKind.Absolute, out parsed))
                candidate = parsed.LocalPath;
            return candidate.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ||
                candidate.EndsWith("/zip", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resolves the server link against the configured root and rejects any result whose
        /// scheme, host or port differs from the root's.
        /// </summary>
        private static Uri ResolveUrl(string configuredRoot, string candidate)
        {
            // The root gets exactly one trailing slash so it acts as a directory base. Without it,
            // resolution would replace the root's last segment, e.g. a root path "/api" with
            // "files/a.zip" would give "/files/a.zip" instead of "/api/files/a.zip". Leading
            // slashes are trimmed from a relative link for the same reason.
            var root = new Uri((configuredRoot ?? "https://solredor.example").TrimEnd('/') + "/");
            if (Uri.IsWellFormedUriString(candidate, UriKind.Absolute))
            {
                var absolute = new Uri(candidate, UriKind.Absolute);
                if (!IsSameOrigin(root, absolute))
                    throw new InvalidOperationException("Ссылка обновления должна вести на сервер SolreDor.");
                return absolute;
            }

            // A link that is absolute but not well-formed comes out of the combine as itself, so the
            // result is held to the same origin.
            var resolved = new Uri(root, (candidate ?? "").TrimStart('/'));
            if (!IsSameOrigin(root, resolved))
                throw new InvalidOperationException("Ссылка обновления должна вести на сервер SolreDor.");
            return resolved;
        }

        /// <summary>
        /// Downloads into a sibling ".download" file, checks its hash, and only then replaces the
        /// destination. The finally block removes the partial file on every path; after a
        /// successful move there is nothing left there to delete.
        /// </summary>
        private static string Download(Uri source, string destination, string expectedSha)
        {
            // Rejects a malformed expected hash before any network or file work.
            if (!IsSha256(expectedSha))
                throw new InvalidDataException("Сервер не вернул корректный SHA-256 файла.");

            var directory = Path.GetDirectoryName(destination);
            // A root path or a bare file name has no usable directory part and is refused.
            if (string.IsNullOrWhiteSpace(directory))
                throw new InvalidOperationException("Не удалось определить папку для сохранения файла.");
            Directory.CreateDirectory(directory);

            var partial = destination + ".download";
            // Removes a partial file left by an earlier attempt before writing a new one.
            TryDelete(partial);
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(source);
                request.Method = "GET";
                // Both timeouts are 60 seconds, given in milliseconds. Timeout covers getting the
                // response, and ReadWriteTimeout covers each read from the stream.
                request.Timeout = 60000;
                request.ReadWriteTimeout = 60000;

                using (var response = (HttpWebResponse)request.GetResponse())
                using (var input = response.GetResponseStream())
                {
                    if (input == null)
                        throw new IOException("Сервер не вернул файл обновления.");
                    using (var output = File.Create(partial))
                        input.CopyTo(output);
                }

                // The computed hash is uppercase hex and the expected one may be in either case,
                // hence the trimmed, case-insensitive comparison.
                if (!string.Equals(ComputeSha256(partial), expectedSha.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("SHA-256 скачанного файла не совпадает с сервером.");

                // File.Move does not overwrite, so an existing file, which the user already agreed
                // to overwrite in the save dialog, is deleted first.
                if (File.Exists(destination))
                    File.Delete(destination);
                File.Move(partial, destination);
                return destination;
            }
            finally
            {
                TryDelete(partial);
            }
        }

        /// <summary>
        /// BitConverter writes bytes as uppercase pairs joined by dashes, e.g. 0xAB,0x01 gives
        /// "AB-01". Removing the dashes yields 64 hex characters for the 32-byte hash.
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (var input = File.OpenRead(path))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
        }

        /// <summary>
        /// Accepts exactly 64 hex digits after trimming, in either case; null or blank gives false.
        /// </summary>
        private static bool IsSha256(string value)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                Regex.IsMatch(value.Trim(), "^[A-Fa-f0-9]{64}$");
        }

        /// <summary>
        /// Path, query and user info are ignored. Uri reports the scheme's default port when none
        /// is written, so an explicit default port still matches.
        /// </summary>
        private static bool IsSameOrigin(Uri expected, Uri actual)
        {
            return string.Equals(expected.Scheme, actual.Scheme, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(expected.Host, actual.Host, StringComparison.OrdinalIgnoreCase) &&
                expected.Port == actual.Port;
        }

        /// <summary>
        /// Delete errors are ignored, so a failed delete inside the finally block does not replace
        /// the exception already being reported.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Link and hash of the chosen file. Nulls become empty strings, so callers only test for
        /// blank values.
        /// </summary>
        private sealed class DownloadInfo
        {
            public DownloadInfo(string downloadUrl, string sha256)
            {
                DownloadUrl = downloadUrl ?? "";
                Sha256 = sha256 ?? "";
            }

            public string DownloadUrl { get; private set; }
            public string Sha256 { get; private set; }
        }
    }
}
