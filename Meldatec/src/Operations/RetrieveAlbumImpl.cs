/*
 * Downloads albums and image renditions from the media service into the local cache.
 * RetrieveAlbumImpl needs a partial album that is already cached. It fetches the full album and
 * builds new local images and renditions, with freshly allocated IDs, for each section the cache
 * already knows. It then inserts them, rewrites each section's images, order and lead image, marks
 * the album present, links pending featured images and notifies the cache when done.
 * RetrieveRenditionsImpl downloads one rendition type, either for the listed images or for every
 * image of a present album, and maps service IDs back to local IDs.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using MeldatecUtilities;
using Meldatec.Backend;
using Meldatec.MediaService;
using Meldatec.ObjectModel;

using ReturnCode = Meldatec.MediaService.ReturnCode;

namespace Meldatec.Operations
{
    [OperationOpcode(OperationOpcode.RetrieveAlbum, IsWrite = false)]
    public class RetrieveAlbumImpl : OperationImpl
    {
        /// <summary>
        /// This is set in ExecuteCore; OnComplete notifies the cache only when the partial album
        /// was found.
        /// </summary>
        LocalAlbum _album;

        public RetrieveAlbumImpl(Cache cache, Operation operation)
            : base(cache, operation)
        {
        }

        public static Operation Create(DataCache dataCache, long albumId)
        {
            // No changes are recorded, and the album ID is passed singly instead of in an array.
            Operation op = Operation.Create(dataCache, typeof(RetrieveAlbumImpl), OperationPriority.Low, null,
                albumId, null, null, null, null);
            return op;
        }

        protected override OperationResult ExecuteCore()
        {
            long? albumId = ServiceAlbumID;
            if (!AssertParameter(albumId.HasValue))
                return ParameterError("albumId == null");

            // Depth 0 loads just the album record, which must already exist in the cache before
            // anything is fetched.
            _album = this.Cache.DataCache.GetObject<LocalAlbum>(Connection, Operation.AlbumID.Value, 0);
            if (!AssertParameter(_album != null, "Partial album not found in cache"))
                return ParameterError("_album == null");

            Album albumData = null;
            ReturnCode code = ReturnCode.ServiceException;
            // Makes up to four attempts: exceptions are retried, the fourth exception returns a
            // service error, and any returned code ends the loop.
            for (int i = 0; i <= 3; i++)
            {
                try
                {
                    code = Service.GetAlbum(SessionCookie, UserID, albumId.Value, false, out albumData);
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
                // The album is reloaded at depth 3 so its sections are filled. If the album is
                // gone by now, the result is still success and nothing is written.
                LocalAlbum album = this.Cache.DataCache.GetObject<LocalAlbum>(Connection, Operation.AlbumID.Value, 3);
                if (album == null)
                    return OperationResult.Success;

                album.ChildFillDepth = 3;

                // IDs come back so we can update the head section with their local references.
                Dictionary<long, LocalSection> serviceIDToLocalSection = new Dictionary<long, LocalSection>(album.Sections.Count);
                // Sections without a service ID cannot be matched to service data, so they are
                // left out of the map and keep their current contents.
                foreach (LocalSection section in album.Sections)
                {
                    if (section.ServiceID != null)
                        serviceIDToLocalSection[section.ServiceID.Value] = section;
                }

                // We will only set this if we add the lead image below.
                List<LocalSection> pushedSections = new List<LocalSection>();
                List<string> pushedImageOrders = new List<string>();
                List<LocalImage> pushedNewImages = new List<LocalImage>();
                List<long> pushedNewImageIDs = new List<long>();
                List<LocalImageRendition> pushedNewRenditions = new List<LocalImageRendition>();

                // The old lead image's service ID is kept so that the rebuilt image with the same
                // service ID can become the album's new lead reference.
                long? leadImageServiceId = null;
                if (album.LeadImage != null)
                    leadImageServiceId = album.LeadImage.ServiceID;
                long? leadImageUniqueId = null;     // to update lead_image_id if it's double feature image
                // Collect each section.
                Dictionary<long, ServiceReference> newLeadImageIds = new Dictionary<long, ServiceReference>();

                LocalRoot root = this.Cache.GetLocalRoot();
                Dictionary<long, LocalFeaturedImage> serviceFeaturedImageIds = new Dictionary<long, LocalFeaturedImage>();
                // A featured image with a service ID but no local ID is pending. Each one is
                // paired below with the newly built image that has that service ID.
                foreach (LocalFeaturedImage featuredImage in root.FeaturedImages)
                {
                    if (featuredImage.LocalID == null && featuredImage.ServiceID != null)
                        serviceFeaturedImageIds.Add(featuredImage.ServiceID.Value, featuredImage);
                }
                Dictionary<LocalImage, LocalFeaturedImage> containedFeaturedImages = new Dictionary<LocalImage, LocalFeaturedImage>();

                // Maps each local section's unique ID to its rebuilt image list, which is read
                // back when the sections are rewritten.
                Dictionary<long, List<LocalImage>> localSectionIDToNewImages = new Dictionary<long, List<LocalImage>>(albumData.sections.Length);

                album.ChildFillDepth = 3;
                foreach (Meldatec.MediaService.Section sectionData in albumData.sections)
                {
                    LocalSection localSection;
                    // Service sections with no matching local section are skipped and contribute
                    // no images, order or lead image.
                    if (!serviceIDToLocalSection.TryGetValue(sectionData.section_id, out localSection)) continue;
                    StringOrdinal sectionImageOrder = new StringOrdinal();

                    // Now collect each image.
                    List<LocalImage> localImages = new List<LocalImage>(sectionData.image_infos.Length);
                    foreach (Meldatec.MediaService.ImageInfo imageData in sectionData.image_infos)
                    {
                        // Every image gets a fresh unique ID together with album and section IDs;
                        // existing local image records are not reused.
                        LocalImage image = this.Cache.DataCache.ConvertFrom<LocalImage, Meldatec.MediaService.ImageInfo>(imageData);
                        image.ChildFillDepth = 1;
                        image.AlbumID = album.UniqueID;  // This is required by new image and new section converions.
                        image.SectionID = localSection.UniqueID;  // ditto.
                        image.UniqueID = this.Cache.AllocateID();
                        pushedNewImages.Add(image);

                        // These need to be collected in a list first as we need album set before we
                        // add them to the collection (due to the data cache proxy logic).
                        foreach (ImageRendition renditionData in imageData.renditions)
                        {
                            // If we have already downloaded the full size original, don't download this anymore.
                            bool bSkipFullSizeOld = false;
                            // Print and Large renditions are dropped when the same image also has
                            // a FullSize one. Example: Thumb, Large and FullSize keep Thumb and
                            // FullSize, while Print and Large alone keep both.
                            if (renditionData.rendition_type == ImageRenditionType.Print)
                            {
                                foreach (ImageRendition r in imageData.renditions)
                                {
                                    if (r.rendition_type == ImageRenditionType.FullSize)
                                    {
                                        bSkipFullSizeOld = true;
                                        break;
                                    }
                                }
                            }
                            // If we have already downloaded the full size new, don't download this anymore.
                            bool bSkipFullSizeNew = false;
                            if (renditionData.rendition_type == ImageRenditionType.Large)
                            {
                                foreach (ImageRendition r in imageData.renditions)
                                {
                                    if (r.rendition_type == ImageRenditionType.FullSize)
                                    {
                                        bSkipFullSizeNew = true;
                                        break;
                                    }
                                }
                            }

                            if (!bSkipFullSizeOld && !bSkipFullSizeNew)
                            {
                                LocalImageRendition rendition = this.Cache.DataCache.ConvertFrom<LocalImageRendition, ImageRendition>(renditionData);
                                rendition.ImageID = image.UniqueID;
                                rendition.UniqueID = this.Cache.AllocateID();
                                pushedNewRenditions.Add(rendition);
                                image.Renditions.Add(rendition);
                            }
                        }

                        localImages.Add(image);
                        sectionImageOrder.Append(image.UniqueID);  // Append local ID cause it's orge path.
                        // This matches the album's previous lead image by service ID; if more than
                        // one image matches, the last one wins.
                        if (leadImageServiceId == image.ServiceID)
                            leadImageUniqueId = image.UniqueID;

                        // When the service names this image as the section's lead, a reference
                        // holding both its service ID and new local ID is recorded for that
                        // section.
                        if (sectionData.lead_image_id == image.ServiceID)
                            newLeadImageIds[localSection.UniqueID] = new ServiceReference(typeof(LocalImage), image.ServiceID, image.UniqueID);
                        
                        // A pending featured image with the same service ID is paired with this
                        // new image; the dictionary accepts each image only once.
                        if (serviceFeaturedImageIds.ContainsKey(image.ServiceID.Value))
                            containedFeaturedImages.Add(image, serviceFeaturedImageIds[image.ServiceID.Value]);
                    }
                    // pushedImageOrders and pushedSections grow together, so index i in one list
                    // matches index i in the other when the sections are rewritten.
                    pushedImageOrders.Add(sectionImageOrder.ToString());
                    localSectionIDToNewImages.Add(localSection.UniqueID, localImages);
                    pushedSections.Add(localSection);
                }

                foreach (LocalImage image in pushedNewImages)
                {
                    // When AddObject returns false, the image's ID is recorded so that its
                    // renditions are not inserted either.
                    bool inserted = this.Cache.DataCache.AddObject<LocalImage>(Connection, image);
                    if(!inserted)
                        pushedNewImageIDs.Add(image.UniqueID);
                }
                foreach (LocalImageRendition rendition in pushedNewRenditions)
                {
                    if(!pushedNewImageIDs.Contains(rendition.ImageID))
                        this.Cache.DataCache.AddObject<LocalImageRendition>(Connection, rendition);
                }

                // Each section is rewritten and committed in its own UpdateContext.
                for (int i = 0; i < pushedSections.Count; i++)
                {
                    LocalSection section = pushedSections[i];
                    using (UpdateContext context = new UpdateContext(section))
                    {
                        List<LocalImage> images = localSectionIDToNewImages[section.UniqueID];
                        section.ChildFillDepth = 2;
                        // ClearAndAdd replaces the section's image list with the images rebuilt
                        // from the service data.
                        section.Images.ClearAndAdd(images);
                        // Feature already set for new album
                        if (newLeadImageIds.TryGetValue(section.UniqueID, out ServiceReference serviceRef))
                        {
                            section.LeadImage = serviceRef;
                        }
                        
                        section.LocalOrder = pushedImageOrders[i];
                        // LocalSize is set from the section's BackupSize.
                        section.LocalSize = section.BackupSize;
                        // The section's service references are refreshed through the current
                        // command before the commit writes the section.
                        this.Cache.DataCache.UpdateServiceReferences(Command, section);

                        context.Commit<LocalSection>(Connection);
                    }
                }

                using (UpdateContext context = new UpdateContext(album))
                {
                    // The album's lead image is replaced only if the previous lead's service ID
                    // reappeared; otherwise LeadImage stays as it was.
                    if(leadImageUniqueId.HasValue)
                        album.LeadImage = new ServiceReference(typeof(LocalImage), leadImageServiceId, leadImageUniqueId);
                    // IsPresent is the flag RetrieveRenditionsImpl checks before it downloads
                    // renditions for a whole album.
                    album.IsPresent = true;
                    this.Cache.DataCache.UpdateServiceReferences(Command, album);

                    context.Commit<LocalAlbum>(Connection);
                }

                // set Image* of LocalFeaturedImage
                foreach (var kv in containedFeaturedImages)
                {
                    using (UpdateContext context = new UpdateContext(kv.Value))
                    {
                        // Setting LocalID ends the featured image's pending state, so a later
                        // retrieval will no longer match it.
                        kv.Value.LocalID = kv.Key.UniqueID;
                        context.Commit<LocalFeaturedImage>(Connection);
                    }
                    kv.Key.Invalidate();
                    kv.Value.Invalidate();
                }

                album.Invalidate();
                // The album is invalidated and then queued for a re-upload check.
                this.Cache.FullSizeQueue.EnqueueReuploadCheck(album);
            }
            else
                return GeneralError(code);

            return OperationResult.Success;
        }

        protected override OperationImpl.FailureState OnFailure()
        {
            // The root is revalidated as well, because the featured images under it may already
            // have been linked.
            RequestValidate<LocalRoot>();
            RequestValidate<LocalAlbum>();
            return FailureState.Recoverable;
        }

        public override void OnComplete(OperationResult result)
        {
            if (_album == null)
                return;

            // Only OperationResult.Success counts as a successful retrieval; any other result is
            // reported as a failure.
            this.Cache.OnAlbumRetrieved(_album, result == OperationResult.Success);
        }
    }

    [Serializable]
    public class RetrieveRenditionsParameters : OperationParameters
    {
        /// <summary>
        /// The rendition type to download; IsSameRendition compares it between queued operations.
        /// </summary>
        public ImageRenditionType RenditionType;
    }

    [Ephemeral]
    [OperationOpcode(OperationOpcode.RetrieveRenditions, IsWrite = false)]
    public class RetrieveRenditionsImpl : OperationImpl
    {
        /// <summary>
        /// Holds the image IDs reported by a successful download; it stays null otherwise.
        /// </summary>
        long[] _imageIds;
        /// <summary>
        /// Maps service image IDs to local unique IDs and is passed to the download options.
        /// </summary>
        Dictionary<long, long> _serviceToUniqueIds;

        public RetrieveRenditionsImpl(Cache cache, Operation operation)
            : base(cache, operation)
        {
        }

        /// <summary>
        /// sectionId is optional. A null imageIds means the renditions for the whole album are
        /// requested.
        /// </summary>
        public static Operation Create(DataCache dataCache, long albumId, long? sectionId, long[] imageIds, ImageRenditionType renditionType)
        {
            Operation op = Operation.Create(dataCache, typeof(RetrieveRenditionsImpl), OperationPriority.Low, null,
                new long[] { albumId }, !sectionId.HasValue ? null : new long[] { sectionId.Value }, imageIds, null, null);
            RetrieveRenditionsParameters opParams = new RetrieveRenditionsParameters();
            opParams.RenditionType = renditionType;
            op.AddParameters(opParams);
            return op;
        }

        /// <summary>
        /// args[0] must be an ImageRenditionType, and target must carry
        /// RetrieveRenditionsParameters.
        /// </summary>
        public static bool IsSameRendition(Operation target, object[] args)
        {
            ImageRenditionType currentType = (ImageRenditionType)args[0];
            ImageRenditionType queuedType = (target.Parameters as RetrieveRenditionsParameters).RenditionType;
            // As long as rendition types are the same we know that all imagesIDs are also
            // the same given priority and other basic OperationID restrictions.
            return currentType == queuedType;
        }

        protected override OperationResult ExecuteCore()
        {
            long? albumId = ServiceAlbumID;
            long[] imageIds = this.Operation.ImageIDs;
            RetrieveRenditionsParameters opParams = this.Operation.Parameters as RetrieveRenditionsParameters;
            ImageRenditionType renditionType = opParams.RenditionType;

            if (!AssertParameter(albumId.HasValue))
                return ParameterError("albumId == null");

            long[] resolvedImageIds = null;
            if (imageIds != null)
            {
                long?[] resolvedIds = ServiceImageIDs;
                if (!AssertNoNull(resolvedIds, "At least one image ID did not resolve"))
                    return ParameterError("some null resolvedImageIds");
                resolvedImageIds = ArrayUtils.MakeNonNullable(resolvedIds);

                // Resolved ID i pairs with local ID i; example: local [5, 6] resolving to [50, 60]
                // gives 50→5 and 60→6.
                _serviceToUniqueIds = new Dictionary<long, long>(resolvedImageIds.Length);
                for (int i = 0; i < resolvedImageIds.Length; i++)
                    _serviceToUniqueIds[resolvedImageIds[i]] = imageIds[i];
            }
            else
            {
                // For a whole-album request, a missing or not-present album leaves the map null,
                // and the download still runs with no image list.
                LocalAlbum album = this.Cache.DataCache.GetObject<LocalAlbum>(Connection, Operation.AlbumID.Value, 3);
                if (album != null && album.IsPresent)
                {
                    _serviceToUniqueIds = new Dictionary<long, long>();
                    foreach (LocalSection section in album.Sections)
                    {
                        foreach (LocalImage image in section.Images)
                        {
                            if (image.ServiceID != null)
                                _serviceToUniqueIds[image.ServiceID.Value] = image.UniqueID;
                        }
                    }
                }
            }

            DownloadImageSetOptions opts = new DownloadImageSetOptions();
            opts.ServiceToUniqueIDs = _serviceToUniqueIds;

            // resolvedImageIds is null when the request covers the whole album.
            var result = this.Cache.DataTransfer.DownloadImageSet(SessionCookie, UserID, albumId.Value, resolvedImageIds, renditionType, opts);
            // A whole-album request reports its album-level result here, on success and on failure
            // alike, before any error is mapped.
            if (imageIds == null)
                this.Cache.OnAlbumRenditionsRetrieved(Operation.AlbumID.Value, renditionType, result.Successful);

            if (result.Successful)
            {
                _imageIds = result.ImageIDs;
            }
            else
            {
                // Exception and ServiceError codes become general errors, ParameterError becomes a
                // parameter error and NetworkError becomes a service error.
                switch (result.Code)
                {
                    case DataTransferCode.Exception:
                        return GeneralError(result.Exception);
                    case DataTransferCode.ParameterError:
                        return ParameterError("some DataTransfer error");
                    case DataTransferCode.ServiceError:
                        return GeneralError(result.ServiceCode);
                    case DataTransferCode.NetworkError:
                        return ServiceError(result.Exception);
                }
            }

            return OperationResult.Success;
        }

        protected override OperationImpl.FailureState OnFailure()
        {
            RequestValidate<LocalAlbum>();
            return FailureState.Recoverable;
        }

        public override void OnComplete(OperationResult result)
        {
            RetrieveRenditionsParameters opParams = this.Operation.Parameters as RetrieveRenditionsParameters;

            // _imageIds wil be null if the image array argument was initially null, so
            // we pick up the whole album in this case.
            long[] pendingImageIds = _imageIds ?? this.Operation.ImageIDs;
            // pendingImageIds falls back to the operation's own image IDs, and only
            // OperationResult.Success is reported as retrieved.
            this.Cache.OnRenditionRetrieved(pendingImageIds, opParams.RenditionType, result == OperationResult.Success);
        }
    }
}
