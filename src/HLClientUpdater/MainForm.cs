/*
 * Drives the updater's two-step wizard. On load it sets the captions and starts the LZMA helper,
 * then runs the wakeup task under a progress dialog. The form closes if that task is cancelled or
 * fails, and also when a self-update is needed, in which case the downloaded file is launched with
 * the current flags. Otherwise the UpdateStatus from the wakeup becomes the state that
 * BuildPackTree, Prepare and RunUpdate all read and write. Tabs change only through ShowTab, so
 * the user moves from pack selection to the preparation figures to the update itself with Prev and
 * Next. With an autoupdate argument, only present packs are preselected, and preparation runs at
 * once, asking the user before the Update tab is shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using HLClientUpdater.HardCode;
using HLClientUpdater.Multithreading;
using HLClientUpdater.Progress;
using HLClientUpdater.Translation;
using UpdaterClassLibrary.Compression.LzmaC;
using UpdaterClassLibrary.Helpers;
using UpdaterClassLibrary.Updates;

namespace HLClientUpdater
{
    /// <summary>
    /// The updater's window. On load it runs the wakeup (SampleTask), then shows the packs to
    /// choose from on the Packages tab; Next runs the preparation stage and shows its figures on
    /// the Update tab, where Next runs the update.
    /// </summary>
    public class MainForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TabControl tabControl;
        private System.Windows.Forms.TabPage tabGames;
        private System.Windows.Forms.TabPage tabUpdate;
        private System.Windows.Forms.Label lblSelectGames;
        private System.Windows.Forms.TreeView treePacks;
        private System.Windows.Forms.ImageList imgPacks;
        private System.Windows.Forms.GroupBox grpOptions;
        private System.Windows.Forms.CheckBox chkBackup;
        private System.Windows.Forms.RadioButton rbUpdateCustom;
        private System.Windows.Forms.RadioButton rbUpdateAll;
        private System.Windows.Forms.Label lblGamePath;
        private System.Windows.Forms.TextBox txtGamePath;
        private System.Windows.Forms.Label lblNFilesToUpdate;
        private System.Windows.Forms.Label lblNFilesToUpdateValue;
        private System.Windows.Forms.Label lblDlSize;
        private System.Windows.Forms.Label lblDlSizeValue;
        private System.Windows.Forms.Label lblSpaceNeeded;
        private System.Windows.Forms.Label lblSpaceNeededValue;
        private System.Windows.Forms.Label lblSpaceFree;
        private System.Windows.Forms.Label lblSpaceFreeValue;
        private System.Windows.Forms.ListBox lstFiles;
        private System.Windows.Forms.Button btnPrev;
        private System.Windows.Forms.Button btnNext;

        /// <summary>
        /// Null until MainForm_Load takes it from the wakeup task. It then holds the settings and
        /// figures that PrepareTask fills and UpdateTask uses.
        /// </summary>
        private UpdateStatus updStatus;
        /// <summary>
        /// True only while ShowTab changes the tab. This lets tabControl_Selecting pass that change
        /// and cancel any change made by clicking a tab header.
        /// </summary>
        private bool _switchingTab;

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
            this.components = new System.ComponentModel.Container();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.tabGames = new System.Windows.Forms.TabPage();
            this.tabUpdate = new System.Windows.Forms.TabPage();
            this.lblSelectGames = new System.Windows.Forms.Label();
            this.treePacks = new System.Windows.Forms.TreeView();
            this.imgPacks = new System.Windows.Forms.ImageList(this.components);
            this.grpOptions = new System.Windows.Forms.GroupBox();
            this.chkBackup = new System.Windows.Forms.CheckBox();
            this.rbUpdateCustom = new System.Windows.Forms.RadioButton();
            this.rbUpdateAll = new System.Windows.Forms.RadioButton();
            this.lblGamePath = new System.Windows.Forms.Label();
            this.txtGamePath = new System.Windows.Forms.TextBox();
            this.lblNFilesToUpdate = new System.Windows.Forms.Label();
            this.lblNFilesToUpdateValue = new System.Windows.Forms.Label();
            this.lblDlSize = new System.Windows.Forms.Label();
            this.lblDlSizeValue = new System.Windows.Forms.Label();
            this.lblSpaceNeeded = new System.Windows.Forms.Label();
            this.lblSpaceNeededValue = new System.Windows.Forms.Label();
            this.lblSpaceFree = new System.Windows.Forms.Label();
            this.lblSpaceFreeValue = new System.Windows.Forms.Label();
            this.lstFiles = new System.Windows.Forms.ListBox();
            this.btnPrev = new System.Windows.Forms.Button();
            this.btnNext = new System.Windows.Forms.Button();
            this.tabControl.SuspendLayout();
            this.tabGames.SuspendLayout();
            this.tabUpdate.SuspendLayout();
            this.grpOptions.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.tabGames);
            this.tabControl.Controls.Add(this.tabUpdate);
            this.tabControl.Location = new System.Drawing.Point(12, 12);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(476, 346);
            this.tabControl.TabIndex = 0;
            this.tabControl.Selecting += new System.Windows.Forms.TabControlCancelEventHandler(this.tabControl_Selecting);
            // 
            // tabGames
            // 
            this.tabGames.Controls.Add(this.lblSelectGames);
            this.tabGames.Controls.Add(this.treePacks);
            this.tabGames.Controls.Add(this.grpOptions);
            this.tabGames.Controls.Add(this.lblGamePath);
            this.tabGames.Controls.Add(this.txtGamePath);
            this.tabGames.Location = new System.Drawing.Point(4, 22);
            this.tabGames.Name = "tabGames";
            this.tabGames.Padding = new System.Windows.Forms.Padding(3);
            this.tabGames.Size = new System.Drawing.Size(468, 320);
            this.tabGames.TabIndex = 0;
            this.tabGames.UseVisualStyleBackColor = true;
            // 
            // lblSelectGames
            // 
            this.lblSelectGames.Location = new System.Drawing.Point(6, 6);
            this.lblSelectGames.Name = "lblSelectGames";
            this.lblSelectGames.Size = new System.Drawing.Size(456, 18);
            this.lblSelectGames.TabIndex = 0;
            // 
            // treePacks
            // 
            this.treePacks.CheckBoxes = true;
            this.treePacks.ImageList = this.imgPacks;
            this.treePacks.Location = new System.Drawing.Point(6, 27);
            this.treePacks.Name = "treePacks";
            this.treePacks.Size = new System.Drawing.Size(456, 170);
            this.treePacks.TabIndex = 1;
            this.treePacks.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.treePacks_AfterCheck);
            // 
            // imgPacks
            // 
            this.imgPacks.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imgPacks.ImageSize = new System.Drawing.Size(16, 16);
            // 
            // grpOptions
            // 
            this.grpOptions.Controls.Add(this.chkBackup);
            this.grpOptions.Controls.Add(this.rbUpdateCustom);
            this.grpOptions.Controls.Add(this.rbUpdateAll);
            this.grpOptions.Location = new System.Drawing.Point(6, 203);
            this.grpOptions.Name = "grpOptions";
            this.grpOptions.Size = new System.Drawing.Size(456, 84);
            this.grpOptions.TabIndex = 2;
            this.grpOptions.TabStop = false;
            // 
            // chkBackup
            // 
            this.chkBackup.Location = new System.Drawing.Point(10, 16);
            this.chkBackup.Name = "chkBackup";
            this.chkBackup.Size = new System.Drawing.Size(436, 20);
            this.chkBackup.TabIndex = 0;
            // 
            // rbUpdateCustom
            // 
            this.rbUpdateCustom.Checked = true;
            this.rbUpdateCustom.Location = new System.Drawing.Point(10, 37);
            this.rbUpdateCustom.Name = "rbUpdateCustom";
            this.rbUpdateCustom.Size = new System.Drawing.Size(436, 20);
            this.rbUpdateCustom.TabIndex = 1;
            this.rbUpdateCustom.TabStop = true;
            // 
            // rbUpdateAll
            // 
            this.rbUpdateAll.Location = new System.Drawing.Point(10, 58);
            this.rbUpdateAll.Name = "rbUpdateAll";
            this.rbUpdateAll.Size = new System.Drawing.Size(436, 20);
            this.rbUpdateAll.TabIndex = 2;
            // 
            // lblGamePath
            // 
            this.lblGamePath.Location = new System.Drawing.Point(6, 296);
            this.lblGamePath.Name = "lblGamePath";
            this.lblGamePath.Size = new System.Drawing.Size(110, 18);
            this.lblGamePath.TabIndex = 3;
            this.lblGamePath.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // txtGamePath
            // 
            this.txtGamePath.Location = new System.Drawing.Point(120, 295);
            this.txtGamePath.Name = "txtGamePath";
            this.txtGamePath.Size = new System.Drawing.Size(342, 20);
            this.txtGamePath.TabIndex = 4;
            // 
            // tabUpdate
            // 
            this.tabUpdate.Controls.Add(this.lblNFilesToUpdate);
            this.tabUpdate.Controls.Add(this.lblNFilesToUpdateValue);
            this.tabUpdate.Controls.Add(this.lblDlSize);
            this.tabUpdate.Controls.Add(this.lblDlSizeValue);
            this.tabUpdate.Controls.Add(this.lblSpaceNeeded);
            this.tabUpdate.Controls.Add(this.lblSpaceNeededValue);
            this.tabUpdate.Controls.Add(this.lblSpaceFree);
            this.tabUpdate.Controls.Add(this.lblSpaceFreeValue);
            this.tabUpdate.Controls.Add(this.lstFiles);
            this.tabUpdate.Location = new System.Drawing.Point(4, 22);
            this.tabUpdate.Name = "tabUpdate";
            this.tabUpdate.Padding = new System.Windows.Forms.Padding(3);
            this.tabUpdate.Size = new System.Drawing.Size(468, 320);
            this.tabUpdate.TabIndex = 1;
            this.tabUpdate.UseVisualStyleBackColor = true;
            // 
            // lblNFilesToUpdate
            // 
            this.lblNFilesToUpdate.Location = new System.Drawing.Point(6, 10);
            this.lblNFilesToUpdate.Name = "lblNFilesToUpdate";
            this.lblNFilesToUpdate.Size = new System.Drawing.Size(220, 18);
            this.lblNFilesToUpdate.TabIndex = 0;
            // 
            // lblNFilesToUpdateValue
            // 
            this.lblNFilesToUpdateValue.Location = new System.Drawing.Point(232, 10);
            this.lblNFilesToUpdateValue.Name = "lblNFilesToUpdateValue";
            this.lblNFilesToUpdateValue.Size = new System.Drawing.Size(230, 18);
            this.lblNFilesToUpdateValue.TabIndex = 1;
            // 
            // lblDlSize
            // 
            this.lblDlSize.Location = new System.Drawing.Point(6, 32);
            this.lblDlSize.Name = "lblDlSize";
            this.lblDlSize.Size = new System.Drawing.Size(220, 18);
            this.lblDlSize.TabIndex = 2;
            // 
            // lblDlSizeValue
            // 
            this.lblDlSizeValue.Location = new System.Drawing.Point(232, 32);
            this.lblDlSizeValue.Name = "lblDlSizeValue";
            this.lblDlSizeValue.Size = new System.Drawing.Size(230, 18);
            this.lblDlSizeValue.TabIndex = 3;
            // 
            // lblSpaceNeeded
            // 
            this.lblSpaceNeeded.Location = new System.Drawing.Point(6, 54);
            this.lblSpaceNeeded.Name = "lblSpaceNeeded";
            this.lblSpaceNeeded.Size = new System.Drawing.Size(220, 18);
            this.lblSpaceNeeded.TabIndex = 4;
            // 
            // lblSpaceNeededValue
            // 
            this.lblSpaceNeededValue.Location = new System.Drawing.Point(232, 54);
            this.lblSpaceNeededValue.Name = "lblSpaceNeededValue";
            this.lblSpaceNeededValue.Size = new System.Drawing.Size(230, 18);
            this.lblSpaceNeededValue.TabIndex = 5;
            // 
            // lblSpaceFree
            // 
            this.lblSpaceFree.Location = new System.Drawing.Point(6, 76);
            this.lblSpaceFree.Name = "lblSpaceFree";
            this.lblSpaceFree.Size = new System.Drawing.Size(220, 18);
            this.lblSpaceFree.TabIndex = 6;
            // 
            // lblSpaceFreeValue
            // 
            this.lblSpaceFreeValue.Location = new System.Drawing.Point(232, 76);
            this.lblSpaceFreeValue.Name = "lblSpaceFreeValue";
            this.lblSpaceFreeValue.Size = new System.Drawing.Size(230, 18);
            this.lblSpaceFreeValue.TabIndex = 7;
            // 
            // lstFiles
            // 
            this.lstFiles.Location = new System.Drawing.Point(6, 102);
            this.lstFiles.Name = "lstFiles";
            this.lstFiles.Size = new System.Drawing.Size(456, 212);
            this.lstFiles.TabIndex = 8;
            this.lstFiles.Visible = false;
            // 
            // btnPrev
            // 
            this.btnPrev.Location = new System.Drawing.Point(332, 366);
            this.btnPrev.Name = "btnPrev";
            this.btnPrev.Size = new System.Drawing.Size(75, 23);
            this.btnPrev.TabIndex = 1;
            this.btnPrev.UseVisualStyleBackColor = true;
            this.btnPrev.Click += new System.EventHandler(this.btnPrev_Click);
            // 
            // btnNext
            // 
            this.btnNext.Location = new System.Drawing.Point(413, 366);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new System.Drawing.Size(75, 23);
            this.btnNext.TabIndex = 2;
            this.btnNext.UseVisualStyleBackColor = true;
            this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(500, 400);
            this.Controls.Add(this.tabControl);
            this.Controls.Add(this.btnPrev);
            this.Controls.Add(this.btnNext);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "HLClientUpdater";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.tabControl.ResumeLayout(false);
            this.tabGames.ResumeLayout(false);
            this.tabGames.PerformLayout();
            this.tabUpdate.ResumeLayout(false);
            this.grpOptions.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        public MainForm()
        {
            InitializeComponent();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            Icon = Resources.MainIcon;
            Text = Resources.InternalAppName;
            // Captions are looked up by key in LCore at load time; the designer code leaves these
            // controls without text.
            tabGames.Text = LCore.GetString("MFRM: TAB GAMES");
            tabUpdate.Text = LCore.GetString("MFRM: TAB UPDATE");
            lblSelectGames.Text = LCore.GetString("MFRM: SELECT GAMES");
            grpOptions.Text = LCore.GetString("MFRM: UPDATE OPTIONS");
            chkBackup.Text = LCore.GetString("MFRM: CREATE BACKUP");
            rbUpdateCustom.Text = LCore.GetString("MFRM: UPDATE CUSTOM");
            rbUpdateAll.Text = LCore.GetString("MFRM: UPDATE ALL");
            lblGamePath.Text = LCore.GetString("MFRM: GAMEPATH");
            lblNFilesToUpdate.Text = LCore.GetString("MFRM: NFILESTOUPDATE");
            lblDlSize.Text = LCore.GetString("MFRM: DLSIZE");
            lblSpaceNeeded.Text = LCore.GetString("MFRM: SPACENEEDED");
            lblSpaceFree.Text = LCore.GetString("MFRM: SPACEFREE");
            btnPrev.Text = LCore.GetString("MFRM: PREV");
            btnNext.Text = LCore.GetString("MFRM: NEXT");
            // Prev starts disabled because the form opens on the Packages tab; ShowTab keeps it in
            // step after that.
            btnPrev.Enabled = false;

            // The LZMA helper is set up before any task runs, from two embedded resources and the
            // app name.
            LzmaCHelper.LzmaInitEx(Resources.LZMA64, Resources.LZMA32, Resources.InternalAppName);

            var wakeup = new SampleTask();
            // RunWithProgress returns false when the user cancelled the dialog; the form then
            // closes without any message.
            if (!RunWithProgress(wakeup, LCore.GetString("INIT: INITIALIZATION"), wakeup.StartWakeupAsync))
            {
                Close();
                return;
            }
            if (!wakeup.SuccessComplete)
            {
                MessageBox.Show("Unable to receive the update data from the update servers.", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }
            // The downloaded updater is started with this executable's path as -dst plus the
            // current flags, and this instance closes.
            if (wakeup.SelfUpdateNeeded)
            {
                Process.Start(wakeup.UpdateFileName, GetSelfUpdateArguments(Application.ExecutablePath));
                Close();
                return;
            }

            updStatus = wakeup.updStatus;
            // Program.ExtWorkDir, when set, wins over the folder the updater started from.
            updStatus.GamePath = Program.ExtWorkDir ?? Application.StartupPath;
            txtGamePath.Text = updStatus.GamePath;
            // In autoupdate mode only packs already in the game folder start checked, so default
            // packs that are not installed are left out.
            BuildPackTree(Program.ArgAutoupdate != null);

            if (Program.ArgAutoupdate != null)
            {
                // Prepare shows its own messages. Because || short-circuits, the yes/no prompt
                // appears only after a successful preparation, and declining it closes the
                // updater.
                if (!Prepare() ||
                    MessageBox.Show(LCore.GetString("INIT: UPDAVAIL CAPTION"), LCore.GetString("INIT: UPDAVAIL TITLE"),
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    Close();
                    return;
                }
                ShowTab(tabUpdate);
            }
        }

        /// <summary>
        /// The command line for the downloaded updater: it replaces exePath and passes on the flags
        /// this run was given, as Program.ParseUpdating does.
        /// </summary>
        public static string GetSelfUpdateArguments(string exePath)
        {
            // Example: with silent mode on, GamePid 1234, and no work dir or autoupdate, the
            // result is -update -dst "<exePath>" -silent -gamepid 1234.
            string arguments = "-update -dst \"" + exePath + "\"";
            if (Program.InSilentMode) arguments += " -silent";
            // A GamePid of -1 means no game process, so the flag is left out.
            if (Program.GamePid != -1) arguments += " -gamepid " + Program.GamePid;
            if (Program.ExtWorkDir != null) arguments += " -workdir \"" + Program.ExtWorkDir + "\"";
            if (Program.ArgAutoupdate != null) arguments += " -autoupdate \"" + Program.ArgAutoupdate + "\"";
            return arguments;
        }

        /// <summary>
        /// Runs the task under a progress form; false when the user stopped it.
        /// </summary>
        private bool RunWithProgress(AsyncTask task, string title, Func<bool> start)
        {
            // The progress form is modal. The task's callbacks point at it before it is shown, and
            // the task starts only from Shown, so the first report finds the form ready.
            using (var pf = new ProgressForm())
            {
                pf.Init(title, 0, 0);
                pf.SetAsyncTask(task);
                task.ProgressChanged = pf.ProgressChanged;
                task.Completed = pf.Stop;
                // If start returns false, the task never ran, so the dialog is closed at once
                // instead of waiting for a Completed call.
                pf.Shown += delegate { if (!start()) pf.Close(); };
                pf.ShowDialog();
            }
            // A cancelled task gets Stop called after the dialog has closed, and the caller sees
            // the cancellation as false.
            if (task.Cancelled)
                task.Stop();
            return !task.Cancelled;
        }

        /// <summary>
        /// Each pack goes under the packs it depends on. A pack starts checked when it is selected
        /// by default or is present in the game folder; with onlyPresent, only when present.
        /// </summary>
        private void BuildPackTree(bool onlyPresent)
        {
            // Index 0 is a blank 16x16 bitmap and index 1 is the custom-pack icon.
            // GetPackImageIndex appends pack icons after these two, so the list is cleared and
            // rebuilt on each call.
            imgPacks.Images.Clear();
            imgPacks.Images.Add(new Bitmap(16, 16));
            imgPacks.Images.Add(Resources.cst_def);

            // Hidden packs are left out unless Program.ShowHiddenPacks is set. A dependency on a
            // left-out pack is skipped below, so such a pack becomes a root.
            List<Pack> shown = updStatus._packs.FindAll(p => !p.Hidden || Program.ShowHiddenPacks);
            foreach (Pack p in shown)
            {
                // The links and levels are reset first, so building the tree again does not
                // duplicate them.
                p.DependentPacks.Clear();
                p.ChildPacks.Clear();
                p.InternalDependencyLevel = 0;
            }
            foreach (Pack p in shown)
                foreach (PackDependence dep in p.Dependences)
                {
                    // A dependency is matched by InternalName among the shown packs only; a name
                    // that matches none of them is ignored.
                    Pack parent = shown.Find(x => x.InternalName == dep.PackName);
                    if (parent == null)
                        continue;
                    p.DependentPacks.Add(parent);
                    parent.ChildPacks.Add(p);
                }

            treePacks.Nodes.Clear();
            // Only packs with no shown dependency start the tree; AddChildsToTW is called on them
            // alone.
            foreach (Pack p in shown)
                if (p.DependentPacks.Count == 0)
                    p.AddChildsToTW(treePacks.Nodes);
            treePacks.ExpandAll();

            foreach (Pack p in shown)
            {
                p.treeNode.ImageIndex = p.treeNode.SelectedImageIndex = GetPackImageIndex(p);
                // Setting Checked raises AfterCheck, so dependency and radio-group handling also
                // runs for these initial checks. Example: a DefaultSelected pack that is not
                // installed starts checked normally, but unchecked when onlyPresent is true.
                if ((p.DefaultSelected && !onlyPresent) || HardcodeManager.IsPackPresent(p.InternalName, updStatus.GamePath))
                    p.treeNode.Checked = true;
            }
        }

        private int GetPackImageIndex(Pack p)
        {
            // IconData holds a Base64 image. When it decodes, it is appended and its new index is
            // used. Any decode or image error falls back to index 1 for custom packs and the blank
            // index 0 otherwise.
            if (!String.IsNullOrEmpty(p.IconData))
            {
                try
                {
                    imgPacks.Images.Add(Image.FromStream(new MemoryStream(Convert.FromBase64String(p.IconData))));
                    return imgPacks.Images.Count - 1;
                }
                catch (Exception)
                {
                }
            }
            return p.IsCustom ? 1 : 0;
        }

        /// <summary>
        /// Checking a pack checks what it needs and unchecks the packs of its radio group.
        /// </summary>
        private void treePacks_AfterCheck(object sender, TreeViewEventArgs e)
        {
            Pack pack = e.Node.Tag as Pack;
            // Unchecking another node raises AfterCheck for it in turn, but an unchecked node
            // skips this radio-group loop. So checking A in group "x" unchecks a checked B of "x"
            // without going further.
            if (e.Node.Checked && !String.IsNullOrEmpty(pack.RadioGroup))
                foreach (Pack other in updStatus._packs)
                    if ((other != pack) && (other.RadioGroup == pack.RadioGroup) && (other.treeNode != null) && other.treeNode.Checked)
                        other.treeNode.Checked = false;
            // CheckTWDepend runs on both check and uncheck.
            pack.CheckTWDepend();
        }

        private void tabControl_Selecting(object sender, TabControlCancelEventArgs e)
        {
            // The tabs follow the Prev and Next buttons only.
            if (!_switchingTab)
                e.Cancel = true;
        }

        private void ShowTab(TabPage tab)
        {
            // The flag is raised around the assignment so tabControl_Selecting lets this change
            // through. Prev is disabled only on the Packages tab.
            _switchingTab = true;
            tabControl.SelectedTab = tab;
            _switchingTab = false;
            btnPrev.Enabled = tab != tabGames;
        }

        private void btnPrev_Click(object sender, EventArgs e)
        {
            ShowTab(tabGames);
        }

        private void btnNext_Click(object sender, EventArgs e)
        {
            // On the Packages tab, Next moves on only when preparation succeeds; on the Update tab
            // it starts the update.
            if (tabControl.SelectedTab == tabGames)
            {
                if (Prepare())
                    ShowTab(tabUpdate);
            }
            else
                RunUpdate();
        }

        /// <summary>
        /// The preparation stage on the checked packs; true when there are files to update, and
        /// then the Update tab holds its figures.
        /// </summary>
        private bool Prepare()
        {
            // Packs whose treeNode is null are skipped along with unchecked ones; an empty
            // selection stops here with a warning.
            var packs = updStatus._packs.FindAll(p => (p.treeNode != null) && p.treeNode.Checked);
            if (packs.Count == 0)
            {
                MessageBox.Show(LCore.GetString("PREP: NOTHINGTOUPDATE"), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // The options go into updStatus before the task starts, because PrepareTask reads
            // GamePath, NeedBackup and ForceUpdating from it.
            updStatus.GamePath = txtGamePath.Text;
            updStatus.NeedBackup = chkBackup.Checked;
            updStatus.ForceUpdating = rbUpdateAll.Checked;

            var task = new PrepareTask { updStatus = updStatus, Packs = packs };
            if (!RunWithProgress(task, LCore.GetString("PREP: PROGRESS"), task.StartPrepareAsync))
                return false;
            if (!task.SuccessComplete)
            {
                MessageBox.Show(task.ErrorMessage, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            // Zero files to update is not an error. A notice is shown unless in silent mode, and
            // false keeps the Packages tab open, or ends an autoupdate run.
            if (updStatus.NFilesToUpdate == 0)
            {
                if (!Program.InSilentMode)
                    MessageBox.Show(LCore.GetString("PREP: ALREADYUPD"), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            lblNFilesToUpdateValue.Text = updStatus.NFilesToUpdate.ToString();
            lblDlSizeValue.Text = FileHelper.GetTextFileSize((long)updStatus.BytesToDownload);
            // SpaceNeeded is a net change and can be negative. Example: replacing a 10 MB file
            // with a 4 MB one gives -6 MB; with backup the 10 MB old file is added back, showing 4
            // MB.
            lblSpaceNeededValue.Text = FileHelper.GetTextFileSize(updStatus.SpaceNeeded + (long)updStatus.BackupSpace);
            lblSpaceFreeValue.Text = FileHelper.GetTextFileSize((long)FileHelper.GetFreeSpace(updStatus.GamePath));
            // The list is filled either way but is shown only when Program.ShowUpdatingFileList is
            // set.
            lstFiles.Visible = Program.ShowUpdatingFileList;
            lstFiles.Items.Clear();
            foreach (var file in updStatus.FilesForUpdate.Values)
                if (file.NeedUpdating)
                    lstFiles.Items.Add(file.Path);
            return true;
        }

        /// <summary>
        /// The update stage under an AdProgressForm; on success the program closes.
        /// </summary>
        private void RunUpdate()
        {
            // The update runs on a BackgroundWorker whose events are wired before the modal form
            // is shown; RunWorkerAsync is called from Shown.
            var task = new UpdateTask { updStatus = updStatus };
            var bgw = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            bool success = false;
            using (var form = new AdProgressForm())
            {
                form.Init(LCore.GetString("UPD: HEADER"), 0, 0);
                form.SetWorker(bgw);
                bgw.DoWork += task.DoWork;
                bgw.ProgressChanged += form.ProgressChanged;
                bgw.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs e)
                {
                    if (e.Error != null)
                        task.ErrReport = new ErrorReport("{0}", e.Error.Message);
                    form.ErrReport = task.ErrReport;
                    // An exception from DoWork becomes an ErrorReport, so it is shown like the
                    // task's own errors. e.Result is read only when Error is null, since reading
                    // it with an error set would throw.
                    success = (e.Error == null) && (bool)e.Result;
                    form.CloseDialog(success);
                };
                form.Shown += delegate { bgw.RunWorkerAsync(); };
                form.ShowDialog(this);

                // An error report takes precedence over success. After a failure or a cancel the
                // form stays on the Update tab, where Next runs the update again.
                if (form.ErrReport != null)
                    MessageBox.Show(form.ErrReport.ErrorMessage, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                else if (success)
                {
                    if (!Program.InSilentMode)
                        MessageBox.Show(LCore.GetString("UPD: SUCCESS"), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Close();
                }
            }
        }
    }
}
