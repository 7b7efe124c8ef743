namespace DalveNex.Services.L10n;

/// <summary>
/// Result of translation validation.
/// </summary>
internal sealed record ValidationResult(bool Success, Dictionary<string, string> Translations, string ErrorMessage);
