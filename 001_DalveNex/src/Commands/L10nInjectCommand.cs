using DalveNex.Configuration;
using DalveNex.Interactive;
using DalveNex.Services.L10n;
using Spectre.Console;
using Spectre.Console.Cli;
using System.ComponentModel;

namespace DalveNex.Commands;

/// <summary>
/// Has the translator fill the empty Translated cells of diff.xlsx; construction is lazy so config
/// is only loaded when the command runs.
/// </summary>
public sealed class L10nInjectCommand : AsyncCommand<L10nInjectCommand.Settings>
{
    private readonly Func<string?, (LanguageCatalog Catalog, string? L10nDir, TranslatorConfig? Translator)> _factory;

    /// <summary>
    /// On first run a config template is written and the command stops with instructions instead of
    /// running on empty settings.
    /// </summary>
    public L10nInjectCommand()
        : this(configPath =>
        {
            var config = L10nMergeCommand.LoadConfig(configPath, "l10n-inject");
            return (L10nMergeCommand.ResolveCatalog(config), config.L10n?.L10nDir, config.L10n?.Translator);
        })
    {
    }

    internal L10nInjectCommand(Func<string?, (LanguageCatalog Catalog, string? L10nDir, TranslatorConfig? Translator)> factory)
    {
        _factory = factory;
    }

    public override Task<int> ExecuteAsync(CommandContext context, Settings settings)
        => CommandExecution.RunAsync(async () =>
        {
            var (catalog, l10nDir, translator) = _factory(settings.ConfigPath);
            if (translator is null
                || string.IsNullOrWhiteSpace(translator.ApiEndpoint)
                || string.IsNullOrWhiteSpace(translator.ApiKey)
                || string.IsNullOrWhiteSpace(translator.Model))
            {
                throw new CliValidationException(
                    "dalvenex config has no usable 'L10n.Translator': ApiEndpoint, ApiKey and Model must all be set.");
            }
            var diffPath = L10nMergeCommand.ResolvePath(settings.DiffPath, l10nDir, "diff.xlsx", "--diff");

            var service = new L10nInjectService(catalog, translator);
            var result = await AnsiConsole.Progress()
                .Columns(new TaskDescriptionColumn(), new ProgressBarColumn(), new CellCountColumn())
                .StartAsync(progress => service.InjectAsync(diffPath, (target, total) =>
                {
                    var task = progress.AddTask(Markup.Escape($"{target.DisplayName} ({target.Code})"), maxValue: total);
                    return count => task.Increment(count);
                }));

            AnsiConsole.MarkupLine(
                $"[green]done:[/] {result.TotalKeys} keys: translated {result.TranslatedKeys}, " +
                $"skipped {result.SkippedKeys}, failed {result.FailedKeys}.");
            foreach (var failure in result.Failures)
            {
                AnsiConsole.MarkupLine(
                    $"[red]failed:[/] {Markup.Escape(failure.Key)} after {failure.Attempts} attempt(s): {Markup.Escape(failure.LastError)}");
            }
        });

    public sealed class Settings : GlobalSettings
    {
        [CommandOption("--diff <PATH>")]
        [Description("Path to diff.xlsx to fill (default: <L10nDir>/diff.xlsx).")]
        public string? DiffPath { get; init; }
    }
}
