/*
 * Builds and runs a queued operation that registers a batch of new images, with optional exif
 * data, in one album section on the media service. It then stores the returned ids and versions
 * locally and schedules follow-up work for each image. Create records Add changes and stores the
 * images, the exifs and three empty lookup dictionaries as parameters. ExecuteCore refreshes each
 * image from those lookups or the data cache while holding a lock on the operation, and drops
 * images it cannot prepare. It sends the rest in one NewImages call with up to four attempts, then
 * either queues a full-size entry or enqueues an upload operation for each accepted image.
 */
using System;
using System.Collections.Generic;

using Contract = System.Diagnostics.Contracts.Contract;

using Meldatec.Backend;
using Meldatec.ObjectModel;

namespace Meldatec.Operations
{
    [OperationOpcode(OperationOpcode.ADD_IMAGES)]
    public class AddImagesImpl : OperationImpl
    {
        public AddImagesImpl(Cache cache, Operation operation) : base(cache, operation)
        {
        }

        /// <summary>
        /// Precondition: newExifs must be at least as long as newImages, because it is indexed by
        /// i; a null entry means that image has no exif.
        /// </summary>
        public static Operation Create(DataCache dataCache, long albumId, long sectionId, LocalImage[] newImages, LocalImageExif[] newExifs)
        {
            // Create a change for each image and exif
            List<OperationChange> changes = new List<OperationChange>(newImages.Length * 4);
            long[] imageIds = new long[newImages.Length];
            for (int i = 0; i < newImages.Length; ++i)
            {
                changes.Add(OperationChange.Create<LocalImage>(newImages[i].UniqueID, ChangeType.Add));
                if (newExifs[i] != null)
                    changes.Add(OperationChange.Create<LocalImageExif>(newImages[i].UniqueID, ChangeType.Add));
                imageIds[i] = newImages[i].UniqueID;
            }

            // Create the operation
            Operation operation = Operation.Create(dataCache, typeof(AddImagesImpl), OperationPriority.Low, changes.ToArray(), new long[] { albumId }, new long[] { sectionId }, imageIds, null, null);

            // Create parameters
            AddImagesParameters parameters = new AddImagesParameters();
            parameters.Images = newImages;
            parameters.Exifs = newExifs;
            // The three lookups start empty; ExecuteCore reads them under locks and, when one has
            // an entry for an image id, uses its newer image, exif or rendition values.
            parameters.ImageLookup = new Dictionary<long, LocalImage>();
            parameters.ExifLookup = new Dictionary<long, LocalImageExif>();
            parameters.RenditionLookup = new Dictionary<long, LocalImageRendition[]>();
            operation.AddParameters(parameters);

            return operation;
        }

        protected override OperationResult ExecuteCore()
        {
            // Retrieve information from the operation object
            long? albumId = ServiceAlbumID;
            long? sectionId = ServiceSectionID;
            AddImagesParameters parameters = Operation.Parameters as AddImagesParameters;
            LocalImage[] newImages = parameters.Images;
            LocalImageExif[] newExifs = parameters.Exifs;

            // Validate their state, these kind of errors will cause the cache to re-add the operation later
            if (!AssertParameter(albumId.HasValue))
                return ParameterError("albumId == null");
            if (!AssertParameter(sectionId.HasValue))
                return ParameterError("sectionId == null");
            if (!AssertParameter(newImages != null))
                return ParameterError("newImages == null");
            if (!AssertParameter(newExifs != null))
                return ParameterError("newExifs == null");
            if (!AssertParameter(newImages.Length == newExifs.Length))
                return ParameterError("newImages.Length != newExifs.Length");
            // The local album version is sent with the request and replaced afterwards by the
            // version the service returns.
            int? albumVersion = GetVersion<LocalAlbum>();
            if (!AssertParameter(albumVersion.HasValue, "Unable to get version for album {0}", Operation.AlbumID))
                return ParameterError("albumVersion == null");

            // Create arrays for our data
            int?[] imageIndexes = new int?[newImages.Length];
            // These lists grow together, one entry per kept image, so a list index names the same
            // image in each of them. Every skip path runs before the first Add, which keeps them
            // aligned.
            List<long> fileSizes = new List<long>(newImages.Length);
            List<MediaService.ImageInfo> imageInfos = new List<MediaService.ImageInfo>(newImages.Length);
            List<MediaService.ImageExif> imageExifs = new List<MediaService.ImageExif>(newImages.Length);
            List<MediaService.ImageGps> imageGpses = new List<MediaService.ImageGps>(newImages.Length);
            List<MediaService.ImageSource> imageSources = new List<MediaService.ImageSource>(newImages.Length);
            List<LocalImageRendition[]> imageRenditions = new List<LocalImageRendition[]>(newImages.Length);

            // Convert the images and exifs to service format
            for (int i = 0; i < newImages.Length; ++i)
            {
                LocalImage image = newImages[i];
                LocalImageExif exif = newExifs[i];

                // Make sure the image is populated
                bool populated = Cache.Importer.EnsurePopulated(image.UniqueID, true);
                if (!AssertParameter(populated, "EnsurePopulated failed for image {0}.{1}.{2}", albumId, sectionId, image.UniqueID))
                {
                    // Remove image, something is busted
                    RemoveDeadImage(image);
                    continue;
                }

                // Here's the thing, the user could have changed the metadata or renditions since the operation was created. Table consistency has not yet updated
                // the values, so we need to update the values convert to service type from the in memory objects.

                // Sync state, the database could change between calls due to import operation, must lock the operation itself for this to work unfortunately
                LocalImage overrideImage = null;
                LocalImageExif overrideExif = null;
                LocalImageRendition[] renditions;
                // Holding the operation lock keeps the three lookups consistent with each other
                // while this image is read. Each dictionary is also locked on its own around its
                // access.
                lock (Operation)
                {
                    // Retrieve sync object for this operation fully
                    AddImagesParameters parameters2 = Operation.Parameters as AddImagesParameters;
                    Dictionary<long, LocalImage> imageLookup = parameters2.ImageLookup;
                    Dictionary<long, LocalImageExif> exifLookup = parameters2.ExifLookup;
                    Dictionary<long, LocalImageRendition[]> renditionLookup = parameters2.RenditionLookup;

                    // Sync
                    lock (renditionLookup)
                    {
                        // With no rendition entry for the image, the image, its exif and its
                        // renditions are reloaded from the data cache and used as overrides. With
                        // an entry, the overrides come from the image and exif lookups instead.
                        if (!renditionLookup.TryGetValue(image.UniqueID, out renditions))
                        {
                            LocalImage imageSync = Cache.DataCache.GetObject<LocalImage>(Connection, image.UniqueID, 1);
                            if (imageSync == null)
                            {
                                // Remove image, something is busted
                                RemoveDeadImage(image);
                                // continue leaves both locks and moves on to the next image; this
                                // image counts as dropped.
                                continue;
                            }
                            overrideImage = imageSync;
                            overrideExif = Cache.DataCache.GetObject<LocalImageExif>(Connection, image.UniqueID, 0);
                            renditions = imageSync.Renditions.ToArray();
                        }
                    }

                    // These lookups are skipped when the data cache reload has already supplied an
                    // override.
                    if (overrideImage == null)
                        lock (imageLookup)
                            imageLookup.TryGetValue(image.UniqueID, out overrideImage);
                    if (overrideExif == null)
                        lock (exifLookup)
                            exifLookup.TryGetValue(image.UniqueID, out overrideExif);
                }

                // Apply overrides
                if (overrideImage != null)
                {
                    image.VideoAspectRatio = overrideImage.VideoAspectRatio;
                    image.VideoDuration    = overrideImage.VideoDuration;
                    image.OriginalFileSize = overrideImage.OriginalFileSize;
                    image.OriginalHeight   = overrideImage.OriginalHeight;
                    image.OriginalWidth    = overrideImage.OriginalWidth;
                    image.OriginalHash     = overrideImage.OriginalHash;
                    image.ImageDate        = overrideImage.ImageDate;
                    image.Caption          = overrideImage.Caption;
                    image.Latitude         = overrideImage.Latitude;
                    image.Longitude        = overrideImage.Longitude;
                }
                if (overrideExif != null)
                {
                    exif.ExifDate          = overrideExif.ExifDate;
                    exif.ExifText          = overrideExif.ExifText;
                }

                // Find rendition dependencies
                LocalImageRendition normal = LocalImage.FindNormalRendition(renditions, true);
                LocalImageRendition normalImport  = LocalImage.FindRendition(renditions, MediaService.ImageRenditionType.NormalImport, true);
                if (normal == null && normalImport != null)
                {
                    // We do not have a normal rendition, but we have a normal import, so skip the file size
                    fileSizes.Add(0);
                }
                else
                {
                    if (!AssertParameter(normal != null, "Normal rendition not found on image {0}.{1}.{2}", albumId, sectionId, image.UniqueID))
                    {
                        // Remove image, something is busted
                        RemoveDeadImage(image);
                        continue;
                    }

                    // The file cache is indexed by rendition; a null bin means the file is missing
                    // and the image is dropped.
                    FileBin file = Cache.FileCache[normal];
                    if (!AssertParameter(file != null, "Unable to find normal rendition for image {0}.{1}.{2} on disk", albumId, sectionId, image.UniqueID))
                    {
                        // Remove image, something is busted
                        RemoveDeadImage(image);
                        continue;
                    }

                    // Add filesize
                    fileSizes.Add(file.GetFileSize(normal));
                }

                // Add this image to the list
                imageRenditions.Add(renditions);

                // Add info
                MediaService.ImageInfo imageInfo = image.ConvertTo(Cache.DataCache);
                // The album and section ids from conversion are overwritten with the service ids,
                // so every image lands in this operation's section.
                imageInfo.album_id   = albumId.Value;
                imageInfo.section_id = sectionId.Value;
                imageInfos.Add(imageInfo);
                imageIndexes[i] = imageInfos.Count - 1;

                // Add exif
                if (exif != null)
                    imageExifs.Add(exif.ConvertTo(Cache.DataCache));
                else
                    imageExifs.Add(new MediaService.ImageExif());

                // Add gps
                if (image.Latitude != 0 || image.Longitude != 0)
                {
                    MediaService.ImageGps gps = new MediaService.ImageGps();
                    gps.latitude  = image.Latitude;
                    gps.longitude = image.Longitude;
                    imageGpses.Add(gps);
                }
                else
                {
                    imageGpses.Add(null);
                }

                // Add source
                MediaService.ImageSource source = new MediaService.ImageSource();
                source.source  = MediaService.ImageSourceType.Uploader;
                // The application version is recorded as the comment on the image's source.
                source.comment = Cache.AppVersion.ToString();
                imageSources.Add(source);
            }

            // If no images were added, bail out early, no need for the rest of this
            if (imageInfos.Count == 0)
                return OperationResult.Success;

            // Make service call
            int? serviceAlbumVersion = null;
            MediaService.ImageInfo[] serviceImageInfos = null;
            MediaService.FileUploadState[] uploadStates = null;
            MediaService.ReturnCode retval = MediaService.ReturnCode.Success;
            // Four attempts (i from 0 to 3); each exception goes to NetworkFailure, and only the
            // last becomes a ServiceError. Any return code, success or not, ends the loop.
            for (int i = 0; i <= 3; ++i)
            {
                try
                {
                    retval = Service.NewImages(SessionCookie, UserID, albumId.Value, albumVersion.Value, imageInfos.ToArray(), imageExifs.ToArray(), imageGpses.ToArray(), fileSizes.ToArray(), false, imageSources.ToArray(), out serviceAlbumVersion, out serviceImageInfos, out uploadStates);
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
                if (!AssertParameter(serviceAlbumVersion.HasValue))
                    return OperationResult.SuccessError;
                // The mapping below indexes serviceImageInfos by request position, so the two
                // counts must match.
                if (!AssertParameter(serviceImageInfos.Length == imageInfos.Count, "serviceImageInfos.Length != newImageInfos.Count"))
                    return OperationResult.SuccessError;

                // Update album version, if this fails the entire operation can fail since the service will return unknown album version on later operations
                UpdateVersion<LocalAlbum>(serviceAlbumVersion.Value);

                // Update local info with item ids and versions, update uploader id as well
                long[] imageIds = new long[serviceImageInfos.Length];
                long[] changedItemIds = new long[serviceImageInfos.Length];
                int[] changedVersions = new int[serviceImageInfos.Length];
                int j = 0;
                for (int i = 0; i < newImages.Length; ++i)
                {
                    if (imageIndexes[i].HasValue)
                    {
                        // serviceIndex is the image's position in the request, used to read its
                        // response info, its rendition set and its upload state.
                        int serviceIndex = imageIndexes[i].Value;
                        MediaService.ImageInfo serviceImageInfo = serviceImageInfos[serviceIndex];
                        LocalImage newImage = newImages[i];

                        // Cache updates
                        imageIds[j] = newImage.UniqueID;
                        changedItemIds[j] = serviceImageInfo.image_id;
                        changedVersions[j] = serviceImageInfo.version;
                        ++j;

                        // Enqueue full-size import if needed, since user can edit rendition file and service will not know without a re-upload, normal import has been pre-queued
                        LocalImage image = Cache.DataCache.GetObject<LocalImage>(Connection, newImage.UniqueID, 1);
                        if (image != null)
                        {
                            // Download FullSize only if Normal is not present but NormalImport is and the import was successful
                            LocalImageRendition[] renditions = imageRenditions[serviceIndex];
                            LocalImageRendition normal = LocalImage.FindNormalRendition(renditions);
                            LocalImageRendition normalImport = LocalImage.FindRendition(renditions, MediaService.ImageRenditionType.NormalImport, true);
                            // This repeats the earlier test on the same renditions. No Normal
                            // rendition plus a NormalImport one means no file size was sent, so a
                            // full-size entry is queued instead of an upload, and only when the
                            // image has no error flag.
                            if (normal == null && normalImport != null)
                            {
                                if (image.ErrorFlag == 0)
                                {
                                    FullSizeEntry entry = Factory.Create<FullSizeEntry>(Cache.DataCache);
                                    entry.UniqueID = Cache.AllocateID();
                                    entry.ImageID = normalImport.ImageID;
                                    entry.IsVideo = image.IsVideo;

                                    // Videos get high priority in the full-size queue, and still
                                    // images get low priority.
                                    if (image.IsVideo)
                                        entry.Priority = FullSizePriority.High;
                                    else
                                        entry.Priority = FullSizePriority.Low;

                                    // The size comes from the NormalImport rendition.
                                    entry.Size = normalImport.FileSize;

                                    Cache.FullSizeQueue.Enqueue(entry);
                                }
                            }
                            else
                            {
                                // Changes are trapped, so no notifications will be fired here and no downloads will happen
                                LocalImageRendition importRendition = null;
                                using (UpdateContext context = new UpdateContext(image))
                                {
                                    // Get the normal import
                                    importRendition = image.NormalImportRendition;
                                    // With no NormalImport rendition, one is created from the
                                    // Normal rendition and appended to this image's rendition
                                    // array. If creation returns null, continue skips the upload,
                                    // but the image's id and version are already recorded.
                                    if (importRendition == null)
                                    {
                                        importRendition = image.CreateImportRendition(Connection, Cache.DataCache, Cache.FileCache, image.NormalRendition, Cache.FileCache.Imports);
                                        if (importRendition == null)
                                            continue;
                                        // Add it to the empty renditions
                                        Array.Resize(ref renditions, renditions.Length + 1);
                                        renditions[renditions.Length - 1] = importRendition;
                                    }
                                }

                                // Create an upload with the normal import rendition and recommended upload state
                                Operation op = ImageUploadImpl.Create(Cache.DataCache, Operation.AlbumID.Value, Operation.SectionID.Value, newImage.UniqueID, renditions, importRendition.UniqueID, uploadStates[serviceIndex].upload_state_id);
                                op.Priority = OperationPriority.Medium;
                                bool enqueued = Cache.WorkQueue.Enqueue(Connection, op, Operation);
                            }
                        }
                    }
                }

                // Do DB the cache update
                bool updateResult = Cache.WorkQueue.UpdateServiceIDs<LocalImage>(Connection, imageIds, changedItemIds);
                if (!updateResult)
                    return OperationResult.SuccessError;
                Cache.WorkQueue.UpdateVersions<LocalImage>(Connection, imageIds, changedVersions);
            }
            else
            {
                return GeneralError(retval);
            }

            return OperationResult.Success;
        }

        private void RemoveDeadImage(LocalImage image)
        {
            LocalAlbum album = Cache.DataCache.GetObject<LocalAlbum>(Connection, Operation.AlbumID.Value, 2);
        }

        protected override FailureState OnFailure()
        {
            RequestValidate<LocalAlbum>();
            RequestValidate<LocalImage>();
            // Unlike the add album and add section operations, which return KillChildren, this
            // returns Recoverable.
            return FailureState.Recoverable;
        }
    }
}
