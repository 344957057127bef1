using System.Reflection;

namespace QuaraNo.Common.Convert
{
    /// <summary>
    /// Turns a value into a member of an enum type.
    /// </summary>
    public static class EnumConverter
    {
        /// <summary>
        /// A number gives the member of that value. A text gives the member of that name, ignoring
        /// case, else the member whose [EnumAlternativeNames] hold it, else the [EnumDefaultValue]
        /// member.
        /// </summary>
        /// <exception cref="InvalidCastException">The text names no member and the enum has no default member.</exception>
        public static object ToEnum(Type enumType, object value)
        {
            if (!(value is string text))
            {
                return Enum.ToObject(enumType, System.Convert.ChangeType(value, Enum.GetUnderlyingType(enumType), CultureInfo.InvariantCulture));
            }

            text = text.Trim();
            if (Enum.TryParse(enumType, text, true, out var parsed))
            {
                return parsed;
            }

            FieldInfo fallback = null;
            foreach (var member in enumType.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var names = member.GetCustomAttribute<EnumAlternativeNamesAttribute>()?.Names;
                if (names != null && names.Any(n => string.Equals(n, text, StringComparison.OrdinalIgnoreCase)))
                {
                    return member.GetValue(null);
                }

                if (member.IsDefined(typeof(EnumDefaultValueAttribute)))
                {
                    fallback = member;
                }
            }

            return fallback?.GetValue(null) ?? throw new InvalidCastException($"'{text}' is not a member of {enumType.Name}");
        }
    }
}
