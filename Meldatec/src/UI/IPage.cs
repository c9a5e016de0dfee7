namespace Meldatec.UI
{
    /// <summary>
    /// A page that MainWindow hosts. A page that is a modal dialog keeps the window open until it
    /// is left through its own commands.
    /// </summary>
    public interface IPage
    {
        bool IsModalDialog { get; }
        void OnTransitionTo();
        void OnTransitionFrom();
    }
}
