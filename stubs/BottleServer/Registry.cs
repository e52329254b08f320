// Stand-in: reads the same three registry files as the client's LockedOperationExecutor (linked from
// Bottle.Windows.Core/Registry), so every locked operation is served at the method and path, with
// the credential, parameters, statuses and schemas, that the client runs it with.
using System.Reflection;
using System.Text.Json;

namespace BottleServer;

/// <summary>Which credential an operation takes: "access_token", "refresh_token", a header name, or none.</summary>
internal sealed record OperationCredential(string? Kind, string Name, string? Scheme);

internal sealed record LockedOperation(
    string OperationId,
    string Method,
    string Path,
    bool ActiveOrganizationRequired,
    OperationCredential? Credential,
    IReadOnlyList<string> Query,
    IReadOnlyList<string> RequiredQuery,
    IReadOnlyList<string> Headers,
    IReadOnlyList<string> RequiredHeaders,
    bool BodyAllowed,
    IReadOnlyList<(int Status, string? Schema)> Success,
    IReadOnlyDictionary<int, IReadOnlyList<string>> Errors)
{
    public bool Takes(string header) => Headers.Contains(header, StringComparer.OrdinalIgnoreCase);
}

internal static class Registry
{
    public static IReadOnlyList<LockedOperation> Load()
    {
        var operations = new List<LockedOperation>();
        using (var main = Open("product-api-v1.windows-required-registry.v1.json"))
            operations.AddRange(main.RootElement.GetProperty("operations").EnumerateArray().Select(Operation));
        using (var session = Open("session-admission-registry.json"))
            operations.AddRange(session.RootElement.GetProperty("operations").EnumerateArray().Select(Operation));
        using (var shared = Open("cache-sync-v1.protocol.json"))
            operations.AddRange(Shared(shared.RootElement));
        return operations;
    }

    /// <summary>One of the registry files, parsed.</summary>
    public static JsonDocument Open(string name)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BottleServer.Registry." + name)
            ?? throw new InvalidOperationException($"Registry file {name} is not embedded.");
        return JsonDocument.Parse(stream);
    }

    private static LockedOperation Operation(JsonElement item)
    {
        var authority = item.GetProperty("requestAuthority");
        var credential = item.GetProperty("requiredCredential");
        return new LockedOperation(
            item.GetProperty("operationId").GetString()!,
            item.GetProperty("method").GetString()!,
            item.GetProperty("path").GetString()!,
            item.GetProperty("activeOrganizationRequired").GetBoolean(),
            credential.ValueKind == JsonValueKind.Null ? null : new OperationCredential(
                credential.GetProperty("credentialKind").GetString(),
                credential.GetProperty("name").GetString()!,
                credential.GetProperty("scheme").GetString()),
            Strings(authority, "query"), Strings(authority, "requiredQuery"),
            Strings(authority, "headers"), Strings(authority, "requiredHeaders"),
            authority.GetProperty("bodyAllowed").GetBoolean(),
            item.GetProperty("success").EnumerateArray()
                .Select(x => (x.GetProperty("status").GetInt32(), x.GetProperty("schema").GetString())).ToArray(),
            item.GetProperty("errors").EnumerateArray().ToDictionary(
                x => x.GetProperty("status").GetInt32(),
                x => (IReadOnlyList<string>)Strings(x, "codes")));
    }

    /// <summary>The cache-sync protocol in the same shape, as the executor builds it.</summary>
    private static IEnumerable<LockedOperation> Shared(JsonElement root)
    {
        var errors = root.GetProperty("errors").EnumerateArray()
            .GroupBy(x => x.GetProperty("status").GetInt32())
            .ToDictionary(x => x.Key, x => (IReadOnlyList<string>)x.Select(e => e.GetProperty("code").GetString()!).ToArray());
        foreach (var item in root.GetProperty("operations").EnumerateArray())
        {
            var id = item.GetProperty("id").GetString()!;
            var path = item.GetProperty("path").GetString()!;
            var stream = id == "cache_sync.realtime.stream.open";
            string[] idempotency = item.GetProperty("idempotencyRequired").GetBoolean() ? ["Idempotency-Key"] : [];
            yield return new LockedOperation(id, item.GetProperty("method").GetString()!, path, true,
                stream ? new OperationCredential(null, "Bottle-Realtime-Ticket", null) : new OperationCredential("access_token", "Authorization", "Bearer"),
                [], [], idempotency, idempotency, !stream,
                [(item.GetProperty("status").GetInt32(), stream ? null : $"cache_sync_{item.GetProperty("response").GetString()}.v1")],
                errors);
        }
    }

    private static string[] Strings(JsonElement value, string name) =>
        value.GetProperty(name).EnumerateArray().Select(x => x.GetString()!).ToArray();

}
