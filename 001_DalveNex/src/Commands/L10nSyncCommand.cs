/*
 * Implements the l10n-sync command. A factory resolves the language catalog and directories, and
 * the command works out the source workbook and output directory from options or config. It then
 * hands them to a sync service and reports the counts. The public constructor reads the config
 * file and stops with a provision error when it had to create a template. The internal
 * constructors inject the service or factory and skip config loading. Warnings are printed only
 * for missing translations in the two source languages.
 */
using DalveNex.Configuration;
using DalveNex.Interactive;
using DalveNex.Services;
using DalveNex.Services.L10n;
using Spectre.Console;
using Spectre.Console.Cli;
using System.ComponentModel;

namespace DalveNex.Commands;

public sealed class L10nSyncCommand : AsyncCommand<L10nSyncCommand.Settings>
{
    /// <summary>
    /// Maps the --config path to the catalog, the L10n directory and the Unity sync directory. It
    /// is called once per execution.
    /// </summary>
    private readonly Func<string?, (LanguageCatalog Catalog, string? L10nDir, string? UnitySyncDir)> _factory;
    private readonly IL10nSyncService? _injectedService;

    public L10nSyncCommand()
        : this(configPath =>
        {
            var loader = new CliConfigLoader(configPath ?? CliConfigLoader.GetDefaultPath());
            var result = loader.EnsureTemplate();
            if (result.TemplateCreated)
            {
                // A freshly created template has no usable values yet, so the run stops here and
                // asks the user to fill it in before retrying.
                throw new CliConfigProvisionException(
                    $"Created dalvenex config template at: {result.ConfigPath}\n" +
                    "Please edit it: fill in 'workDir' and 'L10n.Translator' (ApiKey/ApiEndpoint/Model).\n" +
                    "Then re-run: dalvenex l10n-sync");
            }
            var config = loader.Load();
            return (L10nMergeCommand.ResolveCatalog(config), config.L10n?.L10nDir, config.UnitySyncDir);
        })
    {
    }

    /// <summary>
    /// With the built-in catalog and a null L10nDir, the language path must come from --language or
    /// ResolvePath throws.
    /// </summary>
    internal L10nSyncCommand(IL10nSyncService service, string? unitySyncDir)
        : this(_ => (new LanguageCatalog(LanguageCatalog.BuiltInDefaults), null, unitySyncDir), service)
    {
    }

    internal L10nSyncCommand(
        Func<string?, (LanguageCatalog Catalog, string? L10nDir, string? UnitySyncDir)> factory,
        IL10nSyncService? injectedService = null)
    {
        _factory = factory;
        _injectedService = injectedService;
    }

    public override Task<int> ExecuteAsync(CommandContext context, Settings settings)
        => CommandExecution.RunAsync(async () =>
        {
            var (catalog, l10nDir, unitySyncDir) = _factory(settings.ConfigPath);
            var languagePath = ResolvePath(settings.LanguagePath, l10nDir, "language.xlsx", "--language");
            var outputDir = !string.IsNullOrWhiteSpace(settings.OutputDir)
                ? Path.GetFullPath(settings.OutputDir)
                : Path.Combine(unitySyncDir!, "Generated", "L10N");

            var exporter = new PerLanguageJsonExporter(catalog);
            // An injected service takes precedence. Otherwise the service is assembled from the
            // exporter, a file transaction and a root lock manager.
            var service = _injectedService ?? new L10nSyncService(exporter, new ManagedFileTransaction(), new ManagedRootLockManager());
            var result = await service.SyncAsync(languagePath, outputDir, settings.DryRun);

            AnsiConsole.MarkupLine(
                $"[green]done:[/] {(settings.DryRun ? "would write" : "wrote")} {result.FileCount} " +
                $".json files, {result.KeysPerFile} keys each, stale {result.StaleDeleted}.");
            foreach (var (lang, count) in result.MissingByLanguage)
            {
                // `lang is "zh_Hans" or "en"` is a single pattern, so zh_Hans with 3 missing
                // prints a warning, while any count for other languages is skipped.
                if (count > 0 && lang is "zh_Hans" or "en")
                {
                    AnsiConsole.MarkupLine($"[red]warning:[/] source language {lang} missing {count} translations.");
                }
            }
        });

    /// <summary>
    /// An option value wins and is made absolute against the current directory. Otherwise the
    /// default name is joined to L10nDir, so /p/l10n plus language.xlsx gives
    /// /p/l10n/language.xlsx.
    /// </summary>
    private static string ResolvePath(string? overridePath, string? l10nDir, string defaultName, string optionName)
    {
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            return Path.GetFullPath(overridePath);
        }
        if (l10nDir is null)
        {
            throw new CliValidationException(
                $"dalvenex config has no 'L10n.L10nDir' and no {optionName} was given.");
        }
        return Path.Combine(l10nDir, defaultName);
    }

    public sealed class Settings : GlobalSettings
    {
        [CommandOption("--language <PATH>")]
        [Description("源 language.xlsx 路径(默认 <L10nDir>/language.xlsx)。")]
        public string? LanguagePath { get; init; }

        [CommandOption("--output-dir <DIR>")]
        [Description("输出目录(默认 <UnitySyncDir>/Generated/L10N)。")]
        public string? OutputDir { get; init; }

        [CommandOption("--dry-run")]
        [Description("只打印将生成的文件清单和 key 数,不写文件。")]
        public bool DryRun { get; init; }
    }
}
