/*
 * Implements the l10n-update command, which applies a translated diff workbook to the target
 * language workbook and can also write to a text table. A factory supplies the catalog and
 * L10nDir. The public constructor loads config and stops with a provision error after creating a
 * template, while the internal constructors inject a DiffApplier. Each workbook path comes from
 * its option or from a default file name under L10nDir. The applier's row counts are printed at
 * the end.
 */
using DalveNex.Configuration;
using DalveNex.Interactive;
using DalveNex.Services.L10n;
using Spectre.Console;
using Spectre.Console.Cli;
using System.ComponentModel;

namespace DalveNex.Commands;

public sealed class L10nUpdateCommand : AsyncCommand<L10nUpdateCommand.Settings>
{
    /// <summary>
    /// Maps the --config path to the catalog and L10nDir. A null L10nDir means every workbook path
    /// must come from options.
    /// </summary>
    private readonly Func<string?, (LanguageCatalog Catalog, string? L10nDir)> _factory;
    private readonly DiffApplier? _injectedApplier;

    public L10nUpdateCommand()
        : this(configPath =>
        {
            var loader = new CliConfigLoader(configPath ?? CliConfigLoader.GetDefaultPath());
            var result = loader.EnsureTemplate();
            if (result.TemplateCreated)
            {
                throw new CliConfigProvisionException(
                    $"Created dalvenex config template at: {result.ConfigPath}\n" +
                    "Please edit it: fill in 'workDir' and 'L10n.Translator' (ApiKey/ApiEndpoint/Model).\n" +
                    "Then re-run: dalvenex l10n-update");
            }
            var config = loader.Load();
            return (L10nMergeCommand.ResolveCatalog(config), config.L10n?.L10nDir);
        })
    {
    }

    internal L10nUpdateCommand(DiffApplier applier, string? l10nDir)
        : this(_ => (new LanguageCatalog(LanguageCatalog.BuiltInDefaults), l10nDir), applier)
    {
    }

    internal L10nUpdateCommand(
        Func<string?, (LanguageCatalog Catalog, string? L10nDir)> factory,
        DiffApplier? injectedApplier = null)
    {
        _factory = factory;
        _injectedApplier = injectedApplier;
    }

    public override Task<int> ExecuteAsync(CommandContext context, Settings settings)
        => CommandExecution.RunAsync(async () =>
        {
            var (catalog, l10nDir) = _factory(settings.ConfigPath);
            // The diff path is resolved first, so when both options and L10nDir are missing, the
            // error names --diff.
            var diffPath = ResolvePath(settings.DiffPath, l10nDir, "diff.xlsx", "--diff");
            var languagePath = ResolvePath(settings.LanguagePath, l10nDir, "language.xlsx", "--language");
            string? textTablePath;
            // Precedence is --no-text-table, then --text-table, then the default under L10nDir.
            // Every other case leaves the path null.
            if (settings.NoTextTable)
            {
                textTablePath = null;
            }
            else if (!string.IsNullOrWhiteSpace(settings.TextTablePath))
            {
                textTablePath = Path.GetFullPath(settings.TextTablePath!);
            }
            else if (l10nDir is not null)
            {
                var candidate = Path.Combine(l10nDir, "TextTable.xlsx");
                // The default text table is optional. If TextTable.xlsx is absent, the path stays
                // null instead of failing.
                textTablePath = File.Exists(candidate) ? candidate : null;
            }
            else
            {
                textTablePath = null;
            }

            // Uses the injected applier if one was given, else builds one from the resolved
            // catalog.
            var applier = _injectedApplier ?? new DiffApplier(catalog);
            var result = await applier.ApplyAsync(languagePath, diffPath, textTablePath);

            AnsiConsole.MarkupLine(
                $"[green]done:[/] updated {result.UpdatedRows}, added {result.AddedRows}, " +
                $"text-table written {result.TextTableRowsWritten}.");
        });

    /// <summary>
    /// Follows the same rule as in L10nSyncCommand: an option value becomes an absolute path,
    /// otherwise defaultName is joined to L10nDir, which must then be set.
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
        [CommandOption("--diff <PATH>")]
        [Description("Path to translated diff.xlsx (default: <L10nDir>/diff.xlsx).")]
        public string? DiffPath { get; init; }

        [CommandOption("--language <PATH>")]
        [Description("Path to target language.xlsx (default: <L10nDir>/language.xlsx).")]
        public string? LanguagePath { get; init; }

        [CommandOption("--text-table <PATH>")]
        [Description("Path to TextTable.xlsx (default: <L10nDir>/TextTable.xlsx).")]
        public string? TextTablePath { get; init; }

        [CommandOption("--no-text-table")]
        [Description("Do not write back to TextTable.xlsx.")]
        public bool NoTextTable { get; init; }
    }
}
