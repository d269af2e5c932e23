/*
 * Runs a four-step update wizard on top of UpdateUtility, with the static mStep deciding what the
 * Next button does. Load sets mStep to 1 and subscribes to the utility's events. Step two shows
 * the version panel, step three runs UpdateUtility.StartUpdate on a background thread, and step
 * four calls UpdateUtility.DoStepFour and closes the form. The utility's progress events are
 * passed to the UI thread, where they update the labels and progress bar. Overall completion ends
 * in UpdateSuccessd or UpdateFailed, and both enable the Finish button again. BlUpdateSucceed
 * reports the result to whoever showed the form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using UpdateEntity;

namespace AutoUpdate
{
    public class FrmUpdate : Form
    {
        /// <summary>
        /// Set to true only at the end of UpdateSuccessd, so it stays false after a cancel or a
        /// failure.
        /// </summary>
        private bool m_BlUpdateSucceed = false;
        /// <summary>
        /// Static, so the value carries over to any later FrmUpdate in the same process; Load
        /// sets it to 1, so every wizard starts at step one.
        /// </summary>
        private static int mStep;
        /// <summary>
        /// Counts download starts, so it holds the 1-based position of the file now downloading;
        /// the completion handler compares it with FileNumber.
        /// </summary>
        private int iNowDownNumber = 0;
        private UpdateUtility mUpdateUtility;
        private Button btnCancle;
        private Button btnNext;
        private IContainer components = null;
        private Label labChildDownState;
        private Label label2;
        private Label label3;
        private Label label4;
        private Label labLocalVersion;
        private Label labMainState;
        private Label labServerVersion;
        private Label labSize;
        private Label labUnZipState;
        private Panel panel1;
        private Panel panel2;
        private PictureBox pictureEdit1;
        private ProgressBar prcsChild;
        /// <summary>
        /// Holds the worker that runs StartUpdate; it stays null until step three, so Cancel before
        /// then skips the abort.
        /// </summary>
        private Thread thread;
        private TextBox txtInfo;

        /// <summary>
        /// UpdateList is assigned here because Load and DoStepOne read it, and Load only runs once
        /// the form is shown.
        /// </summary>
        public FrmUpdate(FileUpdateInfo UpdateFiles)
        {
            this.InitializeComponent();
            this.mUpdateUtility = new UpdateUtility();
            this.Visible = false;
            // Turned off process-wide; the UpdateUtility events fire on worker threads, and each
            // handler below passes itself to the UI thread before it touches a control.
            Control.CheckForIllegalCrossThreadCalls = false;
            this.mUpdateUtility.UpdateList = UpdateFiles;
        }

        /// <summary>
        /// The inner catch swallows abort or cleanup errors, so the finally block closes the form
        /// in every case.
        /// </summary>
        private void btnCancle_Click(object sender, EventArgs e)
        {
            try
            {
                try
                {
                    if (this.thread != null)
                    {
                        this.thread.Abort();
                    }
                    this.mUpdateUtility.DoDeleteTemp();
                }
                catch
                {
                }
            }
            finally
            {
                base.Close();
            }
        }

        /// <summary>
        /// mStep is advanced before each step runs. After step three it is 3, and UpdateFailed also
        /// resets it to 3, so the enabled Finish click runs case 3 (DoStepFour) rather than case 4.
        /// </summary>
        private void btnNext_Click(object sender, EventArgs e)
        {
            switch (mStep)
            {
                case 1:
                    mStep++;
                    this.DoStepTwo();
                    return;

                case 2:
                    mStep++;
                    this.DoStepThree();
                    return;

                case 3:
                    mStep++;
                    this.DoStepFour();
                    return;

                case 4:
                    base.Close();
                    return;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// If DoStepFour throws, the form stays open and UpdateFailed sets mStep back to 3, so the
        /// next Finish click tries step four again.
        /// </summary>
        private void DoStepFour()
        {
            try
            {
                this.mUpdateUtility.DoStepFour();
                base.Close();
            }
            catch (Exception exception)
            {
                this.UpdateFailed(exception);
            }
        }

        /// <summary>
        /// Load calls this once per form, so each handler is subscribed once. The text panel starts
        /// with the server version, a line break, then the update information.
        /// </summary>
        private void DoStepOne()
        {
            this.mUpdateUtility.WinRarFilePath = Application.StartupPath + @"\WinRAR.exe";
            this.mUpdateUtility.OnSingleDownloadCompleted += new UpdateUtility.SingleDownloadCompleted(this.mUpdateUtility_OnSingleDownloadCompleted);
            this.mUpdateUtility.OnSinglePrograssChanges += new UpdateUtility.SingleProgressChanges(this.mUpdateUtility_OnSinglePrograssChanges);
            this.mUpdateUtility.OnTotalDownloadCompeleted += new UpdateUtility.TotalDownloadCompleted(this.mUpdateUtility_OnTotalDownloadCompeleted);
            this.mUpdateUtility.OnSingleDownloadStrat += new UpdateUtility.SingleDownloadStrat(this.mUpdateUtility_OnSingleDownloadStrat);
            this.mUpdateUtility.OnUnZipCompleted += new UpdateUtility.SingleUnZipEventHandler(this.mUpdateUtility_OnUnZipCompleted);
            this.mUpdateUtility.OnUnZipStrat += new UpdateUtility.SingleUnZipEventHandler(this.mUpdateUtility_OnUnZipStrat);
            this.mUpdateUtility.OnTotalUnZipCompleted += new AsyncCompletedEventHandler(this.mUpdateUtility_OnTotalUnZipCompleted);
            this.txtInfo.Text = this.mUpdateUtility.UpdateList.UpdateServerVersion;
            this.txtInfo.Text = this.txtInfo.Text + "\r\n";
            this.txtInfo.Text = this.txtInfo.Text + this.mUpdateUtility.UpdateList.UpdateInfomation;
        }

        /// <summary>
        /// Next stays disabled while the worker runs; only UpdateSuccessd or UpdateFailed enable it
        /// again.
        /// </summary>
        private void DoStepThree()
        {
            this.btnNext.Text = "完成";
            this.btnNext.Enabled = false;
            this.thread = new Thread(new ThreadStart(this.mUpdateUtility.StartUpdate));
            // As a background thread, it does not keep the process alive after the forms close.
            this.thread.IsBackground = true;
            try
            {
                this.thread.Start();
            }
            catch (Exception exception)
            {
                this.UpdateFailed(exception);
            }
        }

        /// <summary>
        /// panel1 and panel2 sit at the same location and panel2 starts hidden, so this flip shows
        /// the version panel in place of the update text.
        /// </summary>
        private void DoStepTwo()
        {
            this.panel1.Visible = !this.panel1.Visible;
            this.panel2.Visible = !this.panel2.Visible;
            this.labLocalVersion.Text = this.mUpdateUtility.UpdateList.UpdateLocalVersion;
            this.labServerVersion.Text = this.mUpdateUtility.UpdateList.UpdateServerVersion;
            this.labSize.Text = this.mUpdateUtility.TotalFileSize;
            this.btnNext.Text = "开始更新";
        }

        private void FrmUpdate_Load(object sender, EventArgs e)
        {
            this.mUpdateUtility.Application = Application.StartupPath;
            mStep = 1;
            this.DoStepOne();
        }

        /// <summary>
        /// panel2 is laid out over panel1 at the same point and starts hidden; the other methods
        /// switch which one is visible.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager manager = new ComponentResourceManager(typeof(FrmUpdate));
            this.btnNext = new Button();
            this.btnCancle = new Button();
            this.txtInfo = new TextBox();
            this.panel1 = new Panel();
            this.panel2 = new Panel();
            this.labUnZipState = new Label();
            this.label4 = new Label();
            this.label3 = new Label();
            this.label2 = new Label();
            this.labMainState = new Label();
            this.labChildDownState = new Label();
            this.prcsChild = new ProgressBar();
            this.labSize = new Label();
            this.labServerVersion = new Label();
            this.labLocalVersion = new Label();
            this.pictureEdit1 = new PictureBox();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            ((ISupportInitialize) this.pictureEdit1).BeginInit();
            base.SuspendLayout();
            this.btnNext.BackColor = Color.Transparent;
            this.btnNext.Location = new Point(200, 302);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new Size(75, 23);
            this.btnNext.TabIndex = 0;
            this.btnNext.Text = "下一步(&N)";
            this.btnNext.UseVisualStyleBackColor = false;
            this.btnNext.Click += new EventHandler(this.btnNext_Click);
            this.btnCancle.BackColor = Color.Transparent;
            this.btnCancle.Location = new Point(281, 302);
            this.btnCancle.Name = "btnCancle";
            this.btnCancle.Size = new Size(75, 23);
            this.btnCancle.TabIndex = 0;
            this.btnCancle.Text = "取消(&C)";
            this.btnCancle.UseVisualStyleBackColor = false;
            this.btnCancle.Click += new EventHandler(this.btnCancle_Click);
            this.txtInfo.BackColor = Color.White;
            this.txtInfo.Dock = DockStyle.Fill;
            this.txtInfo.Location = new Point(0, 0);
            this.txtInfo.Multiline = true;
            this.txtInfo.Name = "txtInfo";
            this.txtInfo.ReadOnly = true;
            this.txtInfo.Size = new Size(344, 174);
            this.txtInfo.TabIndex = 3;
            this.panel1.Controls.Add(this.txtInfo);
            this.panel1.Location = new Point(12, 118);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(344, 174);
            this.panel1.TabIndex = 4;
            this.panel2.Controls.Add(this.labUnZipState);
            this.panel2.Controls.Add(this.label4);
            this.panel2.Controls.Add(this.label3);
            this.panel2.Controls.Add(this.label2);
            this.panel2.Controls.Add(this.labMainState);
            this.panel2.Controls.Add(this.labChildDownState);
            this.panel2.Controls.Add(this.prcsChild);
            this.panel2.Controls.Add(this.labSize);
            this.panel2.Controls.Add(this.labServerVersion);
            this.panel2.Controls.Add(this.labLocalVersion);
            this.panel2.Location = new Point(12, 118);
            this.panel2.Name = "panel2";
            this.panel2.Size = new Size(344, 183);
            this.panel2.TabIndex = 5;
            this.panel2.Visible = false;
            this.labUnZipState.AutoSize = true;
            this.labUnZipState.Location = new Point(29, 109);
            this.labUnZipState.Name = "labUnZipState";
            this.labUnZipState.Size = new Size(53, 12);
            this.labUnZipState.TabIndex = 4;
            this.labUnZipState.Text = "解压统计";
            this.label4.AutoSize = true;
            this.label4.Location = new Point(29, 57);
            this.label4.Name = "label4";
            this.label4.Size = new Size(71, 12);
            this.label4.TabIndex = 3;
            this.label4.Text = "更新包大小:";
            this.label3.AutoSize = true;
            this.label3.Location = new Point(29, 33);
            this.label3.Name = "label3";
            this.label3.Size = new Size(59, 12);
            this.label3.TabIndex = 3;
            this.label3.Text = "更新版本:";
            this.label2.AutoSize = true;
            this.label2.Location = new Point(29, 10);
            this.label2.Name = "label2";
            this.label2.Size = new Size(59, 12);
            this.label2.TabIndex = 3;
            this.label2.Text = "当前版本:";
            this.labMainState.AutoSize = true;
            this.labMainState.Location = new Point(29, 86);
            this.labMainState.Name = "labMainState";
            this.labMainState.Size = new Size(53, 12);
            this.labMainState.TabIndex = 2;
            this.labMainState.Text = "下载统计";
            this.labChildDownState.AutoSize = true;
            this.labChildDownState.Location = new Point(29, 133);
            this.labChildDownState.Name = "labChildDownState";
            this.labChildDownState.Size = new Size(53, 12);
            this.labChildDownState.TabIndex = 2;
            this.labChildDownState.Text = "正在下载";
            this.prcsChild.Location = new Point(31, 152);
            this.prcsChild.Name = "prcsChild";
            this.prcsChild.Size = new Size(283, 23);
            this.prcsChild.TabIndex = 1;
            this.labSize.AutoSize = true;
            this.labSize.Font = new Font("宋体", 9f, FontStyle.Bold, GraphicsUnit.Point, 134);
            this.labSize.Location = new Point(163, 57);
            this.labSize.Name = "labSize";
            this.labSize.Size = new Size(33, 12);
            this.labSize.TabIndex = 0;
            this.labSize.Text = "size";
            this.labServerVersion.AutoSize = true;
            this.labServerVersion.Font = new Font("宋体", 9f, FontStyle.Bold, GraphicsUnit.Point, 134);
            this.labServerVersion.Location = new Point(163, 33);
            this.labServerVersion.Name = "labServerVersion";
            this.labServerVersion.Size = new Size(96, 12);
            this.labServerVersion.TabIndex = 0;
            this.labServerVersion.Text = "serverversion";
            this.labLocalVersion.AutoSize = true;
            this.labLocalVersion.Font = new Font("宋体", 9f, FontStyle.Bold, GraphicsUnit.Point, 134);
            this.labLocalVersion.Location = new Point(163, 10);
            this.labLocalVersion.Name = "labLocalVersion";
            this.labLocalVersion.Size = new Size(89, 12);
            this.labLocalVersion.TabIndex = 0;
            this.labLocalVersion.Text = "localversion";
            this.pictureEdit1.Dock = DockStyle.Top;
            this.pictureEdit1.Image = (Image) manager.GetObject("pictureEdit1.Image");
            this.pictureEdit1.Location = new Point(0, 0);
            this.pictureEdit1.Name = "pictureEdit1";
            this.pictureEdit1.Size = new Size(368, 110);
            this.pictureEdit1.SizeMode = PictureBoxSizeMode.StretchImage;
            this.pictureEdit1.TabIndex = 6;
            this.pictureEdit1.TabStop = false;
            base.AutoScaleDimensions = new SizeF(6f, 12f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(368, 336);
            base.Controls.Add(this.pictureEdit1);
            base.Controls.Add(this.btnCancle);
            base.Controls.Add(this.btnNext);
            base.Controls.Add(this.panel2);
            base.Controls.Add(this.panel1);
            base.FormBorderStyle = FormBorderStyle.FixedSingle;
            base.Icon = (Icon) manager.GetObject("$this.Icon");
            base.MaximizeBox = false;
            base.Name = "FrmUpdate";
            base.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "SOP在线升级";
            base.Load += new EventHandler(this.FrmUpdate_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            ((ISupportInitialize) this.pictureEdit1).EndInit();
            base.ResumeLayout(false);
        }

        private void mUpdateUtility_OnSingleDownloadCompleted(bool IsSingleSuccessd, Exception Error)
        {
            // From a worker thread, the handler posts itself with the same arguments to the UI
            // thread and returns. BeginInvoke does not wait, so the download thread keeps going.
            // The handlers below use the same pattern.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new UpdateUtility.SingleDownloadCompleted(this.mUpdateUtility_OnSingleDownloadCompleted), IsSingleSuccessd, Error);
                return;
            }
            if (IsSingleSuccessd)
            {
                this.labMainState.Text = "已下载" + this.iNowDownNumber + "个文件,共" + this.mUpdateUtility.FileNumber + "个...";
                // With FileNumber 3, the first two completions reset the bar for the next file;
                // when iNowDownNumber reaches 3, the state text reports that every download is
                // done.
                if (this.iNowDownNumber != this.mUpdateUtility.FileNumber)
                {
                    this.prcsChild.Value = 0;
                }
                else
                {
                    this.labChildDownState.Text = "已完成全部下载";
                }
            }
            else
            {
                this.UpdateFailed(Error);
            }
        }

        private void mUpdateUtility_OnSingleDownloadStrat(FileDownLoad CurrentFile)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new UpdateUtility.SingleDownloadStrat(this.mUpdateUtility_OnSingleDownloadStrat), CurrentFile);
                return;
            }
            this.iNowDownNumber++;
            this.labChildDownState.Text = "正在下载 " + CurrentFile.FileInfo.FileName;
        }

        private void mUpdateUtility_OnSinglePrograssChanges(int value)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new UpdateUtility.SingleProgressChanges(this.mUpdateUtility_OnSinglePrograssChanges), value);
                return;
            }
            // value must lie within prcsChild's Minimum and Maximum (0 to 100 by default), or
            // ProgressBar throws.
            this.prcsChild.Value = value;
        }

        private void mUpdateUtility_OnTotalDownloadCompeleted(Exception e)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new UpdateUtility.TotalDownloadCompleted(this.mUpdateUtility_OnTotalDownloadCompeleted), e);
                return;
            }
            try
            {
                // A null exception means every download succeeded.
                if (e != null)
                {
                    this.UpdateFailed(e);
                }
                else
                {
                    // UpdateSuccessd runs on the UI thread, so file copy, version record update
                    // and temp cleanup all happen before the Finish button is enabled, and Cancel
                    // cannot stop them halfway.
                    this.UpdateSuccessd();
                }
            }
            catch (Exception exception)
            {
                // Exceptions from the copy, record and cleanup steps inside UpdateSuccessd also
                // end up here.
                this.UpdateFailed(exception);
            }
        }

        private void mUpdateUtility_OnTotalUnZipCompleted(object sender, AsyncCompletedEventArgs e)
        {
        }

        private void mUpdateUtility_OnUnZipCompleted(int mZipFileCount, int mNowZipFileNumber, FileZip CurrentFile)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new UpdateUtility.SingleUnZipEventHandler(this.mUpdateUtility_OnUnZipCompleted), mZipFileCount, mNowZipFileNumber, CurrentFile);
                return;
            }
            // With 5 packages and the second finished, the label reads 已解压2个文件,共5个...
            this.labUnZipState.Text = "已解压" + mNowZipFileNumber + "个文件,共" + mZipFileCount + "个...";
        }

        private void mUpdateUtility_OnUnZipStrat(int mZipFileCount, int mNowZipFileNumber, FileZip CurrentFile)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new UpdateUtility.SingleUnZipEventHandler(this.mUpdateUtility_OnUnZipStrat), mZipFileCount, mNowZipFileNumber, CurrentFile);
                return;
            }
            this.labUnZipState.Text = "正在解压第" + mNowZipFileNumber + "个文件,共" + mZipFileCount + "个...";
        }

        /// <summary>
        /// Error must not be null, since ToString is called on it to build the message.
        /// </summary>
        private void UpdateFailed(Exception Error)
        {
            MessageBox.Show("更新失败！", "更新失败", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            // ServerSet.xml is removed, so the next start checks the server again; downloaded
            // packages stay, and those whose MD5 matches are not fetched again.
            this.mUpdateUtility.DoDeleteTemp();
            this.btnNext.Text = "完成";
            this.btnNext.Enabled = true;
            // Setting mStep to 3 makes the next Next click run DoStepFour.
            mStep = 3;
            // Shows the text panel, which carries the failure text, whichever panel was showing.
            this.panel1.Visible = true;
            this.panel2.Visible = false;
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append("更新失败!原因如下:\r\n");
            builder.Append("    " + Error.ToString() + "\r\n");
            builder.Append("    因为以上原因，系统升级失败，我们对此表示抱歉！如果错误严重，您的系统可能变的不稳定，所以建议您先不要使用，以免丢失数据。\r\n");
            builder.Append("    请先按下列方法重新升级系统，如果依然存在问题请与系统管理员联系。\r\n");
            builder.Append("    1、换一个服务器或升级目录重试；\r\n");
            builder.Append("    2、等待5分钟后重试；\r\n");
            builder.Append("    3、卸载重新安装本软件，然后再升级（注意备份）。\r\n");
            builder.Append("\t 请按[完成]键退出系统！");
            this.txtInfo.Text = builder.ToString();
        }

        /// <summary>
        /// The copy must finish before the record update and temp deletion. The second panel flip
        /// brings back the text panel, which still shows the step-one update information.
        /// </summary>
        private void UpdateSuccessd()
        {
            this.labChildDownState.Text = "";
            this.labMainState.Text = "正在安装文件...";
            this.mUpdateUtility.DoFileCopy();
            this.labMainState.Text = "正在删除临时文件...";
            this.mUpdateUtility.DoUpdateXml();
            this.mUpdateUtility.DoDeleteTemp();
            this.m_BlUpdateSucceed = true;
            this.btnNext.Enabled = true;
            this.panel1.Visible = !this.panel1.Visible;
            this.panel2.Visible = !this.panel2.Visible;
        }

        /// <summary>
        /// Read-only; the code that showed the form can check it after the form closes.
        /// </summary>
        public bool BlUpdateSucceed
        {
            get
            {
                return this.m_BlUpdateSucceed;
            }
        }
    }
}
