/*
 * Reads values from a SqlDataReader row and relabels DateTime values that are not marked Local as
 * Local before handing them on. ToDictionary and the string-keyed As read through GetFixedValue,
 * which applies FixValue, while the int-keyed As converts the raw column value.
 */
namespace QuaraNo.Orm.SqlServer
{
    public static class SqlDataReaderExtension
    {
        public static Dictionary<iMetaDataField, object?> ToDictionary(
            this SqlDataReader reader,
            Dictionary<string, iMetaDataField>? fieldMapping
        )
        {
            var results = new Dictionary<iMetaDataField, object?>();
            foreach (var kvp in fieldMapping!)
            {
                // Several column names can map to the same field; only the first mapping met fills
                // it, and later ones are skipped.
                if (!results.ContainsKey(kvp.Value))
                    results.Add(kvp.Value, GetFixedValue(reader, kvp.Key));
            }
            return results;
        }

        public static T? As<T>(this SqlDataReader reader, int index)
        {
            return ConvertValue.To<T>(reader[index]);
        }

        public static T? As<T>(this SqlDataReader reader, string index)
        {
            return ConvertValue.To<T>(GetFixedValue(reader, index));
        }

        public static object? GetFixedValue(this SqlDataReader reader, string key)
        {
            return FixValue(reader[key]);
        }

        public static object? GetFixedValue(this SqlDataReader reader, int index)
        {
            return FixValue(reader[index]);
        }

        public static object? FixValue(object? value)
        {
            if (
                value != null
                && value != DBNull.Value
                && Type.GetTypeCode(value.GetType()) == TypeCode.DateTime
            )
            {
                var dt = (DateTime)value;
                // SpecifyKind only relabels the kind and keeps the clock time, so 10:00 Utc
                // becomes 10:00 Local; null and DBNull pass through unchanged.
                switch (dt.Kind)
                {
                    case DateTimeKind.Unspecified:
                    case DateTimeKind.Utc:
                        value = DateTime.SpecifyKind(dt, DateTimeKind.Local);
                        break;
                }
            }
            return value;
        }
    }
}
