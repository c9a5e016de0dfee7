/*
 * Base for database-loaded model objects: it records how deep each object's relations have been
 * read, lets edits be grouped so change notices wait until the edit ends, and raises
 * PropertyChanged on the WPF dispatcher thread. Subclasses load themselves through LoadFrom and
 * ReadRelations, which the FillChildren overloads call under lock(this), with FillLock stopping
 * re-entry on the same thread. RaisePropertyChanged records each change into the innermost open
 * EditContext, and EndEdit later raises the collected changes as notices. BeginEdit and EndEdit
 * must be paired on one thread. Static helpers map property names to service field names through
 * ServiceMappingAttribute with a per-type cache, and load child rows for many masters with one
 * query.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

using Meldatec.Backend;

using MeldatecUtilities;
using System.ComponentModel;

namespace Meldatec.ObjectModel
{
    [Serializable]
    public abstract class BaseObject : INotifyPropertyChanged
    {
        /// <summary>
        /// Deepest maxDepth whose relations have been read; FillChildren skips requests at or below
        /// it, and OptimizedInnerRead sets it to 1 on each master it fills.
        /// </summary>
        [NonSerialized]
        public int ChildFillDepth;
        /// <summary>
        /// Holds 0 or 1; it is 1 while a fill runs, so a nested FillChildren on the same thread
        /// returns at once, because the reentrant lock(this) lets that call through.
        /// </summary>
        [NonSerialized]
        public int FillLock;
        /// <summary>
        /// Not serialized, so a deserialized object has null here and every FillChildren call
        /// returns without loading until a cache is assigned.
        /// </summary>
        [NonSerialized]
        public DataCache DataCache;

        /// <summary>
        /// Held from BeginEdit to EndEdit. Field initializers do not run when BinaryFormatter
        /// deserializes, so BeginEdit recreates it when it is null.
        /// </summary>
        [NonSerialized]
        private object _threadLock = new object();
        /// <summary>
        /// Nested edit contexts with the innermost on top; the stack is created on the first
        /// BeginEdit.
        /// </summary>
        [NonSerialized]
        private Stack<EditContext> _editContext;
        [NonSerialized]
        private PropertyChangedEventHandler _propertyChanged;

        protected BaseObject() { }

        /// <summary>
        /// Returns the object itself; every change notice is followed by one for Identity, so a
        /// binding to Identity refreshes on any change.
        /// </summary>
        public BaseObject Identity { get { return this; } }

        /// <summary>
        /// Returns 0 and ignores assignment unless overridden; OptimizedInnerRead indexes masters
        /// by this value.
        /// </summary>
        public virtual long PrimaryKey
        {
            get { return 0; }
            set { }
        }

        public virtual int InternalVersion
        {
            get { return 0; }
            set { }
        }

        public abstract void RemoveFromMemoryCache();

        protected virtual void OnLoad() { }

        protected virtual void OnReadRelations(DataConnection dc) { }

        public abstract bool LoadFrom(IDataReader reader);
        public abstract bool ReadRelations(DataConnection dc, int maxDepth);

        /// <summary>
        /// Opens a thread-context connection, disposed after the fill, and loads T objects through
        /// DataCache for the given key, or with a null key when none is given.
        /// </summary>
        protected void FillChildren<T>(long? key, int maxDepth) where T : BaseObject
        {
            if (DataCache == null)
                return;

            using (DataConnection dc = DataConnection.FromThreadContext(DataCache))
                FillChildren<T>(dc, key, maxDepth);
        }

        protected void FillChildren<T>(DataConnection dc, long? key, int maxDepth) where T : BaseObject
        {
            if (DataCache == null)
                return;

            lock (this)
            {
                // Other threads wait on lock(this), so seeing 1 here means a fill is already
                // running further up this thread's stack; returning stops the recursion.
                if (Interlocked.CompareExchange(ref FillLock, 1, 0) == 1)
                    return;

                if (!key.HasValue)
                    DataCache.GetObject<T>(dc, null, maxDepth);
                else
                    DataCache.GetObject<T>(dc, key.Value, maxDepth);

                // Returns FillLock to 0 so later fills can run.
                Interlocked.Decrement(ref FillLock);
            }
        }

        // The non-generic forms fill this object's own relations; key is its own key.
        protected void FillChildren(long? key)
        {
            FillChildren(key, 1);
        }

        protected void FillChildren(DataConnection dc, long? key)
        {
            FillChildren(dc, key, 1);
        }

        protected void FillChildren(long? key, int maxDepth)
        {
            if (DataCache == null)
                return;

            using (DataConnection dc = DataConnection.FromThreadContext(DataCache))
                FillChildren(dc, key, maxDepth);
        }

        /// <summary>
        /// Reads the relations of this object (the one the key names) to maxDepth, unless it is
        /// filled that deep already. The fill lock stops the OnReadRelations that ReadRelations
        /// calls from filling again.
        /// </summary>
        private void FillChildren(DataConnection dc, long? key, int maxDepth)
        {
            // Checked before locking. For example, with ChildFillDepth 2, a request for depth 1 or
            // 2 returns at once, while a request for depth 3 reads again.
            if (DataCache == null || ChildFillDepth >= maxDepth)
                return;

            lock (this)
            {
                if (Interlocked.CompareExchange(ref FillLock, 1, 0) == 1)
                    return;

                ReadRelations(dc, maxDepth);
                // Max keeps a depth set during ReadRelations from being lowered.
                ChildFillDepth = Math.Max(ChildFillDepth, maxDepth);

                Interlocked.Decrement(ref FillLock);
            }
        }

        internal bool IsEditing
        {
            get
            {
                bool result;

                // Read under lock(this), the same lock that BeginEdit, EndEdit and AddChange take
                // to change the stack.
                lock (this)
                    result = _editContext != null && _editContext.Count > 0;

                return result;
            }
        }

        /// <summary>
        /// Enters the monitor and leaves it held, so the matching EndEdit must run on the same
        /// thread; Monitor.Exit throws SynchronizationLockException for a thread that does not own
        /// the monitor. Other threads block here until that EndEdit, while the owning thread may
        /// nest edits because Monitor is reentrant.
        /// </summary>
        internal void BeginEdit(EditContext context)
        {
            // Installs a lock object only when the field is null, as after deserialization;
            // CompareExchange keeps two threads from each installing a different one.
            Interlocked.CompareExchange(ref _threadLock, new object(), null);
            Monitor.Enter(_threadLock);

            lock (this)
            {
                if (_editContext == null)
                    _editContext = new Stack<EditContext>();

                _editContext.Push(context);
            }
        }

        internal void EndEdit(EditContext context, List<ObjectChange> changes)
        {
            lock (this)
            {
                // Pops only when context is the innermost one; a mismatched context leaves the
                // stack unchanged but still releases the monitor below.
                if (_editContext != null && _editContext.Count > 0 && _editContext.Peek() == context)
                    _editContext.Pop();
            }

            Monitor.Exit(_threadLock);

            // Notices held back during the edit are raised now, one per change, after the monitor
            // is released; a null list raises nothing.
            if (changes != null)
            {
                foreach (ObjectChange change in changes)
                    RaisePropertyChangedLight(change.Property);
            }
        }

        private void AddChange(string propertyName, object value, bool isSerializedObject)
        {
            EditContext context;

            lock (this)
            {
                // Outside an edit nothing is recorded, and RaisePropertyChanged notifies directly
                // instead.
                if (_editContext == null || _editContext.Count == 0)
                    return;

                // Only the innermost context receives the change.
                context = _editContext.Peek();
                context.AddChange(propertyName, value, isSerializedObject);
            }
        }

        public void Invalidate()
        {
            // Raises a single Identity notice, since InternalRaisePropertyChanged does not repeat
            // Identity.
            RaisePropertyChangedLight("Identity");
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add { _propertyChanged += value; }
            remove { _propertyChanged -= value; }
        }

        protected void RaisePropertyChanged(string propertyName, object oldValue, object newValue)
        {
            RaisePropertyChanged(propertyName, oldValue, newValue, false);
        }

        /// <summary>
        /// Records the new value in the open edit, if there is one; the notice is raised now only
        /// when no edit is open, and otherwise EndEdit raises it.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName, object oldValue, object newValue,
            bool isSerializedObject)
        {
            AddChange(propertyName, newValue, isSerializedObject);

            if (!IsEditing)
                RaisePropertyChangedLight(propertyName);
        }

        /// <summary>
        /// Skips edit recording, and returns early when nobody listens so no WPF lookup happens.
        /// </summary>
        protected void RaisePropertyChangedLight(string propertyName)
        {
            if (_propertyChanged == null)
                return;

            RaisePropertyChangedOnDispatcher(propertyName);
        }

        // Only reached when someone listens, so the WPF Application is not needed where no one
        // does (the runtime resolves it when it compiles this method).
        private void RaisePropertyChangedOnDispatcher(string propertyName)
        {
            Application app = Application.Current;
            if (app == null)
                return;

            Dispatcher dispatcher = app.Dispatcher;
            if (dispatcher == null)
                return;

            // On the UI thread the handlers run directly; otherwise Invoke blocks this thread
            // until the handlers finish on the dispatcher at Input priority.
            if (dispatcher.Thread == Thread.CurrentThread)
                InternalRaisePropertyChanged(propertyName);
            else
            {
                // Any exception from the handlers or the dispatcher is discarded, so the notifying
                // thread continues.
                try
                {
                    dispatcher.Invoke(DispatcherPriority.Input, new InternalRaisePropertyChangedDelegate(InternalRaisePropertyChanged), propertyName);
                }
                catch (ThreadAbortException) { }
                catch (ThreadInterruptedException) { }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// For example, "Name" raises Name and then Identity, "Identity" raises Identity once, and
        /// null raises only Identity.
        /// </summary>
        private void InternalRaisePropertyChanged(string propertyName)
        {
            // Checked again because listeners may have been removed before the dispatcher ran
            // this.
            if (_propertyChanged == null)
                return;

            if (propertyName != null)
                _propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            if (propertyName != "Identity")
                _propertyChanged(this, new PropertyChangedEventArgs("Identity"));
        }

        // Service mapping functions
        static object _serviceMappingSyncRoot = new object();
        /// <summary>
        /// Keyed by subclass type; this map goes from service field name to local property name,
        /// and the one below goes the reverse way. Both are filled on the first lookup and never
        /// cleared.
        /// </summary>
        static Dictionary<Type, Dictionary<string, string>> _serviceMappingToLocal =
            new Dictionary<Type, Dictionary<string, string>>();
        static Dictionary<Type, Dictionary<string, string>> _serviceMappingToService =
            new Dictionary<Type, Dictionary<string, string>>();

        /// <summary>
        /// Scans T's public instance properties that carry ServiceMappingAttribute. The maps are
        /// built outside the lock, so two threads may both build them, and the later store wins
        /// with equal contents. If two properties share a ForeignName, toLocal keeps whichever one
        /// GetProperties lists last, and that order is not specified.
        /// </summary>
        private static void GenerateServiceMappingLookups<T>() where T : BaseObject
        {
            Dictionary<string, string> toLocal = new Dictionary<string, string>();
            Dictionary<string, string> toService = new Dictionary<string, string>();

            foreach (PropertyInfo pi in typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                ServiceMappingAttribute attr =
                    (ServiceMappingAttribute)Attribute.GetCustomAttribute(pi, typeof(ServiceMappingAttribute));
                if (attr != null)
                {
                    toLocal[attr.ForeignName] = pi.Name;
                    toService[pi.Name] = attr.ForeignName;
                }
            }

            lock (_serviceMappingSyncRoot)
            {
                _serviceMappingToLocal[typeof(T)] = toLocal;
                _serviceMappingToService[typeof(T)] = toService;
            }
        }

        /// <summary>
        /// Looks up the map, builds it on a miss, then looks up again; the returned dictionary is
        /// the shared cached instance, so callers must not modify it.
        /// </summary>
        private static Dictionary<string, string> GetServiceMappingToLocal<T>() where T : BaseObject
        {
            lock (_serviceMappingSyncRoot)
            {
                Dictionary<string, string> mapping;
                if (_serviceMappingToLocal.TryGetValue(typeof(T), out mapping))
                    return mapping;
            }

            GenerateServiceMappingLookups<T>();

            lock (_serviceMappingSyncRoot)
            {
                Dictionary<string, string> mapping;
                if (_serviceMappingToLocal.TryGetValue(typeof(T), out mapping))
                    return mapping;
            }

            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Follows the same pattern as GetServiceMappingToLocal, reading the property-to-field map.
        /// </summary>
        private static Dictionary<string, string> GetServiceMappingToService<T>() where T : BaseObject
        {
            lock (_serviceMappingSyncRoot)
            {
                Dictionary<string, string> mapping;
                if (_serviceMappingToService.TryGetValue(typeof(T), out mapping))
                    return mapping;
            }

            GenerateServiceMappingLookups<T>();

            lock (_serviceMappingSyncRoot)
            {
                Dictionary<string, string> mapping;
                if (_serviceMappingToService.TryGetValue(typeof(T), out mapping))
                    return mapping;
            }

            return new Dictionary<string, string>();
        }

        /// <summary>
        /// For example, with Name→"name" and Id→"id", the input [Name, Id, Name, Other] gives
        /// ["name", "id"]: unmapped names are dropped, duplicates are kept once, and first-seen
        /// order is preserved.
        /// </summary>
        public static string[] MapPropertiesToService<T>(string[] properties) where T : BaseObject
        {
            Dictionary<string, string> mapping = GetServiceMappingToService<T>();

            List<string> changedProperties = new List<string>(properties.Length);
            int count = properties.Length;
            string fields;
            foreach (string newProperty in properties)
            {
                if (!mapping.TryGetValue(newProperty, out fields))
                    continue;

                if (!changedProperties.Contains(fields))
                    changedProperties.Add(fields);
                else
                    count--;
            }

            return changedProperties.ToArray();
        }

        /// <summary>
        /// Reverse of MapPropertiesToService: unmapped fields are dropped and each property appears
        /// once, in first-seen order.
        /// </summary>
        public static string[] MapFieldsToLocal<T>(string[] fields) where T : BaseObject
        {
            Dictionary<string, string> mapping = GetServiceMappingToLocal<T>();

            List<string> changedProperties = new List<string>(fields.Length);
            string property;
            foreach (string field in fields)
            {
                if (!mapping.TryGetValue(field, out property))
                    continue;

                if (!changedProperties.Contains(property))
                    changedProperties.Add(property);
            }

            return changedProperties.ToArray();
        }

        /// <summary>
        /// Takes each change's Property in order and maps the list to service field names.
        /// </summary>
        public static string[] GetChangeFields<T>(ObjectChange[] changes) where T : BaseObject
        {
            string[] properties = new string[changes.Length];
            for (int i = 0; i < changes.Length; i++)
                properties[i] = changes[i].Property;
            return MapPropertiesToService<T>(properties);
        }

        public static string[] GetChangeFields<T>(List<ObjectChange> changes) where T : BaseObject
        {
            string[] properties = new string[changes.Count];
            for (int i = 0; i < changes.Count; i++)
                properties[i] = changes[i].Property;
            return MapPropertiesToService<T>(properties);
        }

        public virtual void RequestValidate() { }

        // Utility functions for subclasses
        public static T[] ReadList<T>(IDbCommand command, int ordinal)
        {
            List<T> result = new List<T>();

            using (IDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                    result.Add((T)reader.GetValue(ordinal));
            }

            return result.ToArray();
        }

        public static long[] ReadListInt64(IDbCommand command, int ordinal)
        {
            List<long> result = new List<long>();

            using (IDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                    result.Add(reader.GetInt64(ordinal));
            }

            return result.ToArray();
        }

        public static bool OrderRelation<T>(IList<T> children, string orderString, string primaryKeyProperty) where T : BaseObject
        {
            // Nothing to sort: an empty list or a null order string counts as success.
            if (children.Count == 0 || orderString == null)
                return true;

            bool result = StringOrdinal.Sort(orderString, children, MemberType.Property,
                primaryKeyProperty, BindingFlags.Public | BindingFlags.Instance);
            return result;
        }

        public delegate T CreateChildItemDelegate<T>(DataCache dataCache) where T : BaseObject;
        public delegate void ClearChildrenDelegate<T>(T child) where T : BaseObject;
        public delegate void AddChildItemDelegate<T, V>(T child, V subItem) where T : BaseObject;
        public delegate long GetForeignKeyDelegate<T>(T value) where T : BaseObject;
        private delegate void InternalRaisePropertyChangedDelegate(string propertyName);

        /// <summary>
        /// Loads the child rows of many masters with one command. Rows must arrive grouped by
        /// foreign key: on each key change the previous master gets OnReadRelations and the next
        /// master is cleared, so a master whose rows appear in two runs keeps only the last run.
        /// Every foreign key must be the PrimaryKey of some master in children, and master keys
        /// must be distinct, or the dictionary throws.
        /// </summary>
        public static void OptimizedInnerRead<T, V>(DataCache dataCache, DataConnection dc, IDbCommand command, List<T> children,
            CreateChildItemDelegate<V> createChildItem, ClearChildrenDelegate<T> clearChildren,
            AddChildItemDelegate<T, V> addChildItem, GetForeignKeyDelegate<V> getForeignKey)
            where T : BaseObject where V : BaseObject
        {
            Dictionary<long, T> s_hash = new Dictionary<long, T>(children.Count);
            foreach (T child in children)
            {
                // Marks each master as filled to depth 1, including masters that get no rows;
                // those masters are neither cleared nor passed to OnReadRelations.
                child.ChildFillDepth = 1;
                s_hash.Add(child.PrimaryKey, child);
            }

            using (IDataReader reader = command.ExecuteReader())
            {
                long current_key = -1;
                T current_master = null;
                while (reader.Read())
                {
                    V item = createChildItem(dataCache);
                    bool loaded = item.LoadFrom(reader);
                    // Rows that LoadFrom rejects are skipped.
                    if (loaded)
                    {
                        item.DataCache = dataCache;

                        // Get object instance from in-memory cache
                        item = dataCache.InsertIntoMemoryCache(item.PrimaryKey, item);

                        // Jump through boilerplate to get foreign key and item key
                        long master_key = getForeignKey(item);
                        // For example, foreign keys 5, 5, 7 clear master 5 and add two items to
                        // it, then call OnReadRelations on 5, clear 7 and add one item; the call
                        // after the loop finishes 7.
                        if (current_key != master_key)
                        {
                            if (current_master != null)
                                current_master.OnReadRelations(dc);
                            current_key = master_key;

                            current_master = s_hash[master_key];
                            clearChildren(current_master);
                        }

                        addChildItem(current_master, item);
                    }
                }

                // The last group has no following key change, so it is finished here.
                if (current_master != null)
                    current_master.OnReadRelations(dc);
            }
        }

        /// <summary>
        /// True when both arrays hold equal elements in the same order. With nullEqualsEmpty a
        /// null array equals an empty one.
        /// </summary>
        public static bool CompareArrays<T>(T[] a, T[] b, bool nullEqualsEmpty)
        {
            // Also true when both are null, whatever nullEqualsEmpty is.
            if (a == b)
                return true;

            // Exactly one is null here: for example, null against an empty array is true only with
            // nullEqualsEmpty.
            if (a == null || b == null)
                return nullEqualsEmpty && (a ?? b).Length == 0;

            if (a.Length != b.Length)
                return false;

            // The default comparer uses IEquatable<T> when T implements it, and it compares null
            // elements without throwing.
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < a.Length; i++)
            {
                if (!comparer.Equals(a[i], b[i]))
                    return false;
            }

            return true;
        }

        public static object ReadSerializedObject(byte[] buffer)
        {
            // A null or empty buffer yields null instead of a deserialization error.
            if (buffer == null || buffer.Length == 0)
                return null;

            BinaryFormatter formatter = DataUtilities.CreateFormatter();

            using (MemoryStream memoryStream = new MemoryStream(buffer, false))
                return formatter.Deserialize(memoryStream);
        }
    }
}
