/*
 * Fetches EXIF data for one image from the media service and stores it in the local cache,
 * creating the EXIF record if none exists. It is registered as a read operation and declares no
 * changes. ExecuteCore keeps the stored record in a field, and OnComplete hands it to the cache
 * together with whether the run succeeded.
 */
using System;
using System.IO;

using MeldatecUtilities;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Meldatec.Backend;

namespace Meldatec.Operations
{
    [OperationOpcode(OperationOpcode.RetrieveExif, IsWrite = false)]
    public class RetrieveExifImpl : OperationImpl
    {
        public RetrieveExifImpl(Cache cache, Operation operation) : base(cache, operation) { }
        
        public static Operation Create(DataCache dataCache, long albumId, long sectionId, params long[] imageIds)
        {
            // Passes null for changes, consistent with the opcode being marked IsWrite = false.
            return Operation.Create(dataCache, typeof(RetrieveExifImpl), OperationPriority.VeryHigh, null, new long[] { albumId }, new long[] { sectionId }, imageIds, null, null);
        }

		/// <summary>
		/// Set only on the success path. It stays null when the call fails or is never made, so
		/// OnComplete then reports nothing.
		/// </summary>
		LocalImageExif _exif = null;
        // Core Execute function
        protected override OperationResult ExecuteCore()
        {
            // map operation parameters to local parameters
            long? albumId = ServiceAlbumID;
            long? sectionId = ServiceSectionID;
            long? imageId = ServiceImageID;

            // assert paramaters
            if (!AssertParameter(albumId.HasValue))
                return ParameterError("albumId == null");
            if (!AssertParameter(sectionId.HasValue))
                return ParameterError("sectionId == null");
            if (!AssertParameter(imageId.HasValue))
                return ParameterError("imageId == null");

            // image info
            long localImageExifId = Operation.ImageID.Value;

            // call service
            ImageExif exifResult = null;
            ReturnCode retval = ReturnCode.GENERIC;
            // Up to four attempts: exceptions are retried, and any returned code ends the loop.
            for (int i = 0; i <= 3; i++)
            {
                try
                {
                    retval = Service.GetImageExif(SessionCookie, UserID, albumId.Value, sectionId.Value, imageId.Value, false, out exifResult);
                }
                catch (Exception e)
                {
                    NetworkFailure(e);
                    if (i == 3)
                    {
                        return ServiceError(e);
                    }
                    continue;
                }
                break;
            }

            // map service return values to operation result // update object model
            if (retval == ReturnCode.SUCCESS)
            {
                // The local image id doubles as the key of its EXIF record, both for this lookup
                // and as ImageID on a new record.
                LocalImageExif exif = Cache.DataCache.GetObject<LocalImageExif>(Connection, localImageExifId, 0);
                if (exif != null)
                {
                    // The setters run inside the update context so that Commit writes the changed
                    // fields back through the connection.
                    using (UpdateContext commit = new UpdateContext(exif))
                    {
                        exif.ExifDate = exifResult.exif_date;
                        exif.ExifText = StringUtils.UnZipString(exifResult.zipped_exif);
                        commit.Commit<LocalImageExif>(Connection);
                    }
                    _exif = exif;
                }
                else
                {
                    LocalImageExif newExif = Factory.Create<LocalImageExif>(Cache.DataCache);
					newExif.ImageID = localImageExifId;
                    newExif.ExifDate = exifResult.exif_date;
                    // A null or empty zipped payload leaves ExifText null instead of being
                    // unzipped.
                    if ((exifResult.zipped_exif == null) || (exifResult.zipped_exif.Length == 0))
                        newExif.ExifText = null;
                    else
                        newExif.ExifText = StringUtils.UnZipString(exifResult.zipped_exif);
                    Cache.DataCache.AddObject<LocalImageExif>(Connection, newExif);
                    _exif = newExif;
                }
            }
            else
            {
                return GeneralError(retval);
            }

            return OperationResult.Success;
        }

        protected override OperationImpl.FailureState OnFailure()
        {
            // double check that album and image is valid
            RequestValidate<LocalAlbum>();
            RequestValidate<LocalImage>();
            return FailureState.Recoverable;
        }

		/// <summary>
		/// Reports the stored record, passing true only when the result is Success.
		/// </summary>
		public override void OnComplete(OperationResult result)
		{
			if (_exif != null)
				Cache.OnExifRetrieved(_exif, (result == OperationResult.Success));
		}
    }
}
