// Stand-in for the LLM translator: serves TranslatorStubServer on 127.0.0.1 until Ctrl+C.
// Usage: dotnet run --project stubs/TranslatorStub -- --port 5055
using TranslatorStub;

var portIndex = Array.IndexOf(args, "--port");
var port = portIndex >= 0 && portIndex + 1 < args.Length ? int.Parse(args[portIndex + 1]) : 5055;
using var server = new TranslatorStubServer(port);
Console.WriteLine($"Translator stand-in listening; set ApiEndpoint to http://127.0.0.1:{port}/v1 (Ctrl+C to stop).");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
await stop.Task;
