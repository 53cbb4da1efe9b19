using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using System.Xml.XPath;
using log4net;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI;
using System.Web;
using System.Drawing;

namespace SingleTask
{
    public class TaskProgram : ITaskProgram
    {
        const string TASK_XPATH = "taskprogram";
        const string NAME_XPATH = "name";
        const string PATH_XPATH = "path";
        const string VERB_XPATH = "verb";
        const string ARGUMENTS_XPATH = "arguments";
        const string WORKING_DIR_XPATH = "workingdir";
        const string PROGRAMTYPE_XPATH = "programtype";
        private string m_Name;
        private string m_Verb;
        private ProgramType m_ProgramType;
        private string m_Path = string.Empty;
        private string m_Arguments = string.Empty;
        private string m_workingDir = string.Empty;
        private Image m_Icon = null;
        /// <summary>
        /// Name to use for compare, this is the full name of 
        /// the executable ex, iloopservice.exe
        /// </summary>
        private string m_CompareName = null;

        private int PID = 0;


        #region ITaskProgram Members

        public string Name
        {
            get
            {
                return m_Name;
            }
            set
            {
                m_Name = value;
            }
        }

        public string Path
        {
            get
            {
                // Quotes are stripped here too because the XML constructor stores the path text
                // without trimming.
                return m_Path.TrimStart('\"').TrimEnd('\"');
            }
            set
            {
                m_Path = value.TrimStart('\"').TrimEnd('\"');
                // CompareName is rebuilt on every assignment, including each partial assignment
                // made while ParseCommandLine grows the path token by token, and each rebuild may
                // read the registry.
                m_CompareName = BuildExeFileName();
            }
        }

        public void Stop(Task.PromptForKill killPrompt)
        {
            Program.Log.Debug("Stopping task program " + Name );
            try
            {
                // Uses the PID captured by the Process constructor; a missing process throws here
                // and ends in the catch below.
                Process proc = Process.GetProcessById( PID );
                Program.Log.Debug("Found program " + Name + " PID " + proc.Id );
                if (proc.MainWindowHandle != IntPtr.Zero)
                {
                    Program.Log.Debug("Found program main window" + Name + " PID " + proc.Id + " Title " + proc.MainWindowTitle);

                    int loops = 0;
                    bool forceKill = false;
                    while (!proc.HasExited && !forceKill )
                    {
                        loops++;

                        Program.Log.Debug("Looping to see if window is closed for " + Name + " PID " + proc.Id );
                        // A minimized window is restored first so that it can be brought to the
                        // foreground and receive the close request.
                        if( Win32.IsIconic( proc.MainWindowHandle ))
                        {
                            Program.Log.Debug("Restoring window " + Name + " PID " + proc.Id );
                            Win32.ShowWindowAsync( proc.MainWindowHandle, 
                                Win32.ShowWindowCmds.SW_RESTORE );
                        }

                        Program.Log.Debug("Setting window to foreground and asking for close " +
                            Name + " PID " + proc.Id );
                        bool success = Win32.SetForegroundWindow(proc.MainWindowHandle);
                        if( success )
                        {
                            // Only requests a close; the program may show its own prompt, which is
                            // why the loop retries before anything is killed.
                            proc.CloseMainWindow();
                            Program.Log.Debug("Checking if process has exited " + Name +
                                " PID " + proc.Id );
                            if (!proc.HasExited)
                            {
                                Program.Log.Debug("Process is still open, sleeping for two seconds and trying again " + Name + 
                                    " PID " + proc.Id );
                                System.Threading.Thread.Sleep(2000);
                            }

                            // The kill prompt is offered from the fourth pass onward, after
                            // roughly three rounds of close request plus the two second wait.
                            if (loops > 3 && killPrompt != null)
                            {
                                bool result = killPrompt( Name, proc.MainWindowHandle );
                                // Declining the prompt leaves the process running and ends Stop.
                                if( !result )
                                {
                                    //user doesn't want to kill it, stop looping
                                    break;
                                }


                                if (!proc.HasExited)
                                {
                                    //kill after several tries
                                    proc.Kill();
                                    forceKill = true;
                                }
                            }
                        }
                        else
                        {
                            //couldn't activate the window, just kill
                            proc.Kill();
                            forceKill = true;
                        }
                    }
                }
                else
                {
                    Program.Log.Debug("No program window, killing program " +
                                Name + " PID " + proc.Id  );
                    proc.Kill();
                    
                }
            }
            catch (Exception ex)
            {
                Program.Log.Error("Error stopping program " + Name, ex);
              
            }
        }

        public string WorkingDir
        {
            get
            {
                return m_workingDir;
            }

            set
            {
                m_workingDir = value;
            }
        }

        public string Arguments
        {
            get
            {
                return m_Arguments;
            }
            set
            {
                m_Arguments = value;
            }
        }

        public string Verb
        {
            get
            {
                return m_Verb;
            }
            set
            {
                m_Verb = value;
            }
        }

        public ProgramType Type
        {
            get
            {
                return m_ProgramType;
            }
            set
            {
                m_ProgramType = value;
            }
        }

        public TaskProgram( string name )
        {
            m_Name = name;
        }

        public TaskProgram( string name, string path )
        {
            m_Name = name;
          
            ParseCommandLine(path);
          
        }

        public TaskProgram( Process proc )
        {
            Name = proc.ProcessName;

            string cmdLine = Win32.GetProcessCmdLine( proc.Id );
            // Stop acts on this PID rather than searching again by name.
            PID = proc.Id; //keep track of PID in case we have to kill the process, it may not have been an exact match

            // GetProcessCmdLine can return null, in which case the path comes from the main module
            // and the arguments stay empty.
            if (cmdLine != null)
            {
                ParseCommandLine(cmdLine);
            }
            else
            {
                //fallback if we don't get the full command line
                Path = proc.MainModule.FileName;
                Arguments = string.Empty;
            }
        }

        public TaskProgram(XmlNode parent)
        {
            // The name element is required; every other element is optional and leaves the field
            // at its default.
            XmlNode node = parent.SelectSingleNode(NAME_XPATH);
            m_Name = node.InnerText;

            XmlNode pathNode = parent.SelectSingleNode( PATH_XPATH );
            if( pathNode != null )
            {
                m_Path = pathNode.InnerText;
            }

            XmlNode argsNode = parent.SelectSingleNode(ARGUMENTS_XPATH);
            if( argsNode != null )
            {
                m_Arguments = argsNode.InnerText;
               
            }

            XmlNode verbNode = parent.SelectSingleNode(VERB_XPATH );
            if( verbNode != null )
            {
                m_Verb = verbNode.InnerText;
            }

            XmlNode typeNode = parent.SelectSingleNode( PROGRAMTYPE_XPATH);
            if( typeNode != null )
            {
                // Enum.Parse is case-sensitive and throws on text that does not name a ProgramType
                // value.
                m_ProgramType = (ProgramType)Enum.Parse(  ProgramType.Service.GetType(), typeNode.InnerText );
            }
            XmlNode workingDirNode = parent.SelectSingleNode(WORKING_DIR_XPATH);
            if (workingDirNode != null)
            {
                m_workingDir = workingDirNode.InnerText;
            }
        }


        /// <summary>
        /// Write XML to stream user is responsible for writing the parent
        /// </summary>
        /// <param name="writer"></param>
        public void ToXML(XmlTextWriter writer)
        {
            writer.WriteStartElement(TASK_XPATH);

            writer.WriteElementString(NAME_XPATH, Name);
            writer.WriteElementString(PATH_XPATH, Path);
            // A null Verb is written as an empty element and is read back as an empty string.
            writer.WriteElementString(VERB_XPATH, Verb);
            writer.WriteElementString(ARGUMENTS_XPATH, Arguments);
            writer.WriteElementString(PROGRAMTYPE_XPATH, Type.ToString());

            writer.WriteElementString(WORKING_DIR_XPATH, WorkingDir);

            writer.WriteEndElement();
        }

        /// <summary>
        /// Don't save icons into task file, we can get it from 
        /// the shortcut/executable path that is saved
        /// </summary>
        public Image Icon
        {
            get
            {
                return m_Icon;
            }
            set
            {
                m_Icon = value;
            }
        }

        public void Start(bool isHighPriority)
        {
            try
            {
                Program.Log.Debug("Starting program " + Name + " Path " + Path + " Args" + Arguments );

                ProcessStartInfo startInfo = new ProcessStartInfo(m_Path, Arguments );
                // Shell execute lets documents and .lnk files open through their associated
                // program, the same way the registry lookup resolves them for comparison.
                startInfo.UseShellExecute = true;
                startInfo.WorkingDirectory = WorkingDir;
                Process proc = new Process();
                proc.StartInfo = startInfo;
                proc.Start();

                // Priority is set after the start; if the shell hands the file to an already
                // running program, no new process is attached and setting the priority throws into
                // the catch.
                if (isHighPriority)
                {
                    proc.PriorityClass = ProcessPriorityClass.High;
                }
            }
            catch (Exception ex)
            {
                Program.Log.Error("Error starting program " + Name, ex);
            }
        }

        public List<Error> ErrorList
        {
            get
            {
                throw new Exception("The method or operation is not implemented.");
            }
            set
            {
                throw new Exception("The method or operation is not implemented.");
            }
        }

        /// <summary>
        /// Check if this program is running looks for same name on same session
        /// process
        /// </summary>
        public bool IsRunning
        {
            get
            {
                Process currentProc = Process.GetCurrentProcess();
                // Only processes in the caller's session are checked, so other users' instances
                // never count.
                IList<int> procList = Win32.EnumerateUserProcesses( currentProc.SessionId );
                currentProc.Dispose();
                foreach( int pid in procList )
                {
                    try
                    {
                        Process proc = Process.GetProcessById(pid);
                        TaskProgram tp = new TaskProgram(proc);
                        proc.Dispose();
                        // The overloaded == ends in Equals, so this matches by executable file
                        // name, not by PID or full path.
                        if (tp == this)
                        {
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A process that exits or denies access while being inspected is logged
                        // and skipped, and the scan goes on.
                        Program.Log.Error("Error checking if program is running " + Name, ex);
                    }
                }

                return false;
            }
        }

        public string CompareName
        {
            get
            {
                // Built lazily because the XML and name-only constructors write m_Path directly
                // and never pass through the Path setter.
                if (m_CompareName == null)
                {
                    m_CompareName = BuildExeFileName();
                }
                return m_CompareName;
            }
        }
        #endregion


        #region Static Member Functions

        public static string GetPath( string path )
        {
            string result = path;
            // Detects shortcuts by ".lnk" appearing anywhere in the lower-cased path;
            // GetWorkingDir and GetCommandLine use the same test, and for a shortcut all three
            // return the shortcut's own values instead of the ones passed in.
            if (path.ToLower().Contains(".lnk"))
            {
                ShellShortcut sc = new ShellShortcut(path);
              
                result = sc.Path;
            }

            return result;
        }

        public static string GetWorkingDir( string path, string workingDir )
        {
            string result = workingDir;
            if( path.ToLower().Contains(".lnk"))
            {
                ShellShortcut sc = new ShellShortcut( path );
                result = sc.WorkingDirectory;
            }

            return result;
        }

        public static string GetCommandLine(string path, string commandLine)
        {
            string result = commandLine;
            if (path.ToLower().Contains(".lnk"))
            {
                ShellShortcut sc = new ShellShortcut(path);
                result = sc.Arguments;
            }
            return result;
        }
        #endregion

        #region Object Overrides
        /// <summary>
        /// Equals override just match up the path
        /// path is guaranteed to be unique because
        /// it's on the file system
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            bool match = false;
            TaskProgram rhs = obj as TaskProgram;
            if (rhs != null)
            {
                // Equality rests only on CompareName, the lower-cased file name, so two programs
                // with the same executable name in different folders are equal, and any two whose
                // name could not be resolved (empty string) are equal as well.
                if (rhs.CompareName == this.CompareName )
                {
                    match = true;
                }
            }
            return match;
        }

        public static bool operator ==(TaskProgram a, TaskProgram b)
        {
            // If both are null, or both are same instance, return true.
            if (System.Object.ReferenceEquals(a, b))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            // Return true if the fields match:
            return a.Equals(b);
        }


        public static bool operator !=(TaskProgram a, TaskProgram b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return CompareName;
        }
        /// <summary>
        /// Hashes the same CompareName that Equals uses, so equal programs always share a hash
        /// code.
        /// </summary>
        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }
        #endregion

        #region Private Member Functions
        /// <summary>
        /// Take a command line and parse the application path from its arguments
        /// this parses veriables with the format of one or more of "path" followed by one
        /// or more parts of the "args", i.e. :
        ///      "C:\Program Files\jEdit\jedit.bat" "e:\My Documents\Program\jiLoopServer\jiLoopServer\Task.cs"
        /// or  no quotes at all
        /// 
        ///  so, how does this work :
        ///   before the first '.' we are in "Path,": "C:\Program Files\jEdit\jedit.bat"
        ///   the term that has the '.' is the last term in the path then we switch to the next state : "args" which 
        ///   is simply everything that follows.
        ///   path may be in quotes, if so we strip them off before reporting.
        /// </summary>
        /// <param name="pathWithArguments"></param>
        public void ParseCommandLine(String pathWithArguments)
        {
            // first, preserve a group if there is one by looking for the ""

            MatchCollection mc = Regex.Matches(pathWithArguments, "(\".*?\"|\\S+)");

            // stop on the first "." and put the rest in args.
            bool stopPathEval = false;

            // if the path can have quotes
            bool canHaveQuotes = true;
            foreach (Match m in mc)
            {
                // we are in args state, append
                if (stopPathEval == true)
                {
                    Arguments += " " + m.Value ;
                }
                else if (m.ToString().Contains("\"") && canHaveQuotes != false)
                {
                    // we are in the Path state
                    Path = m.Value;
                    stopPathEval = true;
                    canHaveQuotes = false;
                }
                else
                {
                    // Unquoted paths are rebuilt token by token, and the first token that contains
                    // a dot ends the path. "C:\Program Files\app.exe -x" gives the path
                    // "C:\Program Files\app.exe" and the arguments " -x".
                    Path = Path + " " + m.ToString();
                    // reach the .
                    if (m.ToString().Contains("."))
                    {
                        // stop when you got a . and go to the next state
                        stopPathEval = true;
                    }
                    else // the path cannot contain quotes because no "."  has been found, allow those
                    {
                        canHaveQuotes = true;
                    }
                    Path = Path.TrimStart();  // remove space at the beginning

                }
            }

            // for safety... path has been empty, we have to fill it with the command line otherwise
            // we stop at first space which is not what we want to have as path
            if (Path == string.Empty)
            {
                Path = pathWithArguments;
            }

        }

        /// <summary>
        /// Build a name for comparison, if this is an executable 
        /// we'll use the filename with extension, if it's not
        /// use reg look up to find it
        /// </summary>
        /// <returns></returns>
        private string BuildExeFileName()
        {
            string pathExt = Environment.GetEnvironmentVariable("PATHEXT");
            List<string> exeList = new List<string>(
                pathExt.ToLower().Split(';'));

            string result = string.Empty;

            if (Path.Length > 0)
            {
                int index = Path.LastIndexOf('.');
                string ext = index >= 0 ? Path.Substring(index, Path.Length - index) : string.Empty;

                // PATHEXT entries are lower-cased and carry their leading dot, so ext must too:
                // "C:\Tools\App.EXE" gives ".exe", and the result is "app.exe".
                if (exeList.Contains(ext.ToLower()))
                {
                    result = System.IO.Path.GetFileName( Path );
                }
                else if (Path.TrimStart('\"').TrimEnd('\"').EndsWith(".lnk"))
                {
                    ShellShortcut sc = new ShellShortcut(Path);
                    result = System.IO.Path.GetFileName(sc.Path);

                }
                // A name without an extension has no file type to look up; Mono's registry
                // throws on the key "\OpenWithProgIDs" where Windows finds none.
                else if (ext.Length > 0)
                {
                    // Not an executable or shortcut: HKCR\<ext>\OpenWithProgIDs gives a program
                    // ID, and that ID's Shell\Open\Command gives the command line of the program
                    // that opens the file.
                    string openWithPath = ext + "\\OpenWithProgIDs";
                    string progID = string.Empty;
                    RegistryKey openWithKeys = Registry.ClassesRoot.OpenSubKey(openWithPath, false);
                    string fullExecPath = string.Empty;
                    if (openWithKeys != null)
                    {
                        //get the first programID out of the collection
                        foreach (string id in openWithKeys.GetValueNames())
                        {
                            // avoid the default one that exist, the real ID is underneath
                            if (id != string.Empty)
                            {
                                progID = id;
                                break;
                            }

                        }

                        RegistryKey keyClasses = Registry.ClassesRoot.OpenSubKey(progID, false);
                        if (keyClasses != null)
                        {
                            // The backslash after the root goes too: Windows skips it under
                            // HKEY_CLASSES_ROOT, Mono's registry throws on it.
                            string execPath = keyClasses.Name.Replace("HKEY_CLASSES_ROOT\\", "")
                                + "\\Shell\\Open\\Command";

                            RegistryKey openKey = Registry.ClassesRoot.OpenSubKey(execPath, false);
                            // When both reads succeed, the default value of the opened command key
                            // wins because it is assigned last.
                            object keyOpen = Registry.ClassesRoot.GetValue(execPath);
                            if (keyOpen != null)
                            {
                                fullExecPath = keyOpen.ToString();
                            }
                            if (openKey != null)
                            {
                                fullExecPath = openKey.GetValue("").ToString();
                                openKey.Close();
                            }
                            keyClasses.Close();
                        }

                        if (fullExecPath.Length > 0)
                        {
                            // Splits on whitespace that sits outside quotes; only the first piece,
                            // the executable, is kept. For "\"C:\Program Files\Ed\ed.exe\" \"%1\""
                            // the result is ed.exe.
                            string[] pieces = Regex.Split(fullExecPath, "\\s(?=([^\"]*\"[^\"]*\"[^\"]*)*$|[^\"]*$)");
                            string cmd = string.Empty;

                            foreach (string s in pieces)
                            {
                                if (s == pieces[0])
                                {
                                    cmd = s;
                                    break;
                                }
                            }

                            // Command values may hold variables such as %ProgramFiles%, which are
                            // expanded before the file name is taken.
                            cmd = Environment.ExpandEnvironmentVariables( cmd );
                            cmd = cmd.TrimStart('\"').TrimEnd('\"');

                            result = System.IO.Path.GetFileName( cmd );
                        }
                        openWithKeys.Close();
                    }

                }
            }

            // Lower-cased so that names compare without regard to case.
            return result.ToLower();
        }
        #endregion
    }
}
