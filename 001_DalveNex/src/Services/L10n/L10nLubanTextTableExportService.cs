/*
 * Two immutable records that carry an export summary and one text-table row.
 */
namespace DalveNex.Services.L10n;

internal sealed record ExportResult(
    int FileCount,
    int KeysPerFile,
    IReadOnlyDictionary<string, int> MissingTextsByLanguage);

/// <summary>
/// Every column is a string, MaxCharacter included.
/// </summary>
internal sealed record TextTableRow(
    string Key,
    string OriginText,
    string TextEn,
    string Remark,
    string MaxCharacter,
    string Owner);
