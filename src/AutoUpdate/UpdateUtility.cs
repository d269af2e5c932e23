/*
 * Downloads the files listed in an update manifest into Update\Down and unpacks the zip packages
 * among them into Update\Zip on a background thread. StartUpdate starts the polling unzip thread
 * and then runs DoFileUpdate on the calling thread. Each finished download queues its zip jobs in
 * mListZipFile, which the unzip thread works through in order; IsDownLoading and IsUnZiping tell
 * each side when the other is done. Downloads run one at a time through mOperatThread, which the
 * download-completed handler sets to release the loop. DoFileCopy, DoUpdateXml, DoDeleteTemp and
 * DoStepFour are separate public steps, and DoStepFour hands the file names DoFileCopy set aside
 * to ReliveApp.exe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace AutoUpdate
{
    /// <summary>
    /// 更新系统公共类
    /// </summary>
    public class UpdateUtility
    {



        #region 变量
        /// <summary>
        /// Index of the next queued zip job for the unzip thread; it only grows, so the entries
        /// before it are done.
        /// </summary>
        private int mZipFileIndex = 0;
        private static bool mIsTotalDownloadCompeleted = false;
        private static bool mIsUpdate = false;
        private string mApplication;
        private static bool mIsUpdateSuccessed = false;
        private UpdateEntity.FileUpdateInfo mUpdateList;
        /// <summary>
        /// Filled by DoFileCopy with the entries it skips, and read by DoStepFour to build the
        /// ReliveApp.exe arguments.
        /// </summary>
        private List<string> mListExceptFileName = new List<string>();
        /// <summary>
        /// Queue of unzip jobs that AddCopyFile appends to on the download side and the unzip
        /// thread reads by index.
        /// </summary>
        private List<UpdateEntity.FileZip> mListZipFile = new List<UpdateEntity.FileZip>();
        private int mNowZipFileNumber = 0;
        /// <summary>
        /// Starts signalled. DoFileUpdate resets it before each file and blocks on it after
        /// starting a download; model_OnDownloadCompleted sets it.
        /// </summary>
        private ManualResetEvent mOperatThread = new ManualResetEvent(true);
        private int mUpdateFileCount = 0;
        private string mWinRarFilePath;
        private int mZipFileCount = 0;
        /// <summary>
        /// True while the download loop runs; the unzip thread keeps polling until this is false
        /// and the queue is drained.
        /// </summary>
        private bool IsDownLoading = false;
        /// <summary>
        /// True while the unzip thread is working; DoFileUpdate waits for it to clear before it
        /// reports completion.
        /// </summary>
        private bool IsUnZiping = false;

        private Thread th;
        #endregion

        #region 委托及事件
        /// <summary>
        /// 单个文件下载完成事件
        /// </summary>
        /// <param name="IsSingleSuccessd"></param>
        /// <param name="Error"></param>
        public delegate void SingleDownloadCompleted(bool IsSingleSuccessd, Exception Error);

        public event SingleDownloadCompleted OnSingleDownloadCompleted;

        /// <summary>
        /// 单个文件下载开始事件
        /// </summary>
        /// <param name="CurrentFile"></param>
        public delegate void SingleDownloadStrat(UpdateEntity.FileDownLoad CurrentFile);

        public event SingleDownloadStrat OnSingleDownloadStrat;

        /// <summary>
        /// 单个文件下载进度变化事件
        /// </summary>
        /// <param name="value"></param>
        public delegate void SingleProgressChanges(int value);

        public event SingleProgressChanges OnSinglePrograssChanges;


        /// <summary>
        /// 文件下载完成事件
        /// </summary>
        /// <param name="error"></param>
        public delegate void TotalDownloadCompleted(Exception error);

        public event TotalDownloadCompleted OnTotalDownloadCompeleted;



        /// <summary>
        /// 压缩包解压完成事件
        /// </summary>
        public event System.ComponentModel.AsyncCompletedEventHandler OnTotalUnZipCompleted;

        /// <summary>
        /// 单个压缩包解压完成事件
        /// </summary>
        /// <param name="mZipFileCount"></param>
        /// <param name="mNowZipFileNumber"></param>
        /// <param name="CurrentFile"></param>
        public delegate void SingleUnZipEventHandler(int mZipFileCount, int mNowZipFileNumber, UpdateEntity.FileZip CurrentFile);

        /// <summary>
        /// 压缩包解压完成事件
        /// </summary>
        public event SingleUnZipEventHandler OnUnZipCompleted;

        /// <summary>
        /// 解压压缩包事件
        /// </summary>
        public event SingleUnZipEventHandler OnUnZipStrat;


        /// <summary>
        /// Resolves both paths to full form and throws an IOException unless path lies under
        /// baseDir, compared case-insensitively; on success it returns path unresolved. The
        /// separator appended to the root stops a sibling such as Update\Down2 from counting as
        /// inside Update\Down. Example: root "C:\App\Update\Down\" with path
        /// "C:\App\Update\Down\..\..\x.exe" resolves to "C:\App\x.exe", which is outside the root,
        /// so it throws.
        /// </summary>
        private static string GetPathInside(string baseDir, string path)
        {
            string root = Path.GetFullPath(baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(path);
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("路径不在目录内: " + path);
            }
            return path;
        }

        /// <summary>
        /// Queues one unzip job for each copy entry whose ZipClientPath equals this download's
        /// ClientPath. A non-zip download queues nothing, and a zip named by several entries is
        /// queued once per entry. Example: the entry "bin\a.dll" gives SavePath "bin\", so the
        /// archive is extracted into Application\Update\Zip\bin\.
        /// </summary>
        private void AddCopyFile(UpdateEntity.DownLoadFileInfo _FileInfo)
        {
            if (_FileInfo.IsZipFile)
            {
                foreach (UpdateEntity.CopyFileInfo _CopyFileInfo in mUpdateList.ListCopyFiles)
                {
                    if (_CopyFileInfo.ZipClientPath == _FileInfo.ClientPath)
                    {
                        UpdateEntity.FileZip _FileZip = new UpdateEntity.FileZip();
                        _FileZip.Milliseconds = _FileInfo.FileZipTime;
                        _FileZip.ZipFilePath = GetPathInside(Application + "\\Update\\Down\\", Application + "\\Update\\Down\\" + _FileInfo.ClientPath);
                        string SavePath = Path.GetDirectoryName(_CopyFileInfo.ClientPath);
                        // GetDirectoryName returns an empty string for a bare file name, so no
                        // separator is added and the job targets the Update\Zip root.
                        if (SavePath != "")
                        {
                            SavePath += "\\";
                        }
                        _FileZip.SavePath = GetPathInside(Application + "\\Update\\Zip\\", Application + "\\Update\\Zip\\" + SavePath);
                        _FileZip.WinRarFilePath = mWinRarFilePath;
                        mListZipFile.Add(_FileZip);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the background thread and polls once a second, unpacking at most one queued
        /// archive per pass. It exits only when every queued job is done and the download loop has
        /// cleared IsDownLoading, then raises OnTotalUnZipCompleted with the thread id as the user
        /// state.
        /// </summary>
        private void CheckListZipFile()
        {
            try
            {
                while (true)
                {
                    if (mZipFileIndex < mListZipFile.Count)
                    {
                        IsUnZiping = true;
                        // Refreshed before each job because downloads may still be adding to the
                        // queue; these counts feed the unzip events and ZipFileCount.
                        mZipFileCount = mListZipFile.Count;
                        // The position is 1-based, so with three queued jobs and index 0 the
                        // events report job 1 of 3.
                        mNowZipFileNumber = mZipFileIndex + 1;
                        DoUnZipFile(mListZipFile[mZipFileIndex]);
                        mZipFileIndex++;
                    }
                    // Also checked right after a job, so the loop can end after the last archive
                    // without another one-second sleep.
                    if (mZipFileIndex == mListZipFile.Count && !IsDownLoading)
                    {
                        break;
                    }
                    Thread.Sleep(1000);
                }
                if (OnTotalUnZipCompleted != null)
                {
                    OnTotalUnZipCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(null, false, Thread.CurrentThread.ManagedThreadId));
                }
                IsUnZiping = false;
            }
            catch (Exception ex)
            {
                // Cleared before reporting so that DoFileUpdate's wait loop no longer sees the
                // thread as busy.
                IsUnZiping = false;
                OnError(ex);
                // Aborting raises a ThreadAbortException, which OnError does not report as an
                // update failure.
                Thread.CurrentThread.Abort();
            }
        }

        /// <summary>
        /// 删除文件
        /// </summary>
        public void DoDeleteTemp()
        {
            try
            {
                // Deletes Application\ServerSet.xml, the same file name that DoUpdateXml writes.
                UpdateEntity.FileManage.DeleteFile(Application + "\\ServerSet.xml");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 文件复制
        /// </summary>
        public void DoFileCopy()
        {
            try
            {
                // Reads mUpdateList directly, so UpdateList must already be set or read; otherwise
                // the field is still null here.
                foreach (UpdateEntity.CopyFileInfo _CopyFileInfo in mUpdateList.ListCopyFiles)
                {
                    // Both names are matched case-insensitively against the whole ClientPath, so
                    // the same file in a subfolder is copied as usual. Matching entries are only
                    // recorded for DoStepFour.
                    if (_CopyFileInfo.ClientPath.ToLower() == "UpdateApp.exe".ToLower() || _CopyFileInfo.ClientPath.ToLower() == "UpdateEntity.dll".ToLower())
                    {
                        mListExceptFileName.Add(_CopyFileInfo.ClientPath);
                    }
                    else
                    {
                        // Both paths pass through GetPathInside, so a ClientPath that climbs out
                        // of either folder throws before any copy is made. The application path is
                        // the first argument and the Update\Zip path the second.
                        UpdateEntity.FileManage.CopyFile(GetPathInside(Application + "\\", Application + "\\" + _CopyFileInfo.ClientPath), GetPathInside(Application + "\\Update\\Zip\\", Application + "\\Update\\Zip\\" + _CopyFileInfo.ClientPath));
                        _CopyFileInfo.IsCopyRight = true;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 文件更新
        /// </summary>
        public void DoFileUpdate()
        {
            try
            {
                IsDownLoading = true;
                foreach (UpdateEntity.DownLoadFileInfo _DownLoadFileInfo in mUpdateList.ListDownLoadFiles)
                {
                    UpdateEntity.FileDownLoad model = new UpdateEntity.FileDownLoad();
                    model.FileInfo = _DownLoadFileInfo;
                    model.OnProgressChanges += new UpdateEntity.FileDownLoad.DownProgressEventHandler(model_OnProgressChanges);
                    model.OnDownloadCompleted += new UpdateEntity.FileDownLoad.DownloadCompleteEventHandler(model_OnDownloadCompleted);
                    model.OnDownloadStrat += new UpdateEntity.FileDownLoad.DownloadStratEventHandle(model_OnDownloadStrat);
                    // Reset before each file so that the WaitOne below blocks until this file's
                    // completion handler sets it.
                    mOperatThread.Reset();
                    string _DownLoadFileName = GetPathInside(Application + "\\Update\\Down\\", Application + "\\Update\\Down\\" + _DownLoadFileInfo.ClientPath);


                    // A file already in Update\Down with the expected MD5 is not fetched again.
                    // Its start and completed events are raised directly and its zip jobs queued,
                    // so callers see the same sequence as for a download.
                    if (File.Exists(_DownLoadFileName) && _DownLoadFileInfo.MD5 == UpdateEntity.FileManage.MD5File(_DownLoadFileName))
                    {
                        OnSingleDownloadStrat(model);
                        OnSingleDownloadCompleted(true, null);
                        AddCopyFile(_DownLoadFileInfo);
                    }
                    else
                    {
                        // The URL is UpdateUrl followed by ClientPath with backslashes turned into
                        // slashes; for example, "bin\a.dll" becomes UpdateUrl + "bin/a.dll".
                        model.DownLoadToTemp(mUpdateList.UpdateUrl + _DownLoadFileInfo.ClientPath.Replace("\\", "/"), _DownLoadFileName);
                        // Released only when model_OnDownloadCompleted reports success.
                        mOperatThread.WaitOne();
                    }
                }
                IsDownLoading = false;
                // Waits until the archives queued by the last downloads have been unpacked before
                // reporting overall completion.
                while (IsUnZiping || mZipFileIndex < mListZipFile.Count)
                {
                    Thread.Sleep(1000);
                }

                // A null argument signals success; OnError passes an exception for failures.
                OnTotalDownloadCompeleted(null);

            }
            catch (Exception ex)
            {
                IsDownLoading = false;
                throw ex;
            }
        }




        /// <summary>
        /// 完成更新
        /// </summary>
        public void DoStepFour()
        {

            // Built as one pair of quoted paths per set-aside file, the application path first and
            // then the Update\Zip path.
            string _FileNameList = "";
            foreach (string FileName in mListExceptFileName)
            {
                _FileNameList += " \" " + Application + "\\" + FileName + " \" \" " + Application + "\\Update\\Zip\\" + FileName + " \"";
            }
            //启动新程序
            string _NewApplicationFile = GetPathInside(Application + "\\", Application + "\\" + mUpdateList.Application);
            // Starts the application named in the manifest only if the file exists; GetPathInside
            // has already rejected names outside the application folder. Disposing the Process
            // object does not end the started program.
            if (File.Exists(_NewApplicationFile))
            {
                Process _p = new Process();
                _p.StartInfo.FileName = _NewApplicationFile;
                _p.Start();
                _p.Dispose();
            }

            // ReliveApp.exe is started, hidden, only when DoFileCopy set aside at least one file.
            if (_FileNameList != "")
            {
                Process _p = new Process();
                _p.StartInfo.FileName = Application + "\\ReliveApp.exe";
                _p.StartInfo.Arguments = _FileNameList;
                _p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;//隐藏 独立进程
                _p.Start();
            }
        }

        /// <summary>
        /// Wraps one archive's extraction with OnUnZipStrat and OnUnZipCompleted, using the counts
        /// CheckListZipFile sets just before it calls this. Exceptions go on to CheckListZipFile.
        /// </summary>
        public void DoUnZipFile(UpdateEntity.FileZip CurrentFile)
        {
            try
            {
                if (OnUnZipStrat != null)
                {
                    OnUnZipStrat(mZipFileCount, mNowZipFileNumber, CurrentFile);
                }
                CurrentFile.DoUnZip(UpdateEntity.ZipFileType.zip);

                if (OnUnZipCompleted != null)
                {
                    OnUnZipCompleted(mZipFileCount, mNowZipFileNumber, CurrentFile);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public void DoUpdateXml()
        {
            try
            {
                // AutoUpdateSetting.xml is passed as the first argument and ServerSet.xml as the
                // second.
                UpdateEntity.FileManage.CopyFile(Application + "\\AutoUpdateSetting.xml", Application + "\\ServerSet.xml");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// A non-null Error is thrown into the local catch and reported through OnError. Otherwise
        /// the result is forwarded and the file's zip jobs queued. When IsSuccessd is false the
        /// wait handle stays reset.
        /// </summary>
        private void model_OnDownloadCompleted(bool IsSuccessd, Exception Error, UpdateEntity.FileDownLoad CurrentFile)
        {
            try
            {
                if (Error != null)
                {
                    throw Error;
                }
                OnSingleDownloadCompleted(IsSuccessd, Error);
                AddCopyFile(CurrentFile.FileInfo);
                if (IsSuccessd)
                {
                    mOperatThread.Set();
                }
            }
            catch (Exception ex)
            {
                OnError(ex);
            }
        }

        /// <summary>
        /// Forwards each file's start event to the caller unchanged.
        /// </summary>
        private void model_OnDownloadStrat(UpdateEntity.FileDownLoad CurrentFile)
        {
            OnSingleDownloadStrat(CurrentFile);
        }

        /// <summary>
        /// Forwards each file's progress value to the caller unchanged.
        /// </summary>
        private void model_OnProgressChanges(int value)
        {
            OnSinglePrograssChanges(value);
        }

        /// <summary>
        /// Reports the failure as OnTotalDownloadCompeleted(ex) unless it is a
        /// ThreadAbortException.
        /// </summary>
        private void OnError(Exception ex)
        {
            try
            {
            }
            catch
            {
            }
            finally
            {
                //线程被中止(取消更新或程序退出)不是更新失败
                if (!(ex is ThreadAbortException))
                {
                    OnTotalDownloadCompeleted(ex);
                }
            }
        }
        /// <summary>
        /// 开始更新
        /// </summary>
        public void StartUpdate()
        {
            try
            {
                // Set before the unzip thread starts, so that its first pass cannot see the
                // downloads as finished with an empty queue and exit early.
                IsDownLoading = true;
                th = new Thread(new ThreadStart(CheckListZipFile));
                // Marked as a background thread so that it does not keep the process alive on
                // exit.
                th.IsBackground = true;
                th.Start();
                // Runs the download loop on the caller's thread, so StartUpdate returns only after
                // downloading and unzipping end.
                DoFileUpdate();
            }
            catch (Exception ex)
            {
                // Errors thrown out of DoFileUpdate reach callers as
                // OnTotalDownloadCompeleted(ex).
                OnError(ex);
            }
        }
        #endregion

        #region 属性
        public string Application
        {
            set
            {
                mApplication = value;
            }
            get
            {
                return mApplication;
            }
        }

        public int FileNumber
        {
            get
            {
                // Goes through UpdateList, which creates an empty list when none was set, so this
                // gives 0 rather than throwing.
                return UpdateList.ListDownLoadFiles.Count;
            }
        }
        public static bool IsUpdateSuccessed
        {
            get
            {
                return mIsUpdateSuccessed;
            }
        }
        /// <summary>
        /// 当前压缩包文件序号
        /// </summary>
        public int NowZipFileNumber
        {
            set
            {
                // CheckListZipFile overwrites this before each unzip job.
                mNowZipFileNumber = value;
            }
            get
            {
                return mNowZipFileNumber;
            }
        }

        public string TotalFileSize
        {
            get
            {
                // Adds a "KB" suffix to the manifest's TotalFileSize, so 512 becomes "512KB".
                return UpdateList.TotalFileSize.ToString() + "KB";
            }
        }
        public int UpdateFileCount
        {
            get
            {
                return mUpdateFileCount;
            }
        }

        public UpdateEntity.FileUpdateInfo UpdateList
        {
            get
            {
                // Creates an empty FileUpdateInfo on the first read. The private methods read
                // mUpdateList directly and do not get this default.
                if (mUpdateList == null)
                {
                    mUpdateList = new UpdateEntity.FileUpdateInfo();
                }
                return mUpdateList;
            }
            set
            {
                mUpdateList = value;
            }
        }

        public string WinRarFilePath
        {
            set
            {
                // AddCopyFile copies this into every queued unzip job, so it must be set before
                // StartUpdate.
                mWinRarFilePath = value;
            }
            get
            {
                return mWinRarFilePath;
            }
        }

        /// <summary>
        /// 压缩包文件数量
        /// </summary>
        public int ZipFileCount
        {
            get
            {
                // Shows the queue length seen at the start of the latest unzip job, which can
                // still grow while downloads continue.
                return mZipFileCount;
            }
        }
        #endregion

    }
}
