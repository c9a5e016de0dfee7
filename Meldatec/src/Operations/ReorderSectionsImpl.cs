/*
 * Sends a new section order for one album to the media service. Create records the album's local
 * order as the single change and stores the section IDs in order. ExecuteCore requires every
 * section to resolve to a service ID and encodes them, in the given order, as the album's
 * section_order. It then updates only that field, making up to four attempts. The first album
 * version returned becomes the local album version, and a failure asks for the album to be
 * revalidated.
 */
using System;
using MeldatecUtilities;
using Meldatec.Backend;
using Meldatec.MediaService;
using Meldatec.ObjectModel;

using ReturnCode = Meldatec.MediaService.ReturnCode;

namespace Meldatec.Operations
{
    [OperationOpcode(OperationOpcode.ReorderSections)]
    public class ReorderSectionsImpl : OperationImpl
    {
        public ReorderSectionsImpl(Cache cache, Operation operation)
            : base(cache, operation)
        {
        }

        public static Operation Create(DataCache dataCache, long albumId, long[] sectionIds)
        {
            OperationChange[] changes = { OperationChange.Create<LocalAlbum>(albumId, "LocalOrder") };
            // The section IDs fill the section slot, which is where ExecuteCore reads them back
            // from through Operation.SectionIDs.
            Operation op = Operation.Create(dataCache, typeof(ReorderSectionsImpl), OperationPriority.Low, changes, new long[] { albumId },sectionIds, null, null, null);
            return op;
        }

        protected override OperationResult ExecuteCore()
        {
            long? albumId = ServiceAlbumID;
            long[] sectionIds = this.Operation.SectionIDs;

            if (!AssertParameter(albumId.HasValue))
                return ParameterError("albumId == null");
            if (!AssertParameter(sectionIds != null))
                return ParameterError("sectionIds == null");

            long?[] resolvedIds = ServiceSectionIDs;
            if (!AssertParameter(resolvedIds.Length == sectionIds.Length))
                return ParameterError("resolvedIds.Length != sectionIds.Length");
            // Unlike image removal, a single unresolved section fails the whole operation instead
            // of being skipped.
            if (!AssertNoNull(resolvedIds, "At least one section ID did not resolve"))
                return ParameterError("some null resolvedIds");

            long[] resolvedIds2 = ArrayUtils.MakeNonNullable(resolvedIds);

            int? albumVersion = GetVersion<LocalAlbum>();
            if (!AssertParameter(albumVersion.HasValue, "Unable to get version for album {0}", Operation.AlbumID))
                return ParameterError("albumVersion == null");

            Album album = new Album();
            // The ordinal string is built from the service IDs in the order given, and that order
            // is the new section order.
            album.section_order = new StringOrdinal(resolvedIds2).ToString();

            int[] albumVersions = null;

            ReturnCode code = ReturnCode.ServiceException;
            // This uses the same retry pattern as the other operations: exceptions are retried up
            // to four attempts in total, and any returned code ends the loop.
            for (int i = 0; i <= 3; i++)
            {
                try
                {
                    // The field list names only section_order, so that is the one field taken from
                    // the otherwise empty Album.
                    code = Service.UpdateAlbums(SessionCookie, UserID, new long[] { albumId.Value }, new int[] { albumVersion.Value }, album, new string[] { "section_order" }, out albumVersions);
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
                // Only one album ID was sent, so element 0 of the returned array is its new
                // version; a null or empty array yields SuccessError.
                if (!AssertParameter(albumVersions != null, "Album versions from service are null"))
                    return OperationResult.SuccessError;
                if (!AssertParameter(albumVersions.Length > 0, "Album version from service is short"))
                    return OperationResult.SuccessError;
                UpdateVersion<LocalAlbum>(albumVersions[0]);
            }
            else
                return GeneralError(code);

            return OperationResult.Success;
        }

        protected override OperationImpl.FailureState OnFailure()
        {
            RequestValidate<LocalAlbum>();
            return FailureState.Recoverable;
        }
    }
}
