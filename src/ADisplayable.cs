/*
 * Tracks hover and press state for items drawn inside a container control, turning the mouse
 * positions passed to HitTest into a HitTestState for subclasses to render. Every instance shares
 * one WinForms timer, started in the static constructor, that ticks every 100 ms. HitTest records
 * the globally pushed and hovered items in static fields. On each tick the timer compares those
 * fields with their previous values to restart its counts, repeats the Click delegate of a held
 * MultiClick item, and shows or hides the hovered item's tip through ATipForm.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace TorvaRia
{
    /// <summary>Provides base-class functions that handle visibility logic and hit testing.</summary>
    public abstract class ADisplayable
    {
        private ClickProc fClickProc;
        private Control fContainer;
        private HitTestState fHitTestState;
        private bool fMultiClick;
        private bool fPressed;
        private Point fLocation;
        private Size fSize;
        private bool fVisible;
        private string fTipText;
        
        public abstract void Render(System.Drawing.Graphics g);

        public Rectangle Bounds { get { return new Rectangle(this.Location, this.Size); } }

        public HitTestState HitTestState { get { return fHitTestState; } }

        public virtual Point Location { get { return fLocation; } set { fLocation = value; } }

        public virtual Size Size { get { return fSize; } set { fSize = value; } }

        public string TipText { get { return fTipText; } set { fTipText = value; } }

        #region Tips
        private static readonly int kTickInterval;
        private static readonly int kTicksBeforeSpin;
        private static readonly int kTicksBeforeShowTip;
        private static readonly int kTicksBeforeHideTip;
        private static Timer sTimer;
        private static ADisplayable sCurrentPushedButton;
        private static int sPushedTicks = 0;
        private static ADisplayable sPreviousPushedButton;

        private static ADisplayable sCurrentHoveredItem;
        private static ADisplayable sPreviousHoveredItem;
        private static int sHoveredTicks;

        static ADisplayable()
        {
            kTickInterval = 100; // ms
            // Delays are counted in ticks: 1000/100 = 10 ticks (about 1 s) before repeating
            // clicks, 15 ticks before showing a tip and 65 ticks before hiding it.
            kTicksBeforeSpin = 1000 / kTickInterval;
            kTicksBeforeShowTip = 1500 / kTickInterval;
            kTicksBeforeHideTip = 6500 / kTickInterval;
            sTimer = new Timer();
            sTimer.Interval = kTickInterval;
            sTimer.Tick += new EventHandler(sTimer_Tick);
            sTimer.Enabled = true;
        }

        private static void sTimer_Tick(object sender, EventArgs e)
        {
            // Any change of pushed item, including release to null, restarts the hold count, so
            // the repeat delay applies afresh to each press.
            if (sPreviousPushedButton != sCurrentPushedButton)
            {
                sPushedTicks = 0;
                sPreviousPushedButton = sCurrentPushedButton;
            }
            if (null != sCurrentPushedButton)
            {
                sPushedTicks++;
                // Once the count reaches 10, Click fires on every later tick (every 100 ms) for as
                // long as the item stays pushed, and only if MultiClick is set.
                if (sPushedTicks >= kTicksBeforeSpin && sCurrentPushedButton.MultiClick)
                {
                    sCurrentPushedButton.Click(sCurrentPushedButton);
                }
            }

            // WHY does a form have to be active for us to get events?  We should be able to
            // WHY request them under whatever circumstance we need to.
            Form activeForm = Form.ActiveForm;

            // With no active form the count is reset on every tick and only climbs back to 1, so
            // the 15-tick show threshold is never reached and no tip appears.
            if (sPreviousHoveredItem != sCurrentHoveredItem || activeForm == null)
            {
                sHoveredTicks = 0;
                sPreviousHoveredItem = sCurrentHoveredItem;
                ATipForm.HideTip();
            }
            if (null != sCurrentHoveredItem)
            {
                sHoveredTicks++;
                // Between ticks 15 and 64 ShowTip is called again on every tick. From tick 65 on
                // the tip is hidden until the hovered item changes.
                if (sHoveredTicks >= kTicksBeforeHideTip)
                {
                    ATipForm.HideTip();
                }
                else if (sHoveredTicks >= kTicksBeforeShowTip)
                {
                    // Location is relative to the container, so it is converted to screen
                    // coordinates and the tip is anchored at the item's top-left corner.
                    Point displayLocation = sCurrentHoveredItem.fContainer.PointToScreen(sCurrentHoveredItem.Location);
                    ATipForm.ShowTip(activeForm, displayLocation, sCurrentHoveredItem.TipText);
                }
            }
        }
        #endregion Tips

        /// <summary>Sets or shows control visualization on next form redraw.</summary>
        public virtual bool Visible
        {
            get { return fVisible; }
            set
            {
                if (fVisible != value)
                {
                    fVisible = value;
                    Invalidate();
                }
            }
        }

        public delegate void ClickProc(ADisplayable instance);

        /// <summary>
        /// Items start hidden. Size is not set here, so Bounds is empty and contains no point until
        /// Size is assigned.
        /// </summary>
        public ADisplayable(Control container, Point location, ClickProc clickProc)
        {
            fContainer = container;
            fLocation = location;
            fVisible = false;
            fClickProc = clickProc;
        }

        /// <summary>Delegate to be invoked when this control is clicked.</summary>
        public ClickProc Click
        {
            get { return fClickProc; }
            set { fClickProc = value; }
        }

        /// <summary>When true, the Click delegate will continue to be invoked while the mouse is down.
        /// When false, the Click delegate is only invoked once, and will not be re-invoked until the mouse has been released.</summary>
        public bool MultiClick
        {
            get { return fMultiClick; }
            set { fMultiClick = value; }
        }

        /// <summary>
        /// Repaints only this item's rectangle in the container, not the whole control.
        /// </summary>
        public virtual void Invalidate()
        {
            fContainer.Invalidate(Bounds);
        }

        /// <summary>Main updating mechanism that sets HitTestState, which in turn
        /// is consulted by child classes in overridden Render method.</summary>
        /// <param name="mousePos">Pass in <code>new Point(0, 0)</code> when mouse is outside.</param>
        /// <param name="isMouseDown">When true and mousePos is outside, controls will revert to HitTestState.Normal.</param>
        public virtual void HitTest(Point mousePos, bool isMouseDown)
        {
            // A mouse-up seen by any item clears the one globally pushed item shared by all
            // instances.
            if (!isMouseDown)
            {
                sCurrentPushedButton = null;
            }
            // Point (0,0) doubles as the "mouse outside" marker, so a real position at the origin
            // never counts as over the item.
            bool isMouseOver = Bounds.Contains(mousePos) && mousePos != new Point(0, 0);

            HitTestState oldHitTestState = fHitTestState;
            // Only items with tip text become the hovered item. The else branch clears the hovered
            // item only if this item owns it, so other items' hover is left alone.
            if (Visible && isMouseOver &&
                !String.IsNullOrEmpty(fTipText))
            {
                sCurrentHoveredItem = this;
            }
            else if (!Visible || !isMouseOver)
            {
                if (this == sCurrentHoveredItem)
                {
                    sCurrentHoveredItem = null;
                }
            }

            // This return comes before the try block, so HitTestState is left unchanged and no
            // repaint is requested for hidden or click-less items.
            if (!Visible || null == Click) { fPressed = false; return; }

            try
            {
                // A button already held down when the mouse enters is treated as released, so
                // dragging onto an item cannot press it.
                if (isMouseDown && !isMouseOver && !fPressed)
                {
                    isMouseDown = false;
                }
                else if (!isMouseDown && !isMouseOver)
                {
                    fPressed = false;
                }
                // A click fires only when the button is released over the same item it was pressed
                // on. Releasing outside clears the press without a click.
                if (fPressed && !isMouseDown)
                {
                    if (isMouseOver)
                    {
                        fPressed = false;
                        if (null != Click)
                        {
                            Click.Invoke(this);
                        }
                    }
                }
                // An item can take the press only if no other item currently holds the global
                // push.
                if (isMouseDown && isMouseOver &&
                    (null == sCurrentPushedButton || this == sCurrentPushedButton))
                {
                    fHitTestState = HitTestState.Pressed;
                    sCurrentPushedButton = this;
                    fPressed = true;
                }
                else if (null == sCurrentPushedButton && !fPressed && isMouseOver)
                {
                    // Hover highlighting is suppressed while any item is pushed.
                    fHitTestState = HitTestState.MouseOver;
                }
                else if (fPressed && !isMouseOver)
                {
                    // Only reached while the button is still down, since releasing outside cleared
                    // fPressed above.
                    fHitTestState = HitTestState.PressedButOutside;
                }
                else
                {
                    fHitTestState = HitTestState.Normal;
                }
            }
            finally
            {
                // Placed in finally so the repaint decision still happens if the Click delegate
                // throws.
                if (IsInvalidatableChange(oldHitTestState, fHitTestState))
                {
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// The base version returns false, so no state change repaints anything unless a subclass
        /// overrides this.
        /// </summary>
        protected virtual bool IsInvalidatableChange(HitTestState oldState, HitTestState newState)
        {
            return false;
        }
    }
}
