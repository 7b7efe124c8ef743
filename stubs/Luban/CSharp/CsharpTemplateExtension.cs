// Stand-in for Luban: C# template helpers.
using Scriban.Runtime;

namespace Luban.CSharp.TemplateExtensions;

public sealed class CsharpTemplateExtension : ScriptObject
{
    /// <summary>
    /// A file-scoped namespace declaration, or nothing for the global namespace.
    /// </summary>
    public static string NamespaceDeclaration(string ns)
    {
        return string.IsNullOrEmpty(ns) ? "" : $"namespace {ns};";
    }
}
