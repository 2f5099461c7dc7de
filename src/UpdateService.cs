/*
 * Checks update sources through Velopack's UpdateManager and, on request, downloads the newest
 * release and restarts into it. CheckForUpdatesAsync queries each source in turn and reduces the
 * per-source results to one. It prefers the highest available version, then a not-installed
 * result, then a no-updates result, and finally the last result seen.
 * DownloadUpdatesAndRestartAsync repeats that check, then runs the download, an optional awaited
 * callback and the apply-and-restart against the winning source only. Errors from a source come
 * back as UpdateCheckResult values with a status and a message rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Velopack;

namespace ValraVio
{
    /// <summary>
    /// Outcome of one check or update attempt. The string fields default to empty, so callers need
    /// no null checks. Depending on the status, Message holds the source path, the available
    /// version or the exception text prefixed with the source.
    /// </summary>
    public class UpdateCheckResult
    {
        public UpdateCheckStatus Status { get; set; }
        public string CurrentVersion { get; set; } = "";
        public string AvailableVersion { get; set; } = "";
        public string PackageFileName { get; set; } = "";
        public string UsedSource { get; set; } = "";
        public string Message { get; set; } = "";
    }

    public class UpdateService
    {
        /// <summary>
        /// The primary web source comes first and the UNC-path fallback second; GetUpdateSources
        /// keeps this order.
        /// </summary>
        public const string DefaultUpdateSource = "https://soft.example/aktualizace/sst/";
        public const string DefaultFallbackUpdateSource = @"\\nas.example\AKTUALIZACE\SST";
        /// <summary>
        /// Empty means no channel, so CreateUpdateManager sets ExplicitChannel to null.
        /// </summary>
        private const string DefaultUpdateChannel = "";

        public async Task<UpdateCheckResult> CheckForUpdatesAsync()
        {
            List<string> updateSources = GetUpdateSources(
                DefaultUpdateSource,
                DefaultFallbackUpdateSource
            );

            // Reached only when both sources are blank or whitespace, because duplicates are
            // merged into one entry rather than removed.
            if (updateSources.Count == 0)
            {
                return new UpdateCheckResult
                {
                    Status = UpdateCheckStatus.SourceMissing,
                    CurrentVersion = GetCurrentApplicationVersion()
                };
            }

            // Results are kept per status so that source order only matters for ties: the first
            // NoUpdates and the first NotInstalled are kept, and bestUpdate is replaced only by a
            // strictly newer version.
            UpdateCheckResult bestUpdate = null;
            UpdateCheckResult noUpdatesResult = null;
            UpdateCheckResult notInstalledResult = null;
            UpdateCheckResult lastResult = null;

            foreach (string updateSource in updateSources)
            {
                UpdateCheckResult result = await CheckForUpdatesFromSourceAsync(updateSource);
                lastResult = result;

                if (result.Status == UpdateCheckStatus.UpdateAvailable)
                {
                    // For example, if one source offers 1.2.0 and another 1.10.0, the version
                    // comparison ranks 10 above 2. The second source becomes bestUpdate, and its
                    // UsedSource is where the download later happens.
                    if (bestUpdate == null || CompareVersionText(result.AvailableVersion, bestUpdate.AvailableVersion) > 0)
                    {
                        bestUpdate = result;
                    }
                }

                if (result.Status == UpdateCheckStatus.NoUpdates && noUpdatesResult == null)
                {
                    noUpdatesResult = result;
                }

                if (result.Status == UpdateCheckStatus.NotInstalled && notInstalledResult == null)
                {
                    notInstalledResult = result;
                }
            }

            if (bestUpdate != null)
            {
                return bestUpdate;
            }

            // NotInstalled outranks NoUpdates, so a run outside a managed install is reported as
            // such even if another source found nothing new.
            if (notInstalledResult != null)
            {
                return notInstalledResult;
            }

            if (noUpdatesResult != null)
            {
                return noUpdatesResult;
            }

            // When no source gave a better status, lastResult is the final source's Failed or
            // SourceUnavailable result.
            return lastResult ?? new UpdateCheckResult
            {
                Status = UpdateCheckStatus.SourceMissing,
                CurrentVersion = GetCurrentApplicationVersion()
            };
        }

        /// <summary>
        /// Runs a full check first. Any status other than UpdateAvailable is returned unchanged;
        /// otherwise progress and beforeRestartTelemetry are passed on to the chosen source.
        /// </summary>
        public async Task<UpdateCheckResult> DownloadUpdatesAndRestartAsync(
            Action<int> progress = null,
            Func<Task<bool>> beforeRestartTelemetry = null)
        {
            UpdateCheckResult checkResult = await CheckForUpdatesAsync();
            if (checkResult.Status != UpdateCheckStatus.UpdateAvailable)
            {
                return checkResult;
            }

            // A winning result without a source is turned into SourceUnavailable, and the
            // available version goes into Message.
            if (string.IsNullOrWhiteSpace(checkResult.UsedSource))
            {
                return new UpdateCheckResult
                {
                    Status = UpdateCheckStatus.SourceUnavailable,
                    CurrentVersion = checkResult.CurrentVersion,
                    Message = checkResult.AvailableVersion
                };
            }

            // This call checks the source again, so the release it downloads is whatever the
            // source reports at that moment.
            return await DownloadUpdatesAndRestartFromSourceAsync(
                checkResult.UsedSource,
                progress,
                beforeRestartTelemetry);
        }

        /// <summary>
        /// Maps one source to one status. A missing directory gives SourceUnavailable, and a run
        /// that isn't a managed install gives NotInstalled. A null update gives NoUpdates, and
        /// otherwise the result is UpdateAvailable with the full release's version and file name.
        /// Any exception becomes Failed with the source-prefixed message.
        /// </summary>
        private async Task<UpdateCheckResult> CheckForUpdatesFromSourceAsync(string updateSource)
        {
            // Local and UNC paths are checked for existence first, so a missing directory yields
            // SourceUnavailable before any UpdateManager is created.
            if (IsFilePath(updateSource) && !Directory.Exists(updateSource))
            {
                return new UpdateCheckResult
                {
                    Status = UpdateCheckStatus.SourceUnavailable,
                    CurrentVersion = GetCurrentApplicationVersion(),
                    Message = updateSource,
                    UsedSource = updateSource
                };
            }

            try
            {
                UpdateManager manager = CreateUpdateManager(updateSource);
                if (!manager.IsInstalled)
                {
                    return new UpdateCheckResult
                    {
                        Status = UpdateCheckStatus.NotInstalled,
                        CurrentVersion = GetCurrentApplicationVersion(),
                        UsedSource = updateSource
                    };
                }

                UpdateInfo updateInfo = await manager.CheckForUpdatesAsync();
                if (updateInfo == null)
                {
                    return new UpdateCheckResult
                    {
                        Status = UpdateCheckStatus.NoUpdates,
                        CurrentVersion = manager.CurrentVersion?.ToString() ?? GetCurrentApplicationVersion(),
                        UsedSource = updateSource
                    };
                }

                VelopackAsset release = updateInfo.TargetFullRelease;
                return new UpdateCheckResult
                {
                    Status = UpdateCheckStatus.UpdateAvailable,
                    CurrentVersion = manager.CurrentVersion?.ToString() ?? GetCurrentApplicationVersion(),
                    AvailableVersion = release.Version.ToString(),
                    PackageFileName = release.FileName,
                    UsedSource = updateSource
                };
            }
            catch (Exception ex)
            {
                return new UpdateCheckResult
                {
                    Status = UpdateCheckStatus.Failed,
                    CurrentVersion = GetCurrentApplicationVersion(),
                    Message = $"{updateSource}: {ex.Message}",
                    UsedSource = updateSource
                };
            }
        }

        /// <summary>
        /// Repeats the per-source steps of CheckForUpdatesFromSourceAsync, then downloads, awaits
        /// the optional callback and applies the full release with a restart. The callback runs
        /// after the download finishes and before the restart, so the work it awaits can complete
        /// first; its boolean result is ignored.
        /// </summary>
        private async Task<UpdateCheckResult> DownloadUpdatesAndRestartFromSourceAsync(
            string updateSource,
            Action<int> progress,
            Func<Task<bool>> beforeRestartTelemetry)
        {
            if (IsFilePath(updateSource) && !Directory.Exists(updateSource))
            {
                return new UpdateCheckResult
                {
                    Status = UpdateCheckStatus.SourceUnavailable,
                    CurrentVersion = GetCurrentApplicationVersion(),
                    Message = updateSource,
                    UsedSource = updateSource
                };
            }

            try
            {
                UpdateManager manager = CreateUpdateManager(updateSource);
                if (!manager.IsInstalled)
                {
                    return new UpdateCheckResult
                    {
                        Status = UpdateCheckStatus.NotInstalled,
                        CurrentVersion = GetCurrentApplicationVersion(),
                        UsedSource = updateSource
                    };
                }

                UpdateInfo updateInfo = await manager.CheckForUpdatesAsync();
                if (updateInfo == null)
                {
                    return new UpdateCheckResult
                    {
                        Status = UpdateCheckStatus.NoUpdates,
                        CurrentVersion = manager.CurrentVersion?.ToString() ?? GetCurrentApplicationVersion(),
                        UsedSource = updateSource
                    };
                }

                // progress is handed to the download unchanged and may be null.
                await manager.DownloadUpdatesAsync(updateInfo, progress);
                if (beforeRestartTelemetry != null)
                {
                    await beforeRestartTelemetry();
                }

                // The result below is returned only if ApplyUpdatesAndRestart returns control
                // here; an exception from it lands in the Failed branch.
                manager.ApplyUpdatesAndRestart(updateInfo.TargetFullRelease);
                return new UpdateCheckResult
                {
                    Status = UpdateCheckStatus.UpdateAvailable,
                    CurrentVersion = manager.CurrentVersion?.ToString() ?? GetCurrentApplicationVersion(),
                    AvailableVersion = updateInfo.TargetFullRelease.Version.ToString(),
                    PackageFileName = updateInfo.TargetFullRelease.FileName,
                    UsedSource = updateSource
                };
            }
            catch (Exception ex)
            {
                return new UpdateCheckResult
                {
                    Status = UpdateCheckStatus.Failed,
                    CurrentVersion = GetCurrentApplicationVersion(),
                    Message = $"{updateSource}: {ex.Message}",
                    UsedSource = updateSource
                };
            }
        }

        /// <summary>
        /// Drops blank entries and duplicates that differ only in case, keeping the first-seen
        /// order.
        /// </summary>
        private static List<string> GetUpdateSources(string updateSource, string fallbackUpdateSource)
        {
            return new[]
                {
                    updateSource,
                    fallbackUpdateSource
                }
                .Where(source => !string.IsNullOrWhiteSpace(source))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static UpdateManager CreateUpdateManager(string updateSource)
        {
            return new UpdateManager(
                updateSource,
                new UpdateOptions
                {
                    ExplicitChannel = string.IsNullOrWhiteSpace(DefaultUpdateChannel)
                        ? null
                        : DefaultUpdateChannel
                }
            );
        }

        /// <summary>
        /// When both strings parse as System.Version, the comparison is numeric, so "1.10.0" ranks
        /// above "1.9.0". Otherwise, for example with a suffix like "1.2.0-beta", it falls back to
        /// ordinal case-insensitive text, where "1.10" sorts before "1.9".
        /// </summary>
        private static int CompareVersionText(string left, string right)
        {
            if (Version.TryParse(left, out Version leftVersion) &&
                Version.TryParse(right, out Version rightVersion))
            {
                return leftVersion.CompareTo(rightVersion);
            }

            return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Anything that isn't an absolute URI counts as a path, and so does a file URI; a UNC path
        /// parses as an absolute file URI and therefore also counts.
        /// </summary>
        private static bool IsFilePath(string updateSource)
        {
            return !Uri.TryCreate(updateSource, UriKind.Absolute, out Uri uri) || uri.IsFile;
        }

        /// <summary>
        /// Tries the entry assembly's version, then this class's assembly, and uses "1.0.0" only
        /// when neither has a version.
        /// </summary>
        private static string GetCurrentApplicationVersion()
        {
            Version version = Assembly.GetEntryAssembly()?.GetName().Version ??
                typeof(UpdateService).Assembly.GetName().Version;
            return version?.ToString() ?? "1.0.0";
        }
    }
}
