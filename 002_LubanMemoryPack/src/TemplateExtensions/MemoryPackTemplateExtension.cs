using System.Linq;
using Luban.CSharp.TypeVisitors;
using Luban.Defs;
using Luban.MemoryPack.Schema;
using Luban.MemoryPack.TypeVisitors;
using Luban.TemplateExtensions;
using Luban.Types;
using Scriban.Runtime;

namespace Luban.MemoryPack.TemplateExtensions;

public sealed class MemoryPackTemplateExtension : ScriptObject
{
    /// <summary>
    /// The zero-based index of <paramref name="concrete"/> among the non-abstract children in the
    /// hierarchy of <paramref name="declaredBase"/>.
    /// </summary>
    public static ushort MemoryPackUnionTag(DefBean declaredBase, DefBean concrete)
    {
        return MemoryPackUnionTagResolver.GetTag(declaredBase, concrete);
    }

    /// <summary>
    /// The full name of the bean including the top module, or an empty string when the bean is null.
    /// </summary>
    public static string MemoryPackBeanTypeName(DefBean bean)
    {
        return bean?.FullNameWithTopModule ?? string.Empty;
    }

    public static string MemoryPackDeclaringTypeName(TType type)
    {
        return type.Apply(MemoryPackDeclaringTypeNameVisitor.Ins);
    }

    /// <summary>
    /// True for non-nullable types whose raw C# type is nullable.
    /// </summary>
    public static bool MemoryPackNeedsInitializer(TType type)
    {
        return !type.IsNullable && type.Apply(Luban.CSharp.TypeVisitors.IsRawNullableTypeVisitor.Ins);
    }

    /// <summary>
    /// Null and empty input come back unchanged; "ItemTable" becomes "itemTable". Applied to a
    /// referenced table's full name with '.' as '_' ("a.ItemTable" becomes "a_ItemTable"), it gives
    /// the table's parameter name, so tables sharing a name in different modules stay apart.
    /// </summary>
    public static string MemoryPackLowerFirst(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        return char.ToLowerInvariant(value[0]) + value.Substring(1);
    }

    /// <summary>
    /// The full name of the first table referenced by <paramref name="bean"/> in ordinal order.
    /// Empty string when the bean references no table.
    /// </summary>
    public static string MemoryPackBeanRefTableName(DefBean bean)
    {
        var refs = CollectBeanRefs(bean);
        return refs.Count > 0 ? refs[0].FullNameWithTopModule : string.Empty;
    }

    /// <summary>
    /// All tables referenced by <paramref name="bean"/>, sorted by full name.
    /// </summary>
    public static IReadOnlyList<RefTableInfo> MemoryPackBeanRefs(DefBean bean)
    {
        return CollectBeanRefs(bean);
    }

    /// <summary>
    /// Collects every *distinct* referenced table used by any of the export tables, plus the
    /// per-table reference information for the tables whose value bean has refs.
    /// </summary>
    public static RefGroups MemoryPackCollectRefGroups(IReadOnlyList<DefTable> exportTables)
    {
        // Keys compare ordinally, so names differing only in case count as distinct tables; TryAdd
        // keeps the first entry seen for a name.
        var referencedByFullName = new Dictionary<string, RefTableInfo>(StringComparer.Ordinal);
        var tablesNeedingResolve = new List<RefTableResolveInfo>();

        foreach (var table in exportTables)
        {
            // Tables whose value type has no bean contribute no refs and get no resolve entry.
            var valueBean = table.ValueTType?.DefBean;
            if (valueBean == null)
            {
                continue;
            }

            var usages = CollectBeanRefs(valueBean);
            foreach (var usage in usages)
            {
                referencedByFullName.TryAdd(usage.FullNameWithTopModule, usage);
            }

            // Only tables whose value bean holds at least one ref are listed for resolving.
            if (usages.Count > 0)
            {
                tablesNeedingResolve.Add(new RefTableResolveInfo(table, new RefBeanInfo(valueBean, usages)));
            }
        }

        // Sorting makes both lists independent of export-table order and dictionary enumeration
        // order, so generated output is stable.
        var referenced = referencedByFullName.Values.OrderBy(r => r.FullNameWithTopModule, StringComparer.Ordinal).ToList();
        var resolveList = tablesNeedingResolve.OrderBy(t => t.Table.FullNameWithTopModule, StringComparer.Ordinal).ToList();
        return new RefGroups(referenced, resolveList);
    }

    /// <summary>
    /// Yields one entry per referenced table, sorted by full name, so field order does not matter:
    /// fields referring to b.Item, a.Skill, b.Item give [a.Skill, b.Item].
    /// </summary>
    private static List<RefTableInfo> CollectBeanRefs(DefBean bean)
    {
        var result = new List<RefTableInfo>();
        var keys = new HashSet<string>(StringComparer.Ordinal);

        foreach (var field in bean.HierarchyExportFields)
        {
            if (!TypeTemplateExtension.CanGenerateRef(field))
            {
                continue;
            }

            var refTable = TypeTemplateExtension.GetRefTable(field);
            // Skips fields whose ref table is null; a repeated table name fails keys.Add and is
            // dropped.
            if (refTable == null || !keys.Add(refTable.FullNameWithTopModule))
            {
                continue;
            }

            result.Add(new RefTableInfo(refTable.Name, refTable.FullNameWithTopModule, MemoryPackLowerFirst(refTable.FullName.Replace('.', '_'))));
        }

        result.Sort((a, b) => string.CompareOrdinal(a.FullNameWithTopModule, b.FullNameWithTopModule));
        return result;
    }

    public sealed record RefTableInfo(string Name, string FullNameWithTopModule, string ParameterName);

    public sealed record RefBeanInfo(DefBean Bean, IReadOnlyList<RefTableInfo> Refs);

    public sealed record RefTableResolveInfo(DefTable Table, RefBeanInfo ValueBean);

    public sealed record RefGroups(IReadOnlyList<RefTableInfo> ReferencedTables, IReadOnlyList<RefTableResolveInfo> TablesNeedingResolve);
}
