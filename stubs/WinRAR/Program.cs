// Stand-in for WinRAR.exe, which cannot be had here: takes the command line that
// UpdateEntity.FileZip writes (x, switches, archive, destination folder) and unpacks the zip
// into the folder with System.IO.Compression, overwriting files that are there.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace WinRAR
{
    static class Program
    {
        static int Main(string[] args)
        {
            string[] paths = args.Skip(1).Where(a => !a.StartsWith("-")).ToArray();
            if (args.Length == 0 || args[0] != "x" || paths.Length != 2)
            {
                Console.Error.WriteLine("usage: WinRAR x [-switches] archive destination\\");
                return 1;
            }
            using (ZipArchive archive = ZipFile.OpenRead(paths[0]))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string target = Path.Combine(paths[1], entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (entry.Name != "")
                    {
                        entry.ExtractToFile(target, true);
                    }
                }
            }
            return 0;
        }
    }
}
