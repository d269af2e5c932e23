/*
 * Describes one file of the update list to fetch: where it goes, its size and version, whether it
 * is a package to unpack, and how long unpacking may take.
 */
namespace UpdateEntity
{
    /// <summary>
    /// 要下载的文件
    /// </summary>
    public class DownLoadFileInfo
    {
        #region 属性
        public string FileName { get; set; }

        /// <summary>
        /// 相对程序目录的路径
        /// </summary>
        public string ClientPath { get; set; }

        /// <summary>
        /// 文件大小(KB)
        /// </summary>
        public string FileSize { get; set; }

        public string FileVersion { get; set; }

        public bool IsZipFile { get; set; }

        /// <summary>
        /// 解压最长等待时间(毫秒)
        /// </summary>
        public int FileZipTime { get; set; }

        /// <summary>
        /// The test lists give this as 32 lowercase hex digits, the form FileManage.MD5File
        /// returns.
        /// </summary>
        public string MD5 { get; set; }
        #endregion
    }
}
