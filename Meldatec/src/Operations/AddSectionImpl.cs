/*
 * Builds and runs a queued operation that creates one section in an existing album on the media
 * service. Create records a single Add change and stores the local section as the parameter.
 * ExecuteCore converts the section, stamps it with the service album id, and calls NewSection with
 * the current album version in up to four attempts. It then saves the returned section id and the
 * new album version locally, and OnFailure asks for album validation.
 */
using System;
using Meldatec.Backend;
using Meldatec.ObjectModel;

namespace Meldatec.Operations
{
    [Serializable]
    public class AddSectionParameters : OperationParameters
    {
        public LocalSection Section;
    }

    [OperationOpcode(OperationOpcode.ADD_SECTION)]
    public class AddSectionImpl : OperationImpl
    {
        public AddSectionImpl(Cache cache, Operation operation) : base(cache, operation)
        {
        }

        public static Operation Create(DataCache dataCache, long albumId, LocalSection newSection)
        {
            OperationChange[] changes = new OperationChange[] { OperationChange.Create<LocalSection>(newSection.UniqueID, ChangeType.Add) };
            // Here the album id and the section id are passed as single values, not as arrays.
            Operation operation = Operation.Create(dataCache, typeof(AddSectionImpl), OperationPriority.Low, changes, albumId, newSection.UniqueID, null, null, null);

            // Create parameters
            AddSectionParameters parameters = new AddSectionParameters();
            parameters.Section = newSection;
            operation.AddParameters(parameters);

            return operation;
        }

        protected override OperationResult ExecuteCore()
        {
            // Retrieve information from the operation object
            long? albumId = ServiceAlbumID;
            AddSectionParameters parameters = Operation.Parameters as AddSectionParameters;
            LocalSection newSection = parameters.Section;

            // Validate their state, these kind of errors will cause the cache to re-add the operation later
            if (!AssertParameter(albumId.HasValue))
                return ParameterError("albumId == null");
            if (!AssertParameter(newSection != null))
                return ParameterError("newSection == null");
            // NewSection is sent the album version known locally, and the service returns a new
            // album version along with the section.
            int? albumVersion = GetVersion<LocalAlbum>();
            if (!AssertParameter(albumVersion.HasValue, "Unable to get version for album {0}", Operation.AlbumID))
                return ParameterError("albumVersion == null");

            // Convert the album
            MediaService.Section serviceSection = newSection.ConvertTo(Cache.DataCache);
            if (!AssertParameter(serviceSection != null, "Could not convert section to service type"))
                return ParameterError("serviceSection == null");
            // Whatever album id came out of conversion is replaced with the service id of the
            // album this operation targets.
            serviceSection.album_id = albumId.Value;

            // Make service call
            MediaService.Section newServiceSection = null;
            int? newServiceVersion = null;
            MediaService.ReturnCode retval = MediaService.ReturnCode.Success;
            // Four attempts (i from 0 to 3); each exception goes to NetworkFailure, and only the
            // last becomes a ServiceError. Any return code ends the loop.
            for (int i = 0; i <= 3; ++i)
            {
                try
                {
                    retval = Service.NewSection(SessionCookie, UserID, albumVersion.Value, serviceSection, out newServiceSection, out newServiceVersion);
                    break;
                }
                catch (Exception e)
                {
                    NetworkFailure(e);
                    if (i == 3)
                        return ServiceError(e);
                }
            }

            if (retval == MediaService.ReturnCode.Success)
            {
                // Verify the response
                if (!AssertParameter(newServiceVersion.HasValue, "Album version from service is null"))
                    return OperationResult.SuccessError;

                // Update object, this may trigger cascade of updates
                bool updateObjectResult = UpdateServiceID<LocalSection>(newServiceSection.section_id);
                if (!updateObjectResult)
                    return OperationResult.SuccessError;

                // Update album version, if this fails the entire operation can fail since the service will return unknown album version on later operations
                UpdateVersion<LocalAlbum>(newServiceVersion.Value);
            }
            else
            {
                return GeneralError(retval);
            }

            return OperationResult.Success;
        }

        protected override FailureState OnFailure()
        {
            RequestValidate<LocalAlbum>();
            // Returns KillChildren, the same as the add album operation.
            return FailureState.KillChildren;
        }
    }
}
