/*
 * Reads the Windows IPv4 ARP table through IpHlpApi and turns it into a map from dotted IP address
 * to colon-separated MAC address. GetDeviceList calls GetIpNetTable twice: once to learn the
 * buffer size, then again to fill an unmanaged buffer. It then walks the buffer row by row as
 * MIB_IPNETROW structs and keeps only dynamic entries, formatting each through the two string
 * helpers. The buffer is freed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Network
{
    public class Arp
    {
        /// <summary>
        /// Sequential layout with these exact field sizes must match the native row; bPhysAddr is
        /// always marshalled as 8 bytes, and dwPhysAddrLen says how many of them are valid.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_IPNETROW
        {
            [MarshalAs(UnmanagedType.U4)]
            public int dwIndex;
            [MarshalAs(UnmanagedType.U4)]
            public int dwPhysAddrLen;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAXLEN_PHYSADDR)]
            public byte[] bPhysAddr;
            [MarshalAs(UnmanagedType.U4)]
            public int dwAddr;
            [MarshalAs(UnmanagedType.U4)]
            public int dwType;
        }

        private const int MAXLEN_PHYSADDR = 8;
        private const int MIB_IPNET_TYPE_OTHER = 1;
        private const int MIB_IPNET_TYPE_INVALID = 2;
        private const int MIB_IPNET_TYPE_DYNAMIC = 3;
        private const int MIB_IPNET_TYPE_STATIC = 4;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        private const int ERROR_NO_DATA = 232;

        [DllImport("IpHlpApi.dll")]
        [return: MarshalAs(UnmanagedType.U4)]
        private static extern int GetIpNetTable(IntPtr pIpNetTable,
              [MarshalAs(UnmanagedType.U4)] ref int pdwSize, bool bOrder);

        public static void Test(string[] args)
        {
            Dictionary<string, string> ipDeviceList = GetDeviceList();

            foreach (var e in ipDeviceList)
            {
                Console.WriteLine("IP:  " + e.Key + "  MAC: " + e.Value);
            }
        }

        public static Dictionary<string, string> GetDeviceList()
        {
            Dictionary<string, string> ipDeviceList = new Dictionary<string, string>();

            int bytesNeeded = 0;
            // With a zero pointer this call fills nothing and only writes the required byte count
            // into bytesNeeded.
            int result = GetIpNetTable(IntPtr.Zero, ref bytesNeeded, false);

            // An empty table gives an empty list; any other result is raised as a Win32Exception.
            if (result == ERROR_NO_DATA)
            {
                return ipDeviceList;
            }
            if (result != ERROR_INSUFFICIENT_BUFFER)
            {
                throw new Win32Exception(result);
            }

            IntPtr buffer = IntPtr.Zero;

            try
            {
                // The second call receives bytesNeeded by ref again, so it can report a new size
                // if the table grew in between; any non-zero result is thrown.
                buffer = Marshal.AllocCoTaskMem(bytesNeeded);
                result = GetIpNetTable(buffer, ref bytesNeeded, false);

                if (result != 0)
                {
                    throw new Win32Exception(result);
                }

                // The buffer starts with a 4-byte entry count, and the rows follow it directly.
                int entries = Marshal.ReadInt32(buffer);

                IntPtr currentBuffer = new IntPtr(buffer.ToInt64() + Marshal.SizeOf(typeof(int)));

                MIB_IPNETROW[] table = new MIB_IPNETROW[entries];

                for (int index = 0; index < entries; index++)
                {
                    // Row i is read at buffer + 4 + i * rowSize; with rowSize 24 (4+4+8+4+4), row
                    // 2 starts at byte 52.
                    table[index] = (MIB_IPNETROW)Marshal.PtrToStructure(new IntPtr(currentBuffer.ToInt64() + (index * Marshal.SizeOf(typeof(MIB_IPNETROW)))), typeof(MIB_IPNETROW));
                }

                foreach (MIB_IPNETROW row in table)
                {
                    // Rows typed other, invalid or static are dropped, so only learned entries
                    // reach the map.
                    if (row.dwType == MIB_IPNET_TYPE_DYNAMIC)
                    {
                        string ipAddress = IpAddressDwordToString(row.dwAddr);
                        string macAddr = MacAddressBytesToString(row.bPhysAddr, row.dwPhysAddrLen);
                        // An address on two interfaces keeps the MAC of its first row.
                        ipDeviceList.TryAdd(ipAddress, macAddr);
                    }
                }

                Console.WriteLine();
            }
            finally
            {
                // This runs even when a call throws; if allocation failed, buffer is still
                // IntPtr.Zero, and FreeCoTaskMem does nothing for it.
                Marshal.FreeCoTaskMem(buffer);
            }

            return ipDeviceList;
        }

        public static string IpAddressDwordToString(int ip)
        {
            var ipBytes = new byte[4];
            ipBytes[0] = (byte)(ip & 0xFF);
            ipBytes[1] = (byte)((ip & 0xFF00) >> 8);
            ipBytes[2] = (byte)((ip & 0xFF0000) >> 16);
            // The unsigned cast keeps the shift from dragging a sign bit in, so the top octet
            // stays in 0..255.
            ipBytes[3] = (byte)(((uint)ip & 0xFF000000) >> 24);

            return string.Format(@"{0}.{1}.{2}.{3}", ipBytes[0], ipBytes[1], ipBytes[2], ipBytes[3]);
        }

        /// <summary>
        /// Writes the first count bytes as uppercase hex joined by colons, such as
        /// "00:1A:2B:3C:4D:5E" for six bytes; a count of 0 gives an empty string.
        /// </summary>
        public static string MacAddressBytesToString(byte[] bytes, int count)
        {
            string macAddr = string.Empty;

            for (int i = 0; i < count; i++)
            {
                if (i > 0)
                {
                    macAddr += ":";
                }

                macAddr += string.Format("{0:X2}", bytes[i]);
            }

            return macAddr;
        }
    }
}
