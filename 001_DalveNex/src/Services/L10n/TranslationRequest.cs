namespace DalveNex.Services.L10n;

/// <summary>
/// 一次批翻译请求（上下文信息齐全）
/// </summary>
/// <param name="Key">词条 key（如 "ERROR_BIZ_ERROR"）</param>
/// <param name="ZhHans">完整简体原文（不要被截断）</param>
/// <param name="En">英文版（可选）</param>
/// <param name="Remark">备注（系统/示例/玩法描述等，关键元信息）</param>
/// <param name="LangCode">目标语言短码："en"、"zh-Hant" 等</param>
/// <param name="LangDisplayName">目标语言显示名："English"、"繁體中文"</param>
internal sealed record TranslationRequest(
    string Key,
    string ZhHans,
    string? En,
    string? Remark,
    string LangCode,
    string LangDisplayName);
