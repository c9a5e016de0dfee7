namespace Meldatec.UI.DragDrop
{
    /// <summary>
    /// The side of the item under the cursor where a reordering drop goes.
    /// </summary>
    public enum ReorderSide
    {
        Left,
        Top,
        Right,
        Bottom
    }
}
