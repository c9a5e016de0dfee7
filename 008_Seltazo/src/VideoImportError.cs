namespace Seltazo
{
	/// <summary>
	/// Ok has to stay first, since it is the zero value a new result starts with.
	/// </summary>
	public enum VideoImportError
	{
		Ok,
		
		FileNotFound,
		FileTooLarge,
		UnknownFormat,
		
		LibraryError,
		GenericError,
		TimedOut,
		Aborted,
	}
}
