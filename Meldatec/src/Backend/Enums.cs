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
	/// The kind of a queued operation, stored in Operations.Opcode and looked up in the work queue's
	/// conflict table; the name an operation class carries and the table's name for that kind share a value.
	/// </summary>
	public enum OperationOpcode
	{
		CreateAlbum = 1,
		HideAlbum = 2,
		RemoveAlbum = HideAlbum,
		UnhideAlbum = 3,
		GetAlbums = 4,
		RetrieveAlbum = GetAlbums,
		SetAlbumDetails = 5,
		UpdateAlbums = SetAlbumDetails,
		SetAlbumLayout = 6,
		ReorderSections = SetAlbumLayout,
		SetAlbumOptions = 7,
		CreateSections = 8,
		ADD_SECTION = CreateSections,
		MoveSection = 9,
		AddImages = 10,
		ADD_IMAGES = AddImages,
		SetImageDetails = 11,
		UpdateImages = SetImageDetails,
		CreateImageRenditions = 12,
		ImageUpload = CreateImageRenditions,
		CreateImageNotes = 13,
		CreateImageFaces = 14,
		AddAudioFile = 15,
		AddAudioClips = AddAudioFile,
		AudioTrack = 16,
		AudioClipUpload = 18,
		RemoveAudioClip = 19,
		CopyImages = 20,
		MoveImages = 21,
		RemoveImages = 22,
		ReorderImages = 23,
		RemoveSection = 25,
		UpdateAlbumGroups = 28,
		UpdateSections = 29,
		TransformImage = 31,
		ImagePost = 32,
		ImportBarrier = 34,
		ExportImage = 35,
		ExportSection = 36,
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
