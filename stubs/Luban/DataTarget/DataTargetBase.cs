// Stand-in for Luban: data targets.
using Luban.Defs;

namespace Luban.DataTarget;

/// <summary>
/// Registers a data target under a name.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class DataTargetAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

/// <summary>
/// Writes each table's records to one data file.
/// </summary>
public abstract class DataTargetBase
{
    protected abstract string DefaultOutputFileExt { get; }

    protected string OutputFileExt => DefaultOutputFileExt;

    public abstract OutputFile ExportTable(DefTable table, List<Record> records);

    protected OutputFile CreateOutputFile(string path, byte[] content) => new(path, content);
}
