using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace BoplReborn.Abilities;

/// <summary>
/// The native open-file dialog, several ZIP files at once. Where comdlg32 does not exist the call
/// throws DllNotFoundException, which the editor reports as "could not open the picker".
/// </summary>
internal static class ArenaFilePicker
{
    private const int AllowMultiSelect = 0x200, PathMustExist = 0x800, FileMustExist = 0x1000,
        Explorer = 0x80000, NoChangeDir = 0x8;
    private const int BufferChars = 32768;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenFileName
    {
        public int lStructSize;
        public IntPtr hwndOwner, hInstance;
        public string lpstrFilter;
        public IntPtr lpstrCustomFilter;
        public int nMaxCustFilter, nFilterIndex;
        public IntPtr lpstrFile;
        public int nMaxFile;
        public IntPtr lpstrFileTitle;
        public int nMaxFileTitle;
        public string? lpstrInitialDir, lpstrTitle;
        public int Flags;
        public short nFileOffset, nFileExtension;
        public string? lpstrDefExt;
        public IntPtr lCustData, lpfnHook, lpTemplateName, pvReserved;
        public int dwReserved, FlagsEx;
    }

    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetOpenFileNameW")]
    private static extern bool GetOpenFileName(ref OpenFileName dialog);

    [DllImport("comdlg32.dll")]
    private static extern int CommDlgExtendedError();

    /// <summary>
    /// Empty when the player cancels; a dialog failure throws Win32Exception with its code.
    /// </summary>
    internal static string[] Select()
    {
        IntPtr buffer = Marshal.AllocHGlobal(BufferChars * 2);
        try
        {
            Marshal.WriteInt16(buffer, 0);
            var dialog = new OpenFileName
            {
                lStructSize = Marshal.SizeOf<OpenFileName>(),
                lpstrFilter = "ZIP archives\0*.zip\0\0",
                nFilterIndex = 1,
                lpstrFile = buffer,
                nMaxFile = BufferChars,
                lpstrTitle = "Import map ZIP",
                Flags = AllowMultiSelect | Explorer | PathMustExist | FileMustExist | NoChangeDir
            };
            if (!GetOpenFileName(ref dialog))
            {
                int code = CommDlgExtendedError();
                if (code == 0) return Array.Empty<string>();
                throw new Win32Exception(code);
            }
            // One file gives its full path; several give the folder, then each name, all
            // separated by NUL and ended by an empty string.
            var parts = new List<string>();
            for (int offset = 0; ; )
            {
                string part = Marshal.PtrToStringUni(buffer + offset * 2) ?? "";
                if (part.Length == 0) break;
                parts.Add(part);
                offset += part.Length + 1;
            }
            if (parts.Count <= 1) return parts.ToArray();
            return parts.GetRange(1, parts.Count - 1).ConvertAll(name => Path.Combine(parts[0], name)).ToArray();
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
}
