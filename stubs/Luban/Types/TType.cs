// Stand-in for Luban: the schema types a field can have (scalars, enum, bean and the containers).
using Luban.Defs;
using Luban.TypeVisitors;

namespace Luban.Types;

/// <summary>
/// A field type parsed from the schema; <c>?</c> makes it nullable and <c>#name=value</c> adds a tag.
/// </summary>
public abstract class TType
{
    public bool IsNullable { get; init; }

    public Dictionary<string, string> Tags { get; init; } = new();

    public abstract string TypeName { get; }

    /// <summary>
    /// The element type of an array, list or set and the value type of a map; null otherwise.
    /// </summary>
    public virtual TType ElementType => null;

    public abstract TR Apply<TR>(ITypeFuncVisitor<TR> visitor);
}

public sealed class TBool : TType { public override string TypeName => "bool"; public override TR Apply<TR>(ITypeFuncVisitor<TR> v) => v.Accept(this); }

public sealed class TByte : TType { public override string TypeName => "byte"; public override TR Apply<TR>(ITypeFuncVisitor<TR> v) => v.Accept(this); }

public sealed class TShort : TType { public override string TypeName => "short"; public override TR Apply<TR>(ITypeFuncVisitor<TR> v) => v.Accept(this); }

public sealed class TInt : TType { public override string TypeName => "int"; public override TR Apply<TR>(ITypeFuncVisitor<TR> v) => v.Accept(this); }

public sealed class TLong : TType { public override string TypeName => "long"; public override TR Apply<TR>(ITypeFuncVisitor<TR> v) => v.Accept(this); }

public sealed class TFloat : TType { public override string TypeName => "float"; public override TR Apply<TR>(ITypeFuncVisitor<TR> v) => v.Accept(this); }

public sealed class TDouble : TType { public override string TypeName => "double"; public override TR Apply<TR>(ITypeFuncVisitor<TR> v) => v.Accept(this); }

public sealed class TString : TType { public override string TypeName => "string"; public override TR Apply<TR>(ITypeFuncVisitor<TR> v) => v.Accept(this); }

public sealed class TDateTime : TType { public override string TypeName => "datetime"; public override TR Apply<TR>(ITypeFuncVisitor<TR> v) => v.Accept(this); }

public sealed class TEnum : TType
{
    public DefEnum DefEnum { get; init; }

    public override string TypeName => "enum";

    public override TR Apply<TR>(ITypeFuncVisitor<TR> v) => v.Accept(this);
}

public sealed class TBean : TType
{
    public DefBean DefBean { get; init; }

    public override string TypeName => "bean";

    public override TR Apply<TR>(ITypeFuncVisitor<TR> v) => v.Accept(this);
}

public sealed class TArray : TType
{
    public TType Element { get; init; }

    public override TType ElementType => Element;

    public override string TypeName => "array";

    public override TR Apply<TR>(ITypeFuncVisitor<TR> v) => v.Accept(this);
}

public sealed class TList : TType
{
    public TType Element { get; init; }

    public override TType ElementType => Element;

    public override string TypeName => "list";

    public override TR Apply<TR>(ITypeFuncVisitor<TR> v) => v.Accept(this);
}

public sealed class TSet : TType
{
    public TType Element { get; init; }

    public override TType ElementType => Element;

    public override string TypeName => "set";

    public override TR Apply<TR>(ITypeFuncVisitor<TR> v) => v.Accept(this);
}

public sealed class TMap : TType
{
    public TType KeyType { get; init; }

    public TType ValueType { get; init; }

    public override TType ElementType => ValueType;

    public override string TypeName => "map";

    public override TR Apply<TR>(ITypeFuncVisitor<TR> v) => v.Accept(this);
}
