/*
 * Builds and runs a queued operation that creates an album and its sections on the media service,
 * then writes the ids the service assigns back into the local cache. Create records one Add change
 * per object, attaches the local album and sections as parameters, and returns the operation.
 * ExecuteCore later reads those parameters back and converts them to service types. It sends them
 * in one NewAlbum call with up to four attempts, then maps the returned section ids onto the local
 * sections by position. OnFailure asks for validation of the root and the album.
 */
using System;
using Meldatec.Backend;
using Meldatec.ObjectModel;

namespace Meldatec.Operations
{
    [Serializable]
    public class AddAlbumParameters : OperationParameters
    {
        /// <summary>
        /// Local album to create; ExecuteCore stops with a parameter error when it is null.
        /// </summary>
        public LocalAlbum Album;
        /// <summary>
        /// Sections are sent inside the album in this order, and the returned section ids are
        /// matched back to them by the same index.
        /// </summary>
        public LocalSection[] Sections;
    }

    [OperationOpcode(OperationOpcode.ADD_SECTION)]
    public class AddAlbumImpl : OperationImpl
    {
        public AddAlbumImpl(Cache cache, Operation operation) : base(cache, operation)
        {
        }

        public static Operation Create(DataCache dataCache, LocalAlbum newAlbum, LocalSection[] newSections)
        {
            // Slot 0 holds the album change and slot 1+i the change for section i, so an album
            // with two sections gives an array of three.
            OperationChange[] changes = new OperationChange[1 + newSections.Length];
            changes[0] = OperationChange.Create<LocalAlbum>(newAlbum.UniqueID, ChangeType.Add);
            long[] sectionIds = new long[newSections.Length];
            for (int i = 0; i < newSections.Length; ++i)
            {
                changes[1 + i] = OperationChange.Create<LocalSection>(newSections[i].UniqueID, ChangeType.Add);
                sectionIds[i] = newSections[i].UniqueID;
            }

            // The new album's id and every section id are passed along with the changes;
            // ExecuteCore later reads Operation.AlbumID back to reload the album.
            Operation operation = Operation.Create(dataCache, typeof(AddAlbumImpl), OperationPriority.Low, changes, new long[] { newAlbum.UniqueID }, sectionIds, null, null, null);

            // Create parameters
            AddAlbumParameters parameters = new AddAlbumParameters();
            parameters.Album = newAlbum;
            parameters.Sections = newSections;
            // ExecuteCore takes the album and sections from Operation.Parameters, so they must be
            // attached here before the operation is returned.
            operation.AddParameters(parameters);

            return operation;
        }

        protected override OperationResult ExecuteCore()
        {
            // Retrieve information from the operation object
            AddAlbumParameters parameters = Operation.Parameters as AddAlbumParameters;
            LocalAlbum newAlbum = parameters.Album;
            LocalSection[] newSections = parameters.Sections;

            // Validate their state, these kind of errors will cause the cache to re-add the operation later
            if (!AssertParameter(newAlbum != null))
                return ParameterError("newAlbum == null");
            if (!AssertParameter(newSections != null))
                return ParameterError("newSections == null");

            // Convert the album and sections
            MediaService.Album serviceAlbum = newAlbum.ConvertTo(Cache.DataCache);
            if (!AssertParameter(serviceAlbum != null, "Could not convert album to service type"))
                return ParameterError("serviceAlbum == null");
            MediaService.Section[] serviceSections = new MediaService.Section[newSections.Length];
            for (int i = 0; i < newSections.Length; ++i)
            {
                MediaService.Section serviceSection = newSections[i].ConvertTo(Cache.DataCache);
                if (!AssertParameter(serviceSection != null, "Could not convert section to service type"))
                    return ParameterError("serviceSection == null");
                serviceSections[i] = serviceSection;
            }
            // The sections travel inside the album, so the single NewAlbum call creates all of
            // them at once.
            serviceAlbum.sections = serviceSections;

            // Make service call
            MediaService.Album newServiceAlbum = null;
            MediaService.ReturnCode retval = MediaService.ReturnCode.Success;
            // i runs from 0 to 3, so the call gets four attempts; each exception is reported
            // through NetworkFailure and only the fourth becomes a ServiceError. Any return code,
            // success or not, ends the loop at once.
            for (int i = 0; i <= 3; ++i)
            {
                try
                {
                    retval = Service.NewAlbum(SessionCookie, UserID, serviceAlbum, false, out newServiceAlbum);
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
                if (!AssertParameter(newServiceAlbum != null, "Created album from service is null"))
                    return OperationResult.SuccessError;
                // This count check keeps the index-based section mapping below from reading past
                // either array.
                if (!AssertParameter(newServiceAlbum.sections.Length == newSections.Length, "Created album from service has a different number of sections"))
                    return OperationResult.SuccessError;

                // Update album's service id and version, if this fails the entire operation can fail since that's the only success criteria
                bool updateObjectResult = UpdateServiceID<LocalAlbum>(newServiceAlbum.album_id);
                if (!updateObjectResult)
                    return OperationResult.SuccessError;
                UpdateVersion<LocalAlbum>(newServiceAlbum.version);

                // Update system password
                LocalAlbum newAlbum2 = Cache.DataCache.GetObject<LocalAlbum>(Connection, Operation.AlbumID.Value, 1);
                if (newAlbum2 != null)
                {
                    ObjectChange[] albumChanges;
                    // Edits made inside the UpdateContext are collected as changes, so
                    // UpdateObject is told exactly which fields moved; here that is only
                    // SystemPassword.
                    using (UpdateContext context = new UpdateContext(newAlbum2))
                    {
                        newAlbum2.SystemPassword = newServiceAlbum.system_password;
                        albumChanges = context.Changes.ToArray();
                    }
                    Cache.DataCache.UpdateObject<LocalAlbum>(Connection, newAlbum2, albumChanges);
                }

                // Update sections
                long[] objectIds = new long[newSections.Length];
                long[] serviceIds = new long[newSections.Length];
                // Local section i is paired with returned section i. For example, local ids [10,
                // 11] and returned ids [500, 501] map 10 to 500 and 11 to 501, so the service must
                // keep the order it was sent.
                for (int i = 0; i < newServiceAlbum.sections.Length; ++i)
                {
                    objectIds[i] = newSections[i].UniqueID;
                    serviceIds[i] = newServiceAlbum.sections[i].section_id;
                }
                // A failed bulk update returns SuccessError: the album exists on the service, but
                // the local sections lack their service ids.
                bool updateResult = Cache.WorkQueue.UpdateServiceIDs<LocalSection>(Connection, objectIds, serviceIds);
                if (!updateResult)
                    return OperationResult.SuccessError;
            }
            else
            {
                // A non-success return code from the service becomes the operation's error result
                // through GeneralError.
                return GeneralError(retval);
            }

            return OperationResult.Success;
        }

        protected override FailureState OnFailure()
        {
            // User album is not guaranteed to be created since this call might have failed above, so validate the root album instead to re-add user album, if wrong consistency will handle later
            RequestValidate<LocalRoot>();
            RequestValidate<LocalAlbum>();
            // The add album and add section operations return KillChildren here, while the add
            // images operation returns Recoverable.
            return FailureState.KillChildren;
        }
    }
}
