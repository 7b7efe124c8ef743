/*
 * Prints the tool name and a fixed version, adding runtime and framework lines when --verbose is
 * set. It does no async work and always returns 0.
 */
using Spectre.Console;
using Spectre.Console.Cli;
using System.ComponentModel;

namespace DalveNex.Commands;

public sealed class VersionCommand : Command<VersionCommand.Settings>
{
    public override int Execute(CommandContext context, Settings settings)
    {
        AnsiConsole.MarkupLine("[green]dalvenex[/] [yellow]0.2.0[/]");

        if (settings.Verbose)
        {
            AnsiConsole.MarkupLine("  runtime: [grey].NET 10.0[/]");
            AnsiConsole.MarkupLine("  framework: Spectre.Console.Cli");
        }

        return 0;
    }

    /// <summary>
    /// Derives from CommandSettings rather than GlobalSettings, so this command has no ConfigPath.
    /// </summary>
    public sealed class Settings : CommandSettings
    {
        [CommandOption("-v|--verbose")]
        [Description("Show detailed version info.")]
        public bool Verbose { get; init; }
    }
}
