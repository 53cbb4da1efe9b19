using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Xml;

namespace SingleTask.Classes
{
    /// <summary>
    /// What a launch knows of the system, from SystemProfile.xml beside the program: the
    /// processes of the session, which are never stopped, and the services that each threshold
    /// stops. It also holds the ignore task, whose programs are never stopped either.
    /// </summary>
    public class SystemProfile
    {
        public const string PROFILE_FILE = "SystemProfile.xml";
        const string sessionProcessesXPath = @"/systemprofile/sessionprocesses/process";
        const string servicesXPath = @"/systemprofile/services[@threshold='{0}']/service";
        private XmlDocument m_Profile = new XmlDocument();
        private Hashtable m_SessionHash = new Hashtable();
        private Hashtable m_TaskServices = new Hashtable();
        private Task m_IgnoreTask;

        public SystemProfile()
        {
            string file = Path.Combine(Path.GetDirectoryName(Task.CurrentExePath), PROFILE_FILE);
            Program.Log.Debug("Loading system profile " + file);
            m_Profile.Load(file);
            foreach (XmlNode node in m_Profile.SelectNodes(sessionProcessesXPath))
            {
                m_SessionHash[node.InnerText.ToLower()] = node.InnerText;
            }
        }

        /// <summary>
        /// True when the current user is an administrator, who may list and pick services
        /// </summary>
        public static bool IsUserAdmin
        {
            get
            {
                WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// File names of the session's own processes, lower case
        /// </summary>
        public Hashtable SessionHash
        {
            get { return m_SessionHash; }
        }

        /// <summary>
        /// The task in 2.tsk, whose programs a launch never stops
        /// </summary>
        public Task IgnoreTask
        {
            get { return m_IgnoreTask; }
            set { m_IgnoreTask = value; }
        }

        /// <summary>
        /// The profile's one service object for that name
        /// </summary>
        public ITaskProgram CreateTaskService(string name)
        {
            TaskService service = (TaskService)m_TaskServices[name.ToLower()];
            if (service == null)
            {
                service = new TaskService(name);
                m_TaskServices[name.ToLower()] = service;
            }
            return service;
        }

        /// <summary>
        /// A new list of the task's programs, so that the launch can take from it
        /// </summary>
        public List<ITaskProgram> GetStartListByThreshold(ServiceStopThreshold threshold, List<ITaskProgram> programs)
        {
            return new List<ITaskProgram>(programs);
        }

        /// <summary>
        /// The session's processes and the ignore task's programs
        /// </summary>
        public List<ITaskProgram> GetIgnoreListByThreshold(ServiceStopThreshold threshold)
        {
            List<ITaskProgram> ignoreList = new List<ITaskProgram>();
            foreach (string name in m_SessionHash.Keys)
            {
                ignoreList.Add(new TaskProgram(name, name));
            }
            if (m_IgnoreTask != null)
            {
                ignoreList.AddRange(m_IgnoreTask.TaskPrograms);
            }
            return ignoreList;
        }

        /// <summary>
        /// The threshold's services, less those that the task starts
        /// </summary>
        public List<ITaskProgram> GetStopListByThreshold(ServiceStopThreshold threshold, List<ITaskProgram> startList)
        {
            List<ITaskProgram> stopList = new List<ITaskProgram>();
            foreach (XmlNode node in m_Profile.SelectNodes(string.Format(servicesXPath, threshold)))
            {
                ITaskProgram service = CreateTaskService(node.InnerText);
                if (!startList.Contains(service))
                {
                    stopList.Add(service);
                }
            }
            return stopList;
        }
    }
}
