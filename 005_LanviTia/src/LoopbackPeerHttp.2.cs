/*
 * Builds an HttpClient whose connections can only reach the backend port on IPv4 loopback. On
 * Windows, each new connection is checked against the system TCP table to confirm that the backend
 * process owns the accepting end. CreateClient plugs in ConnectAsync, which rejects any other host
 * or port and opens the socket. ConnectAsync then calls Matches, which copies the owner-PID table
 * and passes it to MatchesTable for parsing.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
namespace LanviTia;
internal static class LoopbackPeerHttp
{
    [DllImport("iphlpapi.dll", SetLastError = true)]
    static extern uint GetExtendedTcpTable(IntPtr table,
        ref uint size, bool order, int family, int tableClass, uint reserved);
    internal static HttpClient CreateClient()
    {
        var client = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false, AllowAutoRedirect = false,
            ConnectCallback = ConnectAsync,
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(20),
            MaxConnectionsPerServer = 4
        });
        // With no client-wide timeout, only a request's cancellation token can end it.
        client.Timeout = Timeout.InfiniteTimeSpan;
        return client;
    }
    private static async ValueTask<Stream> ConnectAsync(
        SocketsHttpConnectionContext context, CancellationToken cancellation)
    {
        // The backend is read here and again after the table check, so a process that exits or is
        // replaced in between causes rejection.
        var expected = TrustedBackendProcess.Current();
        int port = new Uri(ClientProfile.BackendBase).Port;
        if (expected == null || !expected.Alive
            || context.DnsEndPoint.Host is not "127.0.0.1"
            || context.DnsEndPoint.Port != port)
        {
            throw new HttpRequestException("Local service unavailable.");
        }
        var socket = new Socket(AddressFamily.InterNetwork,
            SocketType.Stream, ProtocolType.Tcp);
        try
        {
            await socket.ConnectAsync(IPAddress.Loopback, port, cancellation);
            // The check uses the endpoints of the socket actually connected, not the requested
            // address.
            if (socket.LocalEndPoint is not IPEndPoint local
                || socket.RemoteEndPoint is not IPEndPoint remote
                || !expected.Alive
                || !Matches(local, remote, expected.Process.Id)
                || !expected.Alive || TrustedBackendProcess.Current() != expected)
            {
                throw new HttpRequestException("Local service unavailable.");
            }
            cancellation.ThrowIfCancellationRequested();
            // The stream owns the socket, while the catch disposes it on any failure, including
            // cancellation, before rethrowing.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch { socket.Dispose(); throw; }
    }
    internal static bool Matches(IPEndPoint clientLocal,
        IPEndPoint clientRemote, int expectedPid)
    {
        if (!OperatingSystem.IsWindows()
            || !IPAddress.IsLoopback(clientLocal.Address)
            || !IPAddress.IsLoopback(clientRemote.Address)) { return false; }
        // A null buffer with size zero only queries the needed size, so a correct call returns
        // 122, the insufficient-buffer code.
        uint size = 0;
        uint result = GetExtendedTcpTable(IntPtr.Zero, ref size,
            order: false, family: 2, tableClass: 5, reserved: 0);
        // Each of up to three attempts needs the previous call to have returned 122 with a size
        // from 4 bytes to 8 MiB.
        for (int attempt = 0; attempt < 3; attempt++) {
        if (result != 122 || size is < 4 or > 8 * 1024 * 1024)
        { return false; }
        IntPtr buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            uint captured = size;
            result = GetExtendedTcpTable(buffer, ref size,
                order: false, family: 2, tableClass: 5, reserved: 0);
            // The table grew after the size query: retry with the new size.
            if (result == 122) { continue; }
            // Only the allocated bytes can be copied, so a larger reported size is refused.
            if (result != 0 || size < 4 || size > captured)
            { return false; }
            byte[] source = new byte[(int)size];
            Marshal.Copy(buffer, source, 0, (int)size);
            return MatchesTable(source, clientLocal, clientRemote,
                expectedPid);
        }
        finally { Marshal.FreeHGlobal(buffer); }
        }
        return false;
    }
    /// <summary>
    /// The table is read as a little-endian row count followed by 24-byte rows.
    /// </summary>
    internal static bool MatchesTable(byte[] bytes, IPEndPoint clientLocal,
        IPEndPoint clientRemote, int expectedPid)
    {
        if (bytes.Length < 4 || expectedPid <= 0
            || clientLocal.Address.AddressFamily
                != AddressFamily.InterNetwork
            || clientRemote.Address.AddressFamily
                != AddressFamily.InterNetwork
            || !IPAddress.IsLoopback(clientLocal.Address)
            || !IPAddress.IsLoopback(clientRemote.Address)) { return false; }
        uint rows = BinaryPrimitives.ReadUInt32LittleEndian(
            bytes.AsSpan(0, 4));
        // For example, 52 bytes allow at most (52-4)/24 = 2 rows, so a larger count is refused
        // instead of being read past the end.
        if (rows > (bytes.Length - 4) / 24) { return false; }
        int matches = 0;
        for (int i = 0; i < rows; i++) {
            var row = bytes.AsSpan(4 + i * 24, 24);
            // A matching row is the server's side: its local endpoint (offsets 4, 8) equals the
            // client's remote one, its remote (12, 16) the client's local one, and its state is 5.
            // Ports are big-endian.
            if (BinaryPrimitives.ReadUInt32LittleEndian(row) != 5
                || !new IPAddress(row.Slice(4, 4))
                    .Equals(clientRemote.Address)
                || BinaryPrimitives.ReadUInt16BigEndian(row.Slice(8, 2))
                    != clientRemote.Port
                || !new IPAddress(row.Slice(12, 4))
                    .Equals(clientLocal.Address)
                || BinaryPrimitives.ReadUInt16BigEndian(row.Slice(16, 2))
                    != clientLocal.Port) {
                continue;
            }
            // A row for this connection owned by another PID fails the check at once.
            if (BinaryPrimitives.ReadUInt32LittleEndian(row.Slice(20, 4))
                != (uint)expectedPid) { return false; }
            matches++;
        }
        // Zero or duplicate matching rows both give false.
        return matches == 1;
    }
}
