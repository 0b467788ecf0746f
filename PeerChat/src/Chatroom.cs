using System;
using System.Collections;
using System.Text;
using System.Threading;
using Microsoft.Ink;
using Peer.Graph;

namespace PeerChat.Core
{
    public class User
    {
        public string Name { get; set; }
    }

    public class Message
    {
        public User Creator { get; set; }
        public string Text { get; set; }
    }

    public class InkClass
    {
        public Ink myink;
    }

    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(Message message) { Message = message; }
        public Message Message { get; private set; }
    }

    public class UserEventArgs : EventArgs
    {
        public UserEventArgs(User user) { User = user; }
        public User User { get; private set; }
    }

    public class InkEventArgs : EventArgs
    {
        public InkEventArgs(InkClass inks) { Inks = inks; }
        public InkClass Inks { get; private set; }
    }

    /// <summary>
    /// A chat room over one peer graph: the room name is the graph name and the user name the
    /// identity. A user's presence, each message and each ink are records of the graph, and every
    /// room raises the events of every record, its own included.
    /// </summary>
    public class Chatroom
    {
        public delegate void RecordEventHandler(object sender, MessageEventArgs e);
        public delegate void UserEventHandler(object sender, UserEventArgs e);
        public delegate void InkEventHandler(object sender, InkEventArgs e);

        public event RecordEventHandler NewChatRecord;
        public event UserEventHandler UserJoined;
        public event UserEventHandler UserLeft;
        public event InkEventHandler NewInkRecord;

        private static readonly Guid PresenceType = new Guid("5d1f6a2e-8f43-4c1b-9a67-0c2d3b7e9a11");
        private static readonly Guid MessageType = new Guid("5d1f6a2e-8f43-4c1b-9a67-0c2d3b7e9a12");
        private static readonly Guid InkType = new Guid("5d1f6a2e-8f43-4c1b-9a67-0c2d3b7e9a13");
        private static readonly TimeSpan Lifetime = TimeSpan.FromDays(1);
        private const uint PEER_E_DATABASE_ALREADY_PRESENT = 0x80630305;

        private PeerGraph graph;
        /// <summary>The joining thread's context (the UI thread's), where records are handled</summary>
        private SynchronizationContext context;
        private Guid presence;
        /// <summary>The present users by the id of their presence record</summary>
        private Hashtable users = new Hashtable();

        /// <summary>The users present, as User</summary>
        public ICollection Users
        {
            get { lock (users) return new ArrayList(users.Values); }
        }

        public bool Joined
        {
            get { return graph != null; }
        }

        /// <summary>
        /// Opens the room's graph as the user, creating it where it is missing, and announces the
        /// user's presence.
        /// </summary>
        public void Join(string room, User user)
        {
            try
            {
                PeerGraph.Create(room, user.Name, null);
            }
            catch (PeerGraphException e)
            {
                if ((uint)e.HResult != PEER_E_DATABASE_ALREADY_PRESENT)
                    throw;
            }
            context = SynchronizationContext.Current;
            graph = new PeerGraph(room);
            graph.RecordChanged += new PeerGraph.RecordChangedHandler(graph_RecordChanged);
            graph.Open(null, user.Name);
            presence = Add(PresenceType, Encoding.UTF8.GetBytes(user.Name));
        }

        /// <summary>
        /// Withdraws the user's presence from the other rooms and closes the graph.
        /// </summary>
        public void Leave()
        {
            graph.RecordChanged -= new PeerGraph.RecordChangedHandler(graph_RecordChanged);
            graph.DeleteRecord(presence);
            graph.Close();
            graph = null;
            lock (users)
                users.Clear();
        }

        /// <summary>Sends the creator's name and the text</summary>
        public void Send(Message message)
        {
            Add(MessageType, Encoding.UTF8.GetBytes(message.Creator.Name + "\0" + message.Text));
        }

        public void SendInk(InkClass ink)
        {
            Add(InkType, ink.myink.Save());
        }

        private Guid Add(Guid type, byte[] data)
        {
            PeerRecord record = graph.CreatePeerRecord(type, Lifetime);
            record.Data = data;
            return graph.AddRecord(record);
        }

        /// <summary>
        /// Handles the change on the joining thread where it has a context, so that Users and the
        /// events raised for it change in step as that thread sees them.
        /// </summary>
        private void graph_RecordChanged(object sender, PeerGraphRecordChangedEventArgs e)
        {
            if (context != null)
                context.Post(delegate { OnRecordChanged((PeerGraph)sender, e); }, null);
            else
                OnRecordChanged((PeerGraph)sender, e);
        }

        private void OnRecordChanged(PeerGraph sender, PeerGraphRecordChangedEventArgs e)
        {
            if (e.ChangeType == PeerRecordChangeType.Deleted)
            {
                User gone;
                lock (users)
                {
                    gone = (User)users[e.RecordId];
                    users.Remove(e.RecordId);
                }
                if (gone != null && UserLeft != null)
                    UserLeft(this, new UserEventArgs(gone));
                return;
            }
            if (e.ChangeType != PeerRecordChangeType.Added)
                return;
            byte[] data;
            try
            {
                data = sender.GetRecord(e.RecordId).Data;
            }
            catch (PeerGraphException)
            {
                // Deleted again before it could be read, or the room was left meanwhile.
                return;
            }
            if (e.RecordType == PresenceType)
            {
                User user = new User();
                user.Name = Encoding.UTF8.GetString(data);
                lock (users)
                    users[e.RecordId] = user;
                if (UserJoined != null)
                    UserJoined(this, new UserEventArgs(user));
            }
            else if (e.RecordType == MessageType && NewChatRecord != null)
            {
                string[] parts = Encoding.UTF8.GetString(data).Split(new char[] { '\0' }, 2);
                Message message = new Message();
                message.Creator = new User();
                message.Creator.Name = parts[0];
                message.Text = parts[1];
                NewChatRecord(this, new MessageEventArgs(message));
            }
            else if (e.RecordType == InkType && NewInkRecord != null)
            {
                InkClass ink = new InkClass();
                ink.myink = new Ink();
                ink.myink.Load(data);
                NewInkRecord(this, new InkEventArgs(ink));
            }
        }
    }
}
