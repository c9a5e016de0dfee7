/*
 * Defines the database-backed section of a local album, stored in the Sections table and mapped
 * field by field onto the media service Section through ServiceMapping attributes. Its images load
 * on first access together with their renditions. The ICustomConvertable hooks run during
 * conversion and translate ids that cannot be copied as they are, such as the slideshow audio clip
 * id and the lead image's service id. Both hooks need a local root from the DataCache and do
 * nothing without one.
 */
namespace Meldatec.ObjectModel
{
    using System;
    using Meldatec.Backend;
    using Meldatec.Collections;
    using Meldatec.MediaService;

    [DatabaseBacked, Table("Sections"), ServiceReferenceMapping("section_id"), Serializable]
    public abstract class LocalSection : LocalObject,
        ICustomConvertable<Section>
    {

        // the album this section belongs too
        public abstract long AlbumID { get; set; }

        /// <summary>
        /// The getter loads children only for a section that has a UniqueID and whose
        /// ChildFillDepth is still 0. It passes depth 2, and the attribute names Renditions as the
        /// inner child to batch, so each image's renditions come in the same fill. A section with
        /// UniqueID 0 gets the in-memory collection, which starts empty.
        /// </summary>
        [ChildRelation("SectionID"),
        Ordering("LocalOrder"),
        QueryOptimization(QueryOptimizationType.BatchInnerChild, InnerName = "Renditions")]
        public SynchronizedObservableCollection<LocalImage> Images
        {
            get
            {
                if ((UniqueID != 0) && (ChildFillDepth == 0))
                    FillChildren((long?)UniqueID, 2);
                return _Images;
            }
        }
        /// <summary>
        /// The image list is kept out of the serialized form and is rebuilt through FillChildren.
        /// </summary>
        [NonSerialized]
        protected SynchronizedObservableCollection<LocalImage> _Images = new SynchronizedObservableCollection<LocalImage>();

        // Section media service properties

        [ServiceMapping("name")]
        public abstract string Name { get; set; }

        [ServiceMapping("descr")]
        public abstract string Description { get; set; }

        [ServiceMapping("image_order")]
        public abstract string ImageOrder { get; set; }

        public abstract string LocalOrder { get; set; }

        [ServiceMapping("slideshow_audio_clip_id")]
        public abstract long? SlideshowAudioClipID { get; set; }

        [ServiceMapping("use_album_audio")]
        public abstract bool InheritAlbumAudio { get; set; }

        [ServiceMapping("lead_image_id", typeof(LocalImage))]
        public abstract ServiceReference LeadImage { get; set; }

        [ServiceMapping("num_images")]
        public abstract int ImageCount { get; set; }

        [ServiceMapping("backup_size")]
        public abstract long BackupSize { get; set; }

        public abstract long LocalSize { get; set; }

        [ServiceMapping("deleted_date")]
        public abstract DateTime? DeletedDate { get; set; }

        public abstract Section ConvertTo(DataCache dataCache);

        /// <summary>
        /// Images are evicted only when children were already filled. Testing ChildFillDepth first
        /// keeps the Images getter from starting a database load just to evict; the section itself
        /// is always removed by UniqueID.
        /// </summary>
        public override void RemoveFromMemoryCache()
        {
            if (ChildFillDepth >= 1)
                foreach (LocalImage image in Images)
                    image.RemoveFromMemoryCache();
            DataCache.RemoveFromMemoryCache<LocalSection>(UniqueID);
        }

        public override string ToString()
        {
            return string.Format("Section {0} (Service: {1}) - '{2}'", UniqueID, ServiceID, Name);
        }

        /// <summary>
        /// Does a linear scan of Images, which can trigger the lazy load, and returns null when no
        /// image has the given UniqueID.
        /// </summary>
        public LocalImage GetImage(long imageId)
        {
            foreach (var image in Images)
                if (image.UniqueID == imageId)
                    return image;
            return null;
        }

        public static LocalSection CreateDefault(LocalRoot root)
        {
            return CreateDefault(root, null);
        }

        /// <summary>
        /// Creates the section through the Factory with the root's DataCache, sets the default name
        /// and turns on InheritAlbumAudio. AlbumID is not set here.
        /// </summary>
        public static LocalSection CreateDefault(LocalRoot root, LocalAlbum parent)
        {
            var section = Factory.Create<LocalSection>(root.DataCache);
            section.Name = "New Section";
            section.InheritAlbumAudio = true;
            return section;
        }

        #region ICustomConvertable Members

        /// <summary>
        /// Runs while converting to a service Section. With no local root nothing is translated.
        /// The slideshow clip id is mapped through the root's GetAudioClipID. The lead image id is
        /// looked up only when the reference has a local UniqueID but no ServiceID yet. The lookup
        /// uses a command on the thread's DataConnection, and the using blocks dispose the command
        /// and then the connection.
        /// </summary>
        public void OnConvertTo(Section target)
        {
            var root = DataCache.GetLocalRoot();
            if (root == null)
                return;

            // slideshow audio clip
            if (SlideshowAudioClipID.HasValue)
                target.slideshow_audio_clip_id = root.GetAudioClipID(SlideshowAudioClipID.Value);

            // Lead image
            if (LeadImage != null && LeadImage.ServiceID == null && LeadImage.UniqueID != null)
                using (DataConnection connection = DataConnection.FromThreadContext(DataCache))
                using (var dbCommand = connection.CreateCommand())
                    target.lead_image_id = DataCache.GetServiceID<LocalImage>(dbCommand, LeadImage.UniqueID.Value);
        }

        /// <summary>
        /// This is the reverse direction, and only the audio clip id is translated. When the
        /// service sends no clip id, the local SlideshowAudioClipID keeps its current value, and
        /// the lead image is not touched here.
        /// </summary>
        public void OnConvertFrom(Section source)
        {
            var root = DataCache.GetLocalRoot();
            if (root == null)
                return;

            // slideshow audio clip
            if (source.slideshow_audio_clip_id != null)
                SlideshowAudioClipID = root.TranslateAudioClipID(source.slideshow_audio_clip_id);
        }
        #endregion
    }
}
