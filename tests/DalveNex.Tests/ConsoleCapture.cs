using Spectre.Console;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalveNex.Tests;

/// <summary>
/// Routes AnsiConsole into a string for one call; tests run one at a time because the console is
/// static.
/// </summary>
internal static class ConsoleCapture
{
    public static IAnsiConsole Create(StringWriter writer) => AnsiConsole.Create(new AnsiConsoleSettings
    {
        Ansi = AnsiSupport.No,
        ColorSystem = ColorSystemSupport.NoColors,
        Interactive = InteractionSupport.No,
        Out = new AnsiConsoleOutput(writer),
    });

    public static async Task<(int Code, string Output)> RunAsync(Func<Task<int>> run)
    {
        var writer = new StringWriter();
        var previous = AnsiConsole.Console;
        AnsiConsole.Console = Create(writer);
        AnsiConsole.Console.Profile.Width = 400;
        try
        {
            return (await run(), writer.ToString());
        }
        finally
        {
            AnsiConsole.Console = previous;
        }
    }
}
