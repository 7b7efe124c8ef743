using ClosedXML.Excel;

namespace DalveNex.Services.L10n;

/// <summary>
/// Rebuilds language.xlsx from TextTable.xlsx: zh_Hans, en and remark come from TextTable, the
/// other languages are inherited from the old row with the same key while its zh_Hans is unchanged.
/// </summary>
internal sealed class L10nMergeService
{
    private readonly LanguageCatalog _catalog;

    public L10nMergeService(LanguageCatalog catalog)
    {
        _catalog = catalog;
    }

    /// <summary>
    /// A missing language.xlsx counts as empty and is created; rows whose key left TextTable go.
    /// </summary>
    public MergeResult Merge(string textTablePath, string languagePath)
    {
        var textRows = ReadTextTable(textTablePath);
        var oldRows = (File.Exists(languagePath) ? LanguageWorkbook.Load(languagePath, _catalog) : new List<LanguageRow>())
            .DistinctBy(row => row.Key)
            .ToDictionary(row => row.Key);
        var inherited = 0;
        var rows = new List<LanguageRow>();
        foreach (var text in textRows)
        {
            var old = oldRows.GetValueOrDefault(text.Key);
            var inherit = old is not null && old.Texts.GetValueOrDefault("zh_Hans") == text.OriginText;
            if (inherit)
            {
                inherited++;
            }
            rows.Add(new LanguageRow(text.Key, text.Remark, _catalog.Languages.ToDictionary(
                language => language.Code,
                language => language.Code switch
                {
                    "zh_Hans" => text.OriginText,
                    "en" => text.TextEn,
                    var code => inherit ? old!.Texts[code] : "",
                })));
        }
        LanguageWorkbook.Save(languagePath, _catalog, rows);
        return new MergeResult(rows.Count, inherited);
    }

    private static List<TextTableRow> ReadTextTable(string path)
    {
        using var workbook = LanguageWorkbook.Open(path);
        var sheet = workbook.Worksheet(1);
        var headers = LanguageWorkbook.Headers(sheet, path, "Key");
        string Cell(IXLRow row, string header)
            => headers.TryGetValue(header, out var column) ? row.Cell(column).GetString() : "";
        return LanguageWorkbook.DataRows(sheet, headers["Key"])
            .Select(row => new TextTableRow(
                Cell(row, "Key").Trim(),
                Cell(row, "OriginText"),
                Cell(row, "TextEn"),
                Cell(row, "Remark"),
                Cell(row, "MaxCharacter"),
                Cell(row, "Owner")))
            .ToList();
    }
}
