// Stand-in for Luban: the launcher that finds the code and data targets and keeps the xargs.
using System.Reflection;
using Luban.CodeTarget;
using Luban.DataTarget;

namespace Luban;

public sealed class SimpleLauncher
{
    private static readonly Dictionary<string, Type> s_codeTargets = new();
    private static readonly Dictionary<string, Type> s_dataTargets = new();

    /// <summary>
    /// The xargs of the last start, read by the pipeline (e.g. outputCodeDir, outputDataDir).
    /// </summary>
    internal static IReadOnlyDictionary<string, string> XArgs { get; private set; } = new Dictionary<string, string>();

    /// <summary>
    /// Keeps the xargs and registers the [CodeTarget] / [DataTarget] types of the Luban.*.dll
    /// assemblies beside the program.
    /// </summary>
    public void Start(IReadOnlyDictionary<string, string> xargs)
    {
        XArgs = new Dictionary<string, string>(xargs);
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "Luban.*.dll"))
        {
            foreach (var type in Assembly.Load(AssemblyName.GetAssemblyName(file)).GetTypes())
            {
                if (type.GetCustomAttribute<CodeTargetAttribute>() is { } code)
                {
                    s_codeTargets[code.Name] = type;
                }

                if (type.GetCustomAttribute<DataTargetAttribute>() is { } data)
                {
                    s_dataTargets[data.Name] = type;
                }
            }
        }
    }

    internal static CodeTargetBase CreateCodeTarget(string name) => (CodeTargetBase)Create(s_codeTargets, name, "code");

    internal static DataTargetBase CreateDataTarget(string name) => (DataTargetBase)Create(s_dataTargets, name, "data");

    private static object Create(Dictionary<string, Type> types, string name, string kind)
    {
        return types.TryGetValue(name, out var type)
            ? Activator.CreateInstance(type)
            : throw new InvalidOperationException($"unknown {kind} target '{name}'");
    }
}
