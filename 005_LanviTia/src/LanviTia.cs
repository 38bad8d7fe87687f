/*
 * Defines a JSON-mapped GPU profile keyed by scope and revision, with a Valid check that bounds
 * every field and per-device value.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Win32;
using Torvovo.ControlProtocol;
using App = System.Windows.Application;
using Path = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;
using MessageBox = System.Windows.MessageBox;

namespace LanviTia;

public sealed class CloudOcProfile {
    [System.Text.Json.Serialization.JsonPropertyName("version")] public int Version { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("scope")] public string Scope { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("revision")] public long Revision { get; set; }
    /// <summary>
    /// Example: Revision 7 gives Scope followed by ":7". JsonIgnore keeps this key out of the JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string PolicyKey => Scope + ":" + Revision;
    [System.Text.Json.Serialization.JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("gpus")] public List<CloudOcGpu> Gpus { get; set; } = new();
    /// <summary>
    /// A null expected key accepts any profile; otherwise scope and revision must both match
    /// exactly.
    /// </summary>
    internal bool MatchesStartPolicy(string? expectedPolicyKey)
        => expectedPolicyKey == null || string.Equals(PolicyKey, expectedPolicyKey, StringComparison.Ordinal);
    /// <summary>
    /// Order matters: &amp;&amp; short-circuits, so the null-entry check runs before the Bus
    /// projection, which would throw on a null entry. Scope must be 64 lowercase hex characters and
    /// Version must be 1. There may be at most 32 devices with distinct Bus values, and an enabled
    /// profile needs at least one. Fan must be "auto" or an integer string from 1 to 100;
    /// int.TryParse also accepts surrounding spaces or a sign.
    /// </summary>
    public bool Valid() => Scope is not null && Scope.Length == 64 && Scope.All(c=>"0123456789abcdef".Contains(c)) &&
        Version == 1 && Revision >= 0 && Gpus is not null && Gpus.Count <= 32 && (!Enabled || Gpus.Count > 0) && Gpus.All(g=>g is not null) &&
        Gpus.Select(g=>g.Bus).Distinct().Count()==Gpus.Count &&
        Gpus.All(g => g is not null && g.Bus is >= 0 and <= 65535 && !string.IsNullOrWhiteSpace(g.Name) && g.Name.Length <= 160 &&
            g.Name.IndexOfAny(new[] { '\r', '\n', '\0' }) < 0 && g.PowerPercent is >= 20 and <= 100 &&
            (g.Fan == "auto" || (int.TryParse(g.Fan, out var f) && f is >= 1 and <= 100)) && g.CoreOffset is >= -1000 and <= 1000 &&
            g.MemOffset is >= -3000 and <= 3000 && g.CoreLock is >= 0 and <= 5000 && g.MemLock is >= 0 and <= 30000);
}
