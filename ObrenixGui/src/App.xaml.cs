using System.Windows;

namespace Obrenix.Gui;

public partial class App : Application
{
}
