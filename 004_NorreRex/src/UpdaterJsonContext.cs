using System.Text.Json.Serialization;

[JsonSerializable(typeof(RecoveryMarkerRecord))]
internal partial class UpdaterJsonContext : JsonSerializerContext
{
}
