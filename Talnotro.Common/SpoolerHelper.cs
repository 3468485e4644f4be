/*
 * Adds, removes and checks Windows printer ports through the spooler's XcvData interface. Install
 * and uninstall open a handle to a named port monitor with server admin access, marshal a port
 * structure into unmanaged memory, and pass it with the AddPort or DeletePort command. PortExists
 * only tries to open the port itself. Each method closes the handle in a finally block, and
 * install and uninstall also free the unmanaged block in an inner finally, so both are released
 * when a call throws.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Talnotro.Common
{
    public static class SpoolerHelper
    {

        /// <summary>
        /// Sequential layout with fixed-length Unicode strings makes the marshaled bytes match the
        /// native structure the port monitor reads; changing field order or sizes changes that
        /// layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct PORT_DATA_1
        {
            /// <summary>
            /// ByValTStr embeds the string inline as SizeConst characters instead of passing a
            /// pointer.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PORTNAME_LEN)]
            public string sztPortName;
            public uint dwVersion;
            public uint dwProtocol;

            /// <summary>
            /// Filled in by InstallTcpIpPort with the marshaled size of this structure.
            /// </summary>
            public uint cbSize;
            public uint dwReserved;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_NETWORKNAME_LEN)]
            public string sztHostAddress;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_SNMP_COMMUNITY_STR_LEN)]
            public string sztSNMPCommunity;

            public uint dwDoubleSpool;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_QUEUENAME_LEN)]
            public string sztQueue;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_IPADDR_STR_LEN)]
            public string sztIPAddress;

            /// <summary>
            /// Fixed-size block that puts the fields after it at their native offsets.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 540)]
            public byte[] Reserved;

            public uint dwPortNumber;
            public uint dwSNMPEnabled;
            public uint dwSNMPDevIndex;
        }

        /// <summary>
        /// Character counts for the ByValTStr fields above.
        /// </summary>
        internal const int MAX_PORTNAME_LEN = 64;
        internal const int MAX_NETWORKNAME_LEN = 49;
        internal const int MAX_SNMP_COMMUNITY_STR_LEN = 33;
        internal const int MAX_QUEUENAME_LEN = 33;
        internal const int MAX_IPADDR_STR_LEN = 16;

        [StructLayout(LayoutKind.Sequential)]
        internal struct CONFIG_INFO_DATA_1
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] Reserved;
            public uint dwVersion;
        }

        // Valid values for ConfigInfoDataN->dwProtocol
        internal const int PROTOCOL_RAWTCP_TYPE = 1;
        internal const int PROTOCOL_LPR_TYPE = 2;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DELETE_PORT_DATA_1
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PORTNAME_LEN)]
            public string psztPortName;
            /// <summary>
            /// Fixed padding that puts dwVersion and dwReserved at their native offsets after the
            /// name.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 98)]
            public byte[] Reserved;
            public uint dwVersion;
            public uint dwReserved;
        }

        /// <summary>
        /// Only the access mask is set by the methods below; the datatype and devmode pointers stay
        /// null.
        /// </summary>
        internal struct PRINTER_DEFAULTS
        {
            public IntPtr datatype;
            public IntPtr devmode;
            public PrinterAccess desiredAccess;
        }

      
        /// <summary>
        /// Flag values combined with OR; PrinterAllAccess works out to 0x000F001C.
        /// </summary>
        internal enum PrinterAccess
        {
            ServerAdmin = 0x00000001,
            ServerEnum = 0x00000002,
            PrinterAdmin = 0x00000004,
            PrinterUse = 0x00000008,
            JobAdmin = 0x00000010,
            JobRead = 0x00000020,
            StandardRightsRequired = 0x000f0000,
            PrinterAllAccess = StandardRightsRequired | PrinterAdmin | PrinterUse | JobAdmin,
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinter", SetLastError = true)]
        internal static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefaults);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        internal static extern bool ClosePrinter(IntPtr hPrinter);


        /// <summary>
        /// Bound to the Unicode entry point; SetLastError lets callers read the failure code
        /// through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "XcvDataW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool XcvData(
            IntPtr hXcv, [MarshalAs(UnmanagedType.LPWStr)] string pszDataName,
            IntPtr pInputData, uint cbInputData, IntPtr pOutputData,
            uint cbOutputData, out uint pcbOutputNeeded, out uint pwdStatus);

        /// <summary>
        /// With an empty server part the formatted name reads ", XcvMonitor M" for a monitor named
        /// M, which addresses the monitor on the local server.
        /// </summary>
        private const string OPEN_STRING_MONITOR = "{0}, XcvMonitor {1}";
        private const string OPEN_STRING_PORT = "{0}, XcvPort {1}";

        public static void InstallTcpIpPort(
            string portName, 
            string monitorName, 
            string portAddress, 
            int portNumber)
        {
            // Server admin access is requested for the monitor handle that XcvData then uses.
            var defaults = new PRINTER_DEFAULTS
            {
                desiredAccess = PrinterAccess.ServerAdmin
            };

            // Terminates the port name with '\0' before it is marshaled into the structure.
            FixStringEndings(ref portName);

            var phPrinter = IntPtr.Zero;

            try
            {
                // Any failure to open is reported as a missing monitor, whatever the actual cause.
                if (!OpenPrinter(
                    string.Format(OPEN_STRING_MONITOR, string.Empty, monitorName),
                    out phPrinter,
                    ref defaults))
                {
                    throw new InvalidOperationException("Port monitor " + monitorName + " not found");
                }

                var portData = new PORT_DATA_1
                {
                    sztPortName = portName,

                    // tcpip protocol global structure to define the RAW TCP
                    // connection attribute (PROTOCOL_RAWTCP_TYPE,
                    // PROTOCOL_LPR_TYPE).     
                    dwVersion = 1,
                    dwProtocol = PROTOCOL_RAWTCP_TYPE,

                    dwReserved = 0,

                    // over loaded field
                    // if ( dwProtocol == RAWTCP )
                    //      SNMP Community String Setting
                    //  else
                    //      LPR Queue Name
                    sztSNMPCommunity = "public",

                    dwDoubleSpool = 0,

                    // The address of the network printer, in the most natural form for
                    // that network, e.g. an IP address as either xxx.xxx.xxx.xxx or a name.
                    sztHostAddress = portAddress,

                    // TCP raw port number, or LPR port number
                    dwPortNumber = (uint)portNumber,

                    // DWORD, so TRUE == 1 and FALSE == 0
                    dwSNMPEnabled = 0,

                    // SNMP Index to get printer status.
                    dwSNMPDevIndex = 1
                };

                // The size comes from the marshaled layout, including the fixed strings and
                // reserved bytes, and is both stored in cbSize and passed to XcvData as the input
                // length.
                var cb = (uint)Marshal.SizeOf(portData);
                portData.cbSize = cb;

                var pPortData = Marshal.AllocHGlobal((int)cb);
                // The last argument is false because the block is freshly allocated and holds no
                // earlier structure to release.
                Marshal.StructureToPtr(portData, pPortData, false);

                try
                {
                    // There are two failure paths: the call itself failing raises the Win32 last
                    // error, while a call that returns true with a nonzero dwStatus raises that
                    // monitor status code.
                    if (!XcvData(
                        phPrinter,
                        "AddPort",
                        pPortData,
                        cb,
                        IntPtr.Zero,
                        0,
                        out var dwReturned,
                        out var dwStatus))
                    {
                        // If it doesn't succeed then cleanup and send exception.
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }

                    if (dwStatus != 0)
                    {
                        // failed to set, get extended error information from the port monitor dll.
                        throw new Win32Exception((int)dwStatus, "Adding port failed");
                    }
                }
                finally
                {
                    // Free the required memory.
                    Marshal.FreeHGlobal(pPortData);
                }
            }
            finally
            {
                // Close the printer handle.
                if (phPrinter != IntPtr.Zero)
                {
                    // Runs only when the open produced a handle, so a zero handle is never passed
                    // to ClosePrinter.
                    ClosePrinter(phPrinter);
                }
            }
        }

        /// <summary>
        /// Returns true when a port handle can be opened; any failure to open, whatever its cause,
        /// yields false. The name is used as given, without the terminator the other methods
        /// append.
        /// </summary>
        public static bool PortExists(string portName)
        {
            var defaults = new PRINTER_DEFAULTS
            {
                desiredAccess = PrinterAccess.ServerAdmin
            };

            var phPrinter = IntPtr.Zero;

            try
            {
                if (!OpenPrinter(
                    string.Format(OPEN_STRING_PORT, string.Empty, portName),
                    out phPrinter,
                    ref defaults))
                {
                    // port does not exist
                    return false;
                }
            }
            finally
            {
                // Close the printer handle.
                if (phPrinter != IntPtr.Zero)
                {
                    ClosePrinter(phPrinter);
                }
            }

            return true;
        }

        /// <summary>
        /// Mirrors InstallTcpIpPort but sends DeletePort with a DELETE_PORT_DATA_1 that carries
        /// only the name and version.
        /// </summary>
        public static void UninstallPort(
            string portName,
            string monitorName)
        {
            var defaults = new PRINTER_DEFAULTS
            {
                desiredAccess = PrinterAccess.ServerAdmin
            };

            // Add '\0' terminator if not present
            FixStringEndings(ref portName);

            var phPrinter = IntPtr.Zero;

            try
            {
                if (!OpenPrinter(
                    string.Format(OPEN_STRING_MONITOR, string.Empty, monitorName),
                    out phPrinter,
                    ref defaults))
                {
                    throw new InvalidOperationException("Port monitor " + monitorName + " not found");
                }

                // Delete_Port_DataStructure1_t
                var deleteInfo1 = new DELETE_PORT_DATA_1
                {
                    // Set a copy of portName.
                    psztPortName = portName,

                    dwVersion = 1,
                    dwReserved = 0
                };

                // Size of the marshaled structure, used both for the allocation and as the input
                // length for XcvData.
                var cb = (uint)Marshal.SizeOf(deleteInfo1);
                var pDeleteInfo1 = Marshal.AllocHGlobal((int)cb);
                Marshal.StructureToPtr(deleteInfo1, pDeleteInfo1, false);

                try
                {
                    if (!XcvData(
                        phPrinter,
                        "DeletePort",
                        pDeleteInfo1,
                        cb,
                        IntPtr.Zero,
                        0,
                        out var dwReturned,
                        out var dwStatus))
                    {
                        // If it doesn't succeed then cleanup and send exception.
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }

                    if (dwStatus != 0)
                    {
                        // failed to set, get extended error information from the port monitor dll.
                        throw new Win32Exception((int)dwStatus, "Deleting port failed");
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(pDeleteInfo1);
                }
            }
            finally
            {
                // Close the printer handle.
                if (phPrinter != IntPtr.Zero)
                {
                    ClosePrinter(phPrinter);
                }
            }
        }

        /// <summary>
        /// Appends one '\0' unless the string already ends with it, e.g. "P1" becomes "P1\0" while
        /// "P1\0" stays as it is; a null name throws before any spooler call.
        /// </summary>
        private static void FixStringEndings(ref string text)
        {
            if (!text.EndsWith("\0"))
            {
                // Add the terminator.
                text += '\0';
            }
        }
    }
}
