namespace Meldatec.UI
{
    /// <summary>
    /// A top-level window of App's start-up loop. App reads ModelAction and Cache after the window
    /// has closed; UpdateRequired closes it when a required update has been detected.
    /// </summary>
    public interface IModelWindow
    {
        ModelAction ModelAction { get; }
        Meldatec.Cache Cache { get; }
        void UpdateRequired();
    }
}
