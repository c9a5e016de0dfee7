namespace Meldatec.Imaging
{
	/// <summary>
	/// Resolution levels of a MultiImage, smallest first; code walks them by their int values.
	/// </summary>
	public enum MultiImageLevel
	{
		Small,
		Medium,
		Large,
		Massive,
	}

	public enum TransformResult
	{
		Success,
		Failure,
		NeedsRefetch,
	}

	public enum ImageCacheState
	{
		NotPresent,
		Loading,
		Downloading,
		Present,
	}
}
