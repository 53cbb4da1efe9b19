/*
 * Wraps one entry of a browse tree, such as a drive, directory, file, running process, service,
 * task program or delegate-backed root, in a single shape. Each constructor fills the name, path,
 * icons and child flag from its own source. Enumerate builds the next level of children, either
 * through a supplied delegate or through the model singleton using Path and Depth. CreateProgram
 * turns a chosen entry into a TaskProgram by handing Path, WorkingDir and CommandLine to
 * TaskProgram helpers.
 */
#region Using directives

using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using SingleTask.Properties;

#endregion

namespace SingleTask.Classes 
{
    public class BrowseObject
    {
        #region Private Datamembers
        /// <summary>
        /// Set only by the three-argument directory constructor; when true, Enumerate lists start
        /// menu content instead of the plain filesystem.
        /// </summary>
        private readonly bool m_IsStartMenuDir;
        private Image m_SmallIcon;
        private Image m_LargeIcon;
        /// <summary>
        /// Set only by the root constructor; when non-null, Enumerate returns whatever it yields
        /// and ignores Path, Depth and IsStartMenuDir.
        /// </summary>
        private readonly EnumerateChildren m_DelegateEnumerate;
        private string m_Name;
        private ProgramType m_ProgramType;
        private string m_WorkingDir = String.Empty;
        private string m_Path;
        private bool m_HasChildren;
        private bool m_ShowCheckBox = true;
        private string m_CommandLine;
        private int m_Depth;
        private int m_ImageListIndex = - 1;
        private BrowseObject m_Parent = null;
        #endregion // Private Datamembers

        #region Construction
        // for directory enumerate
        public BrowseObject(string name, string path, Image smallIcon, Image largeIcon, 
                            EnumerateChildren delegateEnumerate)
        {
            m_Name = name;
            m_Path = path;
            m_LargeIcon = largeIcon;
            m_DelegateEnumerate = delegateEnumerate;
            // Root items always report children, and their type is RootItem whatever the delegate
            // enumerates.
            m_HasChildren = true;
            m_ProgramType = ProgramType.RootItem;
            m_SmallIcon = smallIcon;
            Program.Log.Debug("Root BrowseObject created : " + LogString);
        }
        /// <summary>
        /// HasChildren stays false, ShowCheckBox stays true, WorkingDir stays empty and CommandLine
        /// stays null here.
        /// </summary>
        public BrowseObject(ITaskProgram tp)
        {
            Name = tp.Name;
            SmallIcon = tp.Icon;
            Path = tp.Path;
            ProgramType = tp.Type;
            Program.Log.Debug("Task Program BrowseObject created : " + LogString);
        }
        public BrowseObject(FileInfo file)
        {
            Name = file.Name;
            Path = file.FullName;
            HasChildren = false;
            SmallIcon = Win32.GetSmallIcon(file.FullName).ToBitmap();
            LargeIcon = Win32.GetLargeIcon(file.FullName).ToBitmap();
            Program.Log.Debug("FileInfo BrowseObject created : " + LogString);
        }
        public BrowseObject(Process proc)
        {
            try
            {
                Name = proc.ProcessName;
                // The command line is split into tokens: a quoted run is one token, otherwise each
                // whitespace-free run is. For example, "C:\A B\x.exe" -v run gives Path "C:\A
                // B\x.exe" with its quotes kept, and CommandLine " -v run". The leading space
                // appears because CommandLine starts null and null + " " is " ".
                string cmdLine = Win32.GetProcessCmdLine(proc.Id);
                if (cmdLine != null)
                {
                    MatchCollection matches =
                        Regex.Matches(cmdLine, "(\\\".*?\\\"|\\S+)");
                    foreach (Match match in matches)
                    {
                        if (match == matches[0]) Path = match.Value;
                        else CommandLine = CommandLine + " " + match.Value;
                    }
                }
                m_WorkingDir = Win32.GetProcessWorkingDir(proc.Id);
                SmallIcon = Win32.GetWindowSmallIconAsBitmap(proc.MainWindowHandle, proc.Id);
                LargeIcon = Win32.GetWindowLargeIconAsBitmap(proc.MainWindowHandle, proc.Id);
                // Blank 32x32 and 16x16 bitmaps replace missing window icons, so callers receive
                // non-null images unless an earlier step threw.
                if (LargeIcon == null) LargeIcon = new Bitmap(32, 32);
                if (SmallIcon == null) SmallIcon = new Bitmap(16, 16);
            }
            catch (Exception ex)
            {
                Program.Log.Error("Error creating Process BrowseObject created : " + LogString, ex);
            }
            Program.Log.Debug("Process BrowseObject created : " + LogString);
            // Runs on both the success and the failure path.
            HasChildren = false;
        }
        public BrowseObject(ServiceController service)
        {
            Name = service.DisplayName;
            Path = String.Empty;
            HasChildren = false;
            // Both sizes come from the same 48-pixel resource icon.
            SmallIcon = Resources.network_config_48.ToBitmap();
            LargeIcon = Resources.network_config_48.ToBitmap();
            ProgramType = ProgramType.Service;
            Program.Log.Debug("Service BrowseObject created : " + LogString);
        }
        public BrowseObject(DriveInfo drive)
        {
            Name = drive.Name;
            Path = drive.RootDirectory.FullName;
            ProgramType = ProgramType.Folder;
            SmallIcon = Win32.GetSmallIcon(drive.Name).ToBitmap();
            LargeIcon = Win32.GetLargeIcon(drive.Name).ToBitmap();
            HasChildren = true;
            // Drives start at depth 1. Enumerate passes that depth to the model, which can use it
            // to build deeper children.
            Depth = 1;
            Program.Log.Debug("Drive BrowseObject created : " + LogString);
        }
        public BrowseObject(DirectoryInfo dir, int depth)
        {
            Name = dir.Name;
            Path = dir.FullName;
            HasChildren = true;
            // Directories hide their check box, while files, drives and processes keep the default
            // of true.
            ShowCheckBox = false;
            SmallIcon = Win32.GetSmallIcon(dir.FullName).ToBitmap();
            LargeIcon = Win32.GetLargeIcon(dir.FullName).ToBitmap();
            Depth = depth;
            Program.Log.Debug("Directory Info BrowseObject created : " + LogString);
        }
        /// <summary>
        /// The two-argument constructor runs first, so a start menu directory logs two debug lines.
        /// </summary>
        public BrowseObject(DirectoryInfo dir, int depth, bool isStartMenuDir) : this(dir, depth)
        {
            m_IsStartMenuDir = isStartMenuDir;
            Program.Log.Debug("Directory BrowseObject created : " + LogString);
        }
        #endregion // Construction

        #region Public Methods
        public int Depth
        {
            get { return m_Depth; }
            set { m_Depth = value; }
        }
        public string WorkingDir
        {
            get { return m_WorkingDir; }
            set { m_WorkingDir = value; }
        }
        /// <summary>
        /// The delegate takes priority. Without one, IsStartMenuDir picks between the two model
        /// enumerations, and both receive this node's Path and Depth.
        /// </summary>
        public List<BrowseObject> Enumerate()
        {
            if (m_DelegateEnumerate != null) return m_DelegateEnumerate();
            return IsStartMenuDir ? 
                SingleTaskModel.Singleton.EnumerateStartMenu(Path, Depth) :
                SingleTaskModel.Singleton.EnumerateFilesystem(Path, Depth);
        }
        public Image SmallIcon
        {
            get { return m_SmallIcon; }
            set { m_SmallIcon = value; }
        }
        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }
        public ProgramType ProgramType
        {
            get { return m_ProgramType; }
            set { m_ProgramType = value; }
        }
        public string Path
        {
            get { return m_Path; }
            set { m_Path = value; }
        }
        public bool HasChildren 
        { 
            get{ return m_HasChildren;}
            set { m_HasChildren = value; }
        }
        public bool ShowCheckBox
        {
            get { return m_ShowCheckBox; }
            set { m_ShowCheckBox = value; }
        }
        public string CommandLine 
        {
             get { return m_CommandLine;}
            set { m_CommandLine = value; }
        }
        public Image LargeIcon
        {
            get { return m_LargeIcon; }
            set { m_LargeIcon = value; }
        }
        public int ImageListIndex
        {
            get { return m_ImageListIndex; }
            set { m_ImageListIndex = value; }
        }
        public BrowseObject Parent
        {
            get { return m_Parent; }
            set { m_Parent = value; }
        }
        public bool IsStartMenuDir { get { return m_IsStartMenuDir; } }
        #endregion // Public methods

        private Regex regex = new Regex("[^\\s\"]+\"[^\"]+\"|[^\\s\"]+",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);
        /// <summary>
        /// Path is passed raw to each helper, so for a process it may still carry the quotes from
        /// its command line. WorkingDir and CommandLine may be empty or null depending on the
        /// constructor used.
        /// </summary>
        public TaskProgram CreateProgram()
        {
            TaskProgram tp = new TaskProgram(Name);
            tp.Icon = SmallIcon;
            tp.Path = TaskProgram.GetPath(Path);
            tp.WorkingDir = TaskProgram.GetWorkingDir(Path, WorkingDir);
            tp.Arguments = TaskProgram.GetCommandLine(Path, CommandLine);
            tp.Type = ProgramType;
            Program.Log.Debug("TaskProgram created : " + LogString);
            return tp;
        }
        public override string ToString()
        {
            return Name;
        }
        /// <summary>
        /// Uses culture-sensitive string.Compare on Name, so it fits as a Comparison for List.Sort;
        /// a null name sorts before any non-null one.
        /// </summary>
        public static int CompareFileNames(BrowseObject x, BrowseObject y)
        {
            return string.Compare(x.Name, y.Name);
        }
        public delegate List<BrowseObject> EnumerateChildren();
        /// <summary>
        /// Built by every constructor for its debug line; null fields show as empty text in the
        /// concatenation.
        /// </summary>
        public string LogString { get { return Name + "; " + Path + "; " + ProgramType + 
                                               "; " + Depth;}}
    }
}
