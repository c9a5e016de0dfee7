/*
 * Shows a non-focusable list whose items are each wrapped in a CommandLink container, unless an
 * item already is a CommandLink, and looks up its default style by its own type.
 */
using System.Windows;
using System.Windows.Controls;

namespace Meldatec.UI
{
	public class CommandLinkList:ItemsControl
	{
		static CommandLinkList()
		{
			// The list itself is kept out of keyboard focus, so tabbing goes to the links inside
			// it.
			UIElement.FocusableProperty.OverrideMetadata(
				typeof(CommandLinkList), new FrameworkPropertyMetadata(false));

			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
				typeof(CommandLinkList),
				new FrameworkPropertyMetadata(typeof(CommandLinkList)));
		}

		protected override bool IsItemItsOwnContainerOverride(object item)
		{
			// Items that are already CommandLinks are used directly rather than wrapped again.
			return (item is CommandLink);
		}

		protected override DependencyObject GetContainerForItemOverride()
		{
			return new CommandLink();
		}
	}
}
