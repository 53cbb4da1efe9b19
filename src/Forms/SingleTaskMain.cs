/*
 * Main window that lists the tasks held by SingleTaskModel.Singleton and lets the user remove or
 * copy the selected one. Each change goes to the model first and is followed by RefreshTasks.
 * RefreshTasks rebuilds the list, its icons and the error label from the model, so what is shown
 * always comes from the model. Each list item's Tag carries its Task, which SelectedTask reads
 * back for the button handlers.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace SingleTask.Forms
{
    /// <summary>
    /// Main window: the tasks, with Remove and Copy for the selected one, beside the start page
    /// </summary>
    public class SingleTaskMain : Form
    {
        private ListView lvTasks;
        private ImageList imlTasks;
        private Button btnRemove;
        private Button btnCopy;
        private Label lblErrors;
        private SingleTaskControl singleTaskControl;

        public SingleTaskMain()
        {
            this.InitializeComponent();
            // Gives the embedded control a reference to this form before the first refresh.
            this.singleTaskControl.MainForm = this;
            this.RefreshTasks();
        }

        /// <summary>
        /// Adds a new task, saved with its shortcuts, and lists it
        /// </summary>
        public void AddTask()
        {
            try
            {
                SingleTaskModel.Singleton.AddTask();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not save the new task: " + ex.Message, this.Text);
            }
            // The refresh runs after a failure too, so the list shows whatever the model now
            // holds.
            this.RefreshTasks();
        }

        /// <summary>
        /// Shows the wizard, then lists the task that it made, if any
        /// </summary>
        public void ShowWizard()
        {
            using (TaskWizard wizard = new TaskWizard())
            {
                // Modal; the list is refreshed afterwards whether the wizard ended with Finish or
                // Cancel.
                wizard.ShowDialog(this);
            }
            this.RefreshTasks();
        }

        private Task SelectedTask
        {
            // Null when nothing is selected; MultiSelect is off, so at most one item can be
            // selected.
            get { return this.lvTasks.SelectedItems.Count > 0 ? (Task)this.lvTasks.SelectedItems[0].Tag : null; }
        }

        #region Event Handlers
        private void lvTasks_SelectedIndexChanged(object sender, EventArgs e)
        {
            // With no selection both buttons are disabled, so the click handlers never get a null
            // task from SelectedTask.
            this.btnRemove.Enabled = this.SelectedTask != null && this.SelectedTask.IsRemovable;
            this.btnCopy.Enabled = this.SelectedTask != null;
        }

        private void btnRemove_Click(object sender, EventArgs e)
        {
            SingleTaskModel.Singleton.RemoveTask(this.SelectedTask);
            this.RefreshTasks();
        }

        private void btnCopy_Click(object sender, EventArgs e)
        {
            try
            {
                SingleTaskModel.Singleton.CopyTask(this.SelectedTask);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not save the copy of " + this.SelectedTask.Name + ": " + ex.Message, this.Text);
            }
            this.RefreshTasks();
        }
        #endregion Event Handlers

        /// <summary>
        /// Lists the model's tasks and the errors met so far
        /// </summary>
        private void RefreshTasks()
        {
            this.lvTasks.Items.Clear();
            // Both are cleared together so image indexes restart at 0. Example: if only the first
            // and third of three tasks have icons, they get indexes 0 and 1, and the second task
            // shows no image.
            this.imlTasks.Images.Clear();
            foreach (Task task in SingleTaskModel.Singleton.TaskList)
            {
                ListViewItem item = new ListViewItem(task.Name);
                item.Tag = task;
                if (task.TaskIcon != null)
                {
                    this.imlTasks.Images.Add(task.TaskIcon);
                    item.ImageIndex = this.imlTasks.Images.Count - 1;
                }
                this.lvTasks.Items.Add(item);
            }
            StringBuilder errors = new StringBuilder();
            foreach (Error error in SingleTaskModel.Singleton.ErrorList)
            {
                errors.AppendLine(error.Message);
            }
            this.lblErrors.Text = errors.ToString();
            // The label is hidden when the model holds no errors.
            this.lblErrors.Visible = errors.Length > 0;
            // The rebuilt list has no selection, so the buttons are reset to match it.
            this.lvTasks_SelectedIndexChanged(this, EventArgs.Empty);
        }

        private void InitializeComponent()
        {
            this.lvTasks = new ListView();
            this.imlTasks = new ImageList();
            this.btnRemove = new Button();
            this.btnCopy = new Button();
            this.lblErrors = new Label();
            this.singleTaskControl = new SingleTaskControl();
            this.SuspendLayout();
            // 
            // lvTasks
            // 
            this.lvTasks.HideSelection = false;
            this.lvTasks.Location = new Point(8, 8);
            this.lvTasks.MultiSelect = false;
            this.lvTasks.Name = "lvTasks";
            this.lvTasks.Size = new Size(200, 390);
            this.lvTasks.SmallImageList = this.imlTasks;
            this.lvTasks.TabIndex = 0;
            this.lvTasks.View = View.List;
            this.lvTasks.SelectedIndexChanged += new EventHandler(this.lvTasks_SelectedIndexChanged);
            // 
            // imlTasks
            // 
            this.imlTasks.ColorDepth = ColorDepth.Depth32Bit;
            this.imlTasks.ImageSize = new Size(16, 16);
            // 
            // btnRemove
            // 
            this.btnRemove.Location = new Point(8, 404);
            this.btnRemove.Name = "btnRemove";
            this.btnRemove.Size = new Size(96, 23);
            this.btnRemove.TabIndex = 1;
            this.btnRemove.Text = "Remove";
            this.btnRemove.UseVisualStyleBackColor = true;
            this.btnRemove.Click += new EventHandler(this.btnRemove_Click);
            // 
            // btnCopy
            // 
            this.btnCopy.Location = new Point(112, 404);
            this.btnCopy.Name = "btnCopy";
            this.btnCopy.Size = new Size(96, 23);
            this.btnCopy.TabIndex = 2;
            this.btnCopy.Text = "Copy";
            this.btnCopy.UseVisualStyleBackColor = true;
            this.btnCopy.Click += new EventHandler(this.btnCopy_Click);
            // 
            // lblErrors
            // 
            this.lblErrors.ForeColor = Color.DarkRed;
            this.lblErrors.Location = new Point(8, 436);
            this.lblErrors.Name = "lblErrors";
            this.lblErrors.Size = new Size(752, 48);
            this.lblErrors.TabIndex = 4;
            // 
            // singleTaskControl
            // 
            this.singleTaskControl.Location = new Point(216, 0);
            this.singleTaskControl.Name = "singleTaskControl";
            this.singleTaskControl.TabIndex = 3;
            // 
            // SingleTaskMain
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(768, 490);
            this.Controls.Add(this.lvTasks);
            this.Controls.Add(this.btnRemove);
            this.Controls.Add(this.btnCopy);
            this.Controls.Add(this.singleTaskControl);
            this.Controls.Add(this.lblErrors);
            this.Name = "SingleTaskMain";
            this.Text = "SingleTask";
            this.ResumeLayout(false);
        }
    }
}
