// Stand-in for Luban: visitors over the schema types.
using Luban.Types;

namespace Luban.TypeVisitors;

/// <summary>
/// Computes a value from a type, one method per kind of type.
/// </summary>
public interface ITypeFuncVisitor<TR>
{
    TR Accept(TBool type);
    TR Accept(TByte type);
    TR Accept(TShort type);
    TR Accept(TInt type);
    TR Accept(TLong type);
    TR Accept(TFloat type);
    TR Accept(TDouble type);
    TR Accept(TString type);
    TR Accept(TDateTime type);
    TR Accept(TEnum type);
    TR Accept(TBean type);
    TR Accept(TArray type);
    TR Accept(TList type);
    TR Accept(TSet type);
    TR Accept(TMap type);
}

/// <summary>
/// A visitor whose every kind of type goes to <see cref="DoAccept"/> unless a subclass overrides it.
/// </summary>
public abstract class DecoratorFuncVisitor<TR> : ITypeFuncVisitor<TR>
{
    public abstract TR DoAccept(TType type);

    public virtual TR Accept(TBool type) => DoAccept(type);
    public virtual TR Accept(TByte type) => DoAccept(type);
    public virtual TR Accept(TShort type) => DoAccept(type);
    public virtual TR Accept(TInt type) => DoAccept(type);
    public virtual TR Accept(TLong type) => DoAccept(type);
    public virtual TR Accept(TFloat type) => DoAccept(type);
    public virtual TR Accept(TDouble type) => DoAccept(type);
    public virtual TR Accept(TString type) => DoAccept(type);
    public virtual TR Accept(TDateTime type) => DoAccept(type);
    public virtual TR Accept(TEnum type) => DoAccept(type);
    public virtual TR Accept(TBean type) => DoAccept(type);
    public virtual TR Accept(TArray type) => DoAccept(type);
    public virtual TR Accept(TList type) => DoAccept(type);
    public virtual TR Accept(TSet type) => DoAccept(type);
    public virtual TR Accept(TMap type) => DoAccept(type);
}
