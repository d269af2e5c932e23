/*
 * Tests FrmUpdate, the wizard, each in a process of its own in a copied program folder: every test
 * takes its list from a real check, presses the wizard's buttons by name and reads its controls.
 * They cover the first two pages, cancelling while the server holds a download back, a finished
 * install whose last step fails, and a second instance of the program exiting at once.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using UpdateEntity;
using Xunit;

namespace AutoUpdate.Tests
{
    /// <summary>
    /// The wizard that Program opens with the check's list, in the program's folder.
    /// </summary>
    public class WizardTests
    {
        [Fact]
        public void PagesShowTheUpdateAndASecondWizardStartsAtPageOne()
        {
            using (UpdateServer server = new UpdateServer())
            using (ProgramFolder folder = new ProgramFolder(server))
            {
                folder.Run(PagesInProgram);
            }
        }

        static void PagesInProgram()
        {
            FileUpdateInfo list = ProgramFolder.Check();
            // A second wizard on the same list must open again at page one with the same text.
            for (int i = 0; i < 2; i++)
            {
                using (FrmUpdate wizard = new FrmUpdate(list))
                {
                    wizard.Show();
                    // The server version, then that version's update notes, on separate lines.
                    Assert.Equal("1.0.1.0\r\n1.0.1.0 更新说明: 新增 ReadMe.txt 与 Version.txt", ProgramFolder.Find<TextBox>(wizard, "txtInfo").Text);
                    // Next moves to panel2, which shows the local and server versions and the
                    // total size in KB.
                    ProgramFolder.Find<Button>(wizard, "btnNext").PerformClick();
                    Assert.True(ProgramFolder.Find<Panel>(wizard, "panel2").Visible);
                    Assert.Equal("1.0.0.0", ProgramFolder.Find<Label>(wizard, "labLocalVersion").Text);
                    Assert.Equal("1.0.1.0", ProgramFolder.Find<Label>(wizard, "labServerVersion").Text);
                    Assert.Equal("1KB", ProgramFolder.Find<Label>(wizard, "labSize").Text);
                }
            }
        }

        [Fact]
        public void CancelStopsTheUpdateDeletesTheServerSettingsAndCloses()
        {
            using (UpdateServer server = new UpdateServer())
            using (ProgramFolder folder = new ProgramFolder(server))
            {
                // Holding the package back keeps the download waiting, so the cancel lands during
                // it.
                server.Held.Add("Package.zip");
                folder.Run(CancelInProgram);
            }
        }

        static void CancelInProgram()
        {
            FrmUpdate wizard = new FrmUpdate(ProgramFolder.Check());
            wizard.Show();
            ProgramFolder.Find<Button>(wizard, "btnNext").PerformClick();
            ProgramFolder.Find<Button>(wizard, "btnNext").PerformClick();
            // The worker waits for the download, which the server holds back.
            Thread worker = (Thread)typeof(FrmUpdate).GetField("thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wizard);
            // Waiting until the worker blocks makes sure it is inside the download when cancel is
            // pressed.
            ProgramFolder.WaitFor(() => (worker.ThreadState & ThreadState.WaitSleepJoin) != 0);
            // The server settings are in the folder while the update runs.
            Assert.True(File.Exists("ServerSet.xml"));

            // Cancel must end the worker within ten seconds, delete the server settings and
            // dispose the wizard, leaving no form open.
            ProgramFolder.Find<Button>(wizard, "btnCancle").PerformClick();
            Assert.True(worker.Join(10000));
            Assert.False(File.Exists("ServerSet.xml"));
            Assert.True(wizard.IsDisposed);
            Assert.Empty(Application.OpenForms);
        }

        [Fact]
        public void TheWizardInstallsTheUpdateAndAFailedFinishShowsTheFailureText()
        {
            using (UpdateServer server = new UpdateServer())
            using (ProgramFolder folder = new ProgramFolder(server))
            {
                // Pointing the application outside the folder lets the install succeed and the
                // last step fail.
                server.ServerSet = server.ServerSet.Replace("\"MainApp.exe\"", "\"..\\Outside.exe\"");
                folder.Run(FailedFinishInProgram);
            }
        }

        static void FailedFinishInProgram()
        {
            FrmUpdate wizard = new FrmUpdate(ProgramFolder.Check());
            // Set after the wizard is constructed, so worker-thread access to a control throws.
            Control.CheckForIllegalCrossThreadCalls = true;
            wizard.Show();
            Button next = ProgramFolder.Find<Button>(wizard, "btnNext");
            next.PerformClick();
            next.PerformClick();
            // Next is enabled again once downloading and installing have ended.
            ProgramFolder.WaitFor(() => next.Enabled);
            Assert.True(File.Exists("Version.txt"));
            Assert.True(wizard.BlUpdateSucceed);
            // The step four that fails answers with a message box.
            System.Windows.Forms.Timer answer = ProgramFolder.Answer("更新失败");
            // The failing step four shows a box titled 更新失败, which the timer closes, and returns
            // to panel1 with the failure text.
            next.PerformClick();
            Assert.False(answer.Enabled);
            Assert.True(ProgramFolder.Find<Panel>(wizard, "panel1").Visible);
            Assert.False(ProgramFolder.Find<Panel>(wizard, "panel2").Visible);
            Assert.StartsWith("更新失败!原因如下:", ProgramFolder.Find<TextBox>(wizard, "txtInfo").Text);
        }

        [Fact]
        public void ASecondInstanceExitsAtOnce()
        {
            using (UpdateServer server = new UpdateServer())
            using (ProgramFolder folder = new ProgramFolder(server))
            {
                // Mono names another process after the runtime that runs it, where Windows takes
                // the program's name: there the first instance runs on a copy named AutoUpdate.
                string program = "AutoUpdate.exe", arguments = "";
                // Only under Mono does the first instance run through a copy of the runtime named
                // AutoUpdate.
                if (Type.GetType("Mono.Runtime") != null)
                {
                    File.Copy("/proc/self/exe", folder["AutoUpdate"]);
                    program = "AutoUpdate";
                    arguments = "AutoUpdate.exe";
                }
                // The first instance waits at its check.
                server.Held.Add("ServerSet.xml");
                using (var first = folder.Start(program, arguments))
                {
                    // Waits until the first instance has asked for the server settings, so it is
                    // running and held at its check.
                    ProgramFolder.WaitFor(() => server.Requests.ContainsKey("ServerSet.xml"));
                    using (var second = folder.Start("AutoUpdate.exe", ""))
                    {
                        Assert.True(second.WaitForExit(20000));
                        Assert.Equal(0, second.ExitCode);
                    }
                    // Still one request: the second instance exited without checking.
                    Assert.Equal(1, server.Requests["ServerSet.xml"]);
                    Assert.False(first.HasExited);
                    // The first instance would wait on the held request, so it is ended here.
                    first.Kill();
                }
            }
        }
    }
}
