using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace SingleTask
{
    /// <summary>
    /// Calls to the operating system: windows, the session's processes, icons and the Start Menu
    /// folders. Where Linux has no Windows call, the same facts come from /proc.
    /// </summary>
    public static class Win32
    {
        public enum ShowWindowCmds
        {
            SW_RESTORE = 9
        }

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, ShowWindowCmds nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);

        /// <summary>
        /// Ids of the processes in the caller's session. Mono gives every process session 0, so
        /// where /proc exists the session is the Unix session of the current process.
        /// </summary>
        public static List<int> EnumerateUserProcesses(int sessionId)
        {
            List<int> processIds = new List<int>();
            Process current = Process.GetCurrentProcess();
            int unixSession = GetUnixSession(current.Id);
            current.Dispose();
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    if (unixSession >= 0 ? GetUnixSession(process.Id) == unixSession : process.SessionId == sessionId)
                    {
                        processIds.Add(process.Id);
                    }
                }
                catch (Exception ex)
                {
                    // The process ended while it was looked at
                    Program.Log.Debug("Skipping process " + process.Id + ": " + ex.Message);
                }
                finally
                {
                    process.Dispose();
                }
            }
            return processIds;
        }

        /// <summary>
        /// Field 6 of /proc/pid/stat, counted after the ')' that ends the name; -1 without /proc
        /// </summary>
        private static int GetUnixSession(int pid)
        {
            string statFile = "/proc/" + pid + "/stat";
            if (!File.Exists(statFile))
            {
                return -1;
            }
            string stat = File.ReadAllText(statFile);
            // After the name: state, parent, process group, session
            string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            return int.Parse(fields[3]);
        }

        /// <summary>
        /// The command line of a process, each argument that holds a space in quotes; null
        /// where it can't be had
        /// </summary>
        public static string GetProcessCmdLine(int pid)
        {
            string cmdLineFile = "/proc/" + pid + "/cmdline";
            if (File.Exists(cmdLineFile))
            {
                StringBuilder cmdLine = new StringBuilder();
                foreach (string argument in File.ReadAllText(cmdLineFile).TrimEnd('\0').Split('\0'))
                {
                    cmdLine.Append(cmdLine.Length > 0 ? " " : string.Empty);
                    cmdLine.Append(argument.Contains(" ") ? "\"" + argument + "\"" : argument);
                }
                return cmdLine.Length > 0 ? cmdLine.ToString() : null;
            }
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + pid))
                {
                    foreach (ManagementObject process in searcher.Get())
                    {
                        return (string)process["CommandLine"];
                    }
                }
            }
            catch (Exception ex)
            {
                Program.Log.Debug("No command line for PID " + pid + ": " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// The working folder of a process where /proc tells it, else an empty string
        /// </summary>
        public static string GetProcessWorkingDir(int pid)
        {
            string cwdLink = "/proc/" + pid + "/cwd";
            if (Directory.Exists("/proc/" + pid))
            {
                byte[] buffer = new byte[4096];
                int length = readlink(cwdLink, buffer, buffer.Length);
                if (length > 0)
                {
                    return Encoding.UTF8.GetString(buffer, 0, length);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The user's Start Menu; Mono has none, so it is where Windows keeps it
        /// </summary>
        public static string GetUsersStartMenuPath()
        {
            return GetFolderPath(Environment.SpecialFolder.StartMenu, Environment.SpecialFolder.ApplicationData);
        }

        /// <summary>
        /// The Start Menu of all users; Mono has none, so it is where Windows keeps it
        /// </summary>
        public static string GetAllUsersStartMenuPath()
        {
            return GetFolderPath(Environment.SpecialFolder.CommonStartMenu, Environment.SpecialFolder.CommonApplicationData);
        }

        private static string GetFolderPath(Environment.SpecialFolder startMenu, Environment.SpecialFolder profile)
        {
            string path = Environment.GetFolderPath(startMenu);
            if (path.Length == 0)
            {
                path = System.IO.Path.Combine(Environment.GetFolderPath(profile), "Microsoft", "Windows", "Start Menu");
            }
            return path;
        }

        public static Icon GetLargeIcon(string path)
        {
            return GetIcon(path, 32);
        }

        public static Icon GetSmallIcon(string path)
        {
            return GetIcon(path, 16);
        }

        /// <summary>
        /// The icon associated with a file; a folder or drive has none, and gets a stock icon
        /// </summary>
        private static Icon GetIcon(string path, int size)
        {
            Icon icon;
            try
            {
                icon = Icon.ExtractAssociatedIcon(path);
            }
            catch (Exception ex)
            {
                Program.Log.Debug("No associated icon for " + path + ": " + ex.Message);
                icon = SystemIcons.WinLogo;
            }
            if (icon.Width == size)
            {
                return icon;
            }
            return Icon.FromHandle(new Bitmap(icon.ToBitmap(), size, size).GetHicon());
        }

        public static Bitmap GetWindowSmallIconAsBitmap(IntPtr hwnd, int pid)
        {
            return GetProcessIconAsBitmap(pid, 16);
        }

        public static Bitmap GetWindowLargeIconAsBitmap(IntPtr hwnd, int pid)
        {
            return GetProcessIconAsBitmap(pid, 32);
        }

        /// <summary>
        /// The icon of the process's program file; null where the file can't be had
        /// </summary>
        private static Bitmap GetProcessIconAsBitmap(int pid, int size)
        {
            try
            {
                return GetIcon(Process.GetProcessById(pid).MainModule.FileName, size).ToBitmap();
            }
            catch (Exception ex)
            {
                Program.Log.Debug("No program icon for PID " + pid + ": " + ex.Message);
                return null;
            }
        }
    }
}
