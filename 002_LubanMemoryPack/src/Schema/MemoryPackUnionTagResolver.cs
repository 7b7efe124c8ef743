/*
 * Maps a concrete bean to its ushort union tag, which is its zero-based position among the
 * abstract base's non-abstract children, after checking that the base is abstract and contains it.
 */
using Luban.Defs;

namespace Luban.MemoryPack.Schema;

internal static class MemoryPackUnionTagResolver
{
    public static ushort GetTag(DefBean declaredBase, DefBean concrete)
    {
        if (!declaredBase.IsAbstractType)
        {
            throw new InvalidOperationException($"MemoryPack union base '{declaredBase.FullName}' is not abstract");
        }

        int index = declaredBase.HierarchyNotAbstractChildren.IndexOf(concrete);
        if (index < 0)
        {
            throw new InvalidOperationException($"MemoryPack union '{declaredBase.FullName}' has no variant for '{concrete.FullName}'");
        }

        MemoryPackDefinitionValidator.ValidateUnionVariantCount(declaredBase.FullName, declaredBase.HierarchyNotAbstractChildren.Count);
        // The count check above keeps the index within 0 to 65535, so this checked cast does not
        // overflow.
        return checked((ushort)index);
    }
}
