/*
 * Checks the exported beans, enums and tables of a generation context against what the MemoryPack
 * generator supports, and throws InvalidOperationException on the first definition it cannot
 * handle. Validate walks beans, then enums, then tables. ValidateBean rejects type mappers, value
 * types, too many members or union variants, collection refs, and single-value refs reached
 * through nested beans, inheritance or abstract bases. The two count checks are internal so the
 * union tag resolver can reuse the variant limit.
 */
using Luban.CSharp.TemplateExtensions;
using Luban.Defs;
using Luban.TemplateExtensions;
using Luban.Types;

namespace Luban.MemoryPack.Schema;

internal static class MemoryPackDefinitionValidator
{
    public static void Validate(GenerationContext ctx)
    {
        foreach (var bean in ctx.ExportBeans)
        {
            ValidateBean(bean);
        }

        foreach (var enumDef in ctx.ExportEnums)
        {
            ValidateTypeMapper("enum", enumDef.FullName, enumDef.TypeMappers);
        }

        foreach (var table in ctx.ExportTables)
        {
            ValidateTable(table);
        }
    }

    private static void ValidateBean(DefBean bean)
    {
        ValidateTypeMapper("bean", bean.FullName, bean.TypeMappers);
        if (bean.IsValueType)
        {
            throw new InvalidOperationException($"MemoryPack bean '{bean.FullName}' uses unsupported value_type");
        }

        // This runs before the field loop, so an oversized bean fails here even if one of its
        // fields also has a collection ref.
        ValidateObjectMemberCount(bean.FullName, bean.HierarchyExportFields.Count);

        if (bean.IsAbstractType)
        {
            // Only abstract beans act as unions, and their variant count is the number of
            // non-abstract children.
            ValidateUnionVariantCount(bean.FullName, bean.HierarchyNotAbstractChildren.Count);
        }

        foreach (var field in bean.HierarchyExportFields)
        {
            if (TypeTemplateExtension.CanGenerateCollectionRef(field))
            {
                throw new InvalidOperationException($"MemoryPack bean '{bean.FullName}' field '{field.Name}' uses an unsupported " +
                                                   "collection ref; only single-value refs are supported in this iteration");
            }

            // Null for non-bean fields and for beans filtered out by BeanIfRefCapable, so only
            // beans without type mappers that are not value types have their own fields scanned
            // for refs.
            var elementBean = GetFieldElementBean(field);
            if (elementBean != null && HasAnySingleValueRef(elementBean.HierarchyExportFields))
            {
                // The kind only changes the message wording, and TArray, TList and TSet share one
                // wording.
                var kind = field.CType switch
                {
                    TMap => "a map of beans",
                    TArray or TList or TSet => "an array-like of beans",
                    _ => "a nested bean",
                };
                throw new InvalidOperationException($"MemoryPack bean '{bean.FullName}' field '{field.Name}' is {kind} " +
                                                   $"('{elementBean.FullName}') that declares a single-value ref and would " +
                                                   "require recursive ResolveRef; not supported in this iteration");
            }
        }

        // Any parent at all, combined with a ref anywhere in the exported hierarchy fields, is
        // rejected.
        if (bean.ParentDefType != null && HasAnySingleValueRef(bean.HierarchyExportFields))
        {
            throw new InvalidOperationException($"MemoryPack bean '{bean.FullName}' declares a single-value ref while participating " +
                                               $"in an inheritance hierarchy (parent '{bean.ParentDefType.FullName}'); inheritance with refs is " +
                                               "not supported in this iteration");
        }

        // This catches abstract beans that have no parent, because the check above only fires when
        // a parent exists.
        if (bean.IsAbstractType && HasAnySingleValueRef(bean.HierarchyExportFields))
        {
            throw new InvalidOperationException($"MemoryPack abstract bean '{bean.FullName}' declares single-value refs; abstract beans with refs are not supported in this iteration");
        }
    }

    /// <summary>
    /// Returns true at the first field for which CanGenerateRef holds, and an empty list gives
    /// false.
    /// </summary>
    private static bool HasAnySingleValueRef(List<DefField> fields)
    {
        foreach (var field in fields)
        {
            if (TypeTemplateExtension.CanGenerateRef(field))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the bean that the field holds directly or as a map value or collection element; returns
    /// null when there is none or when that bean has type mappers or is a value type.
    /// </summary>
    private static DefBean GetFieldElementBean(DefField field)
    {
        // Only one level is unwrapped: a list of maps of beans yields null, because the list's
        // element is a TMap and not a TBean.
        TType type = field.CType;
        if (type is TMap map)
        {
            return map.ValueType is TBean rangeBean ? BeanIfRefCapable(rangeBean) : null;
        }

        if (type is TArray or TList or TSet)
        {
            return type.ElementType is TBean single ? BeanIfRefCapable(single) : null;
        }

        return type is TBean bean ? BeanIfRefCapable(bean) : null;
    }

    private static DefBean BeanIfRefCapable(TBean bean)
    {
        // One or more type mappers, or a value_type bean, gives null; a null TypeMappers list does
        // not count as having mappers.
        return bean.DefBean.TypeMappers is { Count: > 0 } || bean.DefBean.IsValueType ? null : bean.DefBean;
    }

    private static void ValidateTable(DefTable table)
    {
        // Tables that are not list tables pass, and so do list tables with an empty index list.
        if (table.IsListTable && table.IndexList.Count != 0)
        {
            throw new InvalidOperationException($"MemoryPack table '{table.FullName}' uses unsupported indexed list table");
        }
    }

    private static void ValidateTypeMapper(string definitionKind, string definitionName, List<Luban.RawDefs.TypeMapper> typeMappers)
    {
        // Null and empty lists both pass.
        if (typeMappers != null && typeMappers.Count > 0)
        {
            throw new InvalidOperationException($"MemoryPack {definitionKind} '{definitionName}' uses unsupported typeMapper");
        }
    }

    internal static void ValidateObjectMemberCount(string beanName, int count)
    {
        // A count of 249 is the last one accepted; 250 throws.
        if (count >= 250)
        {
            throw new InvalidOperationException($"MemoryPack bean '{beanName}' has {count} exported hierarchy members; maximum is 249");
        }
    }

    internal static void ValidateUnionVariantCount(string beanName, int count)
    {
        // Up to 65536 variants are accepted, which matches the ushort tag range 0 through 65535.
        if (count > 65536)
        {
            throw new InvalidOperationException($"MemoryPack union '{beanName}' has {count} concrete variants; maximum is 65536");
        }
    }
}
