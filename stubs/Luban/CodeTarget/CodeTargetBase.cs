// Stand-in for Luban: code targets.
namespace Luban.CodeTarget;

/// <summary>
/// Registers a code target under a name.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class CodeTargetAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

/// <summary>
/// Checks the definitions, then produces the code files of a generation run.
/// </summary>
public abstract class CodeTargetBase
{
    public virtual void ValidateDefinition(GenerationContext ctx)
    {
    }

    public abstract List<OutputFile> Handle(GenerationContext ctx);
}
