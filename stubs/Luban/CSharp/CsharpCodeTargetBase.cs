// Stand-in for Luban: the C# code target base that renders a target's Scriban templates.
using System.Reflection;
using Luban.CodeTarget;
using Luban.CSharp.TemplateExtensions;
using Luban.TemplateExtensions;
using Scriban;
using Scriban.Runtime;

namespace Luban.CSharp.CodeTarget;

/// <summary>
/// Renders <c>Templates/&lt;target name&gt;/</c> enum.sbn, bean.sbn and table.sbn once per definition
/// (<c>__enum</c>, <c>__bean</c>, <c>__table</c>) and tables.sbn once (<c>__name</c> the manager,
/// <c>__tables</c>); every template also gets <c>__namespace</c>. Files are named
/// <c>&lt;full name&gt;.cs</c>.
/// </summary>
public abstract class CsharpCodeTargetBase : CodeTargetBase
{
    private readonly Dictionary<string, Template> _templates = new();

    public override List<OutputFile> Handle(GenerationContext ctx)
    {
        var files = new List<OutputFile>();
        files.AddRange(ctx.ExportEnums.Select(e => Render("enum", e.FullName, e.NamespaceWithTopModule, ("__enum", e))));
        files.AddRange(ctx.ExportBeans.Select(b => Render("bean", b.FullName, b.NamespaceWithTopModule, ("__bean", b))));
        files.AddRange(ctx.ExportTables.Select(t => Render("table", t.FullName, t.NamespaceWithTopModule, ("__table", t))));
        files.Add(Render("tables", ctx.Target.Manager, ctx.TopModule, ("__name", ctx.Target.Manager), ("__tables", ctx.ExportTables)));
        return files;
    }

    /// <summary>
    /// Pushes the base C# helpers; subclasses add their own after calling this.
    /// </summary>
    protected virtual void OnCreateTemplateContext(TemplateContext ctx)
    {
        ctx.PushGlobal(new TypeTemplateExtension());
        ctx.PushGlobal(new CsharpTemplateExtension());
    }

    private OutputFile Render(string templateName, string fileName, string ns, params (string Name, object Value)[] vars)
    {
        var template = LoadTemplate(templateName);
        var context = new TemplateContext();
        OnCreateTemplateContext(context);
        var globals = new ScriptObject { ["__namespace"] = ns };
        foreach (var (name, value) in vars)
        {
            globals[name] = value;
        }

        context.PushGlobal(globals);
        return new OutputFile(fileName + ".cs", template.Render(context));
    }

    /// <summary>
    /// Reads and parses each template once per target instance.
    /// </summary>
    private Template LoadTemplate(string templateName)
    {
        if (_templates.TryGetValue(templateName, out var cached))
        {
            return cached;
        }

        var dir = GetType().GetCustomAttribute<CodeTargetAttribute>().Name;
        var path = Path.Combine(AppContext.BaseDirectory, "Templates", dir, templateName + ".sbn");
        var template = Template.Parse(File.ReadAllText(path), path);
        if (template.HasErrors)
        {
            throw new InvalidOperationException($"template '{path}': {string.Join("; ", template.Messages)}");
        }

        return _templates[templateName] = template;
    }
}
