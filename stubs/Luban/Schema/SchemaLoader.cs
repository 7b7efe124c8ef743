// Stand-in for Luban: loads the XML schema into the definitions and types of a generation context.
using System.Xml.Linq;
using Luban.Defs;
using Luban.RawDefs;
using Luban.Types;

namespace Luban.Schema;

/// <summary>
/// Each schema file is one <c>&lt;module name&gt;</c> holding <c>&lt;enum name&gt;</c> (items
/// <c>&lt;var name value&gt;</c>), <c>&lt;bean name parent valueType&gt;</c> (fields
/// <c>&lt;var name type group&gt;</c>), <c>&lt;mapper target codeTarget&gt;</c> and
/// <c>&lt;table name value index mode input&gt;</c>.
/// </summary>
internal static class SchemaLoader
{
    public static void Load(LubanConfig conf, GenerationContext ctx)
    {
        foreach (var schema in conf.SchemaFiles)
        {
            var path = Path.Combine(conf.ConfigFileDir, schema.FileName);
            // Only XML schema is read here; Luban can also take enums, beans and tables from Excel
            // sheets.
            var files = Directory.Exists(path) ? Directory.GetFiles(path, "*.xml", SearchOption.AllDirectories).Order(StringComparer.Ordinal) : new[] { path }.AsEnumerable();
            foreach (var file in files)
            {
                LoadModule(XDocument.Load(file).Root, ctx);
            }
        }

        foreach (var bean in ctx.ExportBeans.Where(b => b.Parent.Length > 0))
        {
            bean.ParentDefType = ctx.FindBean(bean.Parent, bean.Namespace) ?? throw new InvalidOperationException($"bean '{bean.FullName}': unknown parent '{bean.Parent}'");
            bean.ParentDefType.Children.Add(bean);
        }

        foreach (var field in ctx.ExportBeans.SelectMany(b => b.Fields))
        {
            field.CType = ParseType(field.Type, field.HostType.Namespace, ctx);
        }

        foreach (var table in ctx.ExportTables)
        {
            var bean = ctx.FindBean(table.ValueType, table.Namespace) ?? throw new InvalidOperationException($"table '{table.FullName}': unknown value bean '{table.ValueType}'");
            table.ValueTType = new TBean { DefBean = bean };
            var index = table.IsMapTable && table.Index.Length == 0 ? bean.HierarchyFields[0].Name : table.Index;
            table.IndexList = index.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(n => bean.HierarchyFields.Find(f => f.Name == n) ?? throw new InvalidOperationException($"table '{table.FullName}': unknown index '{n}'"))
                .ToList();
        }
    }

    private static void LoadModule(XElement module, GenerationContext ctx)
    {
        var ns = (string)module.Attribute("name") ?? "";
        foreach (var e in module.Elements("enum"))
        {
            var def = new DefEnum { Name = (string)e.Attribute("name"), Namespace = ns, TypeMappers = Mappers(e) };
            foreach (var item in e.Elements("var"))
            {
                var value = (string)item.Attribute("value");
                def.Items.Add(new EnumItem((string)item.Attribute("name"), value != null ? int.Parse(value) : def.Items.Count == 0 ? 0 : def.Items[^1].Value + 1));
            }

            ctx.ExportEnums.Add(def);
        }

        foreach (var e in module.Elements("bean"))
        {
            var valueType = (string)e.Attribute("valueType");
            var bean = new DefBean
            {
                Name = (string)e.Attribute("name"),
                Namespace = ns,
                Parent = (string)e.Attribute("parent") ?? "",
                IsValueType = valueType == "1" || valueType == "true",
                TypeMappers = Mappers(e),
            };
            bean.Fields.AddRange(e.Elements("var").Select(v => new DefField
            {
                Name = (string)v.Attribute("name"),
                Type = (string)v.Attribute("type"),
                Groups = ((string)v.Attribute("group") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
                HostType = bean,
            }));
            ctx.ExportBeans.Add(bean);
        }

        foreach (var e in module.Elements("table"))
        {
            var mode = (string)e.Attribute("mode");
            ctx.ExportTables.Add(new DefTable
            {
                Name = (string)e.Attribute("name"),
                Namespace = ns,
                ValueType = (string)e.Attribute("value"),
                Index = (string)e.Attribute("index") ?? "",
                Mode = string.IsNullOrEmpty(mode) ? TableMode.MAP : Enum.Parse<TableMode>(mode, ignoreCase: true),
                Input = (string)e.Attribute("input"),
            });
        }
    }

    /// <summary>
    /// The <c>&lt;mapper&gt;</c> elements, or null when there are none.
    /// </summary>
    private static List<TypeMapper> Mappers(XElement e)
    {
        var mappers = e.Elements("mapper").Select(m => new TypeMapper((string)m.Attribute("target"), (string)m.Attribute("codeTarget"))).ToList();
        return mappers.Count > 0 ? mappers : null;
    }

    /// <summary>
    /// <c>list,T</c>, <c>array,T</c>, <c>set,T</c>, <c>map,K,V</c>, or a scalar, enum or bean name
    /// with an optional <c>?</c> and <c>#key=value</c> tags.
    /// </summary>
    private static TType ParseType(string text, string ns, GenerationContext ctx)
    {
        var parts = text.Split(',', 2, StringSplitOptions.TrimEntries);
        switch (parts[0])
        {
            case "list": return new TList { Element = ParseType(parts[1], ns, ctx) };
            case "array": return new TArray { Element = ParseType(parts[1], ns, ctx) };
            case "set": return new TSet { Element = ParseType(parts[1], ns, ctx) };
            case "map":
                var kv = parts[1].Split(',', 2, StringSplitOptions.TrimEntries);
                return new TMap { KeyType = ParseType(kv[0], ns, ctx), ValueType = ParseType(kv[1], ns, ctx) };
        }

        var segments = text.Split('#');
        var tags = segments.Skip(1).Select(t => t.Split('=', 2)).ToDictionary(t => t[0].Trim(), t => t.Length > 1 ? t[1].Trim() : "");
        var name = segments[0].Trim();
        var nullable = name.EndsWith('?');
        name = name.TrimEnd('?');
        return name switch
        {
            "bool" => new TBool { IsNullable = nullable, Tags = tags },
            "byte" => new TByte { IsNullable = nullable, Tags = tags },
            "short" => new TShort { IsNullable = nullable, Tags = tags },
            "int" => new TInt { IsNullable = nullable, Tags = tags },
            "long" => new TLong { IsNullable = nullable, Tags = tags },
            "float" => new TFloat { IsNullable = nullable, Tags = tags },
            "double" => new TDouble { IsNullable = nullable, Tags = tags },
            "string" => new TString { IsNullable = nullable, Tags = tags },
            "datetime" => new TDateTime { IsNullable = nullable, Tags = tags },
            _ when ctx.FindEnum(name, ns) is { } e => new TEnum { DefEnum = e, IsNullable = nullable, Tags = tags },
            _ when ctx.FindBean(name, ns) is { } b => new TBean { DefBean = b, IsNullable = nullable, Tags = tags },
            _ => throw new InvalidOperationException($"unknown type '{name}'"),
        };
    }
}
