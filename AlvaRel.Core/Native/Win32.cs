using System.Runtime.InteropServices;
using System.Text;

namespace AlvaRel.Core.Native;

/// <summary>
/// Thin wrappers over the Windows APIs the app needs. Every wrapper catches its own failure (a
/// missing DLL, a denied handle) and returns false, null or 0, because each caller has a fallback.
/// </summary>
public static class Win32
{
    public const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;

    // ======================================================================
    // RECYCLE BIN (shell32 SHFileOperation)
    // ======================================================================

    private const uint FO_DELETE = 0x0003;
    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOERRORUI = 0x0400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)]
        public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    /// <summary>
    /// Moves a file or folder to the Recycle Bin without any dialog.
    /// </summary>
    public static bool SendToRecycleBin(string path)
    {
        try
        {
            var op = new SHFILEOPSTRUCT
            {
                wFunc = FO_DELETE,
                // pFrom is a list of paths ended by an extra null character.
                pFrom = Path.GetFullPath(path) + '\0',
                fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI
            };
            return SHFileOperation(ref op) == 0 && !op.fAnyOperationsAborted;
        }
        catch
        {
            return false;
        }
    }

    // ======================================================================
    // REBOOT DELETE (kernel32 MoveFileEx)
    // ======================================================================

    [DllImport("kernel32.dll", EntryPoint = "MoveFileExW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool MoveFileExNative(string lpExistingFileName, string? lpNewFileName, int dwFlags);

    public static bool MoveFileEx(string existingFileName, string? newFileName, int flags)
    {
        try
        {
            return MoveFileExNative(existingFileName, newFileName, flags);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Marks the path for deletion at the next restart.
    /// </summary>
    public static bool ScheduleDeleteOnReboot(string path) => MoveFileEx(path, null, MOVEFILE_DELAY_UNTIL_REBOOT);

    // ======================================================================
    // AUTHENTICODE (wintrust WinVerifyTrust)
    // ======================================================================

    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

    /// <summary>
    /// True when the file carries a valid embedded Authenticode signature.
    /// </summary>
    public static bool VerifyEmbeddedSignature(string path)
    {
        IntPtr pFile = IntPtr.Zero;
        try
        {
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = path
            };
            pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            Marshal.StructureToPtr(fileInfo, pFile, false);

            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2,          // WTD_UI_NONE
                fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                dwUnionChoice = 1,       // WTD_CHOICE_FILE
                pFile = pFile,
                dwStateAction = 0,       // WTD_STATEACTION_IGNORE
                dwProvFlags = 0x1000     // WTD_CACHE_ONLY_URL_RETRIEVAL
            };
            return WinVerifyTrust(new IntPtr(-1), WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data) == 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (pFile != IntPtr.Zero)
            {
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFile);
                Marshal.FreeHGlobal(pFile);
            }
        }
    }

    // ======================================================================
    // PROCESS PATH (kernel32 QueryFullProcessImageName)
    // ======================================================================

    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(IntPtr hProcess, int dwFlags, StringBuilder lpExeName, ref int lpdwSize);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr hObject);

    /// <summary>
    /// Full path of the process's executable, or null when it cannot be read.
    /// </summary>
    public static string? GetProcessPath(int pid)
    {
        IntPtr handle = IntPtr.Zero;
        try
        {
            handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (handle == IntPtr.Zero) return null;
            var sb = new StringBuilder(1024);
            int size = sb.Capacity;
            return QueryFullProcessImageName(handle, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            if (handle != IntPtr.Zero)
            {
                try { CloseHandle(handle); } catch { }
            }
        }
    }

    // ======================================================================
    // WINDOW POSITION (user32 SetWindowPos)
    // ======================================================================

    [DllImport("user32.dll", EntryPoint = "SetWindowPos", SetLastError = true)]
    private static extern bool SetWindowPosNative(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);

    public static bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags)
    {
        try
        {
            return SetWindowPosNative(hWnd, hWndInsertAfter, x, y, cx, cy, flags);
        }
        catch
        {
            return false;
        }
    }

    // ======================================================================
    // SYSTEM RESTORE (srclient SRSetRestorePointW)
    // ======================================================================

    private const int BEGIN_SYSTEM_CHANGE = 100;
    private const int END_SYSTEM_CHANGE = 101;
    private const int APPLICATION_UNINSTALL = 1;

    /// <summary>
    /// Packed at one byte like STATEMGRSTATUS; the description is a fixed 256-character buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    private struct RESTOREPOINTINFO
    {
        public int dwEventType;
        public int dwRestorePtType;
        public long llSequenceNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szDescription;
    }

    [DllImport("srclient.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SRSetRestorePointW(ref RESTOREPOINTINFO pRestorePtSpec, out STATEMGRSTATUS pSMgrStatus);

    /// <summary>
    /// Creates a System Restore point of the "application uninstall" kind; false when System
    /// Restore is off, not permitted or not present.
    /// </summary>
    public static bool CreateRestorePoint(string description)
    {
        try
        {
            var info = new RESTOREPOINTINFO
            {
                dwEventType = BEGIN_SYSTEM_CHANGE,
                dwRestorePtType = APPLICATION_UNINSTALL,
                szDescription = description
            };
            if (!SRSetRestorePointW(ref info, out var status) || status.nStatus != 0) return false;

            // The change is closed at once with the sequence number the begin call handed out.
            info.dwEventType = END_SYSTEM_CHANGE;
            info.llSequenceNumber = status.llSequenceNumber;
            return SRSetRestorePointW(ref info, out status) && status.nStatus == 0;
        }
        catch
        {
            return false;
        }
    }

    // ======================================================================
    // PE HEADER
    // ======================================================================

    /// <summary>
    /// Reads the Machine field of a PE file's COFF header (0x014c x86, 0x8664 x64, 0xaa64 ARM64);
    /// 0 when the file is not a readable PE image.
    /// </summary>
    public static ushort GetPeArchitecture(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var reader = new BinaryReader(fs);
            if (fs.Length < 0x40 || reader.ReadUInt16() != 0x5A4D) return 0; // "MZ"

            // e_lfanew at 0x3C points to the "PE\0\0" signature; Machine follows it.
            fs.Position = 0x3C;
            int peOffset = reader.ReadInt32();
            if (peOffset <= 0 || peOffset + 6 > fs.Length) return 0;
            fs.Position = peOffset;
            if (reader.ReadUInt32() != 0x00004550) return 0; // "PE\0\0"
            return reader.ReadUInt16();
        }
        catch
        {
            return 0;
        }
    }
}
