// Stand-in for Luban: the data values of the records, and their loading from JSON files.
using System.Globalization;
using System.Text.Json;
using Luban.Defs;
using Luban.Types;

namespace Luban.Datas;

/// <summary>
/// One value of a record; a null value stands for an absent or JSON null field.
/// </summary>
public abstract record DType
{
    public abstract string TypeName { get; }
}

public sealed record DBool(bool Value) : DType { public override string TypeName => "bool"; }

public sealed record DByte(byte Value) : DType { public override string TypeName => "byte"; }

public sealed record DShort(short Value) : DType { public override string TypeName => "short"; }

public sealed record DInt(int Value) : DType { public override string TypeName => "int"; }

public sealed record DLong(long Value) : DType { public override string TypeName => "long"; }

public sealed record DFloat(float Value) : DType { public override string TypeName => "float"; }

public sealed record DDouble(double Value) : DType { public override string TypeName => "double"; }

public sealed record DString(string Value) : DType { public override string TypeName => "string"; }

/// <summary>
/// An enum value held as its integer value.
/// </summary>
public sealed record DEnum(int Value) : DType { public override string TypeName => "enum"; }

public sealed record DDateTime(DateTime Time) : DType
{
    public override string TypeName => "datetime";

    /// <summary>
    /// Seconds since the Unix epoch, reading the time in the current context's time zone.
    /// </summary>
    public long UnixTimeOfCurrentContext()
    {
        var zone = GenerationContext.Current.TimeZone;
        return new DateTimeOffset(Time, zone.GetUtcOffset(Time)).ToUnixTimeSeconds();
    }
}

/// <summary>
/// A bean value: its actual bean type and one value per field of that type's hierarchy.
/// </summary>
public sealed record DBean(DefBean ImplType, List<DType> Fields) : DType
{
    public override string TypeName => "bean";

    public DType GetField(string name) => Fields[ImplType.HierarchyFields.FindIndex(f => f.Name == name)];
}

public sealed record DArray(List<DType> Datas) : DType { public override string TypeName => "array"; }

public sealed record DList(List<DType> Datas) : DType { public override string TypeName => "list"; }

public sealed record DSet(List<DType> Datas) : DType { public override string TypeName => "set"; }

public sealed record DMap(Dictionary<DType, DType> DataMap) : DType { public override string TypeName => "map"; }

/// <summary>
/// Reads a table's JSON file (an array of records) by the declared types. Maps are arrays of
/// [key, value] pairs, enums are item names or numbers, a bean may name its type in <c>$type</c>.
/// </summary>
internal static class JsonDataLoader
{
    public static List<Record> Load(string file, DefTable table, GenerationContext ctx)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(file));
            return document.RootElement.EnumerateArray().Select(e => new Record((DBean)Read(table.ValueTType, e, ctx))).ToList();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or KeyNotFoundException)
        {
            throw new InvalidOperationException($"table '{table.FullName}' data '{file}': {ex.Message}", ex);
        }
    }

    private static DType Read(TType type, JsonElement e, GenerationContext ctx)
    {
        if (e.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        return type switch
        {
            TBool => new DBool(e.GetBoolean()),
            TByte => new DByte(e.GetByte()),
            TShort => new DShort(e.GetInt16()),
            TInt => new DInt(e.GetInt32()),
            TLong => new DLong(e.GetInt64()),
            TFloat => new DFloat(e.GetSingle()),
            TDouble => new DDouble(e.GetDouble()),
            TString => new DString(e.GetString()),
            TDateTime => new DDateTime(DateTime.Parse(e.GetString(), CultureInfo.InvariantCulture)),
            TEnum t => new DEnum(e.ValueKind == JsonValueKind.String
                ? (t.DefEnum.Items.Find(i => i.Name == e.GetString()) ?? throw new KeyNotFoundException($"enum '{t.DefEnum.FullName}' has no item '{e.GetString()}'")).Value
                : e.GetInt32()),
            TBean t => ReadBean(t.DefBean, e, ctx),
            TArray t => new DArray(ReadList(t.ElementType, e, ctx)),
            TList t => new DList(ReadList(t.ElementType, e, ctx)),
            TSet t => new DSet(ReadList(t.ElementType, e, ctx)),
            TMap t => new DMap(e.EnumerateArray().ToDictionary(p => Read(t.KeyType, p[0], ctx), p => Read(t.ValueType, p[1], ctx))),
            _ => throw new InvalidOperationException($"unknown type '{type.TypeName}'"),
        };
    }

    private static List<DType> ReadList(TType elementType, JsonElement e, GenerationContext ctx)
    {
        return e.EnumerateArray().Select(x => Read(elementType, x, ctx)).ToList();
    }

    private static DBean ReadBean(DefBean declared, JsonElement e, GenerationContext ctx)
    {
        // The named type is not checked against the declared bean here; the data targets do that.
        var impl = e.TryGetProperty("$type", out var typeName)
            ? ctx.FindBean(typeName.GetString(), declared.Namespace) ?? throw new KeyNotFoundException($"unknown bean '{typeName.GetString()}'")
            : declared;
        if (impl.IsAbstractType)
        {
            throw new InvalidOperationException($"bean '{impl.FullName}' is abstract; the record must name its type in '$type'");
        }

        return new DBean(impl, impl.HierarchyFields.Select(f => e.TryGetProperty(f.Name, out var v) ? Read(f.CType, v, ctx) : null).ToList());
    }
}
