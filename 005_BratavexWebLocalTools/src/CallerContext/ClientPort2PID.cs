using System;
using System.Runtime.InteropServices;

namespace Bratavex.WebLocal.Tools.CallerContext
{
    /// <summary>
    /// Finds the process that owns the client end of a local TCP connection, from the IPv4 table
    /// of GetExtendedTcpTable.
    /// </summary>
    public static class ClientPort2PID
    {
        const int AF_INET = 2;
        const int TCP_TABLE_OWNER_PID_ALL = 5;
        const uint ERROR_INSUFFICIENT_BUFFER = 122;

        [StructLayout(LayoutKind.Sequential)]
        struct MIB_TCPROW_OWNER_PID
        {
            public uint dwState, dwLocalAddr, dwLocalPort, dwRemoteAddr, dwRemotePort, dwOwningPid;
        }

        [DllImport("iphlpapi.dll")]
        static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int TableClass, uint Reserved);

        /// <summary>
        /// 0 when no row has that local port.
        /// </summary>
        public static int Get(int port)
        {
            int size = 0;
            IntPtr table = IntPtr.Zero;
            try
            {
                // The first call gives the size; the table may grow before the next one.
                uint ret;
                while ((ret = GetExtendedTcpTable(table, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0)) == ERROR_INSUFFICIENT_BUFFER)
                {
                    Marshal.FreeHGlobal(table);
                    table = Marshal.AllocHGlobal(size);
                }
                if (ret != 0)
                    return 0;

                int count = Marshal.ReadInt32(table);
                int rowSize = Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));
                for (int i = 0; i < count; i++)
                {
                    var row = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(new IntPtr(table.ToInt64() + 4 + i * rowSize), typeof(MIB_TCPROW_OWNER_PID));
                    // The port is in network byte order in the low 16 bits.
                    if ((((row.dwLocalPort & 0xFF) << 8) | ((row.dwLocalPort >> 8) & 0xFF)) == port)
                        return (int)row.dwOwningPid;
                }
                return 0;
            }
            finally
            {
                Marshal.FreeHGlobal(table);
            }
        }
    }
}
