/*
 * Represents an album stored in the Albums table and mapped field by field to the service's album
 * record through ServiceMapping attributes. Sections load lazily from child rows and are ordered
 * by the LocalOrder string, and helpers walk sections and their images to mark lead images, count
 * items and derive a date range. OnConvertTo and OnConvertFrom translate between the local
 * visibility model (three built-in group flags plus a Groups array of other IDs) and the service's
 * single membership list. Both return without change when no local root is available.
 * CreateDefault builds a new album with one section, taking slideshow and GPS defaults from the
 * root's account and website info.
 */
using System;
using MeldatecUtilities;
using Meldatec.Backend;
using Meldatec.Collections;

namespace Meldatec.ObjectModel
{
    [DatabaseBacked]
    [Table("Albums")]
    [ServiceReferenceMapping("album_id")]
    [Serializable]
    public abstract class LocalAlbum : LocalObject, ICustomConvertable<MediaService.Album>
    {
        /// <summary>
        /// Album Title
        /// </summary>
        [ServiceMapping("name")]
        public abstract String Name { get; set; }

        /// <summary>
        /// Album Description
        /// </summary>
        [ServiceMapping("descr")]
        public abstract String Description { get; set; }

        /// <summary>
        /// Album Type
        /// </summary>
        [ServiceMapping("album_type")]
        public abstract MediaService.AlbumType AlbumType { get; set; }

        [ServiceMapping("start_date")]
        public abstract DateTime StartDate { get; set; }

        [ServiceMapping("end_date")]
        public abstract DateTime EndDate { get; set; }

        [ServiceMapping("creation_date")]
        public abstract DateTime CreationDate { get; set; }

        [ServiceMapping("section_order")]
        public abstract String SectionOrder { get; set; }

        public abstract String LocalOrder { get; set; }

        [ServiceMapping("interaction_model")]
        public abstract int InteractionModelID { get; set; }

        [ServiceMapping("style")]
        public abstract long? StyleID { get; set; }

        [ServiceMapping("auto_date")]
        public abstract bool AutoDate { get; set; }

        [ServiceMapping("slideshow_audio_clip_id")]
        public abstract long? SlideshowAudioClipID { get; set; }

        [ServiceMapping("slideshow_effects")]
        public abstract bool SlideshowEffects { get; set; }

        [ServiceMapping("slideshow_include_video")]
        public abstract bool SlideshowIncludeVideo { get; set; }

        [ServiceMapping("slideshow_loop")]
        public abstract bool SlideshowLoop { get; set; }

        [ServiceMapping("slideshow_time_per_image")]
        public abstract double SlideshowTimePerImage { get; set; }

        [ServiceMapping("lead_image_id", typeof(LocalImage))]
        public abstract ServiceReference LeadImage { get; set; }

        [ServiceMapping("system_password")]
        public abstract String SystemPassword { get; set; }

        [ServiceMapping("shmodifications_list")]
        public abstract String ShmotificationList { get; set; }

        [ServiceMapping("hide_dl_fullsize")]
        public abstract bool HideDownloadFullSize { get; set; }

        [ServiceMapping("hide_order_prints")]
        public abstract bool HideOrderPrints { get; set; }

        [ServiceMapping("deleted_date")]
        public abstract DateTime? DeletedDate { get; set; }

        [ServiceMapping("disable_gps")]
        public abstract bool DisableGPS { get; set; }

        [ServiceMapping("version")]
        public abstract int Version { get; set; }

        /// <summary>
        /// The three built-in flags and Groups all map to the single service field groups as
        /// derived values, and OnConvertTo and OnConvertFrom build and split that list.
        /// </summary>
        [ValidateVisible]
        [ServiceMapping("groups", DerivedValue = true)]
        public abstract bool InFamilyGroup { get; set; }

        [ServiceMapping("groups", DerivedValue = true)]
        [ValidateVisible]
        public abstract bool InFriendsGroup { get; set; }

        [ServiceMapping("groups", DerivedValue = true)]
        [ValidateVisible]
        public abstract bool InPublicGroup { get; set; }

        [ValidateVisible]
        [ServiceMapping("groups", DerivedValue = true)]
        [ArrayRelation("AlbumGroups", "AlbumID")]
        public abstract long[] Groups { get; set; }

        /// <summary>
        /// Decides in TotalItemCount whether a section's loaded images or its stored ImageCount is
        /// counted.
        /// </summary>
        public abstract bool IsPresent { get; set; }

        public abstract MediaService.Album ConvertTo(DataCache dataCache);

        [Ordering("LocalOrder")]
        [ChildRelation("AlbumID")]
        public SynchronizedObservableCollection<LocalSection> Sections
        {
            get
            {
                // Loads child sections on first access only when UniqueID is nonzero and
                // ChildFillDepth is 0. An album with UniqueID 0 returns the in-memory list
                // unchanged.
                if (UniqueID != default(long) && ChildFillDepth == 0)
                    FillChildren(UniqueID);

                return _Sections;
            }
        }

        /// <summary>
        /// Backing list that Sections returns, excluded from serialization.
        /// </summary>
        [NonSerialized]
        protected SynchronizedObservableCollection<LocalSection> _Sections = new SynchronizedObservableCollection<LocalSection>();

        public override void RemoveFromMemoryCache()
        {
            // Reading Sections while ChildFillDepth is 0 would call FillChildren, so sections are
            // evicted only when already filled. The album itself is evicted in either case.
            if (ChildFillDepth >= 1)
                foreach (LocalSection section in Sections)
                    section.RemoveFromMemoryCache();

            DataCache.RemoveFromMemoryCache<LocalAlbum>(UniqueID);
        }

        public override String ToString()
        {
            return String.Format("Album {0} (Service: {1}) - '{2}' {3}-{4}", UniqueID, ServiceID, Name, StartDate.ToShortDateString(), EndDate.Date.ToShortDateString());
        }

        protected override void OnReadRelations(DataConnection dc)
        {
            // Loads the child sections on the given connection before they are sorted.
            FillChildren(dc, UniqueID);

            if (LocalOrder != null)
            {
                // Reorders sections so their UniqueIDs follow LocalOrder. When the sort reports
                // false, RequestValidate resets Version to 0. With LocalOrder null, the load order
                // stays.
                if (!StringOrdinal.Sort(LocalOrder, Sections, MemberType.Property, "UniqueID"))
                    RequestValidate();
            }

            // The base class runs after this class's sections are loaded and sorted.
            base.OnReadRelations(dc);
        }

        /// <summary>
        /// Does a linear search of Sections by UniqueID and returns null when none matches. Reading
        /// Sections may trigger the lazy load.
        /// </summary>
        public LocalSection GetSection(long sectionId)
        {
            foreach (LocalSection section in Sections)
                if (section.UniqueID == sectionId)
                    return section;

            return null;
        }

        public void MarkLeadImages()
        {
            // A missing lead image becomes a null ID, so no image gets the album-lead flag.
            long? albumLead = LeadImage == null ? (long?)null : LeadImage.UniqueID;

            foreach (LocalSection section in Sections)
            {
                long? sectionLead = section.LeadImage == null ? (long?)null : section.LeadImage.UniqueID;
                foreach (LocalImage image in section.Images)
                {
                    // The null check keeps a null lead, coalesced to 0, from matching an image
                    // whose UniqueID is 0. Example: with album lead 17, only the image with
                    // UniqueID 17 is flagged and the flag is cleared on every other image.
                    image.IsAlbumLead = (image.UniqueID == (albumLead ?? default(long)) && albumLead != null);
                    image.IsSectionLead = (image.UniqueID == (sectionLead ?? default(long)) && sectionLead != null);
                }
            }
        }

        public override void RequestValidate()
        {
            // Resetting Version to 0 is how this class requests validation; OnReadRelations calls
            // it when the section sort reports false.
            Version = 0;
        }

        /// <summary>
        /// If in local mode, this is the true count
        /// </summary>
        public int TotalItemCount
        {
            get
            {
                int count = 0;
                // Each section adds its loaded Images.Count while IsPresent is true, and its
                // stored ImageCount otherwise. Example: sections with ImageCount 3 and 5 and
                // IsPresent false give 8.
                foreach (LocalSection section in Sections)
                    if (IsPresent)
                        count += section.Images.Count;
                    else
                        count += section.ImageCount;
                return count;
            }
        }

        public bool IsHidden
        {
            get
            {
                // True only when no built-in flag is set and Groups is null or empty. A single
                // custom group ID makes IsHidden false.
                return !InFamilyGroup && !InFriendsGroup && !InPublicGroup && (Groups == null || Groups.Length == 0);
            }
        }

        public bool IsMemberOf(long groupId)
        {
            // Checks only the custom Groups array, so membership through a built-in flag is not
            // reported. Null Groups yields false.
            if (Groups == null)
                return false;

            return Array.Exists(Groups, (id) => { return (id == groupId); });
        }

        /// <summary>
        /// Gives the same result as GetSection: the first section with a matching UniqueID, or
        /// null.
        /// </summary>
        public LocalSection this[long sectionId]
        {
            get
            {
                foreach (LocalSection section in Sections)
                    if (section.UniqueID == sectionId)
                        return section;

                return null;
            }
        }

        public bool GetDateRange(out DateTime startDate, out DateTime endDate)
        {
            // MaxValue and MinValue seed the scan so the first qualifying image sets both bounds.
            // If they survive the loop, no image qualified.
            DateTime actualStartDate = DateTime.MaxValue;
            DateTime actualEndDate = DateTime.MinValue;
            DateTime? date;

            foreach (LocalSection section in Sections)
                foreach (LocalImage image in section.Images)
                {
                    date = image.ImageDate;
                    // Skips images with no date, hidden images, and images dated in 1901 or
                    // earlier.
                    if (date != null && !image.Hide && date.Value.Year > 1901)
                    {
                        // Comparisons use the full timestamp, but only the date part of the
                        // winning value is kept.
                        if ((DateTime)date < actualStartDate)
                            actualStartDate = ((DateTime)date).Date;

                        if ((DateTime)date > actualEndDate)
                            actualEndDate = ((DateTime)date).Date;
                    }
                }

            if (actualStartDate != DateTime.MaxValue && actualEndDate != DateTime.MinValue)
            {
                // Both results are rebuilt as midnight UTC of their day. Example: images at day 3
                // 14:00 and day 9 08:00 give start day 3 and end day 9, both at 00:00.
                startDate = new DateTime(actualStartDate.Date.Ticks, DateTimeKind.Utc);
                endDate = new DateTime(actualEndDate.Date.Ticks, DateTimeKind.Utc);

                if (startDate.Date == endDate.Date)
                    endDate = startDate;

                return true;
            }

            // With no qualifying image, both outputs are the current UTC time, not truncated to
            // midnight, and the method returns false.
            startDate = new DateTime(DateTime.UtcNow.Ticks, DateTimeKind.Utc);
            endDate = startDate;
            return false;
        }

        public static LocalAlbum CreateDefault(LocalRoot root)
        {
            LocalAlbum album = Factory.Create<LocalAlbum>(root.DataCache);
            // A new album is dated, starts and ends on today's UTC date, and copies AutoDate and
            // every slideshow setting from the account info and DisableGPS from the website info.
            album.AlbumType = MediaService.AlbumType.Dated;
            album.AutoDate = root.AccountInfo.AutoDate;
            album.CreationDate = DateTime.UtcNow;
            album.StartDate = DateTime.UtcNow.Date;
            album.EndDate = album.StartDate;
            album.Name = "New Album";
            album.SlideshowAudioClipID = root.AccountInfo.SlideshowAudioClipID;
            album.SlideshowEffects = root.AccountInfo.SlideshowEffects;
            album.SlideshowIncludeVideo = root.AccountInfo.SlideshowIncludeVideo;
            album.SlideshowLoop = root.AccountInfo.SlideshowLoop;
            album.SlideshowTimePerImage = root.AccountInfo.SlideshowTimePerImage;
            album.DisableGPS = root.WebsiteInfo.DisableGPS;
            // New albums go to family and friends but not public, with an empty rather than null
            // custom list. IsHidden is therefore false, and OnConvertTo sends two memberships.
            album.InFamilyGroup = true;
            album.InFriendsGroup = true;
            album.InPublicGroup = false;
            album.Groups = new long[0];

            // Each default album gets one section named Main Section that inherits the album's
            // audio.
            LocalSection section = Factory.Create<LocalSection>(root.DataCache);
            section.Name = "Main Section";
            section.InheritAlbumAudio = true;
            album.Sections.Add(section);

            return album;
        }


        public void OnConvertTo(MediaService.Album target)
        {
            // Without a local root there are no built-in group IDs or user ID to map to, so the
            // target is left as it is.
            LocalRoot root = DataCache.GetLocalRoot();
            if (root == null)
                return;

            // When Groups is null and no built-in flag is set, the target gets an empty
            // membership list.
            if (Groups != null || InFamilyGroup || InFriendsGroup || InPublicGroup)
            {
                // The capacity covers only custom groups. Up to three built-in entries come first,
                // in family, friends, public order, each owned by root.UserID. Example: family and
                // public set with Groups [42] gives the family ID, the public ID, then 42.
                System.Collections.Generic.List<MediaService.GroupAlbumMembership> targetGroup = new System.Collections.Generic.List<MediaService.GroupAlbumMembership>(Groups == null ? 0 : Groups.Length);

                if (InFamilyGroup)
                    targetGroup.Add(new MediaService.GroupAlbumMembership
                                                {
                                                    group_id = root.UserGlobal.FamilyGroupID,
                                                    owner_uid = root.UserID
                                                });

                if (InFriendsGroup)
                    targetGroup.Add(new MediaService.GroupAlbumMembership
                                                {
                                                    group_id = root.UserGlobal.FriendGroupID,
                                                    owner_uid = root.UserID
                                                });

                if (InPublicGroup)
                    targetGroup.Add(new MediaService.GroupAlbumMembership
                                                {
                                                    group_id = root.UserGlobal.PublicGroupID,
                                                    owner_uid = root.UserID
                                                });

                // Groups can be null here when only a built-in flag is set, so an empty array is
                // iterated instead.
                foreach (long group in Groups ?? new long[0])
                    targetGroup.Add(new MediaService.GroupAlbumMembership
                                                {
                                                    group_id = group,
                                                    owner_uid = root.UserID
                                                });

                target.groups = targetGroup.ToArray();
            }
            else
                target.groups = new MediaService.GroupAlbumMembership[0];


            // The local clip ID is translated through the root into the service's clip ID. A null
            // ID leaves the target field untouched.
            if (SlideshowAudioClipID != null)
                target.slideshow_audio_clip_id = root.GetAudioClipID(SlideshowAudioClipID.Value);

            // Only a lead image with a local UniqueID but no ServiceID is resolved, by looking up
            // its service ID on a connection taken from the thread context. Otherwise this method
            // leaves target.lead_image_id unchanged.
            if (LeadImage != null)
                if (LeadImage.ServiceID == null && LeadImage.UniqueID != null)
                    using (DataConnection dc = DataConnection.FromThreadContext(DataCache))
                    using (var command = dc.CreateCommand())
                        target.lead_image_id = DataCache.GetServiceID<LocalImage>(command, LeadImage.UniqueID.Value);
        }

        public void OnConvertFrom(MediaService.Album source)
        {
            // As in OnConvertTo, a missing local root leaves the album unchanged.
            LocalRoot root = DataCache.GetLocalRoot();
            if (root == null)
                return;

            // source.groups is read for its length, so it must not be null. Built-in group IDs
            // only set their flags to true, and a flag whose group is absent keeps its current
            // value. Every other non-private ID goes into Groups, which is replaced outright.
            System.Collections.Generic.List<long> groups = new System.Collections.Generic.List<long>(source.groups.Length);
            foreach (MediaService.GroupAlbumMembership member in source.groups)
                if (member.group_id == root.UserGlobal.PrivateGroupID)
                {
                    //The private group does not count as a real group
                    continue;
                }
                else if (member.group_id == root.UserGlobal.FamilyGroupID)
                    InFamilyGroup = true;
                else if (member.group_id == root.UserGlobal.FriendGroupID)
                    InFriendsGroup = true;
                else if (member.group_id == root.UserGlobal.PublicGroupID)
                    InPublicGroup = true;
                else
                    groups.Add(member.group_id);

            Groups = groups.ToArray();

            // Only a non-null service clip ID is translated back to a local ID; otherwise
            // SlideshowAudioClipID keeps its value.
            if (source.slideshow_audio_clip_id != null)
                SlideshowAudioClipID = root.TranslateAudioClipID(source.slideshow_audio_clip_id);
        }
    }
}
