/*
 * Lets only one copy run, then shows the check-update form, whose completion event stores the file
 * list in a static field. After that form closes, a non-empty list opens the update form;
 * otherwise the main program named in the list is launched.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using UpdateEntity;

namespace AutoUpdate {
    static class Program {
        //用于临时存储更新文件清单
        static FileUpdateInfo mUpdateFiles;

        //检查更新完成触发函数
        static void checkUpdate_OnCheckUpdateInfoCompleted(FileUpdateInfo UpdateFiles) {
            //存储要更新的文件清单
            mUpdateFiles = UpdateFiles;

        }



        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            //检查进程列表，和当前重名的进程数量，两个为多开，一个我们就认为是单开
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1) {
                // The count includes this process, so more than one means another copy is already
                // running.
                Application.Exit();
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            //实例化检查更新窗体
            FrmCheckUpdateInfo checkUpdate = new FrmCheckUpdateInfo();
            //绑定检查更新完成事件
            checkUpdate.OnCheckUpdateInfoCompleted += new FrmCheckUpdateInfo.CheckUpdateInfoCompleted(checkUpdate_OnCheckUpdateInfoCompleted);
            //模态显示检查更新窗体
            Application.Run(checkUpdate);

            //如果更新文件不为空并且包含的列表条目大于0
            if (mUpdateFiles != null && mUpdateFiles.ListDownLoadFiles.Count > 0) {

                // Application.Run blocks until the check form closes, so the stored list is final
                // here.
                Application.Run(new FrmUpdate(mUpdateFiles));
            } else {
                //启动主程序
                Process p = new Process();
                try {
                    // The program name comes from the list and is resolved against this updater's
                    // startup folder.
                    String filename = Application.StartupPath + @"\" + mUpdateFiles.Application;
                    p.StartInfo.FileName = filename;
                    p.Start();
                } catch {
                } finally {
                    p.Dispose();
                }

            }
        }
    }
}
