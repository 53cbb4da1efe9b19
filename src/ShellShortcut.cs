/*
 * Reads and writes Windows shortcut files. The constructor parses an existing file into four
 * strings: the target path from LinkInfo, plus working folder, arguments and icon path. Save
 * writes a new file from those four strings alone, so a read file's ID list, name, relative path
 * and extra data are not kept. Read and Save must agree on string order and width: Save always
 * sets the Unicode flag, and Read honours whichever width the file declares.
 */
using System;
using System.IO;
using System.Text;

namespace SingleTask
{
    /// <summary>
    /// A shell link (.lnk) file in the Shell Link binary format: the header, the LinkInfo that
    /// holds the target's local path, and the string data (working folder, arguments, icon).
    /// </summary>
    public class ShellShortcut
    {
        /// <summary>
        /// 0x4C is 76: both the value of the header's own size field and the offset where the
        /// optional parts begin.
        /// </summary>
        private const int HEADER_SIZE = 0x4C;
        private static readonly Guid LINK_CLSID = new Guid("00021401-0000-0000-C000-000000000046");
        // LinkFlags
        private const int HAS_LINK_TARGET_ID_LIST = 0x01;
        private const int HAS_LINK_INFO = 0x02;
        private const int HAS_NAME = 0x04;
        private const int HAS_RELATIVE_PATH = 0x08;
        private const int HAS_WORKING_DIR = 0x10;
        private const int HAS_ARGUMENTS = 0x20;
        private const int HAS_ICON_LOCATION = 0x40;
        private const int IS_UNICODE = 0x80;
        // LinkInfoFlags
        private const int VOLUME_ID_AND_LOCAL_BASE_PATH = 0x01;
        /// <summary>
        /// 0x24 is 36, a LinkInfo header that includes the two Unicode offset fields; ReadLinkInfo
        /// treats any header this size or larger as having them.
        /// </summary>
        private const int LINK_INFO_HEADER_SIZE = 0x24;
        /// <summary>
        /// 17 bytes: four ints plus the single zero byte of an empty label.
        /// </summary>
        private const int VOLUME_ID_SIZE = 0x11;
        private const int DRIVE_FIXED = 3;
        private const int SW_SHOWNORMAL = 1;

        private readonly string m_LinkPath;
        private string m_Path = string.Empty;
        private string m_Arguments = string.Empty;
        private string m_WorkingDirectory = string.Empty;
        private string m_IconPath = string.Empty;

        /// <summary>
        /// Reads the link file where it exists; absent values read as empty strings
        /// </summary>
        public ShellShortcut(string linkPath)
        {
            // A missing file leaves every value empty, so a new shortcut can be filled in and
            // saved.
            m_LinkPath = linkPath;
            if (File.Exists(linkPath))
            {
                // Read can throw on a bad header or a truncated file; the using block still closes
                // the stream.
                using (BinaryReader reader = new BinaryReader(File.OpenRead(linkPath)))
                {
                    Read(reader);
                }
            }
        }

        public string Path
        {
            get { return m_Path; }
            // Null becomes empty so that Save's Length checks never meet a null.
            set { m_Path = value ?? string.Empty; }
        }

        public string Arguments
        {
            get { return m_Arguments; }
            set { m_Arguments = value ?? string.Empty; }
        }

        public string WorkingDirectory
        {
            get { return m_WorkingDirectory; }
            set { m_WorkingDirectory = value ?? string.Empty; }
        }

        public string IconPath
        {
            get { return m_IconPath; }
            set { m_IconPath = value ?? string.Empty; }
        }

        private void Read(BinaryReader reader)
        {
            // Checks both the size field and the 16-byte class identifier that follows it.
            if (reader.ReadInt32() != HEADER_SIZE || new Guid(reader.ReadBytes(16)) != LINK_CLSID)
            {
                throw new InvalidDataException(m_LinkPath + " is not a shell link");
            }
            int flags = reader.ReadInt32();
            // Seeks past the times, size, icon index and the other header fields that are not
            // used.
            reader.BaseStream.Position = HEADER_SIZE;
            if ((flags & HAS_LINK_TARGET_ID_LIST) != 0)
            {
                // The ID list begins with its byte count as a ushort; it is skipped because the
                // path comes from LinkInfo.
                int idListSize = reader.ReadUInt16();
                reader.BaseStream.Position += idListSize;
            }
            if ((flags & HAS_LINK_INFO) != 0)
            {
                ReadLinkInfo(reader);
            }
            bool isUnicode = (flags & IS_UNICODE) != 0;
            if ((flags & HAS_NAME) != 0)
            {
                // The name and relative path are read only to move past them; their values are
                // dropped.
                ReadString(reader, isUnicode);
            }
            if ((flags & HAS_RELATIVE_PATH) != 0)
            {
                ReadString(reader, isUnicode);
            }
            if ((flags & HAS_WORKING_DIR) != 0)
            {
                // The strings must be read in this order, the same order Save writes them.
                m_WorkingDirectory = ReadString(reader, isUnicode);
            }
            if ((flags & HAS_ARGUMENTS) != 0)
            {
                m_Arguments = ReadString(reader, isUnicode);
            }
            if ((flags & HAS_ICON_LOCATION) != 0)
            {
                m_IconPath = ReadString(reader, isUnicode);
            }
        }

        /// <summary>
        /// The target is the local base path, in Unicode where the link has it, followed by the
        /// common path suffix
        /// </summary>
        private void ReadLinkInfo(BinaryReader reader)
        {
            // Every offset inside LinkInfo counts from this position.
            long start = reader.BaseStream.Position;
            int size = reader.ReadInt32();
            int headerSize = reader.ReadInt32();
            int linkInfoFlags = reader.ReadInt32();
            // Skips the VolumeID offset; the next skipped read is the network link offset.
            reader.ReadInt32();
            int localBasePathOffset = reader.ReadInt32();
            reader.ReadInt32();
            int commonPathSuffixOffset = reader.ReadInt32();
            if ((linkInfoFlags & VOLUME_ID_AND_LOCAL_BASE_PATH) != 0)
            {
                // Offsets of 0x24 or more add the Unicode offsets, and the Unicode copy of the
                // path is read in preference.
                if (headerSize >= LINK_INFO_HEADER_SIZE)
                {
                    int localBasePathOffsetUnicode = reader.ReadInt32();
                    int commonPathSuffixOffsetUnicode = reader.ReadInt32();
                    m_Path = ReadTerminated(reader, start + localBasePathOffsetUnicode, true) +
                        ReadTerminated(reader, start + commonPathSuffixOffsetUnicode, true);
                }
                else
                {
                    m_Path = ReadTerminated(reader, start + localBasePathOffset, false) +
                        ReadTerminated(reader, start + commonPathSuffixOffset, false);
                }
            }
            // ReadTerminated leaves the stream somewhere inside the block, so this seek puts it at
            // the string data that follows LinkInfo.
            reader.BaseStream.Position = start + size;
        }

        private static string ReadTerminated(BinaryReader reader, long position, bool isUnicode)
        {
            reader.BaseStream.Position = position;
            MemoryStream bytes = new MemoryStream();
            int width = isUnicode ? 2 : 1;
            byte[] character = reader.ReadBytes(width);
            // Stops at a unit that is all zero bytes or at a short read at end of stream, so the
            // terminator is never part of the result.
            while (character.Length == width && Array.Exists(character, b => b != 0))
            {
                bytes.Write(character, 0, width);
                character = reader.ReadBytes(width);
            }
            return (isUnicode ? Encoding.Unicode : Encoding.Default).GetString(bytes.ToArray());
        }

        private static string ReadString(BinaryReader reader, bool isUnicode)
        {
            // The count is in characters: five Unicode characters take 10 bytes.
            int count = reader.ReadUInt16();
            byte[] bytes = reader.ReadBytes(isUnicode ? count * 2 : count);
            return (isUnicode ? Encoding.Unicode : Encoding.Default).GetString(bytes);
        }

        /// <summary>
        /// Writes the link file: header, LinkInfo with the target's path, then the strings that
        /// are set
        /// </summary>
        public void Save()
        {
            // No ID list, name or relative path is ever written, so LinkInfo follows the 76-byte
            // header directly.
            int flags = HAS_LINK_INFO | IS_UNICODE;
            flags |= m_WorkingDirectory.Length > 0 ? HAS_WORKING_DIR : 0;
            flags |= m_Arguments.Length > 0 ? HAS_ARGUMENTS : 0;
            flags |= m_IconPath.Length > 0 ? HAS_ICON_LOCATION : 0;
            // File.Create overwrites an existing link.
            using (BinaryWriter writer = new BinaryWriter(File.Create(m_LinkPath)))
            {
                writer.Write(HEADER_SIZE);
                writer.Write(LINK_CLSID.ToByteArray());
                writer.Write(flags);
                // The 24 zero bytes after the attributes are the creation, access and write times.
                writer.Write((int)FileAttributes.Normal);
                writer.Write(new byte[24]);
                // File size, icon index, show command, hot key and the reserved fields
                writer.Write(0);
                writer.Write(0);
                // The 12 bytes after this cover the hot key and the reserved fields, ending the
                // header at 76 bytes.
                writer.Write(SW_SHOWNORMAL);
                writer.Write(new byte[12]);
                WriteLinkInfo(writer);
                WriteString(writer, m_WorkingDirectory);
                WriteString(writer, m_Arguments);
                WriteString(writer, m_IconPath);
                // Terminal block of the extra data
                writer.Write(0);
            }
        }

        private void WriteLinkInfo(BinaryWriter writer)
        {
            byte[] ansiPath = Encoding.Default.GetBytes(m_Path + "\0");
            byte[] unicodePath = Encoding.Unicode.GetBytes(m_Path + "\0");
            // For a path of C:\a.exe (8 characters), the ANSI path with its terminator is 9 bytes
            // at 36 + 17 = 53, so commonPathSuffixOffset is 62.
            int localBasePathOffset = LINK_INFO_HEADER_SIZE + VOLUME_ID_SIZE;
            int commonPathSuffixOffset = localBasePathOffset + ansiPath.Length;
            // The byte at 62 is the empty ANSI suffix, so the Unicode path starts at 63. It takes
            // 18 bytes, which puts the Unicode suffix at 81.
            int localBasePathOffsetUnicode = commonPathSuffixOffset + 1;
            int commonPathSuffixOffsetUnicode = localBasePathOffsetUnicode + unicodePath.Length;
            // Total size is the Unicode suffix offset plus its 2-byte empty terminator: 83 in the
            // example.
            writer.Write(commonPathSuffixOffsetUnicode + 2);
            writer.Write(LINK_INFO_HEADER_SIZE);
            writer.Write(VOLUME_ID_AND_LOCAL_BASE_PATH);
            // The VolumeID starts right after the 36-byte header.
            writer.Write(LINK_INFO_HEADER_SIZE);
            writer.Write(localBasePathOffset);
            writer.Write(0);
            writer.Write(commonPathSuffixOffset);
            writer.Write(localBasePathOffsetUnicode);
            writer.Write(commonPathSuffixOffsetUnicode);
            // VolumeID of a fixed drive with an empty label
            writer.Write(VOLUME_ID_SIZE);
            writer.Write(DRIVE_FIXED);
            writer.Write(0);
            // Label offset 16 points past the four ints, at the block's last byte, which is zero,
            // so the label is empty.
            writer.Write(0x10);
            writer.Write((byte)0);
            writer.Write(ansiPath);
            writer.Write((byte)0);
            writer.Write(unicodePath);
            writer.Write((short)0);
        }

        /// <summary>
        /// A string that is set, as the flags that Save sets for it say
        /// </summary>
        private static void WriteString(BinaryWriter writer, string value)
        {
            // Empty values are not written at all; this matches Save leaving their flags clear.
            if (value.Length > 0)
            {
                // The count is characters, and the UTF-16 bytes that follow take twice that; this
                // matches the Unicode flag Save always sets.
                writer.Write((ushort)value.Length);
                writer.Write(Encoding.Unicode.GetBytes(value));
            }
        }
    }
}
