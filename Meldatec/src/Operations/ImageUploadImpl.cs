/*
 * Uploads one image rendition's file in a single chunk and then prepares the image's full-size
 * upload. ImageUploadParameters carries the renditions, the ID of the rendition to send and an
 * existing service upload state ID, and Create attaches it with AddParameters. On a completed
 * upload, ExecuteCore updates album and image versions and removes the normal import rendition. It
 * then moves the remaining imported files into their type bins and enqueues a FullSizeEntry,
 * provided the image has a full rendition and no error flag. Upload failures map to transient,
 * success-with-error or general errors. OnFailure requests album validation and returns
 * KillChildren.
 */
using System;
namespace Meldatec.Operations
{
    using System;
	using System.Collections.Generic;
	using System.IO;
	using Meldatec.Backend;
	using Meldatec.Credentials;
	using Meldatec.MediaService;
	using Meldatec.ObjectModel;
	
	
	[Serializable()]
	public class ImageUploadParameters : OperationParameters
	{
		
		#region Data
		/// <summary>
		/// The renditions searched for RenditionID; the target must appear among them.
		/// </summary>
		public LocalImageRendition[] Renditions;
		
		public long RenditionID;
		
		/// <summary>
		/// An upload state already created on the service; it is used directly and never created
		/// here.
		/// </summary>
		public long StateID;
		#endregion
		
		#region Construction
		public ImageUploadParameters()
		{
		}
		#endregion
	}
	
	[OperationOpcodeAttribute(OperationOpcode.ImageUpload)]
	public class ImageUploadImpl : BaseUploadImpl
	{
		
		#region Construction
		public ImageUploadImpl(Cache cache, Operation operation) : 
				base(cache, operation)
		{
		}
		
		public static Operation Create(DataCache dataCache, long albumId, long sectionId, long imageId, LocalImageRendition[] renditions, long renditionId, long stateId)
		{
			Operation op = Operation.Create(dataCache, typeof(ImageUploadImpl), OperationPriority.UserChange, null, albumId, sectionId, imageId, renditionId, null);
			ImageUploadParameters parms = new ImageUploadParameters();
			parms.RenditionID = renditionId;
			parms.StateID = stateId;
			parms.Renditions = renditions;
			op.AddParameters(parms);
			return op;
		}
		#endregion
		
		#region Methods
		protected override OperationResult ExecuteCore()
		{
			long? albumId = this.ServiceAlbumID;
			long? sectionId = this.ServiceSectionID;
			long? imageId = this.ServiceImageID;
			ImageUploadParameters parms = (Operation.Parameters as ImageUploadParameters);
			long renditionId = parms.RenditionID;
			long stateId = parms.StateID;
			LocalImageRendition[] allRenditions = parms.Renditions;
			if (!AssertParameter((albumId != null)))
			{
				return ParameterError("albumId == null");
			}
			if (!AssertParameter((sectionId != null)))
			{
				return ParameterError("sectionId == null");
			}
			if (!AssertParameter((imageId != null)))
			{
				return ParameterError("imageId == null");
			}
			LocalImageRendition newRendition = null;
			foreach (LocalImageRendition rend in allRenditions)
			{
				if ((rend.UniqueID == renditionId))
				{
					newRendition = rend;
					break;
				}
			}
			if (!AssertParameter((newRendition != null), "New rendition not found in image object"))
			{
				return ParameterError("newRendition == null");
			}
			// The whole file is read and sent from offset 0 in one UploadChunk call, with no
			// progress kept between calls.
			long r_offset = 0;
			{
				long r_imageId;
				FileBin lr_bin;
				byte[] lr_chunk;
				DataUploadResult lr_uploadResult;
				UploadCompleteResult uploadCompleteResult;
				LocalImage lr_image;
				LocalImageRendition lr_thumb;
				r_imageId = Operation.ImageID.Value;
				lr_bin = this.Cache.FileCache[r_imageId, renditionId];
				// A missing file in the cache ends the operation with Success rather than an
				// error.
				if (!AssertParameter((lr_bin != null), "Normal rendition {0}.{1} not found in file cache", r_imageId, renditionId))
				{
					return OperationResult.Success;
				}
				lr_chunk = lr_bin.Read(r_imageId, renditionId);
				lr_uploadResult = this.Cache.DataTransfer.UploadChunk(this.SessionCookie, this.UserID, stateId, r_offset, lr_chunk);
				if (lr_uploadResult.Successful)
				{
					uploadCompleteResult = lr_uploadResult.UploadCompleteResult;
					if (!AssertParameter((uploadCompleteResult != null), "Unable to deserialize UploadCompleteResult from rsp"))
					{
						return OperationResult.SuccessError;
					}
					this.UpdateVersion<LocalAlbum>(uploadCompleteResult.new_version);
					this.UpdateVersion<LocalImage>(uploadCompleteResult.image_info.version);
					lr_image = this.Cache.DataCache.GetObject<LocalImage>(this.Connection, r_imageId, 1);
					if ((lr_image != null))
					{
						// The normal import rendition is removed from the image, the memory cache,
						// the data cache and the Imports bin.
						lr_thumb = lr_image.NormalImportRendition;
						if ((lr_thumb != null))
						{
							lr_image.Renditions.Remove(lr_thumb);
							lr_thumb.RemoveFromMemoryCache();
							this.Connection.DataCache.RemoveObject<LocalImageRendition>(this.Connection, lr_thumb.UniqueID);
							this.Cache.FileCache.Imports.Delete(lr_thumb);
						}
						// The full rendition is captured before UpdateImageInfo runs, preferring
						// the import copy over FullRendition.
						LocalImageRendition full = (lr_image.FullImportRendition ?? lr_image.FullRendition);
						this.UpdateImageInfo(lr_image, uploadCompleteResult.image_info, true, true);
						foreach (LocalImageRendition rend in lr_image.Renditions)
						{
							// FIA and FIU renditions are left in place. Other files found in the
							// Imports bin move to their type bin, or are deleted when that bin
							// already holds a copy.
							if (((rend.RenditionType != ImageRenditionType.FIA) 
										&& (rend.RenditionType != ImageRenditionType.FIU)))
							{
								FileBin bin = this.Cache.FileCache[rend];
								if ((bin == this.Cache.FileCache.Imports))
								{
									FileBin cacheBin = this.Cache.FileCache[rend.RenditionType];
									if ((bin != cacheBin))
									{
										if ((cacheBin.Exists(rend) == false))
										{
											bin.MoveTo(rend, cacheBin);
										}
										else
										{
											bin.Delete(rend);
										}
									}
								}
							}
						}
						if ((full != null))
						{
							// With ErrorFlag 0, a FullSizeEntry is queued under a fresh ID, using
							// the Videos or Photos priority and the full rendition's size.
							// Otherwise the Imports copy of the full file is deleted and nothing
							// is queued.
							if ((lr_image.ErrorFlag == 0))
							{
								FullSizeEntry lr_fullEntry = Factory.Create<FullSizeEntry>(this.Cache.DataCache);
								lr_fullEntry.UniqueID = this.Cache.AllocateID();
								lr_fullEntry.ImageID = full.ImageID;
								lr_fullEntry.IsVideo = lr_image.IsVideo;
								if (lr_image.IsVideo)
								{
									lr_fullEntry.Priority = FullSizePriority.Videos;
								}
								else
								{
									lr_fullEntry.Priority = FullSizePriority.Photos;
								}
								lr_fullEntry.Size = full.FileSize;
								this.Cache.FullSizeQueue.Enqueue(lr_fullEntry);
							}
							else
							{
								FileBin bin = this.Cache.FileCache[full];
								if (((bin != null) 
											&& (bin == this.Cache.FileCache.Imports)))
								{
									bin.Delete(full);
								}
							}
						}
						lr_image.Invalidate();
					}
				}
				else
				{
					if (lr_uploadResult.CanRetry)
					{
						// Retryable failures return TransientError; the message appends the
						// exception text when one is present, with Code and UploadCode as its
						// arguments.
						return TransientError(("{0} - {1}" + (lr_uploadResult.Exception != null ? ": " + lr_uploadResult.Exception.ToString() : string.Empty)), lr_uploadResult.Code, lr_uploadResult.UploadCode);
					}
					// A StateNoExists upload code is reported as SuccessError rather than
					// GeneralError.
					if ((lr_uploadResult.UploadCode == FileUploadError.StateNoExists))
					{
						return SuccessError("StateNoExists for state {0} on image {1} ({2}) - pretending it all went well", stateId, r_imageId, imageId.Value);
					}
					return GeneralError(("{0} - {1}" + (lr_uploadResult.Exception != null ? ": " + lr_uploadResult.Exception.ToString() : string.Empty)), lr_uploadResult.Code, lr_uploadResult.UploadCode);
				}
			}
			return OperationResult.Success;
		}
		
		protected override OperationImpl.FailureState OnFailure()
		{
			this.RequestValidate<LocalAlbum>();
			return OperationImpl.FailureState.KillChildren;
		}
		#endregion
	}
}
