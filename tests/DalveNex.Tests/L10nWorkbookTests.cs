/*
 * Tests the l10n merge, compare, update and sync commands on real xlsx files in a temporary
 * folder, which Dispose deletes. Write and Read turn '|'-separated strings into worksheet rows and
 * back, so every expected table fits on one line. Merge is built through CommandDispatch from a
 * config file, as the menu does. The other commands are given a lambda that returns the catalog
 * and the folder directly. Each test checks the exit code, the printed summary and the resulting
 * workbook or files.
 */
using System.Text.Json;
using ClosedXML.Excel;
using DalveNex.Commands;
using DalveNex.Interactive;
using DalveNex.Services.L10n;

namespace DalveNex.Tests;

public sealed class L10nWorkbookTests : IDisposable
{
    /// <summary>
    /// Key, remark, then the three languages the sync test expects from the built-in catalog
    /// (zh_Hans, en, zh_Hant).
    /// </summary>
    private const string LanguageHeader = "key|remark|zh_Hans|en|zh_Hant";
    private static readonly LanguageCatalog Catalog = new(LanguageCatalog.BuiltInDefaults);
    private readonly string _dir = Directory.CreateTempSubdirectory("dalvenex-l10n-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task Merge_from_the_menu_inherits_translations_only_while_zh_Hans_is_unchanged()
    {
        // TextTable supplies zh_Hans in OriginText, en in TextEn and Remark. In language.xlsx,
        // k1's zh_Hans still matches, k2's changed from 再见 to 再见了, and "gone" is not in the text
        // table.
        Write("TextTable.xlsx", "Key|OriginText|TextEn|Remark|Owner", "k1|你好|Hello|r1|me", "k2|再见了|Bye||me", "k3|新|New||me");
        Write("language.xlsx", LanguageHeader, "k1||你好|Hi|妳好", "k2||再见|Bye|再見", "gone||走|Go|走");
        var config = Path.Combine(_dir, "cfg.json");
        File.WriteAllText(config, JsonSerializer.Serialize(new { workDir = _dir, unitySyncDir = _dir, L10n = new { L10nDir = _dir } }));

        // Building through CommandDispatch takes the same path as picking Merge from the menu,
        // with the config file as the only input.
        var (command, settings) = CommandDispatch.Build(CommandKind.Merge, config);
        var (code, output) = await ConsoleCapture.RunAsync(() => command.Execute(CommandDispatch.NewContext(), settings));

        Assert.Equal(0, code);
        Assert.Contains("merged 3, inherited 1", output);
        // Only k1 keeps 妳好, because its zh_Hans is unchanged. k2 loses zh_Hant, k3 has none, and
        // "gone" is dropped; en and the remark come from the text table.
        Assert.Equal(["k1|r1|你好|Hello|妳好", "k2||再见了|Bye|", "k3||新|New|"], Read("language.xlsx"));
    }

    [Theory]
    [InlineData(true, "chg|inc|new")]
    [InlineData(false, "same|chg|inc|new")]
    public async Task Compare_writes_the_new_changed_and_incomplete_rows(bool withBaseline, string expectedKeys)
    {
        // "inc" has an empty zh_Hant; "new" exists only here.
        Write("language.xlsx", LanguageHeader, "same||同|Same|同", "chg||新文|Changed|新文", "inc||缺|Missing|", "new||新|New|新");
        if (withBaseline)
        {
            // The baseline has the same "same" row, an older zh_Hans for "chg" and no "new" row.
            Write("baseline.xlsx", LanguageHeader, "same||同|Same|同", "chg||旧文|Changed|舊文", "inc||缺|Missing|");
        }

        // The lambda ignores its argument and hands back the catalog and folder, so no config file
        // is needed.
        var code = await new L10nCompareCommand(_ => (Catalog, _dir))
            .ExecuteAsync(CommandDispatch.NewContext(), new L10nCompareCommand.Settings());

        Assert.Equal(0, code);
        // With a baseline, only "same" is left out. Without one, every row is written, including
        // "same".
        Assert.Equal(expectedKeys.Split('|'), Read("diff.xlsx").Select(row => row.Split('|')[0]));
    }

    /// <summary>
    /// The cases are: default text table written back; explicit path written instead of the
    /// default; NoTextTable turning write-back off even with a path.
    /// </summary>
    [Theory]
    [InlineData(false, null, "Hello there", "Hello")]
    [InlineData(false, "Other.xlsx", "Hello", "Hello there")]
    [InlineData(true, "Other.xlsx", "Hello", "Hello")]
    public async Task Update_overwrites_and_appends_rows_and_writes_TextEn_back_as_the_options_say(
        bool noTextTable, string? textTable, string defaultTextEn, string otherTextEn)
    {
        Write("language.xlsx", LanguageHeader, "k1|r1|你好|Hello|", "k2|r2|再见|Bye|再見");
        // k1 changes en and zh_Hant; k9 is new. That gives updated 1 and added 1; k1's empty
        // remark here does not clear r1.
        Write("diff.xlsx", LanguageHeader, "k1||你好|Hello there|妳好", "k9||九|Nine|九");
        Write("TextTable.xlsx", "Key|OriginText|TextEn|Extra", "k1|你好|Hello|x", "k2|再见|Bye|y");
        Write("Other.xlsx", "Key|OriginText|TextEn|Extra", "k1|你好|Hello|x");
        var settings = new L10nUpdateCommand.Settings
        {
            NoTextTable = noTextTable,
            TextTablePath = textTable is null ? null : Path.Combine(_dir, textTable),
        };

        var (code, output) = await ConsoleCapture.RunAsync(
            () => new L10nUpdateCommand(_ => (Catalog, _dir)).ExecuteAsync(CommandDispatch.NewContext(), settings));

        Assert.Equal(0, code);
        Assert.Contains("updated 1, added 1", output);
        Assert.Equal(["k1|r1|你好|Hello there|妳好", "k2|r2|再见|Bye|再見", "k9||九|Nine|九"], Read("language.xlsx"));
        // Only the chosen text table gets k1's new TextEn; the Extra column and the other rows are
        // kept.
        Assert.Equal([$"k1|你好|{defaultTextEn}|x", "k2|再见|Bye|y"], Read("TextTable.xlsx"));
        Assert.Equal($"k1|你好|{otherTextEn}|x", Read("Other.xlsx").Single());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Sync_writes_one_json_per_language_and_removes_stale_files_unless_dry(bool dryRun)
    {
        // k2 has no zh_Hans, which produces "source language zh_Hans missing 1", and old.json is
        // the one stale file.
        Write("language.xlsx", LanguageHeader, "k1||你好|Hello|", "k2|||Bye|再見");
        var output = Path.Combine(_dir, "unity", "Generated", "L10N");
        Directory.CreateDirectory(output);
        File.WriteAllText(Path.Combine(output, "old.json"), "{}");

        var (code, text) = await ConsoleCapture.RunAsync(() => new L10nSyncCommand(_ => (Catalog, _dir, Path.Combine(_dir, "unity")))
            .ExecuteAsync(CommandDispatch.NewContext(), new L10nSyncCommand.Settings { DryRun = dryRun }));

        Assert.Equal(0, code);
        Assert.Contains("3 .json files, 2 keys each, stale 1.", text);
        Assert.Contains("source language zh_Hans missing 1", text);
        var files = Directory.GetFiles(output).Select(Path.GetFileName).Order();
        if (dryRun)
        {
            // A dry run prints the same summary but leaves the folder exactly as it was.
            Assert.Equal(["old.json"], files);
            return;
        }
        Assert.Equal(["en.json", "zh_Hans.json", "zh_Hant.json"], files);
        // An empty cell becomes an empty string under its key rather than being left out.
        Assert.Equal(
            new Dictionary<string, string> { ["k1"] = "", ["k2"] = "再見" },
            JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(output, "zh_Hant.json"))));
    }

    /// <summary>
    /// One case has no diff file at all; the other has a diff whose first column is "id" instead of
    /// "key".
    /// </summary>
    [Theory]
    [InlineData(null, "Workbook not found")]
    [InlineData("id|zh_Hans", "has no 'key' header")]
    public async Task Update_with_a_missing_or_headerless_diff_fails_and_changes_nothing(string? diffHeader, string message)
    {
        Write("language.xlsx", LanguageHeader, "k1||你好|Hello|");
        Write("TextTable.xlsx", "Key|OriginText|TextEn", "k1|你好|Hello");
        if (diffHeader is not null)
        {
            Write("diff.xlsx", diffHeader, "k1|你好");
        }
        // Every file's bytes are recorded so the test can prove nothing was rewritten, added or
        // removed.
        var before = Directory.GetFiles(_dir).ToDictionary(path => path, File.ReadAllBytes);

        var (code, output) = await ConsoleCapture.RunAsync(() => new L10nUpdateCommand(_ => (Catalog, _dir))
            .ExecuteAsync(CommandDispatch.NewContext(), new L10nUpdateCommand.Settings()));

        Assert.Equal(1, code);
        Assert.Contains(message, output);
        Assert.Contains("diff.xlsx", output);
        Assert.All(before, file => Assert.Equal(file.Value, File.ReadAllBytes(file.Key)));
        Assert.Equal(before.Keys.Order(), Directory.GetFiles(_dir).Order());
    }

    /// <summary>
    /// The first row is the header; cells are separated by '|'.
    /// </summary>
    private void Write(string name, params string[] rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("Sheet1");
        for (var row = 0; row < rows.Length; row++)
        {
            var cells = rows[row].Split('|');
            for (var column = 0; column < cells.Length; column++)
            {
                // ClosedXML cells are 1-based, hence the +1 on both indexes.
                sheet.Cell(row + 1, column + 1).Value = cells[column];
            }
        }
        workbook.SaveAs(Path.Combine(_dir, name));
    }

    /// <summary>
    /// The data rows, each as its cells under the headers joined with '|'.
    /// </summary>
    private string[] Read(string name)
    {
        using var workbook = new XLWorkbook(Path.Combine(_dir, name));
        var sheet = workbook.Worksheet(1);
        // The width comes from the header row, so trailing empty cells in data rows still show as
        // empty fields, as in "k2||再见了|Bye|".
        var width = sheet.Row(1).LastCellUsed().Address.ColumnNumber;
        // Skip(1) drops the header; RowsUsed also leaves out rows that are completely empty.
        return sheet.RowsUsed().Skip(1)
            .Select(row => string.Join("|", Enumerable.Range(1, width).Select(column => row.Cell(column).GetString())))
            .ToArray();
    }
}
