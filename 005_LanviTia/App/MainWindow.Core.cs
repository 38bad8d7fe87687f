using System.Windows;

namespace LanviTia;

public partial class MainWindow : Window
{
}
