/*
 * Runs a console menu loop around the CLI commands. It first provisions the config file and stops
 * early if a template had to be written or the console cannot prompt. It then alternates between a
 * top-level selection and one of two submenus until the user exits. Each submenu item maps to a
 * CommandKind that is handed to the command runner, and its exit code is printed before a key
 * wait. All console I/O and command execution go through delegates fixed by the constructor chain:
 * the public constructor wires the real console and CommandDispatch, while the internal one lets
 * each step be replaced.
 */
using DalveNex.Configuration;
using Spectre.Console;
using static DalveNex.Interactive.MenuCatalog;

namespace DalveNex.Interactive;

/// <summary>
/// 交互模式:一级菜单「数据 (Data)」/「多语言 (L10N)」,二级菜单直接映射各命令。
/// 复用 <see cref="CommandDispatch"/> 执行命令,确保与命令行模式行为一致。
/// </summary>
internal sealed class InteractiveMode
{
    private readonly IAnsiConsole _console;
    /// <summary>
    /// Given the config path, reports whether a template was written; RunAsync leaves without
    /// showing any menu when one was.
    /// </summary>
    private readonly Func<string, CliConfigProvisionResult> _ensureTemplate;
    /// <summary>
    /// Receives the command kind and config path and yields the exit code that RunAndReport prints.
    /// </summary>
    private readonly Func<CommandKind, string, Task<int>> _runCommand;
    /// <summary>
    /// Used only to pause after each command so its result stays on screen before the menu redraws.
    /// </summary>
    private readonly Func<ConsoleKeyInfo> _readKey;
    private readonly Func<TopChoice> _selectTop;
    private readonly Func<DataChoice> _selectData;
    private readonly Func<L10nChoice> _selectL10n;
    /// <summary>
    /// Checked once, before the loop starts.
    /// </summary>
    private readonly Func<bool> _isInteractive;

    public static Task<int> Run(string configPath)
        => new InteractiveMode().RunAsync(configPath);

    public InteractiveMode() : this(AnsiConsole.Console) { }

    private InteractiveMode(IAnsiConsole console)
        : this(console,
            path => new CliConfigLoader(path).EnsureTemplate(),
            (k, cfg) =>
            {
                // Each execution gets a fresh context from NewContext rather than a shared one.
                var (command, settings) = CommandDispatch.Build(k, cfg);
                return command.Execute(CommandDispatch.NewContext(), settings);
            },
            () => Console.ReadKey(true),
            () => ShowMenu(TopLevel, "请选择操作", console),
            () => ShowMenu(Data, "数据", console),
            () => ShowMenu(L10n, "多语言 (L10N)", console),
            () => console.Profile.Capabilities.Interactive)
    {
    }

    /// <summary>测试注入构造函数:可替换配置加载、命令执行、按键读取与选择。</summary>
    internal InteractiveMode(
        IAnsiConsole console,
        Func<string, CliConfigProvisionResult> ensureTemplate,
        Func<CommandKind, string, Task<int>> runCommand,
        Func<ConsoleKeyInfo> readKey,
        Func<TopChoice> selectTop,
        Func<DataChoice> selectData,
        Func<L10nChoice> selectL10n,
        Func<bool>? isInteractive = null)
    {
        _console = console;
        _ensureTemplate = ensureTemplate;
        _runCommand = runCommand;
        _readKey = readKey;
        _selectTop = selectTop;
        _selectData = selectData;
        _selectL10n = selectL10n;
        // When no probe is passed, this falls back to the same capability check the default
        // constructor uses.
        _isInteractive = isInteractive ?? (() => console.Profile.Capabilities.Interactive);
    }

    /// <summary>
    /// Scans every argument, so a later --config overrides an earlier one:
    /// ["--config=a.json","--config","b.json"] gives "b.json". Empty or whitespace values such as
    /// "--config=" give null so the caller uses the default path.
    /// </summary>
    public static string? TryExtractConfigPath(string[] args)
    {
        string? explicitPath = null;
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            if (a.StartsWith("--config=", StringComparison.Ordinal))
            {
                // Adding one to the length also skips the "=", so "--config=x.json" yields
                // "x.json".
                explicitPath = a[("--config".Length + 1)..];
            }
            else if (string.Equals(a, "--config", StringComparison.Ordinal))
            {
                // A following token starting with "--" is treated as another option, not a path,
                // and is left for the next iteration to examine.
                if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    // The pre-increment consumes the value so the loop does not re-examine it as
                    // an option.
                    explicitPath = args[++i];
                }
                else
                {
                    explicitPath = null; // --config 后面未跟路径:走回退串联
                }
            }
        }

        return string.IsNullOrWhiteSpace(explicitPath) ? null : explicitPath;
    }

    public async Task<int> RunAsync(string? configPath)
    {
        string path = configPath ?? CliConfigLoader.GetDefaultPath();
        CliConfigProvisionResult provision = _ensureTemplate(path);
        if (provision.TemplateCreated)
        {
            _console.MarkupLine($"[yellow]已生成配置模板:[/] [bold]{Markup.Escape(provision.ConfigPath)}[/]\n请编辑后重新运行。");
            return 0;
        }

        // This runs after provisioning, so a missing config still gets its template even where
        // menus cannot be shown.
        if (!_isInteractive())
        {
            PrintNonInteractiveNotice();
            return 0;
        }

        try
        {
            // Data continues explicitly and L10n falls through to the next iteration; only Exit
            // breaks out.
            while (true)
            {
                TopChoice choice = _selectTop();
                if (choice == TopChoice.Exit)
                {
                    break;
                }

                if (choice == TopChoice.Data)
                {
                    await RunDataMenu(path);
                    continue;
                }

                if (choice == TopChoice.L10n)
                {
                    await RunL10nMenu(path);
                }
            }

            return 0;
        }
        catch (NotSupportedException)
        {
            // Returns 0 here too, matching the pre-check path.
            PrintNonInteractiveNotice();
            return 0;
        }
    }

    /// <summary>
    /// 交互提示在非交互环境下会抛出 <see cref="NotSupportedException"/>；
    /// 这里给用户一个可理解的说明，而不是抛出未捕获异常。
    /// </summary>
    private void PrintNonInteractiveNotice()
    {
        _console.MarkupLine("[yellow]交互模式需要支持 ANSI 的交互式终端。[/]\n请在终端中直接运行 dalvenex,或使用命令行模式,例如:dalvenex gen --help");
    }

    /// <summary>
    /// Loops until Back, so after each command this submenu is shown again rather than the top
    /// level.
    /// </summary>
    private async Task RunDataMenu(string configPath)
    {
        while (true)
        {
            DataChoice choice = _selectData();
            switch (choice)
            {
                case DataChoice.Gen:
                    await RunAndReport(CommandKind.Gen, configPath);
                    break;
                case DataChoice.Sync:
                    await RunAndReport(CommandKind.Sync, configPath);
                    break;
                case DataChoice.Back:
                    return;
                case DataChoice.Exit:
                    // The process ends here with code 0, so RunAsync never returns to its caller
                    // for this choice.
                    Environment.Exit(0);
                    return;
            }
        }
    }

    private async Task RunL10nMenu(string configPath)
    {
        while (true)
        {
            L10nChoice choice = _selectL10n();
            switch (choice)
            {
                case L10nChoice.Merge:
                    await RunAndReport(CommandKind.Merge, configPath);
                    break;
                case L10nChoice.Compare:
                    await RunAndReport(CommandKind.Compare, configPath);
                    break;
                case L10nChoice.Inject:
                    await RunAndReport(CommandKind.Inject, configPath);
                    break;
                case L10nChoice.Update:
                    await RunAndReport(CommandKind.Update, configPath);
                    break;
                case L10nChoice.Sync:
                    // The L10N Sync entry maps to L10nSync, a different command from the data
                    // menu's Sync.
                    await RunAndReport(CommandKind.L10nSync, configPath);
                    break;
                case L10nChoice.Back:
                    return;
                case L10nChoice.Exit:
                    Environment.Exit(0);
                    return;
            }
        }
    }

    private async Task RunAndReport(CommandKind kind, string configPath)
    {
        // A nonzero code is only reported, not thrown, and the calling submenu keeps looping.
        int code = await _runCommand(kind, configPath);
        if (code == 0)
        {
            _console.MarkupLine("[green]✓ 完成[/]");
        }
        else
        {
            _console.MarkupLine($"[red]✗ 失败 (退出码 {code})[/]");
        }

        _console.MarkupLine("[grey]按任意键继续...[/]");
        _readKey();
    }

    /// <summary>
    /// Choices are added in list order, so the catalog order is the on-screen order.
    /// </summary>
    private static T ShowMenu<T>(IReadOnlyList<MenuOption<T>> options, string title, IAnsiConsole console)
    {
        SelectionPrompt<T> prompt = new SelectionPrompt<T>()
            .Title(title);
        foreach (MenuOption<T> opt in options)
        {
            prompt.AddChoice(opt.Value);
        }

        // The converter turns each enum value back into its Title, so the prompt shows titles, not
        // enum names.
        prompt.Converter = value => FindTitle(options, value);
        return prompt.Show(console);
    }

    private static string FindTitle<T>(IReadOnlyList<MenuOption<T>> options, T value)
    {
        foreach (MenuOption<T> o in options)
        {
            if (EqualityComparer<T>.Default.Equals(o.Value, value))
            {
                return o.Title;
            }
        }

        // For a value not in the list this falls back to ToString, or an empty string for null.
        return value?.ToString() ?? "";
    }
}
