using ClosedXML.Excel;

namespace DalveNex.Services.L10n;

/// <summary>
/// One row of language.xlsx, diff.xlsx or a baseline; Texts holds every catalog code, "" for an
/// empty cell.
/// </summary>
internal sealed record LanguageRow(string Key, string Remark, Dictionary<string, string> Texts);

/// <summary>
/// Reads and writes the L10N workbooks: first worksheet, headers in the first row found by name
/// (ignoring case), rows with an empty key skipped, every save through AtomicFileWriter.
/// </summary>
internal static class LanguageWorkbook
{
    public static XLWorkbook Open(string path)
    {
        if (!File.Exists(path))
        {
            throw new CliValidationException($"Workbook not found: {path}");
        }
        try
        {
            return new XLWorkbook(path);
        }
        catch (Exception ex)
        {
            throw new CliValidationException($"Workbook could not be read: {path}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Header text to column number; a sheet without <paramref name="keyHeader"/> is rejected.
    /// </summary>
    public static Dictionary<string, int> Headers(IXLWorksheet sheet, string path, string keyHeader)
    {
        var headers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var cell in sheet.Row(1).CellsUsed())
        {
            headers.TryAdd(cell.GetString().Trim(), cell.Address.ColumnNumber);
        }
        if (!headers.ContainsKey(keyHeader))
        {
            throw new CliValidationException($"Workbook has no '{keyHeader}' header: {path}");
        }
        return headers;
    }

    /// <summary>
    /// Data rows (row 2 on) whose key cell is not empty.
    /// </summary>
    public static IEnumerable<IXLRow> DataRows(IXLWorksheet sheet, int keyColumn)
        => sheet.RowsUsed().Where(row => row.RowNumber() > 1 && !string.IsNullOrWhiteSpace(row.Cell(keyColumn).GetString()));

    public static List<LanguageRow> Load(string path, LanguageCatalog catalog)
    {
        using var workbook = Open(path);
        var sheet = workbook.Worksheet(1);
        var headers = Headers(sheet, path, "key");
        headers.TryGetValue("remark", out var remarkColumn);
        return DataRows(sheet, headers["key"])
            .Select(row => new LanguageRow(
                row.Cell(headers["key"]).GetString().Trim(),
                remarkColumn > 0 ? row.Cell(remarkColumn).GetString() : "",
                catalog.Languages.ToDictionary(
                    language => language.Code,
                    language => headers.TryGetValue(language.Code, out var column) ? row.Cell(column).GetString() : "")))
            .ToList();
    }

    public static void Save(string path, LanguageCatalog catalog, IEnumerable<LanguageRow> rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("language");
        var headers = new[] { "key", "remark" }.Concat(catalog.Languages.Select(language => language.Code)).ToArray();
        for (var column = 0; column < headers.Length; column++)
        {
            sheet.Cell(1, column + 1).Value = headers[column];
        }
        var rowNumber = 2;
        foreach (var row in rows)
        {
            sheet.Cell(rowNumber, 1).Value = row.Key;
            sheet.Cell(rowNumber, 2).Value = row.Remark;
            for (var index = 0; index < catalog.Languages.Count; index++)
            {
                sheet.Cell(rowNumber, index + 3).Value = row.Texts.GetValueOrDefault(catalog.Languages[index].Code, "");
            }
            rowNumber++;
        }
        SaveWorkbook(workbook, path);
    }

    /// <summary>
    /// Saves through a stream, since ClosedXML rejects the temp file's extension in SaveAs(path).
    /// </summary>
    public static void SaveWorkbook(XLWorkbook workbook, string path)
    {
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        AtomicFileWriter.Save(fullPath, temp =>
        {
            using var stream = File.Create(temp);
            workbook.SaveAs(stream);
        });
    }
}
