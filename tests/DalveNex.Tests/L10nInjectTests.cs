/*
 * Tests l10n-inject, which fills empty cells of Translated-role languages in diff.xlsx by asking a
 * chat-completion endpoint and writing the answers back. The command test runs Program.Main
 * against a TranslatorStubServer on a free loopback port. The other tests build L10nInjectService
 * directly with a FakeTranslator message handler, which records each conversation and the peak
 * number of concurrent requests. Through these, they check answer validation, retries that
 * continue the same conversation, failure counting when rounds run out or the endpoint is
 * unreachable, and the MaxConcurrent bound.
 */
using DalveNex.Configuration;
using DalveNex.Services.L10n;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using TranslatorStub;
using Xunit;

namespace DalveNex.Tests;

public sealed class L10nInjectTests
{
    /// <summary>
    /// Two Source and two Translated languages, matching the four columns WriteDiff fills; only ja
    /// and zh_Hant are ever asked for.
    /// </summary>
    private static readonly LanguageCatalog Catalog = new(
    [
        new LanguageEntry("zh_Hans", "简体中文", LanguageRole.Source),
        new LanguageEntry("en", "English", LanguageRole.Source),
        new LanguageEntry("ja", "日本語", LanguageRole.Translated),
        new LanguageEntry("zh_Hant", "繁體中文", LanguageRole.Translated),
    ]);

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder; the class has
    /// no Dispose, so the folders are left behind.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("l10n-inject-").FullName;

    [Fact]
    public async Task Command_FillsOnlyEmptyTranslatedCellsFromTheStandIn()
    {
        var port = FreePort();
        using var stub = new TranslatorStubServer(port);
        // "done" has both translations and is skipped; "a" lacks only ja; "b" lacks both. That
        // gives translated 2 and skipped 1.
        var diff = WriteDiff(("done", "好", "日", "繁"), ("a", "甲", "", "繁甲"), ("b", "乙", "", ""));
        // The tail starts with a comma because WriteConfig splices it into the L10n object right
        // after L10nDir.
        var config = WriteConfig($$"""
            , "Languages": [ { "Code": "zh_Hans", "DisplayName": "简体中文", "Role": "Source" },
                             { "Code": "en", "DisplayName": "English", "Role": "Source" },
                             { "Code": "ja", "DisplayName": "日本語", "Role": "Translated" },
                             { "Code": "zh_Hant", "DisplayName": "繁體中文", "Role": "Translated" } ],
              "Translator": { "ApiKey": "k", "ApiEndpoint": "http://127.0.0.1:{{port}}/v1", "Model": "m" }
            """);

        // ConsoleCapture swaps the static console for a string writer, so the command's summary
        // line can be asserted.
        var (code, output) = await ConsoleCapture.RunAsync(() => Program.Main(["l10n-inject", "--config", config]));

        Assert.Equal(0, code);
        Assert.Contains("translated 2, skipped 1, failed 0", output);

        var rows = LanguageWorkbook.Load(diff, Catalog).ToDictionary(row => row.Key);
        Assert.Equal(("日", "繁"), (rows["done"].Texts["ja"], rows["done"].Texts["zh_Hant"]));
        // Only the empty ja cell of "a" is filled; its existing zh_Hant stays. The answers carry
        // the "[lang] source" form the assertions expect.
        Assert.Equal(("[ja] 甲", "繁甲"), (rows["a"].Texts["ja"], rows["a"].Texts["zh_Hant"]));
        Assert.Equal(("[ja] 乙", "[zh_Hant] 乙"), (rows["b"].Texts["ja"], rows["b"].Texts["zh_Hant"]));
    }

    /// <summary>
    /// One case has no Translator section at all, and the other has one with an empty Model; both
    /// must be rejected.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData(", \"Translator\": { \"ApiKey\": \"k\", \"ApiEndpoint\": \"http://127.0.0.1:1/v1\", \"Model\": \"\" }")]
    public async Task Command_WithoutUsableTranslatorConfig_Fails(string translator)
    {
        var diff = WriteDiff(("a", "甲", "", ""));
        var before = File.ReadAllBytes(diff);

        var (code, output) = await ConsoleCapture.RunAsync(() => Program.Main(["l10n-inject", "--config", WriteConfig(translator)]));

        Assert.Equal(1, code);
        Assert.Contains("no usable 'L10n.Translator'", output);
        // The workbook bytes are compared to prove the failed command did not rewrite the diff.
        Assert.Equal(before, File.ReadAllBytes(diff));
    }

    [Theory]
    [InlineData("{\"a\": \"x\"}", "missing key \"b\"")]
    [InlineData("{\"a\": \"x\", \"b\": \"y\", \"c\": \"z\"}", "key \"c\" was not asked")]
    [InlineData("```json\n{\"a\": \"x\", \"b\": \" \"}\n```", "empty text for key \"b\"")]
    public void Validate_RejectsAnswerButKeepsGoodKeys(string answer, string error)
    {
        // Validate is static and takes the requested keys plus the raw answer text, so it can be
        // tested without any HTTP.
        var result = L10nInjectService.Validate(["a", "b"], answer);

        Assert.False(result.Success);
        Assert.Contains(error, result.ErrorMessage);
        // Even a rejected answer keeps the keys that were valid, so later rounds only need to
        // cover the rest.
        Assert.Equal("x", result.Translations["a"]);
    }

    [Fact]
    public async Task BadAnswer_IsSentBackInTheSameConversationAndRecovers()
    {
        var diff = WriteDiff(("a", "甲", "日", ""), ("b", "乙", "日", ""));
        // The first call answers only "a" and the second only "b"; ja is already filled, so only
        // zh_Hant is requested.
        var handler = new FakeTranslator((call, _) => call == 1 ? "{\"a\": \"A\"}" : "{\"b\": \"B\"}");

        var result = await Service(handler, rounds: 2).InjectAsync(diff);

        Assert.Equal((2, 0), (result.TranslatedKeys, result.FailedKeys));
        // The second request resends the first exchange plus a new user message carrying the
        // validation error, rather than starting over.
        var second = handler.Conversations[1];
        Assert.Equal(["system", "user", "assistant", "user"], second.Select(message => (string)message!["role"]!));
        Assert.Contains("missing key", (string)second[3]!["content"]!);
        var rows = LanguageWorkbook.Load(diff, Catalog);
        Assert.Equal(["A", "B"], rows.Select(row => row.Texts["zh_Hant"]));
    }

    [Fact]
    public async Task KeyStillMissingAfterMaxConversationRounds_IsFailed()
    {
        // "c" already has zh_Hant and is skipped; the handler never answers "b", so "b" runs out
        // of rounds.
        var diff = WriteDiff(("a", "甲", "日", ""), ("b", "乙", "日", ""), ("c", "丙", "日", "繁"));
        var handler = new FakeTranslator((_, _) => "{\"a\": \"A\"}");

        var result = await Service(handler, rounds: 3).InjectAsync(diff);

        // TotalKeys counts every row (a, b, c): "a" is translated, "c" skipped and "b" failed.
        Assert.Equal((3, 1, 1, 1), (result.TotalKeys, result.TranslatedKeys, result.SkippedKeys, result.FailedKeys));
        var failure = Assert.Single(result.Failures);
        Assert.Equal(("b", 3), (failure.Key, failure.Attempts));
        Assert.Contains("missing key \"b\"", failure.LastError);
        // One request per round for the single missing language: three rounds, three
        // conversations.
        Assert.Equal(3, handler.Conversations.Count);
        // The key that did get an answer is still written, even though another key failed.
        Assert.Equal("A", LanguageWorkbook.Load(diff, Catalog)[0].Texts["zh_Hant"]);
    }

    [Fact]
    public async Task TranslatorUnreachable_FailsEveryKeyAndLeavesWorkbook()
    {
        // "a" lacks two languages and "b" lacks one; every request throws.
        var diff = WriteDiff(("a", "甲", "", ""), ("b", "乙", "日", ""));
        var before = File.ReadAllBytes(diff);
        var handler = new FakeTranslator((_, _) => throw new HttpRequestException("Connection refused"));

        var result = await Service(handler, rounds: 3).InjectAsync(diff);

        // Each key shows up exactly once in Failures, even "a", which was missing two languages.
        Assert.Equal(["a", "b"], result.Failures.Select(failure => failure.Key).Order());
        Assert.All(result.Failures, failure => Assert.Contains("Connection refused", failure.LastError));
        // With nothing translated, the workbook file is left byte-for-byte unchanged.
        Assert.Equal(before, File.ReadAllBytes(diff));
    }

    [Fact]
    public async Task MaxConcurrent_BoundsRequestsInFlight()
    {
        // Adding ko, fr and de gives five Translated languages: ja, zh_Hant, ko, fr and de.
        var catalog = new LanguageCatalog(Catalog.Languages
            .Concat(new[] { "ko", "fr", "de" }.Select(code => new LanguageEntry(code, code, LanguageRole.Translated))).ToList());
        var diff = Path.Combine(_dir, "diff.xlsx");
        // The row supplies only zh_Hans, so all five Translated cells start empty.
        LanguageWorkbook.Save(diff, catalog, [new LanguageRow("a", "", new() { ["zh_Hans"] = "甲" })]);
        var handler = new FakeTranslator((_, _) => "{\"a\": \"x\"}");

        var config = new TranslatorConfig("k", "http://127.0.0.1:1/v1", "m", MaxConcurrent: 2);
        var result = await new L10nInjectService(catalog, config, handler).InjectAsync(diff);

        Assert.Equal(1, result.TranslatedKeys);
        // Five conversations means one request per language; a Peak of 2 shows MaxConcurrent 2
        // held them to two at a time, with the handler's 50 ms delay making them overlap.
        Assert.Equal(5, handler.Conversations.Count);
        Assert.Equal(2, handler.Peak);
    }

    /// <summary>
    /// The catalog leaves out en, so the service sees one source and two translated languages;
    /// requests go to the given handler, so the loopback endpoint is not dialled.
    /// </summary>
    private static L10nInjectService Service(HttpMessageHandler handler, int rounds)
        => new(new LanguageCatalog([Catalog.Languages[0], Catalog.Languages[2], Catalog.Languages[3]]),
            new TranslatorConfig("k", "http://127.0.0.1:1/v1", "m", MaxConversationRounds: rounds), handler);

    /// <summary>
    /// Rows of key, zh_Hans, ja, zh_Hant.
    /// </summary>
    private string WriteDiff(params (string Key, string ZhHans, string Ja, string ZhHant)[] rows)
    {
        // Every call writes the same diff.xlsx, so each test calls it once and then reads that
        // path back.
        var path = Path.Combine(_dir, "diff.xlsx");
        LanguageWorkbook.Save(path, Catalog, rows.Select(row => new LanguageRow(row.Key, "", new()
        {
            ["zh_Hans"] = row.ZhHans, ["en"] = "", ["ja"] = row.Ja, ["zh_Hant"] = row.ZhHant,
        })));
        return path;
    }

    private string WriteConfig(string l10nTail)
    {
        var path = Path.Combine(_dir, "cfg.json");
        // JsonValue.Create(...).ToJsonString() quotes and escapes the folder path, so backslashes
        // in a Windows path stay valid JSON.
        File.WriteAllText(path, $$"""
            { "workDir": "", "unitySyncDir": "",
              "L10n": { "L10nDir": {{JsonValue.Create(_dir).ToJsonString()}} {{l10nTail}} } }
            """);
        return path;
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the OS pick an unused port, which is read back before the
        // listener is stopped.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Answers each chat completion, after a short wait, with the text <c>answer(call number, messages)</c>
    /// gives; keeps every conversation it was sent and the most requests it saw at once.
    /// </summary>
    private sealed class FakeTranslator(Func<int, JsonArray, string> answer) : HttpMessageHandler
    {
        private int _inFlight;

        public List<JsonArray> Conversations { get; } = [];

        public int Peak { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var messages = JsonNode.Parse(await request.Content!.ReadAsStringAsync(cancellationToken))!["messages"]!.AsArray();
            // The counter is raised before the lock, and the peak is read inside it, so Peak
            // reflects requests that really overlap.
            var now = Interlocked.Increment(ref _inFlight);
            int call;
            lock (Conversations)
            {
                Conversations.Add(messages);
                // Call numbers start at 1 and follow the order requests arrive in, which is the
                // number the answer callback sees.
                call = Conversations.Count;
                Peak = Math.Max(Peak, now);
            }
            // The wait keeps each request counted as in flight long enough for concurrent ones to
            // overlap.
            await Task.Delay(50, cancellationToken);
            // The counter drops before the answer is built, so an answer callback that throws does
            // not leave it raised.
            Interlocked.Decrement(ref _inFlight);
            var content = answer(call, messages);
            // The body has the chat-completion shape, choices[0].message.content, which the
            // service reads the text from.
            var body = new JsonObject
            {
                ["choices"] = new JsonArray(new JsonObject { ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content } }),
            };
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body.ToJsonString()) };
        }
    }
}
