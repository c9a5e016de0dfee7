/*
 * Queues and runs server-side changes to albums, audio clips and images. Each operation class has
 * a static Create that records which local objects and fields change, plus any extra parameters.
 * Its ExecuteCore resolves the service IDs, reads the cached version the server checks against,
 * and calls the media service with up to four attempts. On success it writes the returned versions
 * back into the local cache. OnFailure asks for the affected local objects to be revalidated and
 * reports the failure as recoverable.
 */
using System;
using System.Collections.Generic;
using Meldatec.BinaryDB;
using Meldatec.ObjectModel;
using Meldatec.Backend;
using MeldatecUtilities;

namespace Meldatec.Operations {
    // UpdateAlbumGroups/SetAlbumGroups
    [OperationOpcode( OperationOpcode.UpdateAlbumGroups )]
    public class UpdateAlbumGroupsImpl : OperationImpl {
        /// <summary>
        /// Records a single change on the album that lists the group-related field names. The album
        /// ID goes in the first of the five ID slots, and the group IDs travel in the parameters
        /// object that ExecuteCore reads back.
        /// </summary>
        public static Operation Create( DataCache dataCache, long albumId, long[] groupIds ) {
            OperationChange[] changes = new OperationChange[]{
                OperationChange.Create<LocalAlbum>( albumId,
                        "Groups", "InFamilyGroup", "InFriendsGroup", "InPublicGroup" )
            };
            Operation op = Operation.Create( dataCache, typeof( UpdateAlbumGroupsImpl ),
                OperationPriority.Critical, changes, albumId, null, null, null, null );
            UpdateAlbumGroupsParameters p = new UpdateAlbumGroupsParameters();
            p.GroupIDs = groupIds;
            op.AddParameters( p );
            return op;
        }

        public UpdateAlbumGroupsImpl( Cache cache, Operation operation )
                : base( cache, operation ) {
        }

        /// <summary>
        /// Checks that the album resolved to a service ID, that group IDs and a cached album
        /// version exist, then sends the new groups. On success it stores the new album version and
        /// the new versions of each affected group.
        /// </summary>
        override protected OperationResult ExecuteCore() {
            long? albumIdObj = ServiceAlbumID;
            UpdateAlbumGroupsParameters parameters = Operation.Parameters as UpdateAlbumGroupsParameters;
            long[] groupIds = parameters.GroupIDs;

            if ( !AssertParameter( albumIdObj != null ) ) {
                return ParameterError( "albumId == null" );
            }
            if ( !AssertParameter( groupIds != null ) ) {
                return ParameterError( "groupIds == null" );
            }
            // The server compares this cached album version with its own, so a stale local version
            // makes the call fail with a return code rather than an exception.
            int? albumVersionObj = GetVersion<LocalAlbum>();
            if ( !AssertParameter( albumVersionObj != null ) ) {
                return ParameterError( "albumVersion == null" );
            }

            // Send to the server
            int? newAlbumVersion = null;
            MediaService.GroupAndVersion[] groupUpdateResults = null;
            // Every path that leaves the retry loop without returning has assigned serviceCode, so
            // this starting value only satisfies C# definite assignment.
            MediaService.ReturnCode serviceCode = MediaService.ReturnCode.UnknownTransientError;
            // Attempts run from 0 to 3, giving four tries. Each exception is passed to
            // NetworkFailure. An exception on the fourth try returns ServiceError. Any call that
            // returns normally, even with a failure code, ends the loop through the break.
            for ( int attempts = 0; attempts <= 3; attempts++ ) {
                try {
                    serviceCode = Service.SetAlbumGroups(
                            SessionCookie, UserID, albumVersionObj.Value, albumIdObj.Value,
                            groupIds, out newAlbumVersion, out groupUpdateResults );
                } catch ( Exception e ) {
                    NetworkFailure( e );
                    if ( attempts == 3 ) {
                        return ServiceError( e );
                    }
                    continue;
                }
                break;
            }

            // State management
            if ( serviceCode == MediaService.ReturnCode.Success ) {
                // A Success code with no returned album version yields SuccessError, and no local
                // version is updated.
                if ( !AssertParameter( newAlbumVersion != null ) ) {
                    return OperationResult.SuccessError;
                }
                UpdateVersion<LocalAlbum>( newAlbumVersion.Value );
                // The results are split into two parallel arrays for the batch version update. For
                // example, results {group 7, version 3} and {group 9, version 5} become objectIDs
                // [7, 9] and newVersions [3, 5].
                if ( groupUpdateResults != null && groupUpdateResults.Length > 0 ) {
                    long[] objectIDs = new long[groupUpdateResults.Length];
                    int[] newVersions = new int[groupUpdateResults.Length];
                    for ( int i=0; i<groupUpdateResults.Length; i++ ) {
                        objectIDs[i] = groupUpdateResults[i].group_id;
                        newVersions[i] = groupUpdateResults[i].version;
                    }
                    Cache.WorkQueue.UpdateVersions<ServiceGroup>( Connection, objectIDs, newVersions );
                }
            } else {
                return GeneralError( serviceCode );
            }

            return OperationResult.Success;
        }
        /// <summary>
        /// Requests revalidation of both the root and the album, since either one's cached groups
        /// or versions may no longer match the server.
        /// </summary>
        override protected FailureState OnFailure() {
            RequestValidate<LocalRoot>();
            RequestValidate<LocalAlbum>();
            return FailureState.Recoverable;
        }
    }

    // RemoveAudioClip/DeleteAudioClip
    [OperationOpcode( OperationOpcode.RemoveAudioClip )]
    public class RemoveAudioClipImpl : OperationImpl {
        /// <summary>
        /// Marks the clip as deleted locally. The clip ID goes in the last of the five ID slots,
        /// where ExecuteCore reads it back as ServiceAudioClipID.
        /// </summary>
        public static Operation Create( DataCache dataCache, long clipId ) {
            OperationChange[] changes = new OperationChange[]{
                OperationChange.Create<LocalAudioClip>( clipId, ChangeType.Delete )
            };
            Operation op = Operation.Create( dataCache, typeof( RemoveAudioClipImpl ),
                OperationPriority.Critical, changes, null, null, null, null, clipId );
            return op;
        }

        public RemoveAudioClipImpl( Cache cache, Operation operation )
                : base( cache, operation ) {
        }

        override protected OperationResult ExecuteCore() {
            // Prepare
            long? clipIDObj = ServiceAudioClipID;
            if ( !AssertParameter( clipIDObj != null ) ) {
                return ParameterError( "clipId == null" );
            }
            LocalRoot root = Cache.GetLocalRoot();
            if ( !AssertParameter( root != null ) ) {
                return ParameterError( "root == null" );
            }
            // The delete is checked against the root's audio version, not a per-clip version, so
            // any audio change advances this one shared counter.
            int audioVersion = root.AudioVersion;

            // Send to the server
            int? newRootVersionObj = null;
            MediaService.ReturnCode serviceCode = MediaService.ReturnCode.UnknownTransientError;
            for ( int attempts = 0; attempts <= 3; attempts++ ) {
                try {
                    serviceCode = Service.DeleteAudioClip( SessionCookie, UserID,
                            clipIDObj.Value,
                            audioVersion,
                            out newRootVersionObj );
                } catch ( Exception e ) {
                    NetworkFailure( e );
                    if ( attempts == 3 ) {
                        return ServiceError( e );
                    }
                    continue;
                }
                break;
            }

            // State management
            if ( serviceCode == MediaService.ReturnCode.Success ) {
                if ( !AssertParameter( newRootVersionObj != null, "Audio version from service is null" ) ) {
                    return OperationResult.SuccessError;
                }
                // The new audio version is assigned inside the UpdateContext, and
                // Commit<LocalRoot> writes it through this operation's Connection.
                using ( UpdateContext context = new UpdateContext( root ) ) {
                    root.AudioVersion = newRootVersionObj.Value;
                    context.Commit<LocalRoot>( Connection );
                }
            } else {
                return GeneralError( serviceCode );
            }

            return OperationResult.Success;
        }
        override protected FailureState OnFailure() {
            RequestValidate<LocalAudioClip>();
            return FailureState.Recoverable;
        }
    }

    // UpdateAudioClip(s)
    [Serializable]
    public class UpdateAudioClipsParameters : OperationParameters {
        /// <summary>
        /// Template supplies the values to send, and Fields names which of its fields the server
        /// should apply to every listed clip.
        /// </summary>
        public LocalAudioClip Template;
        public string[] Fields;
    }
    [OperationOpcode( OperationOpcode.RemoveAudioClip )]
    public class UpdateAudioClipsImpl : OperationImpl {
        /// <summary>
        /// Builds one change entry per clip, each listing the same fields. An empty clipIds gives
        /// an operation with no changes, and a null clipIds throws when its Length is read.
        /// </summary>
        public static Operation Create( DataCache dataCache, long[] clipIds,
                LocalAudioClip template, string[] fields ) {
            OperationChange[] changes = new OperationChange[clipIds.Length];
            for ( int i=0; i<clipIds.Length; i++ ) {
                changes[i] = OperationChange.Create<LocalAudioClip>( clipIds[i], fields );
            }
            Operation op = Operation.Create( dataCache, typeof( UpdateAudioClipsImpl ),
                    OperationPriority.Critical, changes, null, null, null, null, clipIds );
            UpdateAudioClipsParameters p = new UpdateAudioClipsParameters();
            p.Template = template;
            p.Fields = fields;
            op.AddParameters( p );
            return op;
        }

        public UpdateAudioClipsImpl( Cache cache, Operation operation )
                : base( cache, operation ) {
        }

        /// <summary>
        /// Validates the IDs, template and fields, and requires every local clip ID to resolve to a
        /// service ID. It then sends one update per clip in order, committing the returned root
        /// audio version after each one.
        /// </summary>
        override protected OperationResult ExecuteCore() {
            // Prepare
            long[] clipIDs = Operation.AudioClipIDs;
            UpdateAudioClipsParameters p = Operation.Parameters as UpdateAudioClipsParameters;
            LocalAudioClip template = p.Template;
            string[] fields = p.Fields;
            if ( !AssertParameter( clipIDs != null ) ) {
                return ParameterError( "clipIds == null" );
            }
            if ( !AssertParameter( template != null ) ) {
                return ParameterError( "template == null" );
            }
            if ( !AssertParameter( fields != null ) ) {
                return ParameterError( "fields == null" );
            }
            // The resolved IDs must match the local IDs one for one, with none null, before they
            // are converted to a plain long array.
            long?[] resolvedIDs = ServiceAudioClipIDs;
            if ( !AssertParameter( resolvedIDs.Length == clipIDs.Length ) ) {
                return ParameterError( "resolvedIds.Length != clipIds.Length" );
            }
            if ( !AssertNoNull( resolvedIDs, "At least one audio clip ID did not resolve" ) ) {
                return ParameterError( "some null resolvedIds" );
            }
            long[] clipIDsNN = ArrayUtils.MakeNonNullable( resolvedIDs );

            LocalRoot root = Cache.GetLocalRoot();
            if ( !AssertParameter( root != null ) ) {
                return ParameterError( "root == null" );
            }
            int rootVersion = root.AudioVersion;

            // The template is converted once. The same service object is then reused for every
            // clip, with only audio_clip_id changed on each pass.
            MediaService.AudioClip serviceClip = template.ConvertTo( Cache.DataCache );
            if ( !AssertParameter( serviceClip != null, "Could not convert audio clip to service type" ) ) {
                return ParameterError( "serviceClip == null" );
            }
            // Each clip is sent in turn, expecting the root audio version the one before left.
            for ( int c = 0; c < clipIDsNN.Length; c++ ) {
                serviceClip.audio_clip_id = clipIDsNN[c];

                // Send to the server
                int? newRootVersion = null;
                MediaService.ReturnCode serviceCode = MediaService.ReturnCode.UnknownTransientError;
                // Uses the same four-attempt retry as the other operations, but a final network
                // failure returns at once. Clips already sent before it keep their committed
                // version.
                for ( int attempts = 0; attempts <= 3; attempts++ ) {
                    try {
                        serviceCode = Service.UpdateAudioClip( SessionCookie, UserID,
                                rootVersion,
                                serviceClip,
                                fields,
                                out newRootVersion );
                    } catch ( Exception e ) {
                        NetworkFailure( e );
                        if ( attempts == 3 ) {
                            return ServiceError( e );
                        }
                        continue;
                    }
                    break;
                }

                // State management
                if ( serviceCode == MediaService.ReturnCode.Success ) {
                    if ( !AssertParameter( newRootVersion != null,
                            "Audio version from service is null" ) ) {
                        return SuccessError( "newAudioVersion == null" );
                    }
                    using ( UpdateContext context = new UpdateContext( root ) ) {
                        root.AudioVersion = newRootVersion.Value;
                        context.Commit<LocalRoot>( Connection );
                    }
                } else {
                    // A failure code on any clip stops the loop. Earlier clips stay updated on the
                    // server and their root versions stay committed locally.
                    return GeneralError( serviceCode );
                }
                // Carries the committed version forward to the next clip. For example, if the root
                // starts at 10 and the first update returns 11, the second clip is sent with 11.
                rootVersion = root.AudioVersion;
            }

            return OperationResult.Success;
        }
        override protected FailureState OnFailure() {
            RequestValidate<LocalAudioClip>();
            return FailureState.Recoverable;
        }
    }

    // TransformImage
    [Serializable]
    public class TransformImageParameters : OperationParameters {
        /// <summary>
        /// Transforms holds the logged edits to replay on the server. NeedsRefetch decides whether
        /// the image's renditions are downloaded again afterwards.
        /// </summary>
        public MediaService.TransformLog[] Transforms;
        public bool NeedsRefetch;
    }
    [OperationOpcode( OperationOpcode.TransformImage )]
    public class TransformImageImpl : OperationImpl {
        /// <summary>
        /// The first change marks the image itself, followed by one change per rendition ID in
        /// changedFields with its field names. Two changed renditions therefore give an array of
        /// three. The album, section and image IDs fill the first three ID slots.
        /// </summary>
        public static Operation Create( DataCache dataCache, LocalImage image,
                MediaService.TransformLog[] transforms,
                Dictionary<long, string[]> changedFields, bool needsRefetch ) {
            OperationChange[] changes = new OperationChange[1 + changedFields.Count];
            changes[0] = OperationChange.Create<LocalImage>( image.UniqueID, true );
            int i=0;
            foreach ( KeyValuePair<long, string[]> pair in changedFields ) {
                changes[1 + (i++)] = OperationChange.Create<LocalImageRendition>( pair.Key, pair.Value );
            }
            Operation op = Operation.Create( dataCache, typeof( TransformImageImpl ),
                OperationPriority.Critical, changes,
                image.AlbumID, image.SectionID, image.UniqueID, null, null );
            TransformImageParameters p = new TransformImageParameters();
            p.Transforms = transforms;
            p.NeedsRefetch = needsRefetch;
            op.AddParameters( p );
            return op;
        }

        public TransformImageImpl( Cache cache, Operation operation )
                : base( cache, operation ) {
        }

        /// <summary>
        /// Requires resolved album, section and image IDs, the transforms and a cached album
        /// version. It converts the transform log, sends it, and on success updates the album and
        /// image versions, refreshes the image info and may requeue rendition downloads.
        /// </summary>
        override protected OperationResult ExecuteCore() {
            long? albumIDObj = ServiceAlbumID;
            long? sectionIDObj = ServiceSectionID;
            long? imageIDObj = ServiceImageID;
            TransformImageParameters parameters = Operation.Parameters as TransformImageParameters;
            MediaService.TransformLog[] transforms = parameters.Transforms;
            if ( !AssertParameter( albumIDObj != null ) ) {
                return ParameterError( "albumId == null" );
            }
            if ( !AssertParameter( sectionIDObj != null ) ) {
                return ParameterError( "sectionId == null" );
            }
            if ( !AssertParameter( imageIDObj != null ) ) {
                return ParameterError( "imageId == null" );
            }
            if ( !AssertParameter( transforms != null ) ) {
                return ParameterError( "transforms == null" );
            }
            int? albumVersionObj = GetVersion<LocalAlbum>();
            if ( !AssertParameter( albumVersionObj != null, "Unable to get version for album {0}", Operation.AlbumID ) ) {
                return ParameterError( "albumVersion == null" );
            }

            // Send to the server
            int? newAlbumVersion = null;
            MediaService.ImageInfo newImageInfo = null;
            // Copies each log entry into the service's transform type. The crop fields may be
            // null, and each null becomes 0 in the crop rectangle.
            MediaService.ImgTransform[] imgTransforms = new MediaService.ImgTransform[transforms.Length];
            for ( int i=0; i<transforms.Length; i++ ) {
                MediaService.TransformLog transform = transforms[i];
                MediaService.ImgTransform imgTransform = new MediaService.ImgTransform();
                imgTransform.transform_type = transform.transform_type;
                imgTransform.parameter = transform.parameter;
                imgTransform.imageSize = new MediaService.PhanSize( transform.orig_width, transform.orig_height );
                imgTransform.crop_transform = new MediaService.PhanRect( transform.crop_location_x ?? 0,
                    transform.crop_location_y ?? 0, transform.crop_width ?? 0, transform.crop_height ?? 0 );
                imgTransforms[i] = imgTransform;
            }
            MediaService.ReturnCode serviceCode = MediaService.ReturnCode.UnknownTransientError;
            for ( int attempts = 0; attempts <= 3; attempts++ ) {
                try {
                    serviceCode = Service.TransformImage( SessionCookie, UserID,
                            albumVersionObj.Value, albumIDObj.Value,
                            sectionIDObj.Value, imageIDObj.Value,
                            imgTransforms,
                            out newAlbumVersion, out newImageInfo );
                } catch ( Exception e ) {
                    NetworkFailure( e );
                    if ( attempts == 3 ) {
                        return ServiceError( e );
                    }
                    continue;
                }
                break;
            }

            // State management
            if ( serviceCode == MediaService.ReturnCode.Success ) {
                if ( !AssertParameter( newAlbumVersion != null,
                        "Album version from service is null" ) ) {
                    return OperationResult.SuccessError;
                }
                if ( !AssertParameter( newImageInfo != null,
                        "Image info from service is null" ) ) {
                    return OperationResult.SuccessError;
                }

                // The call returns both a new album version and a new image version, and both are
                // stored before the local image is reloaded.
                UpdateVersion<LocalAlbum>( newAlbumVersion.Value );
                UpdateVersion<LocalImage>( newImageInfo.version );
                // If the image is no longer in the local cache, the versions are still updated,
                // but the image info refresh and any refetch are skipped.
                LocalImage image = Cache.DataCache.GetObject<LocalImage>( Connection,
                    Operation.ImageID.Value, 0 );
                if ( image != null ) {
                    UpdateImageInfo( image, newImageInfo, true );
                    // A refetch happens only when it was requested and no revert or transform for
                    // the same album, section and image is pending in the work queue.
                    if ( parameters.NeedsRefetch && !Cache.WorkQueue.IsOperationPending(
                            typeof( RevertImageImpl ), Operation.AlbumID, Operation.SectionID, Operation.ImageID ) &&
                            !Cache.WorkQueue.IsOperationPending( typeof( TransformImageImpl ),
                            Operation.AlbumID, Operation.SectionID, Operation.ImageID ) ) {
                        Cache.RequestImageInvalidate( image.UniqueID );
                        image.Invalidate();
                        foreach ( LocalImageRendition rendition in image.Renditions ) {
                            // Only present, non-import renditions are requeued, and the Kiosk,
                            // Phone and SmallMMS rendition types are left out.
                            if ( !rendition.IsImport &&
                                    rendition.RenditionType != MediaService.ImageRenditionType.Kiosk &&
                                    rendition.RenditionType != MediaService.ImageRenditionType.Phone &&
                                    rendition.RenditionType != MediaService.ImageRenditionType.SmallMMS &&
                                    rendition.IsPresent ) {
                                Cache.ImageCache.EnqueueRendition(
                                        image.AlbumID, image.SectionID, rendition, true );
                            }
                        }
                    }
                }
            } else if ( serviceCode == MediaService.ReturnCode.StaleVersion ) {
                return TransientError( "Album/image version mismatch" );
            } else {
                return GeneralError( serviceCode );
            }

            return OperationResult.Success;
        }
        /// <summary>
        /// Only the album is revalidated, since the album version is the one the server checks this
        /// operation against.
        /// </summary>
        override protected FailureState OnFailure() {
            RequestValidate<LocalAlbum>();
            return FailureState.Recoverable;
        }
    }

    // FullSizeUpload
    public class FullSizeUploadParameters : OperationParameters {
        /// <summary>
        /// Carries the full-size entry the upload operation works on.
        /// </summary>
        public FullSizeEntry Entry;
    }
}
