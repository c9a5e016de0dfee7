using System;
using System.Collections.Generic;

namespace MeldatecUtilities
{
    /// <summary>A thread-safe map from a type to a value; a type not present reads as null.</summary>
    public class TypeLookup<T> where T : class
    {
        private readonly Dictionary<Type, T> _values = new Dictionary<Type, T>();

        public T this[Type type]
        {
            get
            {
                T value;
                lock (_values)
                    return _values.TryGetValue(type, out value) ? value : null;
            }
            set
            {
                lock (_values)
                    _values[type] = value;
            }
        }

        public void Add(Type type, T value)
        {
            lock (_values)
                _values.Add(type, value);
        }

        /// <summary>Stores value unless the type already has one; returns the value stored for the type.</summary>
        public T AddIfNeeded(Type type, T value)
        {
            lock (_values)
            {
                T existing;
                if (_values.TryGetValue(type, out existing) && existing != null)
                    return existing;
                _values[type] = value;
                return value;
            }
        }

        public void Clear()
        {
            lock (_values)
                _values.Clear();
        }
    }
}
