/*
 * Holds the outcome of analysing files before import: an overall status, lists of accepted and
 * failed per-file entries, and a size estimate. Neither type computes anything; both only store
 * values.
 */
using System.Collections.Generic;
using Meldatec.Diagnostics;
using Meldatec.ObjectModel;

namespace Meldatec.Backend.Queues
{
	/// <summary>
	/// Summarizes the preimportation (analysis) of a set of files and/or directories.
	/// </summary>
	public class PreimportResult
	{
		public PreimportResult()
		{
		}

		public PreimportStatus Status;
		/// <summary>
		/// Both lists start empty, not null, so entries can be added without a check.
		/// </summary>
		public List<PreimportFile> Files = new List<PreimportFile>();
		public List<PreimportFile> FailedFiles = new List<PreimportFile>();
		public long EstimatedSize;
	}

	public class PreimportFile
	{
		private bool _isImage;
		private bool _isVideo;
		public string FileName { get; }
		public PreimportFileStatus Status;
		public System.IO.FileInfo FileInfo;
		public string AttachedFileName;

		public PreimportFile(string fileName)
		{
			FileName = fileName;
			// Each new entry starts as Ok until a caller sets another status.
			Status = PreimportFileStatus.Ok;
		}

		public bool IsImage
		{
			get { return _isImage; }
			set { _isImage = value; }
		}

		public bool IsVideo
		{
			get { return _isVideo; }
			set { _isVideo = value; }
		}
	}
}
