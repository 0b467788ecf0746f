/*
 * xUnit tests that join real peer graphs under a fresh room name and check what the chat controls
 * show. Each test's Chatroom instances are created through Join, which records them, and Dispose
 * leaves whichever of them are still joined. Changes travel through the graph asynchronously, so
 * the tests wait on PeerGraphTests.WaitFor for a condition instead of asserting right after an
 * action. The last test touches no graph and checks only the send control's layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PeerChat.Core;
using PeerChat.UI;
using Xunit;
using SynchronizationContext = System.Threading.SynchronizationContext;

namespace PeerChat.Tests
{
    /// <summary>Two chat rooms joined to a fresh room, with the controls whose job it is.</summary>
    public class ChatTests : IDisposable
    {
        /// <summary>
        /// Format "N" writes 32 hex digits without hyphens, giving each test instance a room name
        /// that no other test shares.
        /// </summary>
        private readonly string room = "room" + Guid.NewGuid().ToString("N");
        private readonly List<Chatroom> rooms = new List<Chatroom>();

        public void Dispose()
        {
            // A room this test has already left is skipped: Leave sets its graph to null, and a
            // second Leave would use that null graph.
            foreach (Chatroom joined in rooms.Where(r => r.Joined))
                joined.Leave();
        }

        private Chatroom Join(string name)
        {
            Chatroom joined = new Chatroom();
            joined.Join(room, new User { Name = name });
            rooms.Add(joined);
            return joined;
        }

        /// <summary>
        /// Sorting makes the string independent of arrival order, so both lists read "alice|bob"
        /// whichever join arrived first.
        /// </summary>
        private static string Lines(ListBox list)
        {
            return string.Join("|", list.Items.Cast<string>().OrderBy(s => s));
        }

        [Fact]
        public void EveryUserListShowsEachPresentUserOnceAndDropsOneWhoLeft()
        {
            // As in the program, the rooms handle their records on the thread that joins them and
            // fills the lists; elsewhere a join could reach a list while DoUpdate fills it.
            SynchronizationContext outer = SynchronizationContext.Current;
            // Installed before Join, because Join captures whatever context is current at that
            // moment.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Chatroom alice = Join("alice"), bob = Join("bob");
            User_List aliceList = new User_List(), bobList = new User_List();
            aliceList.SetChatRoom(alice);
            aliceList.DoUpdate();
            bobList.SetChatRoom(bob);
            bobList.DoUpdate();
            // Each list must show both names exactly once, including its own user, since a room
            // also receives its own presence record.
            PeerGraphTests.WaitFor(() => Lines(aliceList) == "alice|bob" && Lines(bobList) == "alice|bob");
            bob.Leave();
            // Bob's deleted presence record reaches Alice's room, which removes him from both its
            // Users and her list.
            PeerGraphTests.WaitFor(() => Lines(aliceList) == "alice");
            Assert.Equal(new[] { "alice" }, alice.Users.Cast<User>().Select(u => u.Name));
            SynchronizationContext.SetSynchronizationContext(outer);
        }

        [Fact]
        public void SentTextShowsInEveryHistoryAndEmptyTextWarnsAndSendsNothing()
        {
            Chatroom alice = Join("alice"), bob = Join("bob");
            Msg_History aliceHistory = new Msg_History(), bobHistory = new Msg_History();
            // Alice's history is switched from Bob's room to hers: Bob's room must no longer reach it.
            aliceHistory.SetChatRoom(bob);
            aliceHistory.SetChatRoom(alice);
            bobHistory.SetChatRoom(bob);
            Send_Message_Control send = new Send_Message_Control();
            send.SetComponents(alice, new User { Name = "alice" });
            Form form = new Form();
            form.Controls.Add(send);
            // Showing the form gives the send control a window, so its click can raise the modal
            // warning.
            form.Show();
            TextBox text = send.Controls.OfType<TextBox>().Single();
            Button button = send.Controls.OfType<Button>().Single();

            // The warning is modal: a timer on this thread reads its caption and closes it.
            string warning = null;
            // A Forms timer ticks from whatever message loop is running, including the modal loop
            // of the warning, so it fires while PerformClick is blocked.
            Timer closer = new Timer { Interval = 100 };
            closer.Tick += (s, e) =>
            {
                // Any open form other than the test's own is taken to be the warning box.
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                if (box != null)
                {
                    warning = box.Text;
                    box.Close();
                }
            };
            closer.Start();
            button.PerformClick();
            closer.Stop();
            Assert.Equal("No message entered", warning);

            text.Text = "hello";
            button.PerformClick();
            // The history line is "<creator>: text" followed by a newline.
            string line = "<alice>: hello" + Environment.NewLine;
            PeerGraphTests.WaitFor(() => aliceHistory.Items.Count > 0 && bobHistory.Items.Count > 0);
            // Exactly one line in each history shows that the empty click sent nothing and that
            // Alice's history, after switching rooms, received the message only once.
            Assert.Equal(new object[] { line }, aliceHistory.Items.Cast<object>());
            Assert.Equal(new object[] { line }, bobHistory.Items.Cast<object>());
            form.Close();
        }

        private class DrawnWhiteboard : Whiteboard
        {
            /// <summary>
            /// Feeds a stroke through the protected mouse handlers: a press at the first point, a
            /// move to each later point and a release at the last.
            /// </summary>
            public void Draw(params Point[] points)
            {
                OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, points[0].X, points[0].Y, 0));
                foreach (Point point in points.Skip(1))
                    OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, point.X, point.Y, 0));
                OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, points.Last().X, points.Last().Y, 0));
            }
        }

        [Fact]
        public void StrokeDrawnOnOneWhiteboardShowsOnTheOther()
        {
            Chatroom alice = Join("alice"), bob = Join("bob");
            DrawnWhiteboard aliceBoard = new DrawnWhiteboard();
            Whiteboard bobBoard = new Whiteboard();
            aliceBoard.SetChatRoom(alice);
            bobBoard.SetChatRoom(bob);
            // Bob's board has a window that, as Windows checks under a debugger, refuses calls from
            // other threads: the room's events must reach it on this one.
            bobBoard.CreateControl();
            // This switch is static and makes any cross-thread access to a control throw; finally
            // resets it so other tests are unaffected.
            Control.CheckForIllegalCrossThreadCalls = true;
            try
            {
                aliceBoard.Draw(new Point(10, 10), new Point(20, 30), new Point(40, 20));
                PeerGraphTests.WaitFor(() => bobBoard.Ink.Strokes.Count == 1);
            }
            finally
            {
                Control.CheckForIllegalCrossThreadCalls = false;
            }
            // The stroke arrives with all three points, in the order they were drawn.
            Assert.Equal(new[] { new Point(10, 10), new Point(20, 30), new Point(40, 20) }, bobBoard.Ink.Strokes[0]);
        }

        [Fact]
        public void SendControlLaysOutByResizeButtonAndButtonPositionSide()
        {
            Send_Message_Control send = new Send_Message_Control();
            TextBox text = send.Controls.OfType<TextBox>().Single();
            Button button = send.Controls.OfType<Button>().Single();
            Func<bool, bool, string> layout = (side, resize) =>
            {
                send.ButtonPositionSide = side;
                send.ResizeButton = resize;
                // Shrinking to 1x1 first forces a real size change, so the layout reruns even when
                // the control is already 300x100.
                send.Size = new Size(1, 1);
                send.Size = new Size(300, 100);
                return string.Format("box {0}x{1}, button {2} at {3},{4}", text.Width, text.Height, button.Size.Width + "x" + button.Size.Height, button.Left, button.Top);
            };
            // Expected numbers, each with a 10-pixel gap: button at the side and resized fills the
            // height (235 + 10 = 245, 245 + 55 = 300); at the side at fixed size it is centred
            // vertically ((100 - 50) / 2 = 25); at the bottom and resized it spans the width (65 +
            // 10 = 75); at the bottom at fixed size it is centred horizontally ((300 - 100) / 2 =
            // 100) at 100 - 30 = 70.
            Assert.Equal("box 235x100, button 55x100 at 245,0", layout(true, true));
            Assert.Equal("box 215x100, button 75x50 at 225,25", layout(true, false));
            Assert.Equal("box 300x65, button 300x25 at 0,75", layout(false, true));
            Assert.Equal("box 300x60, button 100x30 at 100,70", layout(false, false));
        }
    }
}
