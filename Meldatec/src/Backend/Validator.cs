/*
 * Brings the local store in line with the media service in one pass. Validate sends the versions
 * that BuildClientVersions collects, receives what the service holds as newer, and then applies
 * styles, audio clips, groups, profiles, user data, albums and featured images inside one database
 * transaction. Only one pass runs at a time; a caller arriving during a run waits on a shared
 * semaphore and returns once that run ends. Album work is first recorded in a
 * ValidateAlbumsContext by HandleNewAlbums, HandleDeadAlbums, HandleLocalOnlyAlbums and
 * HandleUpdatedAlbums, and ReconcileUpdates then applies it, treating a removal and an addition
 * with the same service id as a move. Properties with queued local updates in Cache.WorkQueue are
 * left out of copies, and items with pending removes, moves or adds are kept as they are locally.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Reflection;
using MeldatecUtilities;
using Meldatec.ObjectModel;
using ReturnCode = Meldatec.MediaService.ReturnCode;
using Meldatec.Diagnostics;
using Meldatec.Instrumentation;

namespace Meldatec.Backend
{
    public partial class Validator
    {
        /// <summary>
        /// Set once in the constructor. Every step reads the session, the service, the work queue,
        /// the data cache and the file queues through this object.
        /// </summary>
        public readonly Cache Cache;

        /// <summary>
        /// Holds one copy delegate per type, built the first time GetCopier asks for it. Access is
        /// guarded by locking this dictionary itself.
        /// </summary>
        private Dictionary<Type, CopyPropertiesDelegate> _copierCache;

        /// <summary>
        /// Binary semaphore (initial and maximum count 1). The running pass holds it from start to
        /// finish, and waiting callers block on it.
        /// </summary>
        private Semaphore _semaphore;
        /// <summary>
        /// Number of passes in progress. It is read and changed only while the monitor on this
        /// instance is held. Because the semaphore admits a single runner, Validate keeps it at 0
        /// or 1.
        /// </summary>
        private int _count;

        /// <summary>
        /// Raised atomically on every Validate call. The value only tags log lines so that
        /// overlapping calls can be told apart.
        /// </summary>
        private int _callCount;
        /// <summary>
        /// Becomes true during the first UpdateProfiles call. After that, only missing profiles are
        /// requested and stored ones are no longer refreshed.
        /// </summary>
        private bool _hasPulledAllProfiles;

        /// <summary>
        /// Starts with an empty copier cache and a free semaphore, so the first Validate call can
        /// take the semaphore at once.
        /// </summary>
        public Validator(Cache cache)
        {
            Cache = cache;
            _copierCache = new Dictionary<Type, CopyPropertiesDelegate>();
            _semaphore = new Semaphore(1, 1);
        }

        /// <summary>
        /// Returns the copy delegate for T. DataUtilities.CreateCopyProperties builds it only the
        /// first time T is requested. The check and the add sit inside one lock, so two threads
        /// cannot both add the same type, which Dictionary.Add would reject with an exception.
        /// </summary>
        private CopyPropertiesDelegate GetCopier<T>()
        {
            CopyPropertiesDelegate cpd;

            lock (_copierCache)
            {
                // A cached delegate is returned at once. The return inside the lock still releases
                // it.
                if (_copierCache.TryGetValue(typeof(T), out cpd))
                    return cpd;

                cpd = DataUtilities.CreateCopyProperties(typeof(T));
                _copierCache.Add(typeof(T), cpd);

                return cpd;
            }
        }

        /// <summary>
        /// The returned array is the list of property names to copy. It leaves out the fixed
        /// exclusions and any properties with pending local updates. The copier leaves those
        /// properties alone, so a service value never overwrites a local edit that is still
        /// queued.
        /// </summary>
        private string[] GetPropertiesWithoutChanges<T>(long uniqueId, string[] excludeProperties)
            where T : BaseObject
        {
            // Reads the queued changes for this object from the work queue and passes them to the
            // overload below, which does the filtering.
            OperationChange[] pendingChanges = Cache.WorkQueue.GetChanges<T>(uniqueId);
            return GetPropertiesWithoutChanges<T>(uniqueId, pendingChanges, excludeProperties);
        }

        /// <summary>
        /// Builds the copy list from the public instance properties of T that can be both read and
        /// written and carry ServiceMappingAttribute or ValidateVisibleAttribute. It drops the
        /// fixed exclusions and every property named by a pending update. Example: for LocalAlbum
        /// with exclusions UniqueID and Version and one pending update of Name, a mapped Name is
        /// dropped while the other mapped properties stay.
        /// </summary>
        private string[] GetPropertiesWithoutChanges<T>(long uniqueId, OperationChange[] pendingChanges, string[] excludeProperties)
            where T : BaseObject
        {
            List<string> exclude = new List<string>(excludeProperties);
            List<string> pendingChangeProperties = new List<string>();

            // A null change list means nothing is queued, so only the fixed exclusions apply.
            if (pendingChanges != null)
            {
                // build a list of all properties that have been changed
                foreach (OperationChange change in pendingChanges)
                {
                    // Only Update changes narrow the list. Pending adds and removes do not affect
                    // which properties are copied.
                    if (change.ChangeType == ChangeType.Update)
                    {
                        // An update that touched every property, or one that carries no property
                        // list, makes the method return an empty array. The copier then changes
                        // nothing on this object during the pass.
                        if (change.AllPropertiesChanged || change.PropertiesChanged == null)
                            return new string[0];

                        foreach (string propName in change.PropertiesChanged)
                        {
                            if (!pendingChangeProperties.Contains(propName))
                                pendingChangeProperties.Add(propName);
                        }
                    }
                }
            }

            // get all eligible properties for this type that haven't been changed
            PropertyInfo[] properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            List<string> result = new List<string>(properties.Length);

            foreach (PropertyInfo info in properties)
            {
                // Properties missing either accessor are skipped, because the copier reads from
                // the source object and writes to the target.
                if (info.CanRead && info.CanWrite)
                {
                    // Only properties marked as mapped from the service or as visible to
                    // validation are eligible. Unmarked properties are never part of the list.
                    if (Attribute.IsDefined(info, typeof(ServiceMappingAttribute)) ||
                        Attribute.IsDefined(info, typeof(ValidateVisibleAttribute)))
                    {
                        if (!exclude.Contains(info.Name) &&
                             !pendingChangeProperties.Contains(info.Name))
                            result.Add(info.Name);
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Runs one full synchronization pass and returns a service ReturnCode. It returns
        /// MeldatecSessionExpired when no service object is available and MeldatecGeneralLocalError
        /// when the local root is null or the thread is interrupted. It returns
        /// MeldatecMediaServiceError when all four service attempts throw, MeldatecGeneralError for
        /// any other exception, and Success otherwise, which includes a caller that only waited for
        /// a running pass.
        /// </summary>
        public ReturnCode Validate()
        {
            // Interlocked keeps the numbering unique when several threads call at once.
            int callCount = Interlocked.Increment(ref _callCount);

            LogInfo("Validate", "starting validate {0}", callCount);
            
            //
            // Validate needs to run by itself - if it's called multiple times while it
            // is getting to it, we want the 2nd to just ignore
            //
            Monitor.Enter(this);
            // The test of _count and the semaphore acquire below both happen under the monitor on
            // this instance, the same lock the release paths take. A caller therefore cannot see
            // _count at 0 while another caller sits between acquiring the semaphore and raising
            // the count.
            if (_count > 0)
            {
                LogInfo("Validate", "validate {0} detected another validate running; waiting", callCount);
                // A caller that finds a run in progress waits for that run to release the
                // semaphore, then releases it again straight away and reports success without
                // syncing. The running pass is taken to cover this request. This caller releases
                // the monitor before it waits, so the running pass can take the lock to decrement
                // _count and release the semaphore.
                Monitor.Exit(this);
                _semaphore.WaitOne(Timeout.Infinite, true);
                _semaphore.Release();
                // A third caller arriving after the run has ended sees _count at zero and starts
                // a fresh run.
                LogInfo("Validate", "validate {0} waited on another validate and is now returning", callCount);
                return ReturnCode.Success;
            }
            // While _count is 0 no pass holds the semaphore. A finishing waiter may hold it for a
            // moment between its wait and its release, so this wait is short but not always zero.
            _semaphore.WaitOne(Timeout.Infinite, true);
            _count++;
            // From here until the release in the finally block, _count is 1, and every new caller
            // takes the waiting path above.
            Monitor.Exit(this);

            LogInfo("Validate", "entered validate exclusive lock");

            // The cookie, user id and service are read once, so the whole pass uses one consistent
            // session even if the cache changes meanwhile.
            string sessionCookie = Cache.SessionCookie;
            long userId = Cache.UserID;
            MediaService.MediaService service = Cache.GetService(false, true);

            // Assert only writes to the log and never stops execution. The null check that
            // actually changes the flow follows.
            Assert("Validate", !String.IsNullOrEmpty(sessionCookie), "session cookie required!");
            Assert("Validate", userId > 0, "UserID <= 0?");
            Assert("Validate", service != null, "service required for validate to run");

            // This early return comes before the try/finally below, so it gives up the pass itself
            // under the same lock the finally uses. Otherwise every later caller would wait
            // forever.
            if (service == null)
            {
                LogError("Validate", "GetService failed - session expired?");
                lock (this)
                {
                    _count--;
                    _semaphore.Release();
                }
                return ReturnCode.MeldatecSessionExpired;
            }

            LogInfo("Validate", "userId={0}, service address={1}", userId, service.Url);

            double time = 0;
            using (MeasureBlock block = new MeasureBlock("Validate"))
            {
                // Returns inside this try, such as a null root or exhausted retries, still pass
                // through the finally, which lowers _count and releases the semaphore.
                try
                {
                    DataCache dataCache = Cache.DataCache;

                    LocalRoot root = Cache.GetLocalRoot();
                    Assert("Validate", root != null, "root required for Validate");

                    if (root == null)
                    {
                        LogError("Validate", "GetLocalRoot returned null");
                        return ReturnCode.MeldatecGeneralLocalError;
                    }

                    // All database work in the pass, including the nested album transaction, goes
                    // through this one connection taken from the thread context.
                    using (DataConnection dc = DataConnection.FromThreadContext(dataCache))
                    {
                        // The versions tell the service what the client already holds, and the
                        // results it sends back are read as the changes to apply.
                        MediaService.ClientVersions clientVersions = BuildClientVersions(dc, root);
                        MediaService.SynchronizeClientResults results = null;
                        MediaService.ReturnCode returnCode = MediaService.ReturnCode.MeldatecGeneralError;

                        LogInfo("Validate", "starting service call block...");
                        double len = 0;
                        using (MeasureBlock serviceBlock = new MeasureBlock("Validate Service Call"))
                        {
                            // Pull down server's version of album
                            for (int retries = 0; retries <= 3; retries++)
                            {
                                try
                                {
                                    // Up to four attempts are made (retries 0 to 3). A call that
                                    // returns, whatever its code, breaks out. A thrown exception
                                    // is logged and retried, and a fourth failure ends the pass
                                    // with MeldatecMediaServiceError. A returned error code is
                                    // never retried.
                                    returnCode = service.SynchronizeClient(sessionCookie, userId, clientVersions, out results);
                                    break;
                                }
                                catch (Exception e)
                                {
                                    Assert("Validate", retries <= 3, "retry count hit! validate will not run!");

                                    if (retries == 3)
                                    {
                                        LogError("Validate", "(NO RETRY) service call permanently failed with exception {0}", e.ToString());
                                        return ReturnCode.MeldatecMediaServiceError;
                                    }
                                    
                                    LogError("Validate", "(will retry) service call failed with exception {0}", e.ToString());
                                }
                            }
                            len = serviceBlock.Elapsed;
                        }

                        LogInfo("Validate", "...finished service call block in {0}s", len);
                        Assert("Validate", returnCode == ReturnCode.Success, "service call did not return success! code: {0}", returnCode);

                        // Local data is changed only when the service reports success. Any other
                        // code is logged and no update step runs.
                        if (returnCode == ReturnCode.Success)
                        {
                            LogInfo("Validate", "service call succeeded, starting updates...");

                            // Update local db based on what the server tells us
                            IDbTransaction tx = dc.BeginTransaction();

                            // Every update step runs inside this transaction. An exception from
                            // any step rolls them all back and is rethrown to the outer catch,
                            // which logs and reports it.
                            try
                            {
                                // Each step's code is only passed to Assert and then overwritten
                                // by the next step. The one exception is that UpdateGroups gates
                                // UpdateProfiles. Only an exception stops the sequence.
                                returnCode = UpdateStyles(dc, root, results);
                                Assert("Validate", returnCode == ReturnCode.Success, "UpdateStyles did not succeed");

                                returnCode = UpdateAudio(dc, root, results);
                                Assert("Validate", returnCode == ReturnCode.Success, "UpdateAudio did not succeed");

                                Validator.ProfileRequests profileRequests;
                                // UpdateGroups fills profileRequests with the member ids that lack
                                // a stored profile and with the profiles already stored.
                                // UpdateProfiles consumes that object, so these two calls must
                                // stay in this order.
                                returnCode = UpdateGroups(dc, root, results, out profileRequests);
                                Assert("Validate", returnCode == ReturnCode.Success, "UpdateGroups did not succeed");

                                // Profiles are fetched only when the group step succeeded, because
                                // a failed group step may leave profileRequests incomplete.
                                if (returnCode == ReturnCode.Success)
                                {
                                    returnCode = UpdateProfiles(dc, root, profileRequests, service, sessionCookie);
                                    Assert("Validate", returnCode == ReturnCode.Success, "UpdateProfiles did not succeed");
                                }

                                returnCode = UpdateUser(dc, root, results);
                                Assert("Validate", returnCode == ReturnCode.Success, "UpdateUser did not succeed");

                                // UpdateAlbums opens its own transaction on the same connection
                                // and rolls that one back on its own early exits and exceptions.
                                returnCode = UpdateAlbums(dc, root, results);
                                Assert("Validate", returnCode == ReturnCode.Success, "UpdateAlbums did not succeed");

                                returnCode = UpdateFeaturedImages(dc, root, results);
                                Assert("Validate", returnCode == ReturnCode.Success, "UpdateFeaturedImages did not succeed");

                                tx.Commit();
                            }
                            catch
                            {
                                tx.Rollback();
                                throw;
                            }
                            finally
                            {
                                tx.Dispose();
                            }

                            LogInfo("Validate", "...finished updates - validate is done!");
                        }
                        else
                        {
                            LogError("Validate", "service call returned error: {0}", returnCode);
                        }                        
                    }
                }
                catch (ThreadInterruptedException)
                {
                    // An interrupted thread ends the pass with a local error and skips the logging
                    // and reporting done for other exceptions.
                    return ReturnCode.MeldatecGeneralLocalError;
                }
                catch (Exception e)
                {
                    LogError("Validate", "exception inside of validate: {0}", e.ToString());
                    Assert("Validate", false, "shouldn't be getting exceptions fool! {0}", e.ToString());
                    // Other exceptions are logged and sent through Reporter with the current
                    // credentials before the pass returns a general error.
                    Reporter.Report(ReportEvent.FromException(Cache.Credentials, "Validate", e, true), false);
                    return ReturnCode.MeldatecGeneralError;
                }
                finally
                {
                    // Runs on every exit from the try, including its early returns. The decrement
                    // and the release happen together under the monitor, so a waiting caller is
                    // always woken and the next caller sees _count at 0.
                    lock (this)
                    {
                        _count--;
                        _semaphore.Release();

                        LogInfo("Validate", "exited validate {0} exclusive lock", callCount);
                    }
                }

                // Not reached when the try block returned, so the total-time line below is written
                // only for passes that reached the end of the try.
                time = block.Elapsed;
            }

            LogInfo("Validate", "total time spent validating: {0}s", time);

            return ReturnCode.Success;
        }

        /// <summary>
        /// Collects the versions the client holds and returns them for the SynchronizeClient call.
        /// Each of the five user structures reports 0 when the root does not hold it. Every group
        /// is listed with its service id and version. Only albums with a service id are listed, and
        /// need_image_infos follows IsPresent, so image infos are requested only for albums whose
        /// contents are held locally.
        /// </summary>
        private MediaService.ClientVersions BuildClientVersions(DataConnection dc, LocalRoot root)
        {
            LogInfo("BuildClientVersions", "building client versions for service...");

            List<MediaService.GroupAndVersion> groupVersions;
            List<MediaService.AlbumAndVersion> albumVersions;

            MediaService.ClientVersions clientVersions = new MediaService.ClientVersions();
            clientVersions.account_info_version = root.AccountInfo != null ? root.AccountInfo.Version : 0;
            clientVersions.billing_info_version = root.BillingInfo != null ? root.BillingInfo.Version : 0;
            clientVersions.public_profile_version = root.PublicProfile != null ? root.PublicProfile.Version : 0;
            clientVersions.registered_user_version = root.UserGlobal != null ? root.UserGlobal.Version : 0;
            clientVersions.website_info_version = root.WebsiteInfo != null ? root.WebsiteInfo.Version : 0;
            // The invitation, audio and style versions come straight from the root and may have no
            // value. The log lines below print (null) for any version without a value.
            clientVersions.invitation_version = root.InvitationVersion;
            clientVersions.audio_version = root.AudioVersion;
            clientVersions.style_version = root.StyleVersion;

            LogInfo("BuildClientVersions", "   account_info_version = {0}", clientVersions.account_info_version.HasValue ? clientVersions.account_info_version.Value.ToString() : "(null)");
            LogInfo("BuildClientVersions", "   billing_info_version = {0}", clientVersions.billing_info_version.HasValue ? clientVersions.billing_info_version.Value.ToString() : "(null)");
            LogInfo("BuildClientVersions", " public_profile_version = {0}", clientVersions.public_profile_version.HasValue ? clientVersions.public_profile_version.Value.ToString() : "(null)");
            LogInfo("BuildClientVersions", "registered_user_version = {0}", clientVersions.registered_user_version.HasValue ? clientVersions.registered_user_version.Value.ToString() : "(null)");
            LogInfo("BuildClientVersions", "   website_info_version = {0}", clientVersions.website_info_version.HasValue ? clientVersions.website_info_version.Value.ToString() : "(null)");
            LogInfo("BuildClientVersions", "     invitation_version = {0}", clientVersions.invitation_version.HasValue ? clientVersions.invitation_version.Value.ToString() : "(null)");
            LogInfo("BuildClientVersions", "          audio_version = {0}", clientVersions.audio_version.HasValue ? clientVersions.audio_version.Value.ToString() : "(null)");
            LogInfo("BuildClientVersions", "          style_version = {0}", clientVersions.style_version.HasValue ? clientVersions.style_version.Value.ToString() : "(null)");

            //
            // Build GroupAndVersion structure, which is just a struct of ids and table versions
            // representing what groups we know about and what our personal version of that
            // group/its members are at.
            //
            // We send these to the MediaService so that it knows which groups we know about and
            // their versions, so it can return us only what we have outdated
            //
            groupVersions = new List<MediaService.GroupAndVersion>();

            foreach (ServiceGroup group in root.Groups)
            {
                MediaService.GroupAndVersion gav = new MediaService.GroupAndVersion();
                gav.group_id = group.ServiceID;
                gav.version = group.Version;
                groupVersions.Add(gav);

                LogInfo("BuildClientVersions", "- group {0} ({1}), version {2}", gav.group_id, group.Name, gav.version);
            }

            // An empty group list is still sent, as an empty array rather than null.
            if (groupVersions.Count == 0)
                LogInfo("BuildClientVersions", "- no group versions -");

            clientVersions.groups = groupVersions.ToArray();

            //
            // Build AlbumAndVersion structure, identical to GroupAndVersion structure above, just
            // to convey album versions to the MediaService
            //
            albumVersions = new List<MediaService.AlbumAndVersion>();

            foreach (LocalAlbum album in root.Albums)
            {
                // Albums created locally and not yet known to the service have no service id and
                // cannot be reported.
                if (album.ServiceID == null)
                    continue;

                MediaService.AlbumAndVersion aav = new MediaService.AlbumAndVersion();
                aav.album_id = (long)album.ServiceID;
                aav.version = album.Version;
                aav.need_image_infos = album.IsPresent;

                albumVersions.Add(aav);

                // Only albums at version 0 or below get a log line, so a large library does not
                // write one line per album.
                if (aav.version <= 0)
                    LogInfo("BuildClientVersions", "- album {0}/{1} ({2}), version {3}{4}", aav.album_id, album.UniqueID, album.Name, aav.version, aav.need_image_infos ? " + image infos" : "");
            }
            if (albumVersions.Count == 0)
                LogInfo("BuildClientVersions", "- no album versions -");

            clientVersions.albums = albumVersions.ToArray();

            LogInfo("BuildClientVersions", "...finished building client versions");

            return clientVersions;
        }

        /// <summary>
        /// Makes the local style list match results.styles. Styles with a known service id are
        /// updated in place, unknown ones are added, and local styles the service no longer lists
        /// are deleted along with both cached thumbnail sizes. A null list leaves everything
        /// untouched, including StyleVersion. The method always returns Success.
        /// </summary>
        private MediaService.ReturnCode UpdateStyles(DataConnection dc, LocalRoot root, MediaService.SynchronizeClientResults results)
        {
            if (results.styles == null)
            {
                LogInfo("UpdateStyles", "results did not contain styles - skipping");
                return Meldatec.MediaService.ReturnCode.Success;
            }

            LogInfo("UpdateStyles", "beginning style updates...");

            // Keyed by service id. Each matched style is removed from this map, so what remains
            // after the loop is the set of dead styles. Two local styles with the same service id
            // would make Add throw.
            Dictionary<long, ServiceStyle> localStyles = new Dictionary<long, ServiceStyle>(root.Styles.Count);

            foreach (ServiceStyle style in root.Styles)
                localStyles.Add(style.ServiceID, style);

            LogInfo("UpdateStyles", "{0} styles local, {1} styles remote", localStyles.Count, results.styles.Length);

            foreach (MediaService.Style serviceStyle in results.styles)
            {
                // The service record is converted first so that the copier works between two
                // objects of the same local type.
                ServiceStyle updatedStyle = dc.DataCache.ConvertFrom<ServiceStyle, MediaService.Style>(serviceStyle);
                ServiceStyle localStyle;

                // Example: local styles 5 and 6 with remote styles 5 and 7. Style 5 is updated, 7
                // is added, and 6 is left in the map and deleted below.
                if (localStyles.TryGetValue(serviceStyle.style_id, out localStyle))
                {
                    localStyles.Remove(serviceStyle.style_id);

                    CopyPropertiesDelegate copier = GetCopier<ServiceStyle>();

                    // update style
                    using (UpdateContext updateContext = new UpdateContext(localStyle))
                    {
                        // The UpdateContext counts the changes made by the copier in Changes, and
                        // Commit writes them to the store.
                        copier(updatedStyle, localStyle);

                        LogInfo("UpdateStyles", "updating style {0}... {1} changes", localStyle.ServiceID, updateContext.Changes.Count);
                        updateContext.Commit<ServiceStyle>(dc);
                    }

                    // remove from cache so that it will be re-read
                    string key = MiscCache.GetKey(localStyle, StyleThumbnailType.Small);
                    Cache.MiscCache.Delete(key);

                    key = MiscCache.GetKey(localStyle, StyleThumbnailType.XSmall);
                    Cache.MiscCache.Delete(key);
                }
                else
                {
                    LogInfo("UpdateStyles", "adding new style {0}", updatedStyle.ServiceID);

                    // A style that fails to store is not added to root.Styles, so the root list
                    // holds only stored styles.
                    bool success = dc.DataCache.AddObject(dc, updatedStyle);
                    if (success)
                    {
                        root.Styles.Add(updatedStyle);
                    }
                }
            }

            foreach (ServiceStyle style in localStyles.Values)
            {
                LogInfo("UpdateStyles", "removing dead style {0}", style.ServiceID);

                root.Styles.Remove(style);

                string key = MiscCache.GetKey(style, StyleThumbnailType.Small);
                Cache.MiscCache.Delete(key);

                key = MiscCache.GetKey(style, StyleThumbnailType.XSmall);
                Cache.MiscCache.Delete(key);

                // The style is dropped from the memory cache as well as the store, so a later read
                // cannot hand back the deleted object.
                dc.DataCache.RemoveFromMemoryCache<ServiceStyle>(style.ServiceID);
                dc.DataCache.RemoveObject<ServiceStyle>(dc, style.ServiceID);
            }

            LogInfo("UpdateStyles", "version changing from {0} to {1}", root.StyleVersion, results.style_version);

            // StyleVersion is written only after all style changes have been applied, and only
            // when the service sent a list.
            using (UpdateContext updateContext = new UpdateContext(root))
            {
                root.StyleVersion = results.style_version;
                updateContext.Commit<LocalRoot>(dc);
            }

            LogInfo("UpdateStyles", "...finished updating styles");

            return MediaService.ReturnCode.Success;
        }

        /// <summary>
        /// Refreshes the five user structures through HandleUserInfoChange, updates the saved
        /// credentials when the default email address changed, and takes the service's space figure
        /// as the confirmed usage. It always returns Success.
        /// </summary>
        private MediaService.ReturnCode UpdateUser(DataConnection dc, LocalRoot root, MediaService.SynchronizeClientResults results)
        {
            LogInfo("UpdateUser", "beginning update of user structures...");

            // Update local user structure from the server
            root.AccountInfo = HandleUserInfoChange<ServiceUserAccountInfo, MediaService.RegisteredUserAccountInfo>(dc, root, results.registered_user_account_info, root.AccountInfo, null);
            root.BillingInfo = HandleUserInfoChange<ServiceUserBillingInfo, MediaService.RegisteredUserBillingInfo>(dc, root, results.registered_user_billing_info, root.BillingInfo, null);
            root.UserGlobal = HandleUserInfoChange<ServiceUserGlobal, MediaService.RegisteredUserGlobal>(dc, root, results.registered_user_global, root.UserGlobal, null);
            root.PublicProfile = HandleUserInfoChange<ServicePublicProfile, MediaService.RegisteredUserPublicProfile>(dc, root, results.registered_user_public_profile, root.PublicProfile, null);
            root.WebsiteInfo = HandleUserInfoChange<ServiceUserWebsiteInfo, MediaService.RegisteredUserWebsiteInfo>(dc, root, results.registered_user_website_info, root.WebsiteInfo, null);

            // see if email has changed
            if (results.registered_user_global != null)
            {
                string emailAddress = null;
                // If several addresses are marked default, the last one wins. If none is marked,
                // emailAddress stays null, and that null is what the comparison below uses.
                foreach (MediaService.RegisteredUserEmailAddress emailObj in results.registered_user_global.email_addresses)
                {
                    if (emailObj.default_address == true)
                        emailAddress = emailObj.email_address;
                }

                // Credentials are saved and listeners notified only when the address actually
                // differs.
                if (Cache.Credentials.EmailAddress != emailAddress)
                {
                    Cache.Credentials.EmailAddress = emailAddress;
                    Cache.UpdateUserCredentials(Cache.Credentials);
                    Cache.OnCredentialsChanged();
                }
            }

            // get space usage changes
            if (results.registered_user_local != null)
            {
                using (UpdateContext updateContext = new UpdateContext(root))
                {
                    // Example: ServiceSpaceUsed 1000 and CompletedSpaceDelta 200 lead to an
                    // expected 1200. Any other service figure is logged as a mismatch, but the
                    // service figure is stored either way.
                    bool bad = (results.registered_user_local.space_used != (root.ServiceSpaceUsed + root.CompletedSpaceDelta));
                    if (bad)
                        LogError("UpdateUser", "service size mismatch - service says we have {0}b, but we think we have {1}b!", results.registered_user_local.space_used, (root.ServiceSpaceUsed + root.CompletedSpaceDelta));

                    root.ServiceSpaceUsed = results.registered_user_local.space_used;
                    root.CompletedSpaceDelta = 0; // reset pending space used - we've confirmed it now
                    updateContext.Commit<LocalRoot>(dc);
                }
            }

            // PendingSpaceDelta is not reset here. Only completed space is folded into the service
            // figure.
            LogInfo("UpdateUser", "service={0}b, pending={1}b, completed={2}b, total={3}b", root.ServiceSpaceUsed, root.PendingSpaceDelta, root.CompletedSpaceDelta, root.TotalSpaceUsed);

            LogInfo("UpdateUser", "...finished updating user structures");

            return MediaService.ReturnCode.Success;
        }

        /// <summary>
        /// Mirrors UpdateStyles for audio clips. Clips are matched by service id and updated, added
        /// or deleted, and then AudioVersion is recorded. Local clips without a service id are left
        /// alone. A null list from the service leaves everything untouched.
        /// </summary>
        private MediaService.ReturnCode UpdateAudio(DataConnection dc, LocalRoot root, MediaService.SynchronizeClientResults results)
        {
            if (results.audio_clips == null)
            {
                LogInfo("UpdateAudio", "results did not contain audio clips - skipping");
                return Meldatec.MediaService.ReturnCode.Success;
            }

            LogInfo("UpdateAudio", "beginning audio updates...");

            // Only clips with a service id enter the map, so local-only clips are neither matched
            // nor deleted here.
            Dictionary<long, LocalAudioClip> localClips = new Dictionary<long, LocalAudioClip>(root.AudioClips.Count);

            foreach (LocalAudioClip audioClip in root.AudioClips)
            {
                if (audioClip.ServiceID != null)
                    localClips.Add((long)audioClip.ServiceID, audioClip);
            }

            LogInfo("UpdateAudio", "have {0} local clips and {1} service clips", localClips.Count, results.audio_clips.Length);

            foreach (MediaService.AudioClip serviceClip in results.audio_clips)
            {
                LocalAudioClip updatedClip = dc.DataCache.ConvertFrom<LocalAudioClip, MediaService.AudioClip>(serviceClip);
                LocalAudioClip localClip;

                if (localClips.TryGetValue(serviceClip.audio_clip_id, out localClip))
                {
                    localClips.Remove(serviceClip.audio_clip_id);

                    CopyPropertiesDelegate copier = GetCopier<LocalAudioClip>();

                    using (UpdateContext updateContext = new UpdateContext(localClip))
                    {
                        // The converted clip gets the local UniqueID before copying, so both
                        // objects carry the same id and the stored record keeps its identity.
                        updatedClip.UniqueID = localClip.UniqueID;
                        
                        copier(updatedClip, localClip);

                        // Unchanged clips are still committed, but only changed ones are logged.
                        if (updateContext.Changes.Count > 0)
                            LogInfo("UpdateAudio", "updating local clip {0}/{1}... {2} changes", localClip.UniqueID, serviceClip.audio_clip_id, updateContext.Changes.Count);

                        updateContext.Commit<LocalAudioClip>(dc);
                    }
                }
                else
                {
                    // A clip new to this device gets a fresh local id from the cache before it is
                    // stored.
                    updatedClip.UniqueID = Cache.AllocateID();
                    LogInfo("UpdateAudio", "clip {0} ({1}) not found locally, adding as {2}", updatedClip.ServiceID, updatedClip.Title, updatedClip.UniqueID);
                    bool success = dc.DataCache.AddObject<LocalAudioClip>(dc, updatedClip);
                    if (success)
                    {
                        root.AudioClips.Add(updatedClip);
                    }
                }
            }

            // What remains in the map are clips the service no longer lists. They leave the root
            // list, the memory cache and the store.
            foreach (LocalAudioClip localClip in localClips.Values)
            {
                LogInfo("UpdateAudio", "local clip {0} ({1}) not in service list, killing...", localClip.UniqueID, localClip.Title);
                root.AudioClips.Remove(localClip);

                dc.DataCache.RemoveFromMemoryCache<LocalAudioClip>(localClip.UniqueID);
                dc.DataCache.RemoveObject<LocalAudioClip>(dc, localClip.UniqueID);
            }

            LogInfo("UpdateAudio", "audio clip version changed from {0} to {1}", root.AudioVersion, results.audio_version);

            using (UpdateContext updateContext = new UpdateContext(root))
            {
                root.AudioVersion = results.audio_version;
                updateContext.Commit<LocalRoot>(dc);
            }

            LogInfo("UpdateAudio", "...finished audio updates");

            return MediaService.ReturnCode.Success;
        }

        /// <summary>
        /// Adds a user id to the store once. The id joins the in-memory list only when the store
        /// add succeeds, so a failed add is tried again the next time the same id comes up.
        /// </summary>
        private void AddUserIfNeeded(DataConnection dc, FastLookupList<long> userIds, long userId)
        {
            if (userIds.Contains(userId))
                return;

            bool success = dc.DataCache.AddUserID(dc, userId);
            if (success)
                userIds.Add(userId);
        }

        /// <summary>
        /// Applies new, deleted and outdated groups and their memberships, adding user ids to the
        /// store as owners and members appear. It returns, through profileRequests, which member
        /// profiles must be fetched. Each membership uid is checked against the ids of stored
        /// profiles: a hit removes that id from the list, and a uid not found there is marked
        /// missing. The method always returns Success.
        /// </summary>
        private MediaService.ReturnCode UpdateGroups(DataConnection dc, LocalRoot root, MediaService.SynchronizeClientResults results, out ProfileRequests profileRequests)
        {
            LogInfo("UpdateGroups", "beginning groups updates...");
            LogInfo("UpdateGroups", "{0} new groups, {1} deleted groups, {2} updated groups", results.new_groups.Length, results.deleted_groups.Length, results.outdated_groups.Length);

            //
            // I don't like going through the entire database to locate userids, but cached
            // profile info isn't stored per-user, so there's no way to tell from a group if
            // a user is already cached or not, so we're going to end up requesting a ton of
            // users that have already been cached for groups downloads - ugh!
            //
            // This way we'll just get a list of all the users we have in the database, and
            // we won't request profiles for any users we already have
            //
            FastLookupList<long> existingUserIds = FastLookupList<long>.Wrap(dc.DataCache.GetUserIDs(dc));

            //
            // Now, let's look at who we already have profiles for - we also need this down the
            // road and since it requires a database round trip, we can't just request it when
            // we need it
            //
            Dictionary<long, ServicePublicProfile> existingProfiles = new Dictionary<long, ServicePublicProfile>(root.PublicProfiles.Count);
            // Indexer assignment rather than Add, so a repeated user id keeps the last profile
            // instead of throwing.
            foreach (ServicePublicProfile profile in root.PublicProfiles)
            {
                existingProfiles[profile.UserID] = profile;
            }

            profileRequests = new Validator.ProfileRequests();

            //
            // We track a list of users that we need profiles for.  We grab the union of system
            // users when we get new groups, so we don't have to hit the database again for person
            // profiles
            //
            FastLookupList<long> missingProfileIDs = new FastLookupList<long>();

            //
            // Get a list of all profile ids for users we already have in the system.  We have
            // to get this now because we throw out the current list of memberships and only
            // keep the new list (so we can update join dates)
            //
            FastLookupList<long> existingProfileIDs = new FastLookupList<long>(existingProfiles.Keys);

            //
            // Handle new groups - add all groups, creators, and group members, and setup
            // the local group tables
            //
            foreach (MediaService.Group g in results.new_groups)
            {
                ServiceGroup group = dc.DataCache.ConvertFrom<ServiceGroup, MediaService.Group>(g);
                group.ChildFillDepth = 1;

                // get isadmin from memberships for each group
                foreach (MediaService.GroupUserMembership membership in g.user_memberships)
                {
                    // IsAdmin comes from the current user's own membership. If the user is not
                    // listed, the value ConvertFrom produced stays.
                    if (membership.uid == root.UserID)
                    {
                        group.IsAdmin = membership.admin;
                        break;
                    }
                }

                // The owner is stored as a user before the group, whether or not the owner also
                // appears as a member.
                AddUserIfNeeded(dc, existingUserIds, group.OwnerID);

                LogInfo("UpdateGroups", "added group {0} ({1}) with owner {2}", group.ServiceID, group.Name, group.OwnerID);

                // Memberships are processed only for a group that was stored. A failed group add
                // skips its whole member list and its profile checks.
                bool success = dc.DataCache.AddObject<ServiceGroup>(dc, group);
                if (success)
                {
                    root.Groups.Add(group);

                    foreach (MediaService.GroupUserMembership membership in g.user_memberships)
                    {
                        if (existingProfileIDs.Contains(membership.uid))
                            existingProfileIDs.Remove(membership.uid);
                        else
                            missingProfileIDs.AddIfNeeded(membership.uid);

                        AddUserIfNeeded(dc, existingUserIds, membership.uid);

                        ServiceGroupMember groupMember = dc.DataCache.ConvertFrom<ServiceGroupMember, MediaService.GroupUserMembership>(membership);

                        LogInfo("UpdateGroups", "added group {0} member {1}", group.ServiceID, groupMember.UserID);
                        dc.DataCache.AddObject<ServiceGroupMember>(dc, groupMember);

                        if (success)
                            group.Members.Add(groupMember);
                    }
                }
            }

            //
            // Handle deleted groups
            //
            foreach (long id in results.deleted_groups)
            {
                // A deleted group that is not found locally is logged and skipped.
                ServiceGroup serviceGroup = root.GetGroup(id);
                if (serviceGroup == null)
                {
                    LogError("UpdateGroups", "unable to delete dead group {0} - local not found", id);
                    continue;
                }

                LogInfo("UpdateGroups", "deleting group {0} ({1})", serviceGroup.ServiceID, serviceGroup.Name);

                root.Groups.Remove(serviceGroup);

                dc.DataCache.RemoveFromMemoryCache<ServiceGroup>(id);
                dc.DataCache.RemoveObject<ServiceGroup>(dc, id);
            }

            //
            // Update groups we know about, which includes adding/deleting/updating members
            //
            foreach (MediaService.Group g in results.outdated_groups)
            {
                // The converted group carries the service values that the copier writes onto the
                // local group.
                ServiceGroup serviceGroup = dc.DataCache.ConvertFrom<ServiceGroup, MediaService.Group>(g);

                // get isadmin from memberships for each group
                foreach (MediaService.GroupUserMembership membership in g.user_memberships)
                {
                    if (membership.uid == root.UserID)
                    {
                        serviceGroup.IsAdmin = membership.admin;
                        break;
                    }
                }

                AddUserIfNeeded(dc, existingUserIds, serviceGroup.OwnerID);

                // An outdated group must already exist locally. Otherwise it is logged and
                // skipped, and its members and version are left unchanged.
                ServiceGroup localGroup = root.GetGroup(serviceGroup.ServiceID);
                if (localGroup == null)
                {
                    LogError("UpdateGroups", "cannot update group {0} - local not found", g.group_id);
                    continue;
                }

                CopyPropertiesDelegate copier = GetCopier<ServiceGroup>();

                using (UpdateContext updateContext = new UpdateContext(localGroup))
                {
                    copier(serviceGroup, localGroup);

                    // The group is committed only when the copy changed something.
                    if (updateContext.Changes.Count > 0)
                    {
                        LogInfo("UpdateGroups", "updating group {0} ({1})... {2} changes", localGroup.ServiceID, localGroup.Name, updateContext.Changes.Count);
                        updateContext.Commit<ServiceGroup>(dc);
                    }
                }

                // existingMembers maps user id to membership. deadMemberIds starts with every
                // current member and loses each one the service still lists, so what remains are
                // memberships to delete.
                Dictionary<long, ServiceGroupMember> existingMembers = new Dictionary<long, ServiceGroupMember>(localGroup.Members.Count);
                FastLookupList<long> deadMemberIds;

                try
                {
                    deadMemberIds = new FastLookupList<long>(localGroup.Members.Count);

                    foreach (ServiceGroupMember member in localGroup.Members)
                    {
                        deadMemberIds.AddIfNeeded(member.UserID);
                        existingMembers[member.UserID] = member;
                    }
                }
                catch
                {
                    throw;
                }

                foreach (MediaService.GroupUserMembership membership in g.user_memberships)
                {
                    if (existingProfileIDs.Contains(membership.uid))
                        existingProfileIDs.Remove(membership.uid);
                    else
                        missingProfileIDs.AddIfNeeded(membership.uid);

                    ServiceGroupMember existingMember;
                    // Example: local members 3 and 7, service members 7 and 9. Member 7 is
                    // updated, 9 is stored as new, and 3 stays in deadMemberIds and is removed
                    // below.
                    if (deadMemberIds.Contains(membership.uid))
                    {
                        deadMemberIds.Remove(membership.uid);

                        if (existingMembers.TryGetValue(membership.uid, out existingMember))
                        {
                            // lotsa validation
                            ServiceGroupMember newMember = dc.DataCache.ConvertFrom<ServiceGroupMember, MediaService.GroupUserMembership>(membership);
                            CopyPropertiesDelegate copier2 = GetCopier<ServiceGroupMember>();

                            using (UpdateContext updateContext = new UpdateContext(existingMember))
                            {
                                copier2(newMember, existingMember);

                                // A membership is committed only when the copy changed a value.
                                if (updateContext.Changes.Count > 0)
                                {
                                    LogInfo("UpdateGroups", "updating membership {0} ... {1} changes", existingMember.UserID, updateContext.Changes.Count);
                                    updateContext.Commit<ServiceGroupMember>(dc);
                                }
                            }
                        }
                        else
                        {
                            LogError("UpdateGroups", "unable to update membership for user {0} in group {1}", existingMember.UserID, localGroup.ServiceID);
                        }
                    }
                    else
                    {
                        // A member new to this group is stored as a user first, then as a
                        // membership, and joins the in-memory list only when stored.
                        AddUserIfNeeded(dc, existingUserIds, membership.uid);

                        ServiceGroupMember groupMember = dc.DataCache.ConvertFrom<ServiceGroupMember, MediaService.GroupUserMembership>(membership);

                        LogInfo("UpdateGroups", "added group {0} member {1}", serviceGroup.ServiceID, groupMember.UserID);
                        bool success = dc.DataCache.AddObject<ServiceGroupMember>(dc, groupMember);

                        if (success)
                            localGroup.Members.Add(groupMember);
                    }
                }

                foreach (long userId in deadMemberIds)
                {
                    if (existingMembers.TryGetValue(userId, out ServiceGroupMember existingMember))
                    {
                        localGroup.Members.Remove(existingMember);

                        // The membership row is deleted by group and user rather than by a unique
                        // id. Example: group 12 and user 7 give the filter GroupID=12 AND
                        // UserID=7.
                        dc.DataCache.RemoveObjects<ServiceGroupMember>(dc, String.Format("GroupID={0} AND UserID={1}", localGroup.ServiceID, userId));

                        LogInfo("UpdateGroups", "removed dead membership {0} in group {1}", userId, localGroup.ServiceID);
                    }
                }

                // The group's version is recorded through the work queue only after all of its
                // member changes.
                Cache.WorkQueue.UpdateVersions<ServiceGroup>(dc, new long[] { g.group_id }, new int[] { g.version });
            }

            profileRequests.MissingProfileIDs = missingProfileIDs;
            profileRequests.ExistingProfiles = existingProfiles;

            LogInfo("UpdateGroups", "...finished groups updates");

            return MediaService.ReturnCode.Success;
        }

        /// <summary>
        /// Fetches public profiles for the missing member ids, plus, on the first call, every
        /// profile already stored, and then updates or adds them. It returns the call's code when
        /// the call does not succeed or yields no profiles, and MeldatecMediaServiceError after
        /// four thrown attempts.
        /// </summary>
        private MediaService.ReturnCode UpdateProfiles(DataConnection dc, LocalRoot root, ProfileRequests profileRequests, MediaService.MediaService service, string sessionCookie)
        {
            //
            // UpdateGroups gives us a list of any user ids in the group memebership
            // that we don't have already cached, and then updates existing profiles
            // with new join dates
            //

            LogInfo("UpdateProfiles", "beginning profiles updates...");

            List<long> userIdsToRequest = new List<long>();

            userIdsToRequest.AddRange(profileRequests.MissingProfileIDs);

            //
            // We request everybody the first time around
            //
            if (!_hasPulledAllProfiles)
                userIdsToRequest.AddRange(profileRequests.ExistingProfiles.Keys);

            // The flag is set before the request is made, so only the first call in the life of
            // this Validator sends the full list, whatever that request's outcome.
            _hasPulledAllProfiles = true;

            //
            // If we don't need to request any profiles, we're done
            //
            if (userIdsToRequest.Count == 0)
            {
                // Example: with no new members on a later call the list is empty, and the method
                // returns without contacting the service.
                LogInfo("UpdateProfiles", "nothing to do, ignoring");
                return Meldatec.MediaService.ReturnCode.Success;
            }

            //
            // Request missing profiles from the service
            //
            Meldatec.MediaService.RegisteredUserPublicProfile[] missingProfiles = null;
            MediaService.ImageInfo[] profileImageInfos = null;

            Meldatec.MediaService.ReturnCode profileCallReturnCode = Meldatec.MediaService.ReturnCode.MeldatecGeneralError;
            // Same retry shape as Validate: four attempts, a continue after each logged exception,
            // and a break after any returned code.
            for (int retries = 0; retries <= 3; retries++)
            {
                try
                {
                    profileCallReturnCode = service.GetRegisteredUserPublicProfiles(sessionCookie, userIdsToRequest.ToArray(), true, out missingProfiles, out profileImageInfos);
                }
                catch (Exception e)
                {
                    Assert("UpdateProfiles", retries <= 3, "retry count hit! profile fetch will not run!");

                    if (retries == 3)
                    {
                        LogError("UpdateProfiles", "(NO RETRY) service call permanently failed with exception {0}", e.ToString());
                        return ReturnCode.MeldatecMediaServiceError;
                    }
                    
                    LogError("UpdateProfiles", "(will retry) service call failed with exception {0}", e.ToString());
                    continue;
                }

                break;
            }

            // An empty result is handled like a failed call: it is logged and the call's code is
            // returned without touching local profiles.
            if (profileCallReturnCode != ReturnCode.Success || missingProfiles.Length == 0)
            {
                LogError("UpdateProfiles", "service call failed: " + profileCallReturnCode);
                return profileCallReturnCode;
            }

            foreach (MediaService.RegisteredUserPublicProfile newProfile in missingProfiles)
            {
                // The current user's own profile is never stored among public profiles through
                // this path.
                if (newProfile.uid == root.UserID)
                    continue;

                ServicePublicProfile existingProfile;

                // Known users are updated in place and committed only on change. Unknown users are
                // stored and, on success, added to root.PublicProfiles.
                if (profileRequests.ExistingProfiles.TryGetValue(newProfile.uid, out existingProfile))
                {
                    // Update profile
                    ServicePublicProfile converted = dc.DataCache.ConvertFrom<ServicePublicProfile, MediaService.RegisteredUserPublicProfile>(newProfile);

                    CopyPropertiesDelegate copier = GetCopier<ServicePublicProfile>();

                    using (UpdateContext updateContext = new UpdateContext(existingProfile))
                    {
                        copier(converted, existingProfile);

                        if (updateContext.Changes.Count > 0)
                        {
                            LogInfo("UpdateProfiles", "updating profile {0} ... {1} changes", existingProfile.UserID, updateContext.Changes.Count);
                            updateContext.Commit<ServicePublicProfile>(dc);
                        }
                    }
                }
                else
                {
                    // Added Profile
                    ServicePublicProfile converted = dc.DataCache.ConvertFrom<ServicePublicProfile, MediaService.RegisteredUserPublicProfile>(newProfile);

                    bool success = dc.DataCache.AddObject<ServicePublicProfile>(dc, converted);
                    if (success)
                    {
                        root.PublicProfiles.Add(converted);
                        LogInfo("UpdateProfiles", "added {0} {1} {2}", converted.UserID, converted.FirstName, converted.LastName);
                    }
                }
            }

            LogInfo("UpdateProfiles", "...finished profiles updates");

            return MediaService.ReturnCode.Success;
        }

        #region ValidateAlbumsContext Class

        /// <summary>
        /// Working state for one UpdateAlbums run. The Handle methods only record what to add,
        /// remove, move or reorder, and ReconcileUpdates applies it. The Added and Removed maps are
        /// filled by service id so that GetMoved can pair an item removed in one place with the
        /// same item added in another. The Unordered maps are used as sets with null values.
        /// </summary>
        class ValidateAlbumsContext
        {
            /// <summary>
            /// Selective copiers built once per context for the four local types. Each takes the
            /// list of property names to copy, as produced by GetPropertiesWithoutChanges.
            /// </summary>
            public SelectiveCopyDelegate AlbumCopier;
            public SelectiveCopyDelegate SectionCopier;
            public SelectiveCopyDelegate ImageCopier;
            public SelectiveCopyDelegate RenditionCopier;

            /// <summary>
            /// LocalAlbums is keyed by service id and LocalAlbumLookup by local UniqueID.
            /// ReconcileUpdates finds parent albums through the latter.
            /// </summary>
            public Dictionary<long, LocalAlbum> LocalAlbums = new Dictionary<long, LocalAlbum>();
            public Dictionary<long, LocalAlbum> LocalAlbumLookup = new Dictionary<long, LocalAlbum>();

            /// <summary>
            /// Albums without a service id, checked later for a pending add.
            /// </summary>
            public List<LocalAlbum> LocalOnlyAlbums = new List<LocalAlbum>();

            /// <summary>
            /// DeadAlbums and DeadSections hold local UniqueIDs. DeadImages holds local-only
            /// images, which ReconcileUpdates merges into RemovedImages.
            /// </summary>
            public List<long> DeadAlbums = new List<long>();
            public List<long> DeadSections = new List<long>();
            public List<LocalImage> DeadImages = new List<LocalImage>();

            /// <summary>
            /// Sections from the service that are not yet stored. An entry whose id also appears in
            /// RemovedSections becomes a move.
            /// </summary>
            public Dictionary<long, LocalSection> AddedSections = new Dictionary<long, LocalSection>();
            public Dictionary<long, LocalSection> UpdatedSections = new Dictionary<long, LocalSection>();
            public Dictionary<long, LocalSection> RemovedSections = new Dictionary<long, LocalSection>();

            /// <summary>
            /// The service's section records by id, used again when a moved section is updated in
            /// ReconcileUpdates.
            /// </summary>
            public Dictionary<long, MediaService.Section> RemoteSections = new Dictionary<long, MediaService.Section>();

            public Dictionary<long, LocalImage> AddedImages = new Dictionary<long, LocalImage>();
            public Dictionary<long, LocalImage> UpdatedImages = new Dictionary<long, LocalImage>();
            public Dictionary<long, LocalImage> RemovedImages = new Dictionary<long, LocalImage>();

            public Dictionary<LocalAlbum, string> UnorderedAlbums = new Dictionary<LocalAlbum, string>();
            public Dictionary<LocalSection, string> UnorderedSections = new Dictionary<LocalSection, string>();

            public ValidateAlbumsContext()
            {
                AlbumCopier = MeldatecUtilities.TypeUtils.CreateSelectivePropertyCopy(typeof(LocalAlbum));
                SectionCopier = MeldatecUtilities.TypeUtils.CreateSelectivePropertyCopy(typeof(LocalSection));
                ImageCopier = MeldatecUtilities.TypeUtils.CreateSelectivePropertyCopy(typeof(LocalImage));
                RenditionCopier = MeldatecUtilities.TypeUtils.CreateSelectivePropertyCopy(typeof(LocalImageRendition));
            }
        }

        #endregion

        #region ProfileRequests Class

        /// <summary>
        /// Carries results from UpdateGroups to UpdateProfiles within one pass.
        /// </summary>
        private class ProfileRequests
        {
            //
            // list of user ids that we need to request the
            // server to get new profiles
            //
            public FastLookupList<long> MissingProfileIDs;

            //
            // dictionary of userid -> local public profile object for each user
            // that has been cached
            //
            public Dictionary<long, ServicePublicProfile> ExistingProfiles;
        }

        #endregion

        private delegate void UpdateUserTranslator<T>(T converted) where T : ServiceUserInfo;

        private enum ValidateObjectStatus
        {
            New = 0,
            Present = 1,
            Missing = 2,
        }

        /// <summary>
        /// Indexes the root's albums into a fresh context, runs the album handlers in order, then
        /// ReconcileUpdates, and finally sorts root.Albums. All of this runs in one transaction
        /// that is committed only when every step returns success.
        /// </summary>
        private MediaService.ReturnCode UpdateAlbums(DataConnection dc, LocalRoot root, MediaService.SynchronizeClientResults results)
        {
            ValidateAlbumsContext vac = new ValidateAlbumsContext();

            int localOnly = 0;
            int objectCount = 0;
            int present = 0;

            // The Contains checks keep a repeated root entry from being indexed twice, while the
            // counters still count every entry.
            foreach (LocalAlbum album in root.Albums)
            {
                if (album.ServiceID == null)
                {
                    localOnly++;

                    if (!vac.LocalOnlyAlbums.Contains(album))
                        vac.LocalOnlyAlbums.Add(album);
                }
                else
                {
                    if (!vac.LocalAlbums.ContainsKey((long)album.ServiceID))
                        vac.LocalAlbums.Add((long)album.ServiceID, album);
                }

                objectCount++;
                if (album.IsPresent)
                    present++;

                if (!vac.LocalAlbumLookup.ContainsKey(album.UniqueID))
                    vac.LocalAlbumLookup.Add(album.UniqueID, album);
            }

            LogInfo("UpdateAlbums", "beginning update albums... {0} local only, {1} present, {2} local total", localOnly, present, objectCount);

            // Enter transaction
            using (IDbTransaction tx = dc.BeginTransaction())
            {
                // Set only after Commit. The finally block rolls back while it is false, which
                // covers both thrown exceptions and the early returns below.
                bool transactionComplete = false;

                // Handler order matters. New albums are indexed first so that later steps find
                // them. Dead and local-only albums are removed before updates, and their sections
                // and images go into the Removed maps. HandleUpdatedAlbums then adds and removes
                // further entries, and ReconcileUpdates runs last because it consumes everything
                // the earlier steps queued.
                try
                {
                    //
                    // Handles new albums, and transactions images/sections on new albums
                    //
                    MediaService.ReturnCode returnCode = HandleNewAlbums(dc, root, results.new_albums, vac);
                    Assert("UpdateAlbums", returnCode == ReturnCode.Success, "HandleNewAlbums return code = {0}", returnCode);

                    if (returnCode != ReturnCode.Success)
                        return returnCode;

                    //
                    // Handles killing local albums that the service says are dead
                    //
                    returnCode = HandleDeadAlbums(dc, root, results.deleted_albums, vac);
                    Assert("UpdateAlbums", returnCode == ReturnCode.Success, "HandleDeadAlbums return code = {0}", returnCode);

                    if (returnCode != ReturnCode.Success)
                        return returnCode;

                    //
                    // Handles killing albums that don't have an id but don't have any pending operations, because
                    // this means they were killed by previous user action
                    //
                    returnCode = HandleLocalOnlyAlbums(dc, root, vac);
                    Assert("UpdateAlbums", returnCode == ReturnCode.Success, "HandleLocalOnlyAlbums return code = {0}", returnCode);

                    if (returnCode != ReturnCode.Success)
                        return returnCode;

                    //
                    // Handles updating albums with the right order, etc
                    //
                    returnCode = HandleUpdatedAlbums(dc, root, results.outdated_albums, vac);
                    Assert("UpdateAlbums", returnCode == ReturnCode.Success, "HandleUpdatedAlbums return code = {0}", returnCode);

                    if (returnCode != ReturnCode.Success)
                        return returnCode;

                    //
                    // Handles doing the deletes, adds, and order fixups
                    //
                    returnCode = ReconcileUpdates(dc, root, vac);
                    Assert("UpdateAlbums", returnCode == ReturnCode.Success, "ReconcileUpdates return code = {0}", returnCode);

                    if (returnCode != ReturnCode.Success)
                        return returnCode;

                    // Sorting happens after reconciliation, so the final order covers both added
                    // and removed albums.
                    root.SortAlbums();

                    tx.Commit();

                    transactionComplete = true;
                }
                catch (Exception e)
                {
                    LogError("UpdateAlbums", "exception: {0}", e.ToString());
                    // The exception is logged and rethrown. The finally block still rolls back,
                    // and Validate's own handler reports it.
                    throw;
                }
                finally
                {
                    if (!transactionComplete)
                    {
                        LogError("UpdateAlbums", "early exit or failure - rolling back changes");
                        tx.Rollback();
                    }
                }
            }

            LogInfo("UpdateAlbums", "...finishing album updates");

            return MediaService.ReturnCode.Success;
        }

        /// <summary>
        /// Queues a service image for addition to a section and returns the local object. If the
        /// image id already maps to a local image with a pending remove or a pending SectionID
        /// update, that stored image is returned instead and nothing is queued. Otherwise the
        /// converted image goes into vac.AddedImages by service id, and ReconcileUpdates later
        /// gives it a UniqueID and stores it.
        /// </summary>
        private LocalImage AddImage(DataConnection dc, LocalSection section, MediaService.ImageInfo imageInfo, ValidateAlbumsContext vac)
        {
            // The work queue is asked first for the local id and the data cache second. Only the
            // first entry of the returned array is used.
            long?[] uniqueIds = Cache.WorkQueue.GetUniqueIDs<LocalImage>(dc, imageInfo.image_id);
            if (uniqueIds[0] == null)
                uniqueIds[0] = Cache.DataCache.GetUniqueID<LocalImage>(dc.Command, imageInfo.image_id);

            if (uniqueIds[0] != null)
            {
                long uniqueId = (long)uniqueIds[0];

                if (Cache.WorkQueue.HasPendingChange<LocalImage>(uniqueId, ChangeType.Remove))
                {
                    LogInfo("AddImage", "skipping image {0}/{1} ({2}) because it has a pending remove", imageInfo.image_id, uniqueId, imageInfo.original_filename);
                    return Cache.DataCache.GetObject<LocalImage>(dc, uniqueId, 1);
                }

                if (Cache.WorkQueue.HasPendingChange<LocalImage>(uniqueId, ChangeType.Update, "SectionID"))
                {
                    LogInfo("AddImage", "skipping image {0}/{1} ({2}) because it has a pending move (??)", imageInfo.image_id, uniqueId, imageInfo.original_filename);
                    return Cache.DataCache.GetObject<LocalImage>(dc, uniqueId, 1);
                }

                // Reaching here means the service calls the image new while a local image with
                // that id has neither a pending remove nor a pending move. The assert records that
                // in the log, and the image is queued as new anyway.
                Assert("AddImage", uniqueIds[0] == null, "service gave new image {0} ({1}), but we had as image {2} with no pending removes - somehow we lost it?", imageInfo.image_id, imageInfo.original_filename, (long)uniqueIds[0]);
            }

            LocalImage image = Cache.DataCache.ConvertFrom<LocalImage, MediaService.ImageInfo>(imageInfo);

            // AlbumID and SectionID are set from the local section, so the image points at its
            // local parent even before the section itself is stored.
            image.AlbumID = section.AlbumID;
            image.SectionID = section.UniqueID;
            image.ChildFillDepth = 1;

            // Renditions are converted but get no ids here. ReconcileUpdates assigns them when the
            // image is stored.
            foreach (MediaService.ImageRendition serviceRendition in imageInfo.renditions)
            {
                LocalImageRendition rendition = Cache.DataCache.ConvertFrom<LocalImageRendition, MediaService.ImageRendition>(serviceRendition);

                image.Renditions.Add(rendition);
            }

            // Indexer assignment: a second info with the same image id replaces the earlier queued
            // image.
            vac.AddedImages[imageInfo.image_id] = image;

            return image;
        }

        /// <summary>
        /// Queues every image of a service section through AddImage and maps each service info to
        /// the local image it produced. Images are queued only when the section carries a complete
        /// info list, meaning its length equals num_images. Otherwise the section gets an empty
        /// order and zero size. The method always returns true.
        /// </summary>
        private bool AddSectionImages(DataConnection dc, LocalSection section, MediaService.Section serviceSection, ValidateAlbumsContext vac, out Dictionary<MediaService.ImageInfo, LocalImage> newImageMapping)
        {
            newImageMapping = new Dictionary<MediaService.ImageInfo, LocalImage>();

            if (serviceSection.image_infos != null && serviceSection.image_infos.Length == serviceSection.num_images)
            {
                LogInfo("AddSectionImages", "queueing add of {0} images to section {1} ({2})...", serviceSection.num_images, serviceSection.section_id, serviceSection.name);

                foreach (MediaService.ImageInfo imageInfo in serviceSection.image_infos)
                {
                    LocalImage image = AddImage(dc, section, imageInfo, vac);
                    newImageMapping[imageInfo] = image;
                }
            }
            else
            {
                // Example: num_images 5 with only 2 infos, or no infos at all, takes this branch,
                // and the mapping stays empty.
                section.LocalOrder = String.Empty;
                section.LocalSize = 0;
            }

            section.ChildFillDepth = 2;

            return true;
        }

        /// <summary>
        /// Example: sections with 3 of 3 infos and 0 of 0 infos give true. A section with 2 infos
        /// out of 5 gives false. An album with no sections gives true.
        /// </summary>
        private bool DoesAlbumHaveContents(MediaService.Album album)
        {
            foreach (MediaService.Section section in album.sections)
            {
                // A section without image_infos means the album has no contents.
                if (section.image_infos == null || section.num_images != section.image_infos.Length)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Creates local albums for the service's new albums with fresh UniqueIDs and queues their
        /// sections and images in the context. It resolves album and section lead images to local
        /// ids where those images were queued, then stores the album record. Albums already known
        /// locally with a pending remove are skipped. The method always returns Success.
        /// </summary>
        private MediaService.ReturnCode HandleNewAlbums(DataConnection dc, LocalRoot root, MediaService.Album[] newAlbums, ValidateAlbumsContext vac)
        {
            if (newAlbums == null || newAlbums.Length == 0)
            {
                LogInfo("HandleNewAlbums", "no new albums - skipping");
                return MediaService.ReturnCode.Success;
            }

            LogInfo("HandleNewAlbums", "beginning addition of {0} new albums...", newAlbums.Length);

            foreach (MediaService.Album serviceAlbum in newAlbums)
            {
                long?[] uniqueIds = Cache.WorkQueue.GetUniqueIDs<LocalAlbum>(dc, serviceAlbum.album_id);
                if (uniqueIds[0] == null)
                    uniqueIds[0] = Cache.DataCache.GetUniqueID<LocalAlbum>(dc.Command, serviceAlbum.album_id);

                if (uniqueIds[0] != null)
                {
                    long uniqueId = (long)uniqueIds[0];

                    if (Cache.WorkQueue.HasPendingChange<LocalAlbum>(uniqueId, ChangeType.Remove))
                    {
                        LogInfo("HandleNewAlbums", "skipping album {0}/{1} ({2}) because it has a pending remove", serviceAlbum.album_id, uniqueId, serviceAlbum.name);
                        continue;
                    }

                    // As in AddImage, reaching here means the album exists locally without a
                    // pending remove. The assert only logs this and processing continues.
                    Assert("HandleNewAlbums", uniqueIds[0] == null, "service gave new album {0} ({1}), but we had as album {2} with no pending removes - somehow we lost it?", serviceAlbum.album_id, serviceAlbum.name, (long)uniqueIds[0]);
                }

                bool hasContents = DoesAlbumHaveContents(serviceAlbum);

                LocalAlbum album = dc.DataCache.ConvertFrom<LocalAlbum, MediaService.Album>(serviceAlbum);
                album.ChildFillDepth = 1;
                // The album's id comes from the data cache, while sections and images get theirs
                // from Cache.AllocateID.
                album.UniqueID = dc.DataCache.AllocateID();
                // An album counts as present only when every section came with its full image
                // list. Present albums get ChildFillDepth 3 and the others 1.
                album.IsPresent = hasContents;

                if (album.IsPresent)
                    album.ChildFillDepth = 3;
                else
                    album.ChildFillDepth = 1;

                // album.LeadImage here is what ConvertFrom produced from the service album. Only
                // its service id is kept, and a new reference with the local id is built after the
                // sections.
                long? serviceLeadImageId = null;
                if (album.LeadImage != null)
                    serviceLeadImageId = album.LeadImage.ServiceID;

                long? localLeadImageId = null;

                LogInfo("HandleNewAlbums", "adding album {0}/{1} ({2})...", album.ServiceID, album.UniqueID, album.Name);
                // Indexing the new album now lets ReconcileUpdates find it by UniqueID when it
                // attaches sections and images.
                vac.LocalAlbums.Add((long)album.ServiceID, album);
                vac.LocalAlbumLookup.Add(album.UniqueID, album);

                //
                // Add new sections
                //

                foreach (MediaService.Section serviceSection in serviceAlbum.sections)
                {
                    vac.RemoteSections[serviceSection.section_id] = serviceSection;

                    LocalSection section = dc.DataCache.ConvertFrom<LocalSection, MediaService.Section>(serviceSection);
                    section.ChildFillDepth = 0;

                    section.AlbumID = album.UniqueID;
                    section.UniqueID = Cache.AllocateID();

                    // Sections of a new album always go to AddedSections, so a matching entry in
                    // RemovedSections from another album turns into a move.
                    vac.AddedSections.Add((long)section.ServiceID, section);
                    vac.UnorderedSections[section] = null;

                    LogInfo("HandleNewAlbums", "queueing add of section {0} ({1}) to album {2}", section.ServiceID, section.Name, album.UniqueID);

                    Dictionary<MediaService.ImageInfo, LocalImage> newImageMapping;

                    bool success = AddSectionImages(dc, section, serviceSection, vac, out newImageMapping);
                    Assert("HandleNewAlbums", success, "unable to queue add of new images to new section {0} ({1}) in album {2}", section.ServiceID, section.Name, album.UniqueID);

                    // findLocalLeadImageId stays true until some section yields the album's lead
                    // image, so later sections stop looking for it once it is found.
                    bool findLocalLeadImageId = serviceLeadImageId != null && localLeadImageId == null;
                    bool findSectionLeadImageId = serviceSection.lead_image_id != null;

                    if (serviceSection.image_infos != null)
                    {
                        if (findLocalLeadImageId || findSectionLeadImageId)
                        {
                            for (int i = 0; i < serviceSection.image_infos.Length; i++)
                            {
                                // Example: album lead 900 and section lead 901. The scan stops as
                                // soon as infos 900 and 901 have both matched in this section, or
                                // else after the last info.
                                if (findLocalLeadImageId && serviceSection.image_infos[i].image_id == (long)serviceLeadImageId)
                                {
                                    LocalImage img;
                                    if (newImageMapping.TryGetValue(serviceSection.image_infos[i], out img))
                                    {
                                        localLeadImageId = img.UniqueID;
                                        findLocalLeadImageId = false;
                                    }
                                }

                                if (findSectionLeadImageId && serviceSection.image_infos[i].image_id == serviceSection.lead_image_id)
                                {
                                    LocalImage sectionImage;
                                    if (newImageMapping.TryGetValue(serviceSection.image_infos[i], out sectionImage) && serviceSection.lead_image_id == serviceLeadImageId)
                                    {
                                        // A matched section lead image that is also the album's
                                        // lead image sets the album's local lead image.
                                        localLeadImageId = sectionImage.UniqueID;
                                        findLocalLeadImageId = false;
                                    }

                                    // The section lead reference is built even when no local image
                                    // was mapped, in which case its local id is null.
                                    section.LeadImage = new ServiceReference(typeof(LocalImage), serviceSection.lead_image_id, sectionImage != null ? (long?)sectionImage.UniqueID : null);
                                    findSectionLeadImageId = false;
                                }

                                if (!findLocalLeadImageId && !findSectionLeadImageId)
                                    break;
                            }
                        }
                    }
                }

                
                if (serviceLeadImageId != null)
                    album.LeadImage = new ServiceReference(typeof(LocalImage), serviceLeadImageId, localLeadImageId);

                bool success2 = dc.DataCache.AddObject<LocalAlbum>(dc, album);
                Assert("HandleNewAlbums", success2, "unable to add new album {0} ({1})", album.ServiceID.Value, album.Name);

                // Only a stored album joins root.Albums and is queued for section ordering.
                if (success2)
                {
                    root.Albums.Add(album);

                    if (!vac.UnorderedAlbums.ContainsKey(album))
                        vac.UnorderedAlbums.Add(album, null);
                }
                else
                {
                    LogError("HandleNewAlbums", "unable to add new album {0} ({1}) - we'll pretend we didn't see it", album.ServiceID.Value, album.Name);
                }               
            }

            LogInfo("HandleNewAlbums", "...finished adding new albums");

            return MediaService.ReturnCode.Success;
        }

        /// <summary>
        /// Keeps each local-only album that still has a pending Add in the work queue and sends the
        /// rest to InnerRemoveAlbum. It always returns Success.
        /// </summary>
        private MediaService.ReturnCode HandleLocalOnlyAlbums(DataConnection dc, LocalRoot root, ValidateAlbumsContext vac)
        {
            if (vac.LocalOnlyAlbums.Count == 0)
                return MediaService.ReturnCode.Success;

            LogInfo("HandleLocalOnlyAlbums", "beginning cleanup of {0} local only albums...", vac.LocalOnlyAlbums.Count);

            foreach (LocalAlbum album in vac.LocalOnlyAlbums)
            {
                bool hasPendingAdd = Cache.WorkQueue.HasPendingChange<LocalAlbum>(album.UniqueID, ChangeType.Add);

                // this shouldn't ever happen
                Assert("HandleLocalOnlyAlbums", hasPendingAdd, "Local only album with no pending changes {0}/{1} - we messed up!", album.UniqueID, album.Name);

                if (hasPendingAdd)
                {
                    LogInfo("HandleLocalOnlyAlbums", "album {0} has pending add - ignoring", album.UniqueID);
                    continue;
                }

                LogInfo("HandleLocalOnlyAlbums", "album {0} has no pending add - dead!", album.UniqueID);
                   
                InnerRemoveAlbum(dc, root, album, vac);
            }

            LogInfo("HandleLocalOnlyAlbums", "...finished cleaning up albums");

            return MediaService.ReturnCode.Success;
        }

        /// <summary>
        /// Looks up each deleted id among the albums that have a service id. Ids with no local
        /// album are logged and skipped, and found albums go through InnerRemoveAlbum.
        /// </summary>
        private MediaService.ReturnCode HandleDeadAlbums(DataConnection dc, LocalRoot root, long[] deadAlbumIds, ValidateAlbumsContext vac)
        {
            if (deadAlbumIds == null || deadAlbumIds.Length == 0)
            {
                LogInfo("HandleDeadAlbums", "no dead albums - skipping");
                return MediaService.ReturnCode.Success;
            }

            LogInfo("HandleDeadAlbums", "beginning deletion of {0} dead albums...", deadAlbumIds.Length);

            foreach (long deadId in deadAlbumIds)
            {
                if (!vac.LocalAlbums.TryGetValue(deadId, out LocalAlbum album))
                {
                    LogError("HandleDeadAlbums", "unable to delete dead album {0} - local not found", deadId);
                    continue;
                }

                LogInfo("HandleDeadAlbums", "queuing deletion of dead album {0}/{1} ({2})", deadId, album.UniqueID, album.Name);

                InnerRemoveAlbum(dc, root, album, vac);
            }

            LogInfo("HandleDeadAlbums", "...finished deleting albums");

            return MediaService.ReturnCode.Success;
        }

        /// <summary>
        /// Detaches an album from the root and the context and records its contents for deletion.
        /// Sections and images with a service id go to the Removed maps, where a matching addition
        /// elsewhere turns them into moves. Local-only ones go to the Dead lists. The store itself
        /// changes only later, in ReconcileUpdates. The method always returns true.
        /// </summary>
        private bool InnerRemoveAlbum(DataConnection dc, LocalRoot root, LocalAlbum album, ValidateAlbumsContext vac)
        {
            // A present album is reloaded three levels deep, so its sections and their images are
            // available before they are listed.
            if (album.IsPresent)
                album = dc.DataCache.GetObject<LocalAlbum>(dc, album.UniqueID, 3);

            root.Albums.Remove(album);

            int imagesRemoved = 0;

            foreach (LocalSection section in album.Sections)
            {
                if (section.ServiceID != null)
                    vac.RemovedSections[(long)section.ServiceID] = section;
                else
                    vac.DeadSections.Add(section.UniqueID);

                // Images are listed only for present albums, so a non-present album's images are
                // not queued for deletion here.
                if (album.IsPresent)
                {
                    foreach (LocalImage image in section.Images)
                    {
                        imagesRemoved++;

                        if (image.ServiceID != null)
                            vac.RemovedImages[(long)image.ServiceID] = image;
                        else
                            vac.DeadImages.Add(image);
                    }
                }

                section.RemoveFromMemoryCache();
            }

            album.RemoveFromMemoryCache();

            LogInfo("InnerRemoveAlbum", "album {0}/{1} contained {2} sections and {3} images (was present: {4})", album.ServiceID, album.UniqueID, album.Sections.Count, imagesRemoved, album.IsPresent ? "true" : "false");

            vac.DeadAlbums.Add(album.UniqueID);

            // After this, later steps in the same pass no longer find the album by service id or
            // by UniqueID.
            if (album.ServiceID != null)
                vac.LocalAlbums.Remove((long)album.ServiceID);

            vac.LocalAlbumLookup.Remove(album.UniqueID);

            return true;
        }

        /// <summary>
        /// Handles each outdated album. It queues the album for reordering, matches service
        /// sections to local ones by service id, and updates matched sections through
        /// HandleUpdatedSection. It queues unmatched service sections as additions and marks local
        /// sections the service dropped as removed. It then copies album properties and records the
        /// new version. The method always returns Success.
        /// </summary>
        private MediaService.ReturnCode HandleUpdatedAlbums(DataConnection dc, LocalRoot root, MediaService.Album[] updatedAlbums, ValidateAlbumsContext vac)
        {
            if (updatedAlbums == null || updatedAlbums.Length == 0)
            {
                LogInfo("HandleUpdatedAlbums", "no updated albums - skipping");
                return MediaService.ReturnCode.Success;
            }

            LogInfo("HandleUpdatedAlbums", "beginning update of {0} updated albums...", updatedAlbums.Length);

            foreach (MediaService.Album serviceAlbum in updatedAlbums)
            {
                bool hadUpdatedContents = false;

                Assert("HandleUpdatedAlbums", vac.LocalAlbums.ContainsKey(serviceAlbum.album_id), "LocalAlbums dictionary does not contain album " + serviceAlbum.album_id);

                LocalAlbum localAlbum = vac.LocalAlbums[serviceAlbum.album_id];
                if (localAlbum == null)
                {
                    LogError("HandleUpdatedAlbums", "album {0} ({1}) changed but we don't have - should have been in new list!", serviceAlbum.album_id, serviceAlbum.name);
                    continue;
                }

                if (!vac.UnorderedAlbums.ContainsKey(localAlbum))
                    vac.UnorderedAlbums.Add(localAlbum, null);

                LogInfo("HandleUpdatedAlbums", "album {0}/{1} ({2}) changed from version {3} to version {4}", localAlbum.ServiceID, localAlbum.UniqueID, localAlbum.Name, localAlbum.Version, serviceAlbum.version);

                LocalAlbum convertedAlbum = dc.DataCache.ConvertFrom<LocalAlbum, MediaService.Album>(serviceAlbum);

                //
                // Build dictionary of sections by service id to make finding updated sections faster
                //
                Dictionary<long, LocalSection> localSections = new Dictionary<long, LocalSection>(localAlbum.Sections.Count);

                // native lookup from local album
                foreach (LocalSection section in localAlbum.Sections)
                {
                    if (section.ServiceID != null)
                        localSections[(long)section.ServiceID] = section;
                }

                long? serviceLeadImageId = serviceAlbum.lead_image_id;
                long? localLeadImageId = null;

                LogInfo("HandleUpdatedAlbums", "album {0}/{1} has {2} sections locally and {3} sections remotely", localAlbum.ServiceID, localAlbum.UniqueID, localAlbum.Sections.Count, serviceAlbum.sections.Length);

                foreach (MediaService.Section serviceSection in serviceAlbum.sections)
                {
                    vac.RemoteSections[serviceSection.section_id] = serviceSection;

                    LocalSection convertedSection = dc.DataCache.ConvertFrom<LocalSection, MediaService.Section>(serviceSection);

                    Assert("HandleUpdatedAlbums", convertedSection != null, "convertedSection is null - could not convert");

                    if (convertedSection == null)
                        continue;

                    LocalSection updatedSection;

                    if (!localSections.TryGetValue(serviceSection.section_id, out updatedSection))
                    {
                        // A service section not found in this album is looked up by id. A queued
                        // remove or a queued AlbumID update for it means a local change is
                        // pending, so the service copy is not added.
                        long?[] uids = Cache.WorkQueue.GetUniqueIDs<LocalSection>(dc, serviceSection.section_id);
                        if (uids[0] == null)
                            uids[0] = Cache.DataCache.GetUniqueID<LocalSection>(dc.Command, serviceSection.section_id);

                        if (uids[0] != null)
                        {
                            long uniqueId = (long)uids[0];

                            if (Cache.WorkQueue.HasPendingChange<LocalSection>(uniqueId, ChangeType.Remove))
                            {
                                LogInfo("HandleUpdatedAlbums", "skipping section {0}/{1} ({2}) because it has a pending remove", serviceSection.section_id, uniqueId, serviceSection.name);
                                continue;
                            }

                            if (Cache.WorkQueue.HasPendingChange<LocalSection>(uniqueId, ChangeType.Update, "AlbumID"))
                            {
                                LogInfo("HandleUpdatedAlbums", "skipping section {0}/{1} ({2}) because it has a pending move (??)", serviceSection.section_id, uniqueId, serviceSection.name);
                                continue;
                            }

                            Assert("HandleUpdatedAlbums", uids[0] == null, "service gave new section {0} ({1}), but we had as section {2} with no pending removes - somehow we lost it?", serviceSection.section_id, serviceSection.name, (long)uids[0]);
                        }

                        // queue add for session & all subsequent
                        convertedSection.ChildFillDepth = 0;

                        // A new section gets this album's UniqueID and a fresh UniqueID of its
                        // own, so ReconcileUpdates can attach it through LocalAlbumLookup.
                        convertedSection.AlbumID = localAlbum.UniqueID;
                        convertedSection.UniqueID = Cache.AllocateID();

                        // If the same section id was removed from another album, ReconcileUpdates
                        // pairs the two as a move.
                        vac.AddedSections[(long)convertedSection.ServiceID] = convertedSection;
                        updatedSection = convertedSection;

                        LogInfo("HandleUpdatedAlbums", "queuing remote only section {0} ({1}) for addition to album {2}", convertedSection.ServiceID, convertedSection.Name, localAlbum.UniqueID);

                        bool success = AddSectionImages(dc, updatedSection, serviceSection, vac, out Dictionary<MediaService.ImageInfo, LocalImage> newImages);
                        Assert("HandleUpdatedAlbums", success, "unable to queue add of new images to new section {0} ({1}) in album {2}", convertedSection.ServiceID.Value, convertedSection.Name, localAlbum.UniqueID);

                        if (!success)
                            hadUpdatedContents = true;
                    }
                    else
                    {
                        // removefrom struct for session, slowly update server over time
                        localSections.Remove(serviceSection.section_id);

                        // A false result, meaning a failed section commit, marks the album so that
                        // its version is not advanced.
                        bool success = HandleUpdatedSection(dc, root, updatedSection, serviceSection, convertedSection, vac);
                        if (!success)
                            hadUpdatedContents = true;
                    }

                    // The album's lead image is searched in each section's current image list
                    // until one match is found.
                    if (serviceLeadImageId != null && localLeadImageId == null)
                    {
                        foreach (LocalImage image in updatedSection.Images)
                        {
                            if (image.ServiceID == serviceLeadImageId)
                            {
                                localLeadImageId = image.UniqueID;
                                break;
                            }
                        }
                    }

                    vac.UnorderedSections[updatedSection] = null;
                }

                if (serviceLeadImageId != null)
                    convertedAlbum.LeadImage = new ServiceReference(typeof(LocalImage), serviceLeadImageId, localLeadImageId);

                //
                // Based on sections that we know about in our database but the
                // server doesn't, remove any local sections
                //
                foreach (LocalSection foundSection in localSections.Values)
                {
                    // Sections left in the map are local ones the service did not list.
                    bool hasId = foundSection.ServiceID != null;

                    if (!hasId)
                    {
                        bool hasPendingAdd = Cache.WorkQueue.HasPendingChange<LocalSection>(foundSection.UniqueID, ChangeType.Add);

                        //
                        // We validated earlier that all sections without ids have some pending change, so
                        // this actually shouldn't happen now
                        //
                        Assert("HandleUpdatedAlbums", hasPendingAdd, "had local only section {0} ({1}) with no pending adds - we screwed up!", foundSection.UniqueID, foundSection.Name);

                        if (!hasPendingAdd)
                        {
                            LogError("HandleUpdatedAlbums", "local only section {0} ({1}) had no pending adds - we screwed up!", foundSection.UniqueID, foundSection.Name);
                            localAlbum.Sections.Remove(foundSection);
                            vac.DeadSections.Add(foundSection.UniqueID);
                        }
                        else
                        {
                            LogInfo("HandleUpdatedAlbums", "local only section {0} ({1}) found with pending adds - ignoring", foundSection.UniqueID, foundSection.Name);
                        }
                    }
                    else
                    {
                        LogInfo("HandleUpdatedAlbums", "section {0}/{1} not found remotely - removing as if dead", (long)foundSection.ServiceID, foundSection.UniqueID);
                        // Recorded as removed rather than deleted at once, so a section the
                        // service moved to another album becomes a move in ReconcileUpdates.
                        vac.RemovedSections[(long)foundSection.ServiceID] = foundSection;
                    }
                }

                //
                // Update album properties
                //
                using (UpdateContext updateContext = new UpdateContext(localAlbum))
                {
                    // Version is excluded here and written through UpdateVersions below.
                    // LocalOrder is rebuilt in ReconcileUpdates. Properties with pending local
                    // updates are also left out.
                    string[] propertiesToCopy = GetPropertiesWithoutChanges<LocalAlbum>(localAlbum.UniqueID, new string[]
                    {
                        "UniqueID",
                        "PrimaryKey",
                        "ServiceID",
                        "IsPresent",
                        "LocalOrder",
                        "Version"
                    });

                    vac.AlbumCopier(convertedAlbum, localAlbum, propertiesToCopy);

                    LogInfo("HandleUpdatedAlbums", "album {0}/{1} itself had {2} changes", localAlbum.ServiceID, localAlbum.UniqueID, updateContext.Changes.Count);

                    bool success = updateContext.Commit<LocalAlbum>(dc);
                    Assert("HandleUpdatedAlbums", success, "unable to update album {0}/{1}", (long)localAlbum.ServiceID, localAlbum.UniqueID);
                }

                // The version advances only when every section step succeeded. Otherwise the
                // client keeps reporting the old version on the next pass.
                if (!hadUpdatedContents)
                {
                    // updated version
                    Cache.WorkQueue.UpdateVersions<LocalAlbum>(dc, new long[] { localAlbum.UniqueID }, new int[] { convertedAlbum.Version });
                }
                else
                {
                    LogError("HandleUpdatedAlbums", "somewhere along the lines we failed, so nopping version change for album {0}/{1}", (long)localAlbum.ServiceID, localAlbum.UniqueID);
                }
            }

            LogInfo("HandleUpdatedAlbums", "...finished update of updated albums");

            return MediaService.ReturnCode.Success;
        }

        /// <summary>
        /// Brings one existing local section in line with its service record. Matching images are
        /// updated through UpdateImage, new ones are queued through AddImage, and images the
        /// service dropped are marked removed unless they are local-only with a pending add. It
        /// then copies section properties, skipping those with pending local changes. It returns
        /// false only when that commit fails, and null inputs return true without doing anything.
        /// </summary>
        private bool HandleUpdatedSection(DataConnection dc, LocalRoot root, LocalSection section, MediaService.Section serviceSection, LocalSection convertedSection, ValidateAlbumsContext vac)
        {
            Assert("HandleUpdatedSection", section != null, "section is null");
            Assert("HandleUpdatedSection", serviceSection != null, "serviceSection is null");
            Assert("HandleUpdatedSection", convertedSection != null, "convertedSection is null");

            if (section == null || serviceSection == null || convertedSection == null)
                return true;

            LogInfo("HandleUpdatedSection", "beginning update of section {0}.{1}/{2}.{3}...", section.AlbumID, section.UniqueID, serviceSection.album_id, serviceSection.section_id);

            // Starts as every local image. Each match removes one, so what remains at the end was
            // not in the service list.
            List<LocalImage> deadLocalImages = new List<LocalImage>(section.Images);

            //
            // Build list of existing images
            //
            Dictionary<long, LocalImage> localImages = new Dictionary<long, LocalImage>(deadLocalImages.Count);

            foreach (LocalImage image in deadLocalImages)
            {
                if (image.ServiceID != null)
                    localImages[(long)image.ServiceID] = image;
            }

            LogInfo("HandleUpdatedSection", "local section has {0} images, remote section has {1} images", deadLocalImages.Count, serviceSection.image_infos.Length);

            long? remoteLeadImageId = serviceSection.lead_image_id;
            long? localLeadImageId = null;

            foreach (MediaService.ImageInfo serviceImage in serviceSection.image_infos)
            {
                LocalImage localImage;

                if (localImages.TryGetValue(serviceImage.image_id, out localImage))
                {
                    // we have this image already - remove from list
                    deadLocalImages.Remove(localImage);

                    LogInfo("HandleUpdatedSection", "found local image in remote: {0}.{1}.{2}/{3}.{4}.{5}", localImage.AlbumID, localImage.SectionID, localImage.UniqueID, serviceImage.album_id, serviceImage.section_id, serviceImage.image_id);

                    // The lead image resolves to the local id of whichever image carries the
                    // service lead id, whether it is an existing image or a newly queued one.
                    if (remoteLeadImageId == serviceImage.image_id)
                        localLeadImageId = localImage.UniqueID;

                    UpdateImage(dc, localImage, serviceImage, vac);
                }
                else
                {
                    LogInfo("HandleUpdatedSection", "new image in remote: {0}.{1}.{2} - queuing add", serviceImage.album_id, serviceImage.section_id, serviceImage.image_id);

                    LocalImage image = AddImage(dc, section, serviceImage, vac);
                    if (remoteLeadImageId == serviceImage.image_id)
                        localLeadImageId = image.UniqueID;
                }
            }

            // Example: local images A and B with service ids and C without; the service lists only
            // A. B goes to RemovedImages, and C stays if it has a pending add.
            foreach (LocalImage localImage in deadLocalImages)
            {
                if (localImage.ServiceID == null)
                {
                    bool hasAdd = Cache.WorkQueue.HasPendingChange<LocalImage>(localImage.UniqueID, ChangeType.Add);

                    Assert("HandleUpdatedSection", hasAdd, "had local only image {0} with no pending adds - we screwed up!", localImage.UniqueID);

                    if (!hasAdd)
                    {
                        LogError("HandleUpdatedSection", "local only image {0} had no pending adds - we screwed up!", localImage.UniqueID);
                        vac.DeadImages.Add(localImage);
                        section.Images.Remove(localImage);
                    }
                    else
                    {
                        LogInfo("HandleUpdatedSection", "local only image {0} found with pending adds - ignoring", localImage.UniqueID);
                    }
                }
                else
                {
                    LogInfo("HandleUpdatedSection", "image {0}/{1} not found remotely - removing as if dead", (long)localImage.ServiceID, localImage.UniqueID);
                    vac.RemovedImages[(long)localImage.ServiceID] = localImage;
                }
            }

            if (remoteLeadImageId != null)
                convertedSection.LeadImage = new ServiceReference(typeof(LocalImage), remoteLeadImageId, localLeadImageId);

            // Queued so that ReconcileUpdates recomputes order, size and count after all adds and
            // removals.
            vac.UnorderedSections[section] = null;

            using (UpdateContext updateContext = new UpdateContext(section))
            {
                // AlbumID and LocalOrder are excluded. ReconcileUpdates sets AlbumID on moves and
                // rebuilds LocalOrder.
                string[] propertiesToCopy = GetPropertiesWithoutChanges<LocalSection>(section.UniqueID, new string[]
                {
                    "UniqueID",
                    "PrimaryKey",
                    "ServiceID",
                    "AlbumID",
                    "LocalOrder"
                });

                vac.SectionCopier(convertedSection, section, propertiesToCopy);

                LogInfo("HandleUpdatedSection", "section {0}/{1} itself had {2} changes", (long)section.ServiceID, section.UniqueID, updateContext.Changes.Count);

                bool success = updateContext.Commit<LocalSection>(dc);

                Assert("HandleUpdatedSection", success, "unable to update section {0}/{1} in album {2}", (long)section.ServiceID, section.UniqueID, section.UniqueID);
                if (!success)
                    return false;
            }

            LogInfo("HandleUpdatedSection", "...finished update of section {0}", section.UniqueID);

            return true;
        }

        /// <summary>
        /// Copies service values onto one local image, records its new version, and reconciles its
        /// renditions by type and quality. Matched renditions are updated, and unmatched
        /// service-backed ones are deleted. Local-only ones are kept when a full-size upload or a
        /// pending add covers them, and new service renditions are added. The image is invalidated
        /// when anything changed. The method returns false only when the image commit fails.
        /// </summary>
        private bool UpdateImage(DataConnection dc, LocalImage image, MediaService.ImageInfo imageInfo, ValidateAlbumsContext vac)
        {
            LocalImage convertedImage = Cache.DataCache.ConvertFrom<LocalImage, MediaService.ImageInfo>(imageInfo);
            bool hadChanges = false;

            using (UpdateContext updateContext = new UpdateContext(image))
            {
                // The copy skips identity, parent and order fields and any property with a queued
                // local update.
                string[] propertiesToCopy = GetPropertiesWithoutChanges<LocalImage>(image.UniqueID, new string[]
                {
                    "UniqueID",
                    "PrimaryKey",
                    "ServiceID",
                    "AlbumID",
                    "SectionID",
                    "PendingImport",
                    "LocalOrder",
                    "Version"
                });

                vac.ImageCopier(convertedImage, image, propertiesToCopy);

                if (updateContext.Changes.Count > 0)
                {
                    LogInfo("UpdateImage", "image {0}/{1} itself had {2} changes", (long)image.ServiceID, image.UniqueID, updateContext.Changes.Count);

                    bool success = updateContext.Commit<LocalImage>(dc);

                    Assert("UpdateImage", success, "unable to update image {0}/{1} in album {2}.{3}", (long)image.ServiceID, image.UniqueID, image.AlbumID, image.UniqueID);
                    if (!success)
                        return false;

                    hadChanges = true;
                }
            }

            // The version is recorded even when no property changed.
            Cache.WorkQueue.UpdateVersions<LocalImage>(dc, new long[] { image.UniqueID }, new int[] { convertedImage.Version });

            // if a full size upload is already pending, local-only renditions are left alone
            bool imageHasFullSizePending = Cache.FullSizeQueue.IsPending(image.UniqueID);

            // When this is true, local renditions without a service id are kept, whatever the work
            // queue holds for them.
            if (imageHasFullSizePending)
            {
                LogInfo("UpdateImage", "image {0}/{1} has pending fullsize upload; will not remove renditions", (long)image.ServiceID, image.UniqueID);
            }

            // Starts as every service rendition. Each matched one is removed, so what remains are
            // renditions to add.
            List<MediaService.ImageRendition> deadRenditionUpdates = new List<MediaService.ImageRendition>(imageInfo.renditions);

            foreach (LocalImageRendition localRendition in image.Renditions)
            {
                // Import renditions are left alone: they are never matched, updated or deleted
                // here.
                if (localRendition.IsImport)
                    continue;

                MediaService.ImageRendition matchingRendition = null;

                foreach (MediaService.ImageRendition serviceRendition in deadRenditionUpdates)
                {
                    // A local and a service rendition match when both RenditionType and Quality
                    // are equal.
                    if (localRendition.RenditionType == serviceRendition.rendition_type &&
                        localRendition.Quality == serviceRendition.quality)
                    {
                        // update rendition
                        LocalImageRendition newRendition = Cache.DataCache.ConvertFrom<LocalImageRendition, MediaService.ImageRendition>(serviceRendition);

                        // Only identity fields and IsPresent are excluded, along with properties
                        // that have queued updates.
                        string[] propertiesToCopy = GetPropertiesWithoutChanges<LocalImageRendition>(localRendition.UniqueID, new string[]
                        {
                            "UniqueID",
                            "PrimaryKey",
                            "ServiceID",
                            "IsPresent"
                        });

                        using (UpdateContext updateContext = new UpdateContext(localRendition))
                        {
                            vac.RenditionCopier(newRendition, localRendition, propertiesToCopy);

                            if (updateContext.Changes.Count > 0)
                            {
                                LogInfo("UpdateImage", "rendition {0}.{1}/{2}.{3} ({4}-{5}) itself had {6} changes", localRendition.ImageID, localRendition.UniqueID, serviceRendition.image_id, serviceRendition.rendition_id, localRendition.RenditionType, localRendition.Quality, updateContext.Changes.Count);

                                bool success = updateContext.Commit<LocalImageRendition>(dc);

                                Assert("UpdateImage", success, "unable to update rendition {0}.{1}/{2}.{3} in album {4}.{5}", localRendition.ImageID, localRendition.UniqueID, serviceRendition.image_id, serviceRendition.rendition_id, image.AlbumID, image.SectionID);

                                hadChanges = true;
                            }
                        }

                        matchingRendition = serviceRendition;
                    }
                }

                if (matchingRendition != null)
                {
                    deadRenditionUpdates.Remove(matchingRendition);
                }
                else
                {
                    // A service-backed rendition the service no longer lists is deleted from the
                    // store and, when that succeeds, from the image.
                    if (localRendition.ServiceID != null)
                    {
                        //
                        // If we find the rendition went missing, remove it, and issue a delete
                        //
                        bool success = dc.DataCache.RemoveObject<LocalImageRendition>(dc, localRendition.UniqueID);
                        if (success)
                            image.Renditions.Remove(localRendition);

                        hadChanges = true;
                    }
                    else
                    {
                        //
                        // As soon as we download a rendition, we insert a LocalImageRendition, but no server
                        // update has been issued yet, so it doesn't have a service id yet - we nop here to ensure
                        // we don't delete/update the rendition we have for the session already (if we're running
                        // a revalidate in the middle of more downloads!)
                        //
                        if (!imageHasFullSizePending)
                        {
                            bool hasAdd = Cache.WorkQueue.HasPendingChange<LocalImageRendition>(localRendition.UniqueID, ChangeType.Add);

                            if (!hasAdd)
                            {
                                LogError("UpdateImage", "local only rendition {0}.{1} had no pending adds - we screwed up!", localRendition.ImageID, localRendition.UniqueID);
                                bool success = dc.DataCache.RemoveObject<LocalImageRendition>(dc, localRendition.UniqueID);
                                if (success)
                                    image.Renditions.Remove(localRendition);

                                hadChanges = true;
                            }
                            else
                            {
                                LogInfo("UpdateImage", "local only rendition {0}.{1} found with pending adds - ignoring", localRendition.ImageID, localRendition.UniqueID);
                            }
                        }
                    }
                }
            }

            foreach (MediaService.ImageRendition serviceRendition in deadRenditionUpdates)
            {
                // either small or medium with thumbnail supported is what was downloaded by default - since we don't know
                // what the quality of the downloaded rendition is, we have to assume medium with thumbnail is available
                bool hasMedium = false;
                // Example for the Medium case: if both Medium and MediumWithThumbnail remain,
                // Medium is not added and MediumWithThumbnail is.
                if (serviceRendition.rendition_type == MediaService.ImageRenditionType.Medium)
                {
                    foreach (MediaService.ImageRendition mediumRendition in deadRenditionUpdates)
                    {
                        if (mediumRendition.rendition_type == MediaService.ImageRenditionType.MediumWithThumbnail)
                        {
                            hasMedium = true;
                            break;
                        }
                    }
                }

                if (serviceRendition.rendition_type == MediaService.ImageRenditionType.Full)
                {
                    foreach (MediaService.ImageRendition mediumRendition in deadRenditionUpdates)
                    {
                        if (mediumRendition.rendition_type == MediaService.ImageRenditionType.Full)
                        {
                            hasMedium = true;
                            break;
                        }
                    }
                }

                if (!hasMedium)
                {
                    LocalImageRendition convertedRendition = Cache.DataCache.ConvertFrom<LocalImageRendition, MediaService.ImageRendition>(serviceRendition);

                    // A new rendition gets its id here and is linked to the image. It is removed
                    // from the list again if the store add fails.
                    convertedRendition.UniqueID = Cache.AllocateID();
                    convertedRendition.ImageID = image.UniqueID;

                    image.Renditions.Add(convertedRendition);

                    bool success = Cache.DataCache.AddObject<LocalImageRendition>(dc, convertedRendition);
                    if (!success)
                        image.Renditions.Remove(convertedRendition);

                    hadChanges = true;
                }
            }

            if (hadChanges)
                image.Invalidate();

            return true;
        }

        /// <summary>
        /// Pairs items that appear in both maps under the same key and removes them from both. It
        /// returns the removed object mapped to the added one. Example: section 42 removed from
        /// album A and added to album B gives moved[old section from A] = new section for B, and 42
        /// is then in neither map, so it is neither stored as new nor deleted.
        /// </summary>
        private Dictionary<T, T> GetMoved<T>(Dictionary<long, T> added, Dictionary<long, T> removed)
        {
            List<long> workList = new List<long>();
            Dictionary<T, T> moved = new Dictionary<T, T>();

            foreach (KeyValuePair<long, T> addItem in added)
            {
                T removedItem;

                if (removed.TryGetValue(addItem.Key, out removedItem))
                {
                    removed.Remove(addItem.Key);

                    workList.Add(addItem.Key);

                    moved.Add(removedItem, addItem.Value);
                }
            }

            // Keys are removed from added only after the loop, because a dictionary cannot be
            // changed while it is being enumerated.
            foreach (long sectionId in workList)
            {
                added.Remove(sectionId);
            }

            return moved;
        }

        /// <summary>
        /// Applies everything the album handlers queued, in this order: pair moves, store added
        /// sections, apply section moves, apply image moves, store added images with their
        /// renditions, delete removed and dead sections, images and albums, and finally rebuild
        /// album and section orders. Moves are paired first so that a moved item is neither stored
        /// as new nor deleted. The method always returns Success.
        /// </summary>
        private MediaService.ReturnCode ReconcileUpdates(DataConnection dc, LocalRoot root, ValidateAlbumsContext vac)
        {
            LogInfo("ReconcileUpdates", "beginning reconciliation...");

            //
            // Determine what sections got moved to each other
            //
            Dictionary<LocalSection, LocalSection> movedSections = GetMoved<LocalSection>(vac.AddedSections, vac.RemovedSections);

            if (movedSections.Count > 0)
                LogInfo("ReconcileUpdates", "{0} moved sections found", movedSections.Count);

            Dictionary<LocalImage, LocalImage> movedImages = GetMoved<LocalImage>(vac.AddedImages, vac.RemovedImages);

            if (movedImages.Count > 0)
                LogInfo("ReconcileUpdates", "{0} moved images found", movedImages.Count);

            //
            // Add new sections and their images
            //

            foreach (LocalSection section in vac.AddedSections.Values)
            {
                // Add to save
                if (section.UniqueID == 0)
                    section.UniqueID = Cache.AllocateID();

                // Sections queued by the handlers already carry ids from Cache.AllocateID. Any
                // left at 0 received one just above.
                bool success = dc.DataCache.AddObject<LocalSection>(dc, section);
                Assert("ReconcileUpdates", success, "unable to add new section {0} ({1})", section.ServiceID.Value, section.Name);
                if (success)
                {
                    // The section's in-memory images are pointed at its current ids. Images queued
                    // in AddedImages already carry them from AddImage.
                    foreach (LocalImage image in section.Images)
                    {
                        image.AlbumID = section.AlbumID;
                        image.SectionID = section.UniqueID;
                    }

                    //
                    // Technically this could go wrong, but if we're adding a new section with no album, there's something really really wrong
                    //
                    LocalAlbum album = vac.LocalAlbumLookup[section.AlbumID];
                    album.Sections.Add(section);

                    LogInfo("ReconcileUpdates", "added section {0}/{1} ({2}) to album {3}/{4}", section.ServiceID.Value, section.UniqueID, section.Name, album.ServiceID.Value, album.UniqueID);
                }
                else
                {
                    LogError("ReconcileUpdates", "failed to add new section {0} ({1})", section.ServiceID.Value, section.Name);
                }
            }

            // Key is the existing local section with its images. Value is the placeholder
            // converted from the service in its new album.
            foreach (KeyValuePair<LocalSection, LocalSection> movedPair in movedSections)
            {
                LocalSection section = movedPair.Key;
                LocalSection newSection = movedPair.Value;

                long oldAlbumId = section.AlbumID;
                long newAlbumId = newSection.AlbumID;

                LogInfo("ReconcileUpdates", "moving section {0}/{1} from album {2} to album {3}", section.ServiceID.Value, section.UniqueID, oldAlbumId, newAlbumId);

                //
                // new album update
                //
                using (UpdateContext updateContext = new UpdateContext(section))
                {
                    // The existing section keeps its UniqueID and children, and only its album
                    // changes. The placeholder is then dropped from the new album's list.
                    section.AlbumID = newAlbumId;

                    bool success = updateContext.Commit<LocalSection>(dc);
                    Assert("ReconcileUpdates", success, "unable to update section {0} to be in new album {1}", section.UniqueID, newAlbumId);

                    if (success)
                    {
                        LocalAlbum oldAlbum;
                        if (vac.LocalAlbumLookup.TryGetValue(oldAlbumId, out oldAlbum))
                        {
                            if (oldAlbum != null)
                                oldAlbum.Sections.Remove(section);
                        }

                        LocalAlbum newAlbum;
                        if (vac.LocalAlbumLookup.TryGetValue(newAlbumId, out newAlbum))
                        {
                            if (newAlbum != null)
                            {
                                newAlbum.Sections.Add(section);

                                // This removes the locally created record that doesn't have any children - HOORAY!
                                newAlbum.Sections.Remove(newSection);
                            }
                        }
                    }
                    else
                    {
                        continue;
                    }
                }

                // move all images that we may have had
                foreach (LocalImage image in section.Images)
                {
                    // Images follow their section. Only AlbumID changes, and SectionID keeps the
                    // same local id.
                    using (UpdateContext updateContext = new UpdateContext(image))
                    {
                        image.AlbumID = newAlbumId;

                        bool success = updateContext.Commit<LocalImage>(dc);
                        Assert("ReconcileUpdates", success, "unable to update image {0} to be in new album {1}", image.UniqueID, newAlbumId);
                    }

                    //
                    // Images created locally do not get a parent section, so temp images flow downward to their section
                    // when asked - so we need to get them added as soon as ReconcileUpdates gets this far
                    //
                    if (image.UniqueID == 0)
                        vac.AddedImages.Remove((long)image.ServiceID);
                }

                //
                // old section fixup
                // 
                MediaService.Section serviceSection;
                // The lookup runs as an argument to Assert, so serviceSection is filled whether or
                // not anything is logged.
                Assert("ReconcileUpdates", vac.RemoteSections.TryGetValue((long)newSection.ServiceID, out serviceSection), String.Format("could not find section {0} in RemoteSections when attempting move update", newSection.ServiceID));
                if (serviceSection != null)
                {
                    // The moved section is updated against its service record, with the
                    // placeholder supplying the converted values.
                    HandleUpdatedSection(dc, root, section, serviceSection, newSection, vac);

                    // The work queue is told that the section's parent changed from oldAlbumId to
                    // newAlbumId.
                    Cache.WorkQueue.FixupSectionParent(dc, section.UniqueID, oldAlbumId, newAlbumId);

                    // remove from list if we don't do this it'll get added to bottom, which still works, but is less clean
                    vac.UnorderedSections.Remove(newSection);
                }
            }

            // Same pattern for images. Key is the existing image and Value is the placeholder in
            // its new section.
            foreach (KeyValuePair<LocalImage, LocalImage> movedPair in movedImages)
            {
                LocalImage image = movedPair.Key;
                LocalImage newImage = movedPair.Value;

                long oldAlbumId = image.AlbumID;
                long newAlbumId = newImage.AlbumID;
                long oldSectionId = image.SectionID;
                long newSectionId = newImage.SectionID;

                LogInfo("ReconcileUpdates", "moving image {0}/{1} from album {2}.{3} to album {4}.{5}", image.ServiceID.Value, image.UniqueID, oldAlbumId, oldSectionId, newAlbumId, newSectionId);

                //
                // new album update
                //
                using (UpdateContext updateContext = new UpdateContext(image))
                {
                    image.AlbumID = newAlbumId;
                    image.SectionID = newSectionId;

                    bool success = updateContext.Commit<LocalImage>(dc);
                    Assert("ReconcileUpdates", success, "unable to update image {0} to be in new album {1}.{2}", image.UniqueID, newAlbumId, newSectionId);

                    if (success)
                    {
                        LocalAlbum oldAlbum;
                        if (vac.LocalAlbumLookup.TryGetValue(oldAlbumId, out oldAlbum))
                        {
                            LocalSection oldSection;
                            if (oldAlbum != null)
                            {
                                // LocalAlbum's indexer finds a section by UniqueID. A null result
                                // is skipped.
                                oldSection = oldAlbum[oldSectionId];
                                if (oldSection != null)
                                    oldSection.Images.Remove(image);
                            }
                        }

                        LocalAlbum newAlbum = vac.LocalAlbumLookup[newAlbumId];
                        LocalSection newSection = newAlbum[newSectionId];
                        if (newSection != null)
                        {
                            // The placeholder is swapped for the existing image, so the section
                            // holds the image with its stored id and renditions.
                            newSection.Images.Remove(newImage);
                            newSection.Images.Add(image);
                        }
                    }
                    else
                    {
                        continue;
                    }
                }

                // The work queue is told of both the album and the section change for this image.
                Cache.WorkQueue.FixupImageParent(dc, image.UniqueID, oldAlbumId, oldSectionId, newAlbumId, newSectionId);
            }

            foreach (LocalImage image in vac.AddedImages.Values)
            {
                // Images paired as moves were already taken out of AddedImages by GetMoved, so
                // only new images get ids and are stored here.
                image.UniqueID = Cache.AllocateID();

                bool success = dc.DataCache.AddObject<LocalImage>(dc, image);
                Assert("ReconcileUpdates", success, "unable to add new image {0} to album {1}.{2}", image.ServiceID.Value, image.AlbumID, image.SectionID);

                if (success)
                {
                    // Renditions are stored after the image, each linked to the image's new id and
                    // given its own.
                    foreach (LocalImageRendition rendition in image.Renditions)
                    {
                        rendition.ImageID = image.UniqueID;
                        rendition.UniqueID = Cache.AllocateID();

                        success = Cache.DataCache.AddObject<LocalImageRendition>(dc, rendition);
                        Assert("ReconcileUpdates", success, "unable to add rendition {0} to image {1}", rendition.ServiceID.Value, rendition.ImageID);
                    }

                    LocalAlbum album = vac.LocalAlbumLookup[image.AlbumID];
                    LocalSection section = album[image.SectionID];
                    Assert("ReconcileUpdates", section != null, "section not found in album, but images were added to it");

                    if (section != null)
                        section.Images.Add(image);

                    LogInfo("ReconcileUpdates", "added image {0}/{1} to album {2}.{3}", image.ServiceID.Value, image.UniqueID, image.AlbumID, image.SectionID);
                }
            }


            //
            // Handle really dead/removed items - sections, images
            //

            LogInfo("ReconcileUpdates", "{0} really dead sections", vac.RemovedSections.Count);

            // Whatever remains in RemovedSections after GetMoved was not paired as a move and is
            // deleted for good.
            foreach (LocalSection deadSection in vac.RemovedSections.Values)
            {
                LogInfo("ReconcileUpdates", "removing really dead section {0}/{1} ({2})", deadSection.ServiceID.Value, deadSection.UniqueID, deadSection.Name);

                // this doesn't kill children - those are handled in dead image section below
                dc.DataCache.RemoveFromMemoryCache<LocalSection>(deadSection.UniqueID);
                bool success = dc.DataCache.RemoveObject<LocalSection>(dc, deadSection.UniqueID);
                Assert("ReconcileUpdates", success, "unable to remove dead section {0}", deadSection.UniqueID);
            }

            //
            // Delete any sections that are sitin' there doing nothin'
            //
            LogInfo("ReconcileUpdates", "{0} local-only dead sections", vac.DeadSections.Count);

            foreach (long deadSectionId in vac.DeadSections)
            {
                LogInfo("ReconcileUpdates", "removing local-only dead section {0}", deadSectionId);

                // this doesn't kill children - those are handled in dead image section below
                dc.DataCache.RemoveFromMemoryCache<LocalSection>(deadSectionId);
                bool success = dc.DataCache.RemoveObject<LocalSection>(dc, deadSectionId);
                Assert("ReconcileUpdates", success, "unable to remove dead section {0}", deadSectionId);
            }


            LogInfo("ReconcileUpdates", "{0} really dead images", vac.RemovedImages.Count);
            LogInfo("ReconcileUpdates", "{0} local-only dead images - adding to removed list", vac.DeadImages.Count);

            // Merged so that one loop handles both kinds of dead image.
            foreach (LocalImage dead in vac.DeadImages)
            {
                vac.RemovedImages.Add(dead.UniqueID, dead);
            }

            foreach (LocalImage deadImage in vac.RemovedImages.Values)
            {
                LogInfo("ReconcileUpdates", "removing really dead image {0}/{1}", deadImage.ServiceID, deadImage.UniqueID);

                if (vac.LocalAlbumLookup.TryGetValue(deadImage.AlbumID, out LocalAlbum album))
                {
                    LocalSection section = album[deadImage.SectionID];
                    if (section != null)
                        section.Images.Remove(deadImage);
                }

                // A deleted image also has its pending full-size work stopped and its cached files
                // deleted, so nothing keeps working on an image that is gone.
                Cache.FullSizeQueue.Abort(deadImage.UniqueID);
                Cache.FileCache.DeleteAll(deadImage.UniqueID);
                
                deadImage.RemoveFromMemoryCache();
                bool success = dc.DataCache.RemoveObject<LocalImage>(dc, deadImage.UniqueID);
                Assert("ReconcileUpdates", success, "unable to remove dead image {0}", deadImage.UniqueID);
            }

            LogInfo("ReconcileUpdates", "{0} dead albums", vac.DeadAlbums.Count);

            foreach (long deadAlbumId in vac.DeadAlbums)
            {
                LogInfo("ReconcileUpdates", "removing dead album {0}", deadAlbumId);

                // Do we need to kill all the children of the album? I don't think so, because they will be unrooted, so that
                // when we load another album, they will just get nuked, because they don't have any further root referernce??
                bool success = dc.DataCache.RemoveObject<LocalAlbum>(dc, deadAlbumId);
                Assert("ReconcileUpdates", success, "unable to remove dead album {0}", deadAlbumId);
            }


            LogInfo("ReconcileUpdates", "{0} unordered albums", vac.UnorderedAlbums.Count);

            // Album order rules: a single section orders by its own id, and a queued LocalOrder
            // update keeps the current section list order. Otherwise SectionOrder from the service
            // is mapped to local ids and applied only when the counts match and every id resolves.
            // Example: SectionOrder 10,20 with sections 10 to 501 and 20 to 502 gives the order
            // 501,502, and the sections are sorted when that differs from the old LocalOrder.
            foreach (KeyValuePair<LocalAlbum, string> unorderedAlbum in vac.UnorderedAlbums)
            {
                bool hasPendingAlbumOrderChange = Cache.WorkQueue.HasPendingChange<LocalAlbum>(unorderedAlbum.Key.UniqueID, ChangeType.Update, "LocalOrder");

                using (UpdateContext updateContext = new UpdateContext(unorderedAlbum.Key))
                {
                    if (unorderedAlbum.Key.Sections.Count == 1)
                    {
                        unorderedAlbum.Key.LocalOrder = unorderedAlbum.Key.Sections[0].UniqueID.ToString();
                    }
                    else if (hasPendingAlbumOrderChange)
                    {
                        LogInfo("ReconcileUpdates", "album {0} has pending reorders - ignoring service order", unorderedAlbum.Key.UniqueID);                        
                        unorderedAlbum.Key.LocalOrder = StringOrdinal.FromArray(StringOrdinal.ExtractOrder<LocalSection>(unorderedAlbum.Key.Sections, MemberType.Property, "UniqueID"));                        
                    }
                    else
                    {
                        // need to convert from remote ids to local ids :(
                        long[] serviceOrder = StringOrdinal.ToArray(unorderedAlbum.Key.SectionOrder);

                        if (serviceOrder.Length == unorderedAlbum.Key.Sections.Count)
                        {
                            Dictionary<long, long> serviceToUnique = new Dictionary<long, long>(serviceOrder.Length);

                            foreach (LocalSection section in unorderedAlbum.Key.Sections)
                            {
                                if (section.ServiceID != null)
                                    serviceToUnique[(long)section.ServiceID] = section.UniqueID;
                            }

                            if (serviceToUnique.Count == serviceOrder.Length)
                            {
                                long[] newOrder = new long[serviceOrder.Length];
                                for (int i = 0; i < serviceOrder.Length; i++)
                                {
                                    newOrder[i] = serviceToUnique[serviceOrder[i]];
                                }

                                string oldOrder = unorderedAlbum.Key.LocalOrder;

                                unorderedAlbum.Key.LocalOrder = StringOrdinal.FromArray(newOrder);

                                if (unorderedAlbum.Key.LocalOrder != oldOrder)
                                {
                                    bool success = StringOrdinal.Sort<LocalSection>(unorderedAlbum.Key.LocalOrder, unorderedAlbum.Key.Sections, MemberType.Property, "UniqueID", BindingFlags.Public | BindingFlags.Instance);
                                    LogInfo("ReconcileUpdates", "album {0} reordered based on service values - success: {1}", unorderedAlbum.Key.UniqueID, success);
                                }
                            }
                            else
                            {
                                LogInfo("ReconcileUpdates", "album {0} order fix failed - at least one section id did not resolve", unorderedAlbum.Key.UniqueID);
                            }
                        }
                        else
                        {
                            LogInfo("ReconcileUpdates", "album {0} section count mismatch - local {1}, remote {2} - order is invalid!", unorderedAlbum.Key.UniqueID, unorderedAlbum.Key.Sections.Count, serviceOrder.Length);
                        }
                    }

                    // The album is committed after every branch, including the ones that changed
                    // nothing.
                    bool success2 = updateContext.Commit<LocalAlbum>(dc);
                    Assert("ReconcileUpdates", success2, "unable to update order of album {0}", unorderedAlbum.Key.UniqueID);
                }
            }

            LogInfo("ReconcileUpdates", "{0} unordered sections", vac.UnorderedSections.Count);

            // Section rules mirror the album ones, with two more cases: no images gives an empty
            // order, and a null ImageOrder leaves LocalOrder as it was. ImageCount and LocalSize
            // are always recomputed. Example: images of 100, 200 and 300 bytes give ImageCount 3
            // and LocalSize 600.
            foreach (KeyValuePair<LocalSection, string> unorderedSection in vac.UnorderedSections)
            {
                long totalSize = 0;

                foreach (LocalImage image in unorderedSection.Key.Images)
                {
                    totalSize += image.OriginalFileSize;
                }

                bool hasPendingSectionOrderChange = Cache.WorkQueue.HasPendingChange<LocalSection>(unorderedSection.Key.UniqueID, ChangeType.Update, "LocalOrder");

                using (UpdateContext updateContext = new UpdateContext(unorderedSection.Key))
                {
                    unorderedSection.Key.ImageCount = unorderedSection.Key.Images.Count;
                    unorderedSection.Key.LocalSize = totalSize;

                    if (unorderedSection.Key.Images.Count == 0)
                    {
                        unorderedSection.Key.LocalOrder = String.Empty;
                    }
                    else if (unorderedSection.Key.Images.Count == 1)
                    {
                        unorderedSection.Key.LocalOrder = unorderedSection.Key.Images[0].UniqueID.ToString();
                    }
                    else if (hasPendingSectionOrderChange)
                    {
                        LogInfo("ReconcileUpdates", "section {0} has pending reorders - ignoring service order", unorderedSection.Key.UniqueID);
                        unorderedSection.Key.LocalOrder = StringOrdinal.FromArray(StringOrdinal.ExtractOrder<LocalImage>(unorderedSection.Key.Images, MemberType.Property, "UniqueID"));
                    }
                    else if (unorderedSection.Key.ImageOrder != null)
                    {
                        // need to convert from remote ids to local ids :(
                        long[] serviceOrder = StringOrdinal.ToArray(unorderedSection.Key.ImageOrder);

                        // here we make sure that the # of ids is the same in the local album and the remote album
                        // i.e. that some images haven't been added/removed by the server outside of the context
                        // of this extremely narrow validate pass
                        if (serviceOrder.Length == unorderedSection.Key.Images.Count)
                        {
                            Dictionary<long, long> serviceToUnique = new Dictionary<long, long>(serviceOrder.Length);

                            // build a dictionary of local/remote ids so we can quickly look up the client id
                            foreach (LocalImage image in unorderedSection.Key.Images)
                            {
                                if (image.ServiceID != null)
                                    serviceToUnique[(long)image.ServiceID] = image.UniqueID;
                            }

                            //
                            // Verify we have a local id for every list member
                            //
                            if (serviceToUnique.Count == serviceOrder.Length)
                            {
                                //
                                // Rewrite the order in the proper sequence, with client ids
                                // rather than service ids
                                //
                                long[] newOrder = new long[serviceOrder.Length];
                                for (int i = 0; i < serviceOrder.Length; i++)
                                {
                                    newOrder[i] = serviceToUnique[serviceOrder[i]];
                                }

                                string oldOrder = unorderedSection.Key.LocalOrder;

                                unorderedSection.Key.LocalOrder = StringOrdinal.FromArray(newOrder);

                                if (unorderedSection.Key.LocalOrder != oldOrder)
                                {
                                    bool success = StringOrdinal.Sort<LocalImage>(unorderedSection.Key.LocalOrder, unorderedSection.Key.Images, MemberType.Property, "UniqueID", BindingFlags.Public | BindingFlags.Instance);
                                    LogInfo("ReconcileUpdates", "section {0} reordered based on service values - success: {1}", unorderedSection.Key.UniqueID, success);
                                }
                            }
                            else
                            {
                                LogInfo("ReconcileUpdates", "section {0} order fix failed - at least one image id did not resolve", unorderedSection.Key.UniqueID);
                            }
                        }
                        else
                        {
                            LogInfo("ReconcileUpdates", "section {0} image count mismatch - local {1}, remote {2} - order is invalid!", unorderedSection.Key.UniqueID, unorderedSection.Key.Images.Count, serviceOrder.Length);
                        }
                    }

                    // Committed after every branch, so the recomputed count and size are saved
                    // even when the order stays the same.
                    bool success2 = updateContext.Commit<LocalSection>(dc);
                    Assert("ReconcileUpdates", success2, "unable to update order of section {0}", unorderedSection.Key.UniqueID);
                }
                
            }


            LogInfo("ReconcileUpdates", "...finishing reconciliation");

            return MediaService.ReturnCode.Success;
        }

        /// <summary>
        /// Replaces the stored featured images with the service list when the service sent website
        /// info and no FeaturedImages update is queued locally. Only images whose album has a local
        /// service id are kept. Each gets a new UniqueID, the album's local id, its service image
        /// id, its ordinal and, when resolvable, the local image's UniqueID in LocalID. The method
        /// always returns Success.
        /// </summary>
        private MediaService.ReturnCode UpdateFeaturedImages(DataConnection dc, LocalRoot root, MediaService.SynchronizeClientResults results)
        {
            if (results.registered_user_website_info != null)
            {
                bool hasPendingChange = Cache.WorkQueue.HasPendingChange<ServiceUserWebsiteInfo>(root.UserID, ChangeType.Update, "FeaturedImages");

                // local changes pending - keep them and ignore remote
                if (hasPendingChange)
                    return MediaService.ReturnCode.Success;

                MediaService.RegisteredUserFeaturedImage[] serviceImages = results.registered_user_website_info.featured_images;

                List<LocalFeaturedImage> finalResults = new List<LocalFeaturedImage>(serviceImages.Length);

                // An empty service list skips this block, but the stored featured images are still
                // cleared below.
                if (serviceImages.Length > 0)
                {
                    Dictionary<long, LocalAlbum> lookup = new Dictionary<long, LocalAlbum>();

                    foreach (LocalAlbum album in root.Albums)
                    {
                        if (album.ServiceID != null)
                            lookup[(long)album.ServiceID] = album;
                    }

                    Dictionary<long, LocalFeaturedImage> lookup2 = new Dictionary<long, LocalFeaturedImage>(serviceImages.Length);

                    foreach (MediaService.RegisteredUserFeaturedImage serviceImage in serviceImages)
                    {
                        LocalFeaturedImage converted = Factory.Create<LocalFeaturedImage>(dc.DataCache);
                        converted.UniqueID = Cache.AllocateID();

                        LocalAlbum localAlbum = null;
                        if (lookup.TryGetValue(serviceImage.album_id, out localAlbum))
                        {
                            converted.AlbumID = localAlbum.UniqueID;
                            
                            // Keyed by image id. The same image twice in the service list would
                            // make Add throw.
                            lookup2.Add(serviceImage.image_id, converted);
                            converted.ServiceID = serviceImage.image_id;
                            converted.Ordinal = serviceImage.ordinal;

                            finalResults.Add(converted);                            
                        }
                    }

                    long[] serviceImageIds = new List<long>(lookup2.Keys).ToArray();

                    // Results are read by the same index as serviceImageIds. Ids the work queue
                    // does not know fall back to the data cache, and ids neither knows leave
                    // LocalID unset.
                    long?[] serviceIdToUnique = Cache.WorkQueue.GetUniqueIDs<LocalImage>(dc, serviceImageIds);

                    for (int i = 0; i < serviceImageIds.Length; i++)
                    {
                        if (serviceIdToUnique[i] == null)
                            serviceIdToUnique[i] = Cache.DataCache.GetUniqueID<LocalImage>(dc.Command, serviceImageIds[i]);

                        if (serviceIdToUnique[i] != null)
                            lookup2[serviceImageIds[i]].LocalID = (long)serviceIdToUnique[i];
                    }
                }

                // All stored featured images are removed before the new ones are added, so the
                // root list and the store end up holding the same set.
                dc.DataCache.RemoveAll<LocalFeaturedImage>(dc);

                root.FeaturedImages.Clear();

                foreach (LocalFeaturedImage localImage in finalResults)
                {
                    dc.DataCache.AddObject<LocalFeaturedImage>(dc, localImage);
                }

                root.FeaturedImages.AddRange(finalResults);
            }

            return MediaService.ReturnCode.Success;
        }

        /// <summary>
        /// Unlike Debug.Assert, this never throws or stops. A false condition only writes a
        /// formatted line, and only when a debugger is attached or logging is on. Arguments are
        /// still evaluated at every call site.
        /// </summary>
        private void Assert(string method, bool condition, string message, params object[] args)
        {
            if (!condition)
            {
                if (Debugger.IsAttached || Log.IsEnabled)
                {
                    string msg = String.Format("Validator::{0} [ASSERT]: {1}", method, String.Format(message, args));
                    Log.Write(msg);
                }
            }
        }
        
        /// <summary>
        /// Formats and writes only when a debugger is attached or logging is on. The message goes
        /// through String.Format even without arguments, so literal braces in it would need
        /// doubling.
        /// </summary>
        private void LogError(string method, string message, params object[] args)
        {
            if (Debugger.IsAttached || Log.IsEnabled)
            {
                string msg = String.Format("Validator::{0} [ERROR]: {1}", method, String.Format(message, args));
                Log.Write(msg);
            }
        }

        /// <summary>
        /// Same output path as LogError, tagged INFO instead of ERROR.
        /// </summary>
        private void LogInfo(string method, string message, params object[] args)
        {
            if (Debugger.IsAttached || Log.IsEnabled)
            {
                string msg = String.Format("Validator::{0} [INFO]: {1}", method, String.Format(message, args));
                Log.Write(msg);
            }
        }
    }
}
