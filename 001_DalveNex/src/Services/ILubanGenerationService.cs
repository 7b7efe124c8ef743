namespace DalveNex.Services;

/// <summary>
/// Runs one Luban generation described by the request.
/// </summary>
internal interface ILubanGenerationService
{
    Task RunAsync(LubanGenerationRequest request, CancellationToken cancellationToken = default);
}
