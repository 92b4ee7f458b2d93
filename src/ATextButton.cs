/*
 * Image button that draws its state bitmap and then centres a white, bold 10-point caption over
 * it, nudging the caption 1 pixel right and 2 pixels down while pressed. Hit testing runs only
 * when a click handler is set, so buttons without one skip it entirely.
 */
using System.Windows.Forms;
using System.Drawing;

namespace TorvaRia
{
    public class ATextButton : AGraphical
    {
        private string fText;

        public ATextButton(Control container, Point location, string id, ClickProc onClickProc, string text)
            : base(container, location, id, onClickProc)
        {
            fText = text;
        }

        public override void Render(Graphics g)
        {
            if (!Visible) { return; }
            base.Render(g);
            Rectangle bounds = Bounds;
            if (HitTestState.Pressed == HitTestState)
            {
                bounds.Offset(new Point(1, 2));
            }

            ATextDisplay.Render(GraphicFontType.PlainSystemTextWhite10, g, bounds, fText);
        }

        public override void HitTest(Point mousePos, bool isMouseDown)
        {
            if (null != this.Click)
            {
                base.HitTest(mousePos, isMouseDown);
            }
        }

        public string Text
        {
            get { return fText; }
            // Changing Text does not trigger a repaint; the new caption shows at the next render.
            set { fText = value; }
        }
    }
}
