/*
 * Delegate type for events that pass a SubItemEventArgs.
 */
namespace Meldatec.UI.Interop
{
    public delegate void SubItemEventHandler(object sender, SubItemEventArgs e);
}
