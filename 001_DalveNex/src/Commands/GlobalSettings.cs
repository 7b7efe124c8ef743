using Spectre.Console.Cli;
using System.ComponentModel;

namespace DalveNex.Commands;

/// <summary>
/// Options shared by every command that reads the config file.
/// </summary>
public class GlobalSettings : CommandSettings
{
    [CommandOption("--config <PATH>")]
    [Description("Path to the dalvenex config file (default: ~/.dalvenex/config.json).")]
    public string? ConfigPath { get; init; }
}
