/*
 * Downloads one file asynchronously with WebClient and reports through three events: start,
 * progress percent, and completion with a success flag, the error and this object. DownLoadToTemp
 * creates the save folder, wires the handlers, raises the start event and then begins the
 * download. Progress and completion arrive later, after the method has returned.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;

namespace UpdateEntity
{
    /// <summary>
    /// 文件下载
    /// </summary>
    public class FileDownLoad
    {
        #region 委托及事件
        /// <summary>
        /// 下载开始事件
        /// </summary>
        public delegate void DownloadStratEventHandle(FileDownLoad CurrentFile);

        public event DownloadStratEventHandle OnDownloadStrat;

        /// <summary>
        /// 下载进度变化事件,value为百分比(0-100)
        /// </summary>
        public delegate void DownProgressEventHandler(int value);

        public event DownProgressEventHandler OnProgressChanges;

        /// <summary>
        /// 下载完成事件
        /// </summary>
        public delegate void DownloadCompleteEventHandler(bool IsSuccessd, Exception Error, FileDownLoad CurrentFile);

        public event DownloadCompleteEventHandler OnDownloadCompleted;
        #endregion

        #region 属性
        /// <summary>
        /// 要下载的文件
        /// </summary>
        public DownLoadFileInfo FileInfo { get; set; }
        #endregion

        #region 方法
        /// <summary>
        /// 异步下载文件到指定路径,完成后触发OnDownloadCompleted
        /// </summary>
        /// <param name="url">文件地址</param>
        /// <param name="savePath">保存路径</param>
        public void DownLoadToTemp(string url, string savePath)
        {
            // Creates the save folder and any missing parents first; a folder that already exists
            // is no error.
            Directory.CreateDirectory(Path.GetDirectoryName(savePath));
            WebClient client = new WebClient();
            client.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e)
            {
                if (OnProgressChanges != null)
                {
                    OnProgressChanges(e.ProgressPercentage);
                }
            };
            client.DownloadFileCompleted += delegate(object sender, AsyncCompletedEventArgs e)
            {
                // The client is disposed before the completion handlers run.
                client.Dispose();
                if (OnDownloadCompleted != null)
                {
                    // Success needs both no error and no cancel; for a 404 this reports false with
                    // the WebException.
                    OnDownloadCompleted(e.Error == null && !e.Cancelled, e.Error, this);
                }
            };
            // Raised before the download begins, so start handlers run before any progress.
            if (OnDownloadStrat != null)
            {
                OnDownloadStrat(this);
            }
            // The url must be absolute: new Uri throws at once for a relative address.
            client.DownloadFileAsync(new Uri(url), savePath);
        }
        #endregion
    }
}
