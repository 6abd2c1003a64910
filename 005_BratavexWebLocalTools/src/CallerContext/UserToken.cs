using System;
using System.Runtime.InteropServices;

namespace Bratavex.WebLocal.Tools.CallerContext
{
    /// <summary>
    /// The primary token of the user logged on to a session, from WTSQueryUserToken. Token is Zero
    /// when the session has no user. Dispose closes it.
    /// </summary>
    public class UserToken : IDisposable
    {
        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSQueryUserToken(int SessionId, out IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hObject);

        public IntPtr Token { get; private set; }

        public UserToken(int sessionId)
        {
            IntPtr token;
            Token = WTSQueryUserToken(sessionId, out token) ? token : IntPtr.Zero;
        }

        public void Dispose()
        {
            if (Token != IntPtr.Zero)
                CloseHandle(Token);
            Token = IntPtr.Zero;
        }
    }
}
