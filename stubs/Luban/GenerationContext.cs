// Stand-in for Luban: the definitions and data of one generation run.
using Luban.Defs;

namespace Luban;

/// <summary>
/// What code and data targets see: the target, its top module, the definitions and the records.
/// </summary>
public sealed class GenerationContext
{
    public static LubanConfig GlobalConf { get; set; }

    /// <summary>
    /// The context of the pipeline run in progress.
    /// </summary>
    public static GenerationContext Current { get; internal set; }

    public LubanConfig Config { get; init; }

    public LubanTarget Target { get; init; }

    public string TopModule => Target.TopModule ?? "";

    /// <summary>
    /// The zone that date-times are read in; UTC when the pipeline names none.
    /// </summary>
    public TimeZoneInfo TimeZone { get; init; }

    public List<DefEnum> ExportEnums { get; } = new();

    public List<DefBean> ExportBeans { get; } = new();

    public List<DefTable> ExportTables { get; } = new();

    internal Dictionary<DefTable, List<Record>> Datas { get; } = new();

    public List<Record> GetTableAllDataList(DefTable table) => Datas.TryGetValue(table, out var records) ? records : new List<Record>();

    /// <summary>
    /// Finds a bean by its name in <paramref name="module"/> first, then by full name.
    /// </summary>
    public DefBean FindBean(string name, string module) => Find(ExportBeans, name, module);

    public DefEnum FindEnum(string name, string module) => Find(ExportEnums, name, module);

    public DefTable FindTable(string name, string module) => Find(ExportTables, name, module);

    private static T Find<T>(List<T> defs, string name, string module) where T : DefTypeBase
    {
        return defs.Find(d => d.FullName == (module.Length == 0 ? name : module + "." + name)) ?? defs.Find(d => d.FullName == name);
    }
}

/// <summary>
/// A file a target produced: its path relative to the output folder and its text or bytes.
/// </summary>
public sealed record OutputFile(string File, object Content);
