/*
 * Decides whether an update is needed and builds the list of changes when the form is shown. A
 * background thread reads the local AutoUpdateSetting.xml and, if checking is enabled, downloads
 * the server configuration to ServerSet.xml. The download's completion handler runs on the UI
 * thread, compares the two version values and, when they differ, fills the download, copy and
 * delete lists. Every path that does not end in an error passes UpdateFiles to
 * OnCheckUpdateInfoCompleted and then closes the form. Both XML files are read by child position
 * under configuration, so their node order must stay fixed.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using UpdateEntity;

namespace AutoUpdate {
    /// <summary>
    /// 校验更新程序窗体
    /// </summary>
    public partial class FrmCheckUpdateInfo : Form {
        //声明委托
        public delegate void CheckUpdateInfoCompleted(FileUpdateInfo UpdateFiles);

        //声明事件
        public event CheckUpdateInfoCompleted OnCheckUpdateInfoCompleted;

        //定义局部变量
        private String strState = "";
        //需要更新的文件实体类
        FileUpdateInfo UpdateFiles = new FileUpdateInfo();
        //窗体退出动画线程
        private Thread progrThread = null;
        //本地配置文件
        private XmlNode localSet;
        /// <summary>
        /// Parsed AutoUpdateSetting.xml; GetServerSet loads it, and ComparaFileVersion reads it
        /// later, so it must be loaded before any comparison runs.
        /// </summary>
        private XmlDocument mClientSet;
        /// <summary>
        /// Parsed ServerSet.xml; CompareXml loads it, and GetUpdateList reads its file lists.
        /// </summary>
        private XmlDocument mServerSet;
        private XmlNode serverSet;
        //构造函数
        public FrmCheckUpdateInfo() {
            InitializeComponent();
            // This static setting turns off cross-thread control checks for every form in the
            // process, not just this one.
            Control.CheckForIllegalCrossThreadCalls = false;
        }
        //获取文件版本是否相同
        private Boolean ComparaFileVersion(XmlNode server) {
            // Throws if the server entry lacks ClientPath or FileVersion; the exception reaches
            // the catch in fileDown_OnDownloadCompleted.
            String ClientPath = server.Attributes["ClientPath"].InnerText;
            String FileVersion = server.Attributes["FileVersion"].InnerText;
            bool res = false;
            // The XPath is absolute, so it searches from the document root rather than from
            // ChildNodes[5], and finds the local FileDescription with the same ClientPath.
            XmlNode client = mClientSet.SelectSingleNode("configuration").ChildNodes[5].SelectSingleNode("/configuration/UpdateFiles/FileDescription[@ClientPath ='" + ClientPath + "']");
            //文件存在则对比文件版本
            if (client != null) {
                // The check is only a string inequality, not an ordered comparison. Server "2"
                // against local "1" means an update, and so does "1" against "2"; equal strings
                // mean no update.
                if (client.Attributes["FileVersion"].InnerText != FileVersion) {
                    res = true;
                }
                // Returns true when there is no local entry, so files that are new on the server
                // are always downloaded.
                return res;
            } else return true;
        }
        //对比更新配置文件内容
        private void CompareXml() {
            //如果不更新配置文件为空,还是用本地的
            mServerSet = new XmlDocument();
            mServerSet.XmlResolver = null;
            mServerSet.Load(Application.StartupPath + @"\ServerSet.xml");
            serverSet = mServerSet.SelectSingleNode("configuration");
            // Child node 1 holds the version of the update set as a whole. Individual files are
            // checked only when this value differs between the server and local files.
            String AutoUpdateServerVersion = serverSet.ChildNodes[1].Attributes["Value"].InnerText;
            String AutoUpdateLocalVersion = localSet.ChildNodes[1].Attributes["Value"].InnerText;
            if (AutoUpdateServerVersion != AutoUpdateLocalVersion) {
                GetUpdateList();
            }
            // With matching versions GetUpdateList is never called, so the list stays empty and
            // this branch runs.
            if (UpdateFiles == null || UpdateFiles.ListDownLoadFiles.Count == 0) {
                //如果不需要更新则配置文件文件拷贝到本地
                FileManage.CopyFile(Application.StartupPath + @"\AutoUpdateSetting.xml", Application.StartupPath + @"\ServerSet.xml");
                // Removes the downloaded ServerSet.xml once no files need updating.
                File.Delete(Application.StartupPath + @"\ServerSet.xml");
            }
        }
        //下载事件[完成事件]触发
        private void fileDown_OnDownloadCompleted(Boolean IsSuccessd, Exception Error, FileDownLoad CurrentFile) {
            //下载在后台线程完成,转到界面线程处理
            if (InvokeRequired) {
                // Download events arrive on another thread. This re-posts the same call with the
                // same arguments to the UI thread and returns, so the code below always runs on
                // the UI thread.
                BeginInvoke(new FileDownLoad.DownloadCompleteEventHandler(fileDown_OnDownloadCompleted), IsSuccessd, Error, CurrentFile);
                return;
            }
            //配置文件下载失败则不检查更新
            if (!IsSuccessd) {
                MessageBox.Show("获取最新配置文件失败,无法检查更新!", "操作失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Deletes any partial ServerSet.xml before the form closes with an empty list.
                File.Delete(Application.StartupPath + @"\ServerSet.xml");
                CloseWithoutUpdate();
                return;
            }
            try {
                 // Shows the text set by fileDown_OnDownloadStrat. If that event never fired, the
                 // text is empty.
                 lblInfo.Text = strState;
                //对比更新配置文件内容
                CompareXml();
                // Child positions 1 to 4 and 8 of the server file give the version, information
                // text, date, URL and application.
                UpdateFiles.UpdateServerVersion = serverSet.ChildNodes[1].Attributes["Value"].Value;
                UpdateFiles.UpdateInfomation = serverSet.ChildNodes[2].Attributes["Value"].Value;
                UpdateFiles.UpdateDate = serverSet.ChildNodes[3].Attributes["Value"].Value;
                String UpdateUrl = serverSet.ChildNodes[4].Attributes["Value"].Value;
                // Keeps everything up to and including the last slash, so "a/b/ServerSet.xml"
                // becomes "a/b/". With no slash, LastIndexOf returns -1 and the result is an empty
                // string.
                UpdateFiles.UpdateUrl = UpdateUrl.Substring(0, UpdateUrl.LastIndexOf("/") + 1);
                UpdateFiles.Application = serverSet.ChildNodes[8].Attributes["Value"].Value;
                if (OnCheckUpdateInfoCompleted != null) {
                    OnCheckUpdateInfoCompleted(UpdateFiles);
                }
                // Close triggers FormClosing, which stops the progress thread and plays the hide
                // animation.
                Close();
            } catch (Exception e) {
                MessageBox.Show("生成更新列表失败,查看AutoUpdate.txt获得详细信息!", "操作失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The path is relative, so the log lands in the current working directory and
                // replaces any earlier log.
                StreamWriter sw = new StreamWriter("AutoUpdate.txt");
                sw.WriteLine(e.Message);
                sw.WriteLine(e.TargetSite);
                sw.WriteLine(e.StackTrace);
                sw.WriteLine(e.Source);
                sw.Close();
                sw.Dispose();
                Close();
            }
        }
        //不检查更新:交出不含下载文件的清单,关闭窗体后启动主程序
        private void CloseWithoutUpdate() {
            // On this path ListDownLoadFiles is empty. Application was already set from the local
            // file, so subscribers get only the program to run.
            if (OnCheckUpdateInfoCompleted != null) {
                OnCheckUpdateInfoCompleted(UpdateFiles);
            }
            Close();
        }
        //下载事件[开始事件]触发
        private void fileDown_OnDownloadStrat(FileDownLoad CurrentFile) {
            if (InvokeRequired) {
                // Posts the same call to the UI thread, as in the completion handler.
                BeginInvoke(new FileDownLoad.DownloadStratEventHandle(fileDown_OnDownloadStrat), CurrentFile);
                return;
            }
            strState = "SOP 检查更新中...";
            lblInfo.Text = strState;
        }
        //下载事件[进度改变事件]触发
        private void fileDown_OnProgressChanges(int value) {
        }

        /// <summary>
        /// This handler assumes the Load handler has already created progrThread.
        /// </summary>
        private void FrmCheckUpdateInfo_FormClosing(object sender, FormClosingEventArgs e) {
            //停止进度动画线程
            progrThread.Abort();
            //退出动画
            Win32.AnimateWindow(this.Handle, 500, Win32.AW_HIDE | Win32.AW_SLIDE | Win32.AW_BLEND);
        }

        private void FrmCheckUpdateInfo_Load(object sender, EventArgs e) {
            //启动弹出动画
            Win32.AnimateWindow(this.Handle, 500, Win32.AW_BLEND);
            //进度条动画
            progrThread = new Thread(new ThreadStart(delegate {
                // Counts 1 to 99 and then wraps, because 100 becomes 1. Each step waits 80 ms, so
                // one sweep takes about 8 seconds.
                for (int i = 1; true; i++) {
                    if (i > 99) i = 1;
                    // Invoke waits for the UI thread to set the value before the loop sleeps.
                    progressBarControl1.Invoke(new MethodInvoker(delegate { progressBarControl1.EditValue = i; }));
                    Thread.Sleep(80);
                }
            }));
            // As a background thread it does not keep the process alive after the forms close.
            progrThread.IsBackground = true;
            progrThread.Start();
        }
        //窗体显示事件
        private void FrmCheckUpdateInfo_Shown(object sender, EventArgs e) {
            // The check starts on Shown rather than Load, so the window and its animation are
            // visible before the work begins.
            OnStartCheck();
        }
        //获取服务器配置文件
        private void GetServerSet() {
            try {
                mClientSet = new XmlDocument();
                //本地配置文件不存在,则提示生成配置文件
                if (!File.Exists(Application.StartupPath + @"\AutoUpdateSetting.xml")) {
                    // This runs on the worker thread, so the message box is not owned by the form.
                    // Close is posted to the UI thread instead of being called directly.
                    MessageBox.Show("无法找到本地配置文件!", "系统错误!", MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    BeginInvoke(new MethodInvoker(Close));
                    return;
                }
                mClientSet.Load(Application.StartupPath + @"\AutoUpdateSetting.xml");
                //配置文件文档[本地]
                localSet = mClientSet.SelectSingleNode("configuration");
                //不检查更新时启动的主程序
                UpdateFiles.Application = localSet.ChildNodes[8].Attributes["Value"].Value;
                //更新地址
                String AutoUpdateUrl = localSet.ChildNodes[4].Attributes["Value"].InnerText;
                //如果允许读取更新配置文件[对比版本]
                if (localSet.ChildNodes[0].Attributes["Value"].InnerText == "1") {
                    // DownLoadToTemp reports its result through the events bound here. From this
                    // point control continues in fileDown_OnDownloadCompleted, not in this method.
                    try {
                        //获取本地版本
                        UpdateFiles.UpdateLocalVersion = localSet.ChildNodes[1].Attributes["Value"].Value;
                        //获取服务器配置文件
                        FileDownLoad fileDown = new FileDownLoad();
                        //绑定下载事件
                        //完成
                        fileDown.OnDownloadCompleted += new FileDownLoad.DownloadCompleteEventHandler(fileDown_OnDownloadCompleted);
                        //开始
                        fileDown.OnDownloadStrat += new FileDownLoad.DownloadStratEventHandle(fileDown_OnDownloadStrat);
                        //进度改变
                        fileDown.OnProgressChanges += new FileDownLoad.DownProgressEventHandler(fileDown_OnProgressChanges);
                        //下载配置文件
                        fileDown.DownLoadToTemp(AutoUpdateUrl, Application.StartupPath + @"\ServerSet.xml");

                    } catch (Exception e) {
                        //下载未能开始,与下载失败一样处理
                        fileDown_OnDownloadCompleted(false, e, null);
                    }

                } else {
                    // Posted with BeginInvoke because this code runs on the worker thread started
                    // by OnStartCheck.
                    BeginInvoke(new MethodInvoker(CloseWithoutUpdate));
                }
            } catch (Exception e) {
                MessageBox.Show("配置文件出错,查看AutoUpdate.txt获得详细信息!", "操作失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                StreamWriter sw = new StreamWriter("AutoUpdate.txt");
                sw.WriteLine(e.Message);
                sw.WriteLine(e.TargetSite);
                sw.WriteLine(e.StackTrace);
                sw.WriteLine(e.Source);
                sw.Close();
                sw.Dispose();
                // The error path closes without raising OnCheckUpdateInfoCompleted, so subscribers
                // receive nothing.
                BeginInvoke(new MethodInvoker(Close));
            }
        }
        //获取更新列表
        private void GetUpdateList() {
            XmlNode configuration = mServerSet.SelectSingleNode("configuration");
            // Positions 5, 6 and 7 of the server configuration hold the update, copy and delete
            // lists.
            XmlNode List_AppUpdate = configuration.ChildNodes[5];
            XmlNode List_CopyFiles = configuration.ChildNodes[6];
            XmlNode List_DeleteFiles = configuration.ChildNodes[7];
            foreach (XmlNode n in List_AppUpdate.ChildNodes) {
                if (ComparaFileVersion(n)) {
                    //包装文件下载
                    DownLoadFileInfo ZipFileInfo = new DownLoadFileInfo();
                    ZipFileInfo.FileName = n.Attributes["FileName"].InnerText;
                    ZipFileInfo.ClientPath = n.Attributes["ClientPath"].InnerText;
                    ZipFileInfo.FileSize = n.Attributes["FileSize"].InnerText;
                    ZipFileInfo.FileVersion = n.Attributes["FileVersion"].InnerText;
                    // Only "True" or "true" set the flag; "TRUE" or "1" mean not a zip file.
                    if (n.Attributes["IsZipFile"].InnerText == "True" || n.Attributes["IsZipFile"].InnerText == "true") {
                        ZipFileInfo.IsZipFile = true;
                    } else {
                        ZipFileInfo.IsZipFile = false;
                    }
                    // A FileZipTime that is not numeric throws FormatException. The catch in
                    // fileDown_OnDownloadCompleted handles it, and the list stays partly built.
                    ZipFileInfo.FileZipTime = Convert.ToInt32(n.Attributes["FileZipTime"].InnerText);
                    ZipFileInfo.MD5 = n.Attributes["MD5"].Value;
                    //加入更新文件列表
                    UpdateFiles.ListDownLoadFiles.Add(ZipFileInfo);
                    //对应文件拷贝
                    foreach (XmlNode n1 in List_CopyFiles.SelectNodes("/configuration/CopyFiles/FileDescription[@ZipClientPath='" + ZipFileInfo.ClientPath + "']")) {
                        CopyFileInfo CopyFile = new CopyFileInfo();
                        CopyFile.ZipClientPath = ZipFileInfo.ClientPath;
                        CopyFile.ClientPath = n1.Attributes["ClientPath"].Value;
                        CopyFile.MD5 = n1.Attributes["MD5"].Value;
                        UpdateFiles.ListCopyFiles.Add(CopyFile);
                    }
                    //计算文件的大小
                    UpdateFiles.TotalFileSize += Convert.ToInt64(ZipFileInfo.FileSize);
                }
            }
            //删除文件列表
            foreach (XmlNode n in List_DeleteFiles.ChildNodes) {
                DeleteFileInfo DeleteFile = new DeleteFileInfo();
                DeleteFile.ClientPath = n.Attributes["ClientPath"].Value;
                UpdateFiles.ListDeleteFiles.Add(DeleteFile);
            }
        }
        //开始检查
        public void OnStartCheck() {
            try {
                // Runs GetServerSet on a background thread so the UI stays responsive and the
                // progress animation keeps moving.
                Thread thr = new Thread(new ThreadStart(GetServerSet));
                thr.IsBackground = true;
                thr.Start();
            } catch (Exception) {
            }
        }
    }
}
