/*
 * Adds a batch of local audio clips to the service and then queues their file uploads. Create
 * packages the clips into an Operation that holds one Create change per clip and keeps the clips
 * as parameters. ExecuteCore later converts each clip to the service type and sends the whole
 * batch in one NewAudioClips call. On success it stores the returned audio version on the local
 * root, enqueues one upload operation per clip, and maps local unique IDs to service IDs.
 * OnFailure asks for local audio clips to be revalidated.
 */
using System;

using Meldatec.ObjectModel;
using Meldatec.Backend;
using Meldatec.MediaService;

namespace Meldatec.Operations
{
    /// <summary>
    /// Implementation of the AddAudioClips operation.
    /// </summary>
    [OperationOpcode(OperationOpcode.AddAudioClips)]
    public class AddAudioClipsImpl : OperationImpl
    {
        #region Constructor / Destructor
        
        /// <summary>
        /// Constructor.
        /// </summary>
        public AddAudioClipsImpl(Cache cache, Operation operation)
            : base(cache, operation)
        {

        }
               
        #endregion

        #region Static Methods

        /// <summary>
        /// Create an operation object that encapsulations the add audio clips operation for
        /// upload to service.
        /// </summary>
        public static Operation Create(DataCache dataCache, LocalAudioClip[] newClips)
        {
            // Both arrays share the index order of newClips, so entry i in each refers to the same
            // clip.
            OperationChange[] changes = new OperationChange[newClips.Length];
            long[] newClipIDs = new long[newClips.Length];
            for (int i = 0; i < newClips.Length; i++)
            {
                changes[i] = OperationChange.Create<LocalAudioClip>(newClips[i].UniqueID, ChangeType.Create);
                newClipIDs[i] = newClips[i].UniqueID;
            }

            Operation operation = Operation.Create(dataCache, typeof(AddAudioClipsImpl), OperationPriority.AddAudioClips,
                changes, null, null, null, null, newClipIDs);

            // The clips travel with the operation as parameters, and ExecuteCore reads them back
            // from Operation.Parameters.
            AddAudioClipsParameters parameters = new AddAudioClipsParameters();
            parameters.Clips = newClips;
            operation.AddParameters(parameters);

            return operation;
        }
        
        #endregion

        #region OperationImpl method implementations

        protected override OperationResult ExecuteCore()
        {            
            AddAudioClipsParameters parameters = Operation.Parameters as AddAudioClipsParameters;
            LocalAudioClip[] newClips = parameters.Clips;

            if (!this.AssertParameter(newClips != null))
                return this.ParameterError("newClips == null");

            LocalRoot root = this.Cache.GetLocalRoot();
            if (!this.AssertParameter(root != null))
                return this.ParameterError("root == null");

            // The local audio version is sent with the request, and the version the service
            // returns replaces it after a successful call.
            int audioVersion = root.AudioVersion;

            // Get service clips
            AudioClip[] serviceClips = new AudioClip[newClips.Length];

            for (int i = 0; i < newClips.Length; i++)
            {
                AudioClip serviceClip = newClips[i].ConvertTo(this.Cache.DataCache);
                if (!this.AssertParameter(serviceClip != null, "Could not convert clip to service type"))
                    return this.ParameterError("serviceClip == null");
                
                // Each converted clip is stamped with the current user before sending, and any
                // clip that fails conversion aborts the whole batch as a parameter error.
                serviceClip.uid = UserID;
                serviceClips[i] = serviceClip;
            }
            
            // Send command up to service
            AudioClip[] addedClips = null;
            FileUploadState[] newUploadStates = null;
            System.Nullable<int> serviceAudioVersion = null;
 
            ReturnCode returnCode = ReturnCode.Failure_Exception;

            // The loop runs for i = 0 to 3, which gives four attempts. Only exceptions lead to a
            // retry: a call that returns any code, even a failure code, reaches the break and is
            // not retried.
            for (int i = 0; i <= 3; i++)
            {
                try
                {
                    returnCode = this.Service.NewAudioClips(this.SessionCookie, UserID, audioVersion, serviceClips, out addedClips, out newUploadStates, out serviceAudioVersion);                 
                }
                catch (Exception ex)
                {
                    NetworkFailure(ex);
                    // After the fourth exception the operation gives up and reports a service
                    // error; earlier exceptions go back to the top of the loop.
                    if (i == 3)
                    {
                        return this.ServiceError(ex);
                    }
                    else
                    {
                        continue;
                    }
                }
                break;
            }

            // Process result
            if (returnCode == ReturnCode.Success)
            {
                // A Success code without a version, or with an upload-state count that differs
                // from the clip count, still returns SuccessError rather than a general failure.
                if (!this.AssertParameter(serviceAudioVersion.HasValue, "Audio version from service is null"))
                    return OperationResult.SuccessError;

                if (!this.AssertParameter(newUploadStates.Length == serviceClips.Length, "newUploadStates.Length != serviceClips.Length"))
                    return OperationResult.SuccessError;

                // update audio version and add pending clips to work queue
                using (UpdateContext updateContext = new UpdateContext(root))
                {
                    // The new audio version is committed to the root before any upload operations
                    // are queued.
                    root.AudioVersion = serviceAudioVersion.Value;
                    updateContext.Commit<LocalRoot>(this.Connection);
                }

                long[] newClipIDs = new long[newClips.Length];
                long[] serviceIDs = new long[newClips.Length];

                for (int i = 0; i < newClips.Length; i++)
                {
                    LocalAudioClip newClip = newClips[i];
                    // Results are paired with local clips by position, so addedClips[i] and
                    // newUploadStates[i] are taken to describe newClips[i].
                    AudioClip serviceClip = addedClips[i];
                    FileUploadState state = newUploadStates[i];

                    newClipIDs[i] = newClip.UniqueID;
                    serviceIDs[i] = serviceClip.audio_clip_id;

                    // Create new operation object for uploading asset and insert in work queue (as Pending)
                    Operation operation = AudioClipUploadImpl.Create(this.Cache.DataCache, newClip, state.upload_state_id);
                    // This overrides the priority of the upload operation built by
                    // AudioClipUploadImpl.Create so that it uses the audio upload priority.
                    operation.Priority = OperationPriority.AudioUpload;

                    bool good = this.Cache.WorkQueue.Enqueue(this.Connection, operation);
                }

                // Update service IDs for newly added ids
                bool valid = this.Cache.WorkQueue.UpdateServiceIDs<LocalAudioClip>(this.Connection,
                    newClipIDs, serviceIDs);

                // If the ID update fails, the service has already accepted the clips, so the
                // result is SuccessError instead of a general error.
                if (!valid)
                    return OperationResult.SuccessError;

            }
            else
            {
                // When the service returns any code other than Success, that code goes to
                // GeneralError.
                return this.GeneralError(returnCode);  
            }

            return OperationResult.Success;
        }

        protected override FailureState OnFailure()
        {
            this.RequestValidate<LocalAudioClip>();

            // After asking for local audio clips to be revalidated, OnFailure returns
            // KillChildren.
            return FailureState.KillChildren;
        }
        #endregion
    }    
}
