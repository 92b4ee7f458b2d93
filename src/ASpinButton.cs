/*
 * Combines a centred text value with an up arrow above it and a down arrow below it, so that
 * clicking either arrow steps the value. A click reads the current text through the get callback,
 * passes it to the AIncModifier chosen by the spin group, writes the returned string back through
 * the set callback, and invalidates. The arrows are separate AGraphical children on the same
 * container; location, visibility, hit testing and rendering are all forwarded to them, and their
 * positions are recomputed whenever the spinner's location changes.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace TorvaRia
{
    /// <summary>
    /// Class to display button control for an "up/down" value control
    /// </summary>
    /// <remarks>
    /// <para>
    /// Reason why many of the methods are not inherited by the base class
    /// is because this class is tied to ATextDisplay. ATextDisplay is
    /// in charge of displaying the text and this class is primarily to 
    /// control the up/down count.
    /// </para>
    /// </remarks>
    public class ASpinButton : ATextDisplay
    {
        /// <summary>
        /// Distance between buttons
        /// </summary>
        private const int fSpacing = 32;

        /// <summary>
        /// Button to increment the up count of this object's text display
        /// </summary>
        private AGraphical fButtonUp;

        /// <summary>
        /// Button to decrement the up count of this object's text display
        /// </summary>
        private AGraphical fButtonDown;

        /// <summary>
        /// An index number of this button of the rest of the ASpinButton instances.
        /// </summary>
        private int fIndex;

        /// <summary>
        /// Grouping identifier used to specify behaviour of incrementing/decrementing
        /// </summary>
        private SpinButtonGroup fGroup;

        /// <summary>
        /// Value used to increment/decrement the height of this 
        /// </summary>
        private int fHeightInc;

        /// <summary>
        /// Instantiate ASpinButton
        /// </summary>
        /// <param name="container">Parent container to this button</param>
        /// <param name="location">Location relative to the top/left edge of the container</param>
        /// <param name="group">Spin group identifier</param>
        /// <param name="getTextProc">Callback method to get a spinned text value</param>
        /// <param name="setTextProc">Callback method to set a spinned text value</param>
        /// <param name="id">Internal display for this ATextDisplay instance</param>
        /// <param name="index">An index value internal to the group to differentiate this instance from other ASpinButton</param>
        public ASpinButton(Control container, Point location, SpinButtonGroup group,
            GetTextProc getTextProc, SetTextProc setTextProc, string id, int index)
            : base(container, location, GraphicFontType.PlainSystemTextBlack12, getTextProc, setTextProc, id)
        {
            // Both arrows start at the spinner's location and share one click handler;
            // RefreshChildLocations then moves them into place.
            fIndex = index;

            fButtonUp = new AGraphical(container, location, "SpinUp", UpDownButtonClick);
            fButtonDown = new AGraphical(container, location, "SpinDown", UpDownButtonClick);

            fButtonUp.MultiClick = true;
            fButtonDown.MultiClick = true;
            RefreshChildLocations();

            fGroup = group;
        }

        /// <summary>
        /// Instantiate ASpinButton
        /// </summary>
        /// <param name="container">Parent container to this button</param>
        /// <param name="location">Location relative to the top/left edge of the container</param>
        /// <param name="group">Spin group identifier</param>
        /// <param name="getTextProc">Callback method to get a spinned text value</param>
        /// <param name="setTextProc">Callback method to set a spinned text value</param>
        /// <param name="id">Internal display for this ATextDisplay instance</param>
        public ASpinButton(Control container, Point location, SpinButtonGroup group,
            GetTextProc getTextProc, SetTextProc setTextProc, string id)
            : this(container, location, group, getTextProc, setTextProc, id, -1)
        {
        }

        /// <summary>
        /// Perform incrementing/decrementing of 
        /// </summary>
        /// <param name="up">Flag to indicate increment (true) or decrement (false)</param>
        private void IncValue(bool up)
        {
            // The round trip goes through the callbacks, so the stored value is what gets stepped;
            // Inc either clamps at the group's limits or switches to its special value before the
            // string is stored.
            SetText(Id, Modifier.Inc(GetText(Id, this), up), this);
            Invalidate();
        }

        /// <summary>
        /// Event callback handler for clicking on button
        /// </summary>
        /// <param name="button">Button that was clicked.</param>
        private void UpDownButtonClick(ADisplayable button)
        {
            // Any click source other than the up arrow counts as a step down.
            IncValue(fButtonUp == button);
        }

        /// <summary>
        /// Retrieve the size of this object
        /// </summary>
        public override Size Size
        {
            get
            {
                // Until the constructor body has created the arrows this returns an empty size.
                // After that, the width comes from the up-arrow bitmap and the height is the
                // 32-pixel gap plus HeightInc; for example, HeightInc 8 gives a height of 40.
                if (null != fButtonUp)
                {
                    Size size = fButtonUp.Size;
                    return new Size(size.Width, fSpacing + fHeightInc);
                }
                return new Size();
            }
        }

        /// <summary>
        /// Mutator to override the height of this object.
        /// </summary>
        public int HeightInc
        {
            set { fHeightInc = value; RefreshChildLocations(); }
        }

        /// <summary>
        /// Retrieve/override the location of this object relative to its container
        /// </summary>
        public override Point Location
        {
            get { return base.Location; }
            // Moving the spinner must move the arrows with it, or they would stay where they were
            // drawn before.
            set { base.Location = value; RefreshChildLocations(); }
        }

        /// <summary>
        /// Retrieve/set visibility of instance
        /// </summary>
        public override bool Visible
        {
            get { return base.Visible; }
            set
            {
                // The arrows follow the spinner's visibility; AGraphical's own setter also re-runs
                // their hit test whenever their visibility changes.
                base.Visible = value;
                fButtonUp.Visible = value;
                fButtonDown.Visible = value;
            }
        }

        /// <summary>
        /// Resolve/calculate child display locations
        /// </summary>
        private void RefreshChildLocations()
        {
            // The up arrow's bottom edge sits on the spinner's top edge and the down arrow starts
            // 32 pixels plus HeightInc below it. Example: location (10, 100) with a 20-pixel-high
            // arrow and HeightInc 8 puts the up arrow at (10, 80) and the down arrow at (10, 140).
            fButtonUp.Location = new Point(Location.X, Location.Y - fButtonUp.Size.Height);
            fButtonDown.Location = new Point(Location.X, Location.Y + fSpacing + fHeightInc);
        }

        /// <summary>
        /// Delegate render duty to child
        /// </summary>
        /// <param name="g">Graphics canvas to render on</param>
        public override void Render(Graphics g)
        {
            // The arrows are drawn first and the text last, so the value is painted over anything
            // they overlap.
            fButtonUp.Render(g);
            fButtonDown.Render(g);
            base.Render(g);
        }

        /// <summary>
        /// Retrieve internall defined increment modifier based on group type
        /// </summary>
        public AIncModifier Modifier
        {
            get {
                // Each call returns one of the shared static modifiers, so every spinner in a
                // group steps by the same rules: FuelTrim uses the -63 to 63 percent trim,
                // QuickShift the 0 to 125 ms cut time in steps of 5, and TcTrim or any unlisted
                // group the -5 to 5 trim with its "Off" value.
                switch (fGroup)
                {
                    case SpinButtonGroup.FuelTrim: return AIncModifier.InstFuelTrim;
                    case SpinButtonGroup.QuickShift: return AIncModifier.InstCutTime;
                    case SpinButtonGroup.TcTrim: default: return AIncModifier.InstTcTrim;
                }
            }
        }

        /// <summary>
        /// Simple object field read accessor
        /// </summary>
        public SpinButtonGroup Group
        {
            get { return fGroup; }
        }

        /// <summary>
        /// Simple object field read accessor
        /// </summary>
        public int Index
        {
            get { return fIndex; }
        }

        /// <summary>
        /// Any change of hit-test state invalidates this object.
        /// </summary>
        /// <param name="oldState">Old state of internal button object</param>
        /// <param name="newState">New state of internal button object</param>
        /// <returns>Always true</returns>
        protected override bool IsInvalidatableChange(HitTestState oldState, HitTestState newState)
        {
            return true;
        }

        /// <summary>
        /// Delegate HitTest to internal buttons
        /// </summary>
        /// <param name="mousePos">Mouse position to check if if in bounds of Display location</param>
        /// <param name="isMouseDown">Flag to indicate if mouse button (left) is currently pressed</param>
        public override void HitTest(Point mousePos, bool isMouseDown)
        {
            // Only the arrows are hit-tested; the base hit test is not run, so the spinner's own
            // hit-test state is not updated here.
            fButtonUp.HitTest(mousePos, isMouseDown);
            fButtonDown.HitTest(mousePos, isMouseDown);
        }
    }
}
