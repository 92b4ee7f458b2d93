using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using TorvaRia;

namespace TorvaRia
{
	public enum GraphicFontType
	{
		PlainSystemTextRed12,
		PlainSystemTextGreen12,
		PlainSystemTextBlack12,
		PlainSystemTextWhite10,
		PlainSystemTextWhite12,
		WideWhiteFont,
		WideWhiteFontSmall,
		WideBlueFont
	}
	
	/* only capital letters, numbers and a few symbols are supported right now */
	public class AGraphicFont
	{
		private Dictionary<string, Bitmap> fCharBmps = new Dictionary<string,Bitmap>();
		private bool fNeedsCapsPrefix;
		private GraphicFontType fType;
		private int fAdjustBy; // these fonts are not kernel-adjusted, and therefore need this correction
		
		/* one instance per font type */
		private static Dictionary<GraphicFontType, AGraphicFont> fInstances = new Dictionary<GraphicFontType, AGraphicFont>();
		
		public static AGraphicFont GetInstance(GraphicFontType type)
		{
			if (false == fInstances.ContainsKey(type))
			{
				fInstances[type] = new AGraphicFont(type);
			}
			
			return fInstances[type];
		}
		
		private AGraphicFont(GraphicFontType type)
		{
			fType = type;
			
			try
			{
				/* some images don't name the A file using capA.png */
				GetCharImage("capA");
				fNeedsCapsPrefix = true;
			}
			catch { }
			
			if (GraphicFontType.WideBlueFont == type || GraphicFontType.WideWhiteFontSmall == type) { fAdjustBy = 3; }
		}

		
		/* the resource file does not have support for the '%' symbol, so we are going to rename files below.  this lets us support the same
		 * API for all the types of font */
		public Bitmap GetCharImage(string c)
		{
			if (fNeedsCapsPrefix && ('A' <= c[0] && 'Z' >= c[0])) { c = "cap" + c; }
			
			if (false == fCharBmps.ContainsKey(c))
			{
				/* try to find the image for this character, renaming it if it has a different name in the resource file */
				string charName = c;
				if ("%" == charName) charName = "percent";
				else if ("." == charName) charName = "dot";
				else if ("," == charName) charName = "comma";
				else if (" " == charName) charName = "space";
				else if (":" == charName) charName = "colon";
				else if ("/" == charName) charName = "fwdSlash";
				else if (";" == charName) charName = "semi_colon";
				
				fCharBmps[c] = AResourceLib.LoadBmpFromRes("images." + fType.ToString() + "." + charName + ".png");
			}
			
			return fCharBmps[c];
		}
		
		public void RenderText(Graphics g, Rectangle r, string text)
		{
			int allTextWidth = 0; /* this includes kerning adjustments */
			double fixedHeight = 0;
			foreach (char c in text)
			{
				Bitmap currentChar = GetCharImage(c.ToString());
				allTextWidth += currentChar.Width - fAdjustBy*2;
				fixedHeight = currentChar.Height;
			}
			
			float currentX = r.Left + (r.Width - allTextWidth) / 2;
			float currentY = r.Top + (r.Height - (float)fixedHeight)/ 2;
			
			foreach (char c in text)
			{
				Bitmap currentChar = GetCharImage(c.ToString());
				
				/* adjust by the kern value, as the real device does.  using the adjusted width value as the width for each character also gets
				 * this to actually be centered */
				g.DrawImage(currentChar, new RectangleF(currentX - fAdjustBy, currentY, currentChar.Width, (float)fixedHeight));
				currentX += currentChar.Width - fAdjustBy*2;
				
			}
		}
	}
	
}
