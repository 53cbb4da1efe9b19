using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Security;
using System.ServiceProcess;
using System.Security.Principal;
using SingleTask.Classes;

namespace SingleTask
{
    /// <summary>
    /// Singleton class that contains the system's persistent data and provides
    /// module-independant methods that are used by various Forms
    /// </summary>
    class SingleTaskModel
    {
        public const string FILE_EXTENSION = ".tsk";
        public const string IGNORE_TASK = "2.tsk";
        public const string BRIRATIA_FOLDER = @"\Ithaca Software\SingleTask\";
        private static SingleTaskModel m_SingleTask;
        private List<Task> m_TaskList;
        private List<Error> m_ErrorList;
        private List<BrowseObject> m_RootBrowseObjects;
        private SystemProfile _sysProfile;

        /// <summary>
        /// Static singleton property that returns the canonical SingleTaskModel instance
        /// </summary>
        public static SingleTaskModel Singleton
        {
            get
            {
                // The instance is created lazily on first access. The constructor is public, so
                // other instances can still be created directly.
                if(m_SingleTask==null)
                {
                    m_SingleTask=new SingleTaskModel();
                }
                return m_SingleTask;
            }
        }

        /// <summary>
        /// List of errors that have occured during this session
        /// </summary>
        public List<Error> ErrorList
        {
            get { return m_ErrorList; }
            set { m_ErrorList = value; }
        }

        /// <summary>
        /// List of tasks that have been enumerated
        /// </summary>
        public List<Task> TaskList
        {
            get { return m_TaskList; }
            set { m_TaskList = value; }
        }

        /// <summary>
        /// List of top level entries that a user can drill-down into and select
        /// </summary>
        public List<BrowseObject> RootBrowseObjects
        {
            get { return m_RootBrowseObjects; }
            set { m_RootBrowseObjects = value; }
        }

        /// <summary>
        /// Returns the desktop path for the current user
        /// </summary>
        public static string DesktopPath
        {
            get
            {
                return Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
            }
        }

        /// <summary>
        /// Returns the path to the Start Menu of the current user, or
        /// if the user is not logged on interactively, this path points to
        /// the Start Menu of the "Default User" (system account)
        /// </summary>
        public static string StartMenuPath
        {
            get
            {
                return Win32.GetUsersStartMenuPath();
            }
        }

        /// <summary>
        /// Returns the path to the Application Data directory for the user 
        /// </summary>
        public static string UserProfilePath
        {
            get
            {
                return Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            }
        }

        /// <summary>
        /// Returns the path to where we store our data for the user
        /// </summary>
        public static string BriratiaProfilePath
        {
            get
            {
                return UserProfilePath + BRIRATIA_FOLDER;
            }
        }
        
        /// <summary>
        /// Returns the path to the quick launch default location
        /// </summary>
        public static string QuickLaunchPath
        {
            get
            {
                // The path is built under the roaming Application Data folder, not taken from a
                // special-folder constant.
                return Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\Microsoft\Internet Explorer\Quick Launch";
            }
        }

        /// <summary>
        /// Returns the path to the user's My Documents folder
        /// </summary>
        public static string MyDocumentsPath
        {
            get
            {
                return Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            }
        }

        /// <summary>
        /// Allow access to the property from elsewhere
        /// </summary>
        public SystemProfile SystemProfileInstance
        {
            get
            {
                return this._sysProfile;
            }
        }

        /// <summary>
        /// Creates the system profile, the collections and the root browse objects
        /// </summary>
        public SingleTaskModel()
        {
            // create and populte the system profile property
            _sysProfile = new SystemProfile();
            // create collections
            m_TaskList = new List<Task>();
            m_ErrorList = new List<Error>();
            // Create our root browse objects
            this.RootBrowseObjects = new List<BrowseObject>();
            this.RootBrowseObjects.Add(new BrowseObject("Start Menu", SingleTaskModel.StartMenuPath,
                SingleTask.Properties.Resources.folder_star_48.ToBitmap(),
                SingleTask.Properties.Resources.folder_star_48.ToBitmap(),
                new BrowseObject.EnumerateChildren(this.EnumerateStartMenu)));
            this.RootBrowseObjects.Add(new BrowseObject("Quick Launch Toolbar", SingleTaskModel.QuickLaunchPath,
                SingleTask.Properties.Resources.home_star_48.ToBitmap(), 
                SingleTask.Properties.Resources.home_star_48.ToBitmap(),
                new BrowseObject.EnumerateChildren(this.EnumerateQuickLaunch)));
            this.RootBrowseObjects.Add(new BrowseObject("Running Programs", "Running Programs",
                SingleTask.Properties.Resources.windows_search_48.ToBitmap(),
                SingleTask.Properties.Resources.windows_search_48.ToBitmap(),
                new BrowseObject.EnumerateChildren(this.EnumerateRunningPrograms)));
            // Admin rights are checked once, when the model is built, so the Services entry never
            // appears or disappears later in the session.
            if(SingleTask.Classes.SystemProfile.IsUserAdmin)
                this.RootBrowseObjects.Add(new BrowseObject("Windows Services", "Windows Services",                
                    SingleTask.Properties.Resources.system_config_48.ToBitmap(),
                    SingleTask.Properties.Resources.system_config_48.ToBitmap(),
                    new BrowseObject.EnumerateChildren(this.EnumerateServices)));
            this.RootBrowseObjects.Add(new BrowseObject("Desktop", SingleTaskModel.DesktopPath,
                SingleTask.Properties.Resources.window_48.ToBitmap(),
                SingleTask.Properties.Resources.window_48.ToBitmap(),
                new BrowseObject.EnumerateChildren(this.EnumerateDesktop)));
            this.RootBrowseObjects.Add(new BrowseObject("My Documents", SingleTaskModel.MyDocumentsPath,
                SingleTask.Properties.Resources.files_48.ToBitmap(),
                SingleTask.Properties.Resources.files_48.ToBitmap(),
                new BrowseObject.EnumerateChildren(this.EnumerateMyDocuments)));
            this.RootBrowseObjects.Add(new BrowseObject("My Computer", "My Computer",
                SingleTask.Properties.Resources.monitor_48.ToBitmap(),
                SingleTask.Properties.Resources.monitor_48.ToBitmap(),
                new BrowseObject.EnumerateChildren(this.EnumerateMyComputer)));
        }
        
        /// <summary>
        /// Loads the task entries from the task files in the profile folder
        /// </summary>
        public void StartUp()
        {
            // This replaces the whole list, so tasks added with AddTask beforehand are dropped.
            this.m_TaskList = this.LoadTasks();
        }
        
        /// <summary>
        /// Enumerate tasks
        /// </summary>
        /// <returns>A list of SingleTasks</returns> 
        private List<Task> LoadTasks()
        {
            List<Task> tasks = new List<Task>();
            DirectoryInfo directory = new DirectoryInfo(SingleTaskModel.BriratiaProfilePath);
            Program.Log.Debug("Reading tasks from " + SingleTaskModel.BriratiaProfilePath);
            // Go through all the files in the directory looking for tsk's
            foreach (FileInfo file in directory.GetFileSystemInfos("*" + SingleTaskModel.FILE_EXTENSION))
            {
                try
                {
                    // Create a new xml doc, load the file and create a task object for it
                    XmlDocument xmlTask = new XmlDocument();
                    xmlTask.Load(file.FullName);
                    Task task = new Task(xmlTask);
                    // Set the fullname of the tsk.  This is needed to keep in sync between
                    // xml objects and the underlying file system
                    task.FileName = file.FullName;
                    task.SystemProfileInstance = this.SystemProfileInstance;
                    // Add the task to the list
                    tasks.Add(task);
                    // See if this is the "Ignore" task.  If so, grab it's object attributes
                    if (task.FileName.Contains(Path.DirectorySeparatorChar + SingleTaskModel.IGNORE_TASK.ToLower()))
                    {
                        this.SystemProfileInstance.IgnoreTask = task;                            
                    }
                }
                catch (Exception ex)
                {
                    Error error = new Error();
                    error.ErrorType = ErrorType.Critical;
                    error.Message = "Error loading task: " + ex.Message;
                    this.m_ErrorList.Add(error);
                }
            }
            return tasks;
        }


        /// <summary>
        /// If we are loaded from a URL, let's see if we have a command line
        /// passed to us that will identify our task
        /// </summary>
        public Task GetTaskFromCommandline(string commandLine)
        {
            Task task = null;
            // load up all the singleTasks
            List<Task> tasks = this.LoadTasks();
            // get the shortened filename for our tsk
            string filename = Path.GetFileName(commandLine);
            // Find a matching filename
            foreach (Task searchTask in tasks)
            {
                string searchFile = Path.GetFileName(searchTask.FileName);
                // The comparison is ordinal and case-sensitive. With several matches the last one
                // wins, and null is returned when there is none.
                if (searchFile == filename)
                {
                    task = searchTask;
                }
            }
            return task;
        }

        /// <summary>
        /// Adds a new task to SingleTask data store
        /// </summary>
        public Task AddTask()
        {
            Task task = new Task();
            // Add our new task to the model
            this.m_TaskList.Add(task);
            return task;
        }

        /// <summary>
        /// Removes a task and it's files and settings from  SingleTask data store
        /// </summary>
        public void RemoveTask(Task removeTask)
        {
            // Remove the task from the model
            this.m_TaskList.Remove(removeTask);
            try
            {
                // Make sure the task doesn't exist in the Start or Desktop
                removeTask.Desktop = false;
                removeTask.StartMenu = false;
                removeTask.QuickLaunch = false;
                // If Save throws, the .tsk file is not deleted. The failure is recorded in
                // ErrorList rather than thrown.
                removeTask.Save();
                if (File.Exists(removeTask.FileName))
                {
                    // Now delete the tsk itself
                    File.Delete(removeTask.FileName);
                }
            }
            catch (Exception ex)
            {
                Error error = new Error();
                error.ErrorType = ErrorType.Critical;
                error.Message = "Error deleting task: " + ex.Message;
                this.m_ErrorList.Add(error);
            }

        }

        /// <summary>
        /// Makes a copy of given task
        /// </summary>
        public Task CopyTask(Task copyTask)
        {
            // The copy is read back from the original's XML, so it has the same settings and
            // programs, and a file of its own
            StringWriter text = new StringWriter();
            XmlTextWriter writer = new XmlTextWriter(text);
            copyTask.ToXML(writer);
            writer.Flush();
            XmlDocument xmlTask = new XmlDocument();
            xmlTask.LoadXml(text.ToString());
            Task task = new Task(xmlTask);
            task.SystemProfileInstance = this.SystemProfileInstance;
            // Named so that its shortcuts do not replace those of another task
            task.Name = "Copy of " + copyTask.Name;
            for (int copy = 2; this.m_TaskList.Exists(delegate(Task other) { return other.Name == task.Name; }); copy++)
            {
                task.Name = "Copy (" + copy + ") of " + copyTask.Name;
            }
            this.m_TaskList.Add(task);
            task.Save();
            return task;
        }

        /// <summary>
        /// Enumerate services
        /// </summary>
        /// <returns>A list of BrowseObjects containing services</returns>
        public List<BrowseObject> EnumerateServices()
        {
            Program.Log.Debug("Enumerating services");
            List<BrowseObject> services = new List<BrowseObject>();
            // Every service on the local machine is listed, with no filtering.
            foreach (ServiceController service in ServiceController.GetServices())
            {
                services.Add(new BrowseObject(service));
            }
            return services;
        }

        /// <summary>
        /// Enumerate the start menu programs
        /// </summary>
        public List<BrowseObject> EnumerateStartMenu()
        {
            Program.Log.Debug("Enumerating start menu");
            // An empty location means both Start Menu roots are enumerated, at depth 0 before the
            // increment.
            return this.EnumerateStartMenu(string.Empty, 0);
        }

        /// <summary>
        /// Enumerates the user's active processes
        /// </summary>
        public List<BrowseObject> EnumerateRunningPrograms()
        {
            Program.Log.Debug("Enumerating running programs");
            List<BrowseObject> processList = new List<BrowseObject>();
            // first, get our process
            Process currentProcess = Process.GetCurrentProcess();
            // go through all the process
            List<int>lProc=Win32.EnumerateUserProcesses(currentProcess.SessionId);
            foreach(int id in lProc)
            {
                Process proc;
                try
                {
                    proc=Process.GetProcessById(id);
                }
                catch (ArgumentException)
                {
                    // The process ended after the list was taken
                    Program.Log.Debug("Skipping ended PID " + id);
                    continue;
                }
                BrowseObject obj = new BrowseObject(proc);
                // Ignore ourselves from the list, as well as *any* process which
                // is in the list of ignores
                if (proc.Id != currentProcess.Id && !String.IsNullOrEmpty(obj.Path))
                {
                    // The file name is stripped of quotes and lowercased before lookup. For
                    // example, "\"C:\\App\\Foo.exe\"" gives "foo.exe". SessionHash keys must
                    // therefore be lowercase file names to match.
                    if (!this.SystemProfileInstance.SessionHash.ContainsKey(Path.GetFileName(obj.Path.TrimStart('"').TrimEnd('"').ToLower())))
                    {
                        processList.Add(obj);
                        proc.Dispose();
                        continue;
                    }
                }
                // Reached for this process, for processes with no path, and for names found in
                // SessionHash.
                Program.Log.Debug("Skipping PID " + proc.Id);
                proc.Dispose();
            }
            currentProcess.Dispose();
            return processList;
        }

        /// <summary>
        /// enumerates the shortcuts in the user's explicit desktop
        /// </summary>
        public List<BrowseObject> EnumerateDesktop()
        {
            Program.Log.Debug("Enumerating Desktop at " + SingleTaskModel.DesktopPath);
            return this.EnumerateFilesystem(DesktopPath, 0);
        }

        /// <summary>
        /// enumerates the shortcuts in the user's quicklaunch directory
        /// </summary>
        public List<BrowseObject> EnumerateQuickLaunch()
        {
            Program.Log.Debug("Enumerating QuickLaunchPath at " + SingleTaskModel.QuickLaunchPath);
            return this.EnumerateFilesystem(QuickLaunchPath, 0);
        }

        /// <summary>
        /// enumerates the files in the user's My Documents directory
        /// </summary>
        public List<BrowseObject> EnumerateMyDocuments()
        {
            Program.Log.Debug("Enumerating MyDocumentsPath at " + SingleTaskModel.MyDocumentsPath);
            return this.EnumerateFilesystem(MyDocumentsPath, 0);
        }

        public List<BrowseObject> EnumerateMyComputer()
        {
            Program.Log.Debug("Enumerating My Computer ");
            List<BrowseObject> browseObjects = new List<BrowseObject>();
            // Every drive is listed, including any that are not ready. Nothing is filtered here.
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                browseObjects.Add(new BrowseObject(drive));
            }
            return browseObjects;
        }

        /// <summary>
        /// Generic method to enumerate files and folders in the filesystem
        /// </summary>
        public List<BrowseObject> EnumerateFilesystem(string location, int depth)
        {
            Program.Log.Debug("Enumerating filesystem at " + location + " Depth=" + depth);
            // Children created below carry a depth one greater than this location's.
            depth += 1;
            List<BrowseObject> browseObjects = new List<BrowseObject>();
            DirectoryInfo directory = new DirectoryInfo(location);
            // Go through all the folders in the directory
            foreach (DirectoryInfo subdirectory in directory.GetDirectories())
            {
                // Don't enumerate hidden paths
                if ((subdirectory.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                {
                    try
                    {
                        browseObjects.Add(new BrowseObject(subdirectory, depth));
                    }
                    catch (Exception) { }
                }
            }
            // Go through files as well
            foreach (FileInfo file in directory.GetFiles())
            {
                // Don't enumerate hidden paths
                if (file.Name.ToLower() != "desktop.ini" &&
                   (file.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                {
                    browseObjects.Add(new BrowseObject(file));
                }
            }
            return browseObjects;
        }

        /// <summary>
        /// Explicit enumeration of the Start Menu using the environment variables and 
        /// generic filesystem enumeration. We handle the logic of making Start Menu 
        /// for both "This user's" and for the "All Users"
        /// </summary>
        public List<BrowseObject> EnumerateStartMenu(string location, int depth)
        {
            // Get Start Menu for All Users folders/Shortcuts/files
            string allUsersLocation = Win32.GetAllUsersStartMenuPath();
            // Get The current use's folders/Shortcuts/files
            string currentUserLocation = Win32.GetUsersStartMenuPath();
            // Cut-out anything the user has reached via browsing
            location=location.Replace(allUsersLocation, String.Empty);
            location=location.Replace(currentUserLocation, String.Empty);
            // Now, assign full path based on all user/current user
            allUsersLocation += location;
            currentUserLocation += location;
            Program.Log.Debug("Enumerating Start Menus at " + allUsersLocation + " (All Users)");
            Program.Log.Debug("Enumerating Start Menus at " + currentUserLocation + " (User's Profile)");
            depth += 1;
            List<BrowseObject> browseObjects = new List<BrowseObject>();
            List<BrowseObject> browseFilesObjects = new List<BrowseObject>();
            // These are keyed by bare name so the user's menu can skip anything already listed
            // from All Users. Keys are case-sensitive, so "Tools" and "tools" in the two roots
            // both appear.
            Hashtable directories = new Hashtable();
            Hashtable files = new Hashtable();
            try
            {
                // We need to handle passing in "" for location because we
                // are doing this every time we do a ListBox.Refresh
                if (Directory.Exists(allUsersLocation))
                {
                    DirectoryInfo directory = new DirectoryInfo(allUsersLocation);
                    // Go through all the folders in the directory
                    foreach (DirectoryInfo subdirectory in directory.GetDirectories())
                    {
                        try
                        {
                            browseObjects.Add(new BrowseObject(subdirectory, depth,true));
                            // This runs only if the BrowseObject was built. A folder whose
                            // constructor throws is neither shown nor recorded, so a same-named
                            // folder in the user's menu is then listed instead.
                            directories.Add(subdirectory.Name, subdirectory);
                        }
                        // Ignore deleted directories that still exist in the profile
                        catch (Exception) { }
                    }
                    // Go through files as well
                    foreach (FileInfo file in directory.GetFiles())
                    {
                        if (file.Name.ToLower() != "desktop.ini")
                        {
                            browseFilesObjects.Add(new BrowseObject(file));
                            files.Add(file.Name, file);
                        }
                    }
                }
                if (Directory.Exists(currentUserLocation))
                {
                    // Perform the same enumeration on the user
                    DirectoryInfo directory = new DirectoryInfo(currentUserLocation);
                    // Go through all the folders in the directory
                    foreach (DirectoryInfo subdirectory in directory.GetDirectories())
                    {
                        try
                        {
                            // Where a folder exists in both roots, the All Users copy is the one
                            // listed.
                            if (!directories.ContainsKey(subdirectory.Name))
                            {
                                browseObjects.Add(new BrowseObject(subdirectory, depth,true));
                            }
                        }
                        // Ignore deleted directories that still exist in the profile
                        catch (Exception) { }
                    }
                    // Go through files as well
                    foreach (FileInfo file in directory.GetFiles())
                    {
                        if (file.Name.ToLower() != "desktop.ini" && !files.ContainsKey(file.Name))
                        {
                            browseFilesObjects.Add(new BrowseObject(file));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Program.Log.Error("Error enumerating start menu:", ex);
            }
            // Sort the browse object lists
            browseFilesObjects.Sort(new System.Comparison<BrowseObject>(BrowseObject.CompareFileNames));
            browseObjects.Sort(new System.Comparison<BrowseObject>(BrowseObject.CompareFileNames));
            // Add file objects after folders
            browseObjects.AddRange(browseFilesObjects);
            return browseObjects;
        }
    }
}
