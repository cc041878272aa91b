using System.Windows;

namespace Obrenix.Synch;

public partial class App : Application
{
}
