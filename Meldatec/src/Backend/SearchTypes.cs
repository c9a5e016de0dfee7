/*
 * Enums and delegates for searching: the status, what is sought, each hit's kind, and handlers
 * that take a batch of hits or a status change.
 */
namespace Meldatec.Backend
{
    public enum SearchStatus
    {
        LocalAndRemote,
        RemoteOnly,
        Completed,
        Cancelled,
        Failed,
    }

    public enum SearchMode
    {
        All,
        Albums,
        Images,
    }

    public enum SearchResultType
    {
        Album,
        Section,
        Image,
    }

    public delegate void SearchHitEventHandler(object sender, SearchResult[] results);
    public delegate void SearchStatusEventHandler(object sender, SearchStatus status);
}
