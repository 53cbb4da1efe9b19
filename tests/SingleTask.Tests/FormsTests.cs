/*
 * Drives SingleTask's main window, task wizard and help form the way a user would: each test finds
 * controls by name, sets their values or clicks buttons, then checks Profile.Model's task list,
 * the list view and the files on disk. Tests that need tasks write task files first and then call
 * Profile.Model.StartUp, so the model loads what was just written. Task names carry a fresh Guid
 * so each test's tasks can be told apart from others in the shared task folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SingleTask.Forms;
using Xunit;

namespace SingleTask.Tests
{
    /// <summary>
    /// The main window, the wizard and help, under a display (Xvfb), as the user works them
    /// </summary>
    public class FormsTests
    {
        private static T Find<T>(Control parent, string name) where T : Control
        {
            // Controls.Find with true searches every descendant, and Single throws on zero or
            // several matches, so a missing or duplicated control name fails the test instead of
            // picking the wrong control.
            return (T)parent.Controls.Find(name, true).Single();
        }

        private static ListViewItem Listed(SingleTaskMain main, string name)
        {
            // Yields null when no item has exactly that text, so callers assert on the result or
            // fail on its dereference.
            return Find<ListView>(main, "lvTasks").Items.Cast<ListViewItem>().FirstOrDefault(item => item.Text == name);
        }

        /// <summary>
        /// The main window as Program.Main opens it: the task list loaded from the task folder
        /// </summary>
        private static SingleTaskMain OpenMain()
        {
            Profile.Model.StartUp();
            SingleTaskMain main = new SingleTaskMain();
            main.Show();
            return main;
        }

        [Fact]
        public void MainWindow_ListsTheProfilesTasks_BesideTheStartPage_AndShowsLoadErrors()
        {
            // The "N" format gives 32 hex digits with no hyphens, which keeps the name unique and
            // usable as a file name.
            string name = "Listed " + Guid.NewGuid().ToString("N");
            Profile.WriteTask(name + ".tsk", name);
            // The XML is cut off, so loading this file fails and must surface in lblErrors; it is
            // deleted after the window is disposed, so later openings of the main window don't
            // load it.
            File.WriteAllText(Path.Combine(Profile.TaskFolder, "broken.tsk"), "<task><taskname>cut off");

            using (SingleTaskMain main = OpenMain())
            {
                Assert.NotNull(Listed(main, name));
                Assert.Same(main, Find<SingleTaskControl>(main, "singleTaskControl").MainForm);
                Assert.NotEmpty(Find<TextBox>(main, "textBox1").Text);
                Label errors = Find<Label>(main, "lblErrors");
                Assert.True(errors.Visible);
                Assert.Contains("Error loading task", errors.Text);
            }
            File.Delete(Path.Combine(Profile.TaskFolder, "broken.tsk"));
        }

        [Fact]
        public void AddNewTask_SavesAndListsANewTask()
        {
            using (SingleTaskMain main = OpenMain())
            {
                int count = Profile.Model.TaskList.Count;

                Find<Button>(main, "btnAddNewTask").PerformClick();

                // The new task is appended, so it is the last entry in both the model and the list
                // view, whose Tag holds the same Task instance.
                Assert.Equal(count + 1, Profile.Model.TaskList.Count);
                Task added = Profile.Model.TaskList.Last();
                Assert.True(File.Exists(added.FileName));
                Assert.Same(added, Find<ListView>(main, "lvTasks").Items.Cast<ListViewItem>().Last().Tag);
            }
        }

        [Fact]
        public void Wizard_SavesTheNamedTaskWithTheTickedPrograms()
        {
            string desktopPath = Profile.LinkFolders[0];
            string[] files = { "notes.sh", "music.sh" };
            foreach (string file in files)
            {
                Profile.Script(desktopPath, file);
            }
            Profile.Model.StartUp();
            string name = "Wizard " + Guid.NewGuid().ToString("N");

            using (TaskWizard wizard = new TaskWizard())
            {
                wizard.Show();
                Find<TextBox>(wizard, "txtName").Text = name;
                // Unticked here so that task.QuickLaunch can be checked as false after Finish.
                Find<CheckBox>(wizard, "chkQuickLaunch").Checked = false;
                TreeNode desktop = Find<TreeView>(wizard, "tvPrograms").Nodes.Cast<TreeNode>().Single(node => node.Text == "Desktop");
                desktop.Checked = true;
                desktop.Expand();
                foreach (TreeNode node in desktop.Nodes)
                {
                    // Every child is set explicitly, so whatever ticking the parent did to its
                    // children, only notes.sh and music.sh end up ticked.
                    node.Checked = Array.IndexOf(files, node.Text) >= 0;
                }
                Find<Button>(wizard, "btnFinish").PerformClick();
            }

            Task task = Profile.Model.TaskList.Single(saved => saved.Name == name);
            // Both sides are sorted, so the order in which the wizard adds programs doesn't
            // matter.
            Assert.Equal(files.Select(file => Path.Combine(desktopPath, file)).OrderBy(path => path),
                task.TaskPrograms.Select(program => program.Path).OrderBy(path => path));
            Assert.False(task.QuickLaunch);
            Assert.True(File.Exists(task.FileName));
            Assert.True(File.Exists(Path.Combine(desktopPath, task.LinkFileName)));
            Assert.NotNull(task.TaskIcon);
        }

        [Fact]
        public void OpenHelpFile_ShowsTheHelpText()
        {
            using (SingleTaskMain main = OpenMain())
            {
                Find<Button>(main, "btnHelp").PerformClick();

                // Last picks the newest help form if earlier ones are still open; it is closed
                // here because disposing the main window is not relied on to close it.
                HelpForm help = Application.OpenForms.OfType<HelpForm>().Last();
                Assert.Contains("2.tsk", Find<RichTextBox>(help, "txtHelp").Text);
                help.Close();
            }
        }

        [Fact]
        public void Copy_MakesASecondTaskWithTheSamePrograms_UnderNamesThatKeepEachLink()
        {
            string name = "Original " + Guid.NewGuid().ToString("N");
            Profile.WriteTask(name + ".tsk", name, "/usr/bin/x.sh", "/usr/bin/y.sh");

            using (SingleTaskMain main = OpenMain())
            {
                Listed(main, name).Selected = true;
                Find<Button>(main, "btnCopy").PerformClick();
                // The original is selected again before the second click, so both copies come from
                // it; the second gets "Copy (2) of", since "Copy of" is already taken.
                Listed(main, name).Selected = true;
                Find<Button>(main, "btnCopy").PerformClick();

                Task original = Profile.Model.TaskList.Single(task => task.Name == name);
                foreach (string copyName in new[] { "Copy of " + name, "Copy (2) of " + name })
                {
                    Task copy = (Task)Listed(main, copyName).Tag;
                    // Each copy must own a separate task file, otherwise saving one would
                    // overwrite the other.
                    Assert.NotEqual(original.FileName, copy.FileName);
                    Assert.True(File.Exists(copy.FileName));
                    Assert.Equal(original.TaskPrograms.Select(program => program.Path), copy.TaskPrograms.Select(program => program.Path));
                }
            }
        }
    }
}
