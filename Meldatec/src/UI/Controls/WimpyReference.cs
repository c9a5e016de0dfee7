using System;

namespace Meldatec.UI.Controls
{
  /// <summary>
  /// A typed weak reference: it does not keep its target alive, and converting a collected
  /// reference gives null.
  /// </summary>
  public class WimpyReference<T> where T : class
  {
    private readonly WeakReference _reference;

    public WimpyReference( T target )
    {
      _reference = new WeakReference( target );
    }

    public bool IsAlive
    {
      get { return _reference.IsAlive; }
    }

    public static explicit operator T( WimpyReference<T> reference )
    {
      return reference._reference.Target as T;
    }
  }
}
