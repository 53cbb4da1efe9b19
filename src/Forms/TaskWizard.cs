/*
 * Dialog that builds a task from a name, programs ticked in a tree of browse entries, shortcut
 * places and a priority flag. The tree is filled lazily: each entry that has children gets one
 * empty placeholder node, which BeforeExpand swaps for the real children on first expansion.
 * BeforeCheck and CanPick let only program and file entries be ticked. Finish gets a new task from
 * SingleTaskModel, walks the whole tree for ticked entries, sets the options and saves; Cancel
 * closes without touching the model.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using SingleTask.Classes;

namespace SingleTask.Forms
{
    /// <summary>
    /// Makes a task: its name, the programs ticked in the browse tree, where its shortcuts go and
    /// its priority. Nothing is made until Finish.
    /// </summary>
    public class TaskWizard : Form
    {
        private Label lblName;
        private TextBox txtName;
        private Label lblPrograms;
        private TreeView tvPrograms;
        private ImageList imlPrograms;
        private CheckBox chkDesktop;
        private CheckBox chkStartMenu;
        private CheckBox chkQuickLaunch;
        private CheckBox chkHighPriority;
        private Button btnFinish;
        private Button btnCancel;

        public TaskWizard()
        {
            this.InitializeComponent();
            // Only the roots are created here; deeper levels wait until their node is expanded.
            foreach (BrowseObject browseObject in SingleTaskModel.Singleton.RootBrowseObjects)
            {
                this.tvPrograms.Nodes.Add(this.CreateNode(browseObject));
            }
        }

        /// <summary>
        /// A node for the entry; one that has children gets an empty child until it is expanded
        /// </summary>
        private TreeNode CreateNode(BrowseObject browseObject)
        {
            TreeNode node = new TreeNode(browseObject.Name);
            node.Tag = browseObject;
            if (browseObject.SmallIcon != null)
            {
                // Each node appends its own copy of the icon and records the last index. For
                // example, the first node with an icon gets index 0, and the next such node gets
                // 1.
                this.imlPrograms.Images.Add(browseObject.SmallIcon);
                browseObject.ImageListIndex = this.imlPrograms.Images.Count - 1;
                node.ImageIndex = browseObject.ImageListIndex;
                node.SelectedImageIndex = browseObject.ImageListIndex;
            }
            if (browseObject.HasChildren)
            {
                // The placeholder has a null Tag; BeforeExpand, BeforeCheck and AddCheckedPrograms
                // all rely on that to tell it from a real entry.
                node.Nodes.Add(new TreeNode());
            }
            return node;
        }

        /// <summary>
        /// Only programs and files can be picked: not the roots, folders or drives
        /// </summary>
        private static bool CanPick(BrowseObject browseObject)
        {
            // Kept as one rule for both BeforeCheck and AddCheckedPrograms, so what can be ticked
            // and what is collected stay the same.
            return browseObject.ShowCheckBox && browseObject.ProgramType != ProgramType.RootItem &&
                browseObject.ProgramType != ProgramType.Folder;
        }

        /// <summary>
        /// Adds a program for each ticked entry below these nodes
        /// </summary>
        private void AddCheckedPrograms(Task task, TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                // The null Tag test skips placeholders under nodes that were never expanded.
                if (node.Checked && node.Tag != null && CanPick((BrowseObject)node.Tag))
                {
                    task.TaskPrograms.Add(((BrowseObject)node.Tag).CreateProgram());
                }
                // Recurses under every node, ticked or not, so ticked programs beneath an unticked
                // folder are still collected.
                this.AddCheckedPrograms(task, node.Nodes);
            }
        }

        #region Event Handlers
        private void tvPrograms_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            // Only a node whose sole child is the placeholder is listed; once real children with
            // Tags are in place, later expansions skip this.
            if (e.Node.Nodes.Count == 1 && e.Node.Nodes[0].Tag == null)
            {
                BrowseObject browseObject = (BrowseObject)e.Node.Tag;
                // If Enumerate fails partway, the children added so far stay. An empty node no
                // longer matches the placeholder test, so it is not listed again.
                e.Node.Nodes.Clear();
                try
                {
                    foreach (BrowseObject child in browseObject.Enumerate())
                    {
                        e.Node.Nodes.Add(this.CreateNode(child));
                    }
                }
                catch (Exception ex)
                {
                    Program.Log.Error("Error listing " + browseObject.Name, ex);
                    MessageBox.Show(this, "Could not list " + browseObject.Name + ": " + ex.Message, this.Text);
                }
            }
        }

        private void tvPrograms_BeforeCheck(object sender, TreeViewCancelEventArgs e)
        {
            // Cancelling here stops a placeholder, root, folder or drive from ever showing a tick.
            e.Cancel = e.Node.Tag == null || !CanPick((BrowseObject)e.Node.Tag);
        }

        private void btnFinish_Click(object sender, EventArgs e)
        {
            try
            {
                // The task comes from the model first and is then filled; Save writes it once
                // every field is set.
                Task task = SingleTaskModel.Singleton.AddTask();
                task.Name = this.txtName.Text;
                this.AddCheckedPrograms(task, this.tvPrograms.Nodes);
                task.Desktop = this.chkDesktop.Checked;
                task.StartMenu = this.chkStartMenu.Checked;
                task.QuickLaunch = this.chkQuickLaunch.Checked;
                task.IsHighPriority = this.chkHighPriority.Checked;
                if (task.TaskPrograms.Count > 0)
                {
                    // Runs after the programs are added because the icon is taken from the first
                    // program's path; a task with no programs keeps no icon from here.
                    task.SetIcon(task.TaskPrograms[0].Path);
                }
                task.Save();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not save " + this.txtName.Text + ": " + ex.Message, this.Text);
            }
            // The dialog closes with OK even when saving failed; the message box has already
            // reported the failure.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
        #endregion Event Handlers

        /// <summary>
        /// AcceptButton makes Enter run Finish; Cancel closes through its DialogResult and never
        /// reaches the model. The four option boxes start ticked.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblName = new Label();
            this.txtName = new TextBox();
            this.lblPrograms = new Label();
            this.tvPrograms = new TreeView();
            this.imlPrograms = new ImageList();
            this.chkDesktop = new CheckBox();
            this.chkStartMenu = new CheckBox();
            this.chkQuickLaunch = new CheckBox();
            this.chkHighPriority = new CheckBox();
            this.btnFinish = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            // 
            // lblName
            // 
            this.lblName.Location = new Point(12, 15);
            this.lblName.Name = "lblName";
            this.lblName.Size = new Size(80, 20);
            this.lblName.Text = "Task name:";
            // 
            // txtName
            // 
            this.txtName.Location = new Point(96, 12);
            this.txtName.Name = "txtName";
            this.txtName.Size = new Size(372, 20);
            this.txtName.TabIndex = 0;
            this.txtName.Text = "New Task";
            // 
            // lblPrograms
            // 
            this.lblPrograms.Location = new Point(12, 44);
            this.lblPrograms.Name = "lblPrograms";
            this.lblPrograms.Size = new Size(456, 20);
            this.lblPrograms.Text = "Tick the programs and files that the task needs:";
            // 
            // tvPrograms
            // 
            this.tvPrograms.CheckBoxes = true;
            this.tvPrograms.ImageList = this.imlPrograms;
            this.tvPrograms.Location = new Point(12, 66);
            this.tvPrograms.Name = "tvPrograms";
            this.tvPrograms.Size = new Size(456, 300);
            this.tvPrograms.TabIndex = 1;
            this.tvPrograms.BeforeExpand += new TreeViewCancelEventHandler(this.tvPrograms_BeforeExpand);
            this.tvPrograms.BeforeCheck += new TreeViewCancelEventHandler(this.tvPrograms_BeforeCheck);
            // 
            // imlPrograms
            // 
            this.imlPrograms.ColorDepth = ColorDepth.Depth32Bit;
            this.imlPrograms.ImageSize = new Size(16, 16);
            // 
            // chkDesktop
            // 
            this.chkDesktop.Checked = true;
            this.chkDesktop.Location = new Point(12, 376);
            this.chkDesktop.Name = "chkDesktop";
            this.chkDesktop.Size = new Size(100, 20);
            this.chkDesktop.TabIndex = 2;
            this.chkDesktop.Text = "Desktop";
            // 
            // chkStartMenu
            // 
            this.chkStartMenu.Checked = true;
            this.chkStartMenu.Location = new Point(118, 376);
            this.chkStartMenu.Name = "chkStartMenu";
            this.chkStartMenu.Size = new Size(100, 20);
            this.chkStartMenu.TabIndex = 3;
            this.chkStartMenu.Text = "Start Menu";
            // 
            // chkQuickLaunch
            // 
            this.chkQuickLaunch.Checked = true;
            this.chkQuickLaunch.Location = new Point(224, 376);
            this.chkQuickLaunch.Name = "chkQuickLaunch";
            this.chkQuickLaunch.Size = new Size(110, 20);
            this.chkQuickLaunch.TabIndex = 4;
            this.chkQuickLaunch.Text = "Quick Launch";
            // 
            // chkHighPriority
            // 
            this.chkHighPriority.Checked = true;
            this.chkHighPriority.Location = new Point(340, 376);
            this.chkHighPriority.Name = "chkHighPriority";
            this.chkHighPriority.Size = new Size(128, 20);
            this.chkHighPriority.TabIndex = 5;
            this.chkHighPriority.Text = "High priority";
            // 
            // btnFinish
            // 
            this.btnFinish.Location = new Point(296, 406);
            this.btnFinish.Name = "btnFinish";
            this.btnFinish.Size = new Size(83, 23);
            this.btnFinish.TabIndex = 6;
            this.btnFinish.Text = "Finish";
            this.btnFinish.UseVisualStyleBackColor = true;
            this.btnFinish.Click += new EventHandler(this.btnFinish_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(385, 406);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(83, 23);
            this.btnCancel.TabIndex = 7;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // TaskWizard
            // 
            this.AcceptButton = this.btnFinish;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(480, 441);
            this.Controls.Add(this.lblName);
            this.Controls.Add(this.txtName);
            this.Controls.Add(this.lblPrograms);
            this.Controls.Add(this.tvPrograms);
            this.Controls.Add(this.chkDesktop);
            this.Controls.Add(this.chkStartMenu);
            this.Controls.Add(this.chkQuickLaunch);
            this.Controls.Add(this.chkHighPriority);
            this.Controls.Add(this.btnFinish);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TaskWizard";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "SingleTask Wizard";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
