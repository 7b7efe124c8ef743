using Spectre.Console;

namespace DalveNex.Interactive;

/// <summary>
/// Runs a command's work and turns its outcome into an exit code, the same for the command line and
/// the menus.
/// </summary>
internal static class CommandExecution
{
    public static async Task<int> RunAsync(Func<Task> work)
    {
        try
        {
            await work();
            return 0;
        }
        catch (CliConfigProvisionException ex)
        {
            // First run: the template was just written, so the instructions are the whole answer.
            AnsiConsole.MarkupLine($"[yellow]{Markup.Escape(ex.Message)}[/]");
            return 0;
        }
        catch (CliValidationException ex)
        {
            AnsiConsole.MarkupLine($"[red]error:[/] {Markup.Escape(ex.Message)}");
            return 1;
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]error:[/] {Markup.Escape(ex.Message)}");
            AnsiConsole.WriteException(ex, ExceptionFormats.ShortenEverything);
            return 1;
        }
    }
}
