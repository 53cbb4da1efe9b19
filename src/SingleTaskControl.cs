/*
 * A Windows Forms panel that shows a banner image, a read-only text block loaded from resources,
 * and three buttons. The add-task and wizard buttons pass the click on to the main form held in
 * MainForm. The help button opens a help window.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using SingleTask.Forms;

namespace SingleTask
{
    public class SingleTaskControl : UserControl
    {
        private HelpForm _helpForm;
        private SingleTaskMain _mainForm;

        private IContainer components;
        private PictureBox pictureBox1;
        private TextBox textBox1;
        private Button btnAddNewTask;
        private Button btnWizard;
        private Button btnHelp;

        public SingleTaskControl()
        {
            this.InitializeComponent();
        }

        #region Properties
        /// <summary>
        /// This must be set before the add or wizard buttons are clicked, because their handlers
        /// call it without a null check.
        /// </summary>
        public SingleTaskMain MainForm
        {
            get { return _mainForm; }
            set { _mainForm = value; }
        }
        #endregion Properties

        #region Event Handlers
        private void btnHelp_Click(object sender, EventArgs e)
        {
            // Each click creates a new help window and replaces the reference to any earlier one.
            _helpForm = new HelpForm();
            _helpForm.LoadHelp();
            // Show(this) opens the window modeless, with this control as its owner, so the main
            // form stays usable.
            _helpForm.Show(this);
        }

        private void btnAddNewTask_Click(object sender, EventArgs e)
        {
            this.MainForm.AddTask();
        }

        private void btnWizard_Click(object sender, EventArgs e)
        {
            this.MainForm.ShowWizard();
        }
        #endregion Event Handlers

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(SingleTaskControl));
            this.pictureBox1 = new PictureBox();
            this.textBox1 = new TextBox();
            this.btnAddNewTask = new Button();
            this.btnWizard = new Button();
            this.btnHelp = new Button();
            ((ISupportInitialize)this.pictureBox1).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.pictureBox1.Image = SingleTask.Properties.Resources.SingleTask350;
            this.pictureBox1.Location = new Point(71, 3);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(364, 101);
            this.pictureBox1.TabIndex = 4;
            this.pictureBox1.TabStop = false;
            // 
            // textBox1
            // 
            this.textBox1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.textBox1.BackColor = SystemColors.Control;
            this.textBox1.BorderStyle = BorderStyle.None;
            this.textBox1.Font = new Font("Tahoma", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.textBox1.Location = new Point(9, 144);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ReadOnly = true;
            this.textBox1.Size = new Size(523, 281);
            this.textBox1.TabIndex = 8;
            this.textBox1.Text = resources.GetString("textBox1.Text");
            // 
            // btnAddNewTask
            // 
            this.btnAddNewTask.Location = new Point(83, 110);
            this.btnAddNewTask.Name = "btnAddNewTask";
            this.btnAddNewTask.Size = new Size(87, 23);
            this.btnAddNewTask.TabIndex = 9;
            this.btnAddNewTask.Text = "Add New Task";
            this.btnAddNewTask.UseVisualStyleBackColor = true;
            this.btnAddNewTask.Click += new EventHandler(this.btnAddNewTask_Click);
            // 
            // btnWizard
            // 
            this.btnWizard.Location = new Point(176, 110);
            this.btnWizard.Name = "btnWizard";
            this.btnWizard.Size = new Size(155, 23);
            this.btnWizard.TabIndex = 10;
            this.btnWizard.Text = "Launch SingleTask Wizard";
            this.btnWizard.UseVisualStyleBackColor = true;
            this.btnWizard.Click += new EventHandler(this.btnWizard_Click);
            // 
            // btnHelp
            // 
            this.btnHelp.Location = new Point(337, 110);
            this.btnHelp.Name = "btnHelp";
            this.btnHelp.Size = new Size(87, 23);
            this.btnHelp.TabIndex = 11;
            this.btnHelp.Text = "Open Help File";
            this.btnHelp.UseVisualStyleBackColor = true;
            this.btnHelp.Click += new EventHandler(this.btnHelp_Click);
            // 
            // SingleTaskControl
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.btnHelp);
            this.Controls.Add(this.btnWizard);
            this.Controls.Add(this.btnAddNewTask);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.pictureBox1);
            this.Name = "SingleTaskControl";
            this.Size = new Size(544, 434);
            ((ISupportInitialize)this.pictureBox1).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
