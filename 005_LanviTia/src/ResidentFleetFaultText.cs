/*
 * Sorts a fleet fault JSON object into a category and returns it with the HTTP status it carried,
 * where a missing status or one outside 100 to 599 becomes 0.
 */
using System.Text.Json;

namespace LanviTia;

internal static class ResidentFleetFaultText
{
    internal static (ResidentFleetFaultCategory Category, int Status) Classify(JsonElement fault)
    {
        // Tries the exact property name first, then the same name with its first letter
        // lowercased, for example "Status" and then "status".
        static JsonElement? Get(JsonElement value, string name)
        {
            if (value.ValueKind != JsonValueKind.Object)
                return null;
            if (value.TryGetProperty(name, out var exact))
                return exact;
            if (name.Length > 1 && value.TryGetProperty(
                char.ToLowerInvariant(name[0]) + name[1..], out var camel))
                return camel;
            return null;
        }
        int status = Get(fault, "Status") is { ValueKind: JsonValueKind.Number } number &&
            number.TryGetInt32(out int value) && value is >= 100 and <= 599 ? value : 0;
        string? code = Get(fault, "Code") is { ValueKind: JsonValueKind.String } text
            ? text.GetString()
            : null;
        // Checks run in order: code "invalid-response" wins over any status, then a "timeout" code
        // or 408/504, then 401/403, then any 5xx, then status 0 as a transport failure; what
        // remains, such as 404 or 302, is BadRequest, and a 504 carrying "invalid-response" is
        // still Response.
        var category = code == "invalid-response"
            ? ResidentFleetFaultCategory.Response
            : code == "timeout" || status is 408 or 504
                ? ResidentFleetFaultCategory.Timeout
                : status is 401 or 403
                    ? ResidentFleetFaultCategory.Authentication
                    : status >= 500
                        ? ResidentFleetFaultCategory.Endpoint
                        : status == 0
                            ? ResidentFleetFaultCategory.NetworkTransport
                            : ResidentFleetFaultCategory.BadRequest;
        return (category, status);
    }
}
