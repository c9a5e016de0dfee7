/*
 * Moves images from one album section to another on the media service and records the new versions
 * locally. Create notes both sections' image order and each image's AlbumID and SectionID as
 * changes, and lists the source album and section before the target ones. It keeps the moved
 * images as the operation's image list, with only the target ordinal as a parameter. ExecuteCore
 * requires service ids for every album, section and image and calls MoveImage with up to four
 * attempts. It then stores the two album versions and one new version per image. OnFailure asks
 * for albums to be revalidated.
 */
using System;
using System.IO;

using MeldatecUtilities;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Meldatec.Backend;

namespace Meldatec.Operations
{
    [Serializable]
    public class MoveImagesParameters : OperationParameters
    {
        /// <summary>
        /// Passed unchanged to MoveImage as the ordinal in the target section.
        /// </summary>
        public int TargetOrdinal;
    }

    [OperationOpcode(OperationOpcode.MoveImages)]
    public class MoveImagesImpl : OperationImpl
    {
        public MoveImagesImpl(Cache cache, Operation operation) : base(cache, operation) { }

        public static Operation Create(DataCache dataCache, long sourceAlbumId, long sourceSectionId, long targetAlbumId, long targetSectionId, long[] imageIds, int targetOrdinal)
        {
            // Slots 0 and 1 hold the source and target ImageOrder changes, and each moved image
            // takes one slot from 2 onward. For example, three images give five changes.
            OperationChange[] changes = new OperationChange[2 + imageIds.Length];
            changes[0] = OperationChange.Create<LocalSection>(sourceSectionId, "ImageOrder");
            changes[1] = OperationChange.Create<LocalSection>(targetSectionId, "ImageOrder");
            for (int i = 0; i < imageIds.Length; i++)
            {
                // moved images should be invalidated so that they resync from service
                changes[2 + i] = OperationChange.Create<LocalImage>(imageIds[i], "AlbumID", "SectionID");
            }

            // Album and section arrays are ordered source then target, matching index 0 and 1 in
            // ExecuteCore and the version pair written back.
            Operation operation = Operation.Create(dataCache, typeof(MoveImagesImpl), OperationPriority.VeryHigh, changes, new long[] { sourceAlbumId, targetAlbumId }, new long[] { sourceSectionId, targetSectionId }, imageIds, null, null);
            MoveImagesParameters parameters = new MoveImagesParameters();
            parameters.TargetOrdinal = targetOrdinal;
            operation.AddParameters(parameters);

            return operation;
        }

        // Core Execute function
        protected override OperationResult ExecuteCore()
        {
            // map operation parameters to local service parameters
            long?[] albumIds = ServiceAlbumIDs;
            long?[] sectionIds = ServiceSectionIDs;
            long?[] imageIds = ServiceImageIDs;
            MoveImagesParameters parameters = Operation.Parameters as MoveImagesParameters;
            int targetOrdinal = parameters.TargetOrdinal;

            // assert operation parameters  
            if (!AssertParameter(albumIds != null))
                return ParameterError("albumIds == null");
            if (!AssertNoNull(albumIds))
                return ParameterError("some null albumIds");
            if (!AssertParameter(sectionIds != null))
                return ParameterError("sectionIds == null");
            if (!AssertNoNull(sectionIds))
                return ParameterError("some null sectionIds");
            if (!AssertParameter(imageIds != null))
                return ParameterError("imageIds == null");
            // Every moved image already exists on the service, so any missing service id is a
            // parameter error.
            if (!AssertNoNull(imageIds))
                return ParameterError("some null imageIds");
            long[] svcImageIds = ArrayUtils.MakeNonNullable(imageIds);

            // get version for albums
            int?[] albumVersions = Cache.WorkQueue.GetVersions<LocalAlbum>(Connection, Operation.AlbumIDs);
            // Index 0 is the source album's version and index 1 the target's, following
            // Operation.AlbumIDs.
            if (!AssertNoNull(albumVersions, "Unable to get versions for albums"))
                return ParameterError("some null albumVersions");

            // call service
            int? newAlbumVersion = null;
            int? newTargetAlbumVersion = null;
            int[] newImageVersions = null;
            ReturnCode retval = ReturnCode.GENERIC;
            // Up to four attempts: only exceptions are retried, and any returned code ends the
            // loop.
            for (int i = 0; i <= 3; i++)
            {
                try
                {
                    retval = Service.MoveImage(SessionCookie, UserID,
                        albumVersions[0].Value, albumIds[0].Value, sectionIds[0].Value, svcImageIds,
                        UserID, albumVersions[1].Value, albumIds[1].Value, sectionIds[1].Value, targetOrdinal,
                        out newAlbumVersion, out newTargetAlbumVersion, out newImageVersions);
                }
                catch (Exception e)
                {
                    NetworkFailure(e);
                    if (i == 3)
                    {
                        return ServiceError(e);
                    }
                    continue;
                }
                break;
            }

            // map service return values to operation result // update object model
            if (retval == ReturnCode.SUCCESS)
            {
                // The move has already taken effect on the service, so bad reply data gives
                // SuccessError. Album versions are saved before the image versions are checked.
                if (!AssertParameter(newAlbumVersion.HasValue, "Album version from service is null"))
                    return OperationResult.SuccessError;
                if (!AssertParameter(newTargetAlbumVersion.HasValue, "Album version from service is null"))
                    return OperationResult.SuccessError;
                Cache.WorkQueue.UpdateVersions<LocalAlbum>(Connection, Operation.AlbumIDs, new int[] { newAlbumVersion.Value, newTargetAlbumVersion.Value });

                // update image model
                long[] targetImageIds = Operation.ImageIDs;
                if (!AssertParameter(newImageVersions != null, "New image versions from service are null"))
                    return OperationResult.SuccessError;
                // Versions are matched to Operation.ImageIDs by position, so the reply must hold
                // exactly one version per moved image, in the order sent.
                if (!AssertParameter(targetImageIds.Length == newImageVersions.Length, "Mismatch in targetImageIds and newImageVersions length"))
                    return OperationResult.SuccessError;
                Cache.WorkQueue.UpdateVersions<LocalImage>(Connection, targetImageIds, newImageVersions);
            }
            else
            {
                return GeneralError(retval);
            }

            return OperationResult.Success;
        }

        /// <summary>
        /// Returns Recoverable after requesting revalidation of albums only; the root is not
        /// revalidated here.
        /// </summary>
        protected override FailureState OnFailure()
        {
            // put account back in valid state
            RequestValidate<LocalAlbum>();
            return FailureState.Recoverable;
        }
    }
}
