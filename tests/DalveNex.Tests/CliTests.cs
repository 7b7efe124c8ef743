/*
 * Tests the dalvenex command line end to end: Program.Main for the version command and the first
 * run, the sync command built through CommandDispatch, the interactive menu driven by scripted
 * choices, and how the config path is taken from the arguments. xUnit creates a new instance for
 * each test, so each test gets its own temporary root, which Dispose deletes with everything under
 * it. ConsoleCapture.RunAsync returns the exit code together with the captured console output.
 */
using DalveNex.Interactive;
using Spectre.Console;
using static DalveNex.Interactive.MenuCatalog;

namespace DalveNex.Tests;

public sealed class CliTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("dalvenex-cli-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task Version_prints_version_and_details_with_verbose()
    {
        var (code, output) = await ConsoleCapture.RunAsync(() => Program.Main(["version"]));
        var (verboseCode, verbose) = await ConsoleCapture.RunAsync(() => Program.Main(["version", "-v"]));

        Assert.Equal(0, code);
        Assert.Contains("dalvenex 0.2.0", output);
        Assert.DoesNotContain("runtime", output);
        Assert.Equal(0, verboseCode);
        Assert.Contains("runtime: .NET 10.0", verbose);
    }

    [Fact]
    public async Task First_run_writes_the_template_and_stops_for_a_command_and_the_menu()
    {
        // Two separate folders are used so that both the command run and the menu run find no
        // config and take the first-run path.
        var commandConfig = Path.Combine(_root, "a", "cfg.json");
        var menuConfig = Path.Combine(_root, "b", "cfg.json");

        var (code, output) = await ConsoleCapture.RunAsync(() => Program.Main(["sync", "--config", commandConfig]));
        // The --config=path form with no command goes to the interactive menu, which reports the
        // new template in its own wording.
        var (menuCode, menuOutput) = await ConsoleCapture.RunAsync(() => Program.Main([$"--config={menuConfig}"]));

        Assert.Equal(0, code);
        Assert.Contains("Created dalvenex config template", output);
        Assert.Contains("unitySyncDir", File.ReadAllText(commandConfig));
        Assert.Equal(0, menuCode);
        Assert.Contains("已生成配置模板", menuOutput);
        Assert.True(File.Exists(menuConfig));
    }

    [Fact]
    public async Task Sync_copies_generated_files_removes_stale_copies_and_rejects_an_empty_snapshot()
    {
        var config = WriteWorkspace();
        var scripts = Path.Combine(_root, "work", "Generated", "c", "Scripts");
        var target = Path.Combine(_root, "unity", "Generated");

        // The workspace holds item.memorypack, but the target gets item.bytes, so sync changes
        // that extension while copying.
        Assert.Equal(0, await RunSync(config));
        Assert.Equal("class A {}", File.ReadAllText(Path.Combine(target, "Scripts", "A.cs")));
        Assert.True(File.Exists(Path.Combine(target, "Scripts", "Sub", "B.cs")));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(target, "Datas", "item.bytes")));

        // A second sync after B.cs is removed from the source must also remove the earlier copy
        // from the target.
        File.Delete(Path.Combine(scripts, "Sub", "B.cs"));
        Assert.Equal(0, await RunSync(config));
        Assert.False(File.Exists(Path.Combine(target, "Scripts", "Sub", "B.cs")));

        // With A.cs gone, no script files are left under Scripts (only the empty Sub folder). Sync
        // must then fail and leave the target untouched, which the check on A.cs below confirms.
        File.Delete(Path.Combine(scripts, "A.cs"));
        var (code, output) = await ConsoleCapture.RunAsync(() => RunSync(config));
        Assert.NotEqual(0, code);
        Assert.Contains("snapshot is missing", output);
        Assert.True(File.Exists(Path.Combine(target, "Scripts", "A.cs")));
    }

    [Fact]
    public async Task Menu_runs_sync_through_the_command_dispatch_and_returns()
    {
        var config = WriteWorkspace();
        var writer = new StringWriter();
        // The queues script the menu: the top level picks Data and then Exit, and the data menu
        // picks Sync and then Back. Dequeue throws if the menu asks for more choices than were
        // queued, and the Assert.Empty checks at the end prove every choice was used.
        var tops = new Queue<TopChoice>([TopChoice.Data, TopChoice.Exit]);
        var data = new Queue<DataChoice>([DataChoice.Sync, DataChoice.Back]);
        // The runner delegate builds and executes commands through the same CommandDispatch that
        // RunSync uses; the remaining delegates return fixed answers.
        var mode = new InteractiveMode(
            ConsoleCapture.Create(writer),
            path => new Configuration.CliConfigLoader(path).EnsureTemplate(),
            (kind, path) =>
            {
                var (command, settings) = CommandDispatch.Build(kind, path);
                return command.Execute(CommandDispatch.NewContext(), settings);
            },
            () => default,
            tops.Dequeue,
            data.Dequeue,
            () => L10nChoice.Back,
            () => true);

        var code = await mode.RunAsync(config);

        Assert.Equal(0, code);
        Assert.Contains("✓ 完成", writer.ToString());
        Assert.True(File.Exists(Path.Combine(_root, "unity", "Generated", "Datas", "item.bytes")));
        Assert.Empty(tops);
        Assert.Empty(data);
    }

    /// <summary>
    /// A bare --config followed by another option, a trailing bare --config, and an empty --config=
    /// all give null. With two values, the later one wins.
    /// </summary>
    [Theory]
    [InlineData(new string[0], null)]
    [InlineData(new[] { "--config", "a.json" }, "a.json")]
    [InlineData(new[] { "--config=a.json", "--config=b.json" }, "b.json")]
    [InlineData(new[] { "--config", "--other" }, null)]
    [InlineData(new[] { "--config=a.json", "--config" }, null)]
    [InlineData(new[] { "--config=" }, null)]
    public void TryExtractConfigPath_takes_the_last_usable_value(string[] args, string? expected)
    {
        Assert.Equal(expected, InteractiveMode.TryExtractConfigPath(args));
    }

    /// <summary>
    /// The output is not captured here, so the callers that need the text wrap this call in
    /// ConsoleCapture.
    /// </summary>
    private static Task<int> RunSync(string config)
    {
        var (command, settings) = CommandDispatch.Build(CommandKind.Sync, config);
        return command.Execute(CommandDispatch.NewContext(), settings);
    }

    /// <summary>
    /// Lays out work/Generated/c with two scripts, one of them nested, plus one data file, and an
    /// empty unity folder. It then writes a config that sets only workDir and unitySyncDir and
    /// returns that config's path.
    /// </summary>
    private string WriteWorkspace()
    {
        var generated = Path.Combine(_root, "work", "Generated", "c");
        Directory.CreateDirectory(Path.Combine(generated, "Scripts", "Sub"));
        Directory.CreateDirectory(Path.Combine(generated, "Datas"));
        Directory.CreateDirectory(Path.Combine(_root, "unity"));
        File.WriteAllText(Path.Combine(generated, "Scripts", "A.cs"), "class A {}");
        File.WriteAllText(Path.Combine(generated, "Scripts", "Sub", "B.cs"), "class B {}");
        File.WriteAllBytes(Path.Combine(generated, "Datas", "item.memorypack"), [1, 2, 3]);
        var config = Path.Combine(_root, "cfg.json");
        File.WriteAllText(config, System.Text.Json.JsonSerializer.Serialize(new
        {
            workDir = Path.Combine(_root, "work"),
            unitySyncDir = Path.Combine(_root, "unity"),
        }));
        return config;
    }
}
