// Stand-in for the data server's notification inbox. A message placed for an account
// (POST /m/notifications/inbox/{user}, by a test or a person; {user} is the account's subject or sign-in name)
// waits in that account's inbox until one of its clients asks for an inbox sync (POST /m/notifications/inbox/sync);
// then it becomes a row of the account's "brinorex"/"notifications" sync set, which the sync API (DataServerEndpoints)
// hands out. GET /m/notifications/inbox/{user} lists the messages with the row as clients wrote it back (read, state,
// deleted). Everything lives in memory.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace BrinoRex.StubServer;

internal static class NotificationInboxEndpoints
{
    private const string SyncNamespace = "brinorex";
    private const string EntitySet = "notifications";

    internal static void Map(WebApplication app)
    {
        var auth = StubAuthState.For(app);
        var data = StubDataState.For(app);
        var inboxes = new ConcurrentDictionary<string, List<StubInboxMessage>>(StringComparer.Ordinal);

        app.MapPost("/m/notifications/inbox/{user}", (string user, StubInboxMessageRequest body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Title))
            {
                return Results.BadRequest(new { code = "TitleRequired", message = "A message needs a title." });
            }

            var subject = (auth.FindAccount(user) ?? auth.GetOrCreateAccount(user, null)).Subject;
            var message = new StubInboxMessage(Guid.NewGuid().ToString("N"), body, DateTimeOffset.UtcNow);
            var inbox = inboxes.GetOrAdd(subject, _ => new List<StubInboxMessage>());
            lock (inbox)
            {
                inbox.Add(message);
            }

            return Results.Json(new { id = message.Id, userId = subject }, statusCode: StatusCodes.Status201Created);
        });

        app.MapPost("/m/notifications/inbox/sync", (HttpRequest request, StubInboxSyncRequest? body) =>
        {
            var account = auth.Authenticate(request);
            if (account is null)
            {
                return Results.Json(new { code = "Unauthorized", message = "A valid bearer token is required." }, statusCode: StatusCodes.Status401Unauthorized);
            }

            var delivered = 0;
            if (inboxes.TryGetValue(account.Subject, out var inbox))
            {
                lock (inbox)
                {
                    foreach (var message in inbox.Where(message => !message.Delivered && message.IsFor(body?.AppKey)))
                    {
                        data.UpsertSyncRow(account.Subject, SyncNamespace, EntitySet, message.Id, message.ToRow());
                        message.Delivered = true;
                        delivered++;
                    }
                }
            }

            return Results.Json(new { delivered });
        });

        app.MapGet("/m/notifications/inbox/{user}", (string user) =>
        {
            var subject = auth.FindAccount(user)?.Subject ?? user;
            var rows = data.SyncChangesSince(subject, 0).Changes
                .Where(row => row.Namespace == SyncNamespace && row.EntitySet == EntitySet)
                .ToDictionary(row => row.Id, StringComparer.Ordinal);
            List<StubInboxMessage> messages;
            if (inboxes.TryGetValue(subject, out var inbox))
            {
                lock (inbox)
                {
                    messages = inbox.ToList();
                }
            }
            else
            {
                messages = new List<StubInboxMessage>();
            }

            return Results.Json(messages.Select(message => new
            {
                id = message.Id,
                title = message.Request.Title,
                delivered = message.Delivered,
                isDeleted = rows.TryGetValue(message.Id, out var row) && row.IsDeleted,
                row = rows.TryGetValue(message.Id, out var kept) ? kept.Data.DeepClone() : null
            }));
        });
    }
}

/// <summary>A message placed in an inbox: what a sender gives.</summary>
internal sealed record StubInboxMessageRequest(
    string Title,
    string? Message = null,
    string? Kind = null,
    string? Severity = null,
    string? Attention = null,
    string? Channel = null,
    string? NavigateTo = null,
    DateTimeOffset? StartsAtUtc = null,
    DateTimeOffset? ExpiresAtUtc = null,
    string[]? AppKeys = null);

/// <summary>What a client sends to have its inbox delivered.</summary>
internal sealed record StubInboxSyncRequest(string? AppKey, string[]? GroupIds, string[]? RoleKeys);

/// <summary>One message in an inbox.</summary>
internal sealed class StubInboxMessage
{
    public StubInboxMessage(string id, StubInboxMessageRequest request, DateTimeOffset createdAt)
    {
        Id = id;
        Request = request;
        CreatedAt = createdAt;
    }

    public string Id { get; }

    public StubInboxMessageRequest Request { get; }

    public DateTimeOffset CreatedAt { get; }

    public bool Delivered { get; set; }

    /// <summary>A message without app keys is for every app.</summary>
    public bool IsFor(string? appKey) =>
        Request.AppKeys is not { Length: > 0 } keys || (appKey is not null && keys.Contains(appKey, StringComparer.OrdinalIgnoreCase));

    /// <summary>The row's fields, named as the client's replicated notification entity names them.</summary>
    public JsonObject ToRow() => new()
    {
        ["source"] = "dataserver",
        ["serverMessageId"] = Id,
        ["title"] = Request.Title,
        ["message"] = Request.Message ?? "",
        ["kind"] = Request.Kind ?? "message",
        ["severity"] = Request.Severity ?? "info",
        ["attention"] = Request.Attention ?? "normal",
        ["channel"] = Request.Channel,
        ["contentType"] = "text/plain",
        ["navigateTo"] = Request.NavigateTo,
        ["startsAtUtc"] = Request.StartsAtUtc?.ToString("O"),
        ["expiresAtUtc"] = Request.ExpiresAtUtc?.ToString("O"),
        ["createdAtUtc"] = CreatedAt.ToString("O"),
        ["updatedAtUtc"] = CreatedAt.ToString("O"),
        ["isRead"] = false,
        ["audienceKind"] = "user",
        ["state"] = "active",
        ["appKeysJson"] = Request.AppKeys is { Length: > 0 } keys ? new JsonArray(keys.Select(key => (JsonNode?)JsonValue.Create(key)).ToArray()).ToJsonString() : null,
        ["targetKind"] = "user",
        ["sourceId"] = "dataserver",
        ["metadataJson"] = null
    };
}
