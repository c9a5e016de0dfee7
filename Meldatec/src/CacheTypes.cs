namespace Meldatec
{
    /// <summary>
    /// Result of a Cache edit: the in-memory change and its queued background task.
    /// </summary>
    public enum CacheResult
    {
        Success,
        Failure,
        CoherenceViolation,
    }

    /// <summary>
    /// Result of Cache.Load.
    /// </summary>
    public enum CacheLoadResult
    {
        Ok,
        NotFound,
        Corrupt,
        NewerSchema,
        LowFreeSpace,
        TryAgain,
    }

    /// <summary>
    /// How items are removed. ToTrash (the UI's "Move to Trash"), ToRecycleBin (what Cache
    /// tests) and AssumeSuccess (what the remove album/section operations read) are one value;
    /// ToPurgatory purges.
    /// </summary>
    public enum DeleteMode
    {
        ToTrash,
        ToRecycleBin = ToTrash,
        ToPurgatory,
        FromPurgatory,
        WriteThrough,
        AssumeSuccess = ToTrash,
    }
}
