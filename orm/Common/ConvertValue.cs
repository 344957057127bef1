using QuaraNo.Common.Convert;

namespace QuaraNo.Common
{
    /// <summary>
    /// Converts values read from a database, or given by a caller, to the type a field or caller
    /// asks for.
    /// </summary>
    public static class ConvertValue
    {
        /// <summary>
        /// Converts a value to T; null and DBNull give the default of T.
        /// </summary>
        public static T To<T>(object value)
        {
            var converted = ConvertTo(typeof(T), value);
            return converted == null ? default : (T)converted;
        }

        /// <summary>
        /// Converts a value to the given type; null and DBNull give null. Nullable types convert to
        /// their underlying type, enums by <see cref="EnumConverter"/>.
        /// </summary>
        public static object ConvertTo(Type type, object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return null;
            }

            var target = type.NormalizeFieldType();
            if (target.IsInstanceOfType(value))
            {
                return value;
            }

            if (target.IsEnum)
            {
                return EnumConverter.ToEnum(target, value);
            }

            if (target == typeof(Guid))
            {
                return value is byte[] bytes ? new Guid(bytes) : Guid.Parse(value.ToString());
            }

            if (target == typeof(string))
            {
                return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            if (target == typeof(bool) && value is string text && int.TryParse(text, out var number))
            {
                return number != 0;
            }

            return System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }

    public static class ConvertExtensions
    {
        public static T To<T>(this object value)
        {
            return ConvertValue.To<T>(value);
        }

        public static object ConvertTo(this Type type, object value)
        {
            return ConvertValue.ConvertTo(type, value);
        }

        public static T As<T>(this System.Data.DataRow row, int index)
        {
            return ConvertValue.To<T>(row[index]);
        }
    }
}
