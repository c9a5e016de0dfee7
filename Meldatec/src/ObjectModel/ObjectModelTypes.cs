namespace Meldatec.ObjectModel
{
    /// <summary>
    /// What a queued operation does to an object. Create is another name for Add; Remove, and the
    /// Read and WriteThrough of a removal, are other names for Delete; Absolute is an update of
    /// every property.
    /// </summary>
    public enum ChangeType
    {
        Add,
        Create = Add,
        Update,
        Absolute = Update,
        Delete,
        Remove = Delete,
        Read = Delete,
        WriteThrough = Delete
    }

    /// <summary>
    /// Where the work queue puts an operation, in run order (the queue is reloaded by Priority
    /// ascending): Immediate right after the operation that queued it, Normal at the head, High
    /// ahead of the low work, Low at the tail. The other names are the ones operations use.
    /// </summary>
    public enum OperationPriority
    {
        Immediate,
        Critical = Immediate,
        Normal,
        VeryHigh = Normal,
        Change = Normal,
        UserChange = Normal,
        Control = Normal,
        AddAudioClips = Normal,
        High,
        Medium = High,
        Low,
        AudioUpload = Low
    }

    /// <summary>
    /// Order of the full-size queue (read by Priority ascending): videos before photos.
    /// </summary>
    public enum FullSizePriority
    {
        High,
        Videos = High,
        Low,
        Photos = Low
    }

    /// <summary>
    /// The two style thumbnails the service gives (the number goes into the download URL, the
    /// name into the cached file's name), each with the names the views use for it.
    /// </summary>
    public enum StyleThumbnailType
    {
        Standard,
        Small = Standard,
        Preview = Standard,
        Basic = Standard,
        Mono,
        XSmall = Mono,
        ThumbSmall = Mono,
        Square = Mono
    }

    public enum AudioClipSortColumn
    {
        Artist,
        Album,
        Title
    }

    /// <summary>
    /// An object model class that adjusts its service object after the generated conversion.
    /// </summary>
    public interface ICustomConvertable<T>
    {
        void OnConvertTo(T target);
        void OnConvertFrom(T source);
    }
}
