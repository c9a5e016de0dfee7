/*
 * Copies a set of images from one album section into another through the media service, then ties
 * the new service images to local target image records. Create builds an operation that records
 * the target section's image order and each target image as changes, lists the source album and
 * section before the target ones, and stores the target image ids and ordinal as parameters.
 * ExecuteCore reads those back and calls CopyImage with up to four attempts. It then stores the
 * two new album versions and maps each returned image to its target record. OnFailure asks for the
 * root and albums to be revalidated.
 */
using System;
using System.IO;

using MeldatecUtilities;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Meldatec.Backend;

namespace Meldatec.Operations
{
    /// <summary>
    /// Serialized with the operation so ExecuteCore can read the local target image ids directly,
    /// since it uses the operation's own image list only through ServiceImageIDs.
    /// </summary>
    [Serializable]
    public class CopyImagesParameters : OperationParameters
    {
        // definitiions of imageIds
        public long[] TargetImageIDs;
        /// <summary>
        /// Passed unchanged to CopyImage as the ordinal in the target section.
        /// </summary>
        public int TargetOrdinal;
    }

    [OperationOpcode(OperationOpcode.CopyImages)]
    public class CopyImagesImpl : OperationImpl
    {
        public CopyImagesImpl(Cache cache, Operation operation) : base(cache, operation) { }

        /// <summary>
        /// Callers pass one target image id per source image. ExecuteCore pairs them by position,
        /// both when slicing the image list and when matching returned image infos.
        /// </summary>
        public static Operation Create(DataCache dataCache, long sourceAlbumId, long sourceSectionId, long[] sourceImageIds, long targetAlbumId, long targetSectionId, long[] targetImageIds, int targetOrdinal)
        {
            // Slot 0 holds the target section's ImageOrder change, and slots 1 onward hold one
            // Create change per target image.
            OperationChange[] changes = new OperationChange[1 + sourceImageIds.Length];
            changes[0] = OperationChange.Create<LocalSection>(targetSectionId, "ImageOrder");
            for (int i = 0; i < targetImageIds.Length; i++)
            {
                // target images should be invalidated so that they resync from service
                changes[1 + i] = OperationChange.Create<LocalImage>(targetImageIds[i], ChangeType.Create);
            }

            // Source ids come first, then target ids. For example, sources [s1, s2] and targets
            // [t1, t2] give [s1, s2, t1, t2], which ExecuteCore slices back by the target count.
            long[] imageIds = new long[sourceImageIds.Length + targetImageIds.Length];
            Array.Copy(sourceImageIds, imageIds, sourceImageIds.Length);
            Array.Copy(targetImageIds, 0, imageIds, sourceImageIds.Length, targetImageIds.Length);

            // The album and section arrays are ordered source then target, the order ExecuteCore
            // reads through index 0 and 1 and the order in which UpdateVersions receives the new
            // versions.
            Operation operation = Operation.Create(dataCache, typeof(CopyImagesImpl), OperationPriority.VeryHigh, changes, new long[] { sourceAlbumId, targetAlbumId }, new long[] { sourceSectionId, targetSectionId }, imageIds, null, null);
            CopyImagesParameters parameters = new CopyImagesParameters();
            parameters.TargetImageIDs = targetImageIds;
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
            CopyImagesParameters parameters = Operation.Parameters as CopyImagesParameters;
            long[] targetImageIds = parameters.TargetImageIDs;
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
            if (!AssertParameter(targetImageIds != null))
                return ParameterError("targetImageIds == null");
            
            // get img source parameters
            long?[] sourceImageIds = new long?[targetImageIds.Length];
            // Takes the first targetImageIds.Length service ids as the sources, which matches
            // Create's layout only when both arrays have equal length. Only this slice is checked
            // for nulls, because the target images get their service ids afterwards from
            // newImageInfos.
            Array.Copy(imageIds, sourceImageIds, sourceImageIds.Length);
            if (!AssertNoNull(sourceImageIds))
                return ParameterError("some null sourceImageIds");
            long[] svcSourceImageIds = ArrayUtils.MakeNonNullable(sourceImageIds);

            // get version for albums
            int?[] albumVersions = Cache.WorkQueue.GetVersions<LocalAlbum>(Connection, Operation.AlbumIDs);
            // Versions come back in Operation.AlbumIDs order, so index 0 is the source album and
            // index 1 the target.
            if (!AssertNoNull(albumVersions, "Unable to get versions for albums"))
                return ParameterError("some null albumVersions");

            // call service
            int? newAlbumVersion = null;
            int? newTargetAlbumVersion = null;
            ImageInfo[] newImageInfos = null;
            ReturnCode retval = ReturnCode.GENERIC;
            // Up to four attempts: an exception is reported through NetworkFailure and retried,
            // and the fourth one returns ServiceError. Any returned code, success or not, ends the
            // loop at once.
            for (int i = 0; i <= 3; i++)
            {
                try
                {
                    retval = Service.CopyImage(SessionCookie, UserID, 
                        albumVersions[0].Value, albumIds[0].Value, sectionIds[0].Value, svcSourceImageIds,
                        UserID, albumVersions[1].Value, albumIds[1].Value, sectionIds[1].Value, targetOrdinal,
                        out newAlbumVersion, out newTargetAlbumVersion, out newImageInfos);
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

            // map service return values to operation result / update object model
            if (retval == ReturnCode.SUCCESS)
            {
                // From here on the copy has happened on the service, so a missing or malformed
                // reply yields SuccessError rather than a parameter error.
                if (!AssertParameter(newAlbumVersion.HasValue, "Album version from service is null"))
                    return OperationResult.SuccessError;
                if (!AssertParameter(newTargetAlbumVersion.HasValue, "Album version from service is null"))
                    return OperationResult.SuccessError;
                // Album versions are stored before the image infos are checked, so a bad image
                // reply still leaves both albums at their new versions.
                Cache.WorkQueue.UpdateVersions<LocalAlbum>(Connection, Operation.AlbumIDs, new int[] { newAlbumVersion.Value, newTargetAlbumVersion.Value });

                if (!AssertParameter(newImageInfos != null, "New image infos from service are null"))
                    return OperationResult.SuccessError;
                if (!AssertParameter(targetImageIds.Length == newImageInfos.Length, "Mismatch in targetImageIds and newImageInfos length"))
                    return OperationResult.SuccessError;
                long[] svcImageIds = new long[newImageInfos.Length];
                // Target id i is paired with returned info i, so the infos are expected in the
                // order the source images were sent.
                for (int i = 0; i < newImageInfos.Length; i++)
                {
                    long targetImageId = targetImageIds[i];
                    ImageInfo newImageInfo = newImageInfos[i];
                    svcImageIds[i] = newImageInfo.image_id;

                    // target images exist
                    LocalImage localImage = Cache.DataCache.GetObject<LocalImage>(Connection, targetImageId, 0);
                    // A target record missing from the cache is skipped for the local update, but
                    // its service id is still recorded below.
                    if (localImage != null)
                    {
                        UpdateImageInfo(localImage, newImageInfo, true);
                    }
                }
                // Links every target local id to the service image id created for it.
                Cache.WorkQueue.UpdateServiceIDs<LocalImage>(Connection, targetImageIds, svcImageIds);
            }
            else
            {
                return GeneralError(retval);
            }

            return OperationResult.Success;
        }

        /// <summary>
        /// Returns Recoverable after asking for the root and albums to be revalidated, so local
        /// state can be brought back in line with the service.
        /// </summary>
        protected override FailureState OnFailure()
        {
            // put account back in valid state
            RequestValidate<LocalRoot>();
            RequestValidate<LocalAlbum>();
            return FailureState.Recoverable;
        }
    }
}
