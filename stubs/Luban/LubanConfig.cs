// Stand-in for Luban: the luban.conf model.
namespace Luban;

/// <summary>
/// luban.conf: groups, schema files, data dir, targets and xargs; paths are relative to
/// <see cref="ConfigFileDir"/>.
/// </summary>
public sealed class LubanConfig
{
    public List<LubanGroup> Groups { get; set; } = new();

    public List<SchemaFileInfo> SchemaFiles { get; set; } = new();

    public string DataDir { get; set; } = "";

    public List<LubanTarget> Targets { get; set; } = new();

    public List<string> Xargs { get; set; } = new();

    public string ConfigFileDir { get; set; } = "";
}

/// <summary>
/// Group names; the default groups hold the fields that name no group.
/// </summary>
public sealed class LubanGroup
{
    public List<string> Names { get; set; } = new();

    public bool Default { get; set; }
}

/// <summary>
/// An XML schema file or a folder of them.
/// </summary>
public sealed class SchemaFileInfo
{
    public string FileName { get; set; } = "";
}

/// <summary>
/// A target: its groups, the name of the generated tables manager and the top module (namespace).
/// </summary>
public sealed class LubanTarget
{
    public string Name { get; set; } = "";

    public string Manager { get; set; } = "Tables";

    public List<string> Groups { get; set; } = new();

    public string TopModule { get; set; } = "";
}
