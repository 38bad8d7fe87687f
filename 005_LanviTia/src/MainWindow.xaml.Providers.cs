/*
 * Declares two data shapes: an immutable per-GPU record of display strings with accepted and
 * rejected counts, and a mutable settings class.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Windows;

namespace LanviTia;

internal sealed record FleetLiveGpu(string Slot,string Model,string Hashrate,string Temp,string Power,int Accepted,int Rejected);

public sealed class LocalTemplateAuthority
{
    public bool Override { get; set; }
    public string Fingerprint { get; set; } = "";
    public bool RecoveryIdentityPending { get; set; }
    /// <summary>
    /// JsonIgnore keeps this flag out of JSON, so a deserialized instance always starts with it
    /// false.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool RecoveryMerged { get; set; }
    public string DeviceId { get; set; } = "";
}
