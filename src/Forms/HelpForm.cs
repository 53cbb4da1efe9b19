/*
 * Shows the help text file from the executable's folder in a read-only text box that fills the
 * window. The constructor only builds the controls; LoadHelp must be called to fill them.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SingleTask.Forms
{
    /// <summary>
    /// Shows the help file that ships beside the program
    /// </summary>
    public class HelpForm : Form
    {
        public const string HELP_FILE = "SingleTask.txt";
        private RichTextBox txtHelp;

        public HelpForm()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Reads the help text into the window
        /// </summary>
        public void LoadHelp()
        {
            string file = Path.Combine(Path.GetDirectoryName(Task.CurrentExePath), HELP_FILE);
            Program.Log.Debug("Loading help from " + file);
            // If the file is missing or unreadable, ReadAllLines throws, and the caller gets the
            // exception.
            this.txtHelp.Lines = File.ReadAllLines(file);
        }

        private void InitializeComponent()
        {
            this.txtHelp = new RichTextBox();
            this.SuspendLayout();
            // 
            // txtHelp
            // 
            this.txtHelp.Dock = DockStyle.Fill;
            this.txtHelp.Name = "txtHelp";
            this.txtHelp.ReadOnly = true;
            this.txtHelp.ScrollBars = RichTextBoxScrollBars.Vertical;
            this.txtHelp.TabIndex = 0;
            // 
            // HelpForm
            // 
            this.ClientSize = new Size(600, 480);
            this.Controls.Add(this.txtHelp);
            this.Name = "HelpForm";
            this.Text = "SingleTask Help";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
