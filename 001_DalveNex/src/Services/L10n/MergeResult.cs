/*
 * Immutable record that reports a merge's total row count and inherited row count.
 */
namespace DalveNex.Services.L10n;

public sealed record MergeResult(int TotalRows, int InheritedRows);
