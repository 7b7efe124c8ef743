/*
 * Immutable location for MemoryPack write checks; ForBean and ForField return narrowed copies, and
 * ToString renders the location as a path.
 */
using System.Linq;

namespace Luban.MemoryPack.DataTarget;

/// <summary>
/// 用于描述 MemoryPack 协议写出正确性检查的上下文
/// </summary>
internal readonly record struct MemoryPackWriteContext(string Table, string Bean = null, string Field = null)
{
    public MemoryPackWriteContext ForBean(string bean)
    {
        // Clears Field so a field left from the previous bean is not reported.
        return this with { Bean = bean, Field = null };
    }

    public MemoryPackWriteContext ForField(string field)
    {
        return this with { Field = field };
    }

    public override string ToString()
    {
        // Blank parts are skipped, so Table "item" with Field "id" gives "item -> id".
        return string.Join(" -> ", (new[] { Table, Bean, Field }).Where(x => !string.IsNullOrWhiteSpace(x)));
    }
}
