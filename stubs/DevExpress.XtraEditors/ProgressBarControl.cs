// Stand-in for the commercial DevExpress progress bar, which no registry serves: a plain
// Windows Forms progress bar with the members that FrmCheckUpdateInfo uses.
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace DevExpress.XtraEditors
{
    public class ProgressBarControl : ProgressBar, ISupportInitialize
    {
        /// <summary>
        /// The value shown, 0 to 100.
        /// </summary>
        public object EditValue
        {
            get { return Value; }
            set { Value = Convert.ToInt32(value); }
        }

        /// <summary>
        /// The designer brackets its settings with BeginInit and EndInit on this.
        /// </summary>
        public ISupportInitialize Properties
        {
            get { return this; }
        }

        void ISupportInitialize.BeginInit() { }

        void ISupportInitialize.EndInit() { }
    }
}
