// Stand-in for Luban: the definitions (enums, beans, fields, tables) built from the XML schema.
using Luban.RawDefs;
using Luban.Types;

namespace Luban.Defs;

/// <summary>
/// A named definition inside a module (namespace).
/// </summary>
public abstract class DefTypeBase
{
    public string Name { get; init; }

    public string Namespace { get; init; } = "";

    public string FullName => Namespace.Length == 0 ? Name : Namespace + "." + Name;

    /// <summary>
    /// The namespace prefixed with the current target's top module.
    /// </summary>
    public string NamespaceWithTopModule => string.Join(".", new[] { GenerationContext.Current?.TopModule, Namespace }.Where(s => !string.IsNullOrEmpty(s)));

    public string FullNameWithTopModule => NamespaceWithTopModule.Length == 0 ? Name : NamespaceWithTopModule + "." + Name;

    /// <summary>
    /// The type mappers; null when the definition has none.
    /// </summary>
    public List<TypeMapper> TypeMappers { get; init; }
}

public sealed record EnumItem(string Name, int Value);

public sealed class DefEnum : DefTypeBase
{
    public List<EnumItem> Items { get; } = new();
}

public sealed class DefField
{
    public string Name { get; init; }

    /// <summary>
    /// The type as written in the schema, e.g. <c>list,int#ref=TbItem</c>.
    /// </summary>
    public string Type { get; init; }

    public TType CType { get; internal set; }

    /// <summary>
    /// The groups of the field's <c>group</c> attribute; empty means the config's default groups.
    /// </summary>
    public List<string> Groups { get; init; } = new();

    public DefBean HostType { get; init; }
}

/// <summary>
/// A bean; it is abstract when other beans name it as their <c>parent</c>.
/// </summary>
public sealed class DefBean : DefTypeBase
{
    public string Parent { get; init; } = "";

    public DefBean ParentDefType { get; internal set; }

    public bool IsValueType { get; init; }

    public List<DefField> Fields { get; } = new();

    public List<DefBean> Children { get; } = new();

    public bool IsAbstractType => Children.Count > 0;

    /// <summary>
    /// The parent's hierarchy fields followed by the bean's own.
    /// </summary>
    public List<DefField> HierarchyFields => (ParentDefType?.HierarchyFields ?? new List<DefField>()).Concat(Fields).ToList();

    public List<DefField> HierarchyExportFields => HierarchyFields.Where(Utils.FieldExtensions.NeedExport).ToList();

    /// <summary>
    /// The bean's own exported fields, the ones its class declares.
    /// </summary>
    public List<DefField> ExportFields => Fields.Where(Utils.FieldExtensions.NeedExport).ToList();

    /// <summary>
    /// All non-abstract descendants, depth first in schema order.
    /// </summary>
    public List<DefBean> HierarchyNotAbstractChildren =>
        Children.SelectMany(c => c.IsAbstractType ? c.HierarchyNotAbstractChildren : new List<DefBean> { c }).ToList();

    public bool IsAssignableFrom(DefBean bean)
    {
        for (var b = bean; b != null; b = b.ParentDefType)
        {
            if (b == this)
            {
                return true;
            }
        }

        return false;
    }
}

public enum TableMode
{
    ONE,
    MAP,
    LIST,
}

/// <summary>
/// A table: its value bean, mode, index fields and JSON input file (relative to the data dir).
/// </summary>
public sealed class DefTable : DefTypeBase
{
    public string ValueType { get; init; }

    public string Index { get; init; } = "";

    public TableMode Mode { get; init; }

    public string Input { get; init; }

    public TBean ValueTType { get; internal set; }

    /// <summary>
    /// The index fields: the key of a map table, the optional indexes of a list table.
    /// </summary>
    public List<DefField> IndexList { get; internal set; } = new();

    public DefField IndexField => IsMapTable ? IndexList[0] : null;

    public TType KeyTType => IndexField?.CType;

    public bool IsMapTable => Mode == TableMode.MAP;

    public bool IsListTable => Mode == TableMode.LIST;

    public bool IsSingletonTable => Mode == TableMode.ONE;

    /// <summary>
    /// The data file's name without extension, e.g. <c>item_tbitem</c>.
    /// </summary>
    public string OutputDataFile => FullName.Replace('.', '_').ToLowerInvariant();
}

/// <summary>
/// One record of a table.
/// </summary>
public sealed class Record(Datas.DBean data)
{
    public Datas.DBean Data { get; } = data;
}
