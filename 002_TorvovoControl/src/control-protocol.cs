/*
 * Immutable records for the settings control protocol: snapshots that track the current and
 * persisted revisions, patches tied to a base revision, flush requests, UI faults, host
 * replacement requests and sequenced event records.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torvovo.Control;

public sealed record ControlSettingsSnapshot(
	long Revision,
	long PersistedRevision,
	JsonElement Settings,
	string? FaultCode = null,
	string Epoch = ""
)
{
	/// <summary>
	/// True only while Revision is ahead of PersistedRevision; for example, 5 against 3 gives true,
	/// and equal values give false.
	/// </summary>
	public bool PersistencePending => Revision > PersistedRevision;
}

public sealed record ControlSettingsPatch(
	long BaseRevision,
	JsonElement Changes,
	JsonElement? BaseValues = null,
	string? Epoch = null
)
{
	/// <summary>
	/// Left out of serialized JSON when null.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string[]? LatestManualOcFields { get; init; }
}

/// <summary>
/// The timeout defaults to 2000 milliseconds when the caller omits it.
/// </summary>
public sealed record ControlSettingsFlush(
	long Revision,
	int TimeoutMilliseconds = 2000
);

public sealed record ControlUiFault(
	string Stage,
	string Code,
	string Detail,
	string? Output = null
);

public sealed record ControlHostReplacement(
	long ExpectedIntentRevision,
	bool Rollback = false
);

public sealed record ControlEventRecord(
	long Sequence,
	DateTimeOffset At,
	string Kind,
	string? Code = null,
	string? Text = null,
	bool IsError = false,
	JsonElement? Payload = null
);
