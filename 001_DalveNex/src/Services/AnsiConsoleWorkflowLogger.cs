/*
 * Writes one markup line per workflow stage, indenting intermediate steps under a green header and
 * ending with a green done line or a red failed line. Each caller-supplied string is passed
 * through Markup.Escape, so square brackets in paths or error messages print literally instead of
 * being read as markup tags.
 */
using Spectre.Console;

namespace DalveNex.Services;

/// <summary>
/// Concise operator-facing progress output. Spectre.Console auto-detects
/// terminals and disables colors/control codes when output is redirected, so
/// routing through Markup never breaks non-interactive runs.
/// </summary>
internal sealed class AnsiConsoleWorkflowLogger : IWorkflowLogger
{
    public void Started(string commandName, string configPath)
    {
        AnsiConsole.MarkupLine($"[green]dalvenex[/] [grey]›[/] {Markup.Escape(commandName)} " +
                               $"[grey](config: {Markup.Escape(configPath)})[/]");
    }

    public void LoadedConfig(string workDir)
    {
        AnsiConsole.MarkupLine($"  [grey]›[/] workDir: {Markup.Escape(workDir)}");
    }

    public void RunningLuban()
    {
        AnsiConsole.MarkupLine("  [grey]›[/] running Luban engine…");
    }

    public void ScanningSource()
    {
        AnsiConsole.MarkupLine("  [grey]›[/] scanning generated snapshot…");
    }

    public void StagingSnapshot(int codeFiles, int dataFiles)
    {
        AnsiConsole.MarkupLine($"  [grey]›[/] staged {codeFiles} code / {dataFiles} data files");
    }

    public void AcquiringLocks()
    {
        AnsiConsole.MarkupLine("  [grey]›[/] acquiring managed-root locks…");
    }

    public void ApplyingTransaction()
    {
        AnsiConsole.MarkupLine("  [grey]›[/] applying transaction…");
    }

    public void Completed(TimeSpan elapsed)
    {
        AnsiConsole.MarkupLine($"[green]done[/] [grey]({Markup.Escape(FormatElapsed(elapsed))})[/]");
    }

    public void Failed(string message)
    {
        AnsiConsole.MarkupLine($"[red]failed:[/] {Markup.Escape(message)}");
    }

    /// <summary>
    /// Switches units at one second: 1.234 s prints as 1.23s, while 0.4567 s prints as 457ms
    /// because F0 rounds 456.7.
    /// </summary>
    private static string FormatElapsed(TimeSpan elapsed)
    {
        return elapsed.TotalSeconds >= 1
            ? $"{elapsed.TotalSeconds:F2}s"
            : $"{elapsed.TotalMilliseconds:F0}ms";
    }
}
