// Stand-in for the shortcut object of Windows Script Host (a COM class, not on this machine): reads
// a .lnk and writes it back with a new working directory, per the Shell Link Binary File Format.
using System;
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        /// <summary>
        /// This CreateShortcut reads the .lnk at once, so a path with no file throws
        /// FileNotFoundException; the Windows Script Host one instead returns an empty shortcut
        /// that Save then writes as a new file.
        /// </summary>
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(Path.GetFullPath(pathLink));
        }
    }

    public class WshShortcut : IWshShortcut
    {
        private const int LinkFlagsOffset = 20;
        private const uint HasLinkTargetIDList = 0x1;
        private const uint HasLinkInfo = 0x2;
        private const uint HasName = 0x4;
        private const uint HasRelativePath = 0x8;
        private const uint HasWorkingDir = 0x10;
        private const uint IsUnicode = 0x80;

        private readonly byte[] beforeWorkingDir;
        private readonly byte[] afterWorkingDir;
        private readonly Encoding encoding;
        private readonly int charSize;

        public WshShortcut(string fullName)
        {
            FullName = fullName;
            byte[] data = File.ReadAllBytes(fullName);
            uint linkFlags = BitConverter.ToUInt32(data, LinkFlagsOffset);
            bool isUnicode = (linkFlags & IsUnicode) != 0;
            encoding = isUnicode ? Encoding.Unicode : Encoding.GetEncoding(28591);
            charSize = isUnicode ? 2 : 1;

            int offset = 0x4C;
            if ((linkFlags & HasLinkTargetIDList) != 0)
            {
                offset += 2 + BitConverter.ToUInt16(data, offset);
            }
            if ((linkFlags & HasLinkInfo) != 0)
            {
                offset += (int)BitConverter.ToUInt32(data, offset);
            }
            if ((linkFlags & HasName) != 0)
            {
                offset += StringDataSize(data, offset);
            }
            if ((linkFlags & HasRelativePath) != 0)
            {
                offset += StringDataSize(data, offset);
            }

            int end = offset;
            WorkingDirectory = "";
            if ((linkFlags & HasWorkingDir) != 0)
            {
                end += StringDataSize(data, offset);
                WorkingDirectory = encoding.GetString(data, offset + 2, end - offset - 2);
            }

            beforeWorkingDir = new byte[offset];
            Array.Copy(data, beforeWorkingDir, offset);
            afterWorkingDir = new byte[data.Length - end];
            Array.Copy(data, end, afterWorkingDir, 0, afterWorkingDir.Length);
        }

        public string FullName { get; }

        public string WorkingDirectory { get; set; }

        // The vtable gaps of the interop interface stand for members this class leaves out.
        void IWshShortcut._VtblGap1_13()
        {
        }

        void IWshShortcut._VtblGap2_1()
        {
        }

        public void Save()
        {
            uint linkFlags = BitConverter.ToUInt32(beforeWorkingDir, LinkFlagsOffset) | HasWorkingDir;
            using (var writer = new BinaryWriter(File.Create(FullName)))
            {
                writer.Write(beforeWorkingDir, 0, LinkFlagsOffset);
                writer.Write(linkFlags);
                writer.Write(beforeWorkingDir, LinkFlagsOffset + 4, beforeWorkingDir.Length - LinkFlagsOffset - 4);
                writer.Write((ushort)WorkingDirectory.Length);
                writer.Write(encoding.GetBytes(WorkingDirectory));
                writer.Write(afterWorkingDir);
            }
        }

        private int StringDataSize(byte[] data, int offset)
        {
            return 2 + BitConverter.ToUInt16(data, offset) * charSize;
        }
    }
}
