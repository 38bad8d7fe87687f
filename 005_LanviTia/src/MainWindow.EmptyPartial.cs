using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.Diagnostics.Tracing;
using System.IO.Compression;
using System.Net.Http;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace LanviTia;

public partial class MainWindow : Window
{
}
