using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections;

namespace Peer.Graph
{
	/// <summary>
	/// Class to represent a Peer Grouping
	/// </summary>
	public class PeerGraph
	{
		/// <summary>
		/// The Peer Service Object
		/// </summary>
		static PeerGraphService	service = PeerGraphService.Instance;

		/// <summary>Handler for routing all	PeerGraphEvent.GraphSynchronized events</summary>
		/// <remarks>Defined to be multicast</remarks>
		public delegate void	GraphSynchronizedHandler(object sender, PeerGraphSynchronizedEventArgs e);
		/// <summary>Handler for routing all PeerGraphEvent.StatusChanged events</summary>
		/// <remarks>Defined to be multicast</remarks>
		public delegate void	StatusChangedHandler(object sender, PeerGraphStatusChangedEventArgs e);
		/// <summary>Handler for routing all PeerGraphEvent.ConnectionOpened events</summary>
		/// <remarks>Defined to be multicast</remarks>
		public delegate void	ConnectionOpenedHandler(object sender, PeerGraphConnectionOpenedEventArgs e);
		/// <summary>Handler for routing	all PeerGraphEvent.ConnectionClosed events</summary>
		/// <remarks>Defined to be multicast</remarks>
		public delegate void	ConnectionClosedHandler(object sender, PeerGraphConnectionClosedEventArgs e);
		/// <summary>Handler for routing	all PeerGraphEvent.ConnectionFailed events</summary>
		/// <remarks>Defined to be multicast</remarks>
		public delegate void	ConnectionFailedHandler(object sender, PeerGraphConnectionFailedEventArgs e);
		/// <summary>Handler for routing	all PeerGraphEvent.PeerConnected events</summary>
		/// <remarks>Defined to be multicast</remarks>
		public delegate void	PeerConnectedHandler(object sender, PeerGraphPeerChangedEventArgs e);
		/// <summary>Handler for routing	all PeerGraphEvent.PeerDisconnected events</summary>
		/// <remarks>Defined to be multicast</remarks>
		public delegate void	PeerDisconnectedHandler(object sender, PeerGraphPeerChangedEventArgs e);
		/// <summary>Handler for routing	all PeerGraphEvent.PeerUpdated events</summary>
		/// <remarks>Defined to be multicast</remarks>
		public delegate void	PeerUpdatedHandler(object sender, PeerGraphPeerChangedEventArgs e);
		/// <summary>Handler for routing	all PeerGraphEvent.RecordChanged events</summary>
		/// <remarks>Defined to be multicast</remarks>
		public delegate void	RecordChangedHandler(object sender, PeerGraphRecordChangedEventArgs e);

		/// <summary>HANDLE to the Graph</summary>
		IntPtr	hGraph = IntPtr.Zero;
		/// <summary>The graph properties</summary>
		PeerGraphProperties properties;
		/// <summary>Id of the connection that Connect started, until its outcome arrives</summary>
		Int64 connectionId = 0;
		/// <summary>Active list of connections</summary>
		Hashtable OpenConnections = new Hashtable();
		/// <summary>The identity</summary>
		String identity = null;

		/// <summary>
		/// Create a graph object for the named graph
		/// </summary>
		/// <param name="GraphName">The graph name</param>
		public PeerGraph(String GraphName)
		{
			// Until Open succeeds, properties holds only the name with an empty identity. The
			// Properties getter reads from the native graph only while a handle is open.
			properties = new PeerGraphProperties(GraphName, string.Empty);
		}

		~PeerGraph()
		{
			// The finalizer closes the graph, which may throw and call native code from the
			// finalizer thread.
			InternalClose();
		}

#region events

		private GraphSynchronizedHandler            GraphSynchronizedEvent = null;
		private StatusChangedHandler                StatusChangedEvent = null;
		private ConnectionOpenedHandler             ConnectionOpenedEvent = null;
		private ConnectionClosedHandler             ConnectionClosedEvent = null;
		private ConnectionFailedHandler             ConnectionFailedEvent = null;
		private PeerConnectedHandler		            PeerConnectedEvent = null;
		private PeerDisconnectedHandler	            PeerDisconnectedEvent = null;
		private PeerUpdatedHandler			            PeerUpdatedEvent = null;
		private RecordChangedHandler		            RecordChangedEvent = null;

		/// <summary>Handlers for routing all PeerGraphEvent.GraphSynchronized events</summary>
		/// <remarks>Defined to be multicast</remarks>
		public event GraphSynchronizedHandler GraphSynchronized	{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add{
				GraphSynchronizedEvent += value;
			}

			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove	{
				GraphSynchronizedEvent -= value;
			}
		}

		private void HandleEventSynchronized(IntPtr evptr)
		{
			PEER_EVENT_SYNCHRONIZED_DATA eventData =	(PEER_EVENT_SYNCHRONIZED_DATA)Marshal.PtrToStructure(evptr, typeof(PEER_EVENT_SYNCHRONIZED_DATA));
			PeerGraphSynchronizedEventArgs args = new PeerGraphSynchronizedEventArgs(eventData.recordType);
			if (GraphSynchronizedEvent != null)
				GraphSynchronizedEvent(this, args);
		}

		/// <summary>Handlers for routing all PeerGraphEvent.StatusChanged events</summary>
		/// <remarks>Defined to be multicast</remarks>
		public event StatusChangedHandler StatusChanged	{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add{
				StatusChangedEvent += value;
			}
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove	{
				StatusChangedEvent -= value;
			}
		}

		private void HandleEventStatusChanged(IntPtr evptr)
		{
			PeerGraphStatus status = (PeerGraphStatus)Marshal.ReadInt32(evptr);
			PeerGraphStatusChangedEventArgs args = new PeerGraphStatusChangedEventArgs(status);
			// Whenever a status arrives without the listening flag, a new listen is started before
			// subscribers are told.
			if ( ! args.IsListening)
				Listen();
			if (StatusChangedEvent != null)
				StatusChangedEvent(this, args);
		}


		/// <summary>Handlers for routing all PeerGraphEvent.OpenConnection events</summary>
		/// <remarks>Defined to be multicast</remarks>
		public event ConnectionOpenedHandler ConnectionOpened {
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add {
				ConnectionOpenedEvent += value;
			}
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove{
				ConnectionOpenedEvent -= value;
			}
		}

		/// <summary>Handlers for routing all PeerGraphEvent.ConnectionClosed events</summary>
		/// <remarks>Defined to be multicast</remarks>
		public event ConnectionClosedHandler ConnectionClosed {
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add	{
				ConnectionClosedEvent += value;
			}
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove{
				ConnectionClosedEvent -= value;
			}
		}

		/// <summary>Handlers for routing all PeerGraphEvent.ConnectionFailed events</summary>
		/// <remarks>Defined to be multicast</remarks>
		public event ConnectionFailedHandler ConnectionFailed {
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add	{
				ConnectionFailedEvent += value;
			}
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove{
				ConnectionFailedEvent -= value;
			}
		}

		/// <summary>Handle signaled peer connection event</summary>
		private void HandleEventConnectionChanged(IntPtr evptr, PeerConnectionType type)
		{
			PEER_EVENT_CONNECTION_CHANGE_DATA eventData = (PEER_EVENT_CONNECTION_CHANGE_DATA)Marshal.PtrToStructure(evptr, typeof(PEER_EVENT_CONNECTION_CHANGE_DATA));
			// A change on the connection started by Connect is never reported to subscribers. Any
			// outcome makes the graph listen instead, and the id is then cleared so later events
			// cannot match it.
			if (eventData.ullConnectionId == connectionId)
			{
				//Open a new listen handle, in event the one we had failed
				Listen();
				connectionId = 0;
			}
			else
			{
				switch (eventData.status)
				{
				case PeerConnectionStatus.Connected:
					if (ConnectionOpenedEvent != null)
					{
						// Open connections are tracked only while someone subscribes to
						// ConnectionOpened. Without a subscriber, the entry is never added, and
						// incoming data on that connection is dropped in HandleEventIncomingData.
						PeerOpenConnection OpenConnection = OnNewOpenConnection(eventData.ullConnectionId);
						PeerGraphConnectionOpenedEventArgs args = new PeerGraphConnectionOpenedEventArgs(type, OpenConnection);
						// Hashtable.Add throws if the id is already present, so a second Connected
						// event for the same id would raise an exception here.
						OpenConnections.Add(eventData.ullConnectionId, OpenConnection);
						// conn-opened events are multicast
						foreach (ConnectionOpenedHandler nextInvoke in ConnectionOpenedEvent.GetInvocationList())
						{
							nextInvoke(this, args);
						}
					}
					break;
				case PeerConnectionStatus.Disconnected:
					if (ConnectionClosedEvent != null)
					{
						PeerGraphConnectionClosedEventArgs args = new PeerGraphConnectionClosedEventArgs(type, eventData.ullConnectionId, eventData.ullNodeId);
						// conn-closed events are multicast
						foreach (ConnectionClosedHandler nextInvoke in ConnectionClosedEvent.GetInvocationList())
						{
							nextInvoke(this, args);
						}
						// The entry is removed only after every handler has run, so
						// closed-connection handlers can still look up the connection with
						// GetOpenConnectionInfo.
						OpenConnections.Remove(eventData.ullConnectionId);
					}
					break;
				case PeerConnectionStatus.Failed:
					if (ConnectionFailedEvent != null)
					{
						PeerGraphConnectionFailedEventArgs args = new PeerGraphConnectionFailedEventArgs(type, eventData.ullConnectionId);
						ConnectionFailedEvent(this, args);
						OpenConnections.Remove(eventData.ullConnectionId);
					}
					break;
				}
			}
		}


		/// <summary>Handle DataReceived events</summary>
		private void HandleEventIncomingData(IntPtr evptr)
		{
			PEER_EVENT_INCOMING_DATA eventData = (PEER_EVENT_INCOMING_DATA)Marshal.PtrToStructure(evptr, typeof(PEER_EVENT_INCOMING_DATA));
			// The table is keyed by boxed Int64. A lookup with any other numeric type finds
			// nothing, and an unknown id yields null and the data is ignored.
			PeerOpenConnection OpenConnection = (PeerOpenConnection)OpenConnections[eventData.ullConnectionId];
			if (OpenConnection != null)
			{
				PeerGraphDataReceiveEventArgs args = new PeerGraphDataReceiveEventArgs(OpenConnection, eventData.type, eventData.data.pbData, eventData.data.cbData);
				OpenConnection.RaiseDataReceivedEvent(args);
			}
		}

		/// <summary>Handlers for routing all PeerGraphEvent.PeerConnected events</summary>
		/// <remarks>Defined to be multicast</remarks>
		public event PeerConnectedHandler PeerConnected	{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add {
				PeerConnectedEvent += value;
			}
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove	{
				PeerConnectedEvent -= value;
			}
		}

		/// <summary>Handlers for routing all PeerGraphEvent.PeerDisconnected events</summary>
		/// <remarks>Defined to be multicast</remarks>
		public event PeerDisconnectedHandler PeerDisconnected	{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add	{
				PeerDisconnectedEvent += value;
			}
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove{
				PeerDisconnectedEvent -= value;
			}
		}

		/// <summary>Handlers for routing all PeerGraphEvent.PeerUpdated events</summary>
		/// <remarks>Defined to be multicast</remarks>
		public event PeerUpdatedHandler PeerUpdated {
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add {
				PeerUpdatedEvent += value;
			}
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove {
				PeerUpdatedEvent -= value;
			}
		}

		/// <summary>Handle peer connected, disconnected events</summary>
		private void HandleEventPeerChanged(IntPtr evptr)
		{
			PEER_EVENT_NODE_CHANGE_DATA eventData = (PEER_EVENT_NODE_CHANGE_DATA)Marshal.PtrToStructure(evptr, typeof(PEER_EVENT_NODE_CHANGE_DATA));
			// An update with node id 0 refers to the local node, whose address may have changed,
			// so the address is re-registered and no PeerUpdated event is raised.
			if (eventData.changeType == PeerNodeAction.Updated && eventData.ullNodeId == 0)
			{
				RegisterAddress();
				return;
			}
			PeerGraphPeerChangedEventArgs args = new PeerGraphPeerChangedEventArgs(eventData.ullNodeId, eventData.pwzPeerName);
			switch (eventData.changeType)
			{
				case PeerNodeAction.Connected:
					if (PeerConnectedEvent != null)
						PeerConnectedEvent(this, args);
					break;
				case PeerNodeAction.Disconnected:
					if (PeerDisconnectedEvent != null)
						PeerDisconnectedEvent(this, args);
					break;
				case PeerNodeAction.Updated:
					if (PeerUpdatedEvent != null)
						PeerUpdatedEvent(this, args);
					break;
			}
		}

		/// <summary>Handlers for routing all PeerGraphEvent.RecordChanged events</summary>
		/// <remarks>Defined to be multicast</remarks>
		public event RecordChangedHandler RecordChanged	{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add	{
				RecordChangedEvent += value;
			}
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove{
				RecordChangedEvent -= value;
			}
		}

		private void HandleEventRecordChanged(IntPtr evptr)
		{
			PEER_EVENT_RECORD_CHANGE_DATA eventData = (PEER_EVENT_RECORD_CHANGE_DATA)Marshal.PtrToStructure(evptr, typeof(PEER_EVENT_RECORD_CHANGE_DATA));
			PeerGraphRecordChangedEventArgs args = new PeerGraphRecordChangedEventArgs(eventData.changeType, eventData.recordId, eventData.recordType);
			if (RecordChangedEvent != null)
				RecordChangedEvent(this, args);
		}

#endregion


		/// <summary>Handle peer events</summary>
		private void PeerEventWorker(Object state, bool timedOut)
		{
			// Several events can queue up behind a single signal of the auto-reset event, so the
			// worker keeps pulling until the queue reports none left.
			while (true)
			{
				IntPtr pdata;
				uint	hr = PeerGraphNative.PeerGraphGetEventData(hPeerEvent, out pdata);
				// This result means the event queue is drained, so the loop stops until the wait
				// handle is signalled again. It is checked before the null and error tests because
				// it is not a failure.
				if (0x00630002u == hr)
					break;
				if (pdata == IntPtr.Zero)
					return;
				if (hr != 0)
					Marshal.ThrowExceptionForHR((int)hr);

				PEER_GRAPH_EVENT_DATA eventBase = (PEER_GRAPH_EVENT_DATA)Marshal.PtrToStructure(pdata, typeof(PEER_GRAPH_EVENT_DATA));
				// The event payload starts right after the fixed header; the address is added up
				// in 64 bits so that it holds in a 64-bit process.
				IntPtr p = (IntPtr)((long)pdata + Marshal.SizeOf(typeof(PEER_GRAPH_EVENT_DATA)));
				switch (eventBase.eventType)
				{
				case PEER_GRAPH_EVENT_TYPE.PEER_GRAPH_EVENT_STATUS_CHANGED:				HandleEventStatusChanged(p);							break;
				case PEER_GRAPH_EVENT_TYPE.PEER_GRAPH_EVENT_RECORD_CHANGED:				HandleEventRecordChanged(p);							break;
				case PEER_GRAPH_EVENT_TYPE.PEER_GRAPH_EVENT_DIRECT_CONNECTION:			HandleEventConnectionChanged(p, PeerConnectionType.Direct);			break;
				case PEER_GRAPH_EVENT_TYPE.PEER_GRAPH_EVENT_NEIGHBOR_CONNECTION:		HandleEventConnectionChanged(p, PeerConnectionType.Neighbor);		break;
				case PEER_GRAPH_EVENT_TYPE.PEER_GRAPH_EVENT_INCOMING_DATA:				HandleEventIncomingData(p);								break;
				case PEER_GRAPH_EVENT_TYPE.PEER_GRAPH_EVENT_NODE_CHANGED:				HandleEventPeerChanged(p);								break;
				case PEER_GRAPH_EVENT_TYPE.PEER_GRAPH_EVENT_SYNCHRONIZED:				HandleEventSynchronized(p);								break;
				}
				// Each payload comes from the native side and is released only after its handler
				// returns, so handlers must copy anything they keep and not hold on to the
				// pointer.
				PeerGraphNative.PeerGraphFreeData(pdata);
			}
		}

		private RegisteredWaitHandle Handle;
		private IntPtr hPeerEvent = IntPtr.Zero;

		private void RegisterForEvents()
		{
			// Registration happens at most once per open graph, because UnregisterForEvents clears
			// hPeerEvent again on close.
			if (hPeerEvent != IntPtr.Zero)
				return;

			// Register for events only if we haven't previously done so
			AutoResetEvent evtGraph = new AutoResetEvent(false);
			// The wait is infinite and not one-shot (last argument false), so PeerEventWorker runs
			// on the thread pool each time the native side signals the event.
			Handle = ThreadPool.RegisterWaitForSingleObject(
				evtGraph,
				new WaitOrTimerCallback(PeerEventWorker),
				null,
				-1,   // INFINITE
				false
				);
			
			// Specify every event...
			PEER_GRAPH_EVENT_REGISTRATION[] eventRegs = new PEER_GRAPH_EVENT_REGISTRATION[] {
				new PEER_GRAPH_EVENT_REGISTRATION(PEER_GRAPH_EVENT_TYPE.PEER_GRAPH_EVENT_STATUS_CHANGED),
				new PEER_GRAPH_EVENT_REGISTRATION(PEER_GRAPH_EVENT_TYPE.PEER_GRAPH_EVENT_PROPERTY_CHANGED),
				new PEER_GRAPH_EVENT_REGISTRATION(PEER_GRAPH_EVENT_TYPE.PEER_GRAPH_EVENT_RECORD_CHANGED),
				new PEER_GRAPH_EVENT_REGISTRATION(PEER_GRAPH_EVENT_TYPE.PEER_GRAPH_EVENT_DIRECT_CONNECTION),
				new PEER_GRAPH_EVENT_REGISTRATION(PEER_GRAPH_EVENT_TYPE.PEER_GRAPH_EVENT_NEIGHBOR_CONNECTION),
				new PEER_GRAPH_EVENT_REGISTRATION(PEER_GRAPH_EVENT_TYPE.PEER_GRAPH_EVENT_INCOMING_DATA),
				new PEER_GRAPH_EVENT_REGISTRATION(PEER_GRAPH_EVENT_TYPE.PEER_GRAPH_EVENT_CONNECTION_REQUIRED),
				new PEER_GRAPH_EVENT_REGISTRATION(PEER_GRAPH_EVENT_TYPE.PEER_GRAPH_EVENT_NODE_CHANGED),
				new PEER_GRAPH_EVENT_REGISTRATION(PEER_GRAPH_EVENT_TYPE.PEER_GRAPH_EVENT_SYNCHRONIZED),
			};

			//Convert the array into a twisted little structure
			int structSize = Marshal.SizeOf(eventRegs[0]);
			IntPtr ptr = Marshal.AllocCoTaskMem(eventRegs.Length * structSize);
			// The registration array is written by hand as consecutive structures because the
			// native call expects one contiguous block. The pointer arithmetic is 64-bit.
			long destptr = (long)ptr;
			for (int i = 0; i < eventRegs.Length; i ++)
			{
				Marshal.StructureToPtr(eventRegs[i], (IntPtr)destptr, false);
				destptr += structSize;
			}

			// PeerGraphRegisterEvent fills hPeerEvent. A non-zero handle is what later calls test
			// for "already registered" and for "unregister needed".
			uint hr = PeerGraphNative.PeerGraphRegisterEvent(
				hGraph,
				evtGraph.Handle,
				eventRegs.Length,
				ptr,
				out hPeerEvent);
			Marshal.FreeCoTaskMem(ptr);

			if (hr != 0)
				Marshal.ThrowExceptionForHR((int)hr);
		}

		private void UnregisterForEvents()
		{
			if (hPeerEvent == IntPtr.Zero)
				return;

			//Kill the event waiter
			PeerGraphNative.PeerGraphUnregisterEvent(hPeerEvent);
			hPeerEvent = IntPtr.Zero;
			Handle.Unregister(null);
			Handle = null;
		}

		private IPEndPoint DiscoverAddress()
		{
			Peer.NameResolution.PeerRegistration r = new Peer.NameResolution.PeerRegistration(properties.GraphName, string.Empty);
			if (Peer.NameResolution.Pnrp.Lookup(r) == true)
			{
				//Now, if we have an IP address we can try to connect
				return r.Address;
			}
			else
			{
				return null;
			}
		}

		private void Connect(bool Listen)
		{
			//Look up our own address, try to connect.  if we fail, set up a listen on the address
			//First, lookup our current address
			IPEndPoint remote = DiscoverAddress();
			// If no published address is found, the node becomes the listener. Otherwise it
			// connects to the address found, and connectionId records that attempt for
			// HandleEventConnectionChanged.
			if (remote != null)
			{
				PEER_ADDRESS connectTo = new PEER_ADDRESS();
				connectTo.dwSize = Marshal.SizeOf(typeof(PEER_ADDRESS));
				// The lookup result is copied into an IPv6-style address block. The family is
				// taken from the endpoint, and the port is stored as it stands, without a
				// byte-order conversion.
				connectTo.sin6.sin6_addr = remote.Address.GetAddressBytes();
				connectTo.sin6.sin6_family = (short)remote.AddressFamily;
				connectTo.sin6.sin6_port = (ushort)remote.Port;
				uint	hr = PeerGraphNative.PeerGraphConnect(
					hGraph,
					IntPtr.Zero,
					ref connectTo,
					out connectionId);

				// This specific result is tolerated alongside success, so Open continues without
				// throwing. Any other non-zero result surfaces as a PeerGraphException.
				if ((hr != 0) && (hr != 0x80630101u))
					throw new PeerGraphException(hr);
			}
			else if (Listen)
			{
				this.Listen();
			}
		}

		private void RegisterAddress()
		{
			Peer.NameResolution.PeerRegistration r = new Peer.NameResolution.PeerRegistration(properties.GraphName, string.Empty);
			// Only the first local address is published. This throws if the local node reports no
			// addresses.
			r.address = GetLocalPeerInfo().addresses[0].sin6;
			r.Comment = properties.Comment;
			Peer.NameResolution.Pnrp.Register(r);
		}

		private void UnregisterAddress()
		{
			Peer.NameResolution.PeerRegistration r = new Peer.NameResolution.PeerRegistration(properties.GraphName, string.Empty);
			Peer.NameResolution.Pnrp.Unregister(r);
		}

		internal void Listen(PeerGraphScope Scope, int ScopeId, short Port)
		{
			uint hr = PeerGraphNative.PeerGraphListen(
				hGraph,
				Scope,
				ScopeId,
				Port);
			if (hr != 0)
				throw new PeerGraphException(hr);
			// The address is published only after PeerGraphListen succeeds, so others can find
			// this node through the graph name only once it is listening.
			RegisterAddress();
		}

		/// <summary>
		/// Global scope, scope id 0 and port 0 are passed through unchanged to PeerGraphListen.
		/// </summary>
		private void Listen()	{ Listen(PeerGraphScope.Global, 0, 0); }

		private void InternalClose()
		{
			if (hGraph != IntPtr.Zero)
			{
				// Events are unregistered before the native handle is closed, so no worker
				// callback runs against a closed handle.
				UnregisterForEvents();
				uint	hr = PeerGraphNative.PeerGraphClose(hGraph);
				// One specific close result is accepted as well as success. Any other result
				// throws before hGraph is cleared, which leaves the handle set.
				if (hr != 0 && hr != 0x80630002u)
					throw new PeerGraphException(hr);
				hGraph = IntPtr.Zero;
				UnregisterAddress();
			}
		}

		/// <summary>
		/// Create a peer grouping.
		/// </summary>
		/// <remarks>
		/// Use this API to create and initialize the data store needed by a peer grouping.
		/// This API takes a name to name the database file <see cref="DatabaseName"/>.  If you pass NULL,
		/// the default file name format of <grouping name><identity> .peer is used.  If the
		/// file already exists, this API returns PEER_E_DATABASE_ALREADY_PRESENT.  To
		/// complete peer grouping initialization, use the PeerGraphOpen function.
		/// </remarks>
		/// <param name="GraphName">The enclosing peer grouping name.</param>
		/// <param name="Identity">Identity.</param>
		/// <param name="DatabaseName">
		/// <para>
		/// The file name of the database to create.  If this parameter is NULL, the file name is
		/// created as a function of the peer grouping name and the <b>Identity</b> parameter.
		/// The <b>Identity</b> parameter distinguishes one peer name in a grouping from another.
		/// The file name that the system constructs is a concatenation of the peer grouping name,
		/// the zero-based value of the <b>Identity</b> parameter, and the .peer file extension.
		/// </para>
		/// <para>
		/// For example, if the peer grouping is named <b>test</b> and this parameter is set to NULL,
		/// the file created is test0.peer for identity 0, test1.peer for identity 1, and so on.
		/// </para>
		/// </param>
		/// <exception cref="PeerGraphException"></exception>
		public static void Create(String GraphName, String Identity, String DatabaseName)
		{
			PeerGraphProperties properties = new PeerGraphProperties(GraphName, Identity);
			PEER_GRAPH_PROPERTIES native = properties.Convert();
			IntPtr hGraph;
			uint hr = PeerGraphNative.PeerGraphCreate(
				ref native,
				DatabaseName,
				IntPtr.Zero,
				out hGraph);
			if (hr != 0)
				throw new PeerGraphException(hr);
			// Create only builds the data store and closes the handle at once. Open must be called
			// afterwards to use the graph.
			hr = PeerGraphNative.PeerGraphClose(hGraph);
			if (hr != 0)
				throw new PeerGraphException(hr);
		}

		public static void Delete(String GraphName, String Identity, String DatabaseName)
		{
			uint	hr = PeerGraphNative.PeerGraphDelete(
				GraphName,
				Identity,
				DatabaseName);
			if (hr != 0)
				throw new PeerGraphException(hr);
		}

		/// <summary>
		/// Initialize a peer grouping.
		/// </summary>
		/// <remarks>
		/// Call this API to complete the initialization of the peer data store for a peer grouping
		/// created with the <see cref="Create"/> function.  If you do not specify a database file name with
		/// <b>PeerGraphCreate</b>, pass NULL to <b>pstrDbFileName</b> on the first call. Once
		/// the peer grouping has been fully initialized and the peer data store created, the
		/// grouping can be accessed (using this API) at any time to update peer data.  Another
		/// call to <b>PeerGraphOpen</b> with <b>dwFlags</b> set to <b>PEER_GRAPH_OPEN_EXISTING</b>
		/// instead creates another handle to the same grouping.
		/// <para>
		/// This function is generally called twice.  The first call creates a peer grouping.
		/// The second call writes the peer grouping's metadata before applying the grouping's
		/// rules to incoming datagrams.
		/// </para>
		/// <para>
		/// If your peer name participates in other peer groupings besides this one, check to
		/// determine whether your machine is under a Resultant Set of Policy (RSOP) rule. RSOP
		/// enables administrators to build and enforce grouping access.  This enforcement is
		/// independent of the RSOP state of the peer application participating in the peer
		/// grouping.
		/// </para>
		/// </remarks>
		/// <param name="DatabaseName">
		/// <b>PWSTR</b>
		/// A pointer to a null-terminated string that contains the name of the database file
		/// to open.  The Peer Name Resolution Protocol (PNRP) allows up to 255 Unicode characters
		/// for file-system paths.  If this parameter is NULL, the peer data store is not modified.
		/// </param>
		/// <param name="Identity"><b>PWSTR</b>
		/// A pointer to a null-terminated string containing the specific peer name identity
		/// to register for continual updates.
		/// </param>
		/// <exception cref="PeerGraphException"></exception>
		public void Open(String DatabaseName, String Identity)
		{
			// Reopening closes the current handle first. That also raises StatusChanged with
			// status 0 through Close.
			if (hGraph != IntPtr.Zero)
				Close();

			uint	hr = PeerGraphNative.PeerGraphOpen(
				properties.GraphName,
				Identity,
				DatabaseName,
				IntPtr.Zero,
				0,
				IntPtr.Zero,
				out hGraph);
			switch (hr)
			{
				case 0:
				// This success code is handled the same way as 0: events are hooked up before
				// connecting so no status or connection event is missed.
				case 0x00630001:
					RegisterForEvents();
					Connect(true);
					// Identity is recorded only after a successful open and connect, so it stays
					// unchanged if either one throws.
					this.identity = Identity;
					break;
					
				default:
					throw new PeerGraphException(hr);
			}
		}

		public String Identity
		{
			get	{	return identity;	}
		}

		/// <summary>
		/// Close a peer grouping.
		/// </summary>
		/// <exception cref="PeerGraphException"></exception>
		public void Close()
		{
			InternalClose();
			// Assigning Status does not change native state. It only raises StatusChanged with the
			// given value, here 0 after closing.
			this.Status = 0;
		}

		/// <summary>
		/// Retrieve the current status of a peer grouping.
		/// </summary>
		/// <remarks>
		/// This API returns information about which methods of connecting to a peer grouping
		/// are currently active.  To monitor status change events, use the
		/// <see cref="PeerGraph.StatusChanged"/> property.
		/// </remarks>
		public PeerGraphStatus Status
		{
			get
			{
				PeerGraphStatus dwStatus;
				uint	hr = PeerGraphNative.PeerGraphGetStatus(
					hGraph,
					out dwStatus);
				if (hr != 0)
					throw new PeerGraphException(hr);
				return dwStatus;
			}
			set
			{
				PeerGraphStatusChangedEventArgs args = new PeerGraphStatusChangedEventArgs(value);
				if (StatusChangedEvent != null)
					StatusChangedEvent(this, args);
			}
		}

		public PeerNode GetPeerInfo(Int64 peerId)
		{
			IntPtr	pni;
			uint	hr = PeerGraphNative.PeerGraphGetNodeInfo(
				hGraph,
				peerId,
				out pni);
			if (0 != hr)
				throw new PeerGraphException(hr);
			// The native node info is converted into a managed PeerNode before PeerGraphFreeData
			// releases the buffer.
			PeerNode info = new PeerNode((PEER_NODE_INFO)Marshal.PtrToStructure(pni, typeof(PEER_NODE_INFO)));
			PeerGraphNative.PeerGraphFreeData(pni);
			return info;
		}

		/// <summary>
		/// Node id 0 asks for the local node.
		/// </summary>
		public PeerNode GetLocalPeerInfo() { return GetPeerInfo(0); }

		/// <summary>
		/// Modify the properties of a peer grouping.
		/// </summary>
		/// <remarks>
		/// Use this API to update the properties of a peer grouping. Before setting the
		/// properties, retrieve the current properties by called the GetProperty function
		/// and set the properties that you want to change.
		/// </remarks>
		/// <exception cref="PeerGraphException"></exception>
		public PeerGraphProperties Properties
		{
			get
			{
				if (hGraph != IntPtr.Zero)
				{
					IntPtr propPtr = IntPtr.Zero;
					uint hr = PeerGraphNative.PeerGraphGetProperties(
						hGraph,
						out propPtr);
					if (hr != 0)
						throw new PeerGraphException(hr);
					// Every read refreshes the cached properties from the native graph, replacing
					// any value set while the graph was closed.
					properties = new PeerGraphProperties((PEER_GRAPH_PROPERTIES)Marshal.PtrToStructure(propPtr, typeof(PEER_GRAPH_PROPERTIES)));
					PeerGraphNative.PeerGraphFreeData(propPtr);
				}
				return properties;
			}
			set
			{
				// The new value is cached even when no graph is open, and it is pushed to the
				// native side only when a handle exists.
				properties = value;
				if (hGraph != IntPtr.Zero)
				{
					PEER_GRAPH_PROPERTIES native = properties.Convert();
					uint hr = PeerGraphNative.PeerGraphSetProperties(
						hGraph,
						ref native);
					if (hr != 0)
						throw new PeerGraphException(hr);
				}
			}
		}

		/// <summary>
		/// Access the peers in a graph.
		/// </summary>
		/// <exception cref="PeerGraphException"></exception>
		public PeerCollection Peers
		{
			get
			{
				return new PeerCollection(hGraph);
			}
		}

		/// <summary>
		/// Retrieves the peers in a graph by PeerName
		/// </summary>
		/// <exception cref="PeerGraphException"></exception>
		public PeerCollection GetPeers(String PeerName)
		{
			return new PeerCollection(hGraph, PeerName);
		}

		/// <summary>
		/// Access the connections in a graph.
		/// </summary>
		/// <exception cref="PeerGraphException"></exception>
		public PeerConnectionCollection Connections
		{
			get
			{
				return new PeerConnectionCollection(hGraph);
			}
		}

		/// <summary>
		/// Gets a <see cref="PeerConnection"/> object for a specific connection Id.
		/// </summary>
		/// <param name="ConnectionId">The connection Id</param>
		/// <returns>A <see cref="PeerConnection"/> object for the desired connection.</returns>
		public PeerConnection GetConnectionInfo(Int64 ConnectionId)
		{
			// This is a linear scan over a fresh native enumeration, and it returns null when no
			// connection has that id.
			foreach (PeerConnection conn in Connections)
			{
				if (conn.ConnectionId == ConnectionId)
					return conn;
			}
			return null;
		}

		/// <summary>
		/// Access the connections in a graph of a particular type.
		/// </summary>
		/// <exception cref="PeerGraphException"></exception>
		public PeerConnectionCollection GetConnections(PeerConnectionType Type)
		{
			return new PeerConnectionCollection(hGraph, Type);
		}

		/// <summary>
		/// Open a direct connection to a peer in a specified peer grouping.
		/// </summary>
		/// <remarks>
		/// Call this API to establish a direct connection to a peer in a peer grouping.
		/// This API blocks until the connection to the peer is established.
		/// </remarks>
		public Int64 OpenDirectConnect(PeerNode node)
		{
			Int64	connectionId;
			uint	hr = PeerGraphNative.PeerGraphOpenDirectConnection(
				hGraph,
				node.PeerName,
				ref node.addresses[0],
				out connectionId);
			if (hr != 0)
				throw new PeerGraphException(hr);
			return connectionId;
		}

		/// <summary>
		/// Inform the peer graph that we have issued a new peer connection.  This will be used to
		/// spawn PeerOpenConnection objects that are appropriate for the derived classes.
		/// Only used by PeerGraph and derived objects
		/// </summary>
		/// <returns></returns>
		protected virtual PeerOpenConnection OnNewOpenConnection(Int64 ConnectionId) {	return new PeerOpenConnection(this, ConnectionId); }

		/// <summary>
		/// Gets a <see cref="PeerOpenConnection"/> object for a specific connection Id.
		/// </summary>
		/// <param name="ConnectionId">The connection Id</param>
		/// <returns>A <see cref="PeerOpenConnection"/> object for the desired connection.</returns>
		public PeerOpenConnection GetOpenConnectionInfo(Int64 ConnectionId) { return (PeerOpenConnection)OpenConnections[ConnectionId]; }

		/// <summary>
		/// Send data over a direct connection to a peer in a specified peer grouping.
		/// </summary>
		/// <remarks>
		/// Call this API to send data over an open connection to a peer.
		/// </remarks>
		/// <param name="ConnectionId"></param>
		/// <param name="Type"></param>
		/// <param name="Length"></param>
		/// <param name="Data"></param>
		internal void SendData(Int64 ConnectionId, Guid Type, Int32 Length, IntPtr Data)
		{
			// The type GUID is copied to unmanaged memory for the native call.
			IntPtr typePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
			Marshal.StructureToPtr(Type, typePtr, false);
			uint	hr = PeerGraphNative.PeerGraphSendData(
				hGraph,
				ConnectionId,
				typePtr,
				(UInt32)Length,
				Data);
			Marshal.FreeHGlobal(typePtr);
			if (hr != 0)
				throw new PeerGraphException(hr);
		}

		internal void CloseDirectConnection(Int64 ConnectionId)
		{
			uint	hr = PeerGraphNative.PeerGraphCloseDirectConnection(
				hGraph,
				ConnectionId);
			if (hr != 0)
				throw new PeerGraphException(hr);
		}

		/// <summary>
		/// Get all peer names in the graph.
		/// </summary>
		/// <exception cref="PeerGraphException"></exception>
		public PeerRecordCollection Records
		{
			get
			{
				// An empty GUID and an empty identity are passed as the "no filter" values for
				// listing records.
				return new PeerRecordCollection(hGraph, Guid.Empty, String.Empty);
			}
		}

		/// <summary>
		/// Get records in by Type and Identity
		/// </summary>
		/// <exception cref="PeerGraphException"></exception>
		public PeerRecordCollection GetRecords(Guid Type, String Identity)
		{
			return new PeerRecordCollection(hGraph, Type, Identity);
		}

		/// <summary>
		/// Get records by Type
		/// </summary>
		/// <exception cref="PeerGraphException"></exception>
		public PeerRecordCollection GetRecords(Guid Type)
		{
			return new PeerRecordCollection(hGraph, Type, String.Empty);
		}

		/// <summary>
		/// Get records by Identity (PeerName)
		/// </summary>
		/// <exception cref="PeerGraphException"></exception>
		public PeerRecordCollection GetRecords(String Identity)
		{
			return new PeerRecordCollection(hGraph, Guid.Empty, Identity);
		}

		public PeerRecord CreatePeerRecord(Guid	RecordType, TimeSpan ExpirationTime)
		{
			// Expiry is absolute local time, taken as now plus the given span.
			return new PeerRecord(hGraph, RecordType, DateTime.Now + ExpirationTime);
		}

		public Guid AddRecord(PeerRecord Record)
		{
			Guid	recordId;
			PEER_RECORD	native = Record.Convert();
			uint	hr = PeerGraphNative.PeerGraphAddRecord(
				hGraph,
				ref native,
				out recordId);
			if (hr != 0)
				throw new PeerGraphException(hr);
			return recordId;
		}

		public void UpdateRecord(PeerRecord Record, TimeSpan ExpirationTime)
		{
			// The span extends the record's current expiry time rather than replacing it.
			Record.ExpirationTime += ExpirationTime;
			UpdateRecord(Record);
		}

		public void UpdateRecord(PeerRecord Record)
		{
			PEER_RECORD native = Record.Convert();
			uint hr = PeerGraphNative.PeerGraphUpdateRecord(
				hGraph,
				ref native);
			if (hr != 0)
				throw new PeerGraphException(hr);
		}

		public void DeleteRecord(Guid RecordId)	{ DeleteRecord(RecordId, false); }
		/// <summary>
		/// The local-only flag is passed straight to PeerGraphDeleteRecord.
		/// </summary>
		public void DeleteLocalRecord(Guid RecordId) { DeleteRecord(RecordId, true); }
		internal void DeleteRecord(Guid	RecordId, bool LocalOnly)
		{
			uint	hr = PeerGraphNative.PeerGraphDeleteRecord(
				hGraph,
				ref RecordId,
				LocalOnly);
			if (hr != 0)
				throw new PeerGraphException(hr);
		}

		public PeerRecord GetRecord(Guid RecordId)
		{
			IntPtr	record;
			uint	hr = PeerGraphNative.PeerGraphGetRecord(
				hGraph,
				ref RecordId,
				out record);
			if (hr != 0)
				throw new PeerGraphException(hr);
			// The record is copied into managed form before the native buffer is freed.
			PeerRecord pr = new PeerRecord(hGraph, (PEER_RECORD)Marshal.PtrToStructure(record, typeof(PEER_RECORD)));
			PeerGraphNative.PeerGraphFreeData(record);
			return pr;
		}
	}
	
	/// <summary>
	/// Data defining an open connection in the graph
	/// </summary>
	public class PeerOpenConnection
	{
		/// <summary>Handler for routing	all PeerGraphEvent.DataReceived events</summary>
		/// <remarks>Defined to be multicast</remarks>
		public delegate void	DataReceivedHandler(object sender, PeerGraphDataReceiveEventArgs e	);

		private DataReceivedHandler	DataReceivedEvent = null;

		private PeerGraph graph;
		private Int64 connectionId;

		/// <summary>
		/// Handlers for routing	all PeerGraphEvents.DataReceived events
		/// Defined to be multicast
		/// </summary>
		public event DataReceivedHandler DataReceived {
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add {
				DataReceivedEvent += value;
			}
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove {
				DataReceivedEvent -= value;
			}
		}

		/// <summary>
		/// Raise DataReceived event for the connection
		/// </summary>
		internal void RaiseDataReceivedEvent(PeerGraphDataReceiveEventArgs args)
		{
			if (DataReceivedEvent != null)
				DataReceivedEvent(this, args);
		}

		/// <summary>
		/// Stock constructor
		/// </summary>
		/// <param name="Graph"></param>
		/// <param name="ConnectionId"></param>
		public PeerOpenConnection(PeerGraph Graph, Int64 ConnectionId)
		{
			graph = Graph;
			connectionId = ConnectionId;
		}

		/// <summary>
		/// Access to the parent grouping, in case the user doesn't feel like keeping track
		/// of that sort of thing.
		/// </summary>
		public PeerGraph Graph { get { return graph; } }

		/// <summary>
		/// Access to the connectionId
		/// </summary>
		public Int64 ConnectionId { get {return connectionId; } }

		/// <summary>
		/// Close a peer direct connection.
		/// </summary>
		/// <remarks>
		/// Call this API to close an open connection to a peer in a peer grouping.
		/// </remarks>
		public void Close()
		{
			// Zero marks a closed connection, so calling Close again does nothing.
			if (connectionId != 0)
			{
				graph.CloseDirectConnection(connectionId);
				connectionId = 0;
			}
		}

		/// <summary>
		/// Gets the <see cref="PeerConnection"/> data associated with this <see cref="PeerOpenConnection"/>.
		/// </summary>
		/// <returns>The requested PeerConnection with this connection ID.</returns>
		public PeerConnection Connection { get { return graph.GetConnectionInfo(connectionId);} }

		/// <summary>
		/// Send a string of data over a connection to a peer in a specified peer grouping.
		/// </summary>
		/// <remarks>
		/// Call this API to send data(string) over an open connection to a peer.
		/// </remarks>
		/// <param name="Type"></param>
		/// <param name="Message">The message to send</param>
		public void SendData(Guid Type, String Message)
		{
			IntPtr dataPtr = Marshal.StringToHGlobalUni(Message);
			// The length is in bytes for UTF-16 and includes the terminator. For example, "hi"
			// gives (2+1)*2 = 6.
			Int32 dataLen = (Message.Length + 1) * 2;
			try
			{
				graph.SendData(connectionId, Type, dataLen, dataPtr);
			}
			finally
			{
				Marshal.FreeHGlobal(dataPtr);
			}
		}

		/// <summary>
		/// Send a string of data over a connection to a peer in a specified peer grouping.
		/// </summary>
		/// <remarks>
		/// Call this API to send data over an open connection to a peer.
		///		<para>note:	<b>Data</b> must be seekable</para>
		/// </remarks>
		/// <param name="Type"></param>
		/// <param name="Data">The stream of data to send</param>
		public void SendData(Guid Type, Stream Data)
		{
			// The stream is sent from its current position to its end, however many reads that
			// takes.
			MemoryStream rest = new MemoryStream();
			Data.CopyTo(rest);
			byte[] bytes = rest.ToArray();
			int dataLen = bytes.Length;
			IntPtr dataPtr = Marshal.AllocHGlobal(dataLen);
			Marshal.Copy(bytes, 0, dataPtr, dataLen);
			try
			{
				graph.SendData(connectionId, Type, dataLen, dataPtr);
			}
			finally
			{
				Marshal.FreeHGlobal(dataPtr);
			}
		}
	}


	/// <summary>
	/// Class to represent an active peer connection.
	/// </summary>
	public class PeerConnection
	{
		private PeerConnectionType type;
		private Int64 connectionId;
		private Int64 peerId;
		private String peerName;
		private PEER_ADDRESS address;

		internal PeerConnection(PEER_CONNECTION_INFO info)
		{
			// The flags value is treated directly as the connection type.
			type = (PeerConnectionType)info.dwFlags;
			connectionId = info.ullConnectionId;
			peerId = info.ullNodeId;
			peerName = info.wzPeerName;
			address = info.address;
		}
		/// <summary>
		/// Direct or neighbor
		/// </summary>
		public PeerConnectionType Type { get { return type; } }

		/// <summary>
		/// The connection Id.
		/// </summary>
		public Int64 ConnectionId { get { return connectionId; } }

		/// <summary>
		/// The peer Id.
		/// </summary>
		public Int64 PeerId { get { return peerId; } }

		/// <summary>
		/// The peer name.
		/// </summary>
		public String PeerName { get { return peerName; } }

		/// <summary>
		/// Peer address
		/// </summary>
		public System.Net.IPEndPoint	Address {
			get	{
				// The port is read back as stored, with no byte-order conversion, mirroring how
				// Connect wrote it.
				return new IPEndPoint(new IPAddress(address.sin6.sin6_addr), address.sin6.sin6_port);
			}
		}
	}
}
