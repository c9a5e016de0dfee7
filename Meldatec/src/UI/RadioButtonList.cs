using System.Windows;
using System.Windows.Controls;

namespace Meldatec.UI;

/// <summary>
/// Custom 'list box' that displays RadioButton controls.  Designed to fix Windows somewhat
/// broken implementation of RadioButtons, but uses a mechanism (IsSelected) that support 
/// data binding.
/// </summary>
public class RadioButtonList : ListBox
{
  static RadioButtonList()
  {
    // The list itself is not focusable, so keyboard focus lands on the RadioButton containers.
    FocusableProperty.OverrideMetadata( typeof( RadioButtonList ), new FrameworkPropertyMetadata( false ) );
    DefaultStyleKeyProperty.OverrideMetadata( typeof( RadioButtonList ), new FrameworkPropertyMetadata( typeof( RadioButtonList ) ) );
  }

  protected override bool IsItemItsOwnContainerOverride( object item )
  {
    // Items that are already RadioButtons are kept as their own containers. Anything else is
    // wrapped in a new RadioButton.
    return item is RadioButton;
  }

  protected override DependencyObject GetContainerForItemOverride()
  {
    return new RadioButton();
  }
}
