namespace DalveNex.Services.L10n;

/// <summary>
/// 目标语言：语言代码与显示名。
/// </summary>
internal sealed record TargetLanguage(string Code, string DisplayName);
