/*
 * Resolves a process ID to the full path of its executable through kernel32. It opens the process
 * with limited query rights, reads the image name, and closes the handle even on failure. Win32
 * failures surface as Win32Exception carrying the last error code.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SyraTix
{
    /// <summary>
    /// Thin P/Invoke into kernel32 — just enough to turn a PID back into its
    /// executable path.
    /// </summary>
    public static class ProcessIdentity
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int id);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr handle, int flags,
                                                             StringBuilder path, ref int size);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Query-limited access is enough for QueryFullProcessImageName.
        /// </summary>
        private const uint QueryLimited = 0x1000; // PROCESS_QUERY_LIMITED_INFORMATION

        /// <summary>Full on-disk path of the process with the given PID.</summary>
        public static string PathOf(int id)
        {
            IntPtr h = OpenProcess(QueryLimited, false, id);
            // OpenProcess returns a null handle on failure, such as an exited process or denied
            // access.
            if (h == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(
                Marshal.GetLastWin32Error());
            try
            {
                // cap is in characters and is passed by ref: going in it is the buffer size, and
                // coming back it is the number of characters written.
                int cap = 32768;
                var sb  = new StringBuilder(cap);
                // Flags 0 asks for a Win32 path such as C:\..., not a native device path.
                if (!QueryFullProcessImageName(h, 0, sb, ref cap))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                return sb.ToString();
            }
            finally { CloseHandle(h); }
        }
    }
}
