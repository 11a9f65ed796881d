/*
 * Two WinForms progress dialogs driven by background work. ProgressForm takes progress events
 * through ProgressChanged, which marshals onto the UI thread with Invoke. ProgressChanged_int then
 * copies range, position and caption from a ProgressData payload into the bar, and the Stop button
 * flags the AsyncTask given to SetAsyncTask. AdProgressForm also shows a banner and a percentage,
 * and ProgressChanged dispatches ProgressData to bar updates and AdProgressData to showing or
 * hiding the banner. AdProgressForm refuses to close until CloseDialog sets _forceClosing, asking
 * the BackgroundWorker from SetWorker to cancel instead.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using HLClientUpdater.Multithreading;
using HLClientUpdater.Translation;

namespace HLClientUpdater.Progress
{
    /// <summary>
    /// Tool-window progress dialog without a control box; _start, _end and _current are mirrored
    /// into pb on each update.
    /// </summary>
    public class ProgressForm : Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ProgressBar pb;
        private System.Windows.Forms.Label lblCurrent;
        private System.Windows.Forms.Button btnStop;

        private int _start;
        private int _end;
        private int _current;

        /// <summary>
        /// Assigned through SetAsyncTask; btnStop_Click dereferences it, so it must be set before
        /// the user can press Stop.
        /// </summary>
        private AsyncTask _atask;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.pb = new System.Windows.Forms.ProgressBar();
            this.lblCurrent = new System.Windows.Forms.Label();
            this.btnStop = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // pb
            // 
            this.pb.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.pb.Location = new System.Drawing.Point(12, 27);
            this.pb.Name = "pb";
            this.pb.Size = new System.Drawing.Size(484, 13);
            this.pb.TabIndex = 0;
            this.pb.Click += new System.EventHandler(this.pb_Click);
            
            // 
            // lblCurrent
            // 
            this.lblCurrent.Location = new System.Drawing.Point(12, 7);
            this.lblCurrent.Name = "lblCurrent";
            this.lblCurrent.Size = new System.Drawing.Size(473, 18);
            this.lblCurrent.TabIndex = 2;
            this.lblCurrent.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblCurrent.Click += new System.EventHandler(this.lblCurrent_Click);
            // 
            // btnStop
            // 
            this.btnStop.Location = new System.Drawing.Point(502, 23);
            this.btnStop.Name = "btnStop";
            this.btnStop.Size = new System.Drawing.Size(75, 23);
            this.btnStop.TabIndex = 4;
            this.btnStop.Text = "Stop";
            this.btnStop.UseVisualStyleBackColor = true;
            this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
            // 
            // ProgressForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(589, 66);
            this.ControlBox = false;
            this.Controls.Add(this.btnStop);
            this.Controls.Add(this.lblCurrent);
            this.Controls.Add(this.pb);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "ProgressForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Progress...";
            this.Load += new System.EventHandler(this.ProgressForm_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ProgressBar_FormClosing);
            this.ResumeLayout(false);

        }

        public void SetAsyncTask(AsyncTask tsk)
        {
            _atask = tsk;
        }

        #endregion

        public ProgressForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// When current equals total there is no range, so the bar switches to marquee and returns
        /// without touching the label or bounds. Init(t, 0, 10) instead gives blocks from 0 to 10
        /// at 0 with an Initializing caption.
        /// </summary>
        public void Init(string text, int current, int total)
        {
            Text = text;
            if (current == total)
            {
                pb.Style = ProgressBarStyle.Marquee;
                return;
            }
            pb.Style = ProgressBarStyle.Blocks;

            _current = current;
            _start = current;
            _end = total;

            lblCurrent.Text = "Initializing...";
            // Value is assigned after both bounds, since ProgressBar rejects a Value outside
            // Minimum to Maximum.
            pb.Minimum = _start;
            pb.Maximum = _end;
            pb.Value = _current;
        }

        /// <summary>
        /// Shows the raw position in the label, and Update repaints at once instead of waiting for
        /// the message loop. A value outside the current bounds makes ProgressBar throw.
        /// </summary>
        public void Step(int current)
        {
            _current = current;
            lblCurrent.Text = _current.ToString();
            pb.Value = _current;
            Update();
        }

        /// <summary>
        /// Must run on the UI thread, which ProgressChanged arranges. ProgressPercentage is only a
        /// fallback: a ProgressData payload replaces position and bounds, and replaces the caption
        /// when it is non-null.
        /// </summary>
        public void ProgressChanged_int(ProgressChangedEventArgs e)
        {
            _current = e.ProgressPercentage;
            ProgressData ev;
            if (e.UserState is ProgressData)
            {
                ev = e.UserState as ProgressData;
                if (ev.m_CurrentAction != null)
                    lblCurrent.Text = ev.m_CurrentAction;
                _current = ev.m_pb_Current;
                _end = ev.m_pb_Max;
                _start = ev.m_pb_Min;
            }

            // Range errors from ProgressBar, such as a position beyond the new maximum, are caught
            // and ignored here, so the bar can be left with only part of the new values.
            try
            {
                // An empty or inverted range, e.g. min 5 and max 5, shows a marquee instead of
                // blocks.
                if (_start >= _end)
                    pb.Style = ProgressBarStyle.Marquee;
                else
                    pb.Style = ProgressBarStyle.Blocks;
                pb.Minimum = _start;
                pb.Maximum = _end;
                pb.Value = _current;
            }
            catch (Exception)
            {
            }
            Update();
        }

        /// <summary>
        /// Can be attached to a progress event raised on any thread; Invoke blocks the raising
        /// thread until the UI update has run.
        /// </summary>
        public void ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (this.InvokeRequired)
            {
                MethodInvoker simpleInvoker = delegate { this.ProgressChanged_int(e); };
                this.Invoke(simpleInvoker);
            }             
            else                                                    
                this.ProgressChanged_int(e);
        }

        /// <summary>
        /// Completion handler that closes the form on the UI thread whatever the outcome in the
        /// event arguments.
        /// </summary>
        public void Stop(object sender, RunWorkerCompletedEventArgs e)
        {
            if (this.InvokeRequired)
            {
                MethodInvoker simpleInvoker = delegate { this.Close(); };
                this.Invoke(simpleInvoker);
            }
            else
                this.Close();
        }

        /// <summary>
        /// Only flags the task as cancelled; the form closes at once with a Cancel result, without
        /// waiting for the task to end.
        /// </summary>
        private void btnStop_Click(object sender, EventArgs e)
        {
            _atask.Cancelled = true;
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void ProgressBar_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        /// <summary>
        /// Replaces the designer caption of the stop button with the localized string at load time.
        /// </summary>
        private void ProgressForm_Load(object sender, EventArgs e)
        {
            Icon = Resources.MainIcon;
            btnStop.Text = LCore.GetString("PF: STOP");
        }

        private void lblCurrent_Click(object sender, EventArgs e)
        {

        }

        private void lblEnd_Click(object sender, EventArgs e)
        {

        }

        private void pb_Click(object sender, EventArgs e)
        {

        }
    }

    /// <summary>
    /// Progress dialog with a banner and percentage label that the user cannot close. Every close
    /// attempt requests worker cancellation, and closing only proceeds once _forceClosing is set.
    /// </summary>
    public class AdProgressForm : Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ProgressBar pb;
        private System.Windows.Forms.Label lblCurrent;
        private System.Windows.Forms.Button btnStop;
        private PictureBox adBox;
        private Label lblPercentage;

        int _start = 0;
        int _end = 0;
        int _current = 0;

        /// <summary>
        /// Set only by CloseDialog; until then ProgressBar_FormClosing cancels every close,
        /// including the one from Stop.
        /// </summary>
        bool _forceClosing = false;

        /// <summary>
        /// Assigned through SetWorker. btnStop_Click and ProgressBar_FormClosing both call
        /// CancelAsync on it, so it must be set before the form can be closed or stopped.
        /// </summary>
        System.ComponentModel.BackgroundWorker _bgw = null;

        /// <summary>
        /// Last applied ad; ChangeAdState compares only State, so a new URL arriving with an
        /// unchanged state is ignored.
        /// </summary>
        AdProgressData currentAd;

        public ErrorReport ErrReport = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.pb = new System.Windows.Forms.ProgressBar();
            this.lblCurrent = new System.Windows.Forms.Label();
            this.btnStop = new System.Windows.Forms.Button();
            this.adBox = new System.Windows.Forms.PictureBox();
            this.lblPercentage = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.adBox)).BeginInit();
            this.SuspendLayout();
            // 
            // pb
            // 
            this.pb.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pb.Location = new System.Drawing.Point(12, 27);
            this.pb.Name = "pb";
            this.pb.Size = new System.Drawing.Size(428, 13);
            this.pb.Step = 5;
            this.pb.TabIndex = 0;
            this.pb.Click += new System.EventHandler(this.pb_Click);
            
            // 
            // lblCurrent
            // 
            this.lblCurrent.Location = new System.Drawing.Point(12, 7);
            this.lblCurrent.Name = "lblCurrent";
            this.lblCurrent.Size = new System.Drawing.Size(473, 18);
            this.lblCurrent.TabIndex = 2;
            this.lblCurrent.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblCurrent.Click += new System.EventHandler(this.lblCurrent_Click);
            // 
            // btnStop
            // 
            this.btnStop.Location = new System.Drawing.Point(497, 21);
            this.btnStop.Name = "btnStop";
            this.btnStop.Size = new System.Drawing.Size(75, 23);
            this.btnStop.TabIndex = 4;
            this.btnStop.Text = "Stop";
            this.btnStop.UseVisualStyleBackColor = true;
            this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
            // 
            // adBox
            // 
            this.adBox.Location = new System.Drawing.Point(12, 46);
            this.adBox.Name = "adBox";
            this.adBox.Size = new System.Drawing.Size(560, 100);
            this.adBox.TabIndex = 5;
            this.adBox.TabStop = false;
            // 
            // lblPercentage
            // 
            this.lblPercentage.Location = new System.Drawing.Point(455, 22);
            this.lblPercentage.Name = "lblPercentage";
            this.lblPercentage.Size = new System.Drawing.Size(38, 20);
            this.lblPercentage.TabIndex = 6;
            this.lblPercentage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblPercentage.Visible = false;
            // 
            // AdProgressForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(577, 152);
            this.Controls.Add(this.lblPercentage);
            this.Controls.Add(this.adBox);
            this.Controls.Add(this.btnStop);
            this.Controls.Add(this.lblCurrent);
            this.Controls.Add(this.pb);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "AdProgressForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Progress...";
            this.Load += new System.EventHandler(this.ProgressForm_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ProgressBar_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.adBox)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        public AdProgressForm()
        {
            InitializeComponent();
            currentAd = new AdProgressData();
        }

        public void SetWorker(System.ComponentModel.BackgroundWorker bgw)
        {
            _bgw = bgw;
        }

        /// <summary>
        /// Same marquee rule as ProgressForm.Init, plus a height for each mode. Once ChangeAdState
        /// has pinned MinimumSize and MaximumSize, these heights are held to the pinned one.
        /// </summary>
        public void Init(string text, int current, int total)
        {
            Text = text;
            if (current == total)
            {
                pb.Style = ProgressBarStyle.Marquee;
                Height = 70;
                return;
            }
            pb.Style = ProgressBarStyle.Blocks;
            Height = 100;
            _current = current;
            _start = current;
            _end = total;

            lblCurrent.Text = "Initializing...";
            pb.Minimum = _start;
            pb.Maximum = _end;
            pb.Value = _current;
        }

        public void Step(int current)
        {
        }

        /// <summary>
        /// To support multi-update progress form, we should do a little more subdivision here:
        /// Ad - to change url to show
        /// Bar - to update bar current position
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void AdDataChanged(object sender, ProgressChangedEventArgs e)
        {
            // Reached from ProgressChangedCore only with an AdProgressData payload.
            AdProgressData ad = e.UserState as AdProgressData;
            ChangeAdState(ad);
        }

        /// <summary>
        /// Routes by payload type: ProgressData moves the bar, AdProgressData switches the banner,
        /// and any other payload, null included, is ignored.
        /// </summary>
        public void ProgressChangedCore(object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState is ProgressData)
                ProgressDataChanged(sender, e);
            else if (e.UserState is AdProgressData)
                AdDataChanged(sender, e);
        }

        /// <summary>
        /// Main function to update progress bar
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void ProgressDataChanged(object sender, ProgressChangedEventArgs e)
        {
            // ProgressPercentage acts as a layout switch here, not a percentage. 1 widens the bar
            // to 484 and hides the percentage, 2 narrows it to 440 to make room for the label, and
            // other values keep the current layout. The bar position itself comes from the payload
            // below.
            _current = e.ProgressPercentage;
            switch (_current)
            {
                case 1:
                    lblPercentage.Visible = false;
                    pb.Width = 484;   
                    break;
                case 2:
                    pb.Width = 440;
                    lblPercentage.Visible = true;
                    break;
            }
 
            // Assumes a ProgressData payload, which ProgressChangedCore guarantees; a null caption
            // keeps the previous label text.
            ProgressData ev = e.UserState as ProgressData;
            if (ev.m_CurrentAction != null)
                lblCurrent.Text = ev.m_CurrentAction;
            _current = ev.m_pb_Current;
            _end = ev.m_pb_Max;
            _start = ev.m_pb_Min;

            // Marquee is used when the range is empty or the position lies outside it, so
            // ProgressBar never receives an out-of-range Value. For example, min 0, max 100,
            // current 150 gives a marquee and leaves the old percentage text.
            if ((_start == _end) || (_current < _start) || (_current > _end))
                pb.Style = ProgressBarStyle.Marquee;
            else
            {
                pb.Style = ProgressBarStyle.Blocks;
                pb.Maximum = _end;
                pb.Minimum = _start;
                pb.Value = _current;
                // Integer percentage, truncated: min 10, max 50, current 30 gives 20*100/40 = 50%.
                int bdelta = _end - _start;
                if (bdelta != 0)
                    lblPercentage.Text = Convert.ToString((_current - _start)*100/bdelta)+"%";
                else lblPercentage.Text = "";
            }
            Update();
        }

        /// <summary>
        /// Marshals both kinds of update onto the UI thread; Invoke blocks the caller until the
        /// update has run.
        /// </summary>
        public void ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (this.InvokeRequired)
            {
                MethodInvoker simpleInvoker = delegate { this.ProgressChangedCore(sender, e); };
                this.Invoke(simpleInvoker);
            }
            else
                this.ProgressChangedCore(sender, e);
        }

        /// <summary>
        /// Completion handler. Its Close only succeeds if CloseDialog already set _forceClosing;
        /// otherwise FormClosing cancels it and asks the worker to cancel again.
        /// </summary>
        public void Stop(object sender, RunWorkerCompletedEventArgs e)
        {
            if (this.InvokeRequired)
            {
                MethodInvoker simpleInvoker = delegate { DialogResult = DialogResult.Cancel; this.Close(); };
                this.Invoke(simpleInvoker);
            }
            else
            {
                DialogResult = DialogResult.Cancel;
                this.Close();
            }
        }

        /// <summary>
        /// Only requests cancellation: CancelAsync sets CancellationPending on the worker, and the
        /// form stays open until CloseDialog is called.
        /// </summary>
        private void btnStop_Click(object sender, EventArgs e)
        {
            _bgw.CancelAsync();
        }

        /// <summary>
        /// Every close attempt, the title-bar button included, requests cancellation; the close
        /// itself goes through only after CloseDialog.
        /// </summary>
        private void ProgressBar_FormClosing(object sender, FormClosingEventArgs e)
        {
            _bgw.CancelAsync();
            if (!_forceClosing)
                e.Cancel = true; // Prevent from closing
        }

        /// <summary>
        /// Does nothing when the state is unchanged. Invisible hides the banner and pins the form
        /// at 584x88. Visible loads URL into the picture box and pins the form at 584x178, with
        /// equal minimum and maximum sizes fixing the window size.
        /// </summary>
        private void ChangeAdState(AdProgressData newAd)
        {
            if (newAd.State == currentAd.State) return;
            currentAd = newAd;
            switch (newAd.State)
            {
                case AdState.Invisible:
                    adBox.Visible = false;
                    Height = 88;
                    Size invisibleSize = new Size(584, 88);
                    MinimumSize = invisibleSize;
                    MaximumSize = invisibleSize;
                    break;
                case AdState.Visible:
                    adBox.Visible = true;
                    adBox.ImageLocation = currentAd.URL;
                    Height = 138+40;
                    Size visibleSize = new Size(584, 138 + 40);
                    MinimumSize = visibleSize;
                    MaximumSize = visibleSize;
                    break;
            }
        }

        private void ProgressForm_Load(object sender, EventArgs e)
        {
            Icon = Resources.MainIcon;
            btnStop.Text = LCore.GetString("PF: STOP");
            // Setting the stored state to Visible makes the next call differ from it, so the
            // Invisible layout is applied on every load.
            currentAd.State = AdState.Visible; // Forced
            ChangeAdState(new AdProgressData(AdState.Invisible, ""));
        }

        private void lblCurrent_Click(object sender, EventArgs e)
        {

        }

        private void lblEnd_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// The only path that lets the form close: it sets the result, then sets _forceClosing
        /// before Close so FormClosing lets the close through, while still requesting cancellation.
        /// </summary>
        public void CloseDialog(bool Success)
        {
            if (Success)
                DialogResult = DialogResult.OK;
            else
                DialogResult = DialogResult.Cancel;
            _forceClosing = true;
            Close();
        }

        private void pb_Click(object sender, EventArgs e)
        {

        }
    }
}
