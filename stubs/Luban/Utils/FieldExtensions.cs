// Stand-in for Luban: field helpers.
using Luban.Defs;

namespace Luban.Utils;

public static class FieldExtensions
{
    /// <summary>
    /// True when one of the field's groups (or the config's default groups when it names none) is a
    /// group of the current target.
    /// </summary>
    public static bool NeedExport(this DefField field)
    {
        var ctx = GenerationContext.Current;
        var groups = field.Groups.Count > 0 ? field.Groups : ctx.Config.Groups.Where(g => g.Default).SelectMany(g => g.Names).ToList();
        return groups.Any(ctx.Target.Groups.Contains);
    }
}
