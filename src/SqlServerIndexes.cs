/*
 * Reads, creates and drops SQL Server indexes for the ORM's table metadata. Each public overload
 * without a connection takes one from the provider, disposes it when done, and passes it to the
 * overload that accepts a connection, which opens it if needed. Reading turns IndexColumns schema
 * rows into MetaDataIndex objects, one per index name, with fields in row order. Creating builds a
 * CREATE INDEX statement for the index type and logs and rethrows failures. Dropping reports
 * failures in the returned ProviderResult, and both write paths refuse to run when the provider
 * disables schema updates.
 */
namespace QuaraNo.Orm.SqlServer
{
    public class SqlServerIndexes(SqlServerProvider provider) : iDBProviderIndexHandler
    {
        private readonly SqlServerProvider _provider = provider;

        public enum IndexFieldsSchemaNames
        {
            Table = 0,
            Non_unique = 1,
            Key_name = 2,
            Seq_in_index = 3,
            Column_name = 4,
            Collation = 5,
            Cardinality = 6,
            Sub_part = 7,
            Packed = 8,
            Null = 9,
            Index_type = 10,
            Comment = 11,
            [EnumDefaultValue]
            Unknown = 12
        }

        /// <summary>
        /// Column names of the IndexColumns schema table, looked up by name through ToString; of
        /// these, only index_name and column_name are read in this class.
        /// </summary>
        enum SqlIndexFields
        {
            constraint_catalog = 0,
            constraint_schema = 1,
            constraint_name = 2,
            table_catalog = 3,
            table_schema = 4,
            table_name = 5,
            column_name = 6,
            ordinal_position = 7,
            KeyType = 8,
            index_name = 9
        }

        public MetaDataIndexCollection? GetIndexes(iMetaDataTable imdt)
        {
            using var conn = _provider.DbConnection;
            return GetIndexes(conn, imdt);
        }

        protected DataTable GetSchemaTableIndexes(IDbConnection connection, string tablename)
        {
            if (connection.State != ConnectionState.Open)
                connection.Open();
            // Only the table name is restricted, so index columns of same-named tables in other
            // schemas are returned as well.
            return ((SqlConnection)connection).GetSchema("IndexColumns", [null, null, tablename, null])!;
        }

        public MetaDataIndexCollection? GetIndexes(IDbConnection conn, iMetaDataTable imdt)
        {
            MetaDataIndexCollection? result = null;
            // A null or empty table yields null rather than an empty collection. Result also stays
            // null when no index rows come back, since it is created only on the first row.
            if (imdt != null && imdt.Count > 0)
            {
                var dt = GetSchemaTableIndexes(conn, imdt.Name);
                // Name of the primary key index, compared case-insensitively below to mark that
                // index as PRIMARY_KEY.
                string pkind = SqlServerProvider.GetPrimaryKeyIndexName(conn, imdt.Name);
                int columnIndexName = dt.Columns.IndexOf(SqlIndexFields.index_name.ToString());
                int columnColumnName = dt.Columns.IndexOf(SqlIndexFields.column_name.ToString());

                // Create a temp list of existing indexes so we do not go overboard searching the fields.
                List<MetaDataIndex> tmpIndex = [];
                foreach (DataRow r in dt.Rows)
                {
                    result ??= [];
                    string indexName = r.As<string>(columnIndexName)!;
                    // Each schema row is one column of one index, so an index over columns A and B
                    // arrives as two rows with the same index_name, and the second row reuses the
                    // MetaDataIndex created for the first.
                    var index = tmpIndex.FirstOrDefault(i => string.Equals(i.Name, indexName, StringComparison.OrdinalIgnoreCase));
                    if (index == null)
                    {
                        index = new MetaDataIndex()
                        {
                            Name = indexName,
                            Type = eMetaDataIndexType.REGULAR
                        };
                        // The primary key check comes first, so a primary key index is never
                        // queried for uniqueness. Every other new index costs one extra
                        // GetIndexIsUnique round trip.
                        if (string.Equals(pkind, index.Name, StringComparison.InvariantCultureIgnoreCase))
                            index.Type = eMetaDataIndexType.PRIMARY_KEY;
                        else if (SqlServerProvider.GetIndexIsUnique(conn, imdt.Name, index.Name))
                            index.Type = eMetaDataIndexType.UNIQUE;
                        tmpIndex.Add(index); //store for searching later, if multiple columns added to same index.
                        result.Add(index);
                    }
                    // Columns for which the table metadata returns null are skipped, and a field
                    // is added to an index only once.
                    var field = imdt[r.As<string>(columnColumnName)!];
                    if (field != null && !(index.List.Contains(field)))
                        index.List.Add(field);
                }
            }
            return result;
        }

        public ProviderResult Add(iMetaDataTable mdt, iMetaDataIndex index)
        {
            if (_provider.DisableSchemaUpdates)
                throw new OrmNotAllowedToUpdateSchemaException();
            // The provider connection is disposed once the index has been added.
            using var conn = _provider.DbConnection;
            return Add(conn, mdt, index);
        }

        public ProviderResult Add(
            IDbConnection connection,
            iMetaDataTable mdt,
            iMetaDataIndex index
        )
        {
            // Checked again because this overload can be called directly with a caller-owned
            // connection.
            if (_provider.DisableSchemaUpdates)
                throw new OrmNotAllowedToUpdateSchemaException();
            ProviderResult result = new(false);
            // Primary key indexes and indexes with no fields produce no SQL, and OK stays false.
            if (index.Type != eMetaDataIndexType.PRIMARY_KEY && index.Count > 0)
            {
                StringBuilder? fields = new();
                // Set when any indexed field allows nulls, which sends a UNIQUE index to the
                // filtered form below.
                bool isNull = false;

                foreach (var field in index.List)
                {
                    // Builds a bracketed, comma-separated list; for example, fields A and B give
                    // [A], [B].
                    fields.Append(fields.Length == 0 ? "" : ", ").AppendFormat("[{0}]", field.Name);
                    if (!field.NotNull)
                        isNull = true;
                }

                if (fields.Length > 0)
                {
                    string sql;
                    switch (index.Type)
                    {
                        // The check above already excludes primary keys, so this case is reached
                        // only if that check changes.
                        case eMetaDataIndexType.PRIMARY_KEY:
                            throw new Exception(
                                "Primary key fields should never be handled manually"
                            );
                        // FULLTEXT is created with the same plain CREATE INDEX statement as
                        // REGULAR.
                        case eMetaDataIndexType.FULLTEXT:
                            sql = string.Format(
                                "CREATE INDEX [{0}] ON [{1}] ({2})",
                                index.Name,
                                mdt.Name,
                                fields.ToString()
                            );
                            break;
                        case eMetaDataIndexType.UNIQUE:
                            // Only a single NOT NULL column gets a plain unique index. Otherwise a
                            // filtered index leaves rows with a null in any indexed column out of
                            // the uniqueness check, so fields A and B give WHERE [A] IS NOT NULL
                            // AND [B] IS NOT NULL, even when both are NOT NULL.
                            if (!isNull && index.Count == 1)
                            {
                                sql = string.Format(
                                    "CREATE UNIQUE INDEX [{0}] ON [{1}] ({2})",
                                    index.Name,
                                    mdt.Name,
                                    fields.ToString()
                                );
                            }
                            else
                            {
                                StringBuilder sql_null_fields = new();
                                sql_null_fields.AppendFormat(
                                    "CREATE UNIQUE NONCLUSTERED INDEX [{0}] ON [{1}] ({2}) WHERE ",
                                    index.Name,
                                    mdt.Name,
                                    fields.ToString()
                                );
                                int counter = 0;
                                foreach (var field in index.List)
                                {
                                    // The post-increment puts AND before every condition except
                                    // the first.
                                    if (counter++ > 0)
                                        sql_null_fields.Append(" AND ");
                                    sql_null_fields.AppendFormat(
                                        "[{0}] IS NOT NULL",
                                        field.Name
                                    );
                                }
                                sql_null_fields.Append(";");
                                sql = sql_null_fields.ToString();
                            }
                            break;
                        case eMetaDataIndexType.REGULAR:
                        default:
                            sql = string.Format(
                                "CREATE INDEX [{0}] ON [{1}] ({2})",
                                index.Name,
                                mdt.Name,
                                fields.ToString()
                            );
                            break;
                    }
                    using var cmd = new SqlCommand();
                    try
                    {
                        cmd.CommandText = sql;
                        cmd.Connection = (SqlConnection)connection;
                        if (connection.State != ConnectionState.Open)
                            connection.Open();
                        if (_provider.Settings.DebugSql)
                            _provider.DebugCommand(cmd);
                        cmd.ExecuteNonQuery();
                        result.OK = true;
                    }
                    catch (Exception ex)
                    {
                        // Failures are logged and rethrown, unlike Drop, which returns them in the
                        // result.
                        _provider.Logger?.LogError(ex, ex.Message);
                        throw;
                    }
                }
            }
            return result;
        }

        public ProviderResult Drop(iMetaDataTable mdt, iMetaDataIndex index)
        {
            if (_provider.DisableSchemaUpdates)
                throw new OrmNotAllowedToUpdateSchemaException();
            using var conn = _provider.DbConnection;
            return Drop(conn, mdt, index);
        }

        public ProviderResult Drop(
            IDbConnection connection,
            iMetaDataTable imdt,
            iMetaDataIndex index
        )
        {
            if (_provider.DisableSchemaUpdates)
                throw new OrmNotAllowedToUpdateSchemaException();
            ProviderResult result = new(false);

            // Primary key indexes are left untouched, and OK stays false without a call to the
            // database.
            if (index.Type != eMetaDataIndexType.PRIMARY_KEY)
            {
                var sql = string.Format("DROP INDEX [{0}] ON [{1}]", index.Name, imdt.Name);
                try
                {
                    using var cmd = new SqlCommand();
                    cmd.Connection = (SqlConnection)connection;
                    cmd.CommandText = sql;

                    if (connection.State != ConnectionState.Open)
                        connection.Open();
                    if (_provider.Settings.DebugSql)
                        _provider.DebugCommand(cmd);

                    cmd.ExecuteNonQuery();
                    result.OK = true;
                }
                catch (Exception ex)
                {
                    // Errors are captured rather than thrown, so callers must check OK, Error and
                    // Ex.
                    _provider.Log($"Drop index {index.Name} on {imdt.Name} failed: {ex.Message}");
                    result.OK = false;
                    result.Error = ex.Message;
                    result.Ex = ex;
                }
            }
            return result;
        }
    }
}
