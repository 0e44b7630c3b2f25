// Stand-in for the data server's validation-evidence batch endpoint: accepts a batch of evidence items,
// acknowledges every item that carries an id, and keeps them in memory (GET lists what it kept).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace BrinoRex.StubServer;

internal static class ValidationEvidenceEndpoints
{
    internal static void Map(WebApplication app)
    {
        var kept = new ConcurrentQueue<ReceivedEvidence>();

        app.MapPost("/api/validation-evidence/batches", (HttpRequest request, JsonObject? body) =>
        {
            if (body?["items"] is not JsonArray items)
            {
                return Results.BadRequest(new { code = "invalid_batch", message = "The body must be { items: [...] }." });
            }

            string batchId = Guid.NewGuid().ToString("N");
            string? authorization = request.Headers.Authorization.FirstOrDefault();
            var acknowledged = new List<string>();
            foreach (var item in items.OfType<JsonObject>())
            {
                if (item["id"]?.GetValue<string>() is { Length: > 0 } id)
                {
                    acknowledged.Add(id);
                    kept.Enqueue(new ReceivedEvidence(batchId, DateTimeOffset.UtcNow, authorization is not null, item.DeepClone()));
                }
            }

            return Results.Ok(new { batchId, acknowledged = acknowledged.Count, acknowledgedIds = acknowledged });
        });

        app.MapGet("/api/validation-evidence/batches", () => Results.Ok(kept.ToArray()));
    }

    internal sealed record ReceivedEvidence(string BatchId, DateTimeOffset ReceivedAtUtc, bool Authorized, JsonNode Item);
}
