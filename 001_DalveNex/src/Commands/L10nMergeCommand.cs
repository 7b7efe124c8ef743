using DalveNex.Configuration;
using DalveNex.Interactive;
using DalveNex.Services.L10n;
using Spectre.Console;
using Spectre.Console.Cli;
using System.ComponentModel;

namespace DalveNex.Commands;

/// <summary>
/// Merges TextTable.xlsx into language.xlsx; construction is lazy so config is only loaded when
/// the command runs.
/// </summary>
public sealed class L10nMergeCommand : AsyncCommand<L10nMergeCommand.Settings>
{
    private readonly Func<string?, (LanguageCatalog Catalog, string? L10nDir)> _factory;

    public L10nMergeCommand()
        : this(configPath =>
        {
            var config = LoadConfig(configPath, "l10n-merge");
            return (ResolveCatalog(config), config.L10n?.L10nDir);
        })
    {
    }

    internal L10nMergeCommand(Func<string?, (LanguageCatalog Catalog, string? L10nDir)> factory)
    {
        _factory = factory;
    }

    public override Task<int> ExecuteAsync(CommandContext context, Settings settings)
        => CommandExecution.RunAsync(() =>
        {
            var (catalog, l10nDir) = _factory(settings.ConfigPath);
            var textTablePath = ResolvePath(settings.TextTablePath, l10nDir, "TextTable.xlsx", "--text-table");
            var languagePath = ResolvePath(settings.LanguagePath, l10nDir, "language.xlsx", "--language");

            var result = new L10nMergeService(catalog).Merge(textTablePath, languagePath);

            AnsiConsole.MarkupLine($"[green]done:[/] merged {result.TotalRows}, inherited {result.InheritedRows}.");
            return Task.CompletedTask;
        });

    /// <summary>
    /// The configured languages, else the built-in defaults.
    /// </summary>
    internal static LanguageCatalog ResolveCatalog(CliConfig config)
        => new(config.L10n?.Languages is { Count: > 0 } languages ? languages : LanguageCatalog.BuiltInDefaults);

    /// <summary>
    /// On first run a config template is written and the command stops with instructions instead of
    /// running on empty settings.
    /// </summary>
    internal static CliConfig LoadConfig(string? configPath, string commandName)
    {
        var loader = new CliConfigLoader(configPath ?? CliConfigLoader.GetDefaultPath());
        var result = loader.EnsureTemplate();
        if (result.TemplateCreated)
        {
            throw new CliConfigProvisionException(
                $"Created dalvenex config template at: {result.ConfigPath}\n" +
                "Please edit it: fill in 'workDir' and 'L10n.Translator' (ApiKey/ApiEndpoint/Model).\n" +
                $"Then re-run: dalvenex {commandName}");
        }
        return loader.Load();
    }

    /// <summary>
    /// Either the override or L10nDir must be present; a blank override counts as absent.
    /// </summary>
    internal static string ResolvePath(string? overridePath, string? l10nDir, string defaultName, string optionName)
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
        [CommandOption("--text-table <PATH>")]
        [Description("Path to TextTable.xlsx (default: <L10nDir>/TextTable.xlsx).")]
        public string? TextTablePath { get; init; }

        [CommandOption("--language <PATH>")]
        [Description("Path to language.xlsx, created when missing (default: <L10nDir>/language.xlsx).")]
        public string? LanguagePath { get; init; }
    }
}
