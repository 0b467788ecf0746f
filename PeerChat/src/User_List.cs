/*
 * Mirrors the users of one Chatroom as names in a list box. SetChatRoom moves the join and leave
 * handlers to the given room, and those events add or remove a name. DoUpdate rebuilds the whole
 * list from the room's Users. Adds and removes switch to the UI thread through Invoke when they
 * are called from another thread.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using PeerChat.Core;

namespace PeerChat.UI
{
    public class User_List : ListBox
    {
        private Chatroom m_chat_room;
        private bool m_cr_set;
        public User_List()
        {
            // A placeholder room lets the first SetChatRoom detach handlers without a null check.
            m_chat_room = new Chatroom();
            m_cr_set = false;
        }

        private void m_chat_room_UserLeft(object sender, UserEventArgs e)
        {
            this.RemoveUserFromList(e.User);
        }

        private void m_chat_room_UserJoined(object sender, UserEventArgs e)
        {
            this.AddUserToList(e.User);
        }

        /// <summary>
        /// Moves the pair of handlers from the room set before to this one.
        /// </summary>
        public void SetChatRoom(Chatroom CR)
        {
            m_chat_room.UserJoined -= new Chatroom.UserEventHandler(m_chat_room_UserJoined);
            m_chat_room.UserLeft -= new Chatroom.UserEventHandler(m_chat_room_UserLeft);
            m_chat_room = CR;
            m_cr_set = true;
            m_chat_room.UserJoined += new Chatroom.UserEventHandler(m_chat_room_UserJoined);
            m_chat_room.UserLeft += new Chatroom.UserEventHandler(m_chat_room_UserLeft);
        }

        public void AddUserToList(User the_user)
        {
            if (this.InvokeRequired)
            {
                UserCallback d = new UserCallback(AddUserToList);
                this.Invoke(d, new object[] { the_user });
                return;
            }
            // Names are not deduplicated, so a user who joins twice is listed twice.
            this.Items.Add(the_user.Name);
        }

        public void RemoveUserFromList(User the_user)
        {
            if (this.InvokeRequired)
            {
                UserCallback d = new UserCallback(RemoveUserFromList);
                this.Invoke(d, new object[] { the_user});
                return;
            }
            // Removal goes by name string and takes only the first match, so if two users share a
            // name one entry stays; a name that is not listed leaves the list unchanged.
            this.Items.Remove(the_user.Name);
        }

        private delegate void UserCallback(User u);
        public void DoUpdate()
        {
            if (!m_cr_set)
                return;
            // Clear is called directly rather than through Invoke, so DoUpdate is meant to run on
            // the UI thread.
            this.Items.Clear();
            foreach (User the_user in m_chat_room.Users)
            {
                this.AddUserToList(the_user);
            }
        }
    }
}
