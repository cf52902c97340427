/*
 * Checks whether a local IPv4 TCP port is in use by reading the operating system's TCP table,
 * including the owning process IDs, through the IP Helper API. GetTcpTable calls
 * GetExtendedTcpTable twice: once with no buffer to learn the size, then into an unmanaged buffer
 * that it allocates, copies row by row into managed structs, and frees. IsPortTaken scans those
 * rows for a matching local port and ignores the connection state, so listening and connected
 * endpoints both count.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Install.VCAPackage
{
	internal class PortTester
	{
		// https://stackoverflow.com/questions/2726747/c-sharp-need-to-get-process-id-by-port-number

		[StructLayout(LayoutKind.Sequential)]
		public struct MIB_TCPROW_OWNER_PID
		{
			public uint state;
			public uint localAddr;
			/// <summary>
			/// The port fills the first two of these four bytes in network (big-endian) order. The
			/// remaining bytes are not read.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
			public byte[] localPort;
			public uint remoteAddr;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
			public byte[] remotePort;
			public uint owningPid;

			public uint ProcessId
			{
				get { return owningPid; }
			}

			public IPAddress LocalAddress
			{
				get { return new IPAddress(localAddr); }
			}

			public ushort LocalPort
			{
				// The two port bytes are swapped before BitConverter reads them on a little-endian
				// machine. For example, stored bytes {0x1F, 0x90} become {0x90, 0x1F}, which reads
				// as 0x1F90 = 8080.
				get { return BitConverter.ToUInt16(new byte[2] { localPort[1], localPort[0] }, 0); }
			}

			public IPAddress RemoteAddress
			{
				get { return new IPAddress(remoteAddr); }
			}

			public ushort RemotePort
			{
				get { return BitConverter.ToUInt16(new byte[2] { remotePort[1], remotePort[0] }, 0); }
			}

			public MIB_TCP_STATE State
			{
				get { return (MIB_TCP_STATE)state; }
			}
		}

		/// <summary>
		/// The numeric values match the codes in the native state field, which the cast in State
		/// depends on.
		/// </summary>
		public enum MIB_TCP_STATE
		{
			MIB_TCP_STATE_CLOSED = 1,      // CLOSED
			MIB_TCP_STATE_LISTEN = 2,      // LISTEN
			MIB_TCP_STATE_SYN_SENT = 3,    // SYN-SENT
			MIB_TCP_STATE_SYN_RCVD = 4,    // SYN-RECEIVED
			MIB_TCP_STATE_ESTAB = 5,       // ESTABLISHED
			MIB_TCP_STATE_FIN_WAIT1 = 6,   // FIN-WAIT-1
			MIB_TCP_STATE_FIN_WAIT2 = 7,   // FIN-WAIT-2
			MIB_TCP_STATE_CLOSE_WAIT = 8,  // CLOSE-WAIT
			MIB_TCP_STATE_CLOSING = 9,     // CLOSING
			MIB_TCP_STATE_LAST_ACK = 10,   // LAST-ACK
			MIB_TCP_STATE_TIME_WAIT = 11,  // TIME-WAIT
			MIB_TCP_STATE_DELETE_TCB = 12  // DELETE-TCB
		}

		/// <summary>
		/// The implicit values 0 to 8 are passed unchanged to the native call, so reordering or
		/// inserting members would request a different table.
		/// </summary>
		public enum TCP_TABLE_CLASS
		{
			TCP_TABLE_BASIC_LISTENER,
			TCP_TABLE_BASIC_CONNECTIONS,
			TCP_TABLE_BASIC_ALL,
			TCP_TABLE_OWNER_PID_LISTENER,
			TCP_TABLE_OWNER_PID_CONNECTIONS,
			TCP_TABLE_OWNER_PID_ALL,
			TCP_TABLE_OWNER_MODULE_LISTENER,
			TCP_TABLE_OWNER_MODULE_CONNECTIONS,
			TCP_TABLE_OWNER_MODULE_ALL
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct MIB_TCPTABLE_OWNER_PID
		{
			public uint dwNumEntries;
			/// <summary>
			/// SizeConst = 1 makes PtrToStructure read only the count and the first row.
			/// GetTcpTable reads every row itself.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1, ArraySubType = UnmanagedType.Struct)]
			public MIB_TCPROW_OWNER_PID[] table;
		}

		/// <summary>
		/// Returns 0 on success. With a too-small buffer it writes the required size into
		/// dwOutBufLen.
		/// </summary>
		[DllImport("iphlpapi.dll", SetLastError = true)]
		static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen, bool sort, int ipVersion, TCP_TABLE_CLASS tblClass, uint reserved = 0);

		static MIB_TCPROW_OWNER_PID[] GetTcpTable()
		{
			MIB_TCPROW_OWNER_PID[] table = null;

			int buffSize = 0;

			// how much memory do we need?
			GetExtendedTcpTable(IntPtr.Zero, ref buffSize, true, (int)AddressFamily.InterNetwork, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL);

			IntPtr tcpTablePtr = Marshal.AllocHGlobal(buffSize);
			try
			{
				// If the table grows between the two calls, this returns non-zero and the method
				// returns null.
				uint ret = GetExtendedTcpTable(tcpTablePtr, ref buffSize, true, (int)AddressFamily.InterNetwork, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL);
				if (ret == 0)
				{
					MIB_TCPTABLE_OWNER_PID tab = (MIB_TCPTABLE_OWNER_PID)Marshal.PtrToStructure(tcpTablePtr, typeof(MIB_TCPTABLE_OWNER_PID));
					int rowStructSize = Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));
					table = new MIB_TCPROW_OWNER_PID[tab.dwNumEntries];
					// Rows start right after the 4-byte dwNumEntries. With six 4-byte fields per
					// row (24 bytes), row i starts at offset 4 + 24·i.
					IntPtr rowPtr = tcpTablePtr + 4;
					for (int i = 0; i < tab.dwNumEntries; i++)
					{
						table[i] = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(rowPtr, typeof(MIB_TCPROW_OWNER_PID));
						rowPtr += rowStructSize;
					}
				}
			}
			finally
			{
				// Freed in finally so the buffer is released even if marshalling throws.
				Marshal.FreeHGlobal(tcpTablePtr);
			}
			return table;
		}

		/// <summary>
		/// Returns the first matching row. pid is changed only on a match, and a null table gives
		/// false.
		/// </summary>
		public static bool IsPortTaken(ushort port, ref uint pid)
		{
			var table = GetTcpTable();
			if (table != null)
			{
				foreach (var item in table)
				{
					if (item.LocalPort == port)
					{
						pid = item.ProcessId;
						return true;
					}
				}
			}
			return false;
		}
	}
}
