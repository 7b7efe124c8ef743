/*
 * Copies generated code files and data files from the configured work directory into the sync
 * directory, through a temporary stage and a file transaction. SyncAsync stops with instructions
 * when it has just written a config template. Otherwise it checks that the source and target roots
 * are disjoint and locks both parent roots. It then scans and validates the sources, stages them,
 * and applies the stage to the targets. Lock release and stage deletion run whatever the outcome,
 * and every failure is kept and rethrown together at the end.
 */
using System.Diagnostics;
using DalveNex.Configuration;

namespace DalveNex.Services;

internal sealed class UnitySyncService : IUnitySyncService
{
    private const string CommandName = "dalvenex sync";

    private readonly CliConfigLoader _configLoader;
    private readonly ManagedFileTransaction _transaction;
    private readonly IManagedRootLockManager _lockManager;
    private readonly Action<string> _createDirectory;
    private readonly Action<string, string, bool> _copyFile;
    private readonly Action<string, bool> _deleteDirectory;
    private readonly IWorkflowLogger? _logger;

    public UnitySyncService()
        : this(new CliConfigLoader(), new ManagedFileTransaction(), new ManagedRootLockManager(), new AnsiConsoleWorkflowLogger()) { }

    /// <summary>
    /// A null lockManager becomes a new ManagedRootLockManager. The stage operations default to the
    /// real Directory and File calls.
    /// </summary>
    internal UnitySyncService(
        CliConfigLoader configLoader,
        ManagedFileTransaction transaction,
        IManagedRootLockManager? lockManager = null,
        IWorkflowLogger? logger = null)
        : this(
            configLoader,
            transaction,
            lockManager ?? new ManagedRootLockManager(),
            path => Directory.CreateDirectory(path),
            (source, destination, overwrite) => File.Copy(source, destination, overwrite),
            (path, recursive) => Directory.Delete(path, recursive),
            logger)
    {
    }

    internal UnitySyncService(
        CliConfigLoader configLoader,
        ManagedFileTransaction transaction,
        Action<string> createDirectory,
        Action<string, string, bool> copyFile,
        Action<string, bool> deleteDirectory,
        IWorkflowLogger? logger = null)
        : this(configLoader, transaction, new ManagedRootLockManager(), createDirectory, copyFile, deleteDirectory, logger)
    {
    }

    internal UnitySyncService(
        CliConfigLoader configLoader,
        ManagedFileTransaction transaction,
        IManagedRootLockManager lockManager,
        Action<string> createDirectory,
        Action<string, string, bool> copyFile,
        Action<string, bool> deleteDirectory,
        IWorkflowLogger? logger = null)
    {
        _configLoader = configLoader;
        _transaction = transaction;
        _lockManager = lockManager;
        _createDirectory = createDirectory;
        _copyFile = copyFile;
        _deleteDirectory = deleteDirectory;
        _logger = logger;
    }

    /// <summary>
    /// Passing null for the lock manager selects the default manager through the constructor chain.
    /// </summary>
    internal UnitySyncService(string configPath)
        : this(new CliConfigLoader(configPath), new ManagedFileTransaction(), null, new AnsiConsoleWorkflowLogger())
    {
    }

    public async Task SyncAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var stopwatch = Stopwatch.StartNew();
        // A template that was just created has no values filled in, so the run stops and tells the
        // user to edit it.
        var provision = _configLoader.EnsureTemplate();
        if (provision.TemplateCreated)
        {
            throw new CliConfigProvisionException(BuildProvisionMessage(provision.ConfigPath));
        }

        _logger?.Started(CommandName, provision.ConfigPath);
        var config = _configLoader.Load();
        _logger?.LoadedConfig(config.WorkDir);

        var generatedClientRoot = Path.Combine(config.WorkDir, "Generated", "c");
        var sourceCodeRoot = Path.Combine(generatedClientRoot, "Scripts");
        var sourceDataRoot = Path.Combine(generatedClientRoot, "Datas");

        // For example, an unitySyncDir of D:/Proj/Assets/DesignData sends code to
        // D:/Proj/Assets/DesignData/Generated/Scripts and data to
        // D:/Proj/Assets/DesignData/Generated/Datas.
        var assemblyRoot = Path.Combine(config.UnitySyncDir, "Generated");
        var targetCodeRoot = Path.Combine(assemblyRoot, "Scripts");
        var targetDataRoot = Path.Combine(assemblyRoot, "Datas");
        ManagedPathIdentity.EnsureRootsAreDisjoint(
            [sourceCodeRoot, sourceDataRoot],
            [targetCodeRoot, targetDataRoot]);

        // These are declared outside the try, so the release and cleanup steps below can act on
        // whatever was reached before a failure.
        IDisposable? managedLocks = null;
        string? stageRoot = null;
        Exception? operationFailure = null;
        try
        {
            _logger?.AcquiringLocks();
            // Locks the two parent roots instead of the four subfolders, which covers both sides
            // for the whole run.
            managedLocks = await _lockManager.AcquireAsync([generatedClientRoot, assemblyRoot], cancellationToken);
            // This check catches a cancellation that arrives just as the locks are granted. The
            // locks are still released below.
            cancellationToken.ThrowIfCancellationRequested();

            _logger?.ScanningSource();
            var codeFiles = ManagedFileScanner.Scan(sourceCodeRoot, ".cs", requireRoot: true);
            var dataFiles = ManagedFileScanner.Scan(sourceDataRoot, ".memorypack", requireRoot: true);
            RequireComplete(codeFiles, "C#");
            RequireComplete(dataFiles, "MemoryPack");

            _logger?.StagingSnapshot(codeFiles.Count, dataFiles.Count);
            // Each run gets a new folder in the temp path, named with a GUID, so concurrent runs
            // never share a stage.
            stageRoot = Path.Combine(Path.GetTempPath(), $"dalvenex-sync-{Guid.NewGuid():N}");
            var stageScripts = Path.Combine(stageRoot, "Scripts");
            var stageDatas = Path.Combine(stageRoot, "Datas");
            _createDirectory(stageScripts);
            _createDirectory(stageDatas);
            CopyCode(codeFiles, stageScripts);
            CopyData(dataFiles, stageDatas);

            // This is the last cancellation point before Apply starts changing the targets.
            cancellationToken.ThrowIfCancellationRequested();
            _logger?.ApplyingTransaction();
            // The data tree expects .bytes files, and CopyData has already renamed the staged data
            // files to that extension.
            _transaction.Apply([
                new ManagedFileTree(stageScripts, targetCodeRoot, ".cs"),
                new ManagedFileTree(stageDatas, targetDataRoot, ".bytes")
            ]);
        }
        catch (Exception failure)
        {
            // The failure is captured instead of thrown, so the locks are released and the stage
            // is removed first.
            operationFailure = failure;
        }

        Exception? releaseFailure = null;
        // Release and cleanup each have their own try, so a failed release still lets the stage be
        // deleted.
        try { managedLocks?.Dispose(); }
        catch (Exception failure) { releaseFailure = failure; }

        Exception? cleanupFailure = null;
        try { if (stageRoot != null && Directory.Exists(stageRoot)) _deleteDirectory(stageRoot, true); }
        catch (Exception failure) { cleanupFailure = failure; }

        stopwatch.Stop();
        if (operationFailure != null || releaseFailure != null || cleanupFailure != null)
        {
            // Only one message is logged, chosen in the order operation, release, cleanup. The
            // thrown exception still carries all the failures.
            var failure = operationFailure ?? releaseFailure ?? cleanupFailure!;
            _logger?.Failed(failure.Message);
        }
        else
        {
            _logger?.Completed(stopwatch.Elapsed);
        }
        WorkflowFailure.ThrowIfAny(
            "Unity synchronization operation, lock release, or staging cleanup failed.",
            operationFailure,
            releaseFailure,
            cleanupFailure);
    }

    private void CopyCode(IEnumerable<ManagedFile> sourceFiles, string stageRoot)
    {
        foreach (var source in sourceFiles)
        {
            var stagePath = Path.Combine(stageRoot, source.RelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(stagePath)!);
            _copyFile(source.FullPath, stagePath, true);
        }
    }

    private void CopyData(IReadOnlyList<ManagedFile> sourceFiles, string stageRoot)
    {
        // For example, Items/Weapon.memorypack is staged as Items/Weapon.bytes. The renamed paths
        // are checked for duplicates before any copy, so two sources cannot overwrite one stage
        // file.
        var targetRelativePaths = sourceFiles
            .Select(source => Path.ChangeExtension(source.RelativePath, ".bytes"))
            .ToArray();
        ManagedFileScanner.ValidateUniqueRelativePaths(targetRelativePaths);

        for (var index = 0; index < sourceFiles.Count; index++)
        {
            var source = sourceFiles[index];
            var stagePath = Path.Combine(stageRoot, targetRelativePaths[index]);
            Directory.CreateDirectory(Path.GetDirectoryName(stagePath)!);
            _copyFile(source.FullPath, stagePath, true);
            // Both files are read fully into memory and compared byte for byte, so a changed or
            // truncated copy stops the run before the transaction.
            if (!File.ReadAllBytes(source.FullPath).AsSpan().SequenceEqual(File.ReadAllBytes(stagePath)))
            {
                throw new CliValidationException("Staged MemoryPack bytes differ from source: " + source.FullPath);
            }
        }
    }

    private static void RequireComplete(IReadOnlyList<ManagedFile> files, string label)
    {
        // A scan that finds no files, or finds one 0-byte file among many, fails the whole
        // snapshot.
        if (files.Count == 0 || files.Any(file => new FileInfo(file.FullPath).Length == 0))
        {
            throw new CliValidationException("Generated Client " + label + " snapshot is missing or contains an empty file.");
        }
    }

    private static string BuildProvisionMessage(string configPath)
    {
        return
            "Created dalvenex config template at: " + configPath + "\n" +
            "Please edit it and fill in:\n" +
            "  - workDir       : directory containing luban.conf, schemas, and Excel data\n" +
            "  - unitySyncDir  : existing Unity assembly directory (e.g. .../Assets/DesignData)\n" +
            "Then re-run: dalvenex sync";
    }
}
