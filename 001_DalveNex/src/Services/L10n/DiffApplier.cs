namespace DalveNex.Services.L10n;

/// <summary>
/// Row counts of one diff application.
/// </summary>
internal sealed record DiffApplyResult(int UpdatedRows, int AddedRows, int TextTableRowsWritten);

/// <summary>
/// Applies a translated diff.xlsx to language.xlsx and writes its en texts back to TextTable.xlsx.
/// </summary>
internal sealed class DiffApplier
{
    private readonly LanguageCatalog _catalog;

    public DiffApplier(LanguageCatalog catalog)
    {
        _catalog = catalog;
    }

    /// <summary>
    /// The diff's non-empty cells overwrite the row with the same key and new keys are appended;
    /// with a <paramref name="textTablePath"/>, TextEn takes the diff's en for the keys it holds.
    /// Every workbook is read before any is saved.
    /// </summary>
    public Task<DiffApplyResult> ApplyAsync(string languagePath, string diffPath, string? textTablePath)
    {
        var rows = LanguageWorkbook.Load(languagePath, _catalog);
        var diff = LanguageWorkbook.Load(diffPath, _catalog);
        using var textTable = textTablePath is null ? null : LanguageWorkbook.Open(textTablePath);

        var index = rows.Select((row, position) => (row.Key, position))
            .DistinctBy(entry => entry.Key)
            .ToDictionary(entry => entry.Key, entry => entry.position);
        int updated = 0, added = 0;
        foreach (var change in diff)
        {
            if (!index.TryGetValue(change.Key, out var position))
            {
                index[change.Key] = rows.Count;
                rows.Add(change);
                added++;
                continue;
            }
            var row = rows[position];
            foreach (var (code, text) in change.Texts.Where(entry => !string.IsNullOrWhiteSpace(entry.Value)))
            {
                row.Texts[code] = text;
            }
            rows[position] = string.IsNullOrWhiteSpace(change.Remark) ? row : row with { Remark = change.Remark };
            updated++;
        }

        var written = 0;
        if (textTable is not null)
        {
            var sheet = textTable.Worksheet(1);
            var headers = LanguageWorkbook.Headers(sheet, textTablePath!, "Key");
            if (!headers.TryGetValue("TextEn", out var textEnColumn))
            {
                throw new CliValidationException($"Workbook has no 'TextEn' header: {textTablePath}");
            }
            var english = diff.Where(row => !string.IsNullOrWhiteSpace(row.Texts.GetValueOrDefault("en")))
                .DistinctBy(row => row.Key)
                .ToDictionary(row => row.Key, row => row.Texts["en"]);
            foreach (var row in LanguageWorkbook.DataRows(sheet, headers["Key"]))
            {
                if (english.TryGetValue(row.Cell(headers["Key"]).GetString().Trim(), out var text))
                {
                    row.Cell(textEnColumn).Value = text;
                    written++;
                }
            }
        }

        LanguageWorkbook.Save(languagePath, _catalog, rows);
        if (textTable is not null)
        {
            LanguageWorkbook.SaveWorkbook(textTable, textTablePath!);
        }
        return Task.FromResult(new DiffApplyResult(updated, added, written));
    }
}
