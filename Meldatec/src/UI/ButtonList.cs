/*
 * An ItemsControl that cannot take focus itself, uses its own default style, and wraps each item
 * that is not already a Button in a new Button container.
 */
using System.Windows;
using System.Windows.Controls;

namespace Meldatec.UI;

public class ButtonList : ItemsControl
{
  static ButtonList()
  {
    FocusableProperty.OverrideMetadata( typeof( ButtonList ), new FrameworkPropertyMetadata( false ) );
    DefaultStyleKeyProperty.OverrideMetadata( typeof( ButtonList ), new FrameworkPropertyMetadata( typeof( ButtonList ) ) );
  }

  protected override bool IsItemItsOwnContainerOverride( object item )
  {
    return item is Button;
  }

  protected override DependencyObject GetContainerForItemOverride()
  {
    return new Button();
  }
}
