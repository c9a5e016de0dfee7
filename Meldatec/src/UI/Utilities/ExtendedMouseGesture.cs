using System.Windows.Input;

namespace Meldatec.UI.Utilities
{
	/// <summary>
	/// A mouse gesture for any button, including the XButton1/XButton2 back and forward buttons
	/// that MouseGesture cannot name, with optional modifier keys.
	/// </summary>
	public class ExtendedMouseGesture : InputGesture
	{
		private readonly MouseButton _button;
		private readonly ModifierKeys _modifiers;

		public ExtendedMouseGesture(MouseButton button)
			: this(button, ModifierKeys.None)
		{
		}

		public ExtendedMouseGesture(MouseButton button, ModifierKeys modifiers)
		{
			_button = button;
			_modifiers = modifiers;
		}

		public MouseButton Button
		{
			get { return _button; }
		}

		public ModifierKeys Modifiers
		{
			get { return _modifiers; }
		}

		public override bool Matches(object targetElement, InputEventArgs inputEventArgs)
		{
			MouseButtonEventArgs args = inputEventArgs as MouseButtonEventArgs;
			return args != null
				&& args.ChangedButton == _button
				&& args.ButtonState == MouseButtonState.Pressed
				&& Keyboard.Modifiers == _modifiers;
		}
	}
}
