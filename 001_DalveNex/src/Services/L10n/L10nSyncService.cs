namespace DalveNex.Services.L10n;

/// <summary>
/// StaleDeleted counts the output folder's other .json files, removed unless the run is dry.
/// </summary>
internal sealed record L10nSyncResult(
    int FileCount,
    int KeysPerFile,
    int StaleDeleted,
    IReadOnlyDictionary<string, int> MissingByLanguage);

/// <summary>
/// Exports the per-language JSON files into a temp stage, then swaps them into the output folder
/// with ManagedFileTransaction while holding the folder's lock; the stage is removed afterwards.
/// </summary>
internal sealed class L10nSyncService : IL10nSyncService
{
    private readonly PerLanguageJsonExporter _exporter;
    private readonly ManagedFileTransaction _transaction;
    private readonly IManagedRootLockManager _lockManager;

    public L10nSyncService(
        PerLanguageJsonExporter exporter,
        ManagedFileTransaction transaction,
        IManagedRootLockManager lockManager)
    {
        _exporter = exporter;
        _transaction = transaction;
        _lockManager = lockManager;
    }

    public async Task<L10nSyncResult> SyncAsync(
        string languagePath,
        string outputDir,
        bool dryRun = false,
        CancellationToken cancellationToken = default)
    {
        using var lease = dryRun ? null : await _lockManager.AcquireAsync(new[] { outputDir }, cancellationToken);
        var stage = Path.Combine(Path.GetTempPath(), $"dalvenex-l10n-{Guid.NewGuid():N}");
        try
        {
            var export = _exporter.Export(languagePath, stage);
            var staged = ManagedFileScanner.Scan(stage, ".json", requireRoot: true)
                .Select(file => file.RelativePath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var stale = ManagedFileScanner.Scan(outputDir, ".json", requireRoot: false)
                .Count(file => !staged.Contains(file.RelativePath));
            if (!dryRun)
            {
                _transaction.Apply(new[] { new ManagedFileTree(stage, outputDir, ".json") });
            }
            return new L10nSyncResult(export.FileCount, export.KeysPerFile, stale, export.MissingTextsByLanguage);
        }
        finally
        {
            if (Directory.Exists(stage))
            {
                Directory.Delete(stage, true);
            }
        }
    }
}
