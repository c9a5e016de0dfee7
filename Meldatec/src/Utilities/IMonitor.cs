using System;

namespace Meldatec.Utilities
{
  /// <summary>
  /// A monitor is entered with Enter and left by disposing it, so a using block holds it.
  /// </summary>
  public interface IMonitor : IDisposable
  {
    void Enter();

    bool IsBusy { get; }
  }
}
