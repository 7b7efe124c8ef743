using System.Text;
using Luban;
using Luban.Pipeline;
using Luban.Schema;

namespace DalveNex.Services;

/// <summary>
/// Thin in-process bridge around Luban.Core.
///
/// Responsibilities, in order:
/// 1. Register the code pages encoding provider.
/// 2. Load the Luban config from the configured conf file.
/// 3. Populate <see cref="GenerationContext.GlobalConf"/> so Luban.Core sees the
///    config before any schema work runs.
/// 4. Merge the `xargs` map: config entries first, caller-supplied overrides
///    second. The caller wins.
/// 5. Start the Luban launcher with the merged xargs.
/// 6. Build the pipeline arguments and run the requested pipeline.
///
/// Exceptions from Luban.Core propagate unchanged.
/// </summary>
public sealed class LubanGenerationService : ILubanGenerationService
{
    public Task RunAsync(LubanGenerationRequest request, CancellationToken cancellationToken = default)
    {
        // Registering the provider lets encodings outside the .NET Core defaults resolve when
        // Luban reads files; repeat registration in one process is harmless.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var globalConf = new GlobalConfigLoader().Load(request.ConfPath);
        // Luban.Core reads this static during schema work, so it must be set before the launcher
        // starts.
        GenerationContext.GlobalConf = globalConf;

        // Merge order: the config first so its declared defaults are visible,
        // then caller overrides on top. Last wins.
        var mergedXargs = MergeXargs(globalConf.Xargs, request.XArgs);

        // The launcher receives the merged map, so caller overrides such as output directories
        // replace config values of the same key.
        new SimpleLauncher().Start(mergedXargs);

        var codeTargets = request.CodeTargets.ToList();
        var dataTargets = request.DataTargets.ToList();

        var pipelineArgs = new PipelineArguments
        {
            Config = globalConf,
            Target = request.Target,
            SchemaCollector = "default",
            CodeTargets = codeTargets,
            DataTargets = dataTargets,
            ForceLoadTableDatas = dataTargets.Count > 0,
            IncludeTags = new List<string>(),
            ExcludeTags = new List<string>(),
            OutputTables = new List<string>(),
            TimeZone = null,
            CustomArgs = null,
            Variants = null,
        };

        var pipeline = PipelineManager.Ins.CreatePipeline(request.Pipeline);
        pipeline.Run(pipelineArgs);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Merge config <c>xargs</c> and caller <c>xargs</c>, last-wins on key.
    /// Each entry is expected to be a <c>key=value</c> string; entries missing
    /// the separator cause <see cref="ArgumentException"/>.
    /// Keys are case-sensitive (StringComparer.Ordinal).
    /// </summary>
    internal static Dictionary<string, string> MergeXargs(
        IEnumerable<string>? confXargs,
        IEnumerable<string>? cliXargs)
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        if (confXargs is not null)
        {
            foreach (var entry in confXargs)
            {
                ApplyXarg(dict, entry);
            }
        }
        if (cliXargs is not null)
        {
            foreach (var entry in cliXargs)
            {
                ApplyXarg(dict, entry);
            }
        }
        return dict;
    }

    private static void ApplyXarg(Dictionary<string, string> dict, string kv)
    {
        // Only the first '=' splits, so "a=b=c" gives key "a" and value "b=c"; an empty key or
        // value is accepted.
        int eq = kv.IndexOf('=');
        if (eq < 0)
        {
            throw new ArgumentException($"Invalid --xarg '{kv}': expected key=value");
        }
        var key = kv.Substring(0, eq);
        var value = kv.Substring(eq + 1);
        dict[key] = value;
    }
}
