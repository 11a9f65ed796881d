using System;
using System.IO;
using System.Text;

namespace UpdaterClassLibrary.Helpers
{
    /// <summary>
    /// Writes a Windows shell link (.lnk) file in the MS-SHLLINK binary layout: the header, a
    /// LinkInfo holding the target path, then the working directory, arguments and icon location
    /// as Unicode strings.
    /// </summary>
    public class Shortcut
    {
        public string Path;
        public string Arguments;
        public string IconLocation;
        public int IconID;
        public string WorkingDirectory;

        private const uint HasLinkInfo = 0x02;
        private const uint HasWorkingDir = 0x10;
        private const uint HasArguments = 0x20;
        private const uint HasIconLocation = 0x40;
        private const uint IsUnicode = 0x80;

        public void Save(string fileName)
        {
            uint flags = HasLinkInfo | IsUnicode;
            if (!String.IsNullOrEmpty(WorkingDirectory)) flags |= HasWorkingDir;
            if (!String.IsNullOrEmpty(Arguments)) flags |= HasArguments;
            if (!String.IsNullOrEmpty(IconLocation)) flags |= HasIconLocation;

            using (BinaryWriter bw = new BinaryWriter(File.Create(fileName)))
            {
                // ShellLinkHeader, 76 bytes
                bw.Write(0x4C);
                bw.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                bw.Write(flags);
                bw.Write(0);                // FileAttributes
                bw.Write(new byte[24]);     // creation, access and write times
                bw.Write(0);                // FileSize
                bw.Write(IconID);
                bw.Write(1);                // ShowCommand: SW_SHOWNORMAL
                bw.Write(new byte[12]);     // HotKey and reserved fields

                // LinkInfo with a VolumeID and the LocalBasePath
                byte[] basePath = Encoding.Default.GetBytes(Path + "\0");
                const int headerSize = 0x1C, volumeIdSize = 0x11;
                bw.Write(headerSize + volumeIdSize + basePath.Length + 1);
                bw.Write(headerSize);
                bw.Write(1);                // VolumeIDAndLocalBasePath
                bw.Write(headerSize);       // VolumeIDOffset
                bw.Write(headerSize + volumeIdSize);
                bw.Write(0);                // CommonNetworkRelativeLinkOffset
                bw.Write(headerSize + volumeIdSize + basePath.Length);
                bw.Write(volumeIdSize);
                bw.Write(3);                // DRIVE_FIXED
                bw.Write(0);                // DriveSerialNumber
                bw.Write(0x10);             // VolumeLabelOffset
                bw.Write((byte)0);          // empty volume label
                bw.Write(basePath);
                bw.Write((byte)0);          // empty CommonPathSuffix

                // StringData
                if ((flags & HasWorkingDir) != 0) WriteString(bw, WorkingDirectory);
                if ((flags & HasArguments) != 0) WriteString(bw, Arguments);
                if ((flags & HasIconLocation) != 0) WriteString(bw, IconLocation);

                bw.Write(0);                // ExtraData terminal block
            }
        }

        private static void WriteString(BinaryWriter bw, string s)
        {
            bw.Write((ushort)s.Length);
            bw.Write(Encoding.Unicode.GetBytes(s));
        }
    }
}
