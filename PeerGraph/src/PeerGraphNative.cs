/*
 * Declares managed mirrors of the Peer Graphing API's flags, enums and structs, plus the P/Invoke
 * entry points into p2pgraph.dll. The structs use sequential layout with natural alignment, so
 * their fields fall at the same offsets as in p2p.h. The entry points return the raw HRESULT
 * rather than throwing; ReadAll shows the usual handling, comparing the result with 0 and wrapping
 * any failure in a PeerGraphException. Native blocks the API hands out, such as event data,
 * records and enumeration item arrays, are returned through PeerGraphFreeData. Enumerations are
 * drained by ReadAll, which also ends them.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Peer.Graph
{
	/// <summary>Graph status flags (PEER_GRAPH_STATUS_FLAGS)</summary>
	[Flags]
	public enum PeerGraphStatus
	{
		/// <summary>
		/// The values are single bits, so one status can combine them, e.g. Listening |
		/// Synchronized is 5.
		/// </summary>
		Listening = 1,
		HasConnections = 2,
		Synchronized = 4,
	}

	/// <summary>Kind of connection; the values are the connection flags</summary>
	[Flags]
	public enum PeerConnectionType
	{
		/// <summary>
		/// As flags, Neighbor | Direct (3) asks PeerGraphEnumConnections for both kinds at once.
		/// </summary>
		Neighbor = 1,
		Direct = 2,
	}

	/// <summary>State of a connection in a connection event</summary>
	public enum PeerConnectionStatus
	{
		Connected = 1,
		Disconnected = 2,
		Failed = 3,
	}

	/// <summary>Change to a node in a node event</summary>
	public enum PeerNodeAction
	{
		Connected = 1,
		Disconnected = 2,
		Updated = 3,
	}

	/// <summary>Change to a record in a record event</summary>
	public enum PeerRecordChangeType
	{
		Added = 1,
		Updated = 2,
		Deleted = 3,
		Expired = 4,
	}

	/// <summary>Scope a graph listens in</summary>
	public enum PeerGraphScope
	{
		Any = 0,
		Global = 1,
		SiteLocal = 2,
		LinkLocal = 3,
		Loopback = 4,
	}

	/// <summary>
	/// Numbered from 1 to match the native event type values; a registration or event header
	/// carries one of them.
	/// </summary>
	internal enum PEER_GRAPH_EVENT_TYPE
	{
		PEER_GRAPH_EVENT_STATUS_CHANGED = 1,
		PEER_GRAPH_EVENT_PROPERTY_CHANGED = 2,
		PEER_GRAPH_EVENT_RECORD_CHANGED = 3,
		PEER_GRAPH_EVENT_DIRECT_CONNECTION = 4,
		PEER_GRAPH_EVENT_NEIGHBOR_CONNECTION = 5,
		PEER_GRAPH_EVENT_INCOMING_DATA = 6,
		PEER_GRAPH_EVENT_CONNECTION_REQUIRED = 7,
		PEER_GRAPH_EVENT_NODE_CHANGED = 8,
		PEER_GRAPH_EVENT_SYNCHRONIZED = 9,
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct PEER_VERSION_DATA
	{
		public ushort wVersion;
		public ushort wHighestVersion;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct SOCKADDR_IN6
	{
		/// <summary>
		/// The fields add up to 2 + 2 + 4 + 16 + 4 = 28 bytes, the size of a Winsock sockaddr_in6.
		/// </summary>
		public short sin6_family;
		public ushort sin6_port;
		public uint sin6_flowinfo;
		/// <summary>
		/// Marshaled inline as exactly 16 address bytes rather than as a pointer to an array.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
		public byte[] sin6_addr;
		public uint sin6_scope_id;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct PEER_ADDRESS
	{
		/// <summary>
		/// Holds the size of the whole structure: 4 for itself plus the 28-byte address makes 32.
		/// </summary>
		public int dwSize;
		public SOCKADDR_IN6 sin6;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct PEER_DATA
	{
		/// <summary>
		/// cbData counts the bytes at pbData; pbData points into native memory, so it is read with
		/// Marshal rather than used directly.
		/// </summary>
		public UInt32 cbData;
		public IntPtr pbData;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct PEER_GRAPH_PROPERTIES
	{
		/// <summary>
		/// As in most of these structs, dwSize holds the structure's own size, which lets the API
		/// tell which layout a caller is using.
		/// </summary>
		public int dwSize;
		public int dwFlags;
		public int dwScope;
		public int dwMaxRecordSize;
		/// <summary>
		/// CharSet.Unicode marshals each String field as a pointer to a UTF-16 string.
		/// </summary>
		public String pwzGraphId;
		public String pwzCreatorId;
		public String pwzFriendlyName;
		public String pwzComment;
		public int ulPresenceLifetime;
		public int cPresenceMax;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct PEER_NODE_INFO
	{
		public int dwSize;
		/// <summary>
		/// With natural alignment, this 8-byte id sits at offset 8, leaving 4 bytes of padding
		/// after dwSize.
		/// </summary>
		public Int64 ullNodeId;
		public String pwzPeerId;
		public int cAddresses;
		public IntPtr pAddresses;
		public String pwzAttributes;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct PEER_CONNECTION_INFO
	{
		public int dwSize;
		public int dwFlags;
		public Int64 ullConnectionId;
		public Int64 ullNodeId;
		public String wzPeerName;
		public PEER_ADDRESS address;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct PEER_RECORD
	{
		/// <summary>
		/// Each Guid is 16 bytes aligned to 4, so type starts at offset 4 and id at offset 20.
		/// </summary>
		public int dwSize;
		public Guid type;
		public Guid id;
		public int dwVersion;
		public int dwFlags;
		public String pwzCreatorId;
		public String pwzModifiedById;
		public String pwzAttributes;
		/// <summary>
		/// The three times are FILETIME values held as 64-bit counts of 100-nanosecond intervals.
		/// </summary>
		public Int64 ftCreation;
		public Int64 ftExpiration;
		public Int64 ftLastModified;
		public PEER_DATA securityData;
		/// <summary>
		/// The record's payload bytes; securityData above carries the separate security blob.
		/// </summary>
		public PEER_DATA data;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct PEER_GRAPH_EVENT_REGISTRATION
	{
		public PEER_GRAPH_EVENT_TYPE eventType;
		public IntPtr pRecordType;
		/// <summary>
		/// The constructor leaves pRecordType zero, so the registration is not narrowed to a single
		/// record type.
		/// </summary>
		public PEER_GRAPH_EVENT_REGISTRATION(PEER_GRAPH_EVENT_TYPE type) { eventType = type; pRecordType = IntPtr.Zero; }
	}

	/// <summary>Header of an event; the event's own data follows at offset 8</summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct PEER_GRAPH_EVENT_DATA
	{
		public PEER_GRAPH_EVENT_TYPE eventType;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct PEER_EVENT_INCOMING_DATA
	{
		public int dwSize;
		public Int64 ullConnectionId;
		/// <summary>
		/// After dwSize and 4 bytes of padding, the connection id sits at offset 8, type at 16 and
		/// data at 32.
		/// </summary>
		public Guid type;
		public PEER_DATA data;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct PEER_EVENT_RECORD_CHANGE_DATA
	{
		public int dwSize;
		/// <summary>
		/// An enum field marshals as a 4-byte int, the same as the native enum.
		/// </summary>
		public PeerRecordChangeType changeType;
		public Guid recordId;
		public Guid recordType;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct PEER_EVENT_CONNECTION_CHANGE_DATA
	{
		public int dwSize;
		public PeerConnectionStatus status;
		public Int64 ullConnectionId;
		public Int64 ullNodeId;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct PEER_EVENT_NODE_CHANGE_DATA
	{
		public int dwSize;
		public PeerNodeAction changeType;
		public Int64 ullNodeId;
		public String pwzPeerName;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct PEER_EVENT_SYNCHRONIZED_DATA
	{
		public int dwSize;
		public Guid recordType;
	}

	/// <summary>
	/// The p2p.h functions of the Peer Graphing API; each returns an HRESULT.
	/// </summary>
	internal class PeerGraphNative
	{
		/// <summary>
		/// Every entry point in this class binds to this one library.
		/// </summary>
		const string dll = "p2pgraph.dll";

		/// <summary>
		/// Succeeds only after the version is agreed; pVersionData reports the version in use and
		/// the highest one supported.
		/// </summary>
		[DllImport(dll)] public static extern uint PeerGraphStartup(ushort wVersionRequested, out PEER_VERSION_DATA pVersionData);
		[DllImport(dll, CharSet = CharSet.Unicode)] public static extern uint PeerGraphCreate(ref PEER_GRAPH_PROPERTIES pGraphProperties, String pwzDatabaseName, IntPtr pSecurityInterface, out IntPtr phGraph);
		[DllImport(dll, CharSet = CharSet.Unicode)] public static extern uint PeerGraphOpen(String pwzGraphId, String pwzPeerId, String pwzDatabaseName, IntPtr pSecurityInterface, UInt32 cRecordTypeSyncPrecedence, IntPtr pRecordTypeSyncPrecedence, out IntPtr phGraph);
		[DllImport(dll, CharSet = CharSet.Unicode)] public static extern uint PeerGraphDelete(String pwzGraphId, String pwzPeerId, String pwzDatabaseName);
		[DllImport(dll)] public static extern uint PeerGraphClose(IntPtr hGraph);
		[DllImport(dll)] public static extern uint PeerGraphListen(IntPtr hGraph, PeerGraphScope dwScope, Int32 dwScopeId, Int16 wPort);
		/// <summary>
		/// The peer id here is a raw pointer, so a caller passes IntPtr.Zero or marshals its own
		/// string; PeerGraphOpenDirectConnection takes a String instead.
		/// </summary>
		[DllImport(dll)] public static extern uint PeerGraphConnect(IntPtr hGraph, IntPtr pwzPeerId, ref PEER_ADDRESS pAddress, out Int64 pullConnectionId);
		[DllImport(dll)] public static extern uint PeerGraphGetStatus(IntPtr hGraph, out PeerGraphStatus pdwStatus);
		[DllImport(dll)] public static extern uint PeerGraphGetProperties(IntPtr hGraph, out IntPtr ppGraphProperties);
		[DllImport(dll, CharSet = CharSet.Unicode)] public static extern uint PeerGraphSetProperties(IntPtr hGraph, ref PEER_GRAPH_PROPERTIES pGraphProperties);
		/// <summary>
		/// hEvent is a Win32 event handle that the API signals when events are pending; each event
		/// is then fetched with PeerGraphGetEventData.
		/// </summary>
		[DllImport(dll)] public static extern uint PeerGraphRegisterEvent(IntPtr hGraph, IntPtr hEvent, Int32 cEventRegistration, IntPtr pEventRegistrations, out IntPtr phPeerEvent);
		[DllImport(dll)] public static extern uint PeerGraphUnregisterEvent(IntPtr hPeerEvent);
		/// <summary>
		/// Yields one event at a time; each block it returns must be released with
		/// PeerGraphFreeData.
		/// </summary>
		[DllImport(dll)] public static extern uint PeerGraphGetEventData(IntPtr hPeerEvent, out IntPtr ppEventData);
		/// <summary>
		/// Releases any block the API allocated, whether event data, node info, a record,
		/// properties or an enumeration's item array.
		/// </summary>
		[DllImport(dll)] public static extern void PeerGraphFreeData(IntPtr pvData);
		[DllImport(dll)] public static extern uint PeerGraphGetNodeInfo(IntPtr hGraph, Int64 ullNodeId, out IntPtr ppNodeInfo);
		[DllImport(dll, CharSet = CharSet.Unicode)] public static extern uint PeerGraphOpenDirectConnection(IntPtr hGraph, String pwzPeerId, ref PEER_ADDRESS pAddress, out Int64 pullConnectionId);
		[DllImport(dll)] public static extern uint PeerGraphSendData(IntPtr hGraph, Int64 ullConnectionId, IntPtr pType, UInt32 cbData, IntPtr pvData);
		[DllImport(dll)] public static extern uint PeerGraphCloseDirectConnection(IntPtr hGraph, Int64 ullConnectionId);
		[DllImport(dll, CharSet = CharSet.Unicode)] public static extern uint PeerGraphAddRecord(IntPtr hGraph, ref PEER_RECORD pRecord, out Guid pRecordId);
		[DllImport(dll, CharSet = CharSet.Unicode)] public static extern uint PeerGraphUpdateRecord(IntPtr hGraph, ref PEER_RECORD pRecord);
		/// <summary>
		/// A bool parameter marshals as a 4-byte Win32 BOOL by default.
		/// </summary>
		[DllImport(dll)] public static extern uint PeerGraphDeleteRecord(IntPtr hGraph, ref Guid pRecordId, bool fLocal);
		/// <summary>
		/// The record comes back in a block the API owns, so it is copied out before being freed.
		/// </summary>
		[DllImport(dll)] public static extern uint PeerGraphGetRecord(IntPtr hGraph, ref Guid pRecordId, out IntPtr ppRecord);
		[DllImport(dll, CharSet = CharSet.Unicode)] public static extern uint PeerGraphEnumNodes(IntPtr hGraph, String pwzPeerId, out IntPtr phPeerEnum);
		[DllImport(dll)] public static extern uint PeerGraphEnumConnections(IntPtr hGraph, PeerConnectionType dwFlags, out IntPtr phPeerEnum);
		/// <remarks>A null <b>pRecordType</b> or <b>pwzPeerId</b> lists records of every type or identity.</remarks>
		[DllImport(dll, CharSet = CharSet.Unicode)] public static extern uint PeerGraphEnumRecords(IntPtr hGraph, Guid[] pRecordType, String pwzPeerId, out IntPtr phPeerEnum);
		/// <summary>
		/// pCount goes in as the most items wanted and comes back as the number returned; pppvItems
		/// points to an array of that many item pointers.
		/// </summary>
		[DllImport(dll)] public static extern uint PeerGraphGetNextItem(IntPtr hPeerEnum, ref UInt32 pCount, out IntPtr pppvItems);
		[DllImport(dll)] public static extern uint PeerGraphEndEnumeration(IntPtr hPeerEnum);

		/// <summary>
		/// Reads every item of an enumeration opened with result <b>hr</b> into <b>Items</b>,
		/// converting each native item before its block is freed, and ends the enumeration.
		/// </summary>
		internal static void ReadAll(uint hr, IntPtr hEnum, ArrayList Items, Converter<IntPtr, object> Convert)
		{
			// The open call's own result is checked first, before the try, since a failed open
			// leaves no enumeration to end.
			if (hr != 0)
				throw new PeerGraphException(hr);
			try
			{
				while (true)
				{
					// The count is reset on every pass because each call overwrites it with the
					// number of items it actually returned, at most 64.
					UInt32 count = 64;
					IntPtr items;
					hr = PeerGraphGetNextItem(hEnum, ref count, out items);
					if (hr != 0)
						throw new PeerGraphException(hr);
					// A batch of zero items means the enumeration is exhausted.
					if (count == 0)
						break;
					// Item i is the pointer at i * IntPtr.Size, e.g. 16 for the third item in a
					// 64-bit process. Convert has to copy whatever it needs, because the block is
					// freed right afterwards.
					for (int i = 0; i < count; i++)
						Items.Add(Convert(Marshal.ReadIntPtr(items, i * IntPtr.Size)));
					PeerGraphFreeData(items);
				}
			}
			finally
			{
				// Runs on both normal exit and any throw, so the enumeration handle is always
				// ended.
				PeerGraphEndEnumeration(hEnum);
			}
		}
	}
}
