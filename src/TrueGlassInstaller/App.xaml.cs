using System.Windows;

namespace TrueGlassInstaller
{
    public partial class App : Application
    {
    }
}
