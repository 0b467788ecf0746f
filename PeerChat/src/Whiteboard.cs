/*
 * Shares a drawing through a Chatroom. After each collected stroke, the board's whole Ink is
 * wrapped in an InkClass and sent. Each incoming ink record replaces the board's ink with a copy
 * of the received strokes.
 */
using System.Windows.Forms;
using Microsoft.Ink;
using PeerChat.Core;

namespace PeerChat.UI
{
    public class Whiteboard : InkPicture
    {
        private Chatroom m_chat_room;
        private bool m_cr_set;
        public Whiteboard()
        {
            m_chat_room = new Chatroom();
            m_cr_set = false;
            this.Stroke += new InkCollectorStrokeEventHandler(Whiteboard_Stroke);
        }

        private void Whiteboard_Stroke(object sender, InkCollectorStrokeEventArgs e)
        {
            InkClass the_ink = new InkClass();
            // The whole board's ink is sent, not just the new stroke, so each send carries the
            // complete drawing.
            the_ink.myink = this.Ink;
            m_chat_room.SendInk(the_ink);
        }

        public void SetChatRoom(Chatroom room)
        {
            m_chat_room.NewInkRecord -= new Chatroom.InkEventHandler(m_chat_room_NewInk);
            m_chat_room = room;
            m_cr_set = true;
            m_chat_room.NewInkRecord += new Chatroom.InkEventHandler(m_chat_room_NewInk);
        }

        private void m_chat_room_NewInk(object sender, InkEventArgs e)
        {
            Add_Ink_to_Picture(e.Inks);
        }

        public void Add_Ink_to_Picture(InkClass ink)
        {
            // Marshals to the UI thread so room events from other threads can replace the ink.
            if (this.InvokeRequired)
            {
                InkCallback d = new InkCallback(Add_Ink_to_Picture);
                this.Invoke(d, new object[] { ink });
                return;
            }
            // InkPicture does not allow Ink to be replaced while InkEnabled is true, so collection
            // is turned off around the swap.
            this.InkEnabled = false;
            // CopyFromOriginal builds a new Ink from copies of every stroke and leaves the
            // received ink untouched.
            this.Ink = ink.myink.ExtractStrokes(ink.myink.Strokes, ExtractFlags.CopyFromOriginal);
            this.InkEnabled = true;
        }

        private delegate void InkCallback(InkClass i);
    }
}
