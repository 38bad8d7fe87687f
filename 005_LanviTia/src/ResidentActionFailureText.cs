/*
 * Builds MiningValidationResult values carrying English and Chinese text, always with false as the
 * first argument. SelectionGuidance maps a fixed set of selection codes to canned messages and
 * returns null for any other code. ReadValidation pulls a message pair out of a JSON payload.
 */
using System.Text.Json;

namespace LanviTia;

internal static class ResidentActionFailureText
{
    internal static MiningValidationResult? SelectionGuidance(string code) => code switch
    {
        "pool_unavailable" => new(false, "Pool is not selected or not loaded.", "未选择矿池，或矿池配置未加载。"),
        "gpu_unsupported" or "miner_pool_incompatible" or "miner_gpu_incompatible" => new(false, "GPU, miner, or pool combination is not compatible.", "显卡或矿池组合不兼容"),
        "relay_endpoint_missing" => new(false, "Relay endpoint is not configured. Select direct mode for this test build.", "中转 通道尚未配置，请为此测试版本选择直连模式。"),
        "direct_tls_unavailable" => new(false, "This pool has no available TLS nodes. Choose Direct TCP or Relay mode before starting.", "当前矿池没有可用的 TLS 节点，请选择直连 TCP 或中转模式后再开始。"),
        _ => null
    };

    /// <summary>
    /// Yields a result only when the payload is an object whose "Validation" object has "English"
    /// and "Chinese" string properties that are both non-blank; property names are matched
    /// case-sensitively, and any missing, mistyped or blank piece gives null.
    /// </summary>
    internal static MiningValidationResult? ReadValidation(JsonElement? payload)
    {
        if (payload is { ValueKind: JsonValueKind.Object } result &&
            result.TryGetProperty("Validation", out var validation) &&
            validation.ValueKind == JsonValueKind.Object &&
            validation.TryGetProperty("English", out var english) &&
            english.ValueKind == JsonValueKind.String &&
            validation.TryGetProperty("Chinese", out var chinese) &&
            chinese.ValueKind == JsonValueKind.String)
        {
            string en = english.GetString()!, zh = chinese.GetString()!;
            if (!string.IsNullOrWhiteSpace(en) && !string.IsNullOrWhiteSpace(zh))
                return new MiningValidationResult(false, en, zh);
        }
        return null;
    }
}
