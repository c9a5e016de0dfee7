namespace Meldatec.UI
{
    /// <summary>
    /// What App does once a model window (LoginDialog, UpdateDownloadDialog, MainWindow) has
    /// closed.
    /// </summary>
    public enum ModelAction
    {
        Exit,
        ShowMainWindow,
        DownloadUpdate,
        ExitForUpdate,
        ShowLogin
    }
}
