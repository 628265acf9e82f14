/*
 * Creates and shows the main window when the application starts, instead of relying on a startup
 * URI.
 */
using System.Windows;
using System.Windows.Threading;

namespace OneCommanderUpdater
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application  
    {
        void Application_Startup(object sender, StartupEventArgs e)
        {
            MainWindow main = new MainWindow();
            main.Show();
        }
    }
}
