namespace Meldatec.UI.Controls
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Media.Animation;
	using System.Windows.Shapes;
	using System.Windows.Threading;
	using Microsoft.Windows.Themes;
	
	public class DiscriminatingGrid : Grid
	{
		/// <summary>
		/// Mouse moves that start on drop-shadow chrome, borders or rectangles are marked handled
		/// during the preview (tunnelling) phase, so they never reach this grid's own handlers or
		/// the elements below it.
		/// </summary>
		protected override void OnPreviewMouseMove(MouseEventArgs e)
		{
			// silence grid events from these types until it goes through some other non-Grid visual
			
			if (e.OriginalSource is SystemDropShadowChrome)
			{
				e.Handled = true;
			}
			else if (e.OriginalSource is Border)
			{
				e.Handled = true;
			}
			else if (e.OriginalSource is Rectangle)
			{
				e.Handled = true;
			}
			else
			{
				base.OnPreviewMouseMove(e);
			}
		}
	}
}
