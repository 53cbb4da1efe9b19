/*
 * Defines a task: a named set of programs and services, plus shortcut and priority settings,
 * stored as an XML file. Launching a task stops what does not belong to it and then starts what
 * does. LoadTask fills the fields from a task document. Save writes them back through ToXML and
 * then refreshes the Desktop, Start Menu and Quick Launch shortcuts, which run this executable
 * with the task file as argument. LaunchTask needs SystemProfileInstance to build the ignore,
 * start and stop lists, and GetShutDownList prunes already running programs from the start list
 * before anything is counted or started.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using Shell32;
using System.Diagnostics;

namespace SingleTask
{
    public class Task
    {
        #region Fields

        /// <summary>
        /// Type of KillPrompt; this class never invokes it and only hands it on to
        /// ITaskProgram.Stop for each program being stopped.
        /// </summary>
        public delegate bool PromptForKill(string programName, IntPtr otherWindowHandle);
        /// <summary>
        /// LaunchTask calls this once per stopped or started program, with stopCategory or
        /// startCategory and an increment of 1, so the increments add up to the total passed to
        /// SetNumberOfActions.
        /// </summary>
        public delegate void UpdateProgress(string category, string action, int incrementCount);
        public delegate void OnLaunchCompletion();
        public delegate void OnExitStarted();
        public delegate void OnExitCompleted();
        public delegate void SetNumberOfActions(int number);
        public event OnLaunchCompletion OnLaunchComplete;
        public event OnExitStarted OnExitStart;
        public event OnExitCompleted OnExitComplete;
        private List<ITaskProgram> m_TaskPrograms = new List<ITaskProgram>();
        private string m_Name = "New Task";
        private Icon m_TaskIcon;
        private bool m_StartMenu = true;
        private bool m_Desktop = true;
        private bool m_QuickLaunch = true;
        private List<Task> m_ChildTasks = new List<Task>();
        private bool m_IsRemovable = true;
        private bool m_IsWritable = true;
        /// <summary>
        /// Default task file path: the profile folder, then the current tick count as the file
        /// name, then the model's extension, so two tasks created in the same tick would get the
        /// same path. A task built from XML also keeps this default, because LoadTask never sets
        /// FileName.
        /// </summary>
        private string m_FileName = SingleTaskModel.BriratiaProfilePath + @"\" + DateTime.Now.Ticks + SingleTaskModel.FILE_EXTENSION;
        private bool m_ShowInfoPanel = false;
        private bool m_AllThreadsExit = false;
        private SingleTask.Classes.ServiceStopThreshold m_ServiceStopSetting = SingleTask.Classes.ServiceStopThreshold.Moderate;
        private SingleTask.Classes.TaskExitCriteria m_TaskExitCriteria = SingleTask.Classes.TaskExitCriteria.WaitParentExit;
        private Task.UpdateProgress m_Update = null;
        private Task.SetNumberOfActions m_SetNumActions = null;
        private Task.PromptForKill m_KillPrompt = null;
        /// <summary>
        /// Stays null until assigned, and LaunchTask uses it to build every list, so it must be set
        /// before launching.
        /// </summary>
        private SingleTask.Classes.SystemProfile m_SystemProfile = null;
        private bool m_IsHighPriority = true;
        /// <summary>
        /// Holds the path given to SetIcon, replaced by the resolved icon path when that path is
        /// non-empty; ToXML writes this value, so a reloaded task starts from the resolved path
        /// rather than the original shortcut.
        /// </summary>
        private string m_IconPath = null;

        const string LINK_FILE_EXTENSION = @".lnk";
        /// <summary>
        /// Shell verbs are matched against these by display text, including the &amp; accelerator
        /// mark, after trimming and lowercasing both sides.
        /// </summary>
        const string UNPIN_VERB = @"Unp&in from Start Menu";
        const string PIN_VERB = @"P&in to Start Menu";
        const string stopCategory = @"Stopping services and programs";
        const string startCategory = @"Starting services and programs";
        /// <summary>
        /// These paths must stay in step with the element names ToXML writes; LoadTask requires the
        /// name, icon and five flag nodes, while the others may be absent.
        /// </summary>
        const string nameXPath = @"/task/taskname";
        const string iconXPath = @"/task/taskicon";
        const string startMenuXPath = @"/task/startmenu";
        const string desktopXPath = @"/task/desktop";
        const string quickLaunchXPath = @"/task/quicklaunch";
        const string isRemoveableXPath = @"/task/isremoveable";
        const string isWriteableXPath = @"/task/iswriteable";
        const string childTasksXPath = @"/task/task";
        const string taskProgramsXPath = @"/task/taskprogram";
        const string showInfoPanelXPath = @"/task/showinfopanel";
        const string serviceThresholdXPath = @"/task/servicethreshold";
        const string taskHighPriorityXPath = @"/task/priority";

        #endregion

        #region Properties

        /// <summary>
        /// Only SetIcon assigns this; it is null when the icon path is empty.
        /// </summary>
        public Icon TaskIcon
        {
            get { return m_TaskIcon; }
        }

        public List<ITaskProgram> TaskPrograms
        {
            get { return m_TaskPrograms; }
            set { m_TaskPrograms = value; }
        }

        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        public bool StartMenu
        {
            get { return m_StartMenu; }
            set { m_StartMenu = value; }
        }

        public bool Desktop
        {
            get { return m_Desktop; }
            set { m_Desktop = value; }
        }

        public bool QuickLaunch
        {
            get { return m_QuickLaunch; }
            set { m_QuickLaunch = value; }
        }

        public List<Task> ChildTasks
        {
            get { return m_ChildTasks; }
            set { m_ChildTasks = value; }
        }

        public bool IsRemovable
        {
            get { return m_IsRemovable; }
            set { m_IsRemovable = value; }
        }

        public bool IsWritable
        {
            get { return m_IsWritable; }
            set { m_IsWritable = value; }
        }

        public string FileName
        {
            get { return m_FileName; }
            set { m_FileName = value; }
        }

        public bool ShowInfoPanel
        {
            get { return m_ShowInfoPanel; }
            set { m_ShowInfoPanel = value; }
        }

        /// <summary>
        /// Shortcut file name taken from the task Name, so Name "Games" gives "Games.lnk"; renaming
        /// the task changes it, which is why SaveShortcut finds old shortcuts by their arguments
        /// instead.
        /// </summary>
        public string LinkFileName
        {
            get { return this.Name + LINK_FILE_EXTENSION; }
        }

        public static string CurrentExePath
        {
            get { return System.Reflection.Assembly.GetExecutingAssembly().Location; }
        }

        public SingleTask.Classes.ServiceStopThreshold ServiceStopSetting
        {
            get { return m_ServiceStopSetting; }
            set { m_ServiceStopSetting = value; }
        }

        public Task.UpdateProgress Update
        {
            get { return m_Update; }
            set { m_Update = value; }
        }

        public Task.PromptForKill KillPrompt
        {
            get { return m_KillPrompt; }
            set { m_KillPrompt = value; }
        }

        public Task.SetNumberOfActions SetNumActions
        {
            get { return m_SetNumActions; }
            set { m_SetNumActions = value; }
        }

        public SingleTask.Classes.SystemProfile SystemProfileInstance
        {
            get { return m_SystemProfile; }
            set { m_SystemProfile = value; }
        }

        public SingleTask.Classes.TaskExitCriteria TaskExitCriteria
        {
            get { return m_TaskExitCriteria; }
            set { m_TaskExitCriteria = value; }
        }

        public bool AllThreadsExit
        {
            get { return m_AllThreadsExit; }
            set { m_AllThreadsExit = value; }
        }

        public bool IsHighPriority
        {
            get { return m_IsHighPriority; }
            set { m_IsHighPriority = value; }
        }
        #endregion
        
        /// <summary>
        /// Builds a task from an existing task document; unlike the parameterless constructor it
        /// does not call Save, so no file or shortcut is written.
        /// </summary>
        public Task(XmlDocument doc)
        {
            Program.Log.Debug("Loading existing task");
            LoadTask(doc);
        }

        /// <summary>
        /// Creating a blank task immediately calls Save, so it writes a file at the tick-based
        /// default path and, since IsWritable and all three shortcut flags default to true, may
        /// create "New Task.lnk" shortcuts; an exception from Save escapes the constructor.
        /// </summary>
        public Task()
        {
            Program.Log.Debug("Loading new task");
            Save();
        }

        #region Serialize/deserialize task

        /// <summary>
        /// Set the properties of the task based on task file XML document
        /// </summary>
        /// <param name="doc"></param>
        public void LoadTask(XmlDocument doc)
        {
            // A missing required node makes SelectSingleNode return null and the following
            // InnerText throw; flag text other than True or False, in any case, makes
            // Convert.ToBoolean throw a FormatException.
            Program.Log.Debug("Loading task file " + doc.BaseURI);

            XmlNode nodeName = doc.SelectSingleNode(nameXPath);
            Name = nodeName.InnerText;

            XmlNode nodeIcon = doc.SelectSingleNode(iconXPath);
            // Icon resolution happens during loading, so a stored icon path that ends in lnk makes
            // LoadTask read that shortcut from disk.
            SetIcon(nodeIcon.InnerText);
            
            XmlNode nodeStartMenu = doc.SelectSingleNode(startMenuXPath);
            StartMenu = System.Convert.ToBoolean(nodeStartMenu.InnerText);

            XmlNode nodeDesktop = doc.SelectSingleNode(desktopXPath);
            Desktop = System.Convert.ToBoolean(nodeDesktop.InnerText);

            XmlNode nodeQuickLaunch = doc.SelectSingleNode(quickLaunchXPath);
            QuickLaunch = System.Convert.ToBoolean(nodeQuickLaunch.InnerText);

            XmlNode nodeIsRemoveable = doc.SelectSingleNode(isRemoveableXPath);
            IsRemovable = System.Convert.ToBoolean(nodeIsRemoveable.InnerText);
            
            XmlNode nodeIsWriteable = doc.SelectSingleNode(isWriteableXPath);
            IsWritable = System.Convert.ToBoolean(nodeIsWriteable.InnerText);

            XmlNode nodeShowInfo = doc.SelectSingleNode(showInfoPanelXPath);
            if (nodeShowInfo != null)
            {
                ShowInfoPanel = System.Convert.ToBoolean(nodeShowInfo.InnerText);
            }

            // Enum.Parse throws if the stored text is not a ServiceStopThreshold name; when the
            // node is absent the Moderate default stays.
            XmlNode nodeServiceThreshold = doc.SelectSingleNode(serviceThresholdXPath);
            if (nodeServiceThreshold != null)
            {
                ServiceStopSetting = (SingleTask.Classes.ServiceStopThreshold)Enum.Parse(typeof(SingleTask.Classes.ServiceStopThreshold),
                    nodeServiceThreshold.InnerText);
            }

            XmlNode nodeTaskHighPriority = doc.SelectSingleNode(taskHighPriorityXPath);
            if (nodeTaskHighPriority != null)
            {
                IsHighPriority = System.Convert.ToBoolean(nodeTaskHighPriority.InnerText);
            }

            XmlNodeList nodeChildTasks = doc.SelectNodes(childTasksXPath);
            ParseChildTasks(nodeChildTasks);

            // Programs are appended to the existing list, so calling LoadTask twice on the same
            // instance holds every program twice.
            XmlNodeList nodeTaskPrograms = doc.SelectNodes(taskProgramsXPath);
            ParsePrograms(nodeTaskPrograms);
        }

        private void ParseChildTasks(XmlNodeList nodeList)
        {
        }

        private void ParsePrograms(XmlNodeList nodeList)
        {
            foreach (XmlNode node in nodeList)
            {
                ITaskProgram program = new TaskProgram(node);
                // A service entry is swapped for the object that the model singleton's system
                // profile creates from its name, not this task's SystemProfileInstance; other
                // program types keep the TaskProgram built from the node.
                if (program.Type == ProgramType.Service)
                {
                    program = SingleTaskModel.Singleton.SystemProfileInstance.CreateTaskService(program.Name);
                }
                TaskPrograms.Add(program);
                Program.Log.Debug("Adding program " + program.Name + " to task");
            }
        }

        #endregion
        #region Determine what programs to stop/start

        private List<ITaskProgram> GetShutDownList(List<ITaskProgram> startList, List<ITaskProgram> ignoreList)
        {
            Program.Log.Debug("Getting shutdown list for task " + Name);

            // Starts from the profile's stop list for the current threshold and the start list,
            // then takes out any service the task itself starts, using the items' equality for
            // Contains and Remove.
            List<ITaskProgram> shutdownList = SystemProfileInstance.GetStopListByThreshold(ServiceStopSetting, startList);

            //Remove services that should remain running from shutdown list
            foreach (ITaskProgram program in startList)
            {
                if (program.Type == ProgramType.Service)
                {
                    if (shutdownList.Contains(program))
                    {                        
                        shutdownList.Remove(program);
                    }
                }
            }

            //Add apps not in the startList to the shutdown list
            Process singleTaskProcess = Process.GetCurrentProcess();
            // Win32.EnumerateUserProcesses is given this process's session id, and this process
            // itself is skipped so it is never put on the shutdown list.
            List<int> processIds = Win32.EnumerateUserProcesses(singleTaskProcess.SessionId);
            foreach (int processId in processIds)
            {
                if (processId != singleTaskProcess.Id)
                {
                    try
                    {
                        Process processRunning = Process.GetProcessById(processId);
                        TaskProgram taskProgram = new TaskProgram(processRunning);

                        // A running process that matches a start entry is removed from startList,
                        // which LaunchTask uses afterwards, so it is neither started again nor
                        // counted, and it is kept off the shutdown list. Because the entry is
                        // gone, a second running instance of the same program no longer matches
                        // and falls to the else branch.
                        if (startList.Contains(taskProgram))
                        {
                            Program.Log.Debug("Removed user program " + taskProgram.Name + " from shutdown list, item is in startup list");
                            
                            startList.Remove(taskProgram);

                            if (shutdownList.Contains(taskProgram))
                            {
                                shutdownList.Remove(taskProgram);
                            }

                            //Make sure process that's already started is launched with correct priority
                            if (IsHighPriority)
                            {
                                processRunning.PriorityClass = ProcessPriorityClass.High;
                            }
                            else
                            {
                                processRunning.PriorityClass = ProcessPriorityClass.Normal;
                            }
                        }
                        else if (!ignoreList.Contains(taskProgram) &&
                            !shutdownList.Contains(taskProgram))
                        {
                            // Any other process joins the shutdown list unless the ignore list
                            // holds it, and an entry already present is not added twice.
                            shutdownList.Add(taskProgram);
                            Program.Log.Debug("Added user program " + processRunning.MainModule.FileName + " to shutdown list");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Processes that exit after enumeration or refuse access to
                        // GetProcessById, the priority setter or MainModule end up here and are
                        // skipped; list changes made before the failing call stay in place.
                        Program.Log.Error("User program not accessible, most likely not a real issue", ex);
                        continue;
                    }
                }
            }

            return shutdownList;
        }

        private List<ITaskProgram> GetIgnoreList()
        {
            Program.Log.Debug("Getting startup list for task " + Name);

            // The ignore list depends only on the stop threshold, not on the task's own programs.
            return SystemProfileInstance.GetIgnoreListByThreshold(ServiceStopSetting);
        }

        #endregion

        #region Shortcuts

        /// <summary>
        /// Example: "%SystemRoot%\system32\shell32.dll" becomes the system folder path plus
        /// "\shell32.dll". A path ending in lowercase lnk is first replaced by that shortcut's icon
        /// path, or by its target when the icon path is empty. A null path throws at the Length
        /// check, and an empty one clears the icon.
        /// </summary>
        public void SetIcon(string path)
        {
            Program.Log.Debug("Setting task icon to path " + path + " for task " + Name);

            m_IconPath = path;

            if (path.Length > 0)
            {
                //Because .NET uses environment variables to create shortcuts we need to 
                //resolve the full path because how the environment variables are stored,
                //are different from those saved in lnk files.
                if (path.EndsWith("lnk"))
                {
                    Program.Log.Debug("Path is for shortcut");

                    ShellShortcut link = new ShellShortcut(path);
                    path = link.IconPath;

                    if (path == string.Empty)
                    {
                        Program.Log.Debug("Setting task icon to shortcut path " + link.Path + " for task " + Name);
                        path = link.Path;
                    }
                }

                // String.Replace is case-sensitive, so only this exact spelling of the system32
                // prefix is expanded.
                path = path.Replace(@"%SystemRoot%\system32",
                    Environment.GetFolderPath(System.Environment.SpecialFolder.System));

                // Leading and trailing quote characters are removed so the stored and loaded path
                // is unquoted.
                path = path.TrimStart('"');
                path = path.TrimEnd('"');

                m_IconPath = path;

                m_TaskIcon = GetIconFromString(path);
            }
            else
            {
                m_TaskIcon = null;
            }
        }

        /// <summary>
        /// The XML is flushed before CreateShortcuts runs, and the writer is closed in finally even
        /// when shortcut creation throws; any exception is logged and rethrown. Shortcuts are only
        /// touched when IsWritable is true.
        /// </summary>
        public void Save()
        {
            XmlTextWriter writer = null;
            try
            {
                Program.Log.Debug("Saving task info to " + FileName + " for task " + Name);
                writer = new XmlTextWriter(FileName, System.Text.Encoding.UTF8);
                writer.Formatting = Formatting.Indented;
                ToXML(writer);
                writer.Flush();

                if (IsWritable)
                {
                    CreateShortcuts();
                }
            }
            catch (Exception ex)
            {
                Program.Log.Error("Error saving task " + Name, ex);
                throw;
            } 
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
            }
        }

        /// <summary>
        /// Writes one task element whose children match the paths LoadTask reads, followed by each
        /// program's own XML; ChildTasks, TaskExitCriteria and AllThreadsExit are not written, so
        /// they return to their defaults on reload.
        /// </summary>
        public void ToXML(XmlTextWriter writer)
        {
            Program.Log.Debug("Writing xml for task " + Name);
            writer.WriteStartElement("task");
            writer.WriteElementString("taskname", Name);
            writer.WriteElementString("taskicon", m_IconPath);
            writer.WriteElementString("startmenu", StartMenu.ToString());
            writer.WriteElementString("desktop", Desktop.ToString());
            writer.WriteElementString("quicklaunch", QuickLaunch.ToString());
            writer.WriteElementString("isremoveable", IsRemovable.ToString());
            writer.WriteElementString("iswriteable", IsWritable.ToString());
            writer.WriteElementString("showinfopanel", ShowInfoPanel.ToString());
            writer.WriteElementString("servicethreshold", ServiceStopSetting.ToString());
            writer.WriteElementString("priority", IsHighPriority.ToString());
            foreach (ITaskProgram program in TaskPrograms)
            {
                program.ToXML(writer);
            }
            writer.WriteEndElement();
        }

        public void CreateShortcuts()
        {
            Program.Log.Debug("Setting task shortcuts for task " + Name);

            // Each location is compared with the model's Desktop, Start Menu and Quick Launch
            // paths by substring, and a location containing none of them gets no SaveShortcut
            // call.
            List<string> locationPaths = LoadLocationPaths();

            foreach (string path in locationPaths)
            {
                if (path.Contains(SingleTaskModel.DesktopPath))
                {
                    SaveShortcut(path, Desktop);
                }

                if (path.Contains(SingleTaskModel.StartMenuPath))
                {
                    SaveShortcut(path, StartMenu);
                }

                if (path.Contains(SingleTaskModel.QuickLaunchPath))
                {
                    SaveShortcut(path, QuickLaunch);
                }
            }
        }

        /// <summary>
        /// For a FileName whose base name is 12345, every .lnk in the folder that targets this
        /// executable and whose arguments contain 12345 is unpinned and deleted, whatever its own
        /// name, so shortcuts left from an earlier task Name go too; the match is a substring test.
        /// A new shortcut under the current Name is written and pinned only when keepShortCut is
        /// true.
        /// </summary>
        public void SaveShortcut(string location, bool keepShortCut)
        {
            ShellShortcut link = null;
            
            string newLocation = location + @"\" + LinkFileName;

            Program.Log.Debug("Adding or deleting task shortcut for task " + Name + " to/from " + newLocation);

            // Directory.GetFiles throws if the folder does not exist. Save logs that exception and
            // throws it on to its caller, and any shortcuts not yet handled are skipped.
            string[] files = Directory.GetFiles(location, "*.lnk");

            foreach (string file in files)
            {
                ShellShortcut loopLink = new ShellShortcut(file);

                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(FileName);

                if (loopLink.Path == CurrentExePath &&
                    loopLink.Arguments.Contains(fileNameWithoutExtension))
                {
                    Program.Log.Debug("Removing existing task shortcut for task " + Name + " from " + file);
                    FileInfo shortcut = new FileInfo(file);
                    // RemovePinnedLink finds the item with ParseName, which needs the file still
                    // present, so it runs before Delete.
                    RemovePinnedLink(location, shortcut.Name);
                    shortcut.Delete();
                }
            }

            if (keepShortCut)
            {
                Program.Log.Debug("Adding shortcut for task " + Name + " to " + newLocation);

                link = new ShellShortcut(newLocation);
                link.Path = System.Reflection.Assembly.GetExecutingAssembly().Location;
                link.WorkingDirectory = Environment.CurrentDirectory;
                // The task file path is quoted so a path with spaces stays one argument;
                // SaveShortcut later recognises this shortcut by that argument.
                link.Arguments = @"""" + FileName + @"""";
                link.IconPath = m_IconPath;
                link.Save();

                CreatePinnedLink(location);
            }
        }

        private void CreatePinnedLink(string location)
        {
            Program.Log.Debug("Pinning shortcut for task " + Name + " to " + location);

            //Only create pinned link in Start Menu location
            if (location.Contains(SingleTaskModel.StartMenuPath))
            {
                // Only a verb whose trimmed, lowercased display text equals PIN_VERB is invoked;
                // if the shell offers no such verb, the shortcut stays unpinned without error.
                Shell32.Shell shell = new Shell32.ShellClass();
                Folder folder = shell.NameSpace(location);
                FolderItem folderItem = folder.ParseName(LinkFileName);

                foreach (FolderItemVerb verb in folderItem.Verbs())
                {
                    Program.Log.Debug("Listing verb on pinning action: " + verb.Name);
                    if (verb.Name.Trim().ToLower() == PIN_VERB.ToLower())
                    {
                        verb.DoIt();
                        Program.Log.Debug("Calling pinning action: " + verb.Name);
                    }
                }
            }
        }

        private void RemovePinnedLink(string location, string fileName)
        {
            Program.Log.Debug("Unpinning shortcut for task " + Name + " from " + fileName);

            //Only remove pinned link in Start Menu location
            if (location.Contains(SingleTaskModel.StartMenuPath))
            {
                Shell32.Shell shell = new Shell32.ShellClass();
                Folder folder = shell.NameSpace(location);
                // ParseName returns null when the file is not in the folder, and then no unpin is
                // attempted.
                FolderItem folderItem = folder.ParseName(fileName);

                if (folderItem != null)
                {
                    foreach (FolderItemVerb verb in folderItem.Verbs())
                    {
                        Program.Log.Debug("Listing verb on pinning action: " + verb.Name);
                        if (verb.Name.Trim().ToLower() == UNPIN_VERB.ToLower())
                        {
                            verb.DoIt();
                            Program.Log.Debug("Calling pinning action: " + verb.Name);
                        }
                    }
                }
            }
        }

        public List<string> LoadLocationPaths()
        {
            List<string> locationPaths = new List<string>();

            // The same Start Menu that CreateShortcuts and the pinning compare with
            string startMenuPath = SingleTaskModel.StartMenuPath;

            // Quick Launch lies under the roaming application data folder; none of the three
            // folders is checked for existence here.
            string quickLaunchPath = Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData) +
                    @"\Microsoft\Internet Explorer\Quick Launch";

            string desktopPath = Environment.GetFolderPath(
                    Environment.SpecialFolder.DesktopDirectory);

            // The order Start Menu, Quick Launch, Desktop is the order in which CreateShortcuts
            // handles them.
            locationPaths.AddRange(new string[] {startMenuPath, quickLaunchPath, desktopPath});

            return locationPaths;
        }

        /// <summary>
        /// SetIcon calls this with the already resolved and unquoted path.
        /// </summary>
        public static Icon GetIconFromString(string IconToLoad)
        {
            return Win32.GetLargeIcon(IconToLoad);
        }

        #endregion

        #region Task actions
        /// <summary>
        /// GetShutDownList runs before the count because it removes already running programs from
        /// startList. Example: 3 programs to stop and 2 left to start after one was found running
        /// gives SetNumActions 5, and each Update adds 1, so progress ends at 5. Every stop
        /// finishes before the first start.
        /// </summary>
        public void LaunchTask()
        {
            Program.Log.Debug("Launching task " + Name);

            List<ITaskProgram> ignoreList = GetIgnoreList();
            List<ITaskProgram> startList = SystemProfileInstance.GetStartListByThreshold(ServiceStopSetting, TaskPrograms);
            List<ITaskProgram> shutDownList = GetShutDownList(startList, ignoreList);

            if (SetNumActions != null)
            {
                SetNumActions(shutDownList.Count + startList.Count);
            }

            foreach (ITaskProgram program in shutDownList)
            {
                if (Update != null)
                {
                    Update(stopCategory, "Stopping " + program.Name, 1);
                }
                Program.Log.Debug("Stopping task item " + program.Name);
                program.Stop(KillPrompt);
            }

            foreach (ITaskProgram program in startList)
            {
                if (Update != null)
                {
                    Update(startCategory, "Starting " + program.Name, 1);
                }
                Program.Log.Debug("Starting task item " + program.Name);
                program.Start(IsHighPriority);
            }
            Program.Log.Debug("Done launching task " + Name);

            // Raised only after all programs have been stopped and started; an exception from Stop
            // or Start ends the launch before this point.
            if (OnLaunchComplete != null)
            {
                OnLaunchComplete();
            }
        }

        /// <summary>
        /// Kills every process named SingleTask other than this one, without asking and without
        /// waiting for it to exit; an exception from Kill, such as for a process that has already
        /// exited, is not caught and stops the loop.
        /// </summary>
        public void StopTasksAlreadyRunning()
        {
            Process singleTaskProcess = Process.GetCurrentProcess();
            Process[] existingSingleTaskProcesses = Process.GetProcessesByName("SingleTask");

            foreach (Process process in existingSingleTaskProcesses)
            {
                if (process.Id != singleTaskProcess.Id)
                {
                    process.Kill();
                }
            }
        }
        #endregion

    }
}
