// Stand-in for Infralution.Licensing, a commercial licensing library that is not served here.
// It accepts no licence: the provider and the install form always give none. The evaluation
// monitor counts the whole days since an id was first used on this machine, and the evaluation
// dialog lets the user go on only while those days are under the trial's length.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Infralution.Licensing
{
    public class EncryptedLicense
    {
    }

    public class EncryptedLicenseProvider
    {
        /// <summary>
        /// Refuses every licence file: always null
        /// </summary>
        public EncryptedLicense GetLicense(string parameters, string file)
        {
            return null;
        }
    }

    public class EvaluationMonitor
    {
        private readonly DateTime m_FirstUse;

        /// <summary>
        /// Records the first use of the id on this machine, under the application data folder
        /// </summary>
        public EvaluationMonitor(string id)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Infralution", "Evaluation");
            string file = Path.Combine(folder, id);
            if (!File.Exists(file))
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(file, DateTime.UtcNow.Ticks.ToString());
            }
            m_FirstUse = new DateTime(long.Parse(File.ReadAllText(file)), DateTimeKind.Utc);
        }

        /// <summary>
        /// Whole days since the first use
        /// </summary>
        public int DaysInUse
        {
            get { return (DateTime.UtcNow - m_FirstUse).Days; }
        }
    }

    public enum EvaluationDialogResult
    {
        Exit,
        Continue,
        InstallLicense
    }

    public class EvaluationDialog
    {
        private readonly string m_ProductName;
        private EvaluationMonitor m_EvaluationMonitor;
        private int m_TrialDays;
        private int m_ExtendedTrialDays;

        public EvaluationDialog(string productName, string details)
        {
            m_ProductName = productName;
        }

        public EvaluationMonitor EvaluationMonitor
        {
            get { return m_EvaluationMonitor; }
            set { m_EvaluationMonitor = value; }
        }

        public int TrialDays
        {
            get { return m_TrialDays; }
            set { m_TrialDays = value; }
        }

        public int ExtendedTrialDays
        {
            get { return m_ExtendedTrialDays; }
            set { m_ExtendedTrialDays = value; }
        }

        /// <summary>
        /// Shows the days in use; Continue is offered only while they are under TrialDays
        /// </summary>
        public EvaluationDialogResult ShowDialog()
        {
            int days = m_EvaluationMonitor.DaysInUse;
            using (Form form = CreateDialog(m_ProductName))
            {
                Label label = new Label();
                label.SetBounds(10, 10, 380, 50);
                label.Text = days < m_TrialDays ?
                    "This is day " + days + " of the " + m_TrialDays + " day evaluation." :
                    "The " + m_TrialDays + " day evaluation has ended. Install a licence to go on.";
                form.Controls.Add(label);
                AddButton(form, "Continue", 10, DialogResult.OK).Enabled = days < m_TrialDays;
                AddButton(form, "Install Licence", 140, DialogResult.Retry);
                AddButton(form, "Exit", 270, DialogResult.Cancel);
                switch (form.ShowDialog())
                {
                    case DialogResult.OK:
                        return EvaluationDialogResult.Continue;
                    case DialogResult.Retry:
                        return EvaluationDialogResult.InstallLicense;
                    default:
                        return EvaluationDialogResult.Exit;
                }
            }
        }

        internal static Form CreateDialog(string text)
        {
            Form form = new Form();
            form.Text = text;
            form.ClientSize = new Size(400, 110);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterScreen;
            return form;
        }

        internal static Button AddButton(Form form, string text, int left, DialogResult result)
        {
            Button button = new Button();
            button.SetBounds(left, 70, 120, 28);
            button.Text = text;
            button.DialogResult = result;
            form.Controls.Add(button);
            return button;
        }
    }

    public class EncryptedLicenseInstallForm
    {
        /// <summary>
        /// Asks for a licence key and accepts none: always null
        /// </summary>
        public EncryptedLicense ShowDialog(string file, EncryptedLicense license)
        {
            using (Form form = EvaluationDialog.CreateDialog("Install Licence"))
            {
                TextBox key = new TextBox();
                key.SetBounds(10, 20, 380, 24);
                form.Controls.Add(key);
                EvaluationDialog.AddButton(form, "Install", 140, DialogResult.OK);
                EvaluationDialog.AddButton(form, "Cancel", 270, DialogResult.Cancel);
                if (form.ShowDialog() == DialogResult.OK)
                {
                    MessageBox.Show("The licence key is not valid.", form.Text);
                }
            }
            return null;
        }
    }
}
