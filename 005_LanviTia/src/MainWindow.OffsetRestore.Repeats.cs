using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Http;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using Brushes = System.Windows.Media.Brushes;
using MessageBox = System.Windows.MessageBox;
using SysTask = System.Threading.Tasks.Task;

namespace LanviTia;

// Repeats of members kept in another built file; moved here unchanged from MainWindow.OffsetRestore.cs. Not compiled.
public partial class MainWindow
{
    private enum OcResetWhy { MiningStopped, LockError, AppExit, OfferDecline, VerifyFailed, UrlNegotiationFailed }
}
