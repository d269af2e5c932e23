/*
 * Checks the update check against a local server in a copied program folder. Two tests run the
 * check in a process of their own through Run and inspect the list it hands on; the others start
 * AutoUpdate.exe and look at its output, the settings and the server's request counts.
 */
using System.IO;
using System.Linq;
using UpdateEntity;
using Xunit;

namespace AutoUpdate.Tests
{
    public class CheckTests
    {
        [Fact]
        public void TheFilesWhoseVersionDiffersAreListed()
        {
            using (UpdateServer server = new UpdateServer())
            using (ProgramFolder folder = new ProgramFolder(server))
            {
                // Run starts CheckInProgram in a new process whose working folder is the copy, so
                // the relative paths there refer to it.
                folder.Run(CheckInProgram);
            }
        }

        static void CheckInProgram()
        {
            // Blocks until the check form closes, then returns the list from its completion event.
            FileUpdateInfo list = ProgramFolder.Check();
            DownLoadFileInfo package = Assert.Single(list.ListDownLoadFiles);
            Assert.Equal("Package.zip", package.ClientPath);
            Assert.Equal("1d678ed2469053ff8fc00bfc4f46daeb", package.MD5);
            Assert.True(package.IsZipFile);
            // The copy entries are expected in this order, each taken from Package.zip.
            Assert.Equal(new[] { "ReadMe.txt", "Version.txt" }, list.ListCopyFiles.Select(c => c.ClientPath));
            Assert.All(list.ListCopyFiles, c => Assert.Equal("Package.zip", c.ZipClientPath));
            Assert.Equal("Old.txt", Assert.Single(list.ListDeleteFiles).ClientPath);
            Assert.Equal("1.0.0.0", list.UpdateLocalVersion);
            Assert.Equal("1.0.1.0", list.UpdateServerVersion);
            Assert.Matches(@"^http://127\.0\.0\.1:\d+/$", list.UpdateUrl);
            Assert.Equal("MainApp.exe", list.Application);
            // After a check that finds updates, the server's settings stay beside the program.
            Assert.True(File.Exists("ServerSet.xml"));
        }

        [Fact]
        public void WithoutUpdateTheServerSettingsAreTakenAndTheApplicationStarts()
        {
            using (UpdateServer server = new UpdateServer())
            using (ProgramFolder folder = new ProgramFolder(server))
            {
                // With the local version raised to the server's, the check finds nothing to update
                // and starts MainApp.
                folder.Settings = folder.Settings.Replace("<Version Value=\"1.0.0.0\"", "<Version Value=\"1.0.1.0\"");
                using (var program = folder.Start("AutoUpdate.exe", ""))
                {
                    Assert.Contains("MainApp started", ProgramFolder.Output(program));
                }
                // The local settings have become the server's, and the fetched copy is deleted.
                Assert.Equal(server.ServerSet, folder.Settings);
                Assert.False(File.Exists(folder["ServerSet.xml"]));
            }
        }

        [Fact]
        public void WithTheCheckOffTheApplicationStartsWithoutAskingTheServer()
        {
            using (UpdateServer server = new UpdateServer())
            using (ProgramFolder folder = new ProgramFolder(server))
            {
                // With CheckUpdate off, MainApp starts without a single request reaching the
                // server.
                folder.Settings = folder.Settings.Replace("<CheckUpdate Value=\"1\"", "<CheckUpdate Value=\"0\"");
                using (var program = folder.Start("AutoUpdate.exe", ""))
                {
                    Assert.Contains("MainApp started", ProgramFolder.Output(program));
                }
                Assert.Empty(server.Requests);
            }
        }

        [Fact]
        public void WithoutTheServerSettingsTheCheckSaysSoAndHandsOnTheLocalApplication()
        {
            using (UpdateServer server = new UpdateServer())
            using (ProgramFolder folder = new ProgramFolder(server))
            {
                // The server answers 404 for a name it lacks, so the server settings cannot be
                // fetched.
                folder.Settings = folder.Settings.Replace("ServerSet.xml", "Missing.xml");
                folder.Run(MissingServerSettingsInProgram);
            }
        }

        static void MissingServerSettingsInProgram()
        {
            // The check answers with a message box.
            System.Windows.Forms.Timer answer = ProgramFolder.Answer("操作失败");
            // The check blocks in Application.Run until its form closes, so the timer has to be
            // started before.
            FileUpdateInfo list = ProgramFolder.Check();
            // A stopped timer means it found and closed the message box.
            Assert.False(answer.Enabled);
            // Not the message of a server list that could not be read, which writes AutoUpdate.txt.
            Assert.False(File.Exists("AutoUpdate.txt"));
            // The list handed on is empty but still names the application to start.
            Assert.Empty(list.ListDownLoadFiles);
            Assert.Equal("MainApp.exe", list.Application);
            Assert.False(File.Exists("ServerSet.xml"));
        }
    }
}
