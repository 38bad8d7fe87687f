using Torvovo.ControlProtocol;
using Microsoft.Win32;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataObject = System.Windows.DataObject;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;
using MessageBox = System.Windows.MessageBox;
using Binding = System.Windows.Data.Binding;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using RegistryKey = Microsoft.Win32.RegistryKey;
using RuntimeInformation = System.Runtime.InteropServices.RuntimeInformation;
using TextBlock = System.Windows.Controls.TextBlock;
using Timer = System.Threading.Timer;

namespace LanviTia;

// Repeats of members kept in another built file; moved here unchanged from MainWindow.Helpers.cs. Not compiled.
public partial class MainWindow
{
    internal readonly record struct ShortMiningFault(string Side, string Reason, string Transport, int ElapsedMs, bool? KernelRunning);
}
