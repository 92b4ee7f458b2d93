using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using TorvaRia;

namespace TorvaRia
{
	public class ALinearGauge : AGraphical
	{
		private GaugeType fGaugeType;
		private int fCurrentDisplayPercent;
		private int fTargetDisplayPercent;
		private Size fSize;
		
		public ALinearGauge(Control container, int left, int top, int width, int height, string id, GaugeType gaugeType)
		: base(container, new Point(left, top), id, null)
		{
			fGaugeType = gaugeType;
			Size = new Size(width, height);
		}
		
		public override void Render(Graphics g)
		{
			if (false == Visible) { return; }
			
			switch (fGaugeType)
			{
				case GaugeType.SimpleOneDirection:
					{
						Bitmap imgRes = AResourceLib.LoadBmpFromAutoElementRes(Id);
						int yToDraw = Math.Min(imgRes.Height - 1, Math.Max(0, (100 - fCurrentDisplayPercent) * imgRes.Height / 100));
						Rectangle srcRect = new Rectangle(0, yToDraw, imgRes.Width, imgRes.Height - yToDraw - 1);
						Rectangle destRect = new Rectangle(Location.X, Location.Y + yToDraw, imgRes.Width, imgRes.Height - yToDraw);
						g.DrawImage(imgRes, destRect, srcRect, GraphicsUnit.Pixel);
					}
					break;
				case GaugeType.ThreePartTwoDirection:
					{
						/* three images (top, middle and bottom) are used to draw an arrow that grows up or down from the
						 * horizontal middle line of the gauge.  the middle image is tiled to fill the space between the other two. */
						Bitmap imgTop = AResourceLib.LoadBmpFromAutoElementRes(Id + "Top");
						Bitmap imgMiddle = AResourceLib.LoadBmpFromAutoElementRes(Id + "Middle");
						Bitmap imgBottom = AResourceLib.LoadBmpFromAutoElementRes(Id + "Bottom");

						int totalHeight = Size.Height;
						int halfHeight = totalHeight / 2;
						int originY = Location.Y + halfHeight;
						
						/* mark the 'start' and 'end' Y-point of the gauge for drawing purposes.  if the value is negative the
						 * arrow goes below the middle line, so start and end are swapped. */
						int startY = originY - halfHeight * fCurrentDisplayPercent / 100;
						int endY = originY;
						if (startY > originY)
						{
							endY = startY;
							startY = originY;
						}
						
						if ((endY - startY) < imgTop.Height + imgBottom.Height)
						{
							if (startY < originY)
							{
								startY = originY - imgTop.Height - imgBottom.Height;
							}
							else
							{
								endY = originY + imgTop.Height + imgBottom.Height;
							}
						}
						
						g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.None;
						
						/* Steps:
						 * 1) Draw the top image.  
						 * 2) tile the middle image the same width below it.
						 * 3) draw the bottom image at the end point.
						 */ 
						
						g.DrawImage(imgTop, Location.X, startY, Size.Width, imgTop.Height);						
						for (int i = 0; i < (endY - imgBottom.Height - startY - imgTop.Height) / imgMiddle.Height + 1; ++i)
						{
							g.DrawImage(imgMiddle, Location.X, startY + imgTop.Height + (i*imgMiddle.Height), Size.Width, imgMiddle.Height);
						}	
						g.DrawImage(imgBottom, Location.X, endY - imgBottom.Height, Size.Width, imgBottom.Height);
					}
					break;				
			}
		}

		public enum GaugeType
		{
			SimpleOneDirection,
			ThreePartTwoDirection
		}
		
		public int GetValue() { return fTargetDisplayPercent; }
		
		public void SetValue(int percent)
		{
			fTargetDisplayPercent = percent;
			/* each call moves the display half way to the target, by at least one point, so it reaches it */
			int gap = fTargetDisplayPercent - fCurrentDisplayPercent;
			fCurrentDisplayPercent += (gap + Math.Sign(gap)) / 2;
			Invalidate();
		}

		public override Size Size
		{
			get { return fSize; }
			
			set
			{
				fSize = value;
			}
		}

		protected override Bitmap GetStateBmp(HitTestState state)
		{
			return null;
		}

	}
}
