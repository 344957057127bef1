
namespace QuaraNo.Common
{
    /// <summary>
    /// Small helpers on collections, types, texts and dates.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// True for null and for a sequence with no items.
        /// </summary>
        public static bool IsEmpty(this IEnumerable items)
        {
            return items == null || !items.GetEnumerator().MoveNext();
        }

        public static void AddNotNull<T>(this List<T> list, T item)
        {
            if (item != null)
            {
                list.Add(item);
            }
        }

        public static void AddNotNull<T>(this List<T> list, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                list.AddNotNull(item);
            }
        }

        /// <summary>
        /// The type a value of this type is stored as: the underlying type of a Nullable.
        /// </summary>
        public static Type NormalizeFieldType(this Type type)
        {
            return Nullable.GetUnderlyingType(type) ?? type;
        }

        public static bool HasInterface(this Type type, Type interfaceType)
        {
            return interfaceType.IsAssignableFrom(type);
        }

        /// <summary>
        /// Splits a text on the separator, trims the pieces and leaves out the empty ones.
        /// </summary>
        public static string[] BreakIntoSegments(this string text, char separator)
        {
            return text.Split(separator, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        }

        public static string Combine(this IEnumerable<string> items, string separator)
        {
            return string.Join(separator, items);
        }

        public static DateTime RoundToSecond(this DateTime value)
        {
            return new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, value.Kind);
        }

        /// <summary>
        /// Seconds since 1970-01-01.
        /// </summary>
        public static long ToTimestamp(this DateTime value)
        {
            return (long)(value - DateTime.UnixEpoch).TotalSeconds;
        }
    }
}
