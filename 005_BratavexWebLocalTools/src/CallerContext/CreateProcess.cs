/*
 * Starts a command line as the user of a given token, in that user's interactive desktop, and
 * returns it as a Process. Launch fills a STARTUPINFO and calls CreateProcessAsUser. It then looks
 * up the new process by its id and, in every case, closes the process and thread handles that the
 * call returned.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Bratavex.WebLocal.Tools.CallerContext
{
    /// <summary>
    /// Starts a command line as the user of a token, with CreateProcessAsUser.
    /// </summary>
    public static class CreateProcess
    {
        [StructLayout(LayoutKind.Sequential)]
        struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, StringBuilder lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
                                               bool bInheritHandles, int dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        public static Process Launch(IntPtr token, string commandLine)
        {
            // cb must hold the struct's own size. lpDesktop names the interactive window station
            // and its default desktop, so the process can show windows to the logged-on user.
            var si = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)), lpDesktop = @"winsta0\default" };
            PROCESS_INFORMATION pi;
            // The command line is passed in a StringBuilder because CreateProcessAsUser may write
            // into that buffer. Null environment and directory give the new process the caller's.
            // On failure, Win32Exception reads the last error that SetLastError keeps.
            if (!CreateProcessAsUser(token, null, new StringBuilder(commandLine), IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, null, ref si, out pi))
                throw new Win32Exception();
            try
            {
                // The lookup can throw if the process has already exited. Even then the finally
                // still closes both handles.
                return Process.GetProcessById(pi.dwProcessId);
            }
            finally
            {
                UserToken.CloseHandle(pi.hThread);
                UserToken.CloseHandle(pi.hProcess);
            }
        }
    }
}
