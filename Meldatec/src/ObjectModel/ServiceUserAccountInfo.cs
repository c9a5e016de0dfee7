/*
 * Stores the user's account and privacy settings as a single record in the UserAccountInfo table.
 * It is keyed by the UserID inherited from ServiceUserInfo and mapped onto the service's
 * RegisteredUserAccountInfo. Most fields map directly through ServiceMapping. The slideshow audio
 * clip id goes through conversion hooks that translate between local and service clip ids, and
 * those hooks need a local root from the DataCache.
 */
namespace Meldatec.ObjectModel
{
    using System;
    using Meldatec.Backend;
    using Meldatec.MediaService;

    [DatabaseBacked, Table("UserAccountInfo"), Singleton, Serializable]
    public abstract class ServiceUserAccountInfo : ServiceUserInfo,
        ICustomConvertable<RegisteredUserAccountInfo>
    {

        [ServiceMapping("searchable")]
        public abstract bool Searchable { get; set; }

        [ServiceMapping("search_show_name")]
        public abstract bool SearchShowName { get; set; }

        [ServiceMapping("search_show_hometown")]
        public abstract bool SearchShowHometown { get; set; }

        [ServiceMapping("relationships_see_groups")]
        public abstract bool RelationshipsSeeGroups { get; set; }

        [ServiceMapping("news_feed_relationship_change_published")]
        public abstract bool NewsFeedRelationshipChangePublished { get; set; }

        [ServiceMapping("news_feed_group_change_published")]
        public abstract bool NewsFeedGroupChangePublished { get; set; }

        [ServiceMapping("email_on_user_action")]
        public abstract bool EmailOnUserAction { get; set; }

        [ServiceMapping("email_on_new_content")]
        public abstract bool EmailOnNewContent { get; set; }

        [ServiceMapping("email_on_visitors")]
        public abstract bool EmailOnVisitors { get; set; }

        [ServiceMapping("email_on_help_tips")]
        public abstract bool EmailOnHelpTips { get; set; }

        [ServiceMapping("auto_date")]
        public abstract bool AutoDate { get; set; }

        [ServiceMapping("autocaption")]
        public abstract bool AutoCaption { get; set; }

        /// <summary>
        /// Maps to the service field audio_clip_id. The hooks below rewrite this value in both
        /// directions.
        /// </summary>
        [ServiceMapping("audio_clip_id")]
        public abstract long? SlideshowAudioClipID { get; set; }

        [ServiceMapping("slideshow_effects")]
        public abstract bool SlideshowEffects { get; set; }

        [ServiceMapping("slideshow_include_video")]
        public abstract bool SlideshowIncludeVideo { get; set; }

        [ServiceMapping("slideshow_loop")]
        public abstract bool SlideshowLoop { get; set; }

        [ServiceMapping("slideshow_time_per_image")]
        public abstract double SlideshowTimePerImage { get; set; }

        [ServiceMapping("banned_auto_caption_strings")]
        public abstract string BannedAutoCaptionStrings { get; set; }

        [ServiceMapping("version")]
        public abstract int Version { get; set; }

        [ServiceMapping("news_feed_hide_new_album_published")]
        public abstract bool NewsFeedHideNewAlbumPublished { get; set; }

        [ServiceMapping("autocaption_from_filename")]
        public abstract bool AutoCaptionFromFilename { get; set; }

        public abstract RegisteredUserAccountInfo ConvertTo(DataCache dataCache);

        public override void RemoveFromMemoryCache()
        {
            // The entry is removed under ServiceUserAccountInfo, not under the base
            // ServiceUserInfo type that the inherited method uses.
            DataCache.RemoveFromMemoryCache<ServiceUserAccountInfo>(UserID);
        }

        /// <summary>
        /// Without a local root, or when no clip is set, target.audio_clip_id keeps whatever the
        /// regular mapping gave it.
        /// </summary>
        public void OnConvertTo(RegisteredUserAccountInfo target)
        {
            var root = DataCache.GetLocalRoot();
            if (root == null)
                return;

            // slideshow audio clip
            if (SlideshowAudioClipID.HasValue)
                target.audio_clip_id = root.GetAudioClipID(SlideshowAudioClipID.Value);
        }

        /// <summary>
        /// When the service sends no clip id, the local SlideshowAudioClipID keeps its current
        /// value and is not cleared.
        /// </summary>
        public void OnConvertFrom(RegisteredUserAccountInfo source)
        {
            var root = DataCache.GetLocalRoot();
            if (root == null)
                return;

            // slideshow audio clip
            if (source.audio_clip_id != null)
                SlideshowAudioClipID = root.TranslateAudioClipID(source.audio_clip_id);
        }
    }
}
