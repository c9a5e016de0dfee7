/*
 * A Button with its own default style and a bool IsIconVisible dependency property, which defaults
 * to true and is read and written through a CLR wrapper over GetValue and SetValue.
 */
using System.Windows;
using System.Windows.Controls;

namespace Meldatec.UI;

public class CommandLink : Button
{
  public static DependencyProperty IsIconVisibleProperty;

  static CommandLink()
  {
    IsIconVisibleProperty = DependencyProperty.Register( "IsIconVisible", typeof( bool ), typeof( CommandLink ), new FrameworkPropertyMetadata( true ) );

    DefaultStyleKeyProperty.OverrideMetadata( typeof( CommandLink ), new FrameworkPropertyMetadata( typeof( CommandLink ) ) );
  }

  public bool IsIconVisible
  {
    get { return (bool)GetValue( IsIconVisibleProperty ); }
    set { SetValue( IsIconVisibleProperty, value ); }
  }
}
