/*
 * Contract for one asynchronous generation run that takes only an optional cancellation token.
 */
namespace DalveNex.Services;

internal interface IGenerationWorkflowService
{
    Task GenerateAsync(CancellationToken cancellationToken = default);
}
