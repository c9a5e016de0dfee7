namespace MeldatecUtilities
{
    public static class ArrayUtils
    {
        /// <summary>The first element, or null for a null or empty array.</summary>
        public static T? FirstValue<T>(T[] values) where T : struct
        {
            if (values == null || values.Length == 0)
                return null;
            return values[0];
        }

        public static T? FirstValue<T>(T?[] values) where T : struct
        {
            if (values == null || values.Length == 0)
                return null;
            return values[0];
        }

        /// <summary>The values index by index, a null one giving the default (callers check for nulls first).</summary>
        public static T[] MakeNonNullable<T>(T?[] values) where T : struct
        {
            T[] result = new T[values.Length];
            for (int i = 0; i < values.Length; i++)
                result[i] = values[i].GetValueOrDefault();
            return result;
        }
    }
}
