namespace Meldatec.UI
{
    /// <summary>
    /// Whether items dropped or pasted into a section are copied there or moved from their
    /// source section.
    /// </summary>
    public enum ImageDragAction
    {
        Copy,
        Move
    }
}
