/*
 * Records where and why a backend step failed as plain codes and numbers, and builds such a record
 * from an exception by lifting out any socket error in its inner-exception chain.
 */
using System.Net.Sockets;
using System.Text.Json;

namespace LanviTia;

internal sealed record BackendFailure(
    string Stage,
    string Code,
    int? HttpStatus = null,
    string? ExceptionType = null,
    int? SystemError = null,
    int? SocketError = null,
    int? ExitCode = null)
{
    internal static BackendFailure FromException(string stage, string code, Exception error)
    {
        SocketException? socket = null;
        // Keeps the outermost SocketException in the chain, so a socket fault wrapped by
        // HttpClient still yields native and socket error codes.
        for (Exception? current = error; current != null; current = current.InnerException)
        {
            if (current is SocketException value)
            {
                socket = value;
                break;
            }
        }

        return new BackendFailure(
            stage,
            code,
            ExceptionType: error.GetType().Name,
            SystemError: socket?.NativeErrorCode ?? error.HResult,
            SocketError: socket is null ? null : (int)socket.SocketErrorCode);
    }

}

internal readonly record struct BackendReadiness(
    bool Ready,
    bool TransientFailure,
    BackendFailure? Failure = null);
