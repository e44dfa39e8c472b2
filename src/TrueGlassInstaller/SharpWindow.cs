using System.Windows;

namespace TrueGlassInstaller
{
    // The installer's window type; MainWindow.xaml's root element
    public class SharpWindow : Window
    {
    }
}
