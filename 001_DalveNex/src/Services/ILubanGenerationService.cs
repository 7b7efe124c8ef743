namespace DalveNex.Services;

/// <summary>
/// Runs one Luban generation described by the request.
/// </summary>
internal interface ILubanGenerationService
{
    Task RunAsync(LubanGenerationRequest request, CancellationToken cancellationToken = default);
}

/// <summary>
/// One in-process Luban run: the luban.conf path, the target name, code and data target names,
/// key=value xargs and the pipeline name.
/// </summary>
public sealed record LubanGenerationRequest(
    string ConfPath,
    string Target,
    IEnumerable<string> CodeTargets,
    IEnumerable<string> DataTargets,
    IEnumerable<string> XArgs,
    string Pipeline);
