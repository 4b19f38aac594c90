using System.Windows;

namespace C2JamLauncher;

public partial class App : Application
{
}
