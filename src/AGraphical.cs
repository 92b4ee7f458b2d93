/*
 * Draws a bitmap element whose image depends on its hit-test state, loading each state's picture
 * from embedded resources by a name built from the element id. A missing state image falls back
 * from Pressed to MouseOver to Normal, and only a missing Normal image throws. Size, rendering and
 * repaint decisions all go through that lookup, and a PreRender event lets subscribers run just
 * before each draw.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace TorvaRia
{
    /// <summary>
    /// Describe an individual graphical element.
    /// </summary>
    /// <remarks>
    /// <para>
    /// When a new instance of this object is instantiated double check that there are
    /// matching image resources for its element id.
    /// </para>
    /// </remarks>
    public class AGraphical : ADisplayable
    {
        /// <summary>
        /// Identifier to read from resource file to match with the element require / desired
        /// </summary>
        private String fId;

        /// <summary>
        /// Registration of a resource based on container, location and id of element.
        /// </summary>
        private static Dictionary<String, AGraphical> fInstances = new Dictionary<String, AGraphical>();

        /// <summary>
        /// Dictionary to map the bitmap for each state of this object
        /// </summary>
        private Dictionary<String, Bitmap> fStateBmp = new Dictionary<string, Bitmap>();

        /// <summary>
        /// Common event to attach to all instances of this object
        /// </summary>
        private EventHandler fPreRenderEvent;

        /// <summary>
        /// Instantiate instance
        /// </summary>
        /// <param name="container">Container to render on</param>
        /// <param name="location">Location from the container's top-left reference point</param>
        /// <param name="elementId">Resource identifier to read from resource file.</param>
        /// <param name="onClickProc">Callback procedure to indicate this element pressed/clicked.</param>
        public AGraphical(Control container, Point location, String elementId, ClickProc onClickProc)
            :base(container,location,onClickProc)
        {
            // Only the id is stored; no image is loaded until Size, Render or a state change asks
            // for one, so a missing resource shows up then rather than here.
            fId = elementId;
        }

        /// <summary>
        /// Retrieve the bitmap of the state that is not associated with a bitmap.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The reasoning for this method is during the creation process of the elements, there
        /// may be elements that are only required in the hit-test state. In this case,
        /// the non-hit-test element is stored as a defaul element.
        /// </para>
        /// </remarks>
        /// <param name="state">[in] hit-test state that does not have a bitmap to render</param>
        /// <returns>Bitmap to render for hit-test state where a tagged bitmmap does not exist.</returns>
        protected virtual Bitmap GetStateBmp(HitTestState state)
        {
            String defaultId = null;

            // Loops until a resource loads. The name is "images.AutoElements." plus the id, then
            // the state name for any state other than Normal, then ".png". Example for id "SpinUp"
            // in Pressed: "SpinUpPressed" is tried first, then "SpinUpMouseOver", then "SpinUp",
            // and after that an exception is thrown.
            while (true)
            {
                try
                {
                    String stateSuffix = (HitTestState.Normal) == state ? "" : state.ToString();
                    String resourceName = "images.AutoElements." + fId + stateSuffix + ".png";
                    // defaultId keeps the name of the first state tried, so the image finally
                    // found is passed to SetBmpResOverride under the originally requested name.
                    if (null == defaultId)
                    {
                        defaultId = resourceName;
                    }
                    Bitmap image = AResourceLib.LoadBmpFromRes(resourceName);
                    AResourceLib.SetBmpResOverride(defaultId, image);
                    return image;
                }
                catch { }

                // Any load failure is swallowed and the state steps down; states other than
                // Pressed and Normal go straight to Normal.
                switch (state)
                {
                    case HitTestState.Pressed: state = HitTestState.MouseOver; break;
                    case HitTestState.Normal: throw new Exception(String.Format(
                            "No graphic resources for {0}.", fId));
                    default: state = HitTestState.Normal; break;
                }
            }
        }

        /// <summary>
        /// Retrieve a bitmap image based on a state retrieved from the hit test state.
        /// </summary>
        /// <returns>Bitmap to display for this instance based on its hit-test state.</returns>
        protected virtual Bitmap GetStateBmp()
        {
            return GetStateBmp(this.HitTestState);
        }

        /// <summary>
        /// Retrieve the size of the GraphicElement detected from the Bitmap in the resouce file.
        /// </summary>
        public override Size Size
        {
            // Size follows the current state's bitmap, so it changes with the hit-test state when
            // the state images differ in size.
            get { return this.GetStateBmp().Size; }
        }

        /// <summary>
        /// Render graphical element.
        /// </summary>
        /// <param name="g">Graphics object to perform rendering</param>
        public override void Render(Graphics g)
        {
            if (this.Visible)
            {
                // Subscribers run before the bitmap is drawn, so anything they paint lies
                // underneath it.
                if (null != fPreRenderEvent) { fPreRenderEvent(this, EventArgs.Empty); }
                Bitmap bitmap = GetStateBmp();
                // The bitmap is drawn at its own size at Location, with no scaling to Bounds.
                g.DrawImage(bitmap, this.Location.X, this.Location.Y, bitmap.Width, bitmap.Height);
            }
        }

        /// <summary>
        /// Mutator/accessor to make this object visible/hidden
        /// </summary>
        public override bool Visible
        {
            get
            {
                return base.Visible;
            }
            set
            {
                // Setting the same value does nothing. On a change, a hit test at a point off the
                // top-left corner with the button released runs first, so the state is
                // re-evaluated for a pointer away from the element.
                if (value != base.Visible)
                {
                    HitTest(new Point(-1, -1), false);
                    base.Visible = value;
                }
            }
        }

        /// <summary>
        /// Overload override the determine if the background is invalid region where
        /// the overriding graphical instance is covering the background.
        /// </summary>
        /// <param name="oldState">Old state of hit-test</param>
        /// <param name="newState">New new of hit-test</param>
        /// <returns>True if the two states render different bitmaps</returns>
        protected override bool IsInvalidatableChange(HitTestState oldState, HitTestState newState)
        {
            // Repaint is skipped only when both state lookups return the same Bitmap object; each
            // GetStateBmp call goes to the resource loader again.
            bool result = true;
            Bitmap oldBitmap = GetStateBmp(oldState);
            Bitmap newBitmap = GetStateBmp(newState);
            if (Object.ReferenceEquals(oldBitmap, newBitmap)) { result = false; }
            return result;
        }

        /// <summary>
        /// Retrieve the identifier for this object. This identifier is used as a reference
        /// to what resource identifier that is loaded from a resource file.
        /// </summary>
        public String Id
        {
            get { return fId; }
        }

        /// <summary>
        /// Event definition to allow other instances to attach to.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This method provides an event that can be attached to by other objects.
        /// This method is required for the background to refesh the container (name it 'sender')
        /// and a delegate to render.
        /// </para>
        /// </remarks>
        public event EventHandler PreRender
        {
            // The Synchronized attribute locks add and remove, so subscriptions made from several
            // threads do not lose handlers.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { fPreRenderEvent += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { fPreRenderEvent -= value; }
        }
    }
}
