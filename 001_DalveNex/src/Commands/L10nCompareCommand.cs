using DalveNex.Interactive;
using DalveNex.Services.L10n;
using Spectre.Console;
using Spectre.Console.Cli;
using System.ComponentModel;

namespace DalveNex.Commands;

/// <summary>
/// Compares language.xlsx with a baseline and writes the rows to translate to diff.xlsx;
/// construction is lazy so config is only loaded when the command runs.
/// </summary>
public sealed class L10nCompareCommand : AsyncCommand<L10nCompareCommand.Settings>
{
    private readonly Func<string?, (LanguageCatalog Catalog, string? L10nDir)> _factory;

    public L10nCompareCommand()
        : this(configPath =>
        {
            var config = L10nMergeCommand.LoadConfig(configPath, "l10n-compare");
            return (L10nMergeCommand.ResolveCatalog(config), config.L10n?.L10nDir);
        })
    {
    }

    internal L10nCompareCommand(Func<string?, (LanguageCatalog Catalog, string? L10nDir)> factory)
    {
        _factory = factory;
    }

    public override Task<int> ExecuteAsync(CommandContext context, Settings settings)
        => CommandExecution.RunAsync(() =>
        {
            var (catalog, l10nDir) = _factory(settings.ConfigPath);
            var languagePath = L10nMergeCommand.ResolvePath(settings.LanguagePath, l10nDir, "language.xlsx", "--language");
            var baselinePath = L10nMergeCommand.ResolvePath(settings.BaselinePath, l10nDir, "baseline.xlsx", "--baseline");
            var outputPath = L10nMergeCommand.ResolvePath(settings.OutputPath, l10nDir, "diff.xlsx", "--output");

            var result = new L10nCompareService(catalog).Compare(languagePath, baselinePath, outputPath);

            AnsiConsole.MarkupLine(
                $"[green]done:[/] diff {result.NewRows + result.ChangedRows + result.IncompleteRows} of {result.TotalRows} " +
                $"(new {result.NewRows}, changed {result.ChangedRows}, incomplete {result.IncompleteRows}).");
            return Task.CompletedTask;
        });

    public sealed class Settings : GlobalSettings
    {
        [CommandOption("--language <PATH>")]
        [Description("Path to language.xlsx (default: <L10nDir>/language.xlsx).")]
        public string? LanguagePath { get; init; }

        [CommandOption("--baseline <PATH>")]
        [Description("Path to the baseline, missing counts as empty (default: <L10nDir>/baseline.xlsx).")]
        public string? BaselinePath { get; init; }

        [CommandOption("--output <PATH>")]
        [Description("Path of the diff to write (default: <L10nDir>/diff.xlsx).")]
        public string? OutputPath { get; init; }
    }
}
