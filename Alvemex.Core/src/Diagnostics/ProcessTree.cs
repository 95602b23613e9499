using System.Runtime.InteropServices;

namespace Alvemex.Core.Diagnostics;

/// <summary>
/// Parent-process lookup for the mpv process tree, whose ffmpeg worker children must be included in CPU measurement.
/// </summary>
public static class ProcessTree
{
    private const uint TH32CS_SNAPPROCESS = 0x00000002;

    /// <summary>
    /// The layout must match the native PROCESSENTRY32W exactly. Sequential Unicode order, with the
    /// pointer-sized heap id as nint, makes Marshal.SizeOf give the size the API checks through
    /// dwSize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32W
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        /// <summary>
        /// MAX_PATH wide characters, inline in the struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(nint snap, ref PROCESSENTRY32W e);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(nint snap, ref PROCESSENTRY32W e);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);

    /// <summary>
    /// One snapshot of every live process as (pid, parent pid) pairs. Lets a whole tree walk use
    /// a single ~ms OS call instead of one Process-handle roundtrip per candidate.
    /// </summary>
    public static List<(int Pid, int ParentPid)> Snapshot()
    {
        // Returns an empty list, never throws, when the snapshot cannot be taken.
        List<(int, int)> list = new();
        nint snap = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
        // Failure is reported as INVALID_HANDLE_VALUE (-1); zero is also treated as failure.
        if (snap == nint.Zero || snap == new nint(-1))
        {
            return list;
        }

        try
        {
            // dwSize must be set before the first call, or Process32FirstW rejects the struct.
            PROCESSENTRY32W e = new() { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>() };
            if (Process32FirstW(snap, ref e))
            {
                do
                {
                    // PIDs are reused, so a parent id may name a process that has exited or a
                    // later unrelated one. Callers walking the tree should allow for that.
                    list.Add(((int)e.th32ProcessID, (int)e.th32ParentProcessID));
                }
                while (Process32NextW(snap, ref e));
            }
        }
        finally
        {
            // The snapshot handle is released on every path, including a throw during enumeration.
            CloseHandle(snap);
        }

        return list;
    }
}
