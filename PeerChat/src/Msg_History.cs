/*
 * Shows the chat messages of one Chatroom as lines in a list box. SetChatRoom moves the
 * NewChatRecord handler from the previous room to the given one and turns display on. Each record
 * event reaches Add_Message_To_List, which hops to the UI thread through Invoke if needed and then
 * appends one formatted line.
 */
using System;
using System.Windows.Forms;
using PeerChat.Core;
using Message = PeerChat.Core.Message;

namespace PeerChat.UI
{
    public class Msg_History : ListBox
    {
        private Chatroom m_chat_room;
        private bool m_cr_set;
        public Msg_History()
        {
            // A placeholder room lets the first SetChatRoom unsubscribe without a null check.
            m_chat_room = new Chatroom();
            m_cr_set = false;
        }

        /// <summary>
        /// Leaves the room set before and shows the messages of this one.
        /// </summary>
        public void SetChatRoom(Chatroom room)
        {
            m_chat_room.NewChatRecord -= new Chatroom.RecordEventHandler(m_chat_room_NewMessage);
            m_chat_room = room;
            m_cr_set = true;            
            m_chat_room.NewChatRecord +=new Chatroom.RecordEventHandler(m_chat_room_NewMessage);
        }

        private void m_chat_room_NewMessage(object sender, MessageEventArgs e)
        {
            Add_Message_To_List(e.Message);
        }

        public void Add_Message_To_List(Message message)
        {
            // Until a room is set, messages are dropped rather than queued, and this holds for
            // direct calls too.
            if (!m_cr_set)
                return;
            if (this.InvokeRequired)
            {
                MessageCallback d = new MessageCallback(Add_Message_To_List);
                this.Invoke(d, new object[] { message });
                return;
            }
            // Example: Name "guest" and Text "hi" give "<guest>: hi" followed by a newline.
            this.Items.Add("<" + message.Creator.Name + ">: " + message.Text + System.Environment.NewLine);
        }

        private delegate void MessageCallback(Message m);
    }
}
