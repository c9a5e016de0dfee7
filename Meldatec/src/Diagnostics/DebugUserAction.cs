namespace Meldatec.Diagnostics {
	/// <summary>
	/// What the user picked in DebugUserPicker: open the chosen user's cache, or delete it.
	/// </summary>
	public enum DebugUserAction {
		Select,
		Delete
	}
}
