/*
 * Adds a named SqlParameter after adjusting the value: unsigned integers are converted to the
 * signed type of the same width, and DateTime values are rounded to the second and made Local.
 */
namespace QuaraNo.Orm.SqlServer
{
    public static class SqlServerParameterCollectionExtension
    {
        public static void AddParameterWithFixedValue(
            this SqlParameterCollection? parameters,
            string key,
            object? value
        )
        {
            if (value != null && value != DBNull.Value)
            {
                // The switch tests the type code of the value's type after NormalizeFieldType has
                // been applied to it.
                switch (Type.GetTypeCode(value.GetType().NormalizeFieldType()))
                {
                    case TypeCode.UInt16:
                        // SqlClient has no unsigned parameter types, so UInt16, UInt32 and UInt64
                        // are passed as short, int and long.
                        value = ConvertValue.To<short>(value);
                        break;
                    case TypeCode.UInt32:
                        value = ConvertValue.To<int>(value);
                        break;
                    case TypeCode.UInt64:
                        value = ConvertValue.To<long>(value);
                        break;
                    case TypeCode.DateTime:
                        var val = ((DateTime)value).RoundToSecond();
                        // Unlike FixValue, a Utc value is converted with ToLocalTime, which shifts
                        // the clock time, while an Unspecified value is only relabelled Local.
                        switch (val.Kind)
                        {
                            case DateTimeKind.Unspecified:
                                value = DateTime.SpecifyKind(val, DateTimeKind.Local);
                                break;
                            case DateTimeKind.Utc:
                                value = val.ToLocalTime();
                                break;
                            default:
                                value = val;
                                break;
                        }
                        break;
                }
            }
            // Null is sent as DBNull, a database null.
            parameters!.AddWithValue(key, value ?? DBNull.Value);
        }
    }
}
