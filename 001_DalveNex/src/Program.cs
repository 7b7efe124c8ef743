using DalveNex.Commands;
using DalveNex.Configuration;
using DalveNex.Interactive;
using Spectre.Console.Cli;

namespace DalveNex;

public static class Program
{
    /// <summary>
    /// Arguments without a known command word (none, or only --config PATH) open the menus.
    /// </summary>
    public static Task<int> Main(string[] args)
    {
        if (!args.Any(MenuCatalog.KnownCommands.Contains))
        {
            return InteractiveMode.Run(InteractiveMode.TryExtractConfigPath(args) ?? CliConfigLoader.GetDefaultPath());
        }

        var app = new CommandApp();
        app.Configure(config =>
        {
            config.SetApplicationName("dalvenex");
            config.AddCommand<VersionCommand>("version");
            config.AddCommand<GenCommand>("gen");
            config.AddCommand<SyncCommand>("sync");
            config.AddCommand<L10nMergeCommand>("l10n-merge");
            config.AddCommand<L10nCompareCommand>("l10n-compare");
            config.AddCommand<L10nInjectCommand>("l10n-inject");
            config.AddCommand<L10nUpdateCommand>("l10n-update");
            config.AddCommand<L10nSyncCommand>("l10n-sync");
        });
        return app.RunAsync(args);
    }
}
