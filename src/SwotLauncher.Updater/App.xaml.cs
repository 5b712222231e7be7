using System.Windows;

namespace SwotLauncher.Updater
{
    /// <summary>
    /// Logica di interazione per App.xaml
    /// </summary>
    public partial class App : Application
    {
    }

}
