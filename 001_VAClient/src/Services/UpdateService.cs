using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using Velopack;
using Velopack.Locators;
using Velopack.Logging;

namespace VAClient.Services;

/// <summary>
/// Pilot-triggered, silent updates. The client NEVER fetches
/// on its own; only <see cref="CheckAsync"/> — which the pilot
/// triggers from the menu — queries Velopack. An update is downloaded
/// and staged to apply on the next start — there is no restart
/// prompt.
///
/// Updates ship on Windows only. Every path consults
/// <see cref="OperatingSystem.IsWindows"/> first, since on other
/// platforms Velopack is not used.
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// Shipped feed — Yandex Cloud object storage. Override via
    /// <c>appsettings.json</c> beside the executable
    /// (<c>updateFeedUrl</c>).
    /// </summary>
    public const string DefaultFeedUrl = "https://storage.yandexcloud.net/velravio-releases/vaclient/";

    /// <summary>Surfaced to the pilot when update is requested on a non-Windows host.</summary>
    public const string UnsupportedReason = "updates are delivered on Windows only";

    private readonly string _feedUrl;

    public UpdateService(string? feedUrl = null)
    {
        // A blank or whitespace-only feed from settings counts as unset, so the service always has
        // a usable feed URL.
        _feedUrl = string.IsNullOrWhiteSpace(feedUrl) ? DefaultFeedUrl : feedUrl;
    }

    /// <summary>
    /// The update service with the feed from appsettings.json's
    /// updateFeedUrl when set, otherwise the shipped default.
    /// A missing, unreadable or damaged settings file falls back to
    /// the default.
    /// </summary>
    public static UpdateService Create()
    {
        // The settings file is looked up beside the executable, not in the working directory, so
        // launching from a shortcut or another folder finds the same file.
        string settingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        try
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(settingsPath));
            // Any other JSON type for updateFeedUrl, or a missing key, passes null and so falls
            // back to the default feed. A JSON string that is only whitespace does the same
            // through the constructor.
            return new UpdateService(doc.RootElement.TryGetProperty("updateFeedUrl", out var feedUrl)
                && feedUrl.ValueKind == JsonValueKind.String
                    ? feedUrl.GetString()
                    : null);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only I/O, parse and permission failures fall back to the default. Other exceptions
            // still propagate to the caller.
            return new UpdateService();
        }
    }

    /// <summary>
    /// Hands execution to Velopack before any UI exists. Velopack must
    /// see the entry point's raw arguments so its install/update
    /// handshakes work. Safe to call anywhere: failures are logged,
    /// never thrown — a damaged update directory must not keep the
    /// client from starting.
    /// <para>
    /// On Windows this sets <c>AutoApplyOnStartup</c> so the staged
    /// update applies on the next process run — there is no
    /// restart prompt.
    /// </para>
    /// </summary>
    public static void Bootstrap(string[] args)
    {
        // This guard must stay ahead of the Velopack calls, because Velopack is not used on other
        // platforms.
        if (!OperatingSystem.IsWindows())
        {
            UpdateLog.Write("Skipping Velopack bootstrap: updates are delivered on Windows only.");
            return;
        }
        try
        {
            // This must run before any UI is built. Velopack may act on the install/update
            // handshake arguments here, and needs the unmodified args array to recognise them.
            VelopackApp.Build()
                .SetArgs(args)
                .SetLogger(UpdateLog.Instance)
                .SetAutoApplyOnStartup(true)
                .Run();
        }
        catch (Exception e)
        {
            // The client continues to start even when the update directory is damaged. Only the
            // update path is lost for this run.
            UpdateLog.Write("Velopack bootstrap failed; continuing without updates.", e);
        }
    }

    /// <summary>The feed's version awaiting restart, when staged.</summary>
    public string? StagedVersion { get; private set; }

    /// <summary>How the last check ended (drives the menu's feedback).</summary>
    public UpdateOutcome LastOutcome { get; private set; }

    /// <summary>
    /// Checks the feed and, when newer, downloads and stages it.
    /// Returns without the app ever restarting; the staged version is
    /// applied by Velopack at the next process start.
    /// </summary>
    public async Task<UpdateOutcome> CheckAsync(CancellationToken ct = default)
    {
        // LastOutcome is only written after the run finishes, so while a check is in progress it
        // still holds the previous result.
        LastOutcome = await RunAsync(ct);
        return LastOutcome;
    }

    /// <summary>
    /// Every path returns an outcome instead of throwing, so a menu-triggered check cannot fault
    /// the UI.
    /// </summary>
    private async Task<UpdateOutcome> RunAsync(CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
        {
            UpdateLog.Write("Update check skipped: updates are delivered on Windows only.");
            return UpdateOutcome.NotSupported;
        }
        try
        {
            // A fresh manager is built per check, so a changed install state is picked up on each
            // call.
            var manager = new UpdateManager(_feedUrl);
            if (!manager.IsInstalled)
            {
                // Running from source or from an unpacked publish
                // folder — there is nothing to update into.
                UpdateLog.Write("Not an installed build; update check skipped.");
                return UpdateOutcome.NotInstalled;
            }
            UpdateLog.Write($"Checking {_feedUrl} (installed {manager.CurrentVersion}).");
            // The cancellation token is not passed to the check itself. Cancelling only takes
            // effect during the download.
            UpdateInfo? update = await manager.CheckForUpdatesAsync();
            if (update is null)
            {
                UpdateLog.Write("No newer release.");
                return UpdateOutcome.UpToDate;
            }
            // The version string is taken from the full release being staged, which is what the
            // next start will apply.
            string version = update.TargetFullRelease.Version.ToString();
            UpdateLog.Write($"Downloading {version}.");
            await manager.DownloadUpdatesAsync(update, null, ct);
            // StagedVersion is set only after the download completes. A cancelled or failed
            // download leaves any earlier value untouched.
            StagedVersion = version;
            UpdateLog.Write($"Staged {version}; it will be applied the next time the client starts.");
            return UpdateOutcome.Staged;
        }
        catch (Exception e)
        {
            // Offline, feed or network — the next check retries.
            UpdateLog.Write("Update check failed; staying on the installed version.", e);
            return UpdateOutcome.Failed;
        }
    }

    /// <summary>
    /// Velopack's own diagnostics, bridged into the same update log
    /// <see cref="Write"/> writes.
    /// </summary>
    private sealed class UpdateLog : IVelopackLogger
    {
        /// <summary>
        /// Serialises the size check, delete and append across threads. Velopack's logger and the
        /// service can write at the same time.
        /// </summary>
        private static readonly Lock Gate = new();
        /// <summary>
        /// 131072 bytes. The size is checked before each append, so the file can exceed this by at
        /// most one entry before it is cleared.
        /// </summary>
        private const long MaxBytes = 128 * 1024;

        /// <summary>
        /// SpecialFolderOption.Create makes the roaming application-data folder if it is absent.
        /// The VelraVio subfolder is created at write time.
        /// </summary>
        private static readonly string Path = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            "VelraVio", "update.log");

        public static UpdateLog Instance { get; } = new();

        /// <summary>
        /// Levels below Warning are dropped here. A null message is still logged, with a
        /// placeholder, so the exception is not lost.
        /// </summary>
        public void Log(VelopackLogLevel logLevel, string? message, Exception? exception)
        {
            // Velopack logs at every level; keep warnings and above.
            if (logLevel >= VelopackLogLevel.Warning)
                Write($"velopack/{logLevel}: {message ?? "(no message)"}", exception);
        }

        public static void Write(string message, Exception? exception = null)
        {
            // Best-effort — the log must never be able to take the
            // client down. Past the 128 KiB cap the log is deleted and
            // started afresh.
            var line = new StringBuilder()
                .Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"))
                .Append(" update: ").Append(message);
            // The exception's full ToString, including its stack trace, goes on the same line as
            // the message.
            if (exception is not null) line.Append(" -- ").Append(exception);
            string entry = line.ToString();
            // The trace output gets every entry even when the file write fails.
            Trace.WriteLine(entry);
            using (Gate.EnterScope())
            {
                try
                {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                    // The log is cleared rather than trimmed. After rollover only entries written
                    // since the last reset remain.
                    if (File.Exists(Path) && new FileInfo(Path).Length > MaxBytes) File.Delete(Path);
                    // Lock and permission failures are swallowed below. Any other exception type
                    // would still escape to the caller.
                    File.AppendAllText(Path, entry + Environment.NewLine);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
