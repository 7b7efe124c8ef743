/*
 * Immutable records nest the CLI settings: working and Unity sync directories at the top, optional
 * localization settings below them, and inside those an optional language list and translator
 * endpoint.
 */
using System.Collections.Generic;

namespace DalveNex.Configuration;

public sealed record CliConfig(
    string WorkDir,
    string UnitySyncDir,
    L10nConfig? L10n = null);

public sealed record L10nConfig(
    string L10nDir,
    IReadOnlyList<DalveNex.Services.L10n.LanguageEntry>? Languages = null,
    TranslatorConfig? Translator = null);

public sealed record TranslatorConfig(
    string ApiKey,
    string ApiEndpoint,
    string Model,
    int? MaxConcurrent = null,
    int? MaxConversationRounds = null);
