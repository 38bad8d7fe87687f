using System.Runtime;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Torvovo.Control;

/// Served digest of one account's device connection.
public sealed record AccountSessionSnapshot(
    [property: JsonPropertyName("account_id")] string AccountId,
    [property: JsonPropertyName("device_uuid")] string DeviceId,
    [property: JsonPropertyName("generation")] long Generation,
    [property: JsonPropertyName("active")] bool Active)
{
    [JsonPropertyName("ready")]
    public bool Ready { get; init; }
    [JsonPropertyName("state")]
    public string State { get; init; } = "reconnecting";
    [JsonPropertyName("username")]
    public string Username { get; init; } = "";
}

/// A stored account login: account id, username, device id and token.
public sealed class AccountCredential
{
    /// <summary>
    /// Sets the id only while the field still holds the "" instance. CompareExchange compares
    /// references, so the first successful call wins and later ones have no effect.
    /// </summary>
    internal void LearnCanonicalAccountId(string id) =>
        Interlocked.CompareExchange(ref _accountId, id, "");

    private string _accountId;
    public string AccountId => Volatile.Read(in _accountId);

    public AccountCredential(string accountId, string username, string deviceId, string token)
    {
        _accountId = accountId;
        Username = username;
        DeviceId = deviceId;
        Token = token;
    }

    public string Username { get; }
    public string DeviceId { get; }
    /// <summary>
    /// The token is left out of JSON; Save receives a separate portable token.
    /// </summary>
    [JsonIgnore]
    public string Token { get; }

    // The token is a bearer secret; never let it reach a log line or a notify
    // payload by way of an accidental string interpolation.
    public override string ToString() => "AccountCredential [private]";

}

/// The account-session credential store.
public interface IAccountSessionStorage
{
    AccountCredential? Load();
    bool Save(AccountCredential session, string? portableToken = null);
    /// False when a credential file exists but could not be removed.
    bool SignOut();

    /// <summary>
    /// Stores without portable logins return null by default.
    /// </summary>
    AccountCredential? LoadPortable(string username) => null;
    /// <summary>
    /// By default a login is saved the same way as any other session.
    /// </summary>
    bool SaveLogin(AccountCredential session, string portableToken) => Save(session, portableToken);
    /// Faults recorded by earlier saves; none by default.
    IReadOnlyList<string> TakeSaveFaults() => [];
}
