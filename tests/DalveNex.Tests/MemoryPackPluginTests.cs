/*
 * Drives the Luban generator with its MemoryPack code and data targets through GenWorkspace, one
 * fresh temporary folder per test. The tests check that unsupported schema shapes and data that
 * does not match the schema throw InvalidOperationException. They also check the exact bytes of a
 * map table, the union tags of abstract beans, the layout of nullable fields and the parameter
 * names for refs to tables of the same name in different modules. Local Mp* classes mirror the
 * generated types so MemoryPackSerializer can read the data back.
 */
using MemoryPack;
using Xunit;

namespace DalveNex.Tests;

[Collection("Luban")]
public sealed class MemoryPackPluginTests
{
    /// <summary>
    /// A map-mode table keyed by id, which other schemas append to so their int#ref=TbItem fields
    /// have a target.
    /// </summary>
    private const string Item = """<bean name="Item"><var name="id" type="int"/><var name="v" type="int"/></bean><table name="TbItem" value="Item" input="item.json"/>""";

    private static string NewDir() => Directory.CreateTempSubdirectory("dalvenex-mp-").FullName;

    [Theory]
    [InlineData("""<bean name="D"><var name="id" type="int"/></bean><table name="TbD" value="D" mode="list" index="id" input="item.json"/>""", "table 'TbD' uses unsupported indexed list table")]
    [InlineData(Item + """<bean name="D"><var name="ids" type="list,int#ref=TbItem"/></bean>""", "field 'ids' uses an unsupported collection ref")]
    [InlineData(Item + """<bean name="R"><var name="id" type="int#ref=TbItem"/></bean><bean name="D"><var name="r" type="list,R"/></bean>""", "field 'r' is an array-like of beans ('R')")]
    [InlineData(Item + """<bean name="S"><var name="n" type="int"/></bean><bean name="A" parent="S"><var name="id" type="int#ref=TbItem"/></bean>""", "in an inheritance hierarchy (parent 'S')")]
    [InlineData(Item + """<bean name="S"><var name="id" type="int#ref=TbItem"/></bean><bean name="A" parent="S"/>""", "abstract bean 'S' declares single-value refs")]
    [InlineData(Item + """<bean name="V" valueType="1"><var name="x" type="int"/></bean>""", "bean 'V' uses unsupported value_type")]
    [InlineData(Item + """<enum name="E"><var name="A"/><mapper target="client" codeTarget="cs"/></enum>""", "enum 'E' uses unsupported typeMapper")]
    public async Task Validator_RejectsUnsupportedDefinitions(string schema, string message)
    {
        var dir = NewDir();
        GenWorkspace.Write(dir, schema, ("item.json", "[]"));

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => GenWorkspace.RunAsync(dir));

        Assert.Contains(message, ex.Message);
        // A rejected schema throws before any data is written, so out/data is never created.
        Assert.False(Directory.Exists(Path.Combine(dir, "out", "data")));
    }

    [Theory]
    [InlineData(249, null)]
    [InlineData(250, "MemoryPack bean 'Wide' has 250 exported hierarchy members; maximum is 249")]
    public async Task Validator_LimitsObjectMembers(int count, string? message)
    {
        var dir = NewDir();
        // Emits count int vars named f0 to f(count-1); 249 is accepted and 250 fails with the
        // exact message.
        var fields = string.Concat(Enumerable.Range(0, count).Select(i => $"<var name=\"f{i}\" type=\"int\"/>"));
        GenWorkspace.Write(dir, $"""<bean name="Wide">{fields}</bean><table name="TbWide" value="Wide" input="w.json"/>""", ("w.json", "[]"));

        var ex = await Record.ExceptionAsync(() => GenWorkspace.RunAsync(dir));

        Assert.Equal(message, ex?.Message);
    }

    [Fact]
    public async Task MapTable_WritesCountThenKeyAndObjectPerRecord()
    {
        var dir = NewDir();
        GenWorkspace.Write(dir, Item, ("item.json", """[{"id":7,"v":9}]"""));

        await GenWorkspace.RunAsync(dir);

        // Bytes: int32 count 1, key 7, then the object header 2 (its member count in MemoryPack's
        // format, which is why members top out at 249), then id 7 and v 9, all little-endian.
        Assert.Equal(new byte[] { 1, 0, 0, 0, 7, 0, 0, 0, 2, 7, 0, 0, 0, 9, 0, 0, 0 }, GenWorkspace.Data(dir, "tbitem"));
    }

    [Fact]
    public async Task AbstractBean_WritesUnionTagByPositionAmongConcreteChildren()
    {
        var dir = NewDir();
        GenWorkspace.Write(dir, """
            <bean name="Shape"><var name="n" type="int"/></bean><bean name="Circle" parent="Shape"><var name="r" type="float"/></bean>
            <bean name="Rect" parent="Shape"><var name="w" type="int"/></bean><bean name="Holder"><var name="s" type="Shape"/></bean>
            <table name="TbHolder" value="Holder" mode="list" input="h.json"/>
            """, ("h.json", """[{"s":{"$type":"Rect","n":1,"w":5}},{"s":{"$type":"Circle","n":2,"r":0.5}}]"""));

        await GenWorkspace.RunAsync(dir);

        // Concrete children are tagged by position, so with Circle declared first Rect gets tag 1,
        // as MpShape's attributes mirror.
        Assert.Contains("[MemoryPack.MemoryPackUnion(1, typeof(Rect))]", File.ReadAllText(Path.Combine(dir, "out", "code", "Shape.cs")));
        var rows = MemoryPackSerializer.Deserialize<List<MpHolder>>(GenWorkspace.Data(dir, "tbholder"))!;
        var rect = Assert.IsType<MpRect>(rows[0].s);
        var circle = Assert.IsType<MpCircle>(rows[1].s);
        Assert.Equal((1, 5, 2, 0.5f), (rect.n, rect.w, circle.n, circle.r));
    }

    [Fact]
    public async Task NullableFields_WriteNullsAndValuesInNullableLayout()
    {
        var dir = NewDir();
        // Every field of N except id is nullable. item.json gets a row with id 3 so the ref "a":3
        // has something to point at.
        GenWorkspace.Write(dir, Item + """
            <enum name="E"><var name="A"/><var name="B"/></enum><bean name="Sub"><var name="x" type="int"/></bean>
            <bean name="N"><var name="id" type="int"/><var name="a" type="int?#ref=TbItem"/><var name="s" type="string?"/><var name="e" type="E?"/><var name="b" type="Sub?"/></bean>
            <table name="TbN" value="N" input="n.json"/>
            """, ("n.json", """[{"id":1},{"id":2,"a":3,"s":"t","e":"B","b":{"x":4}}]"""), ("item.json", """[{"id":3,"v":0}]"""));

        await GenWorkspace.RunAsync(dir);

        // The generated ref lookup skips the table when the key is null and casts the key to int
        // otherwise.
        Assert.Contains("a_Ref = a is null ? null : tbItem.GetOrDefault((int)a);", File.ReadAllText(Path.Combine(dir, "out", "code", "N.cs")));

        var rows = MemoryPackSerializer.Deserialize<Dictionary<int, MpNullable>>(GenWorkspace.Data(dir, "tbn"))!;
        // Row 1 supplies only id, so every nullable field reads back as null.
        Assert.Equal((null, null, null, null), (rows[1].a, rows[1].s, rows[1].e, rows[1].b?.x));
        Assert.Equal((3, "t", MpEnum.B, 4), (rows[2].a, rows[2].s, rows[2].e, rows[2].b?.x));
    }

    [Fact]
    public async Task Refs_ToSameNamedTablesInTwoModules_GetDistinctParameters()
    {
        var dir = NewDir();
        GenWorkspace.Write(dir, """<bean name="R"><var name="id" type="int"/><var name="x" type="int#ref=a.TbItem"/><var name="y" type="int#ref=b.TbItem"/></bean>""", ("item.json", "[]"));
        foreach (var module in new[] { "a", "b" })
        {
            // Modules a and b each declare their own TbItem, both reading item.json.
            File.WriteAllText(Path.Combine(dir, "Defines", module + ".xml"), $"<module name=\"{module}\">{Item}</module>");
        }

        await GenWorkspace.RunAsync(dir);

        var code = File.ReadAllText(Path.Combine(dir, "out", "code", "R.cs"));
        // Each table parameter is prefixed with its module name, so the two TbItem lookups do not
        // clash.
        Assert.Contains("ResolveRef(a.TbItem a_TbItem, b.TbItem b_TbItem)", code);
        Assert.Contains("y_Ref = b_TbItem.GetOrDefault(y);", code);
    }

    [Theory]
    [InlineData("""<bean name="H"><var name="s" type="S"/></bean><table name="TbH" value="H" mode="list" input="d.json"/><bean name="S"/><bean name="C" parent="S"/>""",
        """[{"s":{"$type":"H"}}]""", "bean mismatch at TbH -> H -> s: 'H' is not assignable to 'S'")]
    [InlineData(Item, """[{"id":1}]""", "null at TbItem -> Item -> v: declared type 'int' is non-nullable")]
    [InlineData("""<bean name="G"><var name="x" type="int"/></bean><table name="TbG" value="G" mode="one" input="d.json"/>""",
        """[{"x":1},{"x":2}]""", "one table 'TbG' requires exactly one record, found 2")]
    public async Task DataTarget_RejectsRecordsThatDoNotMatchTheSchema(string schema, string data, string message)
    {
        var dir = NewDir();
        // The same data goes to both item.json and d.json, so every case finds its table input
        // whichever file it names.
        GenWorkspace.Write(dir, schema, ("item.json", data), ("d.json", data));

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => GenWorkspace.RunAsync(dir));

        Assert.Contains(message, ex.Message);
    }
}

[MemoryPackable]
[MemoryPackUnion(0, typeof(MpCircle))]
[MemoryPackUnion(1, typeof(MpRect))]
public abstract partial class MpShape
{
    /// <summary>
    /// Union tags 0 for MpCircle and 1 for MpRect match the generated order, and n comes first as
    /// it does in Shape.
    /// </summary>
    public int n { get; set; }
}

[MemoryPackable]
public sealed partial class MpCircle : MpShape
{
    public float r { get; set; }
}

[MemoryPackable]
public sealed partial class MpRect : MpShape
{
    public int w { get; set; }
}

[MemoryPackable]
public sealed partial class MpHolder
{
    public MpShape? s { get; set; }
}

/// <summary>
/// A is 0 and B is 1, the same order as in enum E, so "B" in the data reads back as MpEnum.B.
/// </summary>
public enum MpEnum
{
    A,
    B,
}

[MemoryPackable]
public sealed partial class MpSub
{
    public int x { get; set; }
}

[MemoryPackable]
public sealed partial class MpNullable
{
    public int id { get; set; }
    /// <summary>
    /// Members follow N's var order (id, a, s, e, b), because MemoryPack matches them by position.
    /// </summary>
    public int? a { get; set; }
    public string? s { get; set; }
    public MpEnum? e { get; set; }
    public MpSub? b { get; set; }
}
