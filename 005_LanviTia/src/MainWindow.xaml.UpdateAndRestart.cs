/*
 * Adds two nested types to the window: an enum sorting a failure into missing file, denied access,
 * file in use or other, and a struct of two unsigned 32-bit fields.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace LanviTia;

public partial class MainWindow
{
    internal enum FailCause { FileMissing, AccessDenied, FileInUse, Other }

    /// <summary>
    /// Structs default to sequential layout, so this field order fixes the memory layout.
    /// </summary>
    private struct LastInputInfo
    {
        public uint CbSize;
        public uint DwTime;
    }
}
