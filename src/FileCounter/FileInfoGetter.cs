/*
 * Asks the Windows shell for the type name of a path, such as the description shown for an
 * extension. SHGFI_USEFILEATTRIBUTES makes the shell answer from the name and the given normal
 * attribute, so the file does not need to exist.
 */
using System;
using System.Runtime.InteropServices;

namespace ElreRo.Hub.FileCounter
{
    internal static class FileInfoGetter
    {
        /// <summary>
        /// The layout must match the native SHFILEINFO; the fixed string sizes of 260 and 80
        /// characters are part of that layout.
        /// </summary>
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        };

        public static class FILE_ATTRIBUTE
        {
            public const uint FILE_ATTRIBUTE_NORMAL = 0x80;
        }

        public static class SHGFI
        {
            public const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
            public const uint SHGFI_TYPENAME = 0x000000400;
        }

        [DllImport("shell32.dll")]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);

        public static string GetFileType(string path)
        {
            SHFILEINFO fileInfo = new SHFILEINFO();
            uint flagAttr = FILE_ATTRIBUTE.FILE_ATTRIBUTE_NORMAL;
            uint flagType = SHGFI.SHGFI_USEFILEATTRIBUTES | SHGFI.SHGFI_TYPENAME;
                               
            // The return value is not checked; the method returns whatever the type-name field
            // holds after the call.
            SHGetFileInfo(path, flagAttr, ref fileInfo, (uint)Marshal.SizeOf(fileInfo), flagType);
         
            return fileInfo.szTypeName;
        }
    }
}
