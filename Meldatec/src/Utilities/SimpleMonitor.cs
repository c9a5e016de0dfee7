using System;

namespace Meldatec.Utilities
{

  // Simple, non-blocking monitor that only counts how often it has been
  // entered. There is no waiting and no process synchronization!
  [Serializable()]
  public class SimpleMonitor : IMonitor
  {
    #region Constructor

    public SimpleMonitor()
    {
    }

    #endregion

    #region Public Methods

    public void Enter()
    {
      // The count is a plain field increment and is not atomic; every Enter must be matched by
      // exactly one Dispose.
      ++_busyCount;
    }

    public void Dispose()
    {
      --_busyCount;
    }

    #endregion

    #region Properties

    public bool IsBusy { get { return _busyCount > 0; } }

    #endregion

    #region Private Data

    int _busyCount = 0;

    #endregion
  }
}
