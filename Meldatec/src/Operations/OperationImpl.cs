/*
 * Provides the base class for queued operations: Execute opens a data connection from the thread
 * context and starts a transaction. It resolves the operation's local album, section, image and
 * audio clip IDs to service IDs, runs the subclass's ExecuteCore, and commits only when the result
 * is Success. Subclasses report failures through helpers that log to the work queue, call the
 * overridable OnFailure hook and return the matching OperationResult. Connection, Command and the
 * resolved ID arrays are set inside Execute, so the version, service-ID and rendition helpers that
 * use Connection must run from within ExecuteCore. Validate requests collect in a list that is
 * created on first use, and a serializable parameter class for adding images sits alongside.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using MeldatecUtilities;
using System.Windows;

namespace Meldatec.Operations
{
    /// <summary>
    /// Subclasses supply ExecuteCore and may override OnFailure, OnComplete and
    /// ShowCustomFailureDialog; callers construct an instance and then call Execute once to run it
    /// inside a transaction.
    /// </summary>
    public abstract class OperationImpl
    {
        //
        // instance fields
        //

        /// <summary>
        /// The <see cref="Cache"/> associated with this instance
        /// </summary>
        public readonly Cache Cache;

        /// <summary>
        /// The <see cref="Meldatec.ObjectModel.Operation"/> associated with this instance
        /// </summary>
        public readonly Meldatec.ObjectModel.Operation Operation;

        /// <summary>
        /// The <see cref="Meldatec.MediaService.MediaService"/> connection associated with this instance (can be null if none is required)
        /// </summary>
        public readonly Meldatec.MediaService.MediaService Service;

        /// <summary>
        /// The session cookie in use during execution of this instance
        /// </summary>
        public readonly String SessionCookie; 

        /// <summary>
        /// The user id associated with the cached account during execution ofthis instance
        /// </summary>
        public readonly Int64 UserID;

        /// <summary>
        /// Valid only for the extent of the Execute() call - the data connection in use during execution
        /// </summary>
        public Meldatec.Backend.DataConnection Connection;

        /// <summary>
        /// Valid only for the extent of the Execute() call - the idbcommand associated with Connection
        /// </summary>
        public IDbCommand Command;

        /// <summary>
        /// Valid only for the extent of the Execute() call - a list of service ids for album ids in the operation, in order
        /// </summary>
        public Int64?[] ServiceAlbumIDs;

        /// <summary>
        /// Valid only for the extent of the Execute() call - a list of service ids for section ids in the operation, in order
        /// </summary>
        public Int64?[] ServiceSectionIDs;

        /// <summary>
        /// Valid only for the extent of the Execute() call - a list of service ids for image ids in the operation, in order
        /// </summary>
        public Int64?[] ServiceImageIDs;

        /// <summary>
        /// Valid only for the extent of the Execute() call - a list of service ids for audio clips in the operation, in order
        /// </summary>
        public Int64?[] ServiceAudioClipIDs;


        /// <summary>
        /// A list of validate requests that will be submitted on success
        /// </summary>
        public List<ValidateRequest> ValidateRequests;

        /// <summary>
        /// Implementation of core execution logic. Called within the context of an open DataConnection and under a transaction.
        /// </summary>
        /// <returns>The result of the execution</returns>
        protected abstract OperationResult ExecuteCore();


        /// <summary>
        /// Returns null when the array is null or has no elements, otherwise its first element,
        /// which may itself be null.
        /// </summary>
        private T? FirstValue<T>(T?[] list)
            where T:struct
        {
            if(list==null || list.Length==0) return null;
            else return list[0];
        }

        /// <summary>
        /// First service album ID resolved by Execute; it only reflects the current operation while
        /// Execute is running or after it has set ServiceAlbumIDs.
        /// </summary>
        public Int64? ServiceAlbumID
        {
            get
            {
                return ArrayUtils.FirstValue<Int64>(this.ServiceAlbumIDs);
            }
        }

        /// <summary>
        /// First entry of ServiceSectionIDs as returned by ArrayUtils.FirstValue, read from the
        /// array that Execute fills before ExecuteCore runs.
        /// </summary>
        public Int64? ServiceSectionID
        {
            get
            {
                return ArrayUtils.FirstValue<Int64>(this.ServiceSectionIDs);
            }
        }


        /// <summary>
        /// First entry of ServiceImageIDs as returned by ArrayUtils.FirstValue; subclasses handling
        /// a single image can read it instead of indexing the array.
        /// </summary>
        public Int64? ServiceImageID
        {
            get
            {
                return ArrayUtils.FirstValue<Int64>(this.ServiceImageIDs);
            }
        }

        /// <summary>
        /// First entry of ServiceAudioClipIDs as returned by ArrayUtils.FirstValue, filled by
        /// Execute before ExecuteCore.
        /// </summary>
        public Int64? ServiceAudioClipID
        {
            get
            {
                return ArrayUtils.FirstValue<Int64>(this.ServiceAudioClipIDs);
            }
        }

        //
        // methods and logic
        //

        public OperationImpl(Cache cache, Meldatec.ObjectModel.Operation operation)
        {
            // Cache must be non-null, because the lines below read its service, session cookie and
            // user ID.
            this.Cache = cache;
            // The operation record is kept so that Execute and the primary-key helpers can read
            // its ID arrays later.
            this.Operation = operation;

            // do not initialize service on opertions that do not require it
            if (this.GetType().IsDefined(typeof(Meldatec.Backend.NoServiceRequiredAttribute), true) == false)
                this.Service = this.Cache.GetService(false);

            // grab the current session cookie
            this.SessionCookie = this.Cache.SessionCookie;
            // Session cookie and user ID are copied when the instance is built, so a later change
            // on the cache does not alter them during Execute. Service stays null when the
            // concrete type, or any of its base types, carries NoServiceRequiredAttribute, because
            // IsDefined is called with inherit set to true.
            this.UserID = this.Cache.UserID;
        }


        /// <summary>
        /// Runs the operation in one transaction and returns the ExecuteCore result. Success
        /// commits the transaction. ParameterError runs the failure hook and then rolls back. Every
        /// other result rolls back. An exception rolls back and is rethrown to the caller.
        /// </summary>
        public OperationResult Execute()
        {
            // Starting from Success only gives the local a value; it is always replaced by
            // ExecuteCore's result before it is returned.
            OperationResult result = OperationResult.Success;

            // The connection is disposed when the block ends, so Connection and Command point to a
            // disposed object after Execute returns.
            using (Meldatec.Backend.DataConnection connection = Meldatec.Backend.DataConnection.FromThreadContext(this.Cache.DataCache))
            {
                // Stored on the instance before ExecuteCore runs so that GetVersion,
                // UpdateVersion, UpdateServiceID and UpdateImageInfo can reach the same connection
                // without passing it around.
                this.Connection = connection;
                this.Command = connection.Command;

                // Everything ExecuteCore writes through Connection takes part in this transaction,
                // so local database changes become visible only when it is committed.
                using (IDbTransaction transaction = connection.BeginTransaction())
                {
                    // The ID lookups sit inside the try, so a failure while resolving IDs also
                    // rolls back and rethrows.
                    try
                    {
                        // pre-create list of server ids for all album pertinent to this execution
                        this.ServiceAlbumIDs = this.Cache.WorkQueue.GetServiceIDs<Meldatec.ObjectModel.LocalAlbum>(connection, this.Operation.AlbumIDs);

                        // pre-create list of server ids for all sections pertinent to this execution
                        this.ServiceSectionIDs = this.Cache.WorkQueue.GetServiceIDs<Meldatec.ObjectModel.LocalSection>(connection, this.Operation.SectionIDs);

                        // pre-create list of server ids for all images pertinent to this execution
                        this.ServiceImageIDs = this.Cache.WorkQueue.GetServiceIDs<Meldatec.ObjectModel.LocalImage>(connection, this.Operation.ImageIDs);

                        // pre-create list of server ids for all audio clips pertinent to this execution
                        this.ServiceAudioClipIDs = this.Cache.WorkQueue.GetServiceIDs<Meldatec.ObjectModel.LocalAudioClip>(connection, this.Operation.AudioClipIDs);

                        // perform the core execution
                        result = this.ExecuteCore();

                        // handle post processing
                        switch (result)
                        {
                            // Only a plain Success result commits; SuccessError and all other
                            // results fall through to rollback.
                            case OperationResult.Success:
                                transaction.Commit();
                                break;
                            // Besides ParameterError, this branch runs OnFailure through
                            // HandleError before rolling back; the ParameterError helper already
                            // calls it once on its own.
                            case OperationResult.ParameterError:
                                // since we cannot undo whatever service work was performed, we have to execute the error case
                                HandleError();
                                transaction.Rollback();

                                break;
                            // Covers SuccessError, NetworkFailure, ServiceFailure, GeneralFailure,
                            // TransientFailure and any other value; local changes are discarded
                            // and the failure hook is not called here.
                            default:
                                transaction.Rollback();
                                break;
                        }
                    }
                    catch
                    {
                        // Rollback happens before the rethrow so the transaction is undone while
                        // the using blocks are still open.
                        transaction.Rollback();
                        // always rethrow after an unknown exception, as we can't be sure of what happened
                        throw;
                    }
                }
            }

            // The caller gets the raw ExecuteCore result and can decide to call OnComplete with
            // it.
            return result;
        }

        /// <summary>
        /// Hook that receives a finished result; the base version ignores it.
        /// </summary>
        public virtual void OnComplete(OperationResult result)
        {
            // do nothing by default
        }
    

        //
        // Error Handling bits
        //

        protected bool AssertNoNull<T>(T?[] array)
            where T : struct
        {
            // Passing a null message makes AssertParameter log an empty string when a null entry
            // is found.
            return this.AssertNoNull<T>(array, null); 
        }

        /// <summary>
        /// Stops at the first null entry, logs it once through AssertParameter and returns false.
        /// An empty array returns true, and the array itself must not be null because foreach reads
        /// it.
        /// </summary>
        protected bool AssertNoNull<T>(T?[] array, string message, params object[] args)
            where T : struct
        {
            // For example, an array of { 5, null, 7 } logs once at the second entry and returns
            // false without looking at the 7.
            foreach (T? t in array)
            {
                if (!t.HasValue)
                {
                    // t.HasValue is always false at this point, so AssertParameter always logs.
                    this.AssertParameter(t.HasValue, message, args);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same as the overload below, but with no message, so a failed check logs an empty text.
        /// </summary>
        protected bool AssertParameter(bool expression)
        {
            return this.AssertParameter(expression, null);
        }

        /// <summary>
        /// Returns the expression unchanged, so callers can write if (!AssertParameter(...)) return
        /// ParameterError(...). It logs only when the expression is false, and the message is
        /// formatted with args only in that case.
        /// </summary>
        protected bool AssertParameter(bool expression, string message, params object[] args)
        {
            if (!expression)
            {
                this.Cache.WorkQueue.WorkQueueLog(this.GetType().Name + "/AssertParameter", message == null ? String.Empty : String.Format(message, args)); 
            }

            return expression;
        }

        /// <summary>
        /// Only logs the exception text, or an empty text for null; it returns no result, does not
        /// call OnFailure, and leaves the outcome to the caller.
        /// </summary>
        protected void NetworkFailure(Exception ex)
        {
            // log
            this.Cache.WorkQueue.WorkQueueLog(this.GetType().Name + "/NetworkFailure", "network exception " + (ex != null ? ex.ToString() : String.Empty));

            // do nothing else
        }



        /// <summary>
        /// Logs and runs the failure hook, but returns SuccessError, which Execute does not commit.
        /// </summary>
        protected OperationResult SuccessError(String message, params object[] args)
        {
            this.Cache.WorkQueue.WorkQueueLog(this.GetType().Name + "/SuccessError", "SuccessError during execution - " + String.Format(message, args));
            this.HandleError();
            return OperationResult.SuccessError;
        }

        /// <summary>
        /// Maps any service exception, or a null one, to NetworkFailure after logging. Unlike the
        /// other error helpers, it does not call HandleError, so OnFailure is not run for this
        /// result.
        /// </summary>
        protected OperationResult ServiceError(Exception ex)
        {
            if (ex != null)
            {
                this.Cache.WorkQueue.WorkQueueLog(this.GetType().Name + "/ServiceError", "network exception " + ex.ToString());
            }
            else
            {
                this.Cache.WorkQueue.WorkQueueLog(this.GetType().Name + "/ServiceError", "network error");
            }

            
            return OperationResult.NetworkFailure;
        }

        /// <summary>
        /// Formatted-message variant: logs, runs the failure hook and returns ServiceFailure.
        /// </summary>
        protected OperationResult GeneralError(String message, params object[] args)
        {
            this.Cache.WorkQueue.WorkQueueLog(this.GetType().Name + "/GeneralError", "GeneralError during execution - " + String.Format(message, args));
            this.HandleError();
            return OperationResult.ServiceFailure;
        }

        /// <summary>
        /// Logs the return code that the media service sent back, runs the failure hook and returns
        /// ServiceFailure.
        /// </summary>
        protected OperationResult GeneralError(Meldatec.MediaService.ReturnCode returnCode)
        {
            this.Cache.WorkQueue.WorkQueueLog(this.GetType().Name + "/GeneralError", "GeneralError during execution - service returned " + returnCode);
            this.HandleError();
            return OperationResult.ServiceFailure;
        }

        /// <summary>
        /// Exception variant: it returns GeneralFailure rather than ServiceFailure, and it calls
        /// ex.ToString, so ex must not be null.
        /// </summary>
        protected OperationResult GeneralError(Exception ex)
        {
            this.Cache.WorkQueue.WorkQueueLog(this.GetType().Name + "/GeneralError", "exception during execution - " + ex.ToString());
            this.HandleError();
            return OperationResult.GeneralFailure;
        }

        /// <summary>
        /// Returns ParameterError, which makes Execute call HandleError a second time before it
        /// rolls back.
        /// </summary>
        protected OperationResult ParameterError(String message, params object[] args)
        {
            this.Cache.WorkQueue.WorkQueueLog(this.GetType().Name + "/ParameterError", "parameter error - " + String.Format(message, args));
            this.HandleError();
            return OperationResult.ParameterError;
        }

        /// <summary>
        /// Logs, runs the failure hook and returns TransientFailure, which Execute rolls back like
        /// any other non-Success result.
        /// </summary>
        protected OperationResult TransientError(String message, params object[] args)
        {
            this.Cache.WorkQueue.WorkQueueLog(this.GetType().Name + "/TransientError", "transient error - " + String.Format(message, args));
            this.HandleError();
            return OperationResult.TransientFailure;
        }

        /// <summary>
        /// Value returned by OnFailure to HandleError.
        /// </summary>
        protected enum FailureState
        {
            Recoverable,
            KillChildren
        }

        /// <summary>
        /// Calls OnFailure and switches on its value; neither case takes a further step here, so
        /// any effect comes from the override itself.
        /// </summary>
        private void HandleError()
        {
            FailureState result = this.OnFailure();
            switch (result)
            {
                case FailureState.Recoverable:
                    break;
                case FailureState.KillChildren:
                    break;
            }
        }

        /// <summary>
        /// Default failure hook: it does nothing and reports Recoverable.
        /// </summary>
        protected virtual OperationImpl.FailureState OnFailure()
        {
            return OperationImpl.FailureState.Recoverable;
        }

        /// <summary>
        /// Returns whether a custom dialog was shown; the base version shows none and returns
        /// false.
        /// </summary>
        public virtual bool ShowCustomFailureDialog(Window ownerWindow)
        {
            return false;
        }

        /// <summary>
        /// LocalRoot, LocalAudioClip, ServiceGroup and ServiceStyle each add one request for the
        /// whole type, without an ID. Any other T adds one request per ID in the operation's
        /// matching ID array. Types that GetPrimaryKeys does not know add nothing.
        /// </summary>
        protected void RequestValidate<T>() where T : Meldatec.ObjectModel.BaseObject
        {
            if (typeof(T) == typeof(Meldatec.ObjectModel.LocalRoot))
            {
                if (this.ValidateRequests == null)
                    this.ValidateRequests = new List<ValidateRequest>();

                // The list is created on first use in each branch, so ValidateRequests stays null
                // for operations that never request validation.
                this.Cache.WorkQueue.WorkQueueLog("RequestValidate", "OperationImpl::RequestValidate: request for validate on entire local root");
                this.ValidateRequests.Add(new ValidateRequest(typeof(Meldatec.ObjectModel.LocalRoot)));
            }
            else if(typeof(T)==typeof(Meldatec.ObjectModel.LocalAudioClip))
            {
                if (this.ValidateRequests == null)
                    this.ValidateRequests = new List<ValidateRequest>();

                this.Cache.WorkQueue.WorkQueueLog("RequestValidate", "OperationImpl::RequestValidate: request for validate on audio clip list");
                // Audio clips are always validated as a whole list here, even when the operation
                // carries audio clip IDs; the ID overload can target single clips.
                this.ValidateRequests.Add(new ValidateRequest(typeof(Meldatec.ObjectModel.LocalAudioClip)));
            }
            else if (typeof(T) == typeof(Meldatec.ObjectModel.ServiceGroup))
            {
                if (this.ValidateRequests == null)
                    this.ValidateRequests = new List<ValidateRequest>();

                this.Cache.WorkQueue.WorkQueueLog("RequestValidate", "OperationImpl::RequestValidate: request for validate on group list");
                this.ValidateRequests.Add(new ValidateRequest(typeof(Meldatec.ObjectModel.ServiceGroup)));
            }
            else if (typeof(T) == typeof(Meldatec.ObjectModel.ServiceStyle))
            {
                if (this.ValidateRequests == null)
                    this.ValidateRequests = new List<ValidateRequest>();

                this.Cache.WorkQueue.WorkQueueLog("RequestValidate", "OperationImpl::RequestValidate: request for validate on style list");
                this.ValidateRequests.Add(new ValidateRequest(typeof(Meldatec.ObjectModel.ServiceStyle)));
            }
            else
            {
                //see if our current operation has a specific id to validate.
                long[] validationIds = GetPrimaryKeys<T>();
                // A null array means T is not one of the keyed types, so no request is added.
                if (validationIds != null)
                {
                    this.RequestValidate<T>(validationIds);
                }
            }
        }
        
        /// <summary>
        /// Adds one request per ID, in the given order. Duplicate IDs are not merged, and an empty
        /// array creates the list but adds nothing.
        /// </summary>
        protected void RequestValidate<T>(params long[] uniqueIds) where T : Meldatec.ObjectModel.BaseObject
        {
            if (this.ValidateRequests == null)
                this.ValidateRequests = new List<ValidateRequest>();
            
            foreach (long id in uniqueIds)
            {
                // The type name and ID are passed as separate log arguments rather than formatted
                // into the message first.
                this.Cache.WorkQueue.WorkQueueLog("RequestValidate", "OperationImpl::RequestValidate: request for validate on {0} {1}",typeof(T).Name,id);
                this.ValidateRequests.Add(new ValidateRequest(typeof(T), id));
            }
        }
        
        /// <summary>
        /// Maps T to the operation's matching ID array and returns that array's first value through
        /// ArrayUtils.FirstValue. Any T other than album, section, image, rendition or audio clip
        /// gives null.
        /// </summary>
        protected long? GetPrimaryKey<T>()
        {
            if (typeof(T) == typeof(Meldatec.ObjectModel.LocalAlbum))
            {
                return ArrayUtils.FirstValue<Int64>(this.Operation.AlbumIDs);
            }

            if (typeof(T) == typeof(Meldatec.ObjectModel.LocalSection))
            {
                return ArrayUtils.FirstValue<Int64>(this.Operation.SectionIDs);
            }

            if (typeof(T) == typeof(Meldatec.ObjectModel.LocalImage))
            {
                return ArrayUtils.FirstValue<Int64>(this.Operation.ImageIDs);
            }

            if (typeof(T) == typeof(Meldatec.ObjectModel.LocalImageRendition))
            {
                return ArrayUtils.FirstValue<Int64>(this.Operation.RenditionIDs);
            }

            if (typeof(T) == typeof(Meldatec.ObjectModel.LocalAudioClip))
            {
                return ArrayUtils.FirstValue<Int64>(this.Operation.AudioClipIDs);
            }

            return null;
        }

        /// <summary>
        /// Returns the operation's own ID array for T, not a copy, so changes made to it change the
        /// operation; unknown types give null.
        /// </summary>
        protected long[] GetPrimaryKeys<T>()
        {
            if (typeof(T) == typeof(Meldatec.ObjectModel.LocalAlbum))
            {
                return this.Operation.AlbumIDs;
            }

            if (typeof(T) == typeof(Meldatec.ObjectModel.LocalSection))
            {
                return this.Operation.SectionIDs;
            }

            if (typeof(T) == typeof(Meldatec.ObjectModel.LocalImage))
            {
                return this.Operation.ImageIDs;
            }

            if (typeof(T) == typeof(Meldatec.ObjectModel.LocalImageRendition))
            {
                return this.Operation.RenditionIDs;
            }

            if (typeof(T) == typeof(Meldatec.ObjectModel.LocalAudioClip))
            {
                return this.Operation.AudioClipIDs;
            }

            return null;
        }

        /// <summary>
        /// If T carries PrimaryKeyAttribute, the version of the single object named by the
        /// operation's first key for T is read; with no key, the result is null. Without the
        /// attribute, a single version for the whole type is read. Both paths use Connection, so
        /// this is only usable during Execute.
        /// </summary>
        protected int? GetVersion<T>() where T : Meldatec.ObjectModel.BaseObject
        {
            Meldatec.Backend.PrimaryKeyAttribute primary = Meldatec.Backend.DataCache.GetAttribute<Meldatec.Backend.PrimaryKeyAttribute>(typeof(T));
            long? pk = null;

            if (primary != null)
            {
                pk = this.GetPrimaryKey<T>();
                if (!pk.HasValue)
                    return null;
                // GetVersions takes a batch of keys; one key is passed, and the first element of
                // the result is its version.
                return this.Cache.WorkQueue.GetVersions<T>(this.Connection, new long[] { pk.Value })[0];
            }
            else
                return this.Cache.WorkQueue.GetVersion<T>(this.Connection);
        }

        /// <summary>
        /// Mirrors GetVersion: per-object when T has a primary key, per-type otherwise. It returns
        /// false without writing when T has a primary key but the operation has no ID for it.
        /// </summary>
        protected bool UpdateVersion<T>(int newVersion) where T : Meldatec.ObjectModel.BaseObject
        {
            Meldatec.Backend.PrimaryKeyAttribute primary = Meldatec.Backend.DataCache.GetAttribute<Meldatec.Backend.PrimaryKeyAttribute>(typeof(T));
            long? pk = null;

            if (primary != null)
            {
                pk = this.GetPrimaryKey<T>();
                if (!pk.HasValue)
                    return false;
                // One key is paired with one version, both wrapped as single-element arrays so the
                // batch call can be used.
                return this.Cache.WorkQueue.UpdateVersions<T>(this.Connection, new long[] { pk.Value }, new int[] { newVersion });
            }
            else
                return this.Cache.WorkQueue.UpdateVersion<T>(this.Connection, newVersion);
        }

        /// <summary>
        /// Updates the service ID of the object named by the operation's first key for T, and
        /// returns false when there is no such key.
        /// </summary>
        protected bool UpdateServiceID<T>(long newServiceId) where T : Meldatec.ObjectModel.LocalObject
        {
            long? pk = this.GetPrimaryKey<T>();
            if (!pk.HasValue)
                return false;
            return this.Cache.WorkQueue.UpdateServiceIDs<T>(this.Connection, new long[] { pk.Value }, new long[] { newServiceId });
        }

        /// <summary>
        /// Same update, but for a caller-given local ID instead of the operation's key.
        /// </summary>
        protected bool UpdateServiceID<T>(long uniqueId, long newServiceId) where T : Meldatec.ObjectModel.LocalObject
        {
            return this.Cache.WorkQueue.UpdateServiceIDs<T>(this.Connection, new long[] { uniqueId }, new long[] { newServiceId });
        }

        /// <summary>
        /// Calls the full overload with assumeFullPending set to false, so the full-size queue
        /// decides whether full-size rows are kept.
        /// </summary>
        protected bool UpdateImageInfo(Meldatec.ObjectModel.LocalImage image, Meldatec.MediaService.ImageInfo imageInfo, bool light)
        {
            return this.UpdateImageInfo(image, imageInfo, light, false);
        }

        /// <summary>
        /// Merges the service's rendition list into the local image by matching type and quality.
        /// Matched local rows are updated, unmatched incoming renditions are inserted, and
        /// unmatched local rows may be deleted. It always returns true and invalidates the image at
        /// the end.
        /// </summary>
        protected bool UpdateImageInfo(Meldatec.ObjectModel.LocalImage image, Meldatec.MediaService.ImageInfo imageInfo, bool light, bool assumeFullPending)
        {
            // These two lists stay in step: the local ID at each index pairs with the service ID
            // at the same index, and they are written in one batch at the end.
            List<long> renditionLocalIds = new List<long>(); 
            List<long> renditionServiceIds = new List<long>(); 

            // assumption - we can key both renditions and the incoming array by type and quality
            List<Meldatec.MediaService.ImageRendition> incomingRenditions = new List<Meldatec.MediaService.ImageRendition>(imageInfo.renditions);
            // Local non-import renditions with no incoming match go here; they are the only
            // candidates for deletion.
            List<Meldatec.ObjectModel.LocalImageRendition> missing = new List<Meldatec.ObjectModel.LocalImageRendition>();

            // Import renditions are skipped, so they are never updated, never deleted and never
            // counted as matched.
            foreach (Meldatec.ObjectModel.LocalImageRendition r in image.Renditions)
            {
                if (!r.IsImport)
                {
                    // Ends up holding the last incoming rendition that matched, because the inner
                    // loop does not stop at the first match.
                    Meldatec.MediaService.ImageRendition maybe = null;
                    foreach (Meldatec.MediaService.ImageRendition test in incomingRenditions)
                    {
                        if (r.RenditionType == test.rendition_type && r.Quality == test.quality)
                        {
                            maybe = test;
                            // Only a changed or missing service ID is queued for the batch update;
                            // the row fields below are written either way.
                            if (r.ServiceID == null || r.ServiceID.Value != test.rendition_id)
                            {
                                renditionLocalIds.Add(r.UniqueID);
                                renditionServiceIds.Add(test.rendition_id);
                            }

                            // Each matching rendition is committed through its own update context
                            // on the shared connection.
                            using (Meldatec.Backend.UpdateContext context = new Meldatec.Backend.UpdateContext(r))
                            {
                                r.FileSize = test.filesize;
                                r.Width = test.width;
                                r.Height = test.height;
                                r.MediaType = test.media_type;
                                r.ServiceID = test.rendition_id;
                                context.Commit<Meldatec.ObjectModel.LocalImageRendition>(this.Connection);
                            }
                        }
                    }

                    if (maybe != null)
                    {
                        // The matched incoming entry is removed, so what stays in
                        // incomingRenditions after this loop is what had no local row.
                        incomingRenditions.Remove(maybe); 
                    }
                    else
                    {
                        missing.Add(r);
                    }
                }
            }

            // at this stage, there might be records that need to be inserted
            foreach (Meldatec.MediaService.ImageRendition r in incomingRenditions)
            {
                // When match is set, the incoming rendition is not inserted.
                bool match = false; 
                
                // in the case where r is full size, see if a fullscreen preview is on the incoming list
                if (r.rendition_type == Meldatec.MediaService.ImageRenditionType.FullSize)
                {
                    // A full-size rendition is not inserted when the leftover incoming list also
                    // holds a screen preview. For example, leftovers of FullSize and ScreenPreview
                    // insert only the preview.
                    foreach (Meldatec.MediaService.ImageRendition x in incomingRenditions)
                    {
                        if (x.rendition_type == Meldatec.MediaService.ImageRenditionType.ScreenPreview)
                        {
                            match = true;
                            break; 
                        }
                    }
                }

                // A thumbnail is inserted only when the image holds no kept thumbnail row already.
                if (r.rendition_type == Meldatec.MediaService.ImageRenditionType.ThumbNail)
                {
                    foreach (Meldatec.ObjectModel.LocalImageRendition x in image.Renditions)
                    {
                        // Rows in missing do not count, while rows inserted earlier in this loop
                        // do; so of two leftover incoming thumbnails, only the first is inserted.
                        if (x.RenditionType == Meldatec.MediaService.ImageRenditionType.ThumbNail && !missing.Contains(x))
                        {
                            match = true;
                            break; 
                        }
                    }
                }

                if (!match)
                {
                    Meldatec.ObjectModel.LocalImageRendition newRendition = this.Cache.DataCache.ConvertFrom<Meldatec.ObjectModel.LocalImageRendition, Meldatec.MediaService.ImageRendition>(r);
                    // A new local ID comes from the cache, and the row is linked to this image
                    // before it is stored.
                    newRendition.UniqueID = this.Cache.AllocateID();
                    newRendition.ImageID = image.UniqueID;
                    image.Renditions.Add(newRendition);

                    bool success = this.Cache.DataCache.AddObject<Meldatec.ObjectModel.LocalImageRendition>(this.Connection, newRendition);
                    // The row is added to the image first and taken back out if the database
                    // insert fails, so the in-memory list keeps only stored rows.
                    if (!success)
                    {
                        image.Renditions.Remove(newRendition);
                        continue;
                    }
                }
            }

            // at this stage, local records that did not match can be culled if there is no work in the work queue and
            // the full-size file can be removed if it is present
            if (missing.Count > 0)
            {
                // When the full-size file is still queued, or the caller says to assume so,
                // digital-master and full-size rows are kept even though the service no longer
                // lists them.
                bool hasFullPending = assumeFullPending || this.Cache.FullSizeQueue.IsPending(image.UniqueID);

                foreach (Meldatec.ObjectModel.LocalImageRendition r in missing)
                {
                    if (hasFullPending && (r.RenditionType == Meldatec.MediaService.ImageRenditionType.DigitalMaster || r.RenditionType == Meldatec.MediaService.ImageRenditionType.FullSize))
                        continue;

                    // Rows with a pending update in the work queue are also kept, so queued work
                    // is not left pointing at a deleted row.
                    if (this.Cache.WorkQueue.HasPendingChange<Meldatec.ObjectModel.LocalImageRendition>(r.UniqueID, ObjectModel.ChangeType.Update))
                        continue;

                    image.Renditions.Remove(r);
                    this.Cache.DataCache.RemoveObject<Meldatec.ObjectModel.LocalImageRendition>(this.Connection, r.UniqueID);

                    // The downloaded file is deleted only when the rendition is marked present and
                    // the file cache returns a bin for it.
                    if (r.IsPresent)
                    {
                        Meldatec.Backend.FileBin bin = this.Cache.FileCache[r];
                        if (bin != null)
                            bin.Delete(r);
                    }
                }
            }

            // Service IDs gathered in the first loop are written in a single batch call on the
            // open connection.
            if (renditionLocalIds.Count > 0)
                this.Cache.WorkQueue.UpdateServiceIDs<Meldatec.ObjectModel.LocalImageRendition>(this.Connection, renditionLocalIds.ToArray(), renditionServiceIds.ToArray());

            // invalidate the parent
            image.Invalidate();
            return true;
        }

        /// <summary>
        /// Prefers the operation's stored Type object; otherwise it resolves the stored type name
        /// with Type.GetType, which returns null when the name cannot be resolved.
        /// </summary>
        public static Type GetOperationType(Meldatec.ObjectModel.Operation operation)
        {
            if (operation.SystemType == null)
                return Type.GetType(operation.Type);
            else
                return operation.SystemType;
        }
    }

    /// <summary>
    /// Serializable parameters for adding images: parallel arrays of images and their EXIF records,
    /// plus dictionaries keyed by Int64 for lookups. RenditionLookup maps each key to an array of
    /// renditions.
    /// </summary>
    [Serializable]
    public class AddImagesParameters : Meldatec.ObjectModel.OperationParameters
    {
        public Meldatec.ObjectModel.LocalImage[] Images;
        public Meldatec.ObjectModel.LocalImageExif[] Exifs;

        public Dictionary<Int64, Meldatec.ObjectModel.LocalImage> ImageLookup;
        public Dictionary<Int64, Meldatec.ObjectModel.LocalImageExif> ExifLookup;
        public Dictionary<Int64, Meldatec.ObjectModel.LocalImageRendition[]> RenditionLookup; 
    }
}
