namespace Meldatec.UI
{
    /// <summary>
    /// The system icon shown beside a TaskDialog's main instruction.
    /// </summary>
    public enum TaskDialogIcon
    {
        None,
        Information,
        Question,
        Warning,
        Error
    }
}
