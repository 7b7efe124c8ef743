/*
 * Runs one generation pass for the client target: provision and load the config, check luban.conf,
 * and run Luban into a fresh temp staging folder. It then checks that both snapshots are
 * non-empty, locks the Generated/c root, and applies the staged Scripts and Datas trees through
 * the managed file transaction. Any failure in that sequence is captured rather than thrown
 * immediately, so lock release and staging deletion always run afterwards. The operation failure,
 * lock-release failure and staging-cleanup failure are then reported together. The constructors
 * only differ in which collaborators are defaulted; directory creation and deletion are injectable
 * delegates.
 */
using System.Diagnostics;
using DalveNex.Configuration;
using static DalveNex.Services.WorkflowFailure;

namespace DalveNex.Services;

internal sealed class GenerationWorkflowService : IGenerationWorkflowService
{
    private const string CommandName = "dalvenex gen";
    private readonly CliConfigLoader _configLoader;
    private readonly LubanWorkspaceValidator _workspaceValidator;
    private readonly ILubanGenerationService _generator;
    private readonly ManagedFileTransaction _transaction;
    private readonly IManagedRootLockManager _lockManager;
    private readonly Action<string> _createDirectory;
    private readonly Action<string, bool> _deleteDirectory;
    private readonly IWorkflowLogger? _logger;

    /// <summary>
    /// Production wiring with real services and console output; directory operations fall back to
    /// System.IO through the chained constructor.
    /// </summary>
    public GenerationWorkflowService()
        : this(new CliConfigLoader(), new LubanWorkspaceValidator(), new LubanGenerationService(),
            new ManagedFileTransaction(), new ManagedRootLockManager(), new AnsiConsoleWorkflowLogger())
    {
    }

    /// <summary>
    /// A null lock manager is replaced by a real one, so callers that pass only a logger still get
    /// locking.
    /// </summary>
    internal GenerationWorkflowService(
        CliConfigLoader configLoader,
        LubanWorkspaceValidator workspaceValidator,
        ILubanGenerationService generator,
        ManagedFileTransaction transaction,
        IManagedRootLockManager? lockManager = null,
        IWorkflowLogger? logger = null)
        : this(configLoader, workspaceValidator, generator, transaction,
            lockManager ?? new ManagedRootLockManager(),
            path => System.IO.Directory.CreateDirectory(path),
            (path, recursive) => System.IO.Directory.Delete(path, recursive),
            logger)
    {
    }

    /// <summary>
    /// Lets callers swap directory operations while keeping the real lock manager and an optional
    /// logger.
    /// </summary>
    internal GenerationWorkflowService(
        CliConfigLoader configLoader,
        LubanWorkspaceValidator workspaceValidator,
        ILubanGenerationService generator,
        ManagedFileTransaction transaction,
        Action<string> createDirectory,
        Action<string, bool> deleteDirectory,
        IWorkflowLogger? logger = null)
        : this(configLoader, workspaceValidator, generator, transaction,
            new ManagedRootLockManager(), createDirectory, deleteDirectory, logger)
    {
    }

    internal GenerationWorkflowService(
        CliConfigLoader configLoader,
        LubanWorkspaceValidator workspaceValidator,
        ILubanGenerationService generator,
        ManagedFileTransaction transaction,
        IManagedRootLockManager lockManager,
        Action<string> createDirectory,
        Action<string, bool> deleteDirectory,
        IWorkflowLogger? logger = null)
    {
        _configLoader = configLoader;
        _workspaceValidator = workspaceValidator;
        _generator = generator;
        _transaction = transaction;
        _lockManager = lockManager;
        _createDirectory = createDirectory;
        _deleteDirectory = deleteDirectory;
        _logger = logger;
    }

    /// <summary>
    /// Same as the default wiring except the config loader reads from the given path.
    /// </summary>
    internal GenerationWorkflowService(string configPath)
        : this(new CliConfigLoader(configPath), new LubanWorkspaceValidator(), new LubanGenerationService(),
            new ManagedFileTransaction(), null, new AnsiConsoleWorkflowLogger())
    {
    }

    public async Task GenerateAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var sw = Stopwatch.StartNew();
        // Runs before logging starts, so a first run that only writes the template produces the
        // provision message rather than a Started line.
        var provision = _configLoader.EnsureTemplate();
        if (provision.TemplateCreated)
        {
            // `gen` itself creates the template on first use. Treat that as an
            // actionable user message instead of failing with a raw missing-file error.
            throw new CliConfigProvisionException(BuildProvisionMessage(provision.ConfigPath));
        }

        _logger?.Started(CommandName, provision.ConfigPath);
        var config = _configLoader.Load();
        _logger?.LoadedConfig(config.WorkDir);
        var confPath = Path.Combine(config.WorkDir, "luban.conf");
        // Fails before any staging folders exist, so a malformed conf leaves nothing to clean up.
        _workspaceValidator.ValidateClientGroup(confPath);
        // A per-run GUID keeps concurrent runs from sharing or deleting each other's staging
        // folders.
        var stageRoot = Path.Combine(Path.GetTempPath(), $"dalvenex-gen-{Guid.NewGuid():N}");
        var codeStage = Path.Combine(stageRoot, "Scripts");
        var dataStage = Path.Combine(stageRoot, "Datas");
        IDisposable? managedLocks = null;
        Exception? operationFailure = null;
        try
        {
            _createDirectory(codeStage);
            _createDirectory(dataStage);
            _logger?.RunningLuban();
            // The key=value entries send Luban's code and data output into the staging folders
            // rather than the workspace.
            await _generator.RunAsync(new LubanGenerationRequest(confPath, "client", new[] { "memorypack" }, new[] { "memorypack" }, new[] { $"outputCodeDir={codeStage}", $"outputDataDir={dataStage}", $"pathValidator.rootDir={config.WorkDir}" }, "default"), cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // Both checks pass before locks are taken, so a broken Luban run never touches
            // Generated/c.
            var codeSourceCount = RequireNonEmpty(codeStage, ".cs", "C#");
            var dataSourceCount = RequireNonEmpty(dataStage, ".memorypack", "MemoryPack");
            _logger?.StagingSnapshot(codeSourceCount, dataSourceCount);

            var groupRoot = Path.Combine(config.WorkDir, "Generated", "c");
            cancellationToken.ThrowIfCancellationRequested();
            _logger?.AcquiringLocks();
            // The lock is taken only after generation, so it is held just for the transaction.
            managedLocks = await _lockManager.AcquireAsync(new[] { groupRoot }, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            _logger?.ApplyingTransaction();
            _transaction.Apply(new[]
            {
                new ManagedFileTree(codeStage, Path.Combine(groupRoot, "Scripts"), ".cs"),
                new ManagedFileTree(dataStage, Path.Combine(groupRoot, "Datas"), ".memorypack"),
            });
        }
        catch (Exception ex)
        {
            operationFailure = ex;
        }

        Exception? cleanupFailure = null;
        try { managedLocks?.Dispose(); }
        catch (Exception ex) { cleanupFailure = ex; }
        Exception? stagingCleanupFailure = null;
        try
        {
            if (Directory.Exists(stageRoot))
            {
                _deleteDirectory(stageRoot, true);
            }
        }
        catch (Exception ex)
        {
            stagingCleanupFailure = ex;
        }

        sw.Stop();
        if (operationFailure is not null || cleanupFailure is not null || stagingCleanupFailure is not null)
        {
            // The log shows one message, preferring the operation failure, then lock release, then
            // staging cleanup.
            var failure = operationFailure ?? cleanupFailure ?? stagingCleanupFailure!;
            _logger?.Failed(failure.Message);
        }
        else
        {
            _logger?.Completed(sw.Elapsed);
        }
        ThrowIfAny("Generation operation, lock release, or staging cleanup failed.", operationFailure, cleanupFailure, stagingCleanupFailure);
    }

    /// <summary>
    /// Needs at least one file with the extension, and none may be zero bytes; 12 .cs files with
    /// one empty fails. The count is returned for the progress line.
    /// </summary>
    private static int RequireNonEmpty(string root, string extension, string label)
    {
        var files = ManagedFileScanner.Scan(root, extension, requireRoot: true);
        if (files.Count == 0 || files.Any(file => new FileInfo(file.FullPath).Length == 0))
        {
            throw new CliValidationException($"Generated {label} snapshot is missing or contains an empty file: {root}");
        }
        return files.Count;
    }

    private static string BuildProvisionMessage(string configPath)
    {
        return $"Created dalvenex config template at: {configPath}\n" +
               "Please edit it and fill in:\n" +
               "  - workDir       : directory containing luban.conf, schemas, and Excel data\n" +
               "  - unitySyncDir  : existing Unity assembly directory (e.g. .../Assets/DesignData)\n" +
               "Then re-run: dalvenex gen";
    }
}
