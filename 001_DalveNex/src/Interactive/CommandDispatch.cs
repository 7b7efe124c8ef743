using DalveNex.Commands;
using Spectre.Console.Cli;

namespace DalveNex.Interactive;

/// <summary>
/// Builds the command and settings for a menu choice, the same objects the command line builds.
/// </summary>
internal static class CommandDispatch
{
    public static (ICommand Command, CommandSettings Settings) Build(CommandKind kind, string configPath) => kind switch
    {
        CommandKind.Gen => (new GenCommand(), new GenCommand.Settings { ConfigPath = configPath }),
        CommandKind.Sync => (new SyncCommand(), new SyncCommand.Settings { ConfigPath = configPath }),
        CommandKind.Merge => (new L10nMergeCommand(), new L10nMergeCommand.Settings { ConfigPath = configPath }),
        CommandKind.Compare => (new L10nCompareCommand(), new L10nCompareCommand.Settings { ConfigPath = configPath }),
        CommandKind.Inject => (new L10nInjectCommand(), new L10nInjectCommand.Settings { ConfigPath = configPath }),
        CommandKind.Update => (new L10nUpdateCommand(), new L10nUpdateCommand.Settings { ConfigPath = configPath }),
        CommandKind.L10nSync => (new L10nSyncCommand(), new L10nSyncCommand.Settings { ConfigPath = configPath }),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    public static CommandContext NewContext()
        => new(Array.Empty<string>(), NoRemainingArguments.Instance, "interactive", null);

    private sealed class NoRemainingArguments : IRemainingArguments
    {
        public static NoRemainingArguments Instance { get; } = new();

        public ILookup<string, string?> Parsed { get; } = Array.Empty<string>().ToLookup(x => x, x => (string?)x);

        public IReadOnlyList<string> Raw { get; } = Array.Empty<string>();
    }
}
