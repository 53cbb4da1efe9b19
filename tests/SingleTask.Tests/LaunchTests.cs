/*
 * Checks how a task launch treats the programs of its session, and how SystemProfile builds start
 * and stop lists. The launch test starts b.sh, c.sh and d.sh in a new session, then replaces that
 * script with the task shortcut's command line. It expects a.sh to be started, b.sh stopped, c.sh
 * kept because the ignore task lists it, and the running d.sh kept rather than started again. The
 * other tests call SystemProfile directly on loaded tasks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using SingleTask.Classes;
using Xunit;

namespace SingleTask.Tests
{
    /// <summary>
    /// Launching a task. The launch itself runs only in SingleTask.exe, started in a session of
    /// its own (setsid), never in the test process: it stops every other program of its session.
    /// </summary>
    public class LaunchTests
    {
        [Fact]
        public void Launch_FromTheTasksShortcut_StopsTheSessionsPrograms_KeepsTheIgnoredAndRunningOnes_AndStartsTheRest()
        {
            string folder = Profile.Folder("launch");
            string a = Profile.Script(folder, "a.sh");
            string b = Profile.Script(folder, "b.sh");
            string c = Profile.Script(folder, "c.sh");
            string d = Profile.Script(folder, "d.sh");
            Task task = new Task();
            task.Name = "Work " + Guid.NewGuid().ToString("N");
            task.TaskPrograms.Add(new TaskProgram("a.sh", a));
            task.TaskPrograms.Add(new TaskProgram("d.sh", d));
            task.Save();
            // The shortcut's Path and Arguments are what the session script runs under mono, so
            // the launch goes through the task's real command line.
            ShellShortcut link = new ShellShortcut(Path.Combine(Profile.LinkFolders[0], task.LinkFileName));
            // c.sh is not in the task, so it survives only because the ignore task lists it.
            Profile.WriteTask(SingleTaskModel.IGNORE_TASK, "Ignore", c);
            string log = Path.Combine(folder, "launch.log");
            // The new session holds b.sh, c.sh and d.sh, then runs the shortcut's command line in
            // the place of this script
            string session = Profile.Script(folder, "session.sh", "\"" + b + "\" &\n\"" + c + "\" &\n\"" + d + "\" &\n" +
                "echo $! > \"" + d + ".first\"\n" +
                "until [ -f \"" + b + ".pid\" ] && [ -f \"" + c + ".pid\" ] && [ -f \"" + d + ".pid\" ]; do sleep 0.1; done\n" +
                "exec mono \"" + link.Path + "\" " + link.Arguments + " > \"" + log + "\" 2>&1\n");

            // setsid -w waits for the session; because of exec, its exit code is the launcher's,
            // and the wait is capped at 120000 ms (two minutes).
            Process launch = Profile.Start("setsid", "-w \"" + session + "\"");
            Assert.True(launch.WaitForExit(120000));
            // a.sh has a PID only if the launch started it; b, c and d got theirs before the
            // launch.
            int[] pids = { Profile.WaitForPid(a), Profile.WaitForPid(b), Profile.WaitForPid(c), Profile.WaitForPid(d) };
            try
            {
                string output = File.ReadAllText(log);
                // The launcher's log is the assertion message, so a failure shows its output.
                Assert.True(launch.ExitCode == 0, output);
                Assert.True(Profile.IsAlive(pids[0]), output);
                Assert.False(Profile.IsAlive(pids[1]), output);
                Assert.True(Profile.IsAlive(pids[2]), output);
                Assert.True(Profile.IsAlive(pids[3]), output);
                // d.sh's PID must still be the one recorded before launch, showing that it was
                // kept and not restarted.
                Assert.Equal(File.ReadAllText(d + ".first").Trim(), pids[3].ToString());
            }
            finally
            {
                // Runs even when an assertion fails, so no script outlives the test.
                foreach (int pid in pids)
                {
                    Profile.Kill(pid);
                }
            }
        }

        [Fact]
        public void StartList_IsACopy_SoTheTasksOwnProgramsStay()
        {
            Task task = new Task(Load(Profile.WriteTask("programs.tsk", "Programs", "/usr/bin/x.sh", "/usr/bin/y.sh")));

            List<ITaskProgram> startList = Profile.Model.SystemProfileInstance.GetStartListByThreshold(task.ServiceStopSetting, task.TaskPrograms);
            // Removing an entry from the returned list must leave the task's own two programs in
            // place.
            startList.RemoveAt(0);

            Assert.Equal(2, task.TaskPrograms.Count);
        }

        [Fact]
        public void AService_LoadsAsTheProfilesOwn_IsWrittenBackAsAService_AndIsNotStopped()
        {
            string file = Profile.WriteTask("service.tsk", "Printing");
            // Adds a Service program to the task file before it is loaded.
            File.WriteAllText(file, File.ReadAllText(file).Replace("</task>",
                "<taskprogram><name>Spooler</name><programtype>Service</programtype></taskprogram></task>"));
            SystemProfile profile = Profile.Model.SystemProfileInstance;

            Task task = new Task(Load(file));

            // Assert.Same requires loading to reuse the profile's instance for that service name.
            Assert.Same(profile.CreateTaskService("Spooler"), task.TaskPrograms[0]);
            StringWriter text = new StringWriter();
            XmlTextWriter writer = new XmlTextWriter(text);
            task.TaskPrograms[0].ToXML(writer);
            writer.Flush();
            XmlDocument written = new XmlDocument();
            written.LoadXml(text.ToString());
            // The program is written out and read back, so the test checks that its Service type
            // survives the round trip.
            Assert.Equal(ProgramType.Service, new TaskProgram(written.DocumentElement).Type);
            List<ITaskProgram> stopList = profile.GetStopListByThreshold(task.ServiceStopSetting, task.TaskPrograms);
            Assert.DoesNotContain(task.TaskPrograms[0], stopList);
            // WSearch is still on the stop list, so the list isn't empty; only the task's own
            // service is left out.
            Assert.Contains(profile.CreateTaskService("WSearch"), stopList);
        }

        private static XmlDocument Load(string file)
        {
            XmlDocument document = new XmlDocument();
            document.Load(file);
            return document;
        }
    }
}
