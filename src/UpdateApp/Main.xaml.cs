/*
 * Checks a server for a newer version of an application, downloads its setup file and runs it.
 * VerifyVersion must run first: it compares the server's version with the supplied one and, when
 * the server's is newer, fills in the label and may start the update itself. The update click
 * fetches a download URL and starts an asynchronous download into the Personal folder. Progress
 * events move the bar while a ten-second timer cancels a stalled download. On completion the
 * window either resets for a retry or closes processes with the given name and starts the
 * downloaded file.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Net;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Threading;
using System.Security.Permissions;

namespace UpdateApp
{
    /// <summary>
    /// Interaction logic for Main.xaml
    /// </summary>
    [UIPermission(SecurityAction.LinkDemand, Window = UIPermissionWindow.AllWindows)]
    public partial class Main : System.Windows.Window
    {
        private string idApp = string.Empty;
        private string domain = string.Empty;
        private string processName = string.Empty;
        /// <summary>
        /// While a download runs, each tick compares the bar with lastProgresbar to detect a stall.
        /// </summary>
        private DispatcherTimer timer = new DispatcherTimer();
        private double lastProgresbar = 0.0;
        /// <summary>
        /// Set by the stall check so the completion handler treats a cancelled download as a
        /// failure; each update click resets it.
        /// </summary>
        private bool isCancel = false;
        /// <summary>
        /// Kept as a field so that the timer and repeated clicks reach the same download.
        /// </summary>
        private WebClient webClient = new WebClient();
        private string version = string.Empty;
        private string autoInstall = string.Empty;

        public Main()
        {
            InitializeComponent();
        }

        private void TimerTick(object sender, EventArgs e)
        {
            // Progress arrives as whole percentages, so a gain of under one percent in ten seconds
            // also counts as a stall: a bar at 37 on two consecutive ticks cancels the download.
            if (lastProgresbar == progressDownload.Value)
            {
                isCancel = true;
                webClient.CancelAsync();
            }
            lastProgresbar = progressDownload.Value;
        }

        public Main(string processName, string idApp, string domain, string version, string autoinstall)
        {
            InitializeComponent();

            this.processName = processName;
            this.idApp = idApp;
            this.domain = domain;
            this.version = version;
            this.autoInstall = autoinstall;

            timer.Interval = new TimeSpan(0, 0, 10);
            timer.Tick += new EventHandler(TimerTick);
        }

        public bool VerifyVersion()
        {
            try
            {
                WebClient client = new WebClient();
                string val = client.DownloadString("http://"+ domain + "/version/version.php?id=" + idApp);
                // Version compares component by component, so "1.10" beats "1.9" because 10 > 9. A
                // malformed string or a failed request throws, and the method returns false, so no
                // window is shown.
                if (new Version(val).CompareTo(new Version(version)) > 0)
                {
                    lbRezultat.Content = "Your current program version is old. Please update to " + val + " version.";
                    if (autoInstall == "true")
                    {
                        // Raising Click runs BtnUpdateClick immediately, before ShowDialog, so the
                        // download is already under way when the window appears.
                        btnUpdate.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void BtnCloseClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void BtnUpdateClick(object sender, RoutedEventArgs e)
        {
            try
            {
                WebClient client = new WebClient();
                string url = client.DownloadString("http://" + domain + "/version/url.php?id=" + idApp);
                isCancel = false;

                // Removing before adding leaves one handler of each after retries. Without it, a
                // second click would attach the completion handler twice, and the setup would
                // start twice.
                webClient.DownloadFileCompleted -= new AsyncCompletedEventHandler(WebClientDownloadFileCompleted);
                webClient.DownloadProgressChanged -= new DownloadProgressChangedEventHandler(WebClientDownloadProgressChanged);
                webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(WebClientDownloadFileCompleted);
                webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(WebClientDownloadProgressChanged);

                // The completion handler builds this same path again to start the file, so both
                // places must stay identical.
                webClient.DownloadFileAsync(new Uri(url), System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\update" + idApp + ".exe");

                // Zeroing lastProgresbar makes the first tick compare against the new download,
                // not the previous one.
                lastProgresbar = 0.0; timer.Start();

                // Only a failed completion enables these buttons again; success closes the window.
                btnUpdate.IsEnabled = false;
                btnClose.IsEnabled = false;
            }
            catch (Exception)
            {
                MessageBox.Show("Application cannot to connect to the server. Please try again later.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void WebClientDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            this.progressDownload.Value = e.ProgressPercentage;
        }

        private void WebClientDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Stopping the timer first keeps a later tick from cancelling a download that has
            // already finished.
            timer.Stop();
            if (isCancel || e.Error != null)
            {
                // Topmost is cleared while the message box shows, so the box is not hidden behind
                // the window, then it is restored.
                this.Topmost = false;

                btnUpdate.IsEnabled = true;
                btnClose.IsEnabled = true;
                this.progressDownload.Value = 0.0;

                MessageBox.Show("Connection with the server was lost. Please try again later.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                this.Topmost = true;
            }
            else
            {
                try
                {
                    // The named application is closed before its setup file starts.
                    CloseAppProcess();
                    System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\update" + idApp + ".exe");
                    System.Diagnostics.Process.Start(psi);
                    this.Close();
                }
                catch (Exception)
                {
                    MessageBox.Show("Cannot run application setup! Please try again!", "Run Setup Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    this.Close();
                }
            }
        }

        private void CloseAppProcess()
        {
            try
            {
                foreach (System.Diagnostics.Process processToClose in System.Diagnostics.Process.GetProcesses())
                {
                    // ProcessName has no ".exe" extension, so the supplied name must match that
                    // form. The == comparison is case-sensitive and matches every process with
                    // that name.
                    if (processToClose.ProcessName == processName)
                    {
                        processToClose.Kill();
                    }
                }
            }
            catch (Exception)
            {
                // An exception on any process, such as being denied the right to end it, stops the
                // loop. The user is asked to close the program, and the setup still starts
                // afterwards.
                MessageBox.Show("Please close " + processName, "Run Setup Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }
    }
}
