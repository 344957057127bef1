/*
 * Schema and scalar helpers that open the given connection if it is not already open and cast it
 * to SqlConnection, so the connection passed in must be a SqlConnection. The connection is left
 * open afterwards and is not disposed here.
 */
namespace QuaraNo.Orm.SqlServer
{
    public class SqlServer
    {
        public enum TableType
        {
            /// <summary>
            /// BASE TABLE is the spelling the Tables schema collection uses for ordinary tables.
            /// </summary>
            [EnumAlternativeNames("BASE TABLE")]
            Table = 1,
            View = 2
        }

        public static List<string> GetTables(IDbConnection connection)
        {
            if (connection.State != ConnectionState.Open)
                connection.Open();
            var result = new List<string>();
            var dt = ((SqlConnection)connection).GetSchema("Tables");
            var tableNameColumn = dt.Columns.IndexOf("TABLE_NAME");
            foreach (DataRow r in dt.Rows)
            {
                result.Add(r.As<string>(tableNameColumn)!);
            }
            return result;
        }

        /// <summary>
        /// The column schema of the table, one row per column.
        /// </summary>
        public DataTable GetTableDescription(IDbConnection connection, string tablename)
        {
            if (connection.State != ConnectionState.Open)
                connection.Open();
            // The restriction array is catalog, owner, table, column, so only the table name is
            // restricted and same-named tables in other schemas also contribute rows.
            return ((SqlConnection)connection).GetSchema("Columns", [null, null, tablename, null]);
        }

        public static T GetScalarValue<T>(IDbConnection connection, string sql)
        {
            using var cmd = new SqlCommand();
            cmd.Connection = (SqlConnection)connection;
            cmd.CommandText = sql;
            if (connection.State != ConnectionState.Open)
                connection.Open();
            return cmd.ExecuteScalar<T>()!;
        }
    }
}
