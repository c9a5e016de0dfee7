using System;

namespace Meldatec.UI
{
    /// <summary>
    /// The standard buttons of a TaskDialog. A TaskDialogButtonData made from one of these keeps
    /// the enum's integer as its Value.
    /// </summary>
    [Flags]
    public enum TaskDialogButtons
    {
        None = 0,
        OK = 1,
        Cancel = 2
    }
}
