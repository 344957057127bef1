// A stand-in for SQL Server: the results of statements, typed as SQL Server types them.
using System.Globalization;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    internal enum ColumnKind
    {
        TinyInt,
        SmallInt,
        Int,
        BigInt,
        Bit,
        Float,
        Decimal,
        DateTime,
        Guid,
        NVarChar,
        NVarCharMax,
    }

    internal sealed record ResultColumn(string Name, ColumnKind Kind, int Scale);

    /// <summary>
    /// What one statement gave: rows with their columns, or only the rows it changed.
    /// </summary>
    internal sealed class Result
    {
        public const ushort Select = 0xC1, Insert = 0xC3, Delete = 0xC4, Update = 0xC5;

        public List<ResultColumn> Columns { get; init; }

        public List<object[]> Rows { get; init; }

        public long RowCount { get; init; }

        public bool HasCount { get; init; }

        public ushort Command { get; init; }

        private static readonly Regex DateText = new(@"^\d{4}-\d{2}-\d{2}( \d{2}:\d{2}(:\d{2}(\.\d+)?)?)?$");

        /// <summary>
        /// Types each column by its declared type, or by its values where it has none, and turns
        /// the values into that type.
        /// </summary>
        public static Result FromRows(string[] names, string[] declaredTypes, List<object[]> rows)
        {
            var columns = new List<ResultColumn>();
            for (int i = 0; i < names.Length; i++)
            {
                var values = rows.Select(r => r[i]).Where(v => v != null).ToList();
                var kind = KindOf(declaredTypes[i], values);
                // Scale is the largest among the values, at most 10, not the declared scale as in
                // SQL Server; with no values it is 0.
                int scale = kind == ColumnKind.Decimal ? values.Select(v => ScaleOf(ToDecimal(v))).DefaultIfEmpty(0).Max() : 0;
                columns.Add(new ResultColumn(names[i], kind, scale));
                foreach (var row in rows)
                {
                    row[i] = row[i] == null ? null : Convert(row[i], kind);
                }
            }

            return new Result { Columns = columns, Rows = rows, RowCount = rows.Count, HasCount = true, Command = Select };
        }

        private static ColumnKind KindOf(string declared, List<object> values)
        {
            switch (declared)
            {
                case "TINYINT": return ColumnKind.TinyInt;
                case "SMALLINT": return ColumnKind.SmallInt;
                case "BIGINT": return ColumnKind.BigInt;
                case "INT":
                case "INTEGER":
                    // SQLite lets an INT column hold reals and any 64-bit integer, so such a
                    // column becomes Float or BigInt by its values, where SQL Server keeps int.
                    return values.Any(v => v is double) ? ColumnKind.Float
                        : values.Any(v => v is long l && (l > int.MaxValue || l < int.MinValue)) ? ColumnKind.BigInt : ColumnKind.Int;
                case "BIT": return ColumnKind.Bit;
                case "FLOAT":
                case "REAL":
                case "DOUBLE":
                    return ColumnKind.Float;
                // MONEY is typed as decimal, and DATE, DATETIME2 and SMALLDATETIME as datetime,
                // not as their own SQL Server types.
                case "DECIMAL":
                case "NUMERIC":
                case "MONEY":
                    return ColumnKind.Decimal;
                case "DATETIME":
                case "DATETIME2":
                case "SMALLDATETIME":
                case "DATE":
                    return ColumnKind.DateTime;
                case "UNIQUEIDENTIFIER": return ColumnKind.Guid;
                // VARCHAR and CHAR come back as Unicode types, unlike SQL Server, which keeps them
                // non-Unicode.
                case "NVARCHAR":
                case "VARCHAR":
                case "NCHAR":
                case "CHAR":
                case "NTEXT":
                    return StringKind(values);
            }

            // No declared type: an expression, typed by its values.
            switch (values.FirstOrDefault())
            {
                case long:
                    return KindOf("INT", values);
                case double:
                    return ColumnKind.Float;
                case byte[] bytes when bytes.Length == 16:
                    return ColumnKind.Guid;
                case string when values.All(v => v is string s && DateText.IsMatch(s)):
                    return ColumnKind.DateTime;
                default:
                    return StringKind(values);
            }
        }

        private static ColumnKind StringKind(List<object> values)
        {
            return values.Any(v => System.Convert.ToString(v, CultureInfo.InvariantCulture).Length > 4000) ? ColumnKind.NVarCharMax : ColumnKind.NVarChar;
        }

        private static object Convert(object value, ColumnKind kind)
        {
            var invariant = CultureInfo.InvariantCulture;
            switch (kind)
            {
                case ColumnKind.TinyInt:
                case ColumnKind.SmallInt:
                case ColumnKind.Int:
                case ColumnKind.BigInt:
                    return System.Convert.ToInt64(value, invariant);
                case ColumnKind.Bit:
                    return System.Convert.ToInt64(value, invariant) != 0;
                case ColumnKind.Float:
                    return System.Convert.ToDouble(value, invariant);
                case ColumnKind.Decimal:
                    return ToDecimal(value);
                case ColumnKind.DateTime:
                    return DateTime.Parse((string)value, invariant);
                case ColumnKind.Guid:
                    return value is byte[] bytes ? new Guid(bytes) : Guid.Parse((string)value);
                default:
                    return value is double d ? d.ToString("R", invariant) : System.Convert.ToString(value, invariant);
            }
        }

        private static decimal ToDecimal(object value)
        {
            return value is string s ? decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture) : System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        private static int ScaleOf(decimal value)
        {
            return Math.Min((decimal.GetBits(value)[3] >> 16) & 0xFF, 10);
        }
    }
}
