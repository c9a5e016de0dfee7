/*
 * Asks the media service to revert an image and then applies the service's answer locally. Create
 * marks the image and every one of its renditions as changed. ExecuteCore requires service album,
 * section and image IDs and a positive album version, then calls RevertImage with up to four
 * attempts on exceptions. It stores the returned album and image versions, refreshes the image
 * info, invalidates the image and enqueues its PWI and PWH renditions. OnFailure requests album
 * validation and reports the failure as recoverable.
 */
using System;
using Meldatec.Backend;
using Meldatec.Backend.Queues;
using Meldatec.Collections;
using Meldatec.MediaService;
using Meldatec.ObjectModel;

namespace Meldatec.Operations
{
	[OperationOpcodeAttribute(OperationOpcode.ImagePost)]
	public class RevertImageImpl : OperationImpl
	{
		public RevertImageImpl(Cache cache, Operation operation) : base(cache, operation)
		{
		}

		public static Operation Create(DataCache dataCache, LocalImage image)
		{
			// The image takes slot 0 and rendition i takes slot 1+i; an image with 3 renditions
			// yields 4 changes.
			OperationChange[] changes = new OperationChange[1+image.Renditions.Count];
			changes[0] = OperationChange.Create<LocalImage>(image.UniqueID, true);
			for(int i = 0; i < image.Renditions.Count; i++)
			{
				changes[1+i] = OperationChange.Create<LocalImageRendition>(image.Renditions[i].UniqueID, true);
			}

			Operation op = Operation.Create(dataCache, typeof(RevertImageImpl), OperationPriority.UserChange, changes, image.AlbumID, image.SectionID, image.UniqueID, null, null);
			return op;
		}

		protected override OperationResult ExecuteCore()
		{
			long? albumId = this.ServiceAlbumID;
			long? sectionId = this.ServiceSectionID;
			long? imageId = this.ServiceImageID;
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
			int? albumVersion = this.GetVersion<LocalAlbum>();
			// The version must be greater than zero, not merely present.
			if (!AssertParameter((albumVersion != null && albumVersion.Value > 0), "Unable to get version for album {0}", Operation.AlbumID))
			{
				return ParameterError("albumVersion == null");
			}
			int? newAlbumVersion = null;
			MediaService.ImageInfo imageInfo = null;
			MediaService.ReturnCode result = MediaService.ReturnCode.Error;
			// Only exceptions cause another attempt, for at most four; a fourth exception returns
			// ServiceError.
			for ( int i = 0 ; i <= 3 ; ++i )
			{
				try
				{
					result = Service.RevertImage(SessionCookie, UserID, albumVersion.Value, albumId.Value, sectionId.Value, imageId.Value, out newAlbumVersion, out imageInfo);
				}
				catch (System.Exception e)
				{
					NetworkFailure(e);
					if ( i == 3 )
					{
						return ServiceError(e);
					}
					continue;
				}
				break;
			}
			if (result != MediaService.ReturnCode.Ok)
			{
				return GeneralError(result);
			}
			// The service call already succeeded, so missing outputs yield SuccessError rather
			// than a failure.
			if (!AssertParameter(newAlbumVersion != null, "Album version from service is null"))
			{
				return OperationResult.SuccessError;
			}
			if (!AssertParameter(imageInfo != null, "Image info from service is null"))
			{
				return OperationResult.SuccessError;
			}
			UpdateVersion<LocalAlbum>(newAlbumVersion.Value);
			UpdateVersion<LocalImage>(imageInfo.version);
			// Versions are stored even when the local image no longer exists; the remaining
			// updates need the image.
			LocalImage image = Cache.DataCache.GetObject<LocalImage>(Connection, Operation.ImageID.Value, 1);
			if((image!=null))
			{
				this.UpdateImageInfo(image,imageInfo, true);
				Cache.RequestImageInvalidate(image.UniqueID);
				image.Invalidate();
				Cache.ImageCache.EnqueueRendition(image, ImageRenditionType.PWI);
				Cache.ImageCache.EnqueueRendition(image, ImageRenditionType.PWH);
			}
			return OperationResult.Success;
		}

		protected override OperationImpl.FailureState OnFailure()
		{
			this.RequestValidate<LocalAlbum>();
			return OperationImpl.FailureState.Recoverable;
		}
	}
}
