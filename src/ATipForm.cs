/*
 * Shows one shared borderless bubble holding help text. ShowTip creates the single instance on
 * first use, shows it owned by the caller's window, hands focus back, redraws only on new text and
 * places it above a point. A click or HideTip only hides it and does not dispose it.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace TorvaRia
{
    public class ATipForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// The one instance ShowTip and HideTip share. It is created on the first ShowTip and is
        /// never cleared afterwards.
        /// </summary>
        private static ATipForm sTipForm = null;
        private String fTipText;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // ATipForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6.0F, 13.0F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(391, 181);
            this.ControlBox = false;
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "TipForm";
            this.Text = "TipForm";
            this.TransparencyKey = System.Drawing.Color.FromArgb(29, 29, 29);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.TipForm_Paint);
            this.MouseDown+=new MouseEventHandler(TipForm_MouseDown);
            this.ResumeLayout(false);

        }

        private Image fBubbleImage = AResourceLib.LoadBmpFromAutoElementRes("HelpBubble");

        #endregion
        public ATipForm() {
            InitializeComponent();

            // The window is a third of the bubble picture's size, and Paint stretches the picture
            // over the client area.
            this.Width = fBubbleImage.Width/3;
            this.Height = fBubbleImage.Height/3;
            
            ShowInTaskbar = false;
            this.Font = new Font(this.Font.FontFamily, 11f, FontStyle.Bold);
        }
        private void TipForm_Paint(object sender, PaintEventArgs e) {
            e.Graphics.DrawImage(fBubbleImage, this.ClientRectangle);
            DrawText(e.Graphics);
        }
        private void DrawText(Graphics g) {
            // Margins are fractions of a 400 by 352 layout. At exactly that size the text box
            // starts at 50,60 and is 300 by 190, because the bottom margin is 352 minus 250, which
            // is 102.
            int textLeft = this.Width * 50 / 400;
            int textTop = this.Height * 60/352;
            int textBottom = this.Height - this.Height * 250 / 352;
            Rectangle textRect = new Rectangle(textLeft,  textTop, this.Width-2*textLeft, this.Height - textTop - textBottom);
            TextRenderer.DrawText(g, fTipText, this.Font, textRect, Color.Black, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }

        protected override void WndProc(ref Message m) {
            // Message 20 is rewritten to 0 before default handling, so the base class never acts
            // on it.
            if (20 == m.Msg) {
                m.Msg = 0;
            }
            base.WndProc(ref m);
        }
        void TipForm_MouseDown(object sender, MouseEventArgs e) {
            this.Hide();
        }
        public static void ShowTip(Form owner, Point pt, String helpText) {
            if (sTipForm == null) {
                sTipForm = new ATipForm();
            }
            // Focus goes straight back to the owner, so the tip does not keep it.
            if (!sTipForm.Visible) {
                sTipForm.Show(owner);
                owner.Focus();
            }
            // Repeated calls with the same text cause no redraw.
            if (sTipForm.fTipText != helpText) {
                sTipForm.fTipText = helpText;
                sTipForm.Invalidate();
            }
            // The tip's bottom-left corner lands on pt, so the tip appears above it.
            sTipForm.Left = pt.X;
            sTipForm.Top = pt.Y - sTipForm.Height;
        }
        public static void HideTip() {
            if (sTipForm != null && sTipForm.Visible) {
                sTipForm.Hide();
            }
        }
    }
}
