/*
 * Counts entries like SimpleMonitor but admits one holder at a time through a one-slot semaphore.
 * Enter blocks or times out, and Dispose frees the slot for the next caller.
 */
using System;
using System.Threading;

namespace Meldatec.Utilities
{

  [Serializable()]
  public class WaitingMonitor : IMonitor
  {

    #region Constructor

    public WaitingMonitor()
    {
      _semaphore = new Semaphore(1, 1);
    }

    #endregion

    #region Public Methods

    public void Enter()
    {
      _semaphore.WaitOne();
      ++_busyCount;
    }

    public bool Enter(int timeoutMs)
    {
      // On timeout the count is left unchanged and false is returned.
      if (_semaphore.WaitOne(timeoutMs, true))
      {
        ++_busyCount;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Returns false at once when idle. Otherwise it takes and returns the slot repeatedly until
    /// the count reaches zero.
    /// </summary>
    public bool WaitUntilReady()
    {
      if (_busyCount == 0)
        return false;
      while (_busyCount > 0)
      {
        _semaphore.WaitOne();
        _semaphore.Release();
      }
      return true;
    }

    public void Dispose()
    {
      --_busyCount;
      _semaphore.Release();
    }

    #endregion

    #region Properties

    public bool IsBusy { get { return _busyCount > 0; } }

    #endregion

    #region Private Data

    /// <summary>
    /// Deserialization skips the constructor, so this field is null afterwards.
    /// </summary>
    [NonSerialized]
    Semaphore _semaphore;

    int _busyCount = 0;

    #endregion
  }
}
