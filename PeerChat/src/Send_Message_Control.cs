/*
 * Turns typed text into a Message from the local user and hands it to a Chatroom's Send.
 * SetComponents, SetLocalUser and SetChatRoom replace the constructor's placeholder room and user
 * and set the flags the click handler checks, so the placeholders are never sent through. Every
 * resize recomputes the button and text box bounds from two flags: button at the side or at the
 * bottom, and proportional or fixed sizes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using PeerChat.Core;
using Message = PeerChat.Core.Message;

namespace PeerChat.UI
{
    public class Send_Message_Control : UserControl
    {
        #region Local Variables/Instances
        private Chatroom m_chat_room;
        private User m_local_user;

        /// <summary>
        /// Each flag becomes true when its setter runs and nothing here sets it back to false.
        /// </summary>
        private bool m_cr_set;
        private bool m_u_set;
        #endregion

        #region Enhancement Properties
        /// <summary>
        /// Read only in OnResize, so changing it takes effect at the next resize and not at once;
        /// true scales both children with the control, and false uses a fixed button size.
        /// </summary>
        private bool _resizeButton = true;

        public bool ResizeButton
        {
            get { return _resizeButton; }
            set { _resizeButton = value; }
        }

        /// <summary>
        /// True puts the button to the right of the text box and false puts it below.
        /// </summary>
        private bool _buttonPosition = true;

        public bool ButtonPositionSide
        {
            get { return _buttonPosition; }
            set { _buttonPosition = value; }
        }
        #endregion

        #region Constructor

        public Send_Message_Control()
        {
            InitializeComponent();
            m_chat_room = new Chatroom();
            m_local_user = new User();
            m_cr_set = false;
            m_u_set = false;
        }

        #endregion

        #region Set Components
        public void SetComponents(Chatroom CR, User the_user)
        {
            m_chat_room = CR;
            m_local_user = the_user;
            m_cr_set = true;
            m_u_set = true;
        }

        public void SetLocalUser(User the_user)
        {
            m_local_user = the_user;
            m_u_set = true;
        }

        public void SetChatRoom(Chatroom CR)
        {
            m_chat_room = CR;
            m_cr_set = true;
        }
        #endregion

        #region Send Button
        /// <summary>
        /// Checks run in this order, and the first that fails shows a warning and returns with the
        /// text still in the box: empty text, no room set, no user set, room not joined. Only the
        /// empty string counts as empty, so text of spaces alone is sent.
        /// </summary>
        private void Send_Button_Click(object sender, EventArgs e)
        {
            if (this.message_text_box.Text == "")
            {
                MessageBox.Show("A message has not been entered to send.", "No message entered", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            else if (!m_cr_set)
            {
                MessageBox.Show("A Chat Room has not yet been associated with the Send Control","No Chat Room Set",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                return;
            }
            else if (!m_u_set)
            {
                MessageBox.Show("A Local User has not yet been associated with the Send Control", "No Local User Set", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            else if (!m_chat_room.Joined)
            {
                MessageBox.Show("You must join a chat room before you can send a message.", "Not Joined", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Message the_message = new Message();
            the_message.Creator = m_local_user;
            the_message.Text = this.message_text_box.Text;
            // The box is cleared before Send runs, so if Send throws, the text remains only in
            // the_message.
            this.message_text_box.Clear();
            m_chat_room.Send(the_message);
        }

        #endregion

        #region Resize Methods
        /// <summary>
        /// The text box is only resized and never moved, so it stays at its designer position of
        /// (0,0) while the button is placed around it.
        /// </summary>
        private void OnResize(object sender, EventArgs e)
        {
            // Place the button on the side of the control
            if (ButtonPositionSide)
            {
                // Automatically size the controls proportionally
                if (ResizeButton)
                {
                    // Occupy 20% of the width
                    this.Send_Button.Width = (int)(this.Width * 0.2) - 5;
                    // Example for a width of 300: the button is 60-5=55 wide at left 240+5=245,
                    // and the text box is 240-5=235 wide, which leaves a 10 pixel gap.
                    this.Send_Button.Left = (int)(this.Width * 0.8) + 5;
                    // Occupy 80% of the width
                    this.message_text_box.Width = (int)(this.Width * 0.8) - 5;
                    // Occupy 100% of the Height
                    this.Send_Button.Top = 0;
                    this.Send_Button.Height = this.Height;
                    this.message_text_box.Height = this.Height;
                }

                // Use default sizes to generate controls
                else
                {
                    // Example for a 300 by 80 control: button left 300-75=225, top (80-50)/2=15,
                    // and text box width 300-75-10=215.
                    this.Send_Button.Width = 75;
                    this.Send_Button.Height = 50;
                    //x coordinate for width
                    this.Send_Button.Left = this.Width - this.Send_Button.Width;
                    // Center the y coordinate to the center of the height
                    this.Send_Button.Top = (this.Height - this.Send_Button.Height) / 2;
                    // Width is maximum width of control, with a 10 pixel space between widgets
                    this.message_text_box.Width = this.Width - this.Send_Button.Width - 10;
                    //Height is always same height as control
                    this.message_text_box.Height = this.Height;
                }
            }
            // main button is on bottom of the control
            else
            {
                // Example for a height of 100: the button is 30-5=25 high at top 70+5=75, and the
                // text box is 70-5=65 high, which leaves a 10 pixel gap.
                if (ResizeButton)
                {
                    //Occupy 30% of bottom height
                    this.Send_Button.Height = (int)(this.Height * 0.3) - 5;
                    //Place lower part of button to the bottom of the control, button top is 70% of the height
                    this.Send_Button.Top = (int)(this.Height * 0.7) + 5;
                    // Occupy 70% of the height with text box
                    this.message_text_box.Height = (int)(this.Height * 0.7) - 5;
                    // The button occupies the full width on the control
                    this.Send_Button.Left = 0;
                    this.Send_Button.Width = this.Width;
                    //The text box also occupies the full width
                    this.message_text_box.Width = this.Width;
                }
                else
                {
                    // Example for a 300 by 100 control: button top 100-30=70, left
                    // (300-100)/2=100, and text box height 100-30-10=60.
                    this.Send_Button.Height = 30;
                    this.Send_Button.Width = 100;
                    //y coordinate
                    this.Send_Button.Top = this.Height - this.Send_Button.Height;
                    //x coordinate
                    this.Send_Button.Left = (this.Width - this.Send_Button.Width) / 2;
                    //Text box height fills the space above the button
                    this.message_text_box.Height = this.Height - this.Send_Button.Height - 10;
                    //width "maximized"
                    this.message_text_box.Width = this.Width;
                }
            }
        }

        #endregion

        #region Component Designer generated code
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TextBox message_text_box;
        private System.Windows.Forms.Button Send_Button;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the starting 309 by 65 layout with the button at the side and wires Resize to
        /// OnResize. Layout is suspended while the children are added and resumed once at the end.
        /// </summary>
        private void InitializeComponent()
        {
            this.message_text_box = new System.Windows.Forms.TextBox();
            this.Send_Button = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // message_text_box
            // 
            this.message_text_box.ForeColor = System.Drawing.SystemColors.ControlText;
            this.message_text_box.Location = new System.Drawing.Point(0, 0);
            this.message_text_box.Multiline = true;
            this.message_text_box.Name = "message_text_box";
            this.message_text_box.Size = new System.Drawing.Size(227, 64);
            this.message_text_box.TabIndex = 3;
            // 
            // Send_Button
            // 
            this.Send_Button.Location = new System.Drawing.Point(233, 0);
            this.Send_Button.Name = "Send_Button";
            this.Send_Button.Size = new System.Drawing.Size(77, 65);
            this.Send_Button.TabIndex = 4;
            this.Send_Button.Text = "Send Message";
            this.Send_Button.UseVisualStyleBackColor = true;
            this.Send_Button.Click += new System.EventHandler(this.Send_Button_Click);
            // 
            // Send_Message_Control
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.Send_Button);
            this.Controls.Add(this.message_text_box);
            this.Name = "Send_Message_Control";
            this.Size = new System.Drawing.Size(309, 65);
            this.Resize += new System.EventHandler(this.OnResize);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
