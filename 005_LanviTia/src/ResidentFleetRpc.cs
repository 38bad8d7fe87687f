/*
 * Wraps a control-channel send and turns its ControlResponse into a FleetClient.Result. A request
 * exception that carries a response goes through the same Project step as a normal reply, and
 * every other failure, including cancellation, becomes status 0 with the error "unavailable".
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Torvovo.Control;

namespace LanviTia;

internal static class ResidentFleetRpc
{
    internal static async Task<FleetClient.Result> SendAsync(
        Func<string, object?, CancellationToken, Task<ControlResponse>> send,
        string action,
        object? payload = null,
        CancellationToken cancellation = default)
    {
        try
        {
            return Project(await send(action, payload, cancellation));
        }
        catch (ControlUiRequestException exception) when (exception.Response is not null)
        {
            return Project(exception.Response);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return new(0, null, "unavailable");
        }
        catch
        {
            return new(0, null, "unavailable");
        }
    }

    /// <summary>
    /// A successful response maps to status 200 with its payload and no error.
    /// </summary>
    private static FleetClient.Result Project(ControlResponse response)
    {
        if (response.Ok)
            return new(200, response.Payload, null);
        // A transient cloud read gap is not an authentication or endpoint
        // fault.
        if (OcFailurePresentation.IsCloudReadError(response.Error))
            return new(0, response.Payload, response.Error);
        // A local projection integrity fault keeps its specific category
        // instead of the generic account-request default.
        if (response.Error == "invalid_response")
            return new(0, response.Payload, "invalid_response") { FailureKind = "invalid-response" };
        // Any other failure without a payload, or one explicitly reported as unavailable, drops
        // the payload.
        if (response.Error == "unavailable" || response.Payload is null)
            return new(0, null, "unavailable");

        // A payload that is not a JSON object is replaced by an empty one; an existing "error"
        // field is kept, and otherwise it is set from the response error or
        // "account_request_failed".
        var payload = response.Payload.Value.Deserialize<JsonNode>() as JsonObject ?? new JsonObject();
        payload["error"] ??= response.Error ?? "account_request_failed";
        // The status comes from an integer "http_status" in the payload and otherwise defaults to
        // 400, so {"http_status":409} yields 409 with the augmented payload and a null error slot.
        int status = response.Payload.Value.ValueKind == JsonValueKind.Object &&
            response.Payload.Value.TryGetProperty("http_status", out var value) &&
            value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int parsed)
                ? parsed : 400;
        return new(status, JsonSerializer.SerializeToElement(payload), null);
    }
}
