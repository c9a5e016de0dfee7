namespace Meldatec.Utilities
{
  /// <summary>
  /// The connection state Connectivity reports. WorkingOffline is the state the user chose;
  /// Offline names the same state.
  /// </summary>
  public enum ConnectionState
  {
    Unknown = 0,
    Connected = 1,
    AttemptingToConnect = 2,
    WorkingOffline = 3,
    Offline = WorkingOffline,
  }
}
