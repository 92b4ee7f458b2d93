/*
 * Drives the control example through a subclass that calls its protected mouse and paint handlers
 * directly, then checks the result by sampling or counting pixels of an off-screen bitmap and by
 * reading the map tables the controls edit. Every test runs its body through Ui.Run, so the
 * controls live on the single WinForms thread whose timer they share. Only the tip test shows the
 * form and pumps messages, because the tip appears on a timer.
 */
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TorvaRia.Tests
{
    public class ControlsTests : UserFolderTest
    {
        /// <summary>The example, with the mouse and the paint that the host passes on made callable.</summary>
        private class Example : AControlsExample
        {
            /// <summary>
            /// Sends only a move. With down true the left button counts as held, which gives the
            /// pressed state but, unlike ClickAt, completes no click.
            /// </summary>
            public void Mouse(Point at, bool down)
            {
                OnMouseMove(new MouseEventArgs(down ? MouseButtons.Left : MouseButtons.None, 0, at.X, at.Y, 0));
            }

            public void ClickAt(Point at)
            {
                // Down then up at the same point is the pair a control needs to count one click.
                OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0));
                OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0));
            }

            public Bitmap Draw()
            {
                // The bitmap has the client size, so the pixel coordinates the tests use are
                // client coordinates.
                Bitmap bitmap = new Bitmap(ClientSize.Width, ClientSize.Height);
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    // Clearing to BackColor first makes any pixel the paint leaves alone compare
                    // equal to BackColor in the tests.
                    g.Clear(BackColor);
                    OnPaint(new PaintEventArgs(g, ClientRectangle));
                }
                return bitmap;
            }
        }

        /// <summary>
        /// Counts the pixels in the area whose ARGB equals the color's. Comparing ToArgb avoids
        /// Color equality, which also compares names, so a named color would never equal a pixel
        /// read from a bitmap.
        /// </summary>
        private static int CountPixels(Bitmap bitmap, Rectangle area, Color color)
        {
            int count = 0;
            for (int x = area.Left; x < area.Right; x++)
                for (int y = area.Top; y < area.Bottom; y++)
                    if (bitmap.GetPixel(x, y).ToArgb() == color.ToArgb()) count++;
            return count;
        }

        [Fact]
        public void TextIsDrawnInPlainAndWideFonts()
        {
            Ui.Run(() =>
            {
                using (Example example = new Example())
                {
                    Bitmap drawn = example.Draw();
                    // At most the area minus 50 pixels may still be background, so some text must
                    // have been drawn in the plain bounds.
                    Assert.InRange(CountPixels(drawn, example.PlainText.Bounds, example.BackColor),
                        0, example.PlainText.Bounds.Width * example.PlainText.Bounds.Height - 50);
                    // "14.7": four 18 by 28 glyphs, each white but for a 2-pixel margin.
                    Assert.Equal(4 * 14 * 24, CountPixels(drawn, example.WideText.Bounds, Color.White));
                }
            });
        }

        [Fact]
        public void SpinArrowsStepTheValueByItsGroup()
        {
            Ui.Run(() =>
            {
                using (Example example = new Example())
                {
                    // The up arrow is hit 4 pixels above the spinner's top and the down arrow 36
                    // pixels below its top, at the default height.
                    Point up = new Point(example.CutTime.Location.X + 4, example.CutTime.Location.Y - 4);
                    Point down = new Point(example.CutTime.Location.X + 4, example.CutTime.Location.Y + 36);
                    // Two steps up from 0 give 10, so one step is 5. The spinner writes the map's
                    // cut time table and shows the value with ms.
                    example.ClickAt(up);
                    example.ClickAt(up);
                    Assert.Equal(10, example.Map.CutTimeTable.GetCellByIndex(0, 0));
                    Assert.Equal("10ms", example.CutTime.GetText(example.CutTime.Id, example.CutTime));
                    example.ClickAt(down);
                    Assert.Equal(5, example.Map.CutTimeTable.GetCellByIndex(0, 0));
                    // A taller spinner moves its down arrow with its bottom edge.
                    example.CutTime.HeightInc = 20;
                    // With the height 20 more, the down arrow is hit 20 pixels lower, and one step
                    // down from 5 reaches 0.
                    example.ClickAt(new Point(down.X, down.Y + 20));
                    Assert.Equal(0, example.Map.CutTimeTable.GetCellByIndex(0, 0));
                }
            });
        }

        [Fact]
        public void ButtonImageFollowsTheMouseAndAClickRunsItsProc()
        {
            Ui.Run(() =>
            {
                using (Example example = new Example())
                {
                    // A point 3 pixels inside the button's top left corner, where idle, hovered
                    // and pressed each paint a different face color.
                    Point inside = new Point(example.Button.Location.X + 3, example.Button.Location.Y + 3);
                    Assert.Equal(Color.FromArgb(70, 70, 110), example.Draw().GetPixel(inside.X, inside.Y));
                    example.Mouse(inside, false);
                    Assert.Equal(HitTestState.MouseOver, example.Button.HitTestState);
                    Assert.Equal(Color.FromArgb(90, 90, 150), example.Draw().GetPixel(inside.X, inside.Y));
                    // A held button over the control gives the pressed state, yet Clicks stays 0
                    // until a down and up pair arrives.
                    example.Mouse(inside, true);
                    Assert.Equal(HitTestState.Pressed, example.Button.HitTestState);
                    Assert.Equal(Color.FromArgb(40, 40, 80), example.Draw().GetPixel(inside.X, inside.Y));
                    Assert.Equal(0, example.Clicks);
                    example.ClickAt(inside);
                    Assert.Equal(1, example.Clicks);
                }
            });
        }

        [Fact]
        public void GaugesFillTheirShare()
        {
            Ui.Run(() =>
            {
                using (Example example = new Example())
                {
                    Bitmap drawn = example.Draw();
                    // One direction at 50 % of 120 pixels from y 20: the lower half.
                    Assert.Equal(Color.FromArgb(60, 170, 60).ToArgb(), drawn.GetPixel(310, 110).ToArgb());
                    Assert.Equal(example.BackColor.ToArgb(), drawn.GetPixel(310, 70).ToArgb());
                    // Two directions at -40 % of 200 pixels: from the middle line 40 pixels down.
                    Color arrow = Color.FromArgb(200, 120, 40);
                    // Rows 125 and 155 lie within the bar, and rows 115 and 165 lie on either side
                    // of it.
                    Assert.Equal(arrow.ToArgb(), drawn.GetPixel(370, 125).ToArgb());
                    Assert.Equal(arrow.ToArgb(), drawn.GetPixel(370, 155).ToArgb());
                    Assert.Equal(example.BackColor.ToArgb(), drawn.GetPixel(370, 115).ToArgb());
                    Assert.Equal(example.BackColor.ToArgb(), drawn.GetPixel(370, 165).ToArgb());
                    // Each further call halves the gap, down to the last point: the whole gauge.
                    for (int i = 0; i < 10; i++) example.Gauge.SetValue(100);
                    // Row 20 is the gauge's top, so a filled top pixel shows the value has reached
                    // 100 %.
                    Assert.Equal(Color.FromArgb(60, 170, 60).ToArgb(), example.Draw().GetPixel(310, 20).ToArgb());
                }
            });
        }

        [Fact]
        public void RestingOnTheButtonShowsTheTipUntilAClick()
        {
            Ui.Run(() =>
            {
                using (Example example = new Example())
                {
                    // Shown and pumped so the window exists and its timer ticks during Pump.
                    example.Show();
                    Ui.Pump(500);
                    example.Mouse(new Point(example.Button.Location.X + 3, example.Button.Location.Y + 3), false);
                    // Two seconds of resting with the mouse still lets the timer open the tip;
                    // exactly one tip form must then be open.
                    Ui.Pump(2000);
                    ATipForm tip = Application.OpenForms.OfType<ATipForm>().Single();
                    Assert.True(tip.Visible);
                    // OnMouseDown is protected on Control, so reflection calls it on the tip the
                    // way a click on it would.
                    typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(tip, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
                    Assert.False(tip.Visible);
                    example.Mouse(new Point(0, 0), false);
                    Ui.Pump(200);
                }
            });
        }
    }
}
