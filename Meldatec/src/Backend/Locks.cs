using System;
using System.Threading;

namespace Meldatec.Backend
{
    /// <summary>
    /// Defines an exclusion lock for accessing data.
    /// </summary>
    public abstract class DatabaseLock : IDisposable
    {
        bool _isDisposed = false;
        
        public DatabaseLock() { }

		protected abstract void DisposeCore();

        /// <summary>
        /// Safe to call more than once; DisposeCore runs only on the first call.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;
            DisposeCore();
        }
    }

    /// <summary>
    /// Provides exclusive rights to access a particular table, so that
    /// you only have to think about locking at the entry or group level.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class TableLock<T> : DatabaseLock
    {
        readonly string _tableName;

        public TableLock()
        {
            string tableName = TableAttribute.GetName(typeof(T));
            _tableName = string.Intern(tableName);
            Monitor.Enter(_tableName);
        }

        protected override void DisposeCore()
        {
            Monitor.Exit(_tableName);
        }
    }
}
