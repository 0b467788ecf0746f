/*
 * Tests a peer graph by running two nodes in this process that share a fresh graph name. Each test
 * builds its nodes through Node or Pair, which register them so Dispose closes them. The test then
 * polls with WaitFor until the events or state it expects have arrived. Event handlers record what
 * they see in lists, flags or counters, and the waits and asserts check those.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Peer.Graph;
using Peer.NameResolution;
using Xunit;

namespace PeerChat.Tests
{
    /// <summary>Two nodes of a fresh graph in this process, through the PeerGraph class.</summary>
    public class PeerGraphTests : IDisposable
    {
        /// <summary>
        /// The Guid in "N" format makes the name unique per test instance, and xUnit creates a new
        /// instance for each test, so stores and registrations from different tests don't collide.
        /// </summary>
        private readonly string name = "graph" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Every node that Node creates is kept here, so Dispose closes it even when an assertion
        /// fails partway through a test.
        /// </summary>
        private readonly List<PeerGraph> nodes = new List<PeerGraph>();

        public void Dispose()
        {
            foreach (PeerGraph node in nodes)
                node.Close();
        }

        /// <summary>Polls until done holds, failing after ten seconds.</summary>
        internal static void WaitFor(Func<bool> done)
        {
            // The loop fails the test once 10000 ms pass while done is still false.
            Stopwatch clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.ElapsedMilliseconds < 10000, "timed out");
                // DoEvents processes pending Windows Forms messages on the test thread between
                // polls, and the 20 ms sleep keeps the loop from spinning.
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        private PeerGraph Node(string identity, Action<PeerGraph> subscribe = null)
        {
            PeerGraph node = new PeerGraph(name);
            // subscribe runs before Open, so handlers such as PeerConnected or GraphSynchronized
            // are attached before Open can raise them, and early events are not missed.
            if (subscribe != null)
                subscribe(node);
            // The identity passed here is what later asserts compare with PeerName and CreatorId.
            node.Open(null, identity);
            nodes.Add(node);
            return node;
        }

        /// <summary>Alice, then Bob connected to her and listening too.</summary>
        private PeerGraph[] Pair()
        {
            PeerGraph alice = Node("alice"), bob = Node("bob");
            // Each node counts itself and the other in Peers, so 2 on both sides means they see
            // each other. Status is tested with a mask because it is a flags value that can carry
            // other bits besides Listening.
            WaitFor(() => alice.Peers.Count == 2 && bob.Peers.Count == 2 && (bob.Status & PeerGraphStatus.Listening) != 0);
            return new PeerGraph[] { alice, bob };
        }

        /// <summary>
        /// Returns the HResult of the PeerGraphException the call must throw, cast to uint so it
        /// compares with hex literals above 0x7FFFFFFF. Assert.Throws fails the test if nothing is
        /// thrown or another type is thrown.
        /// </summary>
        private static uint ErrorOf(Action call)
        {
            return (uint)Assert.Throws<PeerGraphException>(() => call()).HResult;
        }

        [Fact]
        public void CreateFailsWhileTheStoreExistsAndDeleteRemovesIt()
        {
            PeerGraph.Create(name, "alice", null);
            // A second Create for the same name and identity must fail with this code. After
            // Delete, Create succeeds again, and the last Delete leaves no store behind.
            Assert.Equal(0x80630305u, ErrorOf(() => PeerGraph.Create(name, "alice", null)));
            PeerGraph.Delete(name, "alice", null);
            PeerGraph.Create(name, "alice", null);
            PeerGraph.Delete(name, "alice", null);
        }

        [Fact]
        public void OpenListensAndPublishesTheAddressUntilClose()
        {
            List<PeerGraphStatus> statuses = new List<PeerGraphStatus>();
            // Alice is built directly and is not added to nodes, so this test must close her
            // itself, which lets it check the status reported on Close.
            PeerGraph alice = new PeerGraph(name);
            alice.StatusChanged += (s, e) => { lock (statuses) statuses.Add(e.Status); };
            alice.Open(null, "alice");
            WaitFor(() => { lock (statuses) return statuses.Contains(PeerGraphStatus.Listening); });
            Assert.Equal(PeerGraphStatus.Listening, alice.Status);
            // While Alice is open, a lookup by graph name with an empty second part finds her
            // registration. After Close, the last status is 0, meaning no bits are set, and the
            // lookup fails.
            Assert.True(Pnrp.Lookup(new PeerRegistration(name, string.Empty)));
            alice.Close();
            Assert.Equal((PeerGraphStatus)0, statuses.Last());
            Assert.False(Pnrp.Lookup(new PeerRegistration(name, string.Empty)));
        }

        [Fact]
        public void SecondNodeFindsAndConnectsToTheFirst()
        {
            List<string> connected = new List<string>();
            PeerGraph alice = Node("alice", g => g.PeerConnected += (s, e) => connected.Add(e.PeerName));
            PeerGraph bob = Node("bob");
            WaitFor(() => connected.Contains("bob"));
            // Peers holds both the local node and Bob. The names are sorted so the comparison
            // doesn't depend on enumeration order.
            Assert.Equal(new[] { "alice", "bob" }, alice.Peers.Cast<PeerNode>().Select(n => n.PeerName).OrderBy(n => n));
            PeerNode bobNode = alice.GetPeers("bob").Cast<PeerNode>().Single();
            Assert.Equal("bob", alice.GetPeerInfo(bobNode.NodeId).PeerName);
            Assert.Equal("alice", alice.GetLocalPeerInfo().PeerName);
            // Alice has exactly one connection, a neighbor link whose PeerId is Bob's NodeId.
            PeerConnection link = alice.Connections.Cast<PeerConnection>().Single();
            Assert.Equal(PeerConnectionType.Neighbor, link.Type);
            Assert.Equal(bobNode.NodeId, link.PeerId);
            Assert.Equal("bob", alice.GetConnectionInfo(link.ConnectionId).PeerName);
            Assert.Single(alice.GetConnections(PeerConnectionType.Neighbor));
            Assert.Empty(alice.GetConnections(PeerConnectionType.Direct));
            // 12345 is a node id that neither node has.
            Assert.Equal(0x80630108u, ErrorOf(() => alice.GetPeerInfo(12345)));
        }

        [Fact]
        public void RecordsReachTheOtherNodeAndChangeThere()
        {
            Guid type = Guid.NewGuid();
            // add creates a record of this test's random type that lives one hour, stores the text
            // as UTF-8 in Data, and returns the id AddRecord gives.
            Func<PeerGraph, string, Guid> add = (node, text) =>
            {
                PeerRecord record = node.CreatePeerRecord(type, TimeSpan.FromHours(1));
                record.Data = Encoding.UTF8.GetBytes(text);
                return node.AddRecord(record);
            };
            List<PeerGraphRecordChangedEventArgs> changes = new List<PeerGraphRecordChangedEventArgs>();
            // seen looks through Bob's collected RecordChanged args for a change of the given kind
            // to the given record id.
            Func<PeerRecordChangeType, Guid, bool> seen = (kind, id) => { lock (changes) return changes.Any(c => c.ChangeType == kind && c.RecordId == id); };
            bool synchronized = false;
            PeerGraph alice = Node("alice");
            // This record exists before Bob joins, so the wait needs both the GraphSynchronized
            // flag and an Added event for it on Bob.
            Guid early = add(alice, "early");
            PeerGraph bob = Node("bob", g =>
            {
                g.RecordChanged += (s, e) => { lock (changes) changes.Add(e); };
                g.GraphSynchronized += (s, e) => synchronized = true;
            });
            WaitFor(() => synchronized && seen(PeerRecordChangeType.Added, early));
            PeerRecord copy = bob.GetRecord(early);
            Assert.Equal("early", Encoding.UTF8.GetString(copy.Data));
            Assert.Equal("alice", copy.CreatorId);
            Assert.Equal(type, copy.Type);

            Guid later = add(alice, "later");
            WaitFor(() => seen(PeerRecordChangeType.Added, later));
            // With both records on Bob, a lookup by type finds 2, by type and creator alice 2, by
            // creator bob none, by creator alone 2, and the whole store holds 2.
            Assert.Equal(2, bob.GetRecords(type).Count);
            Assert.Equal(2, bob.GetRecords(type, "alice").Count);
            Assert.Empty(bob.GetRecords(type, "bob"));
            Assert.Equal(2, bob.GetRecords("alice").Count);
            Assert.Equal(2, bob.Records.Count);

            PeerRecord changed = alice.GetRecord(early);
            changed.Data = Encoding.UTF8.GetBytes("changed");
            alice.UpdateRecord(changed);
            WaitFor(() => seen(PeerRecordChangeType.Updated, early));
            Assert.Equal("changed", Encoding.UTF8.GetString(bob.GetRecord(early).Data));

            alice.DeleteRecord(early);
            WaitFor(() => seen(PeerRecordChangeType.Deleted, early));
            // A full delete reaches Bob, so both reading and deleting the id there fail with the
            // same code.
            Assert.Equal(0x80630301u, ErrorOf(() => bob.GetRecord(early)));
            Assert.Equal(0x80630301u, ErrorOf(() => bob.DeleteRecord(early)));

            // A local delete stays on Bob: a record he adds after it reaches Alice, who still has the first.
            bob.DeleteLocalRecord(later);
            Assert.Equal(0x80630301u, ErrorOf(() => bob.GetRecord(later)));
            Guid marker = add(bob, "marker");
            WaitFor(() => alice.Records.Cast<PeerRecord>().Any(r => r.Id == marker));
            // Once Alice sees Bob's marker, she still holds the record Bob deleted locally, with
            // its original text.
            Assert.Equal("later", Encoding.UTF8.GetString(alice.GetRecord(later).Data));
        }

        [Fact]
        public void PropertiesAreReadAndSetWhileOpen()
        {
            PeerGraph alice = Node("alice");
            // The comment is changed on the object read here, written back through the setter,
            // then read again to check it was stored.
            PeerGraphProperties properties = alice.Properties;
            Assert.Equal(name, properties.GraphName);
            Assert.Equal("alice", properties.CreatorId);
            properties.Comment = "a comment";
            alice.Properties = properties;
            Assert.Equal("a comment", alice.Properties.Comment);
        }

        [Fact]
        public void DirectConnectionCarriesStringsAndStreamsUntilClosed()
        {
            PeerGraph[] pair = Pair();
            PeerGraph alice = pair[0], bob = pair[1];
            List<PeerOpenConnection> opened = new List<PeerOpenConnection>();
            List<PeerGraphDataReceiveEventArgs> received = new List<PeerGraphDataReceiveEventArgs>();
            int closed = 0;
            alice.ConnectionOpened += (s, e) =>
            {
                // The neighbor link already exists, so only direct connections are tracked.
                // DataReceived is attached before the connection is recorded, and sending waits
                // for that record, so no data arrives unhandled.
                if (e.Type != PeerConnectionType.Direct)
                    return;
                e.Connection.DataReceived += (c, d) => { lock (received) received.Add(d); };
                lock (opened) opened.Add(e.Connection);
            };
            bob.ConnectionOpened += (s, e) => { if (e.Type == PeerConnectionType.Direct) lock (opened) opened.Add(e.Connection); };
            alice.ConnectionClosed += (s, e) => Interlocked.Increment(ref closed);
            bob.ConnectionClosed += (s, e) => Interlocked.Increment(ref closed);

            // OpenDirectConnect returns an id that GetOpenConnectionInfo turns into Bob's end of
            // the connection.
            Int64 id = bob.OpenDirectConnect(bob.GetPeers("alice").Cast<PeerNode>().Single());
            WaitFor(() => opened.Count == 2);
            PeerOpenConnection toAlice = bob.GetOpenConnectionInfo(id);
            Assert.Equal(PeerConnectionType.Direct, toAlice.Connection.Type);
            Guid type = Guid.NewGuid();
            toAlice.SendData(type, "hi");
            toAlice.SendData(type, new MemoryStream(new byte[] { 0, 1, 2, 3 }) { Position = 1 });
            WaitFor(() => received.Count == 2);
            // A string arrives as UTF-16 with a terminating null, giving "hi\0". The stream is
            // sent from its Position of 1, so byte 0 is skipped and 1, 2, 3 arrive.
            Assert.Equal("hi\0", Encoding.Unicode.GetString(received[0].Data));
            Assert.Equal(type, received[0].Type);
            Assert.Equal(new byte[] { 1, 2, 3 }, received[1].Data);
            // The data is tied to the same connection object that Alice's ConnectionOpened handler
            // recorded.
            Assert.Same(opened.Single(c => c.Graph == alice), received[1].Connection);

            toAlice.Close();
            // Both nodes count ConnectionClosed into one shared counter with Interlocked, and the
            // wait ends when it reaches 2.
            WaitFor(() => closed == 2);
        }
    }
}
