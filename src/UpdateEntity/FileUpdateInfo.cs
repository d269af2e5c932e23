using System.Collections.Generic;

namespace UpdateEntity
{
    /// <summary>
    /// 更新文件清单
    /// </summary>
    public class FileUpdateInfo
    {
        #region 属性
        /// <summary>
        /// 要下载的文件
        /// </summary>
        public List<DownLoadFileInfo> ListDownLoadFiles { get; set; } = new List<DownLoadFileInfo>();

        /// <summary>
        /// 要拷贝的文件
        /// </summary>
        public List<CopyFileInfo> ListCopyFiles { get; set; } = new List<CopyFileInfo>();

        /// <summary>
        /// 要删除的文件
        /// </summary>
        public List<DeleteFileInfo> ListDeleteFiles { get; set; } = new List<DeleteFileInfo>();

        /// <summary>
        /// 服务器版本
        /// </summary>
        public string UpdateServerVersion { get; set; }

        /// <summary>
        /// 本地版本
        /// </summary>
        public string UpdateLocalVersion { get; set; }

        /// <summary>
        /// 更新说明
        /// </summary>
        public string UpdateInfomation { get; set; }

        /// <summary>
        /// 更新日期
        /// </summary>
        public string UpdateDate { get; set; }

        /// <summary>
        /// 更新文件所在目录的地址
        /// </summary>
        public string UpdateUrl { get; set; }

        /// <summary>
        /// 更新后启动的主程序
        /// </summary>
        public string Application { get; set; }

        /// <summary>
        /// 要下载文件的总大小(KB)
        /// </summary>
        public long TotalFileSize { get; set; }
        #endregion
    }
}
