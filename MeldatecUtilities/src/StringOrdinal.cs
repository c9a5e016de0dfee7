using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace MeldatecUtilities
{
    /// <summary>How the key member of the ordered objects is read.</summary>
    public enum MemberType
    {
        /// <summary>A property, found with the given binding flags.</summary>
        Property,
        /// <summary>A member that does not change while the order is taken: a public property, or else a field.</summary>
        Immutable
    }

    /// <summary>
    /// An ordered list of ids kept in a string, e.g. "12,7,30" (the form the service uses for
    /// section and image orders). The static members work on such strings; an instance builds one.
    /// </summary>
    public class StringOrdinal
    {
        private const BindingFlags DefaultFlags = BindingFlags.Public | BindingFlags.Instance;

        private readonly List<long> _ids;

        public StringOrdinal()
        {
            _ids = new List<long>();
        }

        public StringOrdinal(string order)
        {
            _ids = new List<long>(ToArray(order));
        }

        public StringOrdinal(long[] ids)
        {
            _ids = new List<long>(ids);
        }

        public void Append(long id)
        {
            _ids.Add(id);
        }

        public bool Sort<T>(IList<T> items, MemberType memberType, string keyMember, BindingFlags flags)
        {
            return Sort(ToString(), items, memberType, keyMember, flags);
        }

        public override string ToString()
        {
            return FromArray(_ids.ToArray());
        }

        public static string FromArray(long[] ids)
        {
            return StringUtils.Join(ids, ",");
        }

        /// <summary>The ids of an order string; null or "" gives an empty array.</summary>
        public static long[] ToArray(string order)
        {
            if (string.IsNullOrEmpty(order))
                return new long[0];
            string[] parts = order.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            long[] ids = new long[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                ids[i] = long.Parse(parts[i].Trim(), CultureInfo.InvariantCulture);
            return ids;
        }

        public static int GetCount(string order)
        {
            return ToArray(order).Length;
        }

        /// <summary>Inserts the ids as one block at index; an index at or past the end appends them.</summary>
        public static string InsertAt(string order, int index, long[] ids)
        {
            List<long> list = new List<long>(ToArray(order));
            list.InsertRange(Math.Max(0, Math.Min(index, list.Count)), ids);
            return FromArray(list.ToArray());
        }

        public static string AppendTo(string order, long id)
        {
            return AppendTo(order, new long[] { id });
        }

        public static string AppendTo(string order, long[] ids)
        {
            return InsertAt(order, int.MaxValue, ids);
        }

        public static string RemoveFrom(string order, long id)
        {
            return RemoveFrom(order, new long[] { id });
        }

        /// <summary>Removes every occurrence of the ids; the others keep their order.</summary>
        public static string RemoveFrom(string order, long[] ids)
        {
            List<long> list = new List<long>(ToArray(order));
            HashSet<long> remove = new HashSet<long>(ids);
            list.RemoveAll(remove.Contains);
            return FromArray(list.ToArray());
        }

        /// <summary>The key member of each item, in list order.</summary>
        public static long[] ExtractOrder<T>(IEnumerable<T> items, MemberType memberType, string keyMember)
        {
            Func<object, object> read = GetReader(typeof(T), memberType, keyMember, DefaultFlags);
            List<long> ids = new List<long>();
            foreach (T item in items)
                ids.Add(Convert.ToInt64(read(item), CultureInfo.InvariantCulture));
            return ids.ToArray();
        }

        public static bool Sort<T>(string order, IList<T> items, MemberType memberType, string keyMember)
        {
            return Sort(order, items, memberType, keyMember, DefaultFlags);
        }

        /// <summary>
        /// Puts the items in the order of the ids in the order string, matching each item by its key
        /// member. When the order and the items do not hold the same ids once each, the list is left
        /// as it was and false is returned.
        /// </summary>
        public static bool Sort<T>(string order, IList<T> items, MemberType memberType, string keyMember, BindingFlags flags)
        {
            long[] ids = ToArray(order);
            if (ids.Length != items.Count)
                return false;

            Dictionary<long, int> positions = new Dictionary<long, int>(ids.Length);
            for (int i = 0; i < ids.Length; i++)
            {
                if (positions.ContainsKey(ids[i]))
                    return false;
                positions.Add(ids[i], i);
            }

            Func<object, object> read = GetReader(typeof(T), memberType, keyMember, flags);
            T[] sorted = new T[ids.Length];
            bool[] filled = new bool[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                T item = items[i];
                int position;
                if (!positions.TryGetValue(Convert.ToInt64(read(item), CultureInfo.InvariantCulture), out position) || filled[position])
                    return false;
                sorted[position] = item;
                filled[position] = true;
            }

            // Only the slots that change are written, so an ordered list raises no change.
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < sorted.Length; i++)
            {
                if (!comparer.Equals(items[i], sorted[i]))
                    items[i] = sorted[i];
            }
            return true;
        }

        private static Func<object, object> GetReader(Type type, MemberType memberType, string name, BindingFlags flags)
        {
            PropertyInfo property = type.GetProperty(name, flags);
            if (property != null)
                return property.GetValue;
            FieldInfo field = memberType == MemberType.Immutable ? type.GetField(name, flags) : null;
            if (field != null)
                return field.GetValue;
            throw new ArgumentException(string.Format("{0} has no member {1}", type.Name, name), "name");
        }
    }
}
