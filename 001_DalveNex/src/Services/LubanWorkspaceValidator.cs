/*
 * Checks that luban.conf is a JSON object declaring exactly one target named client whose groups
 * array is exactly ["c"]. Shape errors are raised as JsonException inside the try. They, together
 * with parse, I/O and access errors, are then rewrapped as a CliValidationException that carries
 * the full conf path and keeps the original as the inner exception.
 */
using System.Text.Json;

namespace DalveNex.Services;

internal sealed class LubanWorkspaceValidator
{
    public void ValidateClientGroup(string confPath)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(confPath));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new JsonException("The root value must be an object.");
            }
            if (!root.TryGetProperty("targets", out var targets) || targets.ValueKind != JsonValueKind.Array)
            {
                throw new JsonException("Property 'targets' must be an array.");
            }
            var clients = new List<JsonElement>();
            foreach (var target in targets.EnumerateArray())
            {
                if (target.ValueKind != JsonValueKind.Object)
                {
                    throw new JsonException("Every target must be an object.");
                }
                if (!target.TryGetProperty("name", out var name) || name.ValueKind != JsonValueKind.String)
                {
                    throw new JsonException("Every target must have a string 'name'.");
                }
                // Other target names pass unchecked; two entries named client fail at the count
                // check below.
                if (name.GetString() == "client") clients.Add(target);
            }
            if (clients.Count != 1)
            {
                throw new JsonException("Exactly one target named 'client' is required.");
            }
            var client = clients[0];
            if (!client.TryGetProperty("groups", out var groupsElement) || groupsElement.ValueKind != JsonValueKind.Array)
            {
                throw new JsonException("The client target must have an array 'groups'.");
            }
            var groups = groupsElement.EnumerateArray().ToArray();
            // Comparison is ordinal and exact: ["c","s"], ["C"] or [] are all rejected.
            if (groups.Length != 1 || groups[0].ValueKind != JsonValueKind.String || groups[0].GetString() != "c")
            {
                throw new JsonException("The client target groups must be exactly ['c'].");
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            throw new CliValidationException($"Invalid luban.conf '{Path.GetFullPath(confPath)}': {ex.Message}", ex);
        }
    }
}
