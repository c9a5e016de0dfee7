/*
 * Three queued service operations: updating a group, copying an image into the profile, and
 * replacing the featured-image list. Each has a parameters class filled by a static Create helper
 * that also records which local objects the operation changes. ExecuteCore reads those parameters,
 * looks up the locally known version from the work queue, and calls the media service with up to
 * four attempts when calls throw. On an OK result it stores the version the service returns, so
 * the next operation sends the current one. OnFailure requests validation of the affected local
 * data and marks the failure as recoverable.
 */
using System;
using System.Collections.Generic;
using System.IO;

using MeldatecUtilities;

using Meldatec.Backend;
using Meldatec.ObjectModel;

namespace Meldatec.Operations {

	#region UpdateGroup

	#region UpdateGroupParameters
	/// <summary>
	/// Class for representing parameters for this operation
	/// </summary>
	[System.Serializable]
	public class UpdateGroupParameters : OperationParameters {
		/// <summary>
		/// Copied directly into the service group's group_id, so it must already be the
		/// service-side ID.
		/// </summary>
		public long    GroupID;
		public ServiceGroup  Template;
		/// <summary>
		/// Names of the group fields to send; the same list marks the local change and limits the
		/// service update.
		/// </summary>
		public string[] Fields;
	}
	#endregion UpdateGroupParameters

	/// <summary>
	/// Update a group
	/// </summary>
	[OperationOpcode(OperationOpcode.UpdateGroup)]
	public class UpdateGroupImpl : OperationImpl {
		#region Constructor
		/// <summary>
		/// Constructors
		/// </summary>
		public UpdateGroupImpl(Cache cache, Operation operation) : base(cache, operation) { }
		#endregion

		#region Operation creation helpers
		/// <summary>
		/// Records a field-level change on ServiceGroup and stores the ID, template and field list
		/// for ExecuteCore.
		/// </summary>
		public static Operation Create(DataCache dataCache, long groupId, ServiceGroup template, string[] fields) {
			OperationChange[] changes = {
				OperationChange.Create<ServiceGroup>(fields)
			};

			Operation operation = Operation.Create(dataCache, typeof(UpdateGroupImpl), OperationPriority.Control, changes);

			UpdateGroupParameters parameters = new UpdateGroupParameters();
			parameters.GroupID   = groupId;
			parameters.Template = template;
			parameters.Fields   = fields;

			operation.AddParameters(parameters);
			return operation;
		}
		#endregion

		#region Core implementation
		/// <summary>
		/// Converts the template into the service's group type, stamps it with the group ID and the
		/// locally known version, then sends only the listed fields.
		/// </summary>
		protected override OperationResult ExecuteCore() {
			UpdateGroupParameters parameters = Operation.Parameters as UpdateGroupParameters;
			ServiceGroup          template   = parameters.Template;
			string[]              fields     = parameters.Fields;

			#region Validation
			if (!AssertParameter(template != null)) return ParameterError("template == null");
			if (!AssertParameter(fields   != null)) return ParameterError("field == null");

			// GetVersions returns one entry per requested ID in the same order, so [0] is this
			// group's version, and null means the version is unknown.
			int? localVersion = Cache.WorkQueue.GetVersions<ServiceGroup>(Connection, new long[] {parameters.GroupID})[0];
			if (!AssertParameter(localVersion != null)) return ParameterError("version == null");
			#endregion

			MediaService.Group serviceInfo = template.ConvertTo(Cache.DataCache);
			if (!AssertParameter(serviceInfo != null, "Could not convert group to service type")) return ParameterError("serviceInfo == null");
			serviceInfo.group_id = parameters.GroupID;
			serviceInfo.version = localVersion.Value;

			int? newGroupVersion = null;

			MediaService.ReturnCode serviceResult = MediaService.ReturnCode.UNKNOWN_ERROR;
			// Four attempts in all; exceptions go to NetworkFailure, and the fourth one returns
			// ServiceError.
			for (int tryCount = 0; tryCount <= 3; tryCount++) {
				try {
					serviceResult = Service.UpdateGroup(SessionCookie, serviceInfo, fields, out newGroupVersion);
				} catch (Exception e) {
					NetworkFailure(e);
					if (tryCount == 3) return ServiceError(e);
					else continue;
				}
				break;
			}

			if (serviceResult == MediaService.ReturnCode.OK) {
				// The service accepted the change but gave no version, so SuccessError is returned
				// and the stored version is left as it was.
				if (!AssertParameter(newGroupVersion != null)) return SuccessError("newGroupVersion == null");

				Cache.WorkQueue.UpdateVersions<ServiceGroup>(Connection, new long[] {parameters.GroupID}, new int[] {newGroupVersion.Value});
			} else {
				return GeneralError(serviceResult);
			}

			return OperationResult.Success;
		}

		/// <summary>
		/// Group data is scheduled for validation, and the failure is left recoverable.
		/// </summary>
		protected override FailureState OnFailure() {
			RequestValidate<ServiceGroup>();
			return FailureState.Recoverable;
		}
		#endregion

	}

	#endregion UpdateGroup

	#region SetProfileImage

	#region SetProfileImageParameters
	/// <summary>
	/// Class for representing parameters for this operation
	/// </summary>
	[System.Serializable]
	public class SetProfileImageParameters : OperationParameters {
		/// <summary>
		/// Local ID of the image that receives the copy; it is mapped to the new service image ID
		/// after the copy.
		/// </summary>
		public long TargetImageID;
		/// <summary>
		/// Position in the target section where the service places the copy.
		/// </summary>
		public int  TargetOrdinal;
	}
	#endregion SetProfileImageParameters

	/// <summary>
	/// Move an image to be the profile image - this takes a copy of the image
	/// </summary>
	[OperationOpcode(OperationOpcode.SetProfileImage)]
	public class SetProfileImageImpl : OperationImpl {
		#region Constructor
		/// <summary>
		/// Constructors
		/// </summary>
		public SetProfileImageImpl(Cache cache, Operation operation) : base(cache, operation) { }
		#endregion

		#region Operation creation helpers
		/// <summary>
		/// Album, section and image IDs are passed as pairs, with index 0 for the source and index
		/// 1 for the target. ExecuteCore relies on that order. The change list marks the target
		/// section's ImageOrder and the whole target image.
		/// </summary>
		public static Operation Create(DataCache dataCache, long sourceAlbumId, long sourceSectionId, long sourceImageId, long targetAlbumId, long targetSectionId, long targetImageId, int targetOrdinal) {
			OperationChange[] changes = {
				OperationChange.Create<LocalSection>(targetSectionId, new string[] {"ImageOrder"}),
				OperationChange.Create<LocalImage>(targetImageId, ChangeType.Absolute)
			};

			Operation operation = Operation.Create(dataCache, typeof(SetProfileImageImpl), OperationPriority.Control, changes, new long[] {sourceAlbumId, targetAlbumId}, new long[] {sourceSectionId, targetSectionId}, new long[] {sourceImageId, targetImageId}, null, null);

			SetProfileImageParameters parameters = new SetProfileImageParameters();
			parameters.TargetImageID = targetImageId;
			parameters.TargetOrdinal = targetOrdinal;

			operation.AddParameters(parameters);
			return operation;
		}
		#endregion

		#region Core implementation
		/// <summary>
		/// Makes two service calls in order. First CopyImage copies the source image into the
		/// target album and section. Then the public profile's user_image_id is set to the new
		/// image's service ID. If the second call fails, the copy and its version updates are
		/// already stored.
		/// </summary>
		protected override OperationResult ExecuteCore() {
			long?[]              serviceAlbumIds   = ServiceAlbumIDs;
			long?[]              serviceSectionIds = ServiceSectionIDs;
			long?[]              serviceImageIds   = ServiceImageIDs;
			SetProfileImageParameters parameters       = Operation.Parameters as SetProfileImageParameters;
			long                 targetImageId     = parameters.TargetImageID;
			int                  targetOrdinal     = parameters.TargetOrdinal;

			#region Validation
			if (!AssertParameter(serviceAlbumIds   != null)) return ParameterError("albumIds == null");
			if (!AssertNoNull(serviceAlbumIds)) return ParameterError("some null albumIds");
			if (!AssertParameter(serviceSectionIds != null)) return ParameterError("sectionIds == null");
			if (!AssertNoNull(serviceSectionIds)) return ParameterError("some null sectionIds");
			// Only the source image entry must resolve; the target image gets its service ID from
			// the copy result below.
			if (!AssertParameter(serviceImageIds   != null)) return ParameterError("imageIds == null");

			int? publicProfileVersion = Cache.WorkQueue.GetVersion<ServicePublicProfile>(Connection);
			if (!AssertParameter(publicProfileVersion != null, "Unable to get public profile version")) return ParameterError("unable to get public profile version");

			long? sourceImageNID = serviceImageIds[0];
			if (!AssertParameter(sourceImageNID != null, "sourceImageId did not resolve")) return ParameterError("sourceImageId did not resolve");
			long sourceImageId = sourceImageNID.Value;

			// Versions follow Operation.AlbumIDs order, so [0] is the source album and [1] the
			// target album.
			int?[] albumVersions = Cache.WorkQueue.GetVersions<LocalAlbum>(Connection, Operation.AlbumIDs);
			if (!AssertNoNull(albumVersions, "Unable to get versions for albums")) return ParameterError("some null albumVersions");
			#endregion

			int? newImageVersion1 = null;
			int? newImageVersion2 = null;
			MediaService.ImageInfo[] newImageInfos = null;

			MediaService.ReturnCode serviceResult = MediaService.ReturnCode.UNKNOWN_ERROR;
			for (int tryCount = 0; tryCount <= 3; tryCount++) {
				try {
					serviceResult = Service.CopyImage(
						SessionCookie,
						UserID         , albumVersions[0].Value, serviceAlbumIds[0].Value, serviceSectionIds[0].Value, new[] {sourceImageId},
						UserID         , albumVersions[1].Value, serviceAlbumIds[1].Value, serviceSectionIds[1].Value, targetOrdinal,
						out newImageVersion1,
						out newImageVersion2,
						out newImageInfos
					);
				} catch (Exception e) {
					NetworkFailure(e);
					if (tryCount == 3) return ServiceError(e);
					else continue;
				}
				break;
			}

			if (serviceResult == MediaService.ReturnCode.OK) {
				if (!AssertParameter(newImageVersion1 != null, "Album version from service is null")) return OperationResult.SuccessError;
				if (!AssertParameter(newImageVersion2 != null, "Album version from service is null")) return OperationResult.SuccessError;
				// The two returned versions are stored against the source and target albums in
				// that same order.
				Cache.WorkQueue.UpdateVersions<LocalAlbum>(Connection, Operation.AlbumIDs, new int[] {newImageVersion1.Value, newImageVersion2.Value});

				if (!AssertParameter(newImageInfos != null                  , "New image infos from service are null"                )) return OperationResult.SuccessError;
				// A single source ID was sent, so exactly one new image info is expected.
				if (!AssertParameter(newImageInfos.Length == 1              , "Mismatch in targetImageIds and newImageInfos length"  )) return OperationResult.SuccessError;

				MediaService.ImageInfo newImageInfo = newImageInfos[0];
				
				LocalImage local = Cache.DataCache.GetObject<LocalImage>(Connection, targetImageId, 1);
				if (local != null) {
					UpdateImageInfo(local, newImageInfo, true);
				}

				// Maps the local target image to the service ID of the copy, so later operations
				// can resolve it.
				Cache.WorkQueue.UpdateServiceIDs<LocalImage>(Connection, new long[] { targetImageId}, new long[] { newImageInfo.image_id });
			} else {
				return GeneralError(serviceResult);
			}

			// Only user_image_id is sent, together with the profile version read before the copy.
			MediaService.RegisteredUserPublicProfile newPublicProfile = new MediaService.RegisteredUserPublicProfile();
			newPublicProfile.version       = publicProfileVersion.Value;
			newPublicProfile.user_image_id = newImageInfos[0].image_id;

			int? newProfileVersion = null;
			
			serviceResult = MediaService.ReturnCode.UNKNOWN_ERROR;
			for (int tryCount = 0; tryCount <= 3; tryCount++) {
				try {
					serviceResult = Service.UpdateRegisteredUserPublicProfile(SessionCookie, UserID, newPublicProfile, new[] { "user_image_id" }, out newProfileVersion);
				} catch (Exception e) {
					NetworkFailure(e);
					if (tryCount == 3) return ServiceError(e);
					else continue;
				}
				break;
			}

			if (serviceResult == MediaService.ReturnCode.OK) {
				if (!AssertParameter(newProfileVersion != null, "Public profile version from service is null")) return OperationResult.SuccessError;
				// Stores the profile version returned by the service for the next profile update.
				Cache.WorkQueue.UpdateVersion<ServicePublicProfile>(Connection, newProfileVersion.Value);
			} else {
				return GeneralError(serviceResult);
			}

			return OperationResult.Success;
		}

		/// <summary>
		/// Root and album data are scheduled for validation, and the failure is recoverable.
		/// </summary>
		protected override FailureState OnFailure() {
			RequestValidate<LocalRoot >();
			RequestValidate<LocalAlbum>();
			return FailureState.Recoverable;
		}
		#endregion

	}

	#endregion SetProfileImage

	#region UpdateFeaturedImages

	#region UpdateFeaturedImagesParameters
	/// <summary>
	/// Class for representing parameters for this operation
	/// </summary>
	[System.Serializable]
	public class UpdateFeaturedImagesParameters : OperationParameters {
		/// <summary>
		/// Array order sets each featured image's ordinal, starting at 0.
		/// </summary>
		public LocalFeaturedImage[] FeaturedImages;
	}
	#endregion UpdateFeaturedImagesParameters

	/// <summary>
	/// update the list of featured images (front page images)
	/// </summary>
	[OperationOpcode(OperationOpcode.UpdateGroup)]
	public class UpdateFeaturedImagesImpl : OperationImpl {
		#region Constructor
		/// <summary>
		/// Constructors
		/// </summary>
		public UpdateFeaturedImagesImpl(Cache cache, Operation operation) : base(cache, operation) { }
		#endregion

		#region Operation creation helpers
		/// <summary>
		/// Records a change to the FeaturedImages field of the user's website info and stores the
		/// list for ExecuteCore.
		/// </summary>
		public static Operation Create(DataCache dataCache, LocalFeaturedImage[] featuredImages) {
			OperationChange[] changes = {
				OperationChange.Create<ServiceUserWebsiteInfo>(new string[] {"FeaturedImages"})
			};

			Operation operation = Operation.Create(dataCache, typeof(UpdateFeaturedImagesImpl), OperationPriority.Control, changes);

			UpdateFeaturedImagesParameters parameters = new UpdateFeaturedImagesParameters();
			parameters.FeaturedImages = featuredImages;

			operation.AddParameters(parameters);
			return operation;
		}
		#endregion

		#region Core implementation

		/// <summary>
		/// Execute core
		/// </summary>
		protected override OperationResult ExecuteCore() {
			UpdateFeaturedImagesParameters parameters		 = Operation.Parameters as UpdateFeaturedImagesParameters;
			LocalFeaturedImage[]           featuredImages   = parameters.FeaturedImages;

			#region Validation
			if (!AssertParameter(featuredImages != null)) return ParameterError("featuredImages == null");

			int? userWebsiteInfoVersion = Cache.WorkQueue.GetVersion<ServiceUserWebsiteInfo>(Connection);
			if (!AssertParameter(userWebsiteInfoVersion != null))  return ParameterError("version == null");
			#endregion

			MediaService.RegisteredUserWebsiteInfo newWebsiteInfo = new MediaService.RegisteredUserWebsiteInfo();
			newWebsiteInfo.uid = UserID;

			newWebsiteInfo.version = userWebsiteInfoVersion.Value;

			List<MediaService.RegisteredUserFeaturedImage> newFeaturedImages = new List<MediaService.RegisteredUserFeaturedImage>(featuredImages.Length);

			// Groups entries by local album ID, so each album is resolved once. Example: images in
			// albums 5, 5 and 7 give keys [5, 7], and both entries for album 5 receive
			// resolvedAlbumIds[0].
			DictionaryList<long, MediaService.RegisteredUserFeaturedImage> featuredImagesByAlbumID       = new DictionaryList<long, MediaService.RegisteredUserFeaturedImage>();
			// Dictionary.Add throws on a repeated key, so each local image without a service ID
			// may appear only once.
			Dictionary<long, MediaService.RegisteredUserFeaturedImage>     featuredImagesByImageLocalID  = new Dictionary<long, MediaService.RegisteredUserFeaturedImage>(featuredImages.Length);
			List<long>                                                     imageLocalIDs                 = new List<long>                                                     (featuredImages.Length);

			int ordinal = 0;
			foreach (LocalFeaturedImage featuredImage in featuredImages) {
				MediaService.RegisteredUserFeaturedImage newFeaturedImage = new MediaService.RegisteredUserFeaturedImage();
				newFeaturedImage.uid     = UserID;
				newFeaturedImage.ordinal = ordinal++;

				featuredImagesByAlbumID.Add(featuredImage.AlbumID, newFeaturedImage);

				// Images the service already knows use their ServiceID directly; the others are
				// queued for a batched lookup by local ID.
				if (featuredImage.ServiceID == null) {
					featuredImagesByImageLocalID.Add(featuredImage.LocalID.Value, newFeaturedImage);
					imageLocalIDs.Add               (featuredImage.LocalID.Value                   );
				} else {
					newFeaturedImage.image_id = featuredImage.ServiceID.Value;
				}

				newFeaturedImages.Add(newFeaturedImage);
			}

			long[]  albumLocalIds  = featuredImagesByAlbumID.GetKeys();
			// Lookup results follow the order of albumLocalIds, which is what lets index i pair
			// the two arrays below.
			long?[] resolvedAlbumIds = Cache.WorkQueue.GetServiceIDs<LocalAlbum>(Connection, albumLocalIds);
			if (!AssertNoNull(resolvedAlbumIds, "Could not resolve at least one featured image album ID")) return ParameterError("some null resolvedAlbumIds");

			for (int i = 0; i < albumLocalIds.Length; i++) {
				long localAlbumId = albumLocalIds[i];
				foreach (MediaService.RegisteredUserFeaturedImage featuredImage in featuredImagesByAlbumID[localAlbumId]) {
					featuredImage.album_id = resolvedAlbumIds[i].Value;
				}
			}

			// Resolved IDs line up with imageLocalIDs by index, and any null ends the operation as
			// a parameter error.
			long?[] resolvedImageIds = Cache.WorkQueue.GetServiceIDs<LocalImage>(Connection, imageLocalIDs.ToArray());
			if (!AssertNoNull(resolvedImageIds, "Could not resolve at least one featured image ID")) return ParameterError("some null resolvedImageIds");

			for (int i = 0; i < imageLocalIDs.Count; i++) {
				long localImageId = imageLocalIDs[i];
				MediaService.RegisteredUserFeaturedImage featuredImage  = featuredImagesByImageLocalID[localImageId];
				featuredImage.image_id                                  = resolvedImageIds[i].Value;
			}

			newWebsiteInfo.featured_images = newFeaturedImages.ToArray();

			int? newWebsiteInfoVersion = null;
			
			MediaService.ReturnCode serviceResult = MediaService.ReturnCode.UNKNOWN_ERROR;
			for (int tryCount = 0; tryCount <= 3; tryCount++) {
				try {
					// Only featured_images is named, so the service replaces that field and leaves
					// the rest of the website info alone.
					serviceResult = Service.UpdateRegisteredUserWebsiteInfo(SessionCookie, UserID, newWebsiteInfo, new[] { "featured_images" }, out newWebsiteInfoVersion);
				} catch (Exception e) {
					NetworkFailure(e);
					if (tryCount == 3) return ServiceError(e);
					else continue;
				}
				break;
			}

			if (serviceResult == MediaService.ReturnCode.OK) {
				// An OK result without a version is reported as SuccessError, and the stored
				// version stays unchanged.
				if (!AssertParameter(newWebsiteInfoVersion != null)) return SuccessError("newWebsiteInfoVersion == null");
				Cache.WorkQueue.UpdateVersion<ServiceUserWebsiteInfo>(Connection, newWebsiteInfoVersion.Value);
			} else {
				return GeneralError(serviceResult);
			}

			return OperationResult.Success;
		}

		/// <summary>
		/// Root data is scheduled for validation, and the failure is recoverable.
		/// </summary>
		protected override FailureState OnFailure() {
			RequestValidate<LocalRoot >();
			return FailureState.Recoverable;
		}
		#endregion

	}

	#endregion UpdateFeaturedImages
}
