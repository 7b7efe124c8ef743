namespace DalveNex.Services.L10n;

/// <summary>
/// One configured language: its code (also the column header in language.xlsx), display name and
/// role.
/// </summary>
public sealed record LanguageEntry(string Code, string DisplayName, LanguageRole Role);

/// <summary>
/// The languages of the L10N workbooks, in column order.
/// </summary>
public sealed class LanguageCatalog
{
    /// <summary>
    /// Used when the config names no languages: 简体中文 and English are the sources, 繁體中文 is
    /// translated from them.
    /// </summary>
    public static IReadOnlyList<LanguageEntry> BuiltInDefaults { get; } = new[]
    {
        new LanguageEntry("zh_Hans", "简体中文", LanguageRole.Source),
        new LanguageEntry("en", "English", LanguageRole.Source),
        new LanguageEntry("zh_Hant", "繁體中文", LanguageRole.Translated),
    };

    public LanguageCatalog(IReadOnlyList<LanguageEntry> languages)
    {
        Languages = languages;
    }

    public IReadOnlyList<LanguageEntry> Languages { get; }

    public IEnumerable<LanguageEntry> Translated => Languages.Where(language => language.Role == LanguageRole.Translated);
}
