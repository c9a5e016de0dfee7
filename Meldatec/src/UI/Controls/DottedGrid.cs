/*
 * Draws dashed, mostly opaque white horizontal and vertical lines every 55 units across its render
 * size.
 */
namespace Meldatec.UI.Controls
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media;
	using System.Windows.Media.Animation;
	using System.Windows.Threading;

	public class DottedGrid : UIElement
	{
		public DottedGrid()
		{
			_pen = new Pen(new SolidColorBrush(Color.FromArgb((byte)225, (byte)255, (byte)255, (byte)255)), 1.0);
			_pen.DashStyle = new System.Windows.Media.DashStyle(new double[] { 5 }, 5);
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			double w = base.RenderSize.Width;
			double h = base.RenderSize.Height;

			const double size = 55;
			
			// Starts at one step in and stops before the edge, so no line is drawn on any border.
			// For example, a height of 120 gives lines at 55 and 110.
			for (double y = size; y < h; y += size)
			{
				drawingContext.DrawLine(_pen, new Point(0, y), new Point(w, y));
			}

			for (double x = size; x < w; x += size)
			{
				drawingContext.DrawLine(_pen, new Point(x, 0), new Point(x, h));
			}
		}

		
		private Pen _pen;
	}
}
