// Stand-in for Luban: template helpers about field types and refs.
using Luban.Defs;
using Luban.Types;
using Scriban.Runtime;

namespace Luban.TemplateExtensions;

/// <summary>
/// Refs are a <c>#ref=&lt;table&gt;</c> tag on a field's type (single-value ref) or on the element
/// or map value type of a container field (collection ref).
/// </summary>
public sealed class TypeTemplateExtension : ScriptObject
{
    public static bool CanGenerateRef(DefField field)
    {
        return field.CType.ElementType == null && FindRefTable(field.CType, field) != null;
    }

    public static bool CanGenerateCollectionRef(DefField field)
    {
        return field.CType.ElementType != null && FindRefTable(field.CType.ElementType, field) != null;
    }

    /// <summary>
    /// The table a single-value ref names, looked up in the field's module first; null when none.
    /// </summary>
    public static DefTable GetRefTable(DefField field)
    {
        return FindRefTable(field.CType, field);
    }

    private static DefTable FindRefTable(TType type, DefField field)
    {
        return type.Tags.TryGetValue("ref", out var table) ? GenerationContext.Current.FindTable(table, field.HostType.Namespace) : null;
    }
}
