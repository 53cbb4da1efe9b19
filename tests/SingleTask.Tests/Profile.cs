using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SingleTask.Classes;
using Xunit;

// The tests share one user profile and the model's singleton, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SingleTask.Tests
{
    /// <summary>
    /// A user profile of the test run's own: Application Data and the Desktop point into a new
    /// temporary folder, where the Start Menu and Quick Launch folders that Windows has are made.
    /// The run starts behind the licence and trial check, as the program does.
    /// </summary>
    static class Profile
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "SingleTask.Tests." + Guid.NewGuid().ToString("N"));
        public static readonly string[] LinkFolders;
        // It waits on a FIFO of its own, with no child processes that come and go while the tests
        // list the session's processes
        const string ScriptLoop = "mkfifo \"$0.fifo\"\necho $$ > \"$0.pid\"\nread line <> \"$0.fifo\"\n";

        static Profile()
        {
            // xunit runs the tests in an application domain of their own, unloaded at the end
            AppDomain.CurrentDomain.DomainUnload += delegate { Directory.Delete(Root, true); };
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(Root, "Desktop"));
            // Mono keeps HKEY_CLASSES_ROOT under /etc/mono/registry, which only root may write
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            LinkFolders = new[] { SingleTaskModel.DesktopPath, SingleTaskModel.StartMenuPath, SingleTaskModel.QuickLaunchPath };
            foreach (string folder in LinkFolders)
            {
                Directory.CreateDirectory(folder);
            }
            Directory.CreateDirectory(SingleTaskModel.BriratiaProfilePath);
            Assert.True(Licensing.CheckAndShowReminder());
        }

        /// <summary>
        /// The model, once the profile is in place
        /// </summary>
        public static SingleTaskModel Model
        {
            get { return SingleTaskModel.Singleton; }
        }

        public static string TaskFolder
        {
            get { return Path.GetFullPath(SingleTaskModel.BriratiaProfilePath); }
        }

        /// <summary>
        /// A new folder of the test's own
        /// </summary>
        public static string Folder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(Root, name + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// An executable shell script; by default it writes its PID to "&lt;script&gt;.pid" and runs
        /// until it is killed
        /// </summary>
        public static string Script(string folder, string name, string body = ScriptLoop)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, "#!/bin/sh\n" + body);
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        /// <summary>
        /// Starts a program as a child of the test, in the test's session
        /// </summary>
        public static Process Start(string file, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(file, arguments);
            startInfo.UseShellExecute = false;
            return Process.Start(startInfo);
        }

        /// <summary>
        /// Waits for a script's PID file and returns the PID
        /// </summary>
        public static int WaitForPid(string script)
        {
            for (int tries = 0; tries < 100 && !File.Exists(script + ".pid"); tries++)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(100);
            return int.Parse(File.ReadAllText(script + ".pid").Trim());
        }

        /// <summary>
        /// True while the process runs: it exists and is not a zombie
        /// </summary>
        public static bool IsAlive(int pid)
        {
            string stat = "/proc/" + pid + "/stat";
            if (!File.Exists(stat))
            {
                return false;
            }
            string text = File.ReadAllText(stat);
            return text[text.LastIndexOf(')') + 2] != 'Z';
        }

        public static void Kill(int pid)
        {
            Process.Start("kill", pid.ToString()).WaitForExit();
        }

        /// <summary>
        /// Writes a task file in the task folder, as Task.Save writes it, with these programs
        /// </summary>
        public static string WriteTask(string fileName, string name, params string[] programPaths)
        {
            string programs = string.Empty;
            foreach (string path in programPaths)
            {
                programs += "<taskprogram><name>" + Path.GetFileName(path) + "</name><path>" + path +
                    "</path><verb /><arguments /><programtype>Program</programtype><workingdir /></taskprogram>";
            }
            string file = Path.Combine(TaskFolder, fileName);
            File.WriteAllText(file, "<task><taskname>" + name + "</taskname><taskicon /><startmenu>False</startmenu>" +
                "<desktop>False</desktop><quicklaunch>False</quicklaunch><isremoveable>True</isremoveable>" +
                "<iswriteable>False</iswriteable><showinfopanel>False</showinfopanel>" +
                "<servicethreshold>Moderate</servicethreshold><priority>False</priority>" + programs + "</task>");
            return file;
        }
    }
}
