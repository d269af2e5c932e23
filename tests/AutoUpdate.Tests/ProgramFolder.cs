using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using UpdateEntity;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoUpdate.Tests
{
    /// <summary>
    /// A copy of the program folder that the build lays out (AutoUpdate.exe and all beside it) in
    /// a new temporary folder, its local settings pointing at the given server. The forms read
    /// and write through Application.StartupPath, which in the test host is the host's own
    /// folder: Run starts a test's method in a process of its own in this folder instead.
    /// </summary>
    sealed class ProgramFolder : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "AutoUpdate.Tests." + Guid.NewGuid().ToString("N"));

        public ProgramFolder(UpdateServer server)
        {
            Directory.CreateDirectory(Path);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, this[System.IO.Path.GetFileName(file)]);
            }
            Settings = Settings.Replace("http://127.0.0.1:8000/", server.Url);
        }

        public string this[string name]
        {
            get { return System.IO.Path.Combine(Path, name); }
        }

        /// <summary>
        /// The local settings, AutoUpdateSetting.xml.
        /// </summary>
        public string Settings
        {
            get { return File.ReadAllText(this["AutoUpdateSetting.xml"]); }
            set { File.WriteAllText(this["AutoUpdateSetting.xml"], value); }
        }

        public Process Start(string program, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(this[program], arguments);
            info.UseShellExecute = false;
            info.WorkingDirectory = Path;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            return Process.Start(info);
        }

        /// <summary>
        /// Waits at most a minute for the process and all it started to end; returns what they
        /// printed.
        /// </summary>
        public static string Output(Process process)
        {
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            bool exited = process.WaitForExit(60000);
            if (!exited)
            {
                process.Kill();
            }
            Task.WaitAll(new Task[] { output, error }, 10000);
            return (exited ? "" : "timed out: ") + output.Result + error.Result;
        }

        /// <summary>
        /// Runs a static method of the tests in a process of its own in this folder.
        /// </summary>
        public void Run(Action test)
        {
            using (Process process = Start("AutoUpdate.Tests.exe", test.Method.DeclaringType.FullName + " " + test.Method.Name))
            {
                string output = Output(process);
                Assert.True(process.HasExited && process.ExitCode == 0, test.Method.Name + ": " + output);
            }
        }

        static int Main(string[] args)
        {
            try
            {
                Type.GetType(args[0]).GetMethod(args[1], BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
                return 0;
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException);
                return 1;
            }
        }

        /// <summary>
        /// In the program's folder: runs the check as Program.Main does and returns the list
        /// that it hands on.
        /// </summary>
        public static FileUpdateInfo Check()
        {
            FileUpdateInfo list = null;
            FrmCheckUpdateInfo check = new FrmCheckUpdateInfo();
            // The forms turn the cross-thread check off: on again, a control touched off the UI
            // thread throws.
            Control.CheckForIllegalCrossThreadCalls = true;
            check.OnCheckUpdateInfoCompleted += delegate(FileUpdateInfo files) { list = files; };
            Application.Run(check);
            return list;
        }

        /// <summary>
        /// Closes the next message box with this title as a person would; the timer stops then.
        /// </summary>
        public static System.Windows.Forms.Timer Answer(string title)
        {
            System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
            answer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form.Text == title)
                    {
                        form.Close();
                        answer.Stop();
                        return;
                    }
                }
            };
            return answer;
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// Handles the form's events until the condition holds, for at most half a minute.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Path, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
