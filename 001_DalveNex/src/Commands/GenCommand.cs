using DalveNex.Interactive;
using DalveNex.Services;
using Spectre.Console.Cli;

namespace DalveNex.Commands;

/// <summary>
/// The factory takes the --config path, so the workflow is built per run; a null path selects the
/// workflow's default config.
/// </summary>
public sealed class GenCommand : AsyncCommand<GenCommand.Settings>
{
    private readonly Func<string?, IGenerationWorkflowService> _factory;

    public GenCommand()
        : this(path => path is null ? new GenerationWorkflowService() : new GenerationWorkflowService(path))
    {
    }

    internal GenCommand(Func<string?, IGenerationWorkflowService> factory)
    {
        _factory = factory;
    }

    public override Task<int> ExecuteAsync(CommandContext context, Settings settings)
        => CommandExecution.RunAsync(() => _factory(settings.ConfigPath).GenerateAsync());

    public sealed class Settings : GlobalSettings
    {
    }
}
