// Stand-in for the Windows shell's COM interop (Shell32), which this machine does not have.
// It offers the one pair of verbs that SingleTask uses: pinning a link to the Start Menu, and
// unpinning it. A pin is a copy of the link in the folder where Windows keeps Start Menu pins.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Shell32
{
    public interface Shell
    {
        Folder NameSpace(object dir);
    }

    public class ShellClass : Shell
    {
        /// <summary>
        /// The folder at the given path; null where there is none
        /// </summary>
        public Folder NameSpace(object dir)
        {
            string path = dir.ToString();
            return Directory.Exists(path) ? new Folder(path) : null;
        }
    }

    public class Folder
    {
        private readonly string m_Path;

        internal Folder(string path)
        {
            m_Path = path;
        }

        /// <summary>
        /// The file of that name in this folder; null where there is none
        /// </summary>
        public FolderItem ParseName(string name)
        {
            string path = Path.Combine(m_Path, name);
            return File.Exists(path) ? new FolderItem(path) : null;
        }
    }

    public class FolderItem
    {
        internal const string PIN_VERB = "P&in to Start Menu";
        internal const string UNPIN_VERB = "Unp&in from Start Menu";
        private readonly string m_Path;

        internal FolderItem(string path)
        {
            m_Path = path;
        }

        /// <summary>
        /// Where the pin of this file is kept
        /// </summary>
        internal string PinPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft",
                    "Internet Explorer", "Quick Launch", "User Pinned", "StartMenu", Path.GetFileName(m_Path));
            }
        }

        /// <summary>
        /// Pin for a file that is not pinned, unpin for one that is
        /// </summary>
        public FolderItemVerbs Verbs()
        {
            return new FolderItemVerbs(new FolderItemVerb(this, File.Exists(PinPath) ? UNPIN_VERB : PIN_VERB));
        }

        internal void Pin()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PinPath));
            File.Copy(m_Path, PinPath, true);
        }

        internal void Unpin()
        {
            File.Delete(PinPath);
        }
    }

    public class FolderItemVerbs : IEnumerable
    {
        private readonly List<FolderItemVerb> m_Verbs = new List<FolderItemVerb>();

        internal FolderItemVerbs(params FolderItemVerb[] verbs)
        {
            m_Verbs.AddRange(verbs);
        }

        public IEnumerator GetEnumerator()
        {
            return m_Verbs.GetEnumerator();
        }
    }

    public class FolderItemVerb
    {
        private readonly FolderItem m_Item;
        private readonly string m_Name;

        internal FolderItemVerb(FolderItem item, string name)
        {
            m_Item = item;
            m_Name = name;
        }

        public string Name
        {
            get { return m_Name; }
        }

        public void DoIt()
        {
            if (m_Name == FolderItem.PIN_VERB)
            {
                m_Item.Pin();
            }
            else
            {
                m_Item.Unpin();
            }
        }
    }
}
