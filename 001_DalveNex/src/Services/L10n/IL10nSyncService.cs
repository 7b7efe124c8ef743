/*
 * Contract that syncs a language workbook into an output directory, optionally as a dry run, and
 * returns a result.
 */
namespace DalveNex.Services.L10n;

internal interface IL10nSyncService
{
    Task<L10nSyncResult> SyncAsync(
        string languagePath,
        string outputDir,
        bool dryRun = false,
        CancellationToken cancellationToken = default);
}
