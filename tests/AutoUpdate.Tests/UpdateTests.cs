/*
 * Drives UpdateUtility's download, unpack and install steps directly, without the wizard, against
 * a local server and a copied program folder. List builds the update list for one package, and
 * Update runs StartUpdate on a background thread. On a completion without error, Update's handler
 * copies, takes the server settings and deletes the temporary files before signalling. Each test
 * then checks the installed files, the server's request counts or the returned error.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using UpdateEntity;
using Xunit;

namespace AutoUpdate.Tests
{
    /// <summary>
    /// UpdateUtility as FrmUpdate drives it, on a copy of the program folder.
    /// </summary>
    public class UpdateTests
    {
        /// <summary>
        /// The list that the check hands on for a package of the server.
        /// </summary>
        static FileUpdateInfo List(UpdateServer server, string package, string md5, params string[] files)
        {
            FileUpdateInfo list = new FileUpdateInfo();
            list.UpdateUrl = server.Url;
            list.Application = "MainApp.exe";
            // FileSize "1" makes one KB in total; FileZipTime allows ten seconds for unpacking.
            list.ListDownLoadFiles.Add(new DownLoadFileInfo { FileName = package, ClientPath = package, FileSize = "1", IsZipFile = true, FileZipTime = 10000, MD5 = md5 });
            foreach (string file in files)
            {
                // Every copy entry comes out of the same package.
                list.ListCopyFiles.Add(new CopyFileInfo { ZipClientPath = package, ClientPath = file });
            }
            return list;
        }

        static FileUpdateInfo SamplePackage(UpdateServer server)
        {
            return List(server, "Package.zip", "1d678ed2469053ff8fc00bfc4f46daeb", "ReadMe.txt", "Version.txt");
        }

        /// <summary>
        /// Steps three and four of the wizard: downloads and unpacks, then on success installs,
        /// takes the server's settings and deletes them; returns the error that ends it.
        /// </summary>
        static Exception Update(UpdateUtility utility, ProgramFolder folder, FileUpdateInfo list)
        {
            // A server settings file must be present for DoUpdateXml to take; the first test
            // expects this content in the local settings afterwards.
            File.WriteAllText(folder["ServerSet.xml"], "<configuration />");
            utility.Application = folder.Path;
            utility.WinRarFilePath = folder["WinRAR.exe"];
            utility.UpdateList = list;
            utility.OnSingleDownloadStrat += delegate { };
            utility.OnSingleDownloadCompleted += delegate { };
            utility.OnSinglePrograssChanges += delegate { };
            Exception error = null;
            // Set by the completion handler so the test thread can wait for the end of the update.
            ManualResetEvent done = new ManualResetEvent(false);
            utility.OnTotalDownloadCompeleted += delegate(Exception e)
            {
                error = e;
                if (e == null)
                {
                    // The install steps run only on success and in this order: copy files, take
                    // the settings, delete the temporary files.
                    utility.DoFileCopy();
                    utility.DoUpdateXml();
                    utility.DoDeleteTemp();
                }
                done.Set();
            };
            new Thread(utility.StartUpdate) { IsBackground = true }.Start();
            // The test fails if completion does not arrive within a minute.
            Assert.True(done.WaitOne(60000));
            return error;
        }

        [Fact]
        public void TheUpdateIsDownloadedUnpackedAndInstalled()
        {
            using (UpdateServer server = new UpdateServer())
            using (ProgramFolder folder = new ProgramFolder(server))
            {
                Assert.Null(Update(new UpdateUtility(), folder, SamplePackage(server)));
                Assert.Equal("示例更新包 1.0.1.0\n", File.ReadAllText(folder["ReadMe.txt"]));
                Assert.Equal("1.0.1.0\n", File.ReadAllText(folder["Version.txt"]));
                Assert.Equal("<configuration />", folder.Settings);
                // The server settings copy is removed once they are taken.
                Assert.False(File.Exists(folder["ServerSet.xml"]));
            }
        }

        [Fact]
        public void APackageTheServerLacksEndsInAnError()
        {
            using (UpdateServer server = new UpdateServer())
            using (ProgramFolder folder = new ProgramFolder(server))
            {
                // The server lacks Missing.zip and answers 404; the MD5 is left empty.
                Exception error = Update(new UpdateUtility(), folder, List(server, "Missing.zip", "", "ReadMe.txt"));
                // The error is the WebException of that 404, and nothing is installed.
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)Assert.IsType<WebException>(error).Response).StatusCode);
                Assert.False(File.Exists(folder["ReadMe.txt"]));
            }
        }

        [Fact]
        public void ADownloadedPackageWhoseMd5MatchesIsNotFetchedAgain()
        {
            using (UpdateServer server = new UpdateServer())
            using (ProgramFolder folder = new ProgramFolder(server))
            {
                // A package already in Update\Down with the listed MD5 must be used instead of
                // being fetched.
                Directory.CreateDirectory(Path.Combine(folder.Path, "Update", "Down"));
                File.WriteAllBytes(Path.Combine(folder.Path, "Update", "Down", "Package.zip"), server.Files["Package.zip"]);
                Assert.Null(Update(new UpdateUtility(), folder, SamplePackage(server)));
                // No request for the package shows the download was skipped.
                Assert.False(server.Requests.ContainsKey("Package.zip"));
                Assert.True(File.Exists(folder["Version.txt"]));
            }
        }

        [Fact]
        public void ReliveAppReplacesTheUpdatersOwnFilesAfterFinish()
        {
            using (UpdateServer server = new UpdateServer())
            using (ProgramFolder folder = new ProgramFolder(server))
            {
                MemoryStream zip = new MemoryStream();
                using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create))
                using (StreamWriter entry = new StreamWriter(archive.CreateEntry("UpdateEntity.dll").Open()))
                {
                    entry.Write("new UpdateEntity");
                }
                server.Files["Self.zip"] = zip.ToArray();
                // The same digest text as FileManage.MD5File: lowercase hex without separators.
                string md5 = BitConverter.ToString(MD5.Create().ComputeHash(zip.ToArray())).Replace("-", "").ToLower();
                UpdateUtility utility = new UpdateUtility();
                Assert.Null(Update(utility, folder, List(server, "Self.zip", md5, "UpdateEntity.dll")));
                // The install step leaves the updater's own library as it was.
                Assert.NotEqual("new UpdateEntity", File.ReadAllText(folder["UpdateEntity.dll"]));

                // Step four hands the replacement on, so the test polls for up to half a minute
                // until the new content appears.
                utility.DoStepFour();
                ProgramFolder.WaitFor(() => File.ReadAllText(folder["UpdateEntity.dll"]) == "new UpdateEntity");
            }
        }
    }
}
