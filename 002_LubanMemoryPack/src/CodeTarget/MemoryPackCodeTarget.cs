/*
 * Plugs MemoryPack into C# code generation under the "memorypack" target name: definitions pass
 * the base C# checks and then MemoryPack validation, and templates get MemoryPack helpers pushed
 * on top of the base C# globals.
 */
using Luban.CodeTarget;
using Luban.CSharp.CodeTarget;
using Luban.CSharp.TemplateExtensions;
using Luban.MemoryPack.Schema;
using Luban.MemoryPack.TemplateExtensions;
using Luban.Types;
using Luban.Utils;
using Scriban;

namespace Luban.MemoryPack.CodeTarget;

[CodeTarget("memorypack")]
public sealed class MemoryPackCodeTarget : CsharpCodeTargetBase
{
    public override void ValidateDefinition(GenerationContext ctx)
    {
        base.ValidateDefinition(ctx);
        MemoryPackDefinitionValidator.Validate(ctx);
    }

    protected override void OnCreateTemplateContext(TemplateContext ctx)
    {
        base.OnCreateTemplateContext(ctx);

        ctx.PushGlobal(new MemoryPackTemplateExtension());
    }
}
