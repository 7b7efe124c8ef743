/*
 * Renders a progress task's value and maximum as whole numbers, green while running and plain once
 * finished.
 */
namespace DalveNex.Commands;

using Spectre.Console;
using Spectre.Console.Rendering;

/// <summary>
/// 简洁的 N / M 计数列：进行中显示为绿色，完成后使用默认样式。
/// </summary>
internal sealed class CellCountColumn : ProgressColumn
{
    public override IRenderable Render(RenderOptions options, ProgressTask task, TimeSpan deltaTime)
    {
        var style = task.IsFinished
            ? Style.Plain
            : new Style(foreground: Color.Green);  // 绿数字 = 完成中状态指示
        return new Text(Format(task.Value, task.MaxValue), style);
    }

    /// <summary>
    /// Value is clamped to max before truncation, so 7.9 of 5 shows "5 / 5" and 2.9 of 5 shows "2 /
    /// 5".
    /// </summary>
    internal static string Format(double value, double max)
        => $"{(int)Math.Min(value, max)} / {(int)max}";
}
