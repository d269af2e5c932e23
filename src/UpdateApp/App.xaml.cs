/*
 * Starts the updater from command-line arguments. With at least four non-empty values it builds
 * the Main window and asks whether the server reports a newer version. The window is shown modally
 * only when it does. Exceptions are shown in a message box, and shutdown follows in every case
 * that returns normally.
 */
using System;
using System.Windows;

namespace UpdateApp
{
    // Interaction logic for App.xaml
    public partial class App : Application
    {
        private Main _main = null;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                if (e.Args.Length >= 4)
                {
                    var processName = e.Args[0];
                    var idApp = e.Args[1];
                    var version = e.Args[2];
                    var domain = e.Args[3];
                    var autoinstall = string.Empty;
                    // The fifth argument is read only when exactly five are given. Four arguments,
                    // or six or more, leave auto-install as "false".
                    if (e.Args.Length == 5)
                    {
                        autoinstall = e.Args[4];
                    }
                    else
                    {
                        autoinstall = "false";
                    }
                    if ((processName.Length > 0) && (idApp.Length > 0) && (domain.Length > 0) && (version.Length > 0))
                    {
                        _main = new Main(processName, idApp, domain, version, autoinstall);
                        if (_main.VerifyVersion())
                        {
                            _main.ShowDialog();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            Shutdown();
        }
    }
}
