using System.Windows;

namespace Obrenix.Tray;

public partial class App : Application
{
}
