/*
 * Sets up logging, makes the profile folder and runs the licence check, which can end the program
 * at once. Given a task file on the command line, it launches that task without opening the main
 * window. Otherwise the model starts up and the main window runs.
 */
using System;
using System.IO;
using System.Windows.Forms;
using log4net;
using log4net.Config;
using SingleTask.Classes;
using SingleTask.Forms;

namespace SingleTask
{
    static class Program
    {
        public static readonly ILog Log = LogManager.GetLogger(typeof(Program));

        /// <summary>
        /// Without arguments the main window opens; a shortcut passes its task file, and that
        /// task is launched
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            BasicConfigurator.Configure();
            // CreateDirectory does nothing when the folder already exists, so every start can call
            // it.
            Directory.CreateDirectory(SingleTaskModel.BriratiaProfilePath);
            // A false result ends the program before any task or window.
            if (!Licensing.CheckAndShowReminder())
            {
                return;
            }
            Application.EnableVisualStyles();
            if (args.Length > 0)
            {
                Task task = SingleTaskModel.Singleton.GetTaskFromCommandline(args[0]);
                if (task == null)
                {
                    Log.Error("No task found for " + args[0]);
                    MessageBox.Show("The task " + args[0] + " was not found.", Application.ProductName);
                    return;
                }
                task.StopTasksAlreadyRunning();
                // Set before LaunchTask so that the launch has the prompt to use.
                task.KillPrompt = new Task.PromptForKill(PromptForKill);
                task.LaunchTask();
                // A command-line launch never starts the model or opens the main window.
                return;
            }
            SingleTaskModel.Singleton.StartUp();
            Application.Run(new SingleTaskMain());
        }

        /// <summary>
        /// Asks the user whether a program that does not close may be stopped
        /// </summary>
        private static bool PromptForKill(string programName, IntPtr otherWindowHandle)
        {
            // Any answer but Yes gives false.
            return MessageBox.Show(programName + " does not close. Stop it?", Application.ProductName,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
    }
}
