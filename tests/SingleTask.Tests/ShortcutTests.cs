/*
 * Tests the task links that Task.Save and RemoveTask keep in sync with a task, and the reading of
 * .lnk files by ShellShortcut and BrowseObject. Each test works in the temporary profile that
 * Profile sets up, and gives its task a fresh GUID name so that links left by other tests never
 * match.
 */
using System;
using System.IO;
using System.Text;
using SingleTask.Classes;
using Xunit;

namespace SingleTask.Tests
{
    /// <summary>
    /// A task's links in the Desktop, Start Menu and Quick Launch folders, and picked links
    /// </summary>
    public class ShortcutTests
    {
        /// <summary>
        /// Save also writes a pin under Quick Launch's "User Pinned\StartMenu" folder, with the
        /// same file name as the link; the tests check it beside the three link folders.
        /// </summary>
        private static string PinPath(string linkName)
        {
            return Path.Combine(SingleTaskModel.QuickLaunchPath, "User Pinned", "StartMenu", linkName);
        }

        [Fact]
        public void Save_PutsALinkToTheTaskInEachFolder_AndARenameReplacesThem()
        {
            Task task = Profile.Model.AddTask();
            task.Name = "Shortcut " + Guid.NewGuid().ToString("N");
            task.Save();
            // Kept before the rename, because the later checks need the old link name to show that
            // those files are gone.
            string oldLink = task.LinkFileName;

            foreach (string folder in Profile.LinkFolders)
            {
                ShellShortcut link = new ShellShortcut(Path.Combine(folder, oldLink));
                // Each link starts the running executable and passes it the task file, quoted so
                // that a path with spaces stays one argument.
                Assert.Equal(Task.CurrentExePath, link.Path);
                Assert.Equal("\"" + task.FileName + "\"", link.Arguments);
            }
            Assert.True(File.Exists(PinPath(oldLink)));

            // The rename and the cleared Desktop flag are saved together, so one Save must remove
            // all the old links and write new ones only where the task's flags ask for them.
            task.Name = "Renamed " + Guid.NewGuid().ToString("N");
            task.Desktop = false;
            task.Save();

            foreach (string folder in Profile.LinkFolders)
            {
                Assert.False(File.Exists(Path.Combine(folder, oldLink)));
            }
            Assert.False(File.Exists(PinPath(oldLink)));
            Assert.False(File.Exists(Path.Combine(SingleTaskModel.DesktopPath, task.LinkFileName)));
            Assert.True(File.Exists(Path.Combine(SingleTaskModel.StartMenuPath, task.LinkFileName)));
            Assert.True(File.Exists(Path.Combine(SingleTaskModel.QuickLaunchPath, task.LinkFileName)));
            Assert.True(File.Exists(PinPath(task.LinkFileName)));
        }

        [Fact]
        public void Save_ThrowsWhenTheTaskFileCannotBeWritten()
        {
            string missing = Path.Combine(Profile.Root, "missing", "missing.tsk");
            // A bare Task, not one from the model, so the failing Save touches no task of the
            // shared model.
            Task task = new Task();
            task.FileName = missing;

            // Save reports the error and does not create the missing folder.
            Assert.Throws<DirectoryNotFoundException>(() => task.Save());
        }

        [Fact]
        public void RemoveTask_DeletesItsLinksItsPinAndItsFile()
        {
            Task task = Profile.Model.AddTask();
            task.Name = "Removed " + Guid.NewGuid().ToString("N");
            task.Save();
            // Checked first, so the checks after RemoveTask show files being deleted, not files
            // that were never written.
            Assert.True(File.Exists(PinPath(task.LinkFileName)));

            Profile.Model.RemoveTask(task);

            foreach (string folder in Profile.LinkFolders)
            {
                Assert.False(File.Exists(Path.Combine(folder, task.LinkFileName)));
            }
            Assert.False(File.Exists(PinPath(task.LinkFileName)));
            Assert.False(File.Exists(task.FileName));
            Assert.DoesNotContain(task, Profile.Model.TaskList);
        }

        [Fact]
        public void APickedLink_BecomesAProgramWithItsTargetFolderAndArguments()
        {
            string folder = Profile.Folder("picked");
            string target = Profile.Script(folder, "target.sh");
            ShellShortcut link = new ShellShortcut(Path.Combine(folder, "Target.lnk"));
            link.Path = target;
            link.WorkingDirectory = folder;
            link.Arguments = "--open \"a file.txt\"";
            link.Save();

            // The program comes from the link's target, so its compare name is "target.sh" and not
            // the link's own name "Target".
            TaskProgram program = new BrowseObject(new FileInfo(Path.Combine(folder, "Target.lnk"))).CreateProgram();

            Assert.Equal(target, program.Path);
            Assert.Equal(folder, program.WorkingDir);
            Assert.Equal("--open \"a file.txt\"", program.Arguments);
            Assert.Equal("target.sh", program.CompareName);
        }

        [Fact]
        public void ALinkAsWindowsWritesIt_ReadsPastItsIdListAndUnusedStrings()
        {
            // Header with an ID list, LinkInfo without Unicode paths (header size 0x1C) whose path
            // is split into a base and a suffix, then a name, a relative path and the arguments
            string file = Path.Combine(Profile.Folder("windows"), "Windows.lnk");
            // Both offsets and the total size come from the parts written below: a 0x1C-byte
            // header and a 0x11-byte block, then the base path and the suffix. So the base path
            // starts at 0x1C + 0x11, and the suffix starts right after it.
            MemoryStream bytes = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(bytes);
            writer.Write(0x4C);
            writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            writer.Write(0x01 | 0x02 | 0x04 | 0x08 | 0x20 | 0x80);
            writer.Write(new byte[52]);
            writer.Write((ushort)6);
            writer.Write(new byte[] { 4, 0, 0x1F, 0x50, 0, 0 });
            byte[] basePath = Encoding.Default.GetBytes("C:\\Program Files\\\0");
            byte[] suffix = Encoding.Default.GetBytes("Editor\\edit.exe\0");
            writer.Write(0x1C + 0x11 + basePath.Length + suffix.Length);
            writer.Write(0x1C);
            writer.Write(1);
            writer.Write(0x1C);
            writer.Write(0x1C + 0x11);
            writer.Write(0);
            writer.Write(0x1C + 0x11 + basePath.Length);
            writer.Write(new byte[] { 0x11, 0, 0, 0, 3, 0, 0, 0, 0, 0, 0, 0, 0x10, 0, 0, 0, 0 });
            writer.Write(basePath);
            writer.Write(suffix);
            // Each string is a ushort count of characters followed by UTF-16 text; the reader must
            // skip the name and the relative path to reach "/new".
            foreach (string text in new[] { "An editor", "..\\Editor\\edit.exe", "/new" })
            {
                writer.Write((ushort)text.Length);
                writer.Write(Encoding.Unicode.GetBytes(text));
            }
            // A zero block size after the strings ends the file.
            writer.Write(0);
            File.WriteAllBytes(file, bytes.ToArray());

            ShellShortcut link = new ShellShortcut(file);

            // The base "C:\Program Files\" and the suffix "Editor\edit.exe" are joined into one
            // path.
            Assert.Equal("C:\\Program Files\\Editor\\edit.exe", link.Path);
            Assert.Equal("/new", link.Arguments);
            // The file writes no working directory or icon, so both read as empty strings rather
            // than null.
            Assert.Equal(string.Empty, link.WorkingDirectory);
            Assert.Equal(string.Empty, link.IconPath);
        }
    }
}
