using System;

namespace Meldatec.Backend.Queues
{
    /// <summary>
    /// A background queue whose state the UI follows.
    /// </summary>
    public interface IQueue
    {
        QueueState State { get; }
        event EventHandler<QueueEventArgs> StateChanged;
    }

    public enum PreimportStatus
    {
        Success,
        FailedFiles,
        ExceedsItemLimit,
        ExceedsAccountCapacity,
    }

    /// <summary>
    /// A file starts as Ok and passes each check while it is still Success: the two are one value.
    /// </summary>
    public enum PreimportFileStatus
    {
        Ok,
        Success = Ok,
        FileError,
        UnknownExtension,
        ExceedsSize,
        ExceedsDuration,
    }
}
