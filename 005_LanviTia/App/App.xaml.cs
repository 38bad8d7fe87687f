using System.Windows;

namespace LanviTia;

public partial class App : System.Windows.Application
{
}
