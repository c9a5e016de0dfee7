/*
 * Uploads the full-size file of an image rendition to the media service in chunks, sending at most
 * one chunk per ExecuteCore call. Create marks the rendition as changed and hands the
 * FullSizeEntry over through TemporaryParameters. That entry carries the upload progress: StateID
 * is the service upload session and Position is the next byte to send. Both are committed back to
 * the data store after every step, so a later call resumes where the last one stopped. When the
 * service reports completion, the code updates versions and image info and relocates or deletes
 * the imported file. Failed uploads either resynchronise Position with the server or abort the
 * queue entry.
 */
using System;
namespace Meldatec.Operations
{
	using System.Collections.Generic;
	using System.IO;
	using Meldatec.Backend;
	using Meldatec.Backend.Queues;
	using Meldatec.Credentials;
	using Meldatec.MediaService;
	using Meldatec.ObjectModel;
	
	
	[EphemeralAttribute()]
	[OperationOpcodeAttribute(OperationOpcode.ImagePost)]
	public class FullSizeUploadImpl : BaseUploadImpl
	{
		
		#region Construction
		public FullSizeUploadImpl(Cache cache, Operation operation) : 
				base(cache, operation)
		{
		}
		
		/// <summary>
		/// The entry must already have a RenditionID, because its Value is read unguarded. It is
		/// carried in TemporaryParameters, and ExecuteCore reads it back as
		/// FullSizeUploadParameters.
		/// </summary>
		public static Operation Create(DataCache dataCache, FullSizeEntry entry)
		{
			OperationChange[] changes = new OperationChange[]{OperationChange.Create<LocalImageRendition>(entry.RenditionID.Value, true)};
			Operation op = Operation.Create(dataCache, typeof(FullSizeUploadImpl), OperationPriority.UserChange, changes, null, null, entry.ImageID, entry.RenditionID, null);
			FullSizeUploadParameters parms = new FullSizeUploadParameters();
			parms.Entry = entry;
			op.TemporaryParameters = parms;
			return op;
		}
		#endregion
		
		#region Methods
		protected override OperationResult ExecuteCore()
		{
			long? serviceImageId = this.ServiceImageID;
			FullSizeUploadParameters parms = (Operation.TemporaryParameters as FullSizeUploadParameters);
			FullSizeEntry entry = parms.Entry;
			// With no service image ID there is nothing to upload against, so the queue entry is
			// aborted and Success is returned rather than an error.
			if (!AssertParameter((serviceImageId != null), "serviceImageId == null"))
			{
				this.Cache.FullSizeQueue.Abort(Operation.ImageID.Value);
				return OperationResult.Success;
			}
			if (!AssertParameter((entry != null), "entry == null"))
			{
				return ParameterError("entry == null");
			}
			long localImageId = Operation.ImageID.Value;
			long renditionId = Operation.RenditionID.Value;
			long? stateId = entry.StateID;
			// A null StateID means no upload session exists yet, so one is created before any data
			// is sent.
			if ((stateId == null))
			{
				FileUploadState uploadState = null;
				FileUploadError errCode = FileUploadError.Unknown;
				ReturnCode result = ReturnCode.Error;
				// The loop runs for i = 0 to 3, giving at most four attempts. Only exceptions
				// cause another attempt: any returned code breaks out at once. A fourth exception
				// returns ServiceError.
				for (int i = 0; (i <= 3); i = (i + 1))
				{
					try
					{
						result = this.Service.FileUploadCreateNewState(this.SessionCookie, this.UserID, FileUploadType.FullSize, serviceImageId.Value, entry.IsReupload, out uploadState, out errCode);
					}
					catch (Exception ex)
					{
						this.NetworkFailure(ex);
						if ((i == 3))
						{
							return ServiceError(ex);
						}
						continue;
					}
					break;
				}
				// The new state ID is committed to the entry, and execution then falls through to
				// send the first chunk in this same call.
				if ((result == ReturnCode.Ok))
				{
					UpdateContext update = new UpdateContext(entry);
					try
					{
						entry.StateID = uploadState.upload_state_id;
						update.Commit<FullSizeEntry>(this.Connection);
					}
					finally
					{
						if ((update != null))
						{
							update.Dispose();
						}
					}
				}
				else
				{
					// FileExists, UploadComplete and Unknown abort the entry and still report
					// Success. NoImage, NoDatabase and CannotCreateFile abort the entry and report
					// GeneralError. Any other error code, or a result other than Error, reports
					// GeneralError without aborting.
					bool fail = true;
					bool abort = false;
					if ((result == ReturnCode.Error))
					{
						switch (errCode)
						{
							case FileUploadError.FileExists:
							case FileUploadError.UploadComplete:
							case FileUploadError.Unknown:
								abort = true;
								fail = false;
								break;
							case FileUploadError.NoImage:
							case FileUploadError.NoDatabase:
							case FileUploadError.CannotCreateFile:
								abort = true;
								break;
						}
					}
					if (abort)
					{
						this.Cache.FullSizeQueue.Abort(localImageId);
						// Only a file held in the Imports bin is deleted; a copy in any other bin
						// is kept.
						FileBin bin = this.Cache.FileCache[localImageId, renditionId];
						if ((bin == this.Cache.FileCache.Imports))
						{
							bin.Delete(localImageId, renditionId);
						}
					}
					if (fail)
					{
						return GeneralError(result);
					}
					return OperationResult.Success;
				}
			}
			// When no bin holds the file, the rendition record is removed from both the data cache
			// and the image's rendition list, and the queue entry is aborted.
			FileBin r_bin = this.Cache.FileCache[localImageId, renditionId];
			if ((r_bin == null))
			{
				LocalImage lr_image = this.Cache.DataCache.GetObject<LocalImage>(this.Connection, localImageId, 1);
				if ((lr_image != null))
				{
					LocalImageRendition lr_lir = this.Cache.DataCache.GetObject<LocalImageRendition>(this.Connection, renditionId, 0);
					if ((lr_lir != null))
					{
						this.Cache.DataCache.RemoveObject<LocalImageRendition>(this.Connection, lr_lir.UniqueID);
						lr_image.Renditions.Remove(lr_lir);
					}
				}
				this.Cache.FullSizeQueue.Abort(localImageId);
				return OperationResult.Success;
			}
			// The chunk is the smaller of the suggested size and the bytes left to send, capped at
			// 131072 when UseSmallData is set. For example, with a 1,000,000-byte file, Position
			// 900,000 and a suggested size of 262,144, the remainder of 100,000 becomes the chunk
			// size.
			long lr_fileSize = r_bin.GetFileSize(localImageId, renditionId);
			long lr_remainder = (lr_fileSize - entry.Position);
			int lr_uploadChunkSize = Connectivity.SuggestedUploadChunkSize;
			lr_uploadChunkSize = (int)(Math.Min(lr_uploadChunkSize, lr_remainder));
			NetworkSettings lr_networkSettings = UserSettings.Instance.NetworkSettings;
			if (((lr_networkSettings != null) 
						&& lr_networkSettings.UseSmallData))
			{
				lr_uploadChunkSize = Math.Min(lr_uploadChunkSize, 131072);
			}
			byte[] lr_chunk = r_bin.Read(localImageId, renditionId, entry.Position, lr_uploadChunkSize);
			DataUploadResult lr_uploadResult = this.Cache.DataTransfer.UploadChunk(this.SessionCookie, this.UserID, entry.StateID.Value, entry.Position, lr_chunk);
			if (lr_uploadResult.Successful)
			{
				Connectivity.UpdateMaximumUploadChunkSize(false);
				// A non-null ResultNode marks the final chunk. Without it, only Position is
				// advanced.
				if ((lr_uploadResult.ResultNode != null))
				{
					// The queue entry is completed before the result is checked, so a result that
					// cannot be deserialised still leaves it completed and returns SuccessError.
					this.Cache.FullSizeQueue.Complete(localImageId);
					UploadCompleteResult uploadCompleteResult = lr_uploadResult.UploadCompleteResult;
					if (!AssertParameter((uploadCompleteResult != null), "Unable to deserialize UploadCompleteResult from rsp; xml: {0}", lr_uploadResult.ResultNode.OuterXml))
					{
						return OperationResult.SuccessError;
					}
					LocalImage image = this.Cache.DataCache.GetObject<LocalImage>(this.Connection, localImageId, 1);
					LocalImageRendition rendition = this.Cache.DataCache.GetObject<LocalImageRendition>(this.Connection, renditionId, 0);
					if (((image == null) 
								|| (rendition == null)))
					{
						return OperationResult.Success;
					}
					LocalAlbum album = this.Cache.DataCache.GetObject<LocalAlbum>(this.Connection, image.AlbumID, 0);
					// GetValueOrDefault makes a missing service ID compare as 0, so HasValue is
					// checked again before the album version is written.
					if (((album != null) 
								&& (album.ServiceID.GetValueOrDefault() == uploadCompleteResult.image_info.album_id)))
					{
						if (album.ServiceID.HasValue)
						{
							this.Cache.WorkQueue.UpdateVersions<LocalAlbum>(this.Connection, new long[]{image.AlbumID}, new int[]{uploadCompleteResult.new_version});
						}
					}
					this.UpdateVersion<LocalImage>(uploadCompleteResult.image_info.version);
					this.UpdateImageInfo(image, uploadCompleteResult.image_info, true);
					// Imported files are only touched when the rendition's file still sits in the
					// Imports bin.
					FileBin imports_bin = this.Cache.FileCache[rendition];
					if ((imports_bin == this.Cache.FileCache.Imports))
					{
						bool clean_imports = false;
						// clean_imports applies to a non-video import rendition whose image has a
						// full rendition with no cached file and no Photo rendition. Such a
						// rendition skips the removal below and falls to the final branch, which
						// moves its file into the cache bin instead.
						if (((rendition.IsImport && (image.IsVideo == false)) 
									&& ((image.FullRendition != null) 
									&& ((this.Cache.FileCache[image.UniqueID, image.FullRendition.UniqueID] == null) 
									&& (image.HasRendition(ImageRenditionType.Photo) == false)))))
						{
							clean_imports = true;
						}
						// Any other import rendition is dropped entirely: from the image, from the
						// data cache and from the Imports bin.
						if (((rendition.IsImport == true) 
									&& (clean_imports == false)))
						{
							image.Renditions.Remove(rendition);
							this.Cache.DataCache.RemoveObject<LocalImageRendition>(this.Connection, rendition.UniqueID);
							imports_bin.Delete(rendition);
						}
						else if (image.IsVideo)
						{
							// For video, the rendition is marked not present and committed before
							// its imported file is deleted.
							UpdateContext ctx = new UpdateContext(rendition);
							try
							{
								rendition.IsPresent = false;
								ctx.Commit<LocalImageRendition>(this.Connection);
							}
							finally
							{
								if ((ctx != null))
								{
									ctx.Dispose();
								}
							}
							imports_bin.Delete(rendition);
						}
						else
						{
							// The file moves to the bin for its rendition type unless that bin
							// already holds a copy, in which case the import copy is deleted.
							// Nothing happens if the type bin is the Imports bin itself.
							FileBin cacheBin = this.Cache.FileCache[rendition.RenditionType];
							if ((imports_bin != cacheBin))
							{
								if ((cacheBin.Exists(rendition) == false))
								{
									imports_bin.MoveTo(rendition, cacheBin);
								}
								else
								{
									imports_bin.Delete(rendition);
								}
							}
						}
					}
					image.Invalidate();
				}
				else
				{
					UpdateContext ctx = new UpdateContext(entry);
					try
					{
						// Position advances by the bytes actually read, so the next call reads the
						// following chunk; for example, 0 plus a 131072-byte chunk gives 131072.
						entry.Position = (entry.Position + lr_chunk.Length);
						ctx.Commit<FullSizeEntry>(this.Connection);
					}
					finally
					{
						if ((ctx != null))
						{
							ctx.Dispose();
						}
					}
				}
			}
			else
			{
				if ((lr_uploadResult.Code == DataTransferCode.NetworkError))
				{
					Connectivity.UpdateMaximumUploadChunkSize(true);
				}
				// On a retryable failure, the server is asked how many bytes it holds and Position
				// is set to that value. For example, if the server reports 262,144 while Position
				// was 131,072, the next read starts at 262,144.
				if (lr_uploadResult.CanRetry)
				{
					FileUploadState uploadState = null;
					ReturnCode result = ReturnCode.Error;
					for (int i = 0; (i <= 3); i = (i + 1))
					{
						try
						{
							result = this.Service.FileUploadQueryState(this.SessionCookie, this.UserID, entry.StateID.Value, out uploadState);
						}
						catch (Exception ex)
						{
							this.NetworkFailure(ex);
							if ((i == 3))
							{
								return ServiceError(ex);
							}
							continue;
						}
						break;
					}
					if ((result == ReturnCode.Ok))
					{
						UpdateContext update = new UpdateContext(entry);
						try
						{
							entry.Position = uploadState.bytes_received;
							update.Commit<FullSizeEntry>(this.Connection);
						}
						finally
						{
							if ((update != null))
							{
								update.Dispose();
							}
						}
					}
					else
					{
						// If the state cannot be queried, StateID is cleared and Position is reset
						// to 0, so the next call creates a new session and restarts from the first
						// byte.
						UpdateContext update = new UpdateContext(entry);
						try
						{
							entry.StateID = null;
							entry.Position = 0;
							update.Commit<FullSizeEntry>(this.Connection);
						}
						finally
						{
							if ((update != null))
							{
								update.Dispose();
							}
						}
					}
				}
				else
				{
					// A non-retryable failure aborts the entry and deletes only the Imports copy
					// of the file.
					this.Cache.FullSizeQueue.Abort(localImageId);
					FileBin bin = this.Cache.FileCache[localImageId, renditionId];
					if ((bin == this.Cache.FileCache.Imports))
					{
						bin.Delete(localImageId, renditionId);
					}
				}
			}
			return OperationResult.Success;
		}
		
		protected override OperationImpl.FailureState OnFailure()
		{
			return OperationImpl.FailureState.Recoverable;
		}
		#endregion
	}
}
