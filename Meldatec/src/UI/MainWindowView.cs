namespace Meldatec.UI
{
    /// <summary>
    /// The pages MainWindow.TransitionTo shows. PresentationOptionsPage is the selected album's
    /// options page opened on its style, as the album's edit command opens it.
    /// </summary>
    public enum MainWindowView
    {
        AlbumsPage,
        AlbumEditPage,
        EditorPage,
        CaptionerPage,
        NuxPage,
        PresentationOptionsPage
    }
}
