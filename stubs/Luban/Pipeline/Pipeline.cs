// Stand-in for Luban: the "default" pipeline that runs the code and data targets.
using Luban.Datas;
using Luban.Schema;

namespace Luban.Pipeline;

/// <summary>
/// What a pipeline run needs: the config, the target name and the code and data target names.
/// </summary>
public sealed class PipelineArguments
{
    public LubanConfig Config { get; set; }

    public string Target { get; set; }

    public string SchemaCollector { get; set; }

    public List<string> CodeTargets { get; set; } = new();

    public List<string> DataTargets { get; set; } = new();

    public bool ForceLoadTableDatas { get; set; }

    public List<string> IncludeTags { get; set; } = new();

    public List<string> ExcludeTags { get; set; } = new();

    public List<string> OutputTables { get; set; } = new();

    /// <summary>
    /// A system time-zone id for date-times; null means UTC.
    /// </summary>
    public string TimeZone { get; set; }

    public List<string> CustomArgs { get; set; }

    public Dictionary<string, string> Variants { get; set; }
}

public interface IPipeline
{
    void Run(PipelineArguments args);
}

public sealed class PipelineManager
{
    public static PipelineManager Ins { get; } = new();

    public IPipeline CreatePipeline(string name)
    {
        return name == "default" ? new DefaultPipeline() : throw new ArgumentException($"unknown pipeline '{name}'");
    }
}

/// <summary>
/// Loads the schema and the tables' JSON data, then writes each code target's files under the
/// outputCodeDir xarg and each data target's table files under outputDataDir.
/// </summary>
internal sealed class DefaultPipeline : IPipeline
{
    public void Run(PipelineArguments args)
    {
        var target = args.Config.Targets.Find(t => t.Name == args.Target) ?? throw new InvalidOperationException($"unknown target '{args.Target}'");
        var ctx = new GenerationContext
        {
            Config = args.Config,
            Target = target,
            TimeZone = args.TimeZone == null ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(args.TimeZone),
        };
        GenerationContext.Current = ctx;
        SchemaLoader.Load(args.Config, ctx);
        if (args.ForceLoadTableDatas)
        {
            foreach (var table in ctx.ExportTables)
            {
                ctx.Datas[table] = JsonDataLoader.Load(Path.Combine(args.Config.ConfigFileDir, args.Config.DataDir, table.Input), table, ctx);
            }
        }

        foreach (var name in args.CodeTargets)
        {
            var codeTarget = SimpleLauncher.CreateCodeTarget(name);
            codeTarget.ValidateDefinition(ctx);
            Write(OutputDir("outputCodeDir"), codeTarget.Handle(ctx));
        }

        foreach (var name in args.DataTargets)
        {
            var dataTarget = SimpleLauncher.CreateDataTarget(name);
            Write(OutputDir("outputDataDir"), ctx.ExportTables.Select(t => dataTarget.ExportTable(t, ctx.GetTableAllDataList(t))).ToList());
        }
    }

    private static string OutputDir(string xarg)
    {
        return SimpleLauncher.XArgs.TryGetValue(xarg, out var dir) ? dir : throw new InvalidOperationException($"xarg '{xarg}' is required");
    }

    private static void Write(string dir, List<OutputFile> files)
    {
        foreach (var file in files)
        {
            var path = Path.Combine(dir, file.File);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (file.Content is byte[] bytes)
            {
                File.WriteAllBytes(path, bytes);
            }
            else
            {
                File.WriteAllText(path, (string)file.Content);
            }
        }
    }
}
