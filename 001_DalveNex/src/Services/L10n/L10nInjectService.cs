using DalveNex.Configuration;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalveNex.Services.L10n;

/// <summary>
/// Fills the empty Translated cells of diff.xlsx through the translator: one conversation per target
/// language, each answer checked and, when it fails, sent back with its error in the same
/// conversation up to MaxConversationRounds rounds.
/// </summary>
internal sealed class L10nInjectService
{
    /// <summary>
    /// Batches in flight when the config leaves MaxConcurrent unset (or below 1).
    /// </summary>
    public const int DefaultMaxConcurrent = 4;

    /// <summary>
    /// Rounds per conversation when the config leaves MaxConversationRounds unset (or below 1).
    /// </summary>
    public const int DefaultMaxConversationRounds = 3;

    private const string SystemPrompt =
        "You translate game text. Each user message is a JSON object with 'targetLanguage' (code, name) and " +
        "'entries' (key, zh_Hans: the source text, en: an English version if any, remark: context). Translate " +
        "each entry's zh_Hans into the target language, keeping placeholders, tags and line breaks. Answer with " +
        "one JSON object mapping each key to its translation and nothing else. A message with an 'error' means " +
        "your previous answer was rejected for it: answer again for the entries it gives.";

    private static readonly JsonSerializerOptions PromptOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly LanguageCatalog _catalog;
    private readonly TranslatorClient _client;
    private readonly int _maxConcurrent;
    private readonly int _maxRounds;

    public L10nInjectService(LanguageCatalog catalog, TranslatorConfig config, HttpMessageHandler? handler = null)
    {
        _catalog = catalog;
        _client = new TranslatorClient(config, handler);
        _maxConcurrent = config.MaxConcurrent is > 0 and var concurrent ? concurrent : DefaultMaxConcurrent;
        _maxRounds = config.MaxConversationRounds is > 0 and var rounds ? rounds : DefaultMaxConversationRounds;
    }

    /// <summary>
    /// <paramref name="track"/> is given each target language with its number of empty cells before
    /// the work starts, and returns what to call with the number of cells each round fills. The
    /// workbook is saved only when a cell was filled.
    /// </summary>
    public async Task<InjectResult> InjectAsync(string diffPath, Func<TargetLanguage, int, Action<int>>? track = null)
    {
        var rows = LanguageWorkbook.Load(diffPath, _catalog);
        var targets = _catalog.Translated.Select(language => new TargetLanguage(language.Code, language.DisplayName)).ToList();
        var batches = targets
            .Select(target => (Target: target, Requests: rows
                .Where(row => string.IsNullOrWhiteSpace(row.Texts[target.Code]))
                .Select(row => new TranslationRequest(
                    row.Key,
                    row.Texts.GetValueOrDefault("zh_Hans", ""),
                    row.Texts.GetValueOrDefault("en"),
                    row.Remark,
                    target.Code,
                    target.DisplayName))
                .ToList()))
            .Where(batch => batch.Requests.Count > 0)
            .ToList();

        using var gate = new SemaphoreSlim(_maxConcurrent);
        var outcomes = await Task.WhenAll(batches.Select(async batch =>
        {
            var advance = track?.Invoke(batch.Target, batch.Requests.Count) ?? (_ => { });
            await gate.WaitAsync();
            try
            {
                return (batch.Target, Outcome: await TranslateBatchAsync(batch.Target, batch.Requests, advance));
            }
            finally
            {
                gate.Release();
            }
        }));

        var filled = 0;
        foreach (var (target, outcome) in outcomes)
        {
            foreach (var row in rows.Where(row => string.IsNullOrWhiteSpace(row.Texts[target.Code])))
            {
                if (outcome.Translations.TryGetValue(row.Key, out var text))
                {
                    row.Texts[target.Code] = text;
                    filled++;
                }
            }
        }
        if (filled > 0)
        {
            LanguageWorkbook.Save(diffPath, _catalog, rows);
        }

        // A key failing in several languages is reported once, with each language's error.
        var failures = outcomes
            .SelectMany(outcome => outcome.Outcome.Failures)
            .GroupBy(failure => failure.Key)
            .Select(group => new FailedKey(group.Key, group.Max(failure => failure.Attempts), string.Join("; ", group.Select(failure => failure.LastError))))
            .ToList();
        var needed = batches.SelectMany(batch => batch.Requests).Select(request => request.Key).Distinct().Count();
        return new InjectResult(rows.Count, needed - failures.Count, rows.Count - needed, failures.Count, failures);
    }

    /// <summary>
    /// Keys accepted in a round are not asked again; a request that fails outright (connection,
    /// status, unreadable reply) ends the conversation with every pending key failed.
    /// </summary>
    private async Task<(Dictionary<string, string> Translations, List<FailedKey> Failures)> TranslateBatchAsync(
        TargetLanguage target, List<TranslationRequest> requests, Action<int> advance)
    {
        var translations = new Dictionary<string, string>();
        var messages = new List<(string Role, string Content)> { ("system", SystemPrompt) };
        var pending = requests;
        string? error = null;
        for (var round = 1; round <= _maxRounds; round++)
        {
            messages.Add(("user", Prompt(target, pending, error)));
            ValidationResult result;
            try
            {
                var answer = await _client.CompleteAsync(messages);
                messages.Add(("assistant", answer));
                result = Validate(pending.Select(request => request.Key).ToList(), answer);
            }
            catch (Exception ex)
            {
                return (translations, pending.Select(request => new FailedKey(request.Key, round, $"{target.Code}: {ex.Message}")).ToList());
            }
            foreach (var (key, text) in result.Translations)
            {
                translations[key] = text;
            }
            advance(result.Translations.Count);
            pending = pending.Where(request => !translations.ContainsKey(request.Key)).ToList();
            if (pending.Count == 0)
            {
                return (translations, []);
            }
            error = result.ErrorMessage;
        }
        return (translations, pending.Select(request => new FailedKey(request.Key, _maxRounds, $"{target.Code}: {error}")).ToList());
    }

    private static string Prompt(TargetLanguage target, List<TranslationRequest> requests, string? error)
    {
        var prompt = new JsonObject();
        if (error is not null)
        {
            prompt["error"] = error;
        }
        prompt["targetLanguage"] = new JsonObject { ["code"] = target.Code, ["name"] = target.DisplayName };
        prompt["entries"] = new JsonArray(requests
            .Select(request => (JsonNode)new JsonObject
            {
                ["key"] = request.Key,
                ["zh_Hans"] = request.ZhHans,
                ["en"] = request.En,
                ["remark"] = request.Remark,
            })
            .ToArray());
        return prompt.ToJsonString(PromptOptions);
    }

    /// <summary>
    /// Keeps the asked keys that came with a non-empty text; an asked key missing or empty, or a key
    /// not asked, fails the answer with a message naming it.
    /// </summary>
    internal static ValidationResult Validate(IReadOnlyCollection<string> keys, string answer)
    {
        // Models often wrap the object in a code fence, so only the outermost braces are read.
        var start = answer.IndexOf('{');
        var end = answer.LastIndexOf('}');
        Dictionary<string, JsonElement>? parsed = null;
        try
        {
            parsed = start >= 0 && end > start ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(answer[start..(end + 1)]) : null;
        }
        catch (JsonException)
        {
        }
        if (parsed is null)
        {
            return new ValidationResult(false, new Dictionary<string, string>(), "the answer is not a JSON object of key -> translation");
        }

        var translations = new Dictionary<string, string>();
        var errors = new List<string>();
        foreach (var key in keys)
        {
            if (!parsed.TryGetValue(key, out var value))
            {
                errors.Add($"missing key \"{key}\"");
            }
            else if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
            {
                errors.Add($"empty text for key \"{key}\"");
            }
            else
            {
                translations[key] = value.GetString()!;
            }
        }
        errors.AddRange(parsed.Keys.Except(keys).Select(key => $"key \"{key}\" was not asked"));
        return new ValidationResult(errors.Count == 0, translations, string.Join("; ", errors));
    }
}
