/*
 * Contract for a parameterless asynchronous sync that SyncCommand builds and awaits per run.
 */
namespace DalveNex.Services;

internal interface IUnitySyncService
{
    Task SyncAsync(CancellationToken cancellationToken = default);
}
