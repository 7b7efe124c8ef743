// Stand-in for Luban: loads luban.conf.
using System.Text.Json;

namespace Luban.Schema;

public sealed class GlobalConfigLoader
{
    /// <summary>
    /// Reads the JSON luban.conf at <paramref name="confPath"/>; property names match case-insensitively.
    /// </summary>
    public LubanConfig Load(string confPath)
    {
        var conf = JsonSerializer.Deserialize<LubanConfig>(File.ReadAllText(confPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException($"luban.conf '{confPath}' is empty");
        conf.ConfigFileDir = Path.GetDirectoryName(Path.GetFullPath(confPath));
        return conf;
    }
}
