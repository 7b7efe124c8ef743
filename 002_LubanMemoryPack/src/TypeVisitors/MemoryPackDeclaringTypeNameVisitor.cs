/*
 * Builds C# declaration text for a type, appending "?" to each nullable type and spelling lists,
 * sets and maps with fully qualified System.Collections.Generic names. Element, key and value
 * types are formatted by this same visitor.
 */
using Luban.CSharp.TypeVisitors;
using Luban.Types;
using Luban.TypeVisitors;

namespace Luban.MemoryPack.TypeVisitors;

internal sealed class MemoryPackDeclaringTypeNameVisitor : DeclaringTypeNameVisitor
{
    public static MemoryPackDeclaringTypeNameVisitor Ins { get; } = new();

    public override string DoAccept(TType type)
    {
        // Types without a collection override take their text from UnderlyingVisitor, and gain "?"
        // only when nullable.
        string text = type.Apply(UnderlyingVisitor);
        if (!type.IsNullable)
        {
            return text;
        }

        return text + "?";
    }

    public override string Accept(TArray type)
    {
        // The trailing "?" marks the array itself as nullable, separately from any "?" on the
        // element text.
        return type.ElementType.Apply(this) + "[]" + (type.IsNullable ? "?" : "");
    }

    public override string Accept(TList type)
    {
        return "System.Collections.Generic.List<" + type.ElementType.Apply(this) + ">" + (type.IsNullable ? "?" : "");
    }

    public override string Accept(TSet type)
    {
        return "System.Collections.Generic.HashSet<" + type.ElementType.Apply(this) + ">" + (type.IsNullable ? "?" : "");
    }

    public override string Accept(TMap type)
    {
        return $"System.Collections.Generic.Dictionary<{type.KeyType.Apply(this)}, {type.ValueType.Apply(this)}>" + (type.IsNullable ? "?" : "");
    }
}
