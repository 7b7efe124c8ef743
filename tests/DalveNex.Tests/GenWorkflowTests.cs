/*
 * Runs the full generation workflow from a JSON config against a temporary Luban workspace, then
 * checks the generated script names and reads the map table's MemoryPack bytes back into a local
 * class. GenWorkspace writes the luban.conf, the schema module and the data files that both this
 * class and the MemoryPack plugin tests build on. Its RunAsync calls the Luban service directly
 * with memorypack code and data targets. The "Luban" collection keeps every class that drives the
 * generator from running at the same time as another.
 */
using System.Text.Json;
using DalveNex.Services;
using MemoryPack;
using Xunit;

namespace DalveNex.Tests;

/// <summary>
/// Luban keeps the running generation in statics, so the classes that run it share one collection.
/// </summary>
[CollectionDefinition("Luban", DisableParallelization = true)]
public sealed class LubanCollection
{
}

/// <summary>
/// Joining the shared "Luban" collection keeps this test from overlapping the plugin tests that
/// also run the generator.
/// </summary>
[Collection("Luban")]
public sealed class GenWorkflowTests
{
    [Fact]
    public async Task Gen_StagesAndSwapsFiles_MapTableReadsBackAsInput()
    {
        // Each run gets a fresh temporary root, so workspaces never collide; nothing in this class
        // deletes it afterwards.
        var root = Directory.CreateTempSubdirectory("dalvenex-gen-").FullName;
        var workDir = Path.Combine(root, "ws");
        // The bean mixes a nullable long with a string list, so one row can carry a value and a
        // filled list and the other a null and an empty list.
        GenWorkspace.Write(workDir,
            """<bean name="Item"><var name="id" type="int"/><var name="name" type="string"/><var name="price" type="long?"/><var name="tags" type="list,string"/></bean><table name="TbItem" value="Item" mode="map" input="item.json"/>""",
            ("item.json", """[{"id":1,"name":"Sword","price":100,"tags":["a","b"]},{"id":2,"name":"Shield","price":null,"tags":[]}]"""));
        var configPath = Path.Combine(root, "cfg.json");
        // The anonymous object serializes to the property names workDir and unitySyncDir, and both
        // point inside the temporary root.
        File.WriteAllText(configPath, JsonSerializer.Serialize(new { workDir, unitySyncDir = Path.Combine(root, "unity") }));

        await new GenerationWorkflowService(configPath).GenerateAsync();

        var generated = Path.Combine(workDir, "Generated", "c");
        // The file names are sorted so the check does not depend on the order the directory
        // listing returns.
        Assert.Equal(new[] { "Item.cs", "Tables.cs", "TbItem.cs" }, Directory.GetFiles(Path.Combine(generated, "Scripts")).Select(Path.GetFileName).Order());
        // Reading the file as Dictionary<int, GenItem> checks that the map table is laid out the
        // way MemoryPack writes a dictionary keyed by id.
        var items = MemoryPackSerializer.Deserialize<Dictionary<int, GenItem>>(File.ReadAllBytes(Path.Combine(generated, "Datas", "tbitem.memorypack")))!;
        Assert.Equal(new[] { 1, 2 }, items.Keys);
        Assert.Equal((1, "Sword", (long?)100, "a,b"), (items[1].id, items[1].name, items[1].price, string.Join(",", items[1].tags)));
        // The null price survives as null, and the empty tag list joins to "".
        Assert.Equal((2, "Shield", (long?)null, ""), (items[2].id, items[2].name, items[2].price, string.Join(",", items[2].tags)));
    }
}

[MemoryPackable]
public sealed partial class GenItem
{
    /// <summary>
    /// MemoryPack lays members out in declaration order, so id, name, price and tags must stay in
    /// the same order as the vars in the schema.
    /// </summary>
    public int id { get; set; }
    public string name { get; set; } = "";
    public long? price { get; set; }
    public List<string> tags { get; set; } = new();
}

/// <summary>
/// A Luban workspace in a folder: luban.conf with one client target (groups ["c"]), one schema
/// module in Defines/schema.xml and JSON data files; RunAsync runs it as <c>gen</c> does, into
/// out/code and out/data.
/// </summary>
internal static class GenWorkspace
{
    public static void Write(string dir, string schema, params (string File, string Json)[] data)
    {
        Directory.CreateDirectory(Path.Combine(dir, "Datas"));
        // One group "c", marked default, and one "client" target limited to that group; RunAsync
        // selects this target by name.
        File.WriteAllText(Path.Combine(dir, "luban.conf"), """
            { "groups": [{ "names": ["c"], "default": true }], "schemaFiles": [{ "fileName": "Defines", "type": "" }], "dataDir": "Datas",
              "targets": [{ "name": "client", "manager": "Tables", "groups": ["c"], "topModule": "" }], "xargs": [] }
            """);
        Directory.CreateDirectory(Path.Combine(dir, "Defines"));
        // The caller's beans and tables are wrapped in a module with an empty name, so tests pass
        // bare XML fragments.
        File.WriteAllText(Path.Combine(dir, "Defines", "schema.xml"), $"<module name=\"\">{schema}</module>");
        foreach (var (file, json) in data)
        {
            // Data files land in Datas, the dataDir named in luban.conf, so a table's input
            // attribute only needs the bare file name.
            File.WriteAllText(Path.Combine(dir, "Datas", file), json);
        }
    }

    public static Task RunAsync(string dir)
    {
        // The xargs send generated code to out/code and data to out/data under the workspace, and
        // Data reads from that folder.
        return new LubanGenerationService().RunAsync(new LubanGenerationRequest(Path.Combine(dir, "luban.conf"), "client",
            new[] { "memorypack" }, new[] { "memorypack" },
            new[] { $"outputCodeDir={Path.Combine(dir, "out", "code")}", $"outputDataDir={Path.Combine(dir, "out", "data")}" }, "default"));
    }

    /// <summary>
    /// The table name goes straight into the file name, so callers pass it in lower case, for
    /// example "tbitem" for TbItem.
    /// </summary>
    public static byte[] Data(string dir, string table) => File.ReadAllBytes(Path.Combine(dir, "out", "data", table + ".memorypack"));
}
