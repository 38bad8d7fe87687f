using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;

namespace Torvovo.Control;

/// <summary>Canonical host mining component named in exact signed policy bytes.</summary>
public sealed record HostMiningComponent(
    string Executable,
    string Sha256,
    string InstallRoot,
    string PolicyUrl);
