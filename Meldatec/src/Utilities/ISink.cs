namespace Meldatec.Utilities
{
    /// <summary>
    /// An object that hooked static events and must unhook them before it is dropped.
    /// </summary>
    public interface ISink
    {
        void Unhook();
    }
}
