using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Meldatec.UI.Utilities
{
	/// <summary>
	/// Searches of the visual tree, callable as WpfUtils.FindAncestor&lt;T&gt;(element) or as
	/// element.FindAncestor&lt;T&gt;().
	/// </summary>
	public static class WpfUtils
	{
		/// <summary>
		/// The nearest ancestor of type T, the element itself left out (a section's ListBoxItem
		/// asks for its album's); null when there is none.
		/// </summary>
		public static T FindAncestor<T>(this DependencyObject element) where T : DependencyObject
		{
			while (element != null)
			{
				// Content elements such as a Run are not in the visual tree; their parent is the
				// logical one.
				if (element is Visual || element is Visual3D)
					element = VisualTreeHelper.GetParent(element);
				else
					element = LogicalTreeHelper.GetParent(element);

				T found = element as T;
				if (found != null)
					return found;
			}
			return null;
		}

		/// <summary>
		/// The first descendant of type T, searched depth first; null when there is none.
		/// </summary>
		public static T FindChild<T>(this DependencyObject element) where T : DependencyObject
		{
			if (element == null || !(element is Visual || element is Visual3D))
				return null;

			int count = VisualTreeHelper.GetChildrenCount(element);
			for (int i = 0; i < count; i++)
			{
				DependencyObject child = VisualTreeHelper.GetChild(element, i);
				T found = (child as T) ?? FindChild<T>(child);
				if (found != null)
					return found;
			}
			return null;
		}
	}
}
