/*
 * Defines the menu tables that InteractiveMode shows, with one enum per menu level and an ordered
 * list of MenuOption entries for each. Each entry pairs a value with a display title and a
 * description string, and list order is the order the prompt uses. KnownCommands is a separate
 * case-insensitive set of subcommand names that the interactive code shown here does not read.
 */
namespace DalveNex.Interactive;

/// <summary>
/// 交互模式的菜单目录:一级分组「数据 (Data)」与「多语言 (L10N)」,二级菜单与命令一一对应。
/// </summary>
internal static class MenuCatalog
{
    /// <summary>已知子命令白名单。</summary>
    public static IReadOnlyCollection<string> KnownCommands { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "version",
        "gen",
        "sync",
        "l10n-merge",
        "l10n-compare",
        "l10n-inject",
        "l10n-update",
        "l10n-sync"
    };

    /// <summary>
    /// RunAsync compares against these values: Data and L10n open submenus, and Exit leaves the
    /// loop.
    /// </summary>
    public enum TopChoice
    {
        Data,
        L10n,
        Exit
    }

    /// <summary>
    /// Back returns to the top menu, while Exit terminates the whole process.
    /// </summary>
    public enum DataChoice
    {
        Gen,
        Sync,
        Back,
        Exit
    }

    /// <summary>
    /// Sync here selects CommandKind.L10nSync in RunL10nMenu.
    /// </summary>
    public enum L10nChoice
    {
        Merge,
        Compare,
        Inject,
        Update,
        Sync,
        Back,
        Exit
    }

    /// <summary>
    /// ShowMenu shows only the title; the third string is not displayed by that prompt.
    /// </summary>
    public static IReadOnlyList<MenuOption<TopChoice>> TopLevel { get; } = new[]
    {
        new MenuOption<TopChoice>(TopChoice.Data, "数据 (Data)", "生成与同步表格数据"),
        new MenuOption<TopChoice>(TopChoice.L10n, "多语言 (L10N)", "翻译流程管理"),
        new MenuOption<TopChoice>(TopChoice.Exit, "退出", "结束 dalvenex")
    };

    /// <summary>
    /// Gen and Sync each map to the CommandKind of the same name.
    /// </summary>
    public static IReadOnlyList<MenuOption<DataChoice>> Data { get; } = new[]
    {
        new MenuOption<DataChoice>(DataChoice.Gen, "生成 (gen)", "运行 luban 生成流程"),
        new MenuOption<DataChoice>(DataChoice.Sync, "同步 (sync)", "同步生成的数据到 Unity"),
        new MenuOption<DataChoice>(DataChoice.Back, "返回", "回到上级菜单"),
        new MenuOption<DataChoice>(DataChoice.Exit, "退出", "结束 dalvenex")
    };

    /// <summary>
    /// Listed in the order the L10N steps are run, from merge through sync.
    /// </summary>
    public static IReadOnlyList<MenuOption<L10nChoice>> L10n { get; } = new[]
    {
        new MenuOption<L10nChoice>(L10nChoice.Merge, "合并 (l10n-merge)", "合并 TextTable.xlsx 到 language.xlsx"),
        new MenuOption<L10nChoice>(L10nChoice.Compare, "对比 (l10n-compare)", "对比基线生成翻译差异 diff.xlsx"),
        new MenuOption<L10nChoice>(L10nChoice.Inject, "翻译 (l10n-inject)", "用 LLM 翻译 diff.xlsx 中缺失语言"),
        new MenuOption<L10nChoice>(L10nChoice.Update, "更新 (l10n-update)", "将翻译写回 language/TextTable"),
        new MenuOption<L10nChoice>(L10nChoice.Sync, "同步 (l10n-sync)", "导出各语言 JSON 到 Unity"),
        new MenuOption<L10nChoice>(L10nChoice.Back, "返回", "回到上级菜单"),
        new MenuOption<L10nChoice>(L10nChoice.Exit, "退出", "结束 dalvenex")
    };
}
