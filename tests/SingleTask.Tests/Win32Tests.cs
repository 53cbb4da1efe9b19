/*
 * Tests the wizard's browse sources against real processes, folders and Mono's registry: the
 * running programs, the merged Start Menu, My Computer, TaskProgram.IsRunning and the compare name
 * of a document. Processes are shell scripts from Profile.Script. Each test waits for its script's
 * PID file before checking, and in its finally block it kills what it started and removes the
 * folders it made.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using SingleTask.Classes;
using Xunit;

namespace SingleTask.Tests
{
    /// <summary>
    /// The wizard's browse lists and IsRunning, which rest on Win32
    /// </summary>
    public class Win32Tests
    {
        [Fact]
        public void RunningPrograms_ListTheSessionsScriptWithItsCommandLine_AndNotAnotherSessions_WhileProcessesEnd()
        {
            string folder = Profile.Folder("running");
            string mine = Profile.Script(folder, "mine.sh");
            string other = Profile.Script(folder, "other.sh");
            // Its children end all the time, also while the list is being read
            string churn = Profile.Script(folder, "churn.sh", "echo $$ > \"$0.pid\"\nwhile true; do sleep 0.05 & sleep 0.01; done\n");
            Process minePs = Profile.Start(mine, "--first second");
            Process churnPs = Profile.Start(churn, string.Empty);
            // setsid starts other.sh in a new session, so the listing must leave it out; it is no
            // Process of the test's, so it is later killed through the PID it wrote.
            Profile.Start("setsid", "\"" + other + "\"");
            // All three scripts have written their PID files, so they are running before the first
            // listing.
            int otherPid = Profile.WaitForPid(other);
            Profile.WaitForPid(mine);
            Profile.WaitForPid(churn);
            try
            {
                // Listed a few times, so that a child of churn.sh ends during one of them
                List<BrowseObject> programs = null;
                for (int listing = 0; listing < 3; listing++)
                {
                    programs = Profile.Model.EnumerateRunningPrograms();
                }

                // The program is /bin/sh, so the script path and its arguments appear only in the
                // command line, which begins with a space.
                BrowseObject entry = programs.Find(program => program.CommandLine == " " + mine + " --first second");
                Assert.NotNull(entry);
                Assert.Equal("/bin/sh", entry.Path);
                // Start sets no working directory, so the script runs in the test's own current
                // directory.
                Assert.Equal(Environment.CurrentDirectory, entry.WorkingDir);
                // Some entries have no command line, hence the fallback to an empty string.
                Assert.DoesNotContain(programs, program => (program.CommandLine ?? string.Empty).Contains(other));
            }
            finally
            {
                minePs.Kill();
                churnPs.Kill();
                Profile.Kill(otherPid);
            }
        }

        [Fact]
        public void StartMenu_MergesAllUsersAndTheUsersMenus_AllUsersFirst()
        {
            // Index 1 of LinkFolders is the user's Start Menu path.
            string user = Profile.LinkFolders[1];
            string allUsers = Win32.GetAllUsersStartMenuPath();
            string created = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft");
            // Recorded so that cleanup deletes this folder only if the test's run created it.
            bool existed = Directory.Exists(created);
            string menu = "Menu" + Guid.NewGuid().ToString("N");
            try
            {
                Directory.CreateDirectory(Path.Combine(allUsers, menu));
                File.WriteAllText(Path.Combine(allUsers, menu, "shared.txt"), "all users");
                File.WriteAllText(Path.Combine(allUsers, menu, "both.txt"), "all users");
                Directory.CreateDirectory(Path.Combine(user, menu, "Sub"));
                File.WriteAllText(Path.Combine(user, menu, "both.txt"), "user");
                File.WriteAllText(Path.Combine(user, menu, "mine.txt"), "user");

                BrowseObject root = Profile.Model.RootBrowseObjects.Find(browse => browse.Name == "Start Menu");
                List<BrowseObject> top = root.Enumerate().FindAll(browse => browse.Name == menu);
                // A menu present in both Start Menus shows up once, and its path is the All Users
                // one.
                Assert.Single(top);
                Assert.Equal(Path.Combine(allUsers, menu), top[0].Path);

                List<BrowseObject> children = top[0].Enumerate();
                // The folder Sub is listed first, and the files follow by name. both.txt comes
                // from All Users, and Sub, which only the user's menu has, keeps the user's path.
                Assert.Equal(new[] { "Sub", "both.txt", "mine.txt", "shared.txt" }, children.ConvertAll(browse => browse.Name));
                Assert.Equal(Path.Combine(allUsers, menu, "both.txt"), children[1].Path);
                Assert.Equal(Path.Combine(user, menu, "Sub"), children[0].Path);
            }
            finally
            {
                Directory.Delete(Path.Combine(allUsers, menu), true);
                if (!existed)
                {
                    Directory.Delete(created, true);
                }
            }
        }

        [Fact]
        public void MyComputer_ListsTheRootDriveWithItsIcons()
        {
            BrowseObject drive = Profile.Model.EnumerateMyComputer().Find(browse => browse.Path == "/");

            Assert.NotNull(drive);
            Assert.Equal(ProgramType.Folder, drive.ProgramType);
            // The root drive carries a 16-pixel small icon and a 32-pixel large icon.
            Assert.Equal(16, drive.SmallIcon.Width);
            Assert.Equal(32, drive.LargeIcon.Width);
            Assert.Contains(drive.Enumerate(), browse => browse.Name == "tmp");
        }

        [Fact]
        public void IsRunning_WhileAScriptOfThatNameRuns_AndNotOnceItEnded()
        {
            string script = Profile.Script(Profile.Folder("isrunning"), "isrunning.sh");
            TaskProgram program = new TaskProgram("isrunning", script);
            Process process = Profile.Start(script, string.Empty);
            Profile.WaitForPid(script);

            Assert.True(program.IsRunning);
            process.Kill();
            // Waiting for the exit reaps the script, so it is gone and not a zombie when IsRunning
            // is checked again.
            process.WaitForExit();
            Assert.False(program.IsRunning);
        }

        [Fact]
        public void ADocument_ComparesAsTheProgramThatItsTypeOpensWith()
        {
            // A fresh extension and program ID keep this test apart from registry keys left by
            // earlier runs; Profile points Mono's registry into the temporary folder.
            string extension = ".doc" + Guid.NewGuid().ToString("N");
            string progID = "Editor" + Guid.NewGuid().ToString("N");
            string document = Path.Combine(Profile.Folder("document"), "notes" + extension);
            using (RegistryKey openWith = Registry.ClassesRoot.CreateSubKey(extension + "\\OpenWithProgIDs"))
            {
                // The default value comes first; the program ID is the value under it
                openWith.SetValue(string.Empty, "default");
                openWith.SetValue(progID, string.Empty);
            }
            using (RegistryKey command = Registry.ClassesRoot.CreateSubKey(progID + "\\Shell\\Open\\Command"))
            {
                command.SetValue(string.Empty, "\"/opt/Editor/Edit.exe\" \"%1\"");
            }

            // The compare name is the lowercased file name of the program in the open command,
            // "Edit.exe" becoming "edit.exe", not the document's own name.
            Assert.Equal("edit.exe", new TaskProgram("notes", document).CompareName);
        }
    }
}
