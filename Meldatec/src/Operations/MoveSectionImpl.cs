/*
 * Moves a section from one album to another on the service, then records the new version numbers
 * locally. Create declares changes to both albums' SectionOrder and to the section. It stores the
 * album IDs in source-then-target order, which ExecuteCore depends on throughout. ExecuteCore
 * validates the mapped IDs, reads the albums' current versions and makes the service call,
 * retrying on exceptions. It then writes back the new album versions and the versions returned for
 * the moved images. On failure the albums are marked for validation and the failure is reported as
 * recoverable.
 */
using MeldatecUtilities;
using Meldatec.Backend;
using Meldatec.ObjectModel;

namespace Meldatec.Operations
{
    [OperationOpcodeAttribute(OperationOpcode.MoveSection)]
    public class MoveSectionImpl : OperationImpl
    {
        public MoveSectionImpl(Cache cache, Operation operation)
            : base(cache, operation)
        {
        }

        public static Operation Create(DataCache dataCache, long sourceAlbumId, long targetAlbumId, long sectionId, long[] imageIds, int targetOrdinal)
        {
            // Both albums' section order change, along with the section itself.
            var changes = new OperationChange[]
            {
                OperationChange.Create<LocalAlbum>(sourceAlbumId, "SectionOrder"),
                OperationChange.Create<LocalAlbum>(targetAlbumId, "SectionOrder"),
                OperationChange.Create<LocalSection>(sectionId, true)
            };

            // The order of the album array is significant: index 0 is the source and index 1 is
            // the target, both for the service call and for the version updates.
            var op = Operation.Create(dataCache, typeof(MoveSectionImpl), OperationPriority.Normal, changes,
                new long[] { sourceAlbumId, targetAlbumId }, new long[] { sectionId }, imageIds, null, null);
            var parameters = new MoveSectionParameters();
            parameters.TargetOrdinal = targetOrdinal;
            op.AddParameters(parameters);

            return op;
        }

        protected override OperationResult ExecuteCore()
        {
            var sourceIDs = ServiceAlbumIDs;
            // This is the mapped service ID of the section being moved.
            var destID = ServiceSectionID;
            var imageIDs = ServiceImageIDs;
            MoveSectionParameters p = Operation.Parameters as MoveSectionParameters;
            int? targetOrdinal = p.TargetOrdinal;

            if (!AssertParameter(sourceIDs != null))
                return ParameterError("albumIds == null");
            if (!AssertParameter(destID.HasValue))
                return ParameterError("sectionId == null");

            if (!AssertNoNull(sourceIDs))
                return ParameterError("some null albumIds");

            // Image IDs are checked only when the operation carries any; a section with no images
            // skips this check.
            if (Operation.ImageIDs != null)
            {
                if (!AssertParameter(imageIDs != null))
                    return ParameterError("imageIds == null");
                if (!AssertNoNull(imageIDs))
                    return ParameterError("some null imageIds");
            }

            // The versions come back in the same source-then-target order as AlbumIDs and are sent
            // with the call.
            var albumVersions = Cache.WorkQueue.GetVersions<LocalAlbum>(Connection, Operation.AlbumIDs);
            if (!AssertNoNull(albumVersions, "Unable to get versions for albums"))
                return ParameterError("some null albumVersions");

            int? sourceAlbumNewVersion = null;
            int? destAlbumNewVersion = null;
            MediaService.ImageAndVersion[] imageVersions = null;

            var rv = MediaService.ReturnCode.PC_GENERAL;
            // Up to four calls are made. An exception is reported through NetworkFailure and
            // retried, and a fourth exception becomes a ServiceError. Any call that returns, even
            // with a non-OK code, ends the loop.
            for (int retry = 0; retry <= 3; retry++)
            {
                try
                {
                    rv = Service.MoveSection(SessionCookie, UserID, sourceIDs[0].Value, albumVersions[0].Value, sourceIDs[1].Value,
                        albumVersions[1].Value, destID.Value, out sourceAlbumNewVersion, out destAlbumNewVersion, out imageVersions);
                }
                catch (System.Exception ex)
                {
                    NetworkFailure(ex);

                    if (retry == 3)
                        return ServiceError(ex);
                    else
                        continue;
                }

                break;
            }

            if (rv == MediaService.ReturnCode.PC_OK)
            {
                // A PC_OK without new versions means the service applied the move, so the result
                // is SuccessError rather than a failure that would be retried.
                if (!AssertParameter(sourceAlbumNewVersion.HasValue, "Album source version from service is null"))
                    return OperationResult.SuccessError;
                if (!AssertParameter(destAlbumNewVersion.HasValue, "Album target version from service is null"))
                    return OperationResult.SuccessError;

                // The two new versions are written in the same order as AlbumIDs.
                Cache.WorkQueue.UpdateVersions<LocalAlbum>(Connection, Operation.AlbumIDs,
                    new int[] { sourceAlbumNewVersion.Value, destAlbumNewVersion.Value });

                if (imageVersions != null && imageVersions.Length > 0)
                {
                    // The service's image/version pairs are split into parallel arrays so IDs and
                    // versions stay aligned by index.
                    long[] serviceMoveIds = new long[imageVersions.Length];
                    int[] serviceMoveVersions = new int[imageVersions.Length];
                    for (int i = 0; i < imageVersions.Length; i++)
                    {
                        serviceMoveIds[i] = imageVersions[i].image_id;
                        serviceMoveVersions[i] = imageVersions[i].version;
                    }

                    // We may not be able to resolve the unique ids since we don't get that info from the service for
                    // unmapped images
                    var moveUniqueIDs = Cache.WorkQueue.GetUniqueIDs<LocalImage>(Connection, serviceMoveIds);
                    for (int i = 0; i < moveUniqueIDs.Length; i++)
                    {
                        if (moveUniqueIDs[i] == null)
                            moveUniqueIDs[i] = Cache.DataCache.GetUniqueID<LocalImage>(Command, serviceMoveIds[i]);
                    }
                    // The resolved unique IDs are passed with serviceMoveVersions, matched to them
                    // by index.
                    long[] resolvedMoveUniqueIDs = ArrayUtils.MakeNonNullable(moveUniqueIDs);

                    Cache.WorkQueue.UpdateVersions<LocalImage>(Connection, resolvedMoveUniqueIDs, serviceMoveVersions);
                }
            }
            else
                return GeneralError(rv);

            return OperationResult.Success;
        }

        protected override FailureState OnFailure()
        {
            // After a failure the local albums are marked for validation.
            RequestValidate<LocalAlbum>();

            return FailureState.Recoverable;
        }
    }
}
