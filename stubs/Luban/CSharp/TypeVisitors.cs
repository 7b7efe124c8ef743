// Stand-in for Luban: the C# type-name visitors that C# code targets build on.
using Luban.Types;
using Luban.TypeVisitors;

namespace Luban.CSharp.TypeVisitors;

/// <summary>
/// Base of the visitors that write a type's C# declaring name; <see cref="UnderlyingVisitor"/> gives
/// the name without nullability.
/// </summary>
public abstract class DeclaringTypeNameVisitor : DecoratorFuncVisitor<string>
{
    protected ITypeFuncVisitor<string> UnderlyingVisitor => UnderlyingDeclaringTypeNameVisitor.Ins;
}

/// <summary>
/// The C# name of a type: datetime is a Unix time in a long, enums and beans use their full name
/// with the top module.
/// </summary>
public sealed class UnderlyingDeclaringTypeNameVisitor : ITypeFuncVisitor<string>
{
    public static UnderlyingDeclaringTypeNameVisitor Ins { get; } = new();

    public string Accept(TBool type) => "bool";
    public string Accept(TByte type) => "byte";
    public string Accept(TShort type) => "short";
    public string Accept(TInt type) => "int";
    public string Accept(TLong type) => "long";
    public string Accept(TFloat type) => "float";
    public string Accept(TDouble type) => "double";
    public string Accept(TString type) => "string";
    public string Accept(TDateTime type) => "long";
    public string Accept(TEnum type) => type.DefEnum.FullNameWithTopModule;
    public string Accept(TBean type) => type.DefBean.FullNameWithTopModule;
    public string Accept(TArray type) => type.ElementType.Apply(this) + "[]";
    public string Accept(TList type) => $"System.Collections.Generic.List<{type.ElementType.Apply(this)}>";
    public string Accept(TSet type) => $"System.Collections.Generic.HashSet<{type.ElementType.Apply(this)}>";
    public string Accept(TMap type) => $"System.Collections.Generic.Dictionary<{type.KeyType.Apply(this)}, {type.ValueType.Apply(this)}>";
}

/// <summary>
/// True when the C# type is a reference type (string, bean, containers), i.e. can hold null without
/// <c>?</c>.
/// </summary>
public sealed class IsRawNullableTypeVisitor : DecoratorFuncVisitor<bool>
{
    public static IsRawNullableTypeVisitor Ins { get; } = new();

    public override bool DoAccept(TType type) => type is TString or TBean or TArray or TList or TSet or TMap;
}
