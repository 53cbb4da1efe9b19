/*
 * Wraps one Windows service as a task program, so a launch can start, stop and save it through the
 * same ITaskProgram calls it uses for ordinary programs. Status, start and stop all go through a
 * ServiceController opened by name in the constructor. SystemProfile keeps one TaskService per
 * lower-case name, and since Equals is not overridden here, List.Contains matches only that shared
 * object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.ServiceProcess;
using System.Xml;

namespace SingleTask.Classes
{
    /// <summary>
    /// A Windows service that a task starts or a launch stops
    /// </summary>
    public class TaskService : ITaskProgram
    {
        /// <summary>
        /// Bound to the name given at construction; setting Name later does not rebind it, so
        /// status, start and stop still act on the first name.
        /// </summary>
        private readonly ServiceController m_Controller;
        private string m_Name;
        private string m_Path = string.Empty;
        private string m_WorkingDir = string.Empty;
        private string m_Arguments = string.Empty;
        private string m_Verb;
        private ProgramType m_ProgramType = ProgramType.Service;
        private Image m_Icon;
        private List<Error> m_ErrorList = new List<Error>();

        public TaskService(string name)
        {
            m_Name = name;
            m_Controller = new ServiceController(name);
        }

        #region ITaskProgram Members

        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        public string Path
        {
            get { return m_Path; }
            set { m_Path = value; }
        }

        public string WorkingDir
        {
            get { return m_WorkingDir; }
            set { m_WorkingDir = value; }
        }

        public string Arguments
        {
            get { return m_Arguments; }
            set { m_Arguments = value; }
        }

        public string Verb
        {
            get { return m_Verb; }
            set { m_Verb = value; }
        }

        public ProgramType Type
        {
            get { return m_ProgramType; }
            set { m_ProgramType = value; }
        }

        public Image Icon
        {
            get { return m_Icon; }
            set { m_Icon = value; }
        }

        public List<Error> ErrorList
        {
            get { return m_ErrorList; }
            set { m_ErrorList = value; }
        }

        public bool IsRunning
        {
            // Start and Stop read this inside their try blocks, so an unknown service name or a
            // failed status query ends up in the log rather than reaching the caller.
            get { return m_Controller.Status == ServiceControllerStatus.Running; }
        }

        public string CompareName
        {
            // Matches the lower-case keys that SystemProfile uses, so "Spooler" and "spooler"
            // count as the same service.
            get { return Name.ToLower(); }
        }

        public void Start(bool isHighPriority)
        {
            Program.Log.Debug("Starting service " + Name);
            try
            {
                // Skips a service that is already running; the call returns without waiting for
                // the service to reach Running.
                if (!IsRunning)
                {
                    m_Controller.Start();
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so it never reaches the caller.
                Program.Log.Error("Error starting service " + Name, ex);
            }
        }

        public void Stop(Task.PromptForKill killPrompt)
        {
            Program.Log.Debug("Stopping service " + Name);
            try
            {
                // A service that is not running is left alone, and Stop returns without waiting
                // for Stopped.
                if (IsRunning)
                {
                    m_Controller.Stop();
                }
            }
            catch (Exception ex)
            {
                Program.Log.Error("Error stopping service " + Name, ex);
            }
        }

        /// <summary>
        /// Writes the same element as a TaskProgram, typed as a service
        /// </summary>
        public void ToXML(XmlTextWriter writer)
        {
            // Writing through TaskProgram gives services and programs one element format; only the
            // name and the Service type carry over.
            TaskProgram program = new TaskProgram(Name);
            program.Type = ProgramType.Service;
            program.ToXML(writer);
        }

        #endregion
    }
}
