using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torvovo.ControlProtocol;

namespace Torvovo.Control;

/// <summary>
/// The message carries only the status code, for example account_http_503, formatted with the
/// invariant culture.
/// </summary>
public sealed class AccountRequestException(
	int status,
	JsonElement? response,
	string traceId,
	string phase,
	long? responseBytes = null,
	long? parseOffset = null) : IOException("account_http_" + status.ToString(CultureInfo.InvariantCulture))
{
	public int Status { get; } = status;
	internal JsonElement? Response { get; } = response;
	internal string TraceId { get; } = traceId;
	internal string Phase { get; } = phase;
	internal long? ResponseBytes { get; } = responseBytes;
}

/// <summary>
/// A beyond-deadline transport failure whose safe provenance is carried without
/// retaining the raw transport exception that may contain URIs, proxy headers,
/// stack traces, or response fragments.
/// </summary>
internal sealed class AccountTransportException : IOException
{
	/// <summary>
	/// Only a type code, a trace id and a timeout flag are kept. The message is always
	/// account_transport_failed.
	/// </summary>
	public AccountTransportException(string typeCode, string traceId, bool timeout)
		: base("account_transport_failed")
	{
		TypeCode = typeCode;
		TraceId = traceId;
		Timeout = timeout;
	}
	internal string TypeCode { get; }
	internal string TraceId { get; }
	internal bool Timeout { get; }
}

/// <summary>
/// A structurally malformed successful response whose safe provenance is exposed
/// without retaining the raw parser exception, content bytes, or response text.
/// </summary>
internal sealed class AccountProtocolException : Exception
{
	/// <summary>
	/// The message is always invalid_response. Only the trace id, the phase and the byte counts are
	/// kept.
	/// </summary>
	public AccountProtocolException(
		string traceId,
		string phase,
		long? responseBytes = null,
		long? parseOffset = null) : base("invalid_response")
	{
		TraceId = traceId;
		Phase = phase;
		ResponseBytes = responseBytes;
		ParseOffset = parseOffset;
	}
	internal string TraceId { get; }
	internal string Phase { get; }
	internal long? ResponseBytes { get; }
	internal long? ParseOffset { get; }
}

public static class ControlAccountBootstrap
{
	public static AccountSessionService Create(
		HttpClient http,
		Uri backend,
		string device,
		string root,
		Action<string, Exception>? fault,
		string? sessionCacheDirectory = null)
	{
		// The root is made absolute before it reaches the session storage, so a relative root does
		// not depend on the current directory at later use.
		return new AccountSessionService(http, backend, device,
			new ExistingAccountSessionStorage(Path.GetFullPath(root),
				sessionCacheDirectory), fault);
	}
}
