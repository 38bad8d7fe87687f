/*
 * Holds a backend peer's version, sequence, process id, creation time and base as a record that
 * System.Text.Json maps to lowercase JSON keys.
 */
using System.Text.Json.Serialization;

namespace LanviTia
{
    /// <summary>
    /// As a positional record, two descriptors are equal only when all five values match, including
    /// Sequence.
    /// </summary>
    internal sealed record BackendPeerDescriptor(
        [property: JsonPropertyName("version")]
        int Version,
        [property: JsonPropertyName("sequence")]
        ulong Sequence,
        [property: JsonPropertyName("pid")]
        int Pid,
        [property: JsonPropertyName("creation_time")]
        long CreationTime,
        [property: JsonPropertyName("base")]
        string Base);
}
