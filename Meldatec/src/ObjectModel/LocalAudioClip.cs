/*
 * Holds an audio clip row from the AudioClips table, with each metadata field mapped to the
 * service's audio clip record through ServiceMapping. UniqueID and ServiceID come from
 * LocalObject. Conversion to the service form is left to subclasses through ConvertTo, and
 * eviction from the memory cache goes by UniqueID.
 */
using System;
using Meldatec.Backend;

namespace Meldatec.ObjectModel
{
    [Serializable]
    [ServiceReferenceMapping("audio_clip_id")]
    [Table("AudioClips")]
    [DatabaseBacked]
    public abstract class LocalAudioClip : LocalObject
    {
        /// <summary>
        /// Title
        /// </summary>
        [ServiceMapping("title")]
        public abstract String Title { get; set; }


        /// <summary>
        /// Format
        /// </summary>
        [ServiceMapping("format")]
        public abstract MediaService.AudioFormat Format { get; set; }


        /// <summary>
        /// Duration
        /// </summary>
        [ServiceMapping("duration")]
        public abstract int Duration { get; set; }


        /// <summary>
        /// Artist
        /// </summary>
        [ServiceMapping("artist")]
        public abstract String Artist { get; set; }


        /// <summary>
        /// Album
        /// </summary>
        [ServiceMapping("album")]
        public abstract String Album { get; set; }


        /// <summary>
        /// Copyright
        /// </summary>
        [ServiceMapping("copyright")]
        public abstract String Copyright { get; set; }


        /// <summary>
        /// Converted
        /// </summary>
        [ServiceMapping("converted")]
        public abstract MediaService.AudioStatus Converted { get; set; }


        /// <summary>
        /// Filename
        /// </summary>
        [ServiceMapping("filename")]
        public abstract String Filename { get; set; }

        [ServiceMapping("filesize")]
        public abstract long FileSize { get; set; }
        
        [ServiceMapping("hash")]
        public abstract String Hash { get; set; }


        public abstract MediaService.AudioClip ConvertTo(DataCache dataCache);

        public override void RemoveFromMemoryCache()
        {
            DataCache.RemoveFromMemoryCache<LocalAudioClip>(UniqueID);
        }

        /// <summary>
        /// True for a clip with no ServiceID or with a ServiceID above 1000. Example: ServiceID
        /// 1000 gives false and 1001 gives true.
        /// </summary>
        public bool IsUserTrack
        {
            get { return ServiceID == null || ServiceID.Value > 1000; }
        }
    }
}
