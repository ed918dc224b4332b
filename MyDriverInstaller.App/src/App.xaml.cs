using System.Windows;

namespace MyDriverInstaller.App;

public partial class App : Application
{
}
