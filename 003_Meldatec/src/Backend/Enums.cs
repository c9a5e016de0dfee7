namespace Meldatec.Backend
{
	/// <summary>
	/// The state of a work, full-size or import queue: nothing to do, work waiting but not being
	/// done, or work in progress. The queues name these states in several ways.
	/// </summary>
	public enum QueueState
	{
		Inactive = 0,
		Idle = 1,
		Running = 2,
		Done = Inactive,
		Finished = Inactive,
		Paused = Inactive,
		Pending = Idle,
		Waiting = Idle,
		Processing = Running,
		Enqueued = Running,
	}

	/// <summary>
	/// The kind of a queued operation, stored in Operations.Opcode; every kind has its own value.
	/// </summary>
	public enum OperationOpcode
	{
		CreateAlbum = 1,
		HideAlbum = 2,
		UnhideAlbum = 3,
		GetAlbums = 4,
		SetAlbumDetails = 5,
		SetAlbumLayout = 6,
		SetAlbumOptions = 7,
		CreateSections = 8,
		ADD_SECTION = CreateSections,
		MoveSection = 9,
		AddImages = 10,
		ADD_IMAGES = AddImages,
		SetImageDetails = 11,
		CreateImageRenditions = 12,
		CreateImageNotes = 13,
		CreateImageFaces = 14,
		AddAudioFile = 15,
		AudioTrack = 16,
		AddAudioClips = 17,
		AudioClipUpload = 18,
		RemoveAudioClip = 19,
		CopyImages = 20,
		MoveImages = 21,
		RemoveImages = 22,
		ReorderImages = 23,
		ReorderSections = 24,
		RemoveSection = 25,
		RemoveAlbum = 26,
		UpdateAlbums = 27,
		UpdateAlbumGroups = 28,
		UpdateSections = 29,
		UpdateImages = 30,
		TransformImage = 31,
		ImagePost = 32,
		ImageUpload = 33,
		ImportBarrier = 34,
		ExportImage = 35,
		ExportSection = 36,
		RetrieveAlbum = 37,
		RetrieveRenditions = 38,
		RetrieveExif = 39,
		RetrieveStyles = 40,
		SetActive = 41,
		SetProfileImage = 42,
		UpdateGroup = 43,
		UpdateUser = 44,
		UpdateAccountInfo = 45,
		UpdateWebsiteInfo = 46,
		Validate = 47,
	}

	public enum QueryOptimizationType
	{
		BatchInnerChild,
		BatchInnerArray,
	}

	public enum AggregateType
	{
	}
}
