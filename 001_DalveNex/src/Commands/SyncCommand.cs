/*
 * Implements the sync command by building a Unity sync service from the optional --config path on
 * each run and awaiting its sync inside CommandExecution.RunAsync.
 */
using DalveNex.Interactive;
using DalveNex.Services;
using Spectre.Console.Cli;

namespace DalveNex.Commands;

public sealed class SyncCommand : AsyncCommand<SyncCommand.Settings>
{
    private readonly Func<string?, IUnitySyncService> _factory;

    public SyncCommand()
        : this(path => path is null ? new UnitySyncService() : new UnitySyncService(path))
    {
    }

    internal SyncCommand(IUnitySyncService service)
        : this(_ => service)
    {
    }

    internal SyncCommand(Func<string?, IUnitySyncService> factory)
    {
        _factory = factory;
    }

    public override Task<int> ExecuteAsync(CommandContext context, Settings settings)
        => CommandExecution.RunAsync(() => _factory(settings.ConfigPath).SyncAsync());

    public sealed class Settings : GlobalSettings
    {
    }
}
