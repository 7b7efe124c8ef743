/*
 * Marks a language as either a source or a translated language.
 */
namespace DalveNex.Services.L10n;

public enum LanguageRole { Source, Translated }
