namespace Meldatec.Backend
{
    public enum DataTransferCode
    {
        Success,
        AccountError,
        Disconnected,
        Exception,
        NetworkError,
        ParameterError,
        ServiceError,
        UploadError,
    }

    /// <summary>
    /// Asked after each chunk; false stops the download.
    /// </summary>
    public delegate bool DownloadShouldContinueCallback(object tag);
    public delegate void DownloadCompletedCallback(object tag, DataTransferCode code);
    public delegate void DownloadProgressedCallback(object tag, long position, long length);
    /// <summary>
    /// Returns whether the downloaded image is installed into the cache.
    /// </summary>
    public delegate bool DownloadImageCompletedCallback(object tag, long imageId, string filePath);
}
