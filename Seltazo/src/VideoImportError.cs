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
		
		// The names the importer queue switches on: the same outcomes under its words, and
		// distinct values for the ones this importer never reports.
		Success = Ok,
		ImportMissingFile = FileNotFound,
		ImportInvalidFile = UnknownFormat,
		CannotOpenFile = Aborted + 1,
		OpenExceptions,
		CannotSaveFile,
		SaveExceptions,
	}
}
