namespace Meldatec.UI.DragDrop
{
    /// <summary>
    /// How a drop at the cursor would land: None refuses it, Into drops into the item, Attached
    /// onto it, Adjacency between two items; Unsupported shows no reorder feedback.
    /// </summary>
    public enum DropReorderMode
    {
        None,
        Into,
        Adjacency,
        Attached,
        Unsupported
    }
}
