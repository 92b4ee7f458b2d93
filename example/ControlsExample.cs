/*
 * One short example that hosts the controls: the form does the host's part, rendering each
 * ADisplayable in Paint and passing the mouse to their HitTest. It shows a text display in a plain
 * and in a wide font, a spin button on the quick-shift cut time of a map (over an ADdb, offline
 * when no device answers), a text button with a click and a tip, and both kinds of linear gauge.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorvaRia
{
    /// <summary>
    /// Items are drawn and hit-tested in the order Add receives them, so a later item paints over
    /// an earlier one where they overlap.
    /// </summary>
    public class AControlsExample : Form
    {
        public readonly AMap Map;
        public readonly ATextDisplay PlainText, WideText, Status;
        public readonly ASpinButton CutTime;
        public readonly ATextButton Button;
        public readonly ALinearGauge Gauge, Arrow;
        public int Clicks;
        private List<ADisplayable> fItems = new List<ADisplayable>();

        public AControlsExample()
        {
            Text = "Z-Fi controls";
            ClientSize = new Size(420, 260);
            BackColor = Color.FromArgb(40, 40, 48);
            DoubleBuffered = true;

            // The cut-time spin button below reads and writes this map's CutTimeTable, so the map
            // must exist before the controls are built.
            Map = new AMap(new ADdb(null));
            Map.ReadFromDevice();
            Map.IsMap1 = true;

            PlainText = Add(new ATextDisplay(this, new Point(20, 20), GraphicFontType.PlainSystemTextWhite12,
                delegate { return "Cut time, up from 1st"; }, null, "label"));
            PlainText.Size = new Size(200, 24);
            // The getter formats cell (0,0) of the cut-time table through
            // AIncModifier.InstCutTime. The change handler parses the entered text with the same
            // modifier, stores it back at (0,0) and then calls WriteMap after each change.
            CutTime = Add(new ASpinButton(this, new Point(90, 80), SpinButtonGroup.QuickShift,
                delegate { return AIncModifier.InstCutTime.ToString(Map.CutTimeTable.GetCellByIndex(0, 0)); },
                delegate(string id, string value, ATextDisplay display)
                {
                    Map.CutTimeTable.SetCellByIndex(0, 0, AIncModifier.InstCutTime.ParseValue(value));
                    Map.WriteMap();
                }, "cutTime"));
            CutTime.FontType = GraphicFontType.PlainSystemTextWhite12;
            WideText = Add(new ATextDisplay(this, new Point(20, 150), GraphicFontType.WideWhiteFont,
                delegate { return "14.7"; }, null, "afr"));
            WideText.Size = new Size(200, 40);
            // The click delegate reads the Status field only when it runs, at click time. Status
            // is assigned two lines further down, before any click can happen.
            Button = Add(new ATextButton(this, new Point(20, 210), "Button", delegate { Clicks++; Status.Invalidate(); }, "Apply"));
            Button.TipText = "Counts the clicks.";
            // The text is rebuilt from Clicks on each call, e.g. "Clicks: 2" after two clicks.
            // This is why the button invalidates this display.
            Status = Add(new ATextDisplay(this, new Point(120, 210), GraphicFontType.PlainSystemTextWhite10,
                delegate { return "Clicks: " + Clicks; }, null, "status"));
            Status.Size = new Size(100, 32);
            Gauge = Add(new ALinearGauge(this, 300, 20, 24, 120, "Gauge", ALinearGauge.GaugeType.SimpleOneDirection));
            Arrow = Add(new ALinearGauge(this, 360, 20, 24, 200, "Arrow", ALinearGauge.GaugeType.ThreePartTwoDirection));
            // One gauge gets a positive value and the two-direction gauge a negative one, so each
            // kind shows a reading.
            Gauge.SetValue(100);
            Arrow.SetValue(-80);
        }

        /// <summary>
        /// Marks the item visible and registers it for painting and hit-testing. It returns the
        /// same object typed as T, so the field assignments keep their concrete types without
        /// casts.
        /// </summary>
        private T Add<T>(T item) where T : ADisplayable
        {
            item.Visible = true;
            fItems.Add(item);
            return item;
        }

        /// <summary>
        /// The form background is painted first, then each item on top. DoubleBuffered, set in the
        /// constructor, keeps the redraw from flickering.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            foreach (ADisplayable item in fItems) item.Render(e.Graphics);
        }

        /// <summary>
        /// Every item gets every mouse position, and each HitTest decides for itself whether the
        /// point lies on it.
        /// </summary>
        private void HitTestAll(Point mousePos, bool isMouseDown)
        {
            foreach (ADisplayable item in fItems) item.HitTest(mousePos, isMouseDown);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // The press flag is true only when the left button alone is down. With left and right
            // both held, e.Button combines the flags and the comparison gives false.
            HitTestAll(e.Location, MouseButtons.Left == e.Button);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            HitTestAll(e.Location, MouseButtons.Left == e.Button);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // A release always reports no press, whichever button was let go.
            HitTestAll(e.Location, false);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // The point (0,0) with no press tells each item that the pointer has gone. None of the
            // items above is placed at the origin.
            HitTestAll(new Point(0, 0), false);
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the thread that runs the message
        /// loop.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new AControlsExample());
        }
    }
}
