/*
 * Queues the removal of images from one album section and, when it runs, deletes the images that
 * have service IDs through the media service, then brings local versions and cached files in line
 * with the result. Create records the section's image order and each image as changes, and stores
 * the delete mode and recycle flag as parameters that ExecuteCore reads back. ExecuteCore skips
 * images without a service ID. It keeps the remaining local and service IDs in two parallel lists,
 * so image versions returned by the service can be matched to local images by position. A failed
 * run asks for the album to be revalidated.
 */
using System;
using System.Collections.Generic;
using MeldatecUtilities;
using Meldatec.Backend;
using Meldatec.Backend.Queues;
using Meldatec.MediaService;
using Meldatec.ObjectModel;

using ReturnCode = Meldatec.MediaService.ReturnCode;

namespace Meldatec.Operations
{
    [OperationOpcode(OperationOpcode.RemoveImages)]
    public class RemoveImagesImpl : OperationImpl
    {
        public RemoveImagesImpl(Cache cache, Operation operation)
            : base(cache, operation)
        {
        }

        public static Operation Create(DataCache dataCache, long albumId, long sectionId, long[] imageIds, DeleteMode deleteMode, bool recycleSkipped)
        {
            // Slot 0 holds the section's image order and the rest follow the image IDs in order,
            // so two images give three changes.
            OperationChange[] changes = new OperationChange[1 + imageIds.Length];
            changes[0] = OperationChange.Create<LocalSection>(sectionId, "ImageOrder");
            for (int i = 0; i < imageIds.Length; i++)
                changes[1 + i] = OperationChange.Create<LocalImage>(imageIds[i], deleteMode == DeleteMode.ToPurgatory ? ChangeType.WriteThrough : ChangeType.Read);
            Operation op = Operation.Create(dataCache, typeof(RemoveImagesImpl), OperationPriority.Low, changes, new long[] { albumId }, new long[] { sectionId }, imageIds, null, null);
            RemoveImagesParameters opParams = new RemoveImagesParameters();
            opParams.DeleteMode = deleteMode;
            opParams.RecycleSkipped = recycleSkipped;
            op.AddParameters(opParams);
            return op;
        }

        protected override OperationResult ExecuteCore()
        {
            long? albumId = ServiceAlbumID;
            long? sectionId = ServiceSectionID;
            long[] imageIds = this.Operation.ImageIDs;
            RemoveImagesParameters opParams = this.Operation.Parameters as RemoveImagesParameters;
            DeleteMode deleteMode = opParams.DeleteMode;
            bool recycleSkipped = opParams.RecycleSkipped;

            if (!AssertParameter(albumId.HasValue))
                return ParameterError("albumId == null");
            if (!AssertParameter(sectionId.HasValue))
                return ParameterError("sectionId == null");
            if (!AssertParameter(imageIds != null))
                return ParameterError("imageIds == null");

            // ServiceImageIDs lines up with Operation.ImageIDs by index; a null entry means that
            // image has no service ID.
            long?[] resolvedIds = ServiceImageIDs;
            if (!AssertParameter(resolvedIds.Length == imageIds.Length))
                return ParameterError("resolvedIds.Length != imageIds.Length");

            List<long> resolvedList = new List<long>(resolvedIds.Length);
            List<long> sourceImageIds = new List<long>(resolvedIds.Length);
            // Example: local IDs [10, 11, 12] with resolved IDs [100, null, 102] give resolvedList
            // [100, 102] and sourceImageIds [10, 12], so image 11 is skipped.
            for (int i = 0; i < resolvedIds.Length; i++)
            {
                long? resolvedImageId = resolvedIds[i];
                if (resolvedImageId.HasValue)
                {
                    resolvedList.Add(resolvedImageId.Value);
                    sourceImageIds.Add(imageIds[i]);
                }
            }

            // Once we removed all non-resolved images we return success.
            if (resolvedList.Count == 0)
                return OperationResult.Success;

            int? albumVersion = GetVersion<LocalAlbum>();
            if (!AssertParameter(albumVersion.HasValue, "Unable to get version for album {0}", Operation.AlbumID))
                return ParameterError("albumVersion == null");

            int? returnedAlbumVersion = null, returnedRecycleAlbumVersion = null;
            int[] imageVersions = null;
            ReturnCode code = ReturnCode.ServiceException;
            // Makes at most four attempts. An exception reports a network failure and retries, and
            // the fourth exception returns a service error. Any returned code, successful or not,
            // ends the loop.
            for (int i = 0; i <= 3; i++)
            {
                try
                {
                    code = Service.DeleteImages(SessionCookie, UserID, albumVersion.Value, albumId.Value,
                        sectionId.Value, resolvedList.ToArray(), deleteMode == DeleteMode.ToPurgatory,
                        out returnedAlbumVersion, out imageVersions, out returnedRecycleAlbumVersion);
                }
                catch (Exception ex)
                {
                    NetworkFailure(ex);
                    if (i == 3)
                        return ServiceError(ex);
                    continue;
                }
                break;
            }
            if (code == ReturnCode.Success)
            {
                // The service has already performed the delete, so a missing album version is
                // reported as SuccessError rather than as a plain failure.
                if (!AssertParameter(returnedAlbumVersion.HasValue, "Album version from service is null"))
                    return OperationResult.SuccessError;
                UpdateVersion<LocalAlbum>(returnedAlbumVersion.Value);

                // When the service returns a recycle album version, it is stored against the local
                // root's recycle album.
                if (returnedRecycleAlbumVersion.HasValue)
                {
                    LocalRoot root = this.Cache.GetLocalRoot();
                    LocalAlbum recycleBin = root.RecycleAlbum;
                    this.Cache.WorkQueue.UpdateVersions<LocalAlbum>(Connection, new long[] { recycleBin.UniqueID }, new int[] { returnedRecycleAlbumVersion.Value });
                }

                // When the mode is purgatory or recycling was skipped, the images' cached files
                // are dropped. In WriteThrough mode, the images instead take the versions the
                // service returned.
                if (deleteMode == Meldatec.DeleteMode.ToPurgatory || recycleSkipped)
                {
                    // This loops over the original imageIds, so cached files are also removed for
                    // images that never resolved.
                    foreach (long imageId in imageIds)
                        this.Cache.FileCache.DeleteAll(imageId);
                }
                else if (deleteMode == Meldatec.DeleteMode.WriteThrough)
                {
                    // We are hiding the images in the current album and creating them in the recycle bin,
                    // so there is no download version conflict we need to worry about.
                    this.Cache.WorkQueue.UpdateVersions<LocalImage>(Connection, sourceImageIds.ToArray(), imageVersions);
                }
            }
            else
                return GeneralError(code);

            return OperationResult.Success;
        }

        protected override OperationImpl.FailureState OnFailure()
        {
            // Revalidation is requested because the local album may no longer match the service
            // after a failed delete; the failure is then reported as recoverable.
            RequestValidate<LocalAlbum>();
            return FailureState.Recoverable;
        }
    }
}
