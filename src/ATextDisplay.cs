/*
 * Draws a text value inside a rectangle and pulls the string on every render from a getter
 * callback keyed by the display's id, so the display never holds the text itself. The static
 * Render chooses between bitmap fonts for the wide types and an Arial TextRenderer path for the
 * plain system types, so other widgets can reuse it without an instance. A matching setter
 * callback travels with each instance so that subclasses can write a new value back under the same
 * id.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace TorvaRia
{
    /// <summary>
    /// Displays a string of text.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Each text display instance requires a display id, to aid in 
    /// differentiating each location. Each id needs to have a corresponding
    /// set/get functions. These functions abstract ATextDisplay from knowledge 
    /// such as the difference between the two objects (e.g. display of air fuel
    /// ratio vs display of uptime).
    /// </para>
    /// </remarks>
    public class ATextDisplay : ADisplayable
    {
        /// <summary>
        /// Both callbacks are called with fId, so one pair of functions can serve many displays.
        /// This class only ever calls the getter; the setter is exposed for subclasses such as
        /// ASpinButton, which stores stepped values through it.
        /// </summary>
        private GetTextProc fGetTextProc;
        private SetTextProc fSetTextProc;
        private GraphicFontType fFontType;
        private string fId;

        public ATextDisplay(Control container, Point location,
            GraphicFontType font, GetTextProc getTextProc, SetTextProc setTextProc, string id)
            : base(container, location, null)
        {
            fFontType = font;
            fId = id;
            fGetTextProc = getTextProc;
            fSetTextProc = setTextProc;
        }

        /// <summary>
        /// Delegate to retreive string from based on the ID defined in fId field
        /// </summary>
        public GetTextProc GetText
        {
            get { return fGetTextProc; }
        }

        /// <summary>
        /// Delegate to store string based on the ID defined in fId field
        /// </summary>
        public SetTextProc SetText
        {
            get { return fSetTextProc; }
        }

        /// <summary>
        /// Retrieve read-only version of the identifier used to internally identify this
        /// object.
        /// </summary>
        public string Id
        {
            get { return fId; }
        }

        /// <summary>
        /// Statically defined method whereby the rendering is encapsulated outside of
        /// any instance needs.
        /// </summary>
        /// <param name="fontType">Identifier for type of font to render</param>
        /// <param name="g">Graphics object to render on</param>
        /// <param name="rect">Rectangle element with size of area to render on</param>
        /// <param name="text">String to display</param>
        public static void Render(GraphicFontType fontType, Graphics g, Rectangle rect, string text)
        {
            // The three wide types are drawn through AGraphicFont instances; every other type
            // falls through to the Arial branch below.
            if (GraphicFontType.WideWhiteFont == fontType ||
                GraphicFontType.WideBlueFont == fontType ||
                GraphicFontType.WideWhiteFontSmall == fontType)
            {
                AGraphicFont font = AGraphicFont.GetInstance(fontType);
                font.RenderText(g, rect, text);
            }
            else
            {
                String defaultFont = "Arial";
                int fontSize;
                Color color;
                FontStyle style = FontStyle.Regular;

                // Each plain type fixes size, colour and weight, and Green12 alone keeps the
                // regular style. A type not listed here throws, so a new GraphicFontType value
                // must be added to one of the two branches before it is used.
                if (GraphicFontType.PlainSystemTextBlack12 == fontType) {
                    fontSize = 12; color = Color.Black; style = FontStyle.Bold;
                } else if (GraphicFontType.PlainSystemTextWhite10 == fontType) {
                    fontSize = 10; color = Color.White; style = FontStyle.Bold;
                } else if (GraphicFontType.PlainSystemTextWhite12 == fontType) {
                    fontSize = 12; color = Color.White; style = FontStyle.Bold;
                } else if (GraphicFontType.PlainSystemTextGreen12 == fontType) {
                    fontSize = 12; color = Color.Green;
                } else if (GraphicFontType.PlainSystemTextRed12 == fontType) {
                    fontSize = 12; color = Color.Red; style = FontStyle.Bold;
                } else {
                    throw new Exception(String.Format(
                        "Graphic font type {0} not defined.", fontType.ToString()));
                }

                // The font is created on each call and disposed at the end of the block. Text is
                // centred both ways and not clipped, so a string wider than rect spills past its
                // edges.
                using (Font font = new Font(defaultFont, fontSize, style))
                {
                    TextFormatFlags flags = TextFormatFlags.NoClipping | TextFormatFlags.VerticalCenter |
                                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding;
                    TextRenderer.DrawText(g, text, font, rect, color, flags);
                }
            }
        }

        /// <summary>
        /// Render display based on internal properties
        /// </summary>
        /// <param name="g">Graphics object to render on</param>
        public override void Render(Graphics g)
        {
            // Hidden displays return before the callback, so the getter is only called for visible
            // displays.
            if (!Visible) { return; }
            // The text is fetched fresh on each paint, so a value changed through the setter shows
            // at the next render with no extra state kept here.
            string text = fGetTextProc(fId, this);
            Render(fFontType, g, this.Bounds, text);
        }

        /// <summary>
        /// Mutator to override the font type displayed
        /// </summary>
        /// <remarks>
        /// Mutator created for UI Log Form to enable timestamp added within log messages.
        /// </remarks>
        public GraphicFontType FontType
        {
            // Write-only; the new font applies from the next Render call, and nothing here
            // triggers a repaint.
            set { fFontType = value; }
        }

        /// <summary>
        /// Callback to retrieve the text for a display id
        /// </summary>
        public delegate string GetTextProc(string id, ATextDisplay display);

        /// <summary>
        /// Callback to store the text for a display id
        /// </summary>
        public delegate void SetTextProc(string id, string value, ATextDisplay display);
    }
}
