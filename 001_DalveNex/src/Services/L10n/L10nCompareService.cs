namespace DalveNex.Services.L10n;

/// <summary>
/// Row counts of one comparison by the first reason that sent each row to diff.xlsx.
/// </summary>
internal sealed record CompareResult(int TotalRows, int NewRows, int ChangedRows, int IncompleteRows);

/// <summary>
/// Writes to diff.xlsx every language.xlsx row that is new to the baseline, whose zh_Hans differs
/// from the baseline's, or that has an empty Translated cell.
/// </summary>
internal sealed class L10nCompareService
{
    private readonly LanguageCatalog _catalog;

    public L10nCompareService(LanguageCatalog catalog)
    {
        _catalog = catalog;
    }

    /// <summary>
    /// A missing baseline counts as empty, so every row is new.
    /// </summary>
    public CompareResult Compare(string languagePath, string baselinePath, string outputPath)
    {
        var rows = LanguageWorkbook.Load(languagePath, _catalog);
        var baseline = (File.Exists(baselinePath) ? LanguageWorkbook.Load(baselinePath, _catalog) : new List<LanguageRow>())
            .DistinctBy(row => row.Key)
            .ToDictionary(row => row.Key);
        int added = 0, changed = 0, incomplete = 0;
        var diff = rows.Where(row =>
        {
            if (!baseline.TryGetValue(row.Key, out var old))
            {
                added++;
            }
            else if (old.Texts.GetValueOrDefault("zh_Hans") != row.Texts.GetValueOrDefault("zh_Hans"))
            {
                changed++;
            }
            else if (_catalog.Translated.Any(language => string.IsNullOrWhiteSpace(row.Texts[language.Code])))
            {
                incomplete++;
            }
            else
            {
                return false;
            }
            return true;
        }).ToList();
        LanguageWorkbook.Save(outputPath, _catalog, diff);
        return new CompareResult(rows.Count, added, changed, incomplete);
    }
}
