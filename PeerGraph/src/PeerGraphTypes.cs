/*
 * Wraps the Peer Graphing API's native startup, errors, structures and enumerations in managed
 * types. Data coming from native memory (node addresses, record bytes, received bytes) is copied
 * into managed fields when each object is constructed. Going the other way,
 * PeerGraphProperties.Convert and PeerRecord.Convert build the native structs. Each collection
 * turns one native enumeration into a read-only list when it is constructed, passing null for an
 * empty filter so that nothing is filtered out.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Peer.Graph
{
	/// <summary>
	/// Starts the Peer Graphing API (version 1.0) once for the process.
	/// </summary>
	internal sealed class PeerGraphService
	{
		/// <summary>
		/// The instance is built during type initialization, so startup runs at most once; a
		/// failure there reaches callers as a TypeInitializationException wrapping the
		/// PeerGraphException, and every later use of Instance throws again.
		/// </summary>
		static readonly PeerGraphService instance = new PeerGraphService();

		PeerGraphService()
		{
			PEER_VERSION_DATA version;
			// The returned version data is discarded, and any result other than 0 is treated as a
			// failure.
			uint hr = PeerGraphNative.PeerGraphStartup(0x0001, out version);
			if (hr != 0)
				throw new PeerGraphException(hr);
		}

		/// <summary>The started service</summary>
		public static PeerGraphService Instance { get { return instance; } }
	}

	/// <summary>
	/// A failed Peer Graphing call; HResult holds the call's HRESULT.
	/// </summary>
	public class PeerGraphException : Exception
	{
		/// <summary>
		/// The message shows the code as eight uppercase hex digits, for example "Peer Graphing
		/// call failed: 0x80630305".
		/// </summary>
		public PeerGraphException(uint hr) : base(String.Format("Peer Graphing call failed: 0x{0:X8}", hr))
		{
			// A code with its top bit set is stored as a negative int: 0x80630305 becomes
			// -2140994811. Casting it back to uint, as Chatroom does when comparing, gives
			// 0x80630305 again.
			HResult = (int)hr;
		}
	}

	/// <summary>
	/// Properties of a graph: its name, the identity that created it and a comment.
	/// </summary>
	public class PeerGraphProperties
	{
		private PEER_GRAPH_PROPERTIES native;

		public PeerGraphProperties(String GraphName, String CreatorId)
		{
			// Only the name and creator are set here; the comment stays null until Comment is
			// assigned.
			native.pwzGraphId = GraphName;
			native.pwzCreatorId = CreatorId;
		}

		internal PeerGraphProperties(PEER_GRAPH_PROPERTIES Native) { native = Native; }

		public String GraphName { get { return native.pwzGraphId; } }

		/// <summary>The identity that created the graph</summary>
		public String CreatorId { get { return native.pwzCreatorId; } }

		public String Comment
		{
			get { return native.pwzComment; }
			set { native.pwzComment = value; }
		}

		internal PEER_GRAPH_PROPERTIES Convert()
		{
			// dwSize is set on every conversion, so a struct that came in through the internal
			// constructor also carries it. The struct is returned by value, so later changes to
			// this object don't reach the returned copy.
			native.dwSize = Marshal.SizeOf(typeof(PEER_GRAPH_PROPERTIES));
			return native;
		}
	}

	/// <summary>
	/// A node of the graph: this one or one it is connected to.
	/// </summary>
	public class PeerNode
	{
		private Int64 nodeId;
		private String peerName;
		/// <summary>The node's addresses</summary>
		internal PEER_ADDRESS[] addresses;

		internal PeerNode(PEER_NODE_INFO info)
		{
			nodeId = info.ullNodeId;
			peerName = info.pwzPeerId;
			// The cAddresses structures lie back to back from pAddresses. Entry i is read at
			// pAddresses plus i struct sizes, so the third entry is two sizes past the start, and
			// each one is copied into the managed array.
			addresses = new PEER_ADDRESS[info.cAddresses];
			for (int i = 0; i < addresses.Length; i++)
				addresses[i] = (PEER_ADDRESS)Marshal.PtrToStructure((IntPtr)((long)info.pAddresses + i * Marshal.SizeOf(typeof(PEER_ADDRESS))), typeof(PEER_ADDRESS));
		}

		public Int64 NodeId { get { return nodeId; } }

		/// <summary>The node's identity</summary>
		public String PeerName { get { return peerName; } }
	}

	/// <summary>
	/// A record of the graph: typed bytes that reach every node.
	/// </summary>
	public class PeerRecord
	{
		private Guid id;
		private Guid type;
		private String creatorId;
		/// <summary>
		/// Starts empty, so a record created for adding converts to zero bytes until Data is set.
		/// </summary>
		private byte[] data = new byte[0];
		private DateTime expirationTime;

		/// <remarks>The graph handle is not kept: the graph fills the id and creator on AddRecord.</remarks>
		internal PeerRecord(IntPtr hGraph, Guid Type, DateTime ExpirationTime)
		{
			type = Type;
			expirationTime = ExpirationTime;
		}

		internal PeerRecord(IntPtr hGraph, PEER_RECORD native)
		{
			id = native.id;
			type = native.type;
			creatorId = native.pwzCreatorId;
			// The native FILETIME is read as local time; Convert uses ToFileTime, which reverses
			// this conversion.
			expirationTime = DateTime.FromFileTime(native.ftExpiration);
			data = new byte[native.data.cbData];
			// With zero bytes the copy is skipped, so pbData is never read in that case.
			if (data.Length > 0)
				Marshal.Copy(native.data.pbData, data, 0, data.Length);
		}

		public Guid Id { get { return id; } }
		public Guid Type { get { return type; } }
		/// <summary>The identity that added the record</summary>
		public String CreatorId { get { return creatorId; } }

		public byte[] Data
		{
			get { return data; }
			set { data = value; }
		}

		public DateTime ExpirationTime
		{
			get { return expirationTime; }
			set { expirationTime = value; }
		}

		/// <remarks>The data is copied to unmanaged memory that the native record points at.</remarks>
		internal PEER_RECORD Convert()
		{
			PEER_RECORD native = new PEER_RECORD();
			native.dwSize = Marshal.SizeOf(typeof(PEER_RECORD));
			native.id = id;
			native.type = type;
			native.pwzCreatorId = creatorId;
			native.ftExpiration = expirationTime.ToFileTime();
			native.data.cbData = (UInt32)data.Length;
			// One unmanaged block of exactly data.Length bytes is allocated, so cbData and the
			// block's size always match.
			native.data.pbData = Marshal.AllocHGlobal(data.Length);
			Marshal.Copy(data, 0, native.data.pbData, data.Length);
			return native;
		}
	}

	/// <summary>The nodes of a graph, optionally of one identity</summary>
	public class PeerCollection : ReadOnlyCollectionBase
	{
		public PeerCollection(IntPtr hGraph) : this(hGraph, String.Empty) { }

		public PeerCollection(IntPtr hGraph, String PeerName)
		{
			IntPtr hEnum;
			// An empty name becomes null, which selects nodes of every identity.
			uint hr = PeerGraphNative.PeerGraphEnumNodes(hGraph, PeerName == String.Empty ? null : PeerName, out hEnum);
			PeerGraphNative.ReadAll(hr, hEnum, InnerList, delegate(IntPtr p) { return new PeerNode((PEER_NODE_INFO)Marshal.PtrToStructure(p, typeof(PEER_NODE_INFO))); });
		}
	}

	/// <summary>The connections of a graph, optionally of one type</summary>
	public class PeerConnectionCollection : ReadOnlyCollectionBase
	{
		/// <summary>
		/// The two flags are combined so that the default lists both neighbor and direct
		/// connections.
		/// </summary>
		public PeerConnectionCollection(IntPtr hGraph) : this(hGraph, PeerConnectionType.Neighbor | PeerConnectionType.Direct) { }

		public PeerConnectionCollection(IntPtr hGraph, PeerConnectionType Type)
		{
			IntPtr hEnum;
			uint hr = PeerGraphNative.PeerGraphEnumConnections(hGraph, Type, out hEnum);
			PeerGraphNative.ReadAll(hr, hEnum, InnerList, delegate(IntPtr p) { return new PeerConnection((PEER_CONNECTION_INFO)Marshal.PtrToStructure(p, typeof(PEER_CONNECTION_INFO))); });
		}
	}

	/// <summary>The records of a graph; Guid.Empty and "" select every type and identity</summary>
	public class PeerRecordCollection : ReadOnlyCollectionBase
	{
		public PeerRecordCollection(IntPtr hGraph, Guid Type, String Identity)
		{
			IntPtr hEnum;
			// A type filter is passed as a one-element array; Guid.Empty and an empty identity
			// become null, so that filter isn't applied.
			uint hr = PeerGraphNative.PeerGraphEnumRecords(hGraph, Type == Guid.Empty ? null : new Guid[] { Type }, Identity == String.Empty ? null : Identity, out hEnum);
			PeerGraphNative.ReadAll(hr, hEnum, InnerList, delegate(IntPtr p) { return new PeerRecord(hGraph, (PEER_RECORD)Marshal.PtrToStructure(p, typeof(PEER_RECORD))); });
		}
	}

	public class PeerGraphSynchronizedEventArgs : EventArgs
	{
		private Guid recordType;
		public PeerGraphSynchronizedEventArgs(Guid RecordType) { recordType = RecordType; }
		/// <summary>The record type now in step with the neighbors</summary>
		public Guid RecordType { get { return recordType; } }
	}

	public class PeerGraphStatusChangedEventArgs : EventArgs
	{
		private PeerGraphStatus status;
		public PeerGraphStatusChangedEventArgs(PeerGraphStatus Status) { status = Status; }
		public PeerGraphStatus Status { get { return status; } }
		/// <summary>
		/// True whenever the Listening bit is set, whatever other flags come with it.
		/// </summary>
		public bool IsListening { get { return (status & PeerGraphStatus.Listening) != 0; } }
	}

	public class PeerGraphConnectionOpenedEventArgs : EventArgs
	{
		private PeerConnectionType type;
		private PeerOpenConnection connection;
		public PeerGraphConnectionOpenedEventArgs(PeerConnectionType Type, PeerOpenConnection Connection) { type = Type; connection = Connection; }
		public PeerConnectionType Type { get { return type; } }
		public PeerOpenConnection Connection { get { return connection; } }
	}

	public class PeerGraphConnectionClosedEventArgs : EventArgs
	{
		private PeerConnectionType type;
		private Int64 connectionId;
		private Int64 nodeId;
		public PeerGraphConnectionClosedEventArgs(PeerConnectionType Type, Int64 ConnectionId, Int64 NodeId) { type = Type; connectionId = ConnectionId; nodeId = NodeId; }
		public PeerConnectionType Type { get { return type; } }
		public Int64 ConnectionId { get { return connectionId; } }
		public Int64 NodeId { get { return nodeId; } }
	}

	public class PeerGraphConnectionFailedEventArgs : EventArgs
	{
		private PeerConnectionType type;
		private Int64 connectionId;
		public PeerGraphConnectionFailedEventArgs(PeerConnectionType Type, Int64 ConnectionId) { type = Type; connectionId = ConnectionId; }
		public PeerConnectionType Type { get { return type; } }
		public Int64 ConnectionId { get { return connectionId; } }
	}

	public class PeerGraphPeerChangedEventArgs : EventArgs
	{
		private Int64 nodeId;
		private String peerName;
		public PeerGraphPeerChangedEventArgs(Int64 NodeId, String PeerName) { nodeId = NodeId; peerName = PeerName; }
		public Int64 NodeId { get { return nodeId; } }
		public String PeerName { get { return peerName; } }
	}

	public class PeerGraphRecordChangedEventArgs : EventArgs
	{
		private PeerRecordChangeType changeType;
		private Guid recordId;
		private Guid recordType;
		public PeerGraphRecordChangedEventArgs(PeerRecordChangeType ChangeType, Guid RecordId, Guid RecordType) { changeType = ChangeType; recordId = RecordId; recordType = RecordType; }
		public PeerRecordChangeType ChangeType { get { return changeType; } }
		public Guid RecordId { get { return recordId; } }
		public Guid RecordType { get { return recordType; } }
	}

	public class PeerGraphDataReceiveEventArgs : EventArgs
	{
		private PeerOpenConnection connection;
		private Guid type;
		private byte[] data;

		/// <remarks>The bytes are copied here, before the native event block is freed.</remarks>
		public PeerGraphDataReceiveEventArgs(PeerOpenConnection Connection, Guid Type, IntPtr pbData, UInt32 cbData)
		{
			connection = Connection;
			type = Type;
			// cbData sizes the managed copy; with zero bytes the copy is skipped and pbData is
			// never read.
			data = new byte[cbData];
			if (cbData > 0)
				Marshal.Copy(pbData, data, 0, data.Length);
		}

		public PeerOpenConnection Connection { get { return connection; } }
		public Guid Type { get { return type; } }
		public byte[] Data { get { return data; } }
	}
}
