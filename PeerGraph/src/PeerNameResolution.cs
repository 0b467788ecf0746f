using System;
using System.Collections;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Peer.Graph;

namespace Peer.NameResolution
{
	/// <summary>
	/// A name published through PNRP with the address and comment that go with it.
	/// </summary>
	public class PeerRegistration
	{
		private String name;
		private String identity;
		/// <summary>The published address; the port is stored as it stands</summary>
		internal SOCKADDR_IN6 address;
		private String comment;

		/// <param name="Name">The name to publish or resolve</param>
		/// <param name="Identity">The publishing identity; empty for an unsecured name</param>
		public PeerRegistration(String Name, String Identity)
		{
			name = Name;
			identity = Identity;
		}

		/// <summary>The PNRP peer name: an unsecured name has authority 0</summary>
		public String PeerName { get { return "0." + name; } }

		public String Identity { get { return identity; } }

		public IPEndPoint Address
		{
			get { return new IPEndPoint(new IPAddress(address.sin6_addr), address.sin6_port); }
		}

		public String Comment
		{
			get { return comment; }
			set { comment = value; }
		}
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct PEER_PNRP_REGISTRATION_INFO
	{
		public String pwzCloudName;
		public String pwzPublishingIdentity;
		public UInt32 cAddresses;
		public IntPtr ppAddresses;
		public UInt16 wPort;
		public String pwzComment;
		public PEER_DATA payload;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct PEER_PNRP_ENDPOINT_INFO
	{
		public String pwzPeerName;
		public UInt32 cAddresses;
		public IntPtr ppAddresses;
		public String pwzComment;
		public PEER_DATA payload;
	}

	/// <summary>
	/// Publishes and resolves names through the Peer Name Resolution Protocol (p2p.dll).
	/// </summary>
	public class Pnrp
	{
		const string dll = "p2p.dll";

		[DllImport(dll)] static extern uint PeerPnrpStartup(UInt16 wVersionRequested);
		[DllImport(dll, CharSet = CharSet.Unicode)] static extern uint PeerPnrpRegister(String pcwzPeerName, ref PEER_PNRP_REGISTRATION_INFO pRegInfo, out IntPtr phRegistration);
		[DllImport(dll)] static extern uint PeerPnrpUnregister(IntPtr hRegistration);
		[DllImport(dll, CharSet = CharSet.Unicode)] static extern uint PeerPnrpResolve(String pcwzPeerName, String pcwzCloudName, ref UInt32 pcEndpoints, out IntPtr ppEndpoints);
		[DllImport(dll)] static extern void PeerFreeData(IntPtr pvData);

		/// <summary>Registration handle of each name registered by this process</summary>
		static Hashtable registrations = new Hashtable();

		static Pnrp()
		{
			uint hr = PeerPnrpStartup(2);
			if (hr != 0)
				throw new PeerGraphException(hr);
		}

		/// <summary>
		/// Resolves the registration's name; on success fills its address and comment.
		/// </summary>
		public static bool Lookup(PeerRegistration Registration)
		{
			UInt32 count = 1;
			IntPtr endpoints;
			if (PeerPnrpResolve(Registration.PeerName, null, ref count, out endpoints) != 0 || count == 0)
				return false;
			PEER_PNRP_ENDPOINT_INFO info = (PEER_PNRP_ENDPOINT_INFO)Marshal.PtrToStructure(endpoints, typeof(PEER_PNRP_ENDPOINT_INFO));
			Registration.address = (SOCKADDR_IN6)Marshal.PtrToStructure(Marshal.ReadIntPtr(info.ppAddresses), typeof(SOCKADDR_IN6));
			Registration.Comment = info.pwzComment;
			PeerFreeData(endpoints);
			return true;
		}

		/// <summary>
		/// Publishes the registration's name and address, replacing this process's earlier
		/// registration of that name.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public static void Register(PeerRegistration Registration)
		{
			Unregister(Registration);
			IntPtr address = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SOCKADDR_IN6)) + IntPtr.Size);
			IntPtr sockaddr = (IntPtr)((long)address + IntPtr.Size);
			Marshal.StructureToPtr(Registration.address, sockaddr, false);
			Marshal.WriteIntPtr(address, sockaddr);
			PEER_PNRP_REGISTRATION_INFO info = new PEER_PNRP_REGISTRATION_INFO();
			info.pwzPublishingIdentity = Registration.Identity == String.Empty ? null : Registration.Identity;
			info.cAddresses = 1;
			info.ppAddresses = address;
			info.wPort = Registration.address.sin6_port;
			info.pwzComment = Registration.Comment;
			IntPtr handle;
			uint hr = PeerPnrpRegister(Registration.PeerName, ref info, out handle);
			Marshal.FreeHGlobal(address);
			if (hr != 0)
				throw new PeerGraphException(hr);
			registrations[Registration.PeerName] = handle;
		}

		/// <summary>
		/// Removes this process's registration of the name, if any.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public static void Unregister(PeerRegistration Registration)
		{
			object handle = registrations[Registration.PeerName];
			if (handle == null)
				return;
			registrations.Remove(Registration.PeerName);
			PeerPnrpUnregister((IntPtr)handle);
		}
	}
}
