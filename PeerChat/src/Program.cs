/*
 * Builds one window out of a message history, a whiteboard, a user list and a send box, and runs
 * it for the room and user name given on the command line. The join is deferred to the form's Load
 * handler, so it runs on the UI thread and the Chatroom captures that thread's
 * SynchronizationContext for its record events. Each control is handed the room only after the
 * join succeeds, and the user list is filled last. Closing the form leaves the room.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PeerChat.Core;

namespace PeerChat.UI
{
    /// <summary>
    /// PeerChat.exe ROOM NAME: one window with the four controls, joined to ROOM as NAME, leaving
    /// the room when it closes.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: PeerChat.exe ROOM NAME");
                return;
            }
            Chatroom room = new Chatroom();
            User user = new User();
            user.Name = args[1];
            Msg_History history = new Msg_History();
            history.Dock = DockStyle.Fill;
            Whiteboard board = new Whiteboard();
            board.Dock = DockStyle.Top;
            board.Height = 240;
            board.BorderStyle = BorderStyle.FixedSingle;
            User_List users = new User_List();
            users.Dock = DockStyle.Right;
            Send_Message_Control send = new Send_Message_Control();
            send.Dock = DockStyle.Bottom;
            Form form = new Form();
            form.Text = "PeerChat: " + args[0] + " - " + args[1];
            form.ClientSize = new Size(640, 480);
            // The fill-docked history must come first: WinForms docks the controls from the end of
            // the collection backwards, so the send box, list and board claim their edges and the
            // history takes whatever space is left.
            form.Controls.AddRange(new Control[] { history, board, users, send });
            form.Load += delegate
            {
                room.Join(args[0], user);
                users.SetChatRoom(room);
                history.SetChatRoom(room);
                board.SetChatRoom(room);
                send.SetComponents(room, user);
                users.DoUpdate();
            };
            // Leaving deletes this user's presence record, so the other rooms drop the name from
            // their lists.
            form.FormClosing += delegate { room.Leave(); };
            Application.Run(form);
        }
    }
}
