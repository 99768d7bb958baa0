/*
 * Downloads an update installer to a temp folder while showing progress, checks it, and hands its
 * path back through InstallerPath and DialogResult. Loaded starts the download. The Cancel button
 * and closing the window both cancel the same token source, and the _Completed and _Closed flags
 * decide how OnLoaded ends and whether closing is vetoed for mandatory updates. Bytes go to a
 * ".download" side file and are hashed as they arrive. The file is renamed to its final name only
 * after the size, SHA-256 and publisher checks pass.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    public partial class UpdateDownloadDialog
    {
        /// <summary>
        /// Serves as both the FileStream buffer size and the read chunk size.
        /// </summary>
        private const int BufferSize = 128 * 1024;

        private readonly VersionCheckInfo _UpdateInfo;
        private readonly CancellationTokenSource _Cancellation = new CancellationTokenSource();
        /// <summary>
        /// Set once the download has succeeded or failed; it lets a mandatory dialog close and
        /// stops OnClosed from cancelling.
        /// </summary>
        private bool _Completed;
        /// <summary>
        /// Set in OnClosed so that a cancellation caused by closing the window does not try to set
        /// DialogResult or call Close again.
        /// </summary>
        private bool _Closed;

        internal UpdateDownloadDialog(System.Windows.Window owner, VersionCheckInfo updateInfo)
            : base(null)
        {
            InitializeComponent();
            if (owner != null)
                Owner = owner;

            _UpdateInfo = updateInfo ?? throw new ArgumentNullException(nameof(updateInfo));
            HeaderText.Text = string.Format(Tr.T("Upd_DownloadHeader"), _UpdateInfo.UpdateVersion);
            StatusText.Text = Tr.T("Upd_DownloadStatusStarting");
            // A mandatory update hides Cancel and vetoes closing until _Completed is true.
            if (_UpdateInfo.IsMandatoryUpdate)
            {
                CancelButton.Visibility = Visibility.Collapsed;
                Closing += OnClosing;
            }

            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        public string? InstallerPath { get; private set; }

        /// <summary>
        /// This async void handler catches every exception itself. _Completed is set before Close
        /// so that a mandatory dialog's OnClosing lets it close.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                InstallerPath = await _DownloadInstaller(_Cancellation.Token);
                _Completed = true;
                DialogResult = true;
                Close();
            }
            catch (OperationCanceledException)
            {
                // The token was tripped by OnClosed after the window had already closed. Otherwise
                // the Cancel button caused it, and the dialog closes with false.
                if (_Closed)
                    return;
                DialogResult = false;
                Close();
            }
            catch (Exception ex)
            {
                // Set before Close so that the mandatory-update veto in OnClosing does not keep
                // the dialog open after the error.
                _Completed = true;
                TaskDialog.ShowMessage(this,
                    string.Format(Tr.T("Upd_DownloadFailedBody"), ex.Message),
                    Tr.T("Upd_DownloadFailedTitle"),
                    TaskDialogCommonButtons.OK,
                    TaskDialogIcon.Error);
                DialogResult = false;
                Close();
            }
        }

        /// <summary>
        /// The download only stops when the token trips inside _DownloadInstaller, which surfaces
        /// as OperationCanceledException in OnLoaded. Disabling the button prevents repeated clicks
        /// meanwhile.
        /// </summary>
        private void OnCancel_Click(object sender, RoutedEventArgs e)
        {
            CancelButton.IsEnabled = false;
            StatusText.Text = Tr.T("Upd_DownloadStatusCancelling");
            _Cancellation.Cancel();
        }

        private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_UpdateInfo.IsMandatoryUpdate && !_Completed)
                e.Cancel = true;
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            _Closed = true;
            if (!_Completed)
                _Cancellation.Cancel();
            _Cancellation.Dispose();
        }

        private async Task<string> _DownloadInstaller(CancellationToken cancellationToken)
        {
            // The URL must be absolute and accepted by UpdateSecurity.IsAllowedUpdateUri.
            // Otherwise the exception reaches OnLoaded's general handler and is shown as a
            // failure.
            if (!Uri.TryCreate(_UpdateInfo.UpdateUrl, UriKind.Absolute, out Uri? uri)
                || !UpdateSecurity.IsAllowedUpdateUri(uri!))
            {
                throw new InvalidOperationException(Tr.T("Upd_DownloadInvalidUrl"));
            }

            string downloadDirectory = Path.Combine(Path.GetTempPath(), "TELVIBEX_Update");
            Directory.CreateDirectory(downloadDirectory);
            string targetFile = Path.Combine(downloadDirectory, _GetInstallerFileName(uri!));
            // Writing to a side file means a partial or rejected download never sits at
            // targetFile. A leftover side file from an earlier attempt is removed first.
            string tempFile = targetFile + ".download";
            if (File.Exists(tempFile))
                File.Delete(tempFile);

            using HttpClient httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            // The timeout is infinite, so only the cancellation token ends a stalled download. The
            // no-cache headers work together with the cache-buster query added below.
            httpClient.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true,
                MaxAge = TimeSpan.Zero
            };
            httpClient.DefaultRequestHeaders.Pragma.ParseAdd("no-cache");
            Uri downloadUri = _BuildUncachedInstallerUri(uri!);

            using HttpResponseMessage response = await httpClient.GetAsync(
                downloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A non-success status throws here and is reported as a download failure.
            response.EnsureSuccessStatusCode();

            // The size comes from Content-Length, falling back to the update info. If the result
            // is 0 or less, the size check is skipped and progress is indeterminate.
            long expectedSize = response.Content.Headers.ContentLength ?? _UpdateInfo.InstallerSizeBytes;
            string expectedHash = UpdateSecurity.NormalizeSha256(_UpdateInfo.InstallerSha256);
            // An empty expected hash is rejected before any body bytes are read.
            if (string.IsNullOrEmpty(expectedHash))
                throw new InvalidDataException(Tr.T("Upd_DownloadHashMismatch"));
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long downloaded = 0;

            await using (Stream input = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (FileStream output = new FileStream(
                tempFile, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
            {
                byte[] buffer = new byte[BufferSize];
                Stopwatch lastUiUpdate = Stopwatch.StartNew();
                _UpdateProgress(0, expectedSize);

                while (true)
                {
                    int read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                    if (read == 0)
                        break;

                    // Each chunk is written and then hashed, so the hash covers exactly the bytes
                    // on disk.
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    hash.AppendData(buffer, 0, read);
                    downloaded += read;

                    // The UI is refreshed at most about every 100 ms. The call after the loop
                    // shows the exact final count.
                    if (lastUiUpdate.ElapsedMilliseconds >= 100)
                    {
                        _UpdateProgress(downloaded, expectedSize);
                        lastUiUpdate.Restart();
                    }
                }

                await output.FlushAsync(cancellationToken);
            }
            _UpdateProgress(downloaded, expectedSize);

            // For example, an expected 10485760 bytes against 10485000 received throws with both
            // sizes formatted.
            if (expectedSize > 0 && downloaded != expectedSize)
            {
                throw new InvalidDataException(string.Format(
                    Tr.T("Upd_DownloadSizeMismatch"),
                    _FormatBytes(downloaded),
                    _FormatBytes(expectedSize)));
            }

            StatusText.Text = Tr.T("Upd_DownloadStatusVerifying");
            // Convert.ToHexString yields uppercase hex, so the comparison ignores case.
            string actualHash = Convert.ToHexString(hash.GetHashAndReset());
            if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(Tr.T("Upd_DownloadHashMismatch"));

            // The publisher check runs on the finished side file. This failure, like an empty
            // hash, reuses the hash-mismatch text.
            if (!UpdateSecurity.HasSameVerifiedPublisherAsCurrentProcess(tempFile))
            {
                throw new InvalidDataException(Tr.T("Upd_DownloadHashMismatch"));
            }

            // Any earlier installer of the same name is replaced.
            if (File.Exists(targetFile))
                File.Delete(targetFile);
            File.Move(tempFile, targetFile);

            StatusText.Text = Tr.T("Upd_DownloadStatusReady");
            return targetFile;
        }

        /// <summary>
        /// Keeps the URL's own name if it ends in .exe, e.g. "/files/setup.exe" gives "setup.exe".
        /// Otherwise it builds a name from the filtered version, so "2.1.0 beta" becomes
        /// "SOLROVIA_Setup_2.1.0beta.exe".
        /// </summary>
        private string _GetInstallerFileName(Uri uri)
        {
            string fileName = Path.GetFileName(uri.LocalPath);
            if (string.IsNullOrWhiteSpace(fileName) ||
                !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                string version = new string((_UpdateInfo.UpdateVersion ?? "update")
                    .Where(ch => char.IsLetterOrDigit(ch) || ch == '.' || ch == '_' || ch == '-')
                    .ToArray());
                if (string.IsNullOrWhiteSpace(version))
                    version = "update";
                fileName = "SOLROVIA_Setup_" + version + ".exe";
            }

            // Any character the file system rejects, including ones from the URL name, becomes
            // '_'.
            foreach (char invalid in Path.GetInvalidFileNameChars())
                fileName = fileName.Replace(invalid, '_');
            return fileName;
        }

        /// <summary>
        /// The token is the first 16 characters of the normalized hash, falling back to the version
        /// and then the current UTC ticks. The same installer therefore keeps the same URL. The
        /// token is appended to any existing query, e.g. "a=1" becomes
        /// "a=1&amp;telvibex_cache=&lt;token&gt;".
        /// </summary>
        private Uri _BuildUncachedInstallerUri(Uri uri)
        {
            string expectedHash = UpdateSecurity.NormalizeSha256(_UpdateInfo.InstallerSha256);
            string token = !string.IsNullOrEmpty(expectedHash)
                ? expectedHash.Substring(0, Math.Min(16, expectedHash.Length))
                : _UpdateInfo.UpdateVersion;
            if (string.IsNullOrWhiteSpace(token))
                token = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);

            UriBuilder builder = new UriBuilder(uri);
            string existingQuery = builder.Query.TrimStart('?');
            string cacheBusterQuery = "telvibex_cache=" + Uri.EscapeDataString(token);
            builder.Query = string.IsNullOrEmpty(existingQuery)
                ? cacheBusterQuery
                : existingQuery + "&" + cacheBusterQuery;
            return builder.Uri;
        }

        /// <summary>
        /// A positive total gives a percentage capped at 100, since received bytes can exceed the
        /// header size. Without a positive total the bar is indeterminate and only the received
        /// bytes are shown.
        /// </summary>
        private void _UpdateProgress(long downloaded, long? total)
        {
            if (total.HasValue && total.Value > 0)
            {
                DownloadProgress.IsIndeterminate = false;
                DownloadProgress.Value = Math.Min(100, downloaded * 100.0 / total.Value);
                StatusText.Text = string.Format(
                    Tr.T("Upd_DownloadStatusProgress"),
                    _FormatBytes(downloaded),
                    _FormatBytes(total.Value));
            }
            else
            {
                DownloadProgress.IsIndeterminate = true;
                StatusText.Text = string.Format(
                    Tr.T("Upd_DownloadStatusProgressUnknown"),
                    _FormatBytes(downloaded));
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or GB is reached. For example, 1536 gives
        /// "1.5 KB" and 2 TB gives "2048 GB".
        /// </summary>
        private static string _FormatBytes(long bytes)
        {
            string[] units = new[] { "B", "KB", "MB", "GB" };
            double value = bytes;
            int unitIndex = 0;
            while (value >= 1024 && unitIndex < units.Length - 1)
            {
                value /= 1024;
                unitIndex++;
            }
            return string.Format(CultureInfo.CurrentCulture, "{0:0.##} {1}", value, units[unitIndex]);
        }
    }
}
