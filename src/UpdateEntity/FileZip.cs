/*
 * Unpacks a package by starting WinRAR as a hidden process with the archive and destination folder
 * on its command line, then waiting for it at most Milliseconds.
 */
using System.Diagnostics;

namespace UpdateEntity
{
    /// <summary>
    /// 压缩包类型
    /// </summary>
    public enum ZipFileType
    {
        zip
    }

    /// <summary>
    /// 用WinRAR解压压缩包
    /// </summary>
    public class FileZip
    {
        #region 属性
        /// <summary>
        /// 压缩包路径
        /// </summary>
        public string ZipFilePath { get; set; }

        /// <summary>
        /// 解压目录,以\结尾
        /// </summary>
        public string SavePath { get; set; }

        /// <summary>
        /// WinRAR程序路径
        /// </summary>
        public string WinRarFilePath { get; set; }

        /// <summary>
        /// 解压最长等待时间(毫秒)
        /// </summary>
        public int Milliseconds { get; set; }
        #endregion

        /// <summary>
        /// 解压到SavePath,覆盖已有文件,不显示窗口
        /// </summary>
        public void DoUnZip(ZipFileType type)
        {
            Process process = new Process();
            process.StartInfo.FileName = WinRarFilePath;
            //引号前的\要写成\\,否则会转义引号
            process.StartInfo.Arguments = "x -o+ -ibck \"" + ZipFilePath + "\" \"" + SavePath.TrimEnd('\\') + "\\\\\"";
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            // After Milliseconds the method returns whether WinRAR has finished or not; Dispose
            // releases the Process object, not the running program.
            process.WaitForExit(Milliseconds);
            process.Dispose();
        }
    }
}
