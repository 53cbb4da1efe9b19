using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;

namespace SingleTask
{
    /// <summary>
    /// A program, file or service that a task keeps running
    /// </summary>
    public interface ITaskProgram
    {
        string Name { get; set; }
        string Path { get; set; }
        string WorkingDir { get; set; }
        string Arguments { get; set; }
        string Verb { get; set; }
        ProgramType Type { get; set; }
        Image Icon { get; set; }
        List<Error> ErrorList { get; set; }
        bool IsRunning { get; }
        /// <summary>
        /// Lower-case name that decides whether two programs are the same
        /// </summary>
        string CompareName { get; }
        void Start(bool isHighPriority);
        void Stop(Task.PromptForKill killPrompt);
        /// <summary>
        /// Writes the taskprogram element; the caller writes the parent
        /// </summary>
        void ToXML(XmlTextWriter writer);
    }
}
