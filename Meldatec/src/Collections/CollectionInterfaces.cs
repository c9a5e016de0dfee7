using System;

namespace Meldatec.Collections
{
    /// <summary>
    /// Marks a collection that guards its own access.
    /// </summary>
    public interface ISynchronizedCollection<T>
    {
    }

    /// <summary>
    /// Marks a list whose items can be reordered in place.
    /// </summary>
    public interface IOrderableList<T>
    {
    }

    public interface ICloneable<T>
    {
        T Clone();
    }

    public enum LockMode
    {
        Write,
    }
}
