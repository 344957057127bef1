using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Logging;
using QuaraNo.Common;
using QuaraNo.Orm;
using QuaraNo.Orm.Entities;
using QuaraNo.Orm.Exceptions;

namespace QuaraNo.Orm.SqlServer
{
    // ReSharper disable once InconsistentNaming
    public class SqlServerProvider : ProviderBase, iDBProvider, iDBProviderIndexes
    {
        private enum SqlDataTypes
        {
            Decimal,
            Float,
            Double,
            Nvarchar,
            Varchar,
            Char,
            Nchar,
            DateTime,
            DateTime2,
            Bit,
            TinyInt,
            SmallInt,
            Int,
            BigInt,
            UniqueIdentifier,
            [EnumDefaultValue]
            Unknown,
        }

        protected virtual ConcurrentDictionary<iMetaDataTable, string> _metadataTableChangedHash { get; } = new ConcurrentDictionary<iMetaDataTable, string>();
        
        public const string ParameterPrefix = "@";

        protected static DuplicateEntryException DuplicateEntryException = new DuplicateEntryException();

        private Version _ServerVersion = null;
        protected bool? _cacheAccessAllowedDbIndexUsageStats = null;
        protected List<TypeCode> NumberTypeCodes = new List<TypeCode> {
               TypeCode.SByte, TypeCode.Byte, TypeCode.Decimal, TypeCode.Double,
               TypeCode.Single, TypeCode.UInt16, TypeCode.Int16, TypeCode.UInt32,
               TypeCode.Int32, TypeCode.UInt64, TypeCode.Int64 };

        #region Indexes

        protected SqlServerIndexes _indexes = null;
        #endregion Indexes


        #region Constants

        public const int MaxLengthText = 2147483647;
        public const int MaxLengthNText = 1073741823;
        public const int MaxLengthVarchar = 8000;
        public const int MaxLengthNVarchar = 4000;
        #endregion Constants

        #region Constructor

        public SqlServerProvider() : base(ParameterPrefix)
        {
            _MetaDataCollection = new MetaDataCollection();
            base.Features = new SqlServerProviderFeatures();
        }
        #endregion

        #region Common

        public virtual iMetaDataCollectionProvider MetaDataCollection
        {
            get
            {
                return _MetaDataCollection;
            }
        }

        public virtual bool CanHaveMultipleTables
        {
            get
            {
                return true;
            }
        }

        public override string ConnectionString
        {
            get
            {
                return Settings?.ConnectionString;
            }
        }

        public virtual ProviderResult TestConnection()
        {
            var result = new ProviderResult(false);

            using (var conn = this.Connection)
            {
                try
                {
                    conn.Open();
                    var serverVersion = conn.ServerVersion;
                    if (serverVersion.Contains("-"))
                    {
                        serverVersion = serverVersion.Substring(0, serverVersion.IndexOf('-'));
                    }
                    _ServerVersion = new Version(serverVersion);
                    result.OK = true;
                }
                catch (Exception ex)
                {
                    Logger?.LogError(ex, "Test connection failed: Exception=" + ex.Message);

                    result.Error = "Test connection failed";
                    result.OK = false;
                    result.Ex = ex;
                }
            }

            return result;
        }

        #endregion

        #region Read

        public virtual System.Data.IDbDataParameter GetParameter(string Parametername, System.Type t)
        {
            return new SqlParameter(Parametername, t);
        }

        public virtual int GetCount(IDbConnection connection, QueryCommandTimeout commandTimeout, Query query)
        {
            var result = 0;
            var par = query.Parameters;
            var field = new MetaDataExpression("dummy", "1");
            field.FieldType = typeof(string);
            par.Fields = new MetaDataFieldCollection();
            par.Fields.Add(field);
            par.OrderBy = null;
            var countQuery = Query.Create(par);

            using (var cmd = new SqlSelectCommand(this, countQuery).BuildCommand())
            {
                this.UpdateCommandTimeout(connection, cmd, commandTimeout);
                cmd.CommandText = string.Format("select count(*) from ({0}) willowtmpcntquery", cmd.CommandText);
                cmd.Connection = (SqlConnection)connection;
                if (countQuery.SqlDebug || this.Settings.DebugSql)
                {
                    this.DebugCommand(cmd);
                }

                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                result = cmd.ExecuteScalar().To<int>();
                if (query.SqlDebug || this.Settings.DebugSql)
                {
                    Log($"Count={result}");
                }
            }

            return result;
        }

        public virtual IDbCommand CreateSelectCommand(Query query)
        {
            return new SqlSelectCommand(this, query).BuildCommand();
        }

        public virtual void FetchWithCallback(IDbConnection connection, QueryCommandTimeout commandTimeout, Query query, FetchDelegate fetchCallback)
        {
            var select = new SqlSelectCommand(this, query);
            using (var cmd = select.BuildCommand())
            {
                this.UpdateCommandTimeout(connection, cmd, commandTimeout);
                cmd.Connection = (SqlConnection)connection;

                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                if (query.SqlDebug || this.Settings.DebugSql)
                {
                    this.DebugCommand(cmd);
                }

                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    int index = 0;
                    var types = new Dictionary<iMetaDataField, Type>();
                    Dictionary<iMetaDataField, object> output = null;
                    while (reader.Read())
                    {
                        if (output == null)
                        {
                            // first iteration, init types
#if NETSTANDARD2_0
                            output = new Dictionary<iMetaDataField, object>();
#else
                            output = [];
#endif

                            foreach (var selectedField in select.SelectedFields)
                            {
                                types.Add(selectedField.Value, this.GetConversionType(selectedField.Value));
                                output.Add(selectedField.Value, types[selectedField.Value].ConvertTo(reader.GetFixedValue(selectedField.Key)));
                            }
                        }
                        else
                        {
                            foreach (var selectedField in select.SelectedFields)
                            {
                                output[selectedField.Value] = types[selectedField.Value].ConvertTo(reader.GetFixedValue(selectedField.Key));
                            }
                        }

                        fetchCallback.Invoke(index, output);
                        index++;
                    }
                }
            }
        }

        public virtual List<T> RecursiveList<T>(IDbConnection connection, iMetaDataField keyField, iMetaDataField pkField, object keyValue)
        {
            return this.RecursiveList<T>(connection, keyField, keyField, keyField, pkField, keyValue);
        }

        public virtual List<T> RecursiveList<T>(IDbConnection connection, iMetaDataField keyField, iMetaDataField pkField, object keyValue, ICondition additionalCondition)
        {
            return this.RecursiveList<T>(connection, keyField, keyField, keyField, pkField, keyValue, additionalCondition);
        }

        public virtual List<T> RecursiveList<T>(IDbConnection connection, iMetaDataField selectedField, iMetaDataField keyField, iMetaDataField parentField, iMetaDataField childField, object keyValue)
        {
            return this.RecursiveList<T>(connection, selectedField, keyField, parentField, childField, keyValue, null);
        }

        public virtual List<T> RecursiveList<T>(IDbConnection connection, iMetaDataField selectedField, iMetaDataField keyField, iMetaDataField parentField, iMetaDataField childField, object keyValue, ICondition additionalCondition)
        {
            using (var cmd = new SqlRecursiveSelectCommand(this)
                .RecursiveListCommand(selectedField, keyField, parentField, childField, keyValue, additionalCondition))
            {
                cmd.Connection = (SqlConnection)connection;
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    var result = new List<T>();
                    while (reader.Read())
                    {
                        result.AddNotNull(reader.GetFixedValue(0).To<T>());
                    }

                    return result;
                }
            }
        }

        
        public virtual T FetchEntity<T>(IDbConnection connection, QueryCommandTimeout commandTimeout, Query query) where T : iEntity, new()
        {
            var select = new SqlSelectCommand(this, query);
            using (var cmd = select.BuildCommand())
            {
                this.UpdateCommandTimeout(connection, cmd, commandTimeout);
                cmd.Connection = (SqlConnection)connection;

                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                if (query.SqlDebug || this.Settings.DebugSql)
                {
                    this.DebugCommand(cmd);
                }

                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    Dictionary<string, iMetaDataField> fields = null;
                    while (reader.Read())
                    {
                        T entity = new T();
                        if (fields == null)
                        {
                            fields = select.SelectedFields.ToDictionary(k => k.Key, v => v.Value.NormalizeEntityField());
                        }

                        foreach (var field in fields)
                        {
                            var metaField = field.Value;
                            if (entity.MetaDataTable.Contains(metaField))
                            {
                                this.SetDataSourceValue(entity, metaField, field.Value.GetRealType().ConvertTo(reader.GetFixedValue(field.Key)));
                            }
                        }

                        entity.ResetDirty();

                        return entity;
                    }
                }
            }

            return default(T);
        }

        public virtual List<T> FetchCollection<T>(IDbConnection connection, QueryCommandTimeout commandTimeout, Query query) where T : iEntity, new()
        {
            var select = new SqlSelectCommand(this, query);
            using (var cmd = select.BuildCommand())
            {
                this.UpdateCommandTimeout(connection, cmd, commandTimeout);
                cmd.Connection = (SqlConnection)connection;

                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                if (query.SqlDebug || this.Settings.DebugSql)
                {
                    this.DebugCommand(cmd);
                }

                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    var EntityCollection = new List<T>();

                    IEnumerable<KeyValuePair<string, iMetaDataField>> fields = null;
                    while (reader.Read())
                    {
                        var entity = new T();

                        if (fields == null)
                        {
                            fields = select.SelectedFields.Where(s => entity.MetaDataTable.Contains(s.Value));
                        }
                        foreach (var field in fields)
                        {
                            this.SetDataSourceValue(entity, field.Value, reader.GetFixedValue(field.Key));
                        }

                        entity.ResetDirty();
                        EntityCollection.Add(entity);
                    }

                    return EntityCollection;
                }
            }
        }

        public virtual List<T> FetchProjection<T>(IDbConnection connection, QueryCommandTimeout commandTimeout, EntityProjectorMapping<T> mapping, Query query) where T : new()
        {
            var select = new SqlSelectCommand(this, query);
            using (var cmd = select.BuildCommand())
            {
                this.UpdateCommandTimeout(connection, cmd, commandTimeout);
                cmd.Connection = (SqlConnection)connection;

                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                if (query.SqlDebug || this.Settings.DebugSql)
                {
                    this.DebugCommand(cmd);
                }

                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    var result = new List<T>();

                    while (reader.Read())
                    {
                        var obj = mapping.FromDictionary<T>(reader.ToDictionary(select.SelectedFields));

                        result.Add(obj);
                    }

                    return result;
                }
            }
        }

        public virtual List<T> FetchListSingleField<T>(IDbConnection connection, QueryCommandTimeout commandTimeout, iEntityField entityField, Query query)
        {
            return this.FetchListSingleField<T>(connection, commandTimeout, entityField.Field, query);
        }

        public virtual List<T> FetchListSingleField<T>(IDbConnection connection, QueryCommandTimeout commandTimeout, iMetaDataField field, Query query)
        {
            var result = new List<T>();

            query.Fields.Clear();
            query.Fields.Add(field);

            var select = new SqlSelectCommand(this, query);
            using (var cmd = select.BuildCommand())
            {
                this.UpdateCommandTimeout(connection, cmd, commandTimeout);
                cmd.Connection = (SqlConnection)connection;

                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                if (query.SqlDebug || this.Settings.DebugSql)
                {
                    this.DebugCommand(cmd);
                }

                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(reader.GetFixedValue(0).To<T>());
                    }

                    return result;
                }
            }
        }
        #endregion

        #region Write

        public virtual IDbConnection DbConnection
        {
            get
            {
                return Connection;
            }
        }

        public virtual SqlConnection Connection
        {
            get
            {
                return new SqlConnection(Settings?.ConnectionString);
            }
        }

        public IDbConnection TransactionStart(IDbConnection conn)
        {
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            var openResult = this.ExecuteQuery(conn, "SET TRANSACTION ISOLATION LEVEL READ COMMITTED; BEGIN TRANSACTION;");
            if (!openResult.OK)
            {
                return null;
            }

            return conn;
        }

        public ProviderResult TransactionCommit(IDbConnection conn)
        {
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            return this.ExecuteQuery(conn, "COMMIT TRANSACTION");
        }

        public ProviderResult TransactionRollback(IDbConnection conn)
        {
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            return this.ExecuteQuery(conn, "ROLLBACK TRANSACTION");
        }

        public virtual ProviderResult ExecuteQuery(IDbConnection conn, string sql)
        {
            return ExecuteQuery(conn, sql, null);
        }

        public virtual ProviderResult ExecuteQuery(IDbConnection conn, string sql, Dictionary<string, object> parameters)
        {
            var result = new ProviderResult(false);
            using(var cmd = new SqlCommand())
            {
                try
                {
                    cmd.CommandText = sql;
                    if(parameters != null)
                    {
                        foreach(var param in parameters)
                        {
                            cmd.Parameters.AddParameterWithFixedValue(param.Key, param.Value);
                        }
                    }
                    cmd.Connection = (SqlConnection)conn;
                    if (conn.State != ConnectionState.Open)
                    {
                        conn.Open();
                    }
                    if (this.Settings.DebugSql)
                    {
                        this.DebugCommand(cmd);
                    }
                    cmd.ExecuteNonQuery();

                    result.OK = true;
                }
                catch (Exception ex)
                {
                    Logger?.LogError(ex, "ExecuteQuery exception=" + ex.Message + "\nSql=" + cmd.CommandText);
                    result.Ex = ex;
                    result.OK = false;
                    result.Error = ex.Message;
                    result.Sql = cmd.CommandText;
                }
            }

            return result;
        }
 
        #endregion

        #region common

        /// <summary>
        /// Ok, this returns the last modified time stamp of this table..
        /// Different providers have different ways to determine this..
        /// You might want to cache this value extensively. It's only needed
        /// when doing caching in code..
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="metadata"></param>
        /// <returns></returns>
        public virtual DateTime TableModifiedDateTime(IDbConnection conn, iMetaDataTable metadata)
        {
            var result = metadata.LastUpdateTime;

            if (this.ValidateLastModifiedDbIndexUsageStats(conn, metadata, ref result))
            {
                return result;
            }

            if (this.TestChangeTable(conn, metadata, ref result))
            {
                return result;
            }

            this.ValidateLastModifiedFromIndex(conn, metadata, ref result);

            return result;
        }

        public virtual bool TestChangeTable(IDbConnection conn, iMetaDataTable metadata, ref DateTime result)
        {
            if (metadata.Indexes.Count > 0)
            {
                var index = metadata.Indexes["ix_lastmod"];
                if (index != null && index.Count > 0)
                {
                    using (var cmd = new SqlCommand())
                    {
                        var field = index.List[0];

                        cmd.Parameters.Clear();
                        cmd.Connection = (SqlConnection)conn;
                        cmd.CommandText = $"SELECT TOP 1 [{metadata.PrimaryKey.Name}] as ID, [{field.Name}] as fixeddt " +
                                          $"FROM [{metadata.Name}] " +
                                          $"ORDER BY [{field.Name}] DESC";

                        if (conn.State != ConnectionState.Open)
                        {
                            conn.Open();
                        }
                        if (this.Settings.DebugSql)
                        {
                            this.DebugCommand(cmd);
                        }

                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                var now = DateTime.Now;
                                var fixedDateTime = reader.As<DateTime?>("fixeddt");
                                var modified = fixedDateTime.HasValue && fixedDateTime.Value < now ? fixedDateTime.Value : now;
                                var hash = reader.As<string>("ID")?.ToString() + "_" + modified.ToTimestamp().ToString();
                                var setChanged = false;

                                _metadataTableChangedHash.AddOrUpdate(metadata, table =>
                                    {
                                        setChanged = true;
                                        return hash;
                                    },
                                    (table, s) =>
                                    {
                                        if (s != hash)
                                        {
                                            setChanged = true;
                                        }
                                        return hash;
                                    });

                                if (setChanged)
                                {
                                    result = modified;
                                }

                                return setChanged;
                            }
                        }
                    }
                }
            }

            return false;
        }

        public virtual bool TestDbIndexUsageStatsAccess(IDbConnection conn)
        {
            if (!_cacheAccessAllowedDbIndexUsageStats.HasValue)
            {
                lock (this)
                {
                    if (!_cacheAccessAllowedDbIndexUsageStats.HasValue)
                    {
                        try
                        {
                            using (var cmd = new SqlCommand())
                            {
                                cmd.CommandText = "SELECT MAX(last_user_update) FROM sys.dm_db_index_usage_stats";
                                cmd.Connection = (SqlConnection)conn;

                                if (conn.State != ConnectionState.Open)
                                {
                                    conn.Open();
                                }

                                using (var reader = cmd.ExecuteReader())
                                {
                                }
                            }
                            _cacheAccessAllowedDbIndexUsageStats = true;
                        }
                        catch (SqlException ex)
                        {
                            if (ex.Number == 300)
                            {
                                Logger?.LogError(ex, "User does not have VIEW SERVER STATE permissions");
                            }
                            _cacheAccessAllowedDbIndexUsageStats = false;
                        }
                        catch (Exception ex)
                        {
                            Logger?.LogError(ex, ex.Message);
                            _cacheAccessAllowedDbIndexUsageStats = false;
                        }
                    }
                }
            }

            return _cacheAccessAllowedDbIndexUsageStats.Value;
        }

        public virtual bool ValidateLastModifiedDbIndexUsageStats(IDbConnection conn, iMetaDataTable metadata, ref DateTime result)
        {
            if (!this.Settings.CheckTableLastModified)
                return false;

            if (!this.TestDbIndexUsageStatsAccess(conn))
            {
                return false;
            }

            using (var cmd = new SqlCommand())
            {
                cmd.CommandText =
                    "SELECT MAX(last_user_update) as last_user_update " +
                    "FROM sys.dm_db_index_usage_stats " +
                    "WHERE database_id = DB_ID(@par0) " +
                    "AND OBJECT_ID=OBJECT_ID(@par1)";

                cmd.Parameters.AddParameterWithFixedValue("@par0", conn.Database);
                cmd.Parameters.AddParameterWithFixedValue("@par1", metadata.Name);

                cmd.Connection = (SqlConnection)conn;

                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }

                if (this.Settings.DebugSql)
                {
                    this.DebugCommand(cmd);
                }

                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        var lastchanged = reader.As<DateTime?>("last_user_update") ?? result;
                        result = (lastchanged > result ? lastchanged : result);

                        return true;
                    }
                }
            }

            return false;
        }

        public virtual bool ValidateLastModifiedFromIndex(IDbConnection conn, iMetaDataTable metadata, ref DateTime result)
        {
            if (metadata.Indexes.Count > 0)
            {
                var index = metadata.Indexes["ix_lastmod"];
                if (index != null && index.Count > 0)
                {
                    using (var cmd = new SqlCommand())
                    {
                        cmd.Parameters.Clear();
                        cmd.Connection = (SqlConnection)conn;
                        cmd.CommandText = $"SELECT MAX([{index.List[0].Name}]) as fixeddt FROM [{metadata.Name}]";

                        if (conn.State != ConnectionState.Open)
                        {
                            conn.Open();
                        }
                        if (this.Settings.DebugSql)
                        {
                            this.DebugCommand(cmd);
                        }

                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                var lastchanged = reader.As<DateTime?>("fixeddt");
                                result = (lastchanged > result ? lastchanged.Value : result);
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        public virtual ProviderResult Update(IDbConnection conn, QueryCommandTimeout commandTimeout, iMetaDataTable MetaData, ConditionCollection conditions, FieldValueCollection values)
        {
            var query = new QueryParameters();
            query.Table = MetaData;
            query.Conditions = conditions;

            return this.Update(conn, commandTimeout, Query.Create(query), values);
        }

        public virtual ProviderResult Update(IDbConnection connection, QueryCommandTimeout commandTimeout, Query query, FieldValueCollection values)
        {
            var result = new ProviderResult(false);
            using (var command = new SqlUpdateCommand(this, query, values).BuildCommand())
            {
                try
                {
                    this.UpdateCommandTimeout(connection, command, commandTimeout);
                    command.Connection = (SqlConnection)connection;

                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }
                    if (query.SqlDebug || this.Settings.DebugSql)
                    {
                        this.DebugCommand(command);
                    }

                    result.AffectedRows = command.ExecuteNonQuery();

                    result.OK = true;

                    query.Table.SetLastUpdateTime();
                }
                catch (Exception ex)
                {
                    Logger?.LogError(ex.Message, ex);

                    result.Sql = command.CommandText;
                    result.Set(ex);
                }
            }

            return result;
        }

        public virtual ProviderResult Delete(IDbConnection connection, QueryCommandTimeout commandTimeout, Query query)
        {
            return this.Delete(connection, commandTimeout, query.Table, query.Conditions, query.SqlDebug || this.Settings.DebugSql);
        }

        public virtual ProviderResult Delete(iMetaDataTable MetaData, QueryCommandTimeout commandTimeout, ConditionCollection conditions)
        {
            using (var conn = this.Connection)
            {
                return Delete(conn, commandTimeout, MetaData, conditions);
            }
        }

        public virtual ProviderResult Delete(IDbConnection connection, QueryCommandTimeout commandTimeout, iMetaDataTable metaDataTable, ConditionCollection conditions)
        {
            return Delete(connection, commandTimeout, metaDataTable, conditions, false);
        }

        protected virtual ProviderResult Delete(IDbConnection connection, QueryCommandTimeout commandTimeout, iMetaDataTable metaDataTable, ConditionCollection conditions, bool debug)
        {
            var result = new ProviderResult(false);
            if (conditions.Count > 0)
            {
                var par = new QueryParameters();
                par.Table = metaDataTable;
                par.Conditions = conditions;
                var query = Query.Create(par);

                using (var cmd = new SqlDeleteCommand(query).BuildCommand())
                {
                    this.UpdateCommandTimeout(connection, cmd, commandTimeout);
                    try
                    {
                        cmd.Connection = (SqlConnection)connection;

                        if (connection.State != ConnectionState.Open)
                        {
                            connection.Open();
                        }
                        if (debug || this.Settings.DebugSql)
                        {
                            this.DebugCommand(cmd);
                        }

                        result.AffectedRows = cmd.ExecuteNonQuery();

                        result.OK = true;

                        metaDataTable.SetLastUpdateTime();
                    }
                    catch (Exception ex)
                    {
                        result.Set(ex);
                        result.Sql = cmd.CommandText;
                    }
                }
            }

            return result;
        }

        #endregion

        #region Create

        protected override void SqlUpdate(IDbConnection connection, QueryCommandTimeout commandTimeout, iMetaDataTable metaData, FieldValueCollection values, ProviderResult result)
        {
            try
            {
                if (!values.IsDirty)
                {
                    result.OK = true;
                    return;
                }

                // ok, no need for "where x != y"
                // We already have a fieldvalue collection
                // containing only the fields that are really marked as dirty..
                var query = new Query().SetTable(metaData)
                    .AddCondition(new Condition(metaData.PrimaryKey, ConditionType.EqualTo, values[metaData.PrimaryKey].Value));

                using (var command = new SqlUpdateCommand(this, query, values).BuildCommand())
                {
                    command.Connection = (SqlConnection)connection;
                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }

                    this.UpdateCommandTimeout(connection, command, commandTimeout);
                    if (this.Settings.DebugSql)
                    {
                        this.DebugCommand(command);
                    }

                    result.Sql = command.CommandText;
                    result.AffectedRows = command.ExecuteNonQuery();
                    result.OK = true;
                }
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Save exception=" + ex.Message + "\nSql=" + result.Sql);
                result.Set(ex);
            }
        }

        protected override void SqlInsert(IDbConnection connection, QueryCommandTimeout commandTimeout, iMetaDataTable metaData, FieldValueCollection values, ProviderResult result)
        {
            SetDefaultValues(metaData, values);

            var insert = new SqlInsertCommand(this, metaData, values);

            bool useIdentity = false;
            using (var command = insert.BuildCommand())
            {
                command.Connection = (SqlConnection)connection;
                this.UpdateCommandTimeout(connection, command, commandTimeout);

                // SQL server returns this insert's id by using 'Select SCOPE_IDENTITY()'
                // (not a trigger's) and that needs to be added to the query.
                var pk = metaData.PrimaryKey;
                if (pk != null && pk.Automatically && pk.GetDefault == null)
                {
                    command.CommandText += "; SELECT SCOPE_IDENTITY()";
                    useIdentity = true;
                }
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                if (this.Settings.DebugSql)
                {
                    this.DebugCommand(command);
                }

                result.Sql = command.CommandText;

                object id = command.ExecuteScalar();

                if (useIdentity && values[metaData.PrimaryKey] != null)
                {
                    // ok, write the identity value to dictionary/entity..
                    var field = values[metaData.PrimaryKey];
                    if (field.isNull)
                    {
                        field.SetValueAsType(id);
                        field.IsDirty = false;
                        if (this.Settings.DebugSql)
                        {
                            Log($"Identity={values[metaData.PrimaryKey]}");
                        }
                    }

                    base.SetDataSourceValue(field);
                }

                values.ResetDirty();
                result.OK = true;
            }
        }

        public virtual string ConditionTypeToString(ConditionType condition)
        {
            string result = "";
            switch (condition)
            {
                case ConditionType.Like:
                    result = " LIKE ";
                    break;

                case ConditionType.EqualTo:
                    result = "=";
                    break;

                case ConditionType.NotEqualTo:
                    result = "<>";
                    break;

                case ConditionType.HigherThan:
                    result = ">";
                    break;

                case ConditionType.HigherThanOrEqual:
                    result = ">=";
                    break;

                case ConditionType.LowerThan:
                    result = "<";
                    break;

                case ConditionType.LowerThanOrEqual:
                    result = "<=";
                    break;

                case ConditionType.NotIn:
                    result = " NOT IN ";
                    break;

                case ConditionType.In:
                    result = " IN ";
                    break;

                case ConditionType.EqualToNull:
                case ConditionType.IsNull:
                    result = " IS NULL ";
                    break;

                case ConditionType.NotEqualToNull:
                case ConditionType.IsNotNull:
                    result = " IS NOT NULL ";
                    break;

                case ConditionType.MatchRegularExpression:
                    result = " REGEXP ";
                    break;

                case ConditionType.NotMatchRegularExpression:
                    result = " NOT REGEXP ";
                    break;

                default:
                    throw new Exception("Condition unknown");
            }

            return result;
        }

        #endregion

        #region Indexes

        public virtual iDBProviderIndexes IndexProvider { get { return this; } }
        public virtual iDBProviderIndexHandler Indexes
        {
            get
            {
                if (_indexes == null)
                {
                    _indexes = new SqlServerIndexes(this);
                }

                return _indexes;
            }
        }

        public virtual MetaDataIndexCollection GetIndexes(IDbConnection conn, iMetaDataTable imdt)
        {
            return Indexes.GetIndexes(conn, imdt);
        }
        #endregion Indexes

        #region Meta Data

        public static Type ConvertFieldType(string columnType)
        {
            switch (columnType.To<SqlDataTypes>())
            {
                case SqlDataTypes.Decimal:
                    return typeof(decimal);
                case SqlDataTypes.Float:
                case SqlDataTypes.Double:
                    return typeof(double);
                case SqlDataTypes.Varchar:
                case SqlDataTypes.Nvarchar:
                case SqlDataTypes.Char:
                case SqlDataTypes.Nchar:
                    return typeof(string);
                case SqlDataTypes.TinyInt:
                    return typeof(byte);
                case SqlDataTypes.SmallInt:
                    return typeof(short);
                case SqlDataTypes.Int:
                    return typeof(int);
                case SqlDataTypes.DateTime:
                case SqlDataTypes.DateTime2:
                    return typeof(DateTime);
                case SqlDataTypes.BigInt:
                    return typeof(long);
                case SqlDataTypes.Bit:
                    return typeof(bool);
                case SqlDataTypes.UniqueIdentifier:
                    return typeof(Guid);
                default:
                    return null;
            }
        }

        public static bool FieldTypeRequiresUpdate(string columnType)
        {
            var type = columnType.To<SqlDataTypes>();
            switch (type)
            {
                case SqlDataTypes.Nchar:
                    return true;
                default: return false;
            }
        }

        protected virtual Type GetFieldType(string DataType)
        {
            var t = ConvertFieldType(DataType);
            if(t == null)
            {
                throw new Exception("Unsupported sql datatype");
            }

            return t;
        }

        protected virtual DataTable? GetSchemaTable(IDbConnection connection, string tablename)
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            return ((SqlConnection)connection).GetSchema("Columns", new string[] { null, null, tablename, null });
        }

        protected virtual DataTable? GetSchemaTables(IDbConnection connection)
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            // Catalog = null,
            // Schema = null,
            // Name = null,
            // Type = [(TABLE | SYSTEM TABLE | VIEW)] || [BASE TABLE | VIEW | FOREIGN TABLE | LOCAL TEMPORARY | SYSTEM VIEW]
            return ((SqlConnection)connection).GetSchema("Tables", new string[4 /* no values */]);
        }

        public virtual iMetaDataTable GetSchema(IDbConnection conn, iMetaDataTable table)
        {
            if (table.Provider == null)
            {
                table.Provider = this;
            }

            try
            {
                table.Clear();

                DataTable? schemaTable = GetSchemaTable(conn, table.Name);
                string primary = GetPrimaryKeyFieldName(conn, table.Name);
                string identity = GetIdentityFieldName(conn, table.Name);

                if(schemaTable.Rows.Count == 0)
                {
                    throw new TableDoesNotExistsException(table.Name);
                }

                int ColumnIndex = schemaTable.Columns.IndexOf("COLUMN_NAME");
                int DataLength = schemaTable.Columns.IndexOf("CHARACTER_MAXIMUM_LENGTH");
                int DataPrecision = schemaTable.Columns.IndexOf("NUMERIC_PRECISION");
                int Nullable = schemaTable.Columns.IndexOf("IS_NULLABLE");
                int DefaultValue = schemaTable.Columns.IndexOf("COLUMN_DEFAULT");
                int DataType = schemaTable.Columns.IndexOf("DATA_TYPE");

                foreach (DataRow row in schemaTable.Rows)
                {
                    var fieldname = row.As<string>(ColumnIndex);
                    bool fieldIsNull = row.As<string>(Nullable) == "YES";

                    UInt64 length = 0L;
                    MetaDataField newField = new MetaDataField(fieldname, GetFieldType(row.As<string>(DataType)), string.Equals(fieldname, identity, StringComparison.InvariantCultureIgnoreCase), !fieldIsNull, string.Equals(fieldname, primary, StringComparison.InvariantCultureIgnoreCase));
                    newField.IsDirty = FieldTypeRequiresUpdate(row.As<string>(DataType));

                    if (UInt64.TryParse(row[DataLength].ToString(), out length))
                    {
                        newField.Length = length;
                    }
                    else if (row[DataLength].ToString() == "-1")
                    {
                        // An unlimited length, such as VARCHAR(MAX), reads as -1.
                        newField.Length = MaxLengthText;
                    }
                    else if (UInt64.TryParse(row[DataPrecision].ToString(), out length))
                    {
                        newField.Length = length;
                    }

                    table.Add(newField);
                }

                var result = table.RefreshIndexes(conn);
                if (!result.OK)
                {
                    Log($"Get Indexes failed={result.Error}");
                }
            }
            catch (TableDoesNotExistsException ex)
            {
                Logger?.LogError(ex, ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, ex.Message);
                throw;
            }

            return table;
        }

        protected static T GetScalarValue<T>(IDbConnection connection, string sql)
        {
            return GetScalarValue<T>(connection, sql, null);
        }

        protected static T GetScalarValue<T>(IDbConnection connection, string sql, Dictionary<string, object> parameters)
        {
            using (var command = new SqlCommand())
            {
                command.CommandText = sql;
                if (parameters != null)
                {
                    foreach (var param in parameters)
                    {
                        command.Parameters.AddParameterWithFixedValue(param.Key, param.Value);
                    }
                }
                command.Connection = (SqlConnection)connection;
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                return command.ExecuteScalar<T>();
            }

        }

        protected virtual string GetIdentityFieldName(IDbConnection connection, string tablename)
        {
            return GetScalarValue<string>(connection, "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = 'dbo' AND COLUMNPROPERTY(object_id(TABLE_NAME), COLUMN_NAME, 'IsIdentity') = 1 AND table_name = @par0 ORDER BY TABLE_NAME",
                new Dictionary<string, object> { { "@par0", tablename } });
        }

        public static string GetPrimaryKeyIndexName(IDbConnection conn, string tableName)
        {
            return GetScalarValue<string>(conn, "SELECT CONSTRAINT_NAME FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE WHERE OBJECTPROPERTY(OBJECT_ID(constraint_name), 'IsPrimaryKey') = 1 AND table_name = @par0",
                new Dictionary<string, object> { { "@par0", tableName } });
        }
        public static bool GetIndexIsUnique(IDbConnection conn, string tableName, string indexName)
        {
            return GetScalarValue<bool>(conn, "SELECT i.is_unique FROM sys.indexes i INNER JOIN sys.objects o ON i.object_id = o.object_id where o.name=@par0 and i.name=@par1",
                new Dictionary<string, object> { { "@par0", tableName }, { "@par1", indexName } });
        }

        public static string GetPrimaryKeyFieldName(IDbConnection conn, string tableName)
        {
            return GetScalarValue<string>(conn, "SELECT column_name FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE WHERE OBJECTPROPERTY(OBJECT_ID(constraint_name), 'IsPrimaryKey') = 1 AND table_name = @par0",
                new Dictionary<string, object> { { "@par0", tableName } });
        }

        public virtual string[] GetTableNames(IDbConnection conn)
        {
            var tables = SqlServer.GetTables(conn);
            
            return tables.ToArray();
        }

          
        public virtual ProviderResult DropTable(IDbConnection connection, iMetaDataTable metaData)
        {
            if (DisableSchemaUpdates)
            {
                throw new OrmNotAllowedToUpdateSchemaException();
            }

            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            return ExecuteQuery(connection, "DROP TABLE IF EXISTS [" + metaData.Name + "]");
        }

        public virtual ProviderResult CreateTableFromMetaData(IDbConnection connection, iMetaDataTable metaData, bool drop)
        {
            ProviderResult result = new ProviderResult(false);

            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            if (drop)
            {
                if (metaData.SystemTable)
                {
                    throw new DroppingSystemTablesNotAllowedOrmException(metaData);
                }
                Log("Dropping table " + metaData.Name);
                ExecuteQuery(connection, "DROP TABLE IF EXISTS [" + metaData.Name + "]");
            }

            if (metaData.Count > 0)
            {
                var sb = new StringBuilder()
                    .Append("CREATE TABLE [")
                    .Append(metaData.Name).Append("] (");

                int f = 0;
                foreach (var field in metaData)
                {
                    if (f++ > 0)
                    {
                        sb.Append(",\n");
                    }

                    sb.Append(GetSqlField(field));
                }
                sb.Append(")");

                var exec = ExecuteQuery(connection, sb.ToString());
                result.Set(exec);
            }
            else
            {
                Log("No fields available, not creating table");
                result.OK = false;
                result.Error = "No fields available to create a table";
            }

            return result;
        }

        public string FieldHash(iMetaDataField field)
        {
            var data = new List<string>();

            data.Add(field.Name);

            var fieldType = this.NormalizeFieldTypeForCompare(field);

            if (field.PrimaryKey)
            {
                data.Add("primarykey");
            }
            else
            {
                data.Add(fieldType.Name);
            }

            data.Add(field.NotNull ? "notnull" : "null");

            
            if (Type.GetTypeCode(fieldType) == TypeCode.String)
            {
                data.Add(NormalizeLength(field.Length).ToString());
            }
            else
            {
                data.Add("no-length");
            }

            data.Add(field.Automatically ? "autoincrement" : "noincrement");

            data.Add(!field.PrimaryKey && (fieldType.IsEnum || field.IsEnum || fieldType == typeof(int)) ? "mightbeenum" : "notenum");
            return data.Combine(":").ToLowerInvariant();
        }

        public virtual bool CompareFields(iMetaDataField sourceField, iMetaDataField databaseField)
        {
            if (sourceField == databaseField)
            {
                // references equal..
                return true;
            }

            // if primary key, name doesn't matter..
            if(sourceField.PrimaryKey || databaseField.PrimaryKey)
            {
                return true;
            }

            if(sourceField.IsDirty || databaseField.IsDirty)
            {
                return false;
            }

            var sourceHash = FieldHash(sourceField);
            var databaseHash = FieldHash(databaseField);

            if(sourceHash == databaseHash)
            {
                return true;
            }

            return false;
        }

        public Type NormalizeFieldTypeForCompare(iMetaDataField field)
        {
            if (field.IsEnum)
            {
                return typeof(int);
            }

            Type fieldType = field.FieldType.NormalizeFieldType();
            switch (Type.GetTypeCode(fieldType))
            {
                case TypeCode.Empty:
                case TypeCode.Object:
                    if (fieldType == typeof(Guid))
                    {
                        return fieldType;
                    }

                    throw new NotSupportedException();
                case TypeCode.UInt16:
                    return typeof(Int16);
                case TypeCode.UInt32:
                    return typeof(Int32);
                case TypeCode.UInt64:
                    return typeof(Int64);
                case TypeCode.Boolean:
                    return typeof(Int32);
                // FLOAT, TINYINT and NVARCHAR read back as double, byte and string.
                case TypeCode.Single:
                    return typeof(Double);
                case TypeCode.SByte:
                    return typeof(Byte);
                case TypeCode.Char:
                    return typeof(String);
                default:
                    return fieldType;
            }
        }

        public virtual ProviderResult MetaDataFieldRename(IDbConnection conn, iMetaDataTable mdt, iMetaDataField field, string newName)
        {
            if (DisableSchemaUpdates)
            {
                throw new OrmNotAllowedToUpdateSchemaException();
            }
            if(!ValidateFieldNameAllowed(newName))
            {
                throw new OrmFieldNameNotAllowedException(newName);
            }

            string sql = "EXEC sp_rename @par0, @par1, 'COLUMN'";
            var parameters = new Dictionary<string, object>
            {
                { "@par0", $"{mdt.Name}.{field.Name}" },
                { "@par1", newName }
            };

            if (Settings.DebugSql)
            {
                Log("sql=" + sql);
            }

            return ExecuteQuery(conn, sql, parameters);
        }

        public virtual ProviderResult MetaDataAddField(IDbConnection conn, iMetaDataTable mdt, iMetaDataField field)
        {
            if (DisableSchemaUpdates)
            {
                throw new OrmNotAllowedToUpdateSchemaException();
            }
            if(!ValidateFieldNameAllowed(field))
            {
                throw new OrmFieldNameNotAllowedException(field);
            }
            if(mdt.Contains(field.Name))
            {
                return MetaDataAlterField(conn, mdt, field);
            }

            var exec = ExecuteQuery(conn, "alter table [" + mdt.Name + "] add " + GetSqlField(field));
            if (exec.OK)
                mdt.Add(field);

            return exec;
        }

        public virtual ProviderResult MetaDataAlterField(IDbConnection connection, iMetaDataTable imdt, iMetaDataField field)
        {
            if (DisableSchemaUpdates)
            {
                throw new OrmNotAllowedToUpdateSchemaException();
            }
            if(!ValidateFieldNameAllowed(field))
            {
                throw new OrmFieldNameNotAllowedException(field);
            }

            var result = new ProviderResult(false);

            var indexes = new List<iMetaDataIndex>();

            foreach (var index in imdt.Indexes)
            {
                if (index.List.FirstOrDefault((f) => string.Equals(f.Name, field.Name, StringComparison.OrdinalIgnoreCase)) != null)
                {
                    indexes.Add(index);
                }
            }

            foreach (var index in indexes)
            {
                this.Indexes.Drop(imdt, index);
            }

            try
            {
                result.Sql = $"ALTER TABLE [{imdt.Name}] ALTER COLUMN {GetSqlField(field, false)}";

                result = ExecuteQuery(connection, result.Sql);

                if (!result.OK)
                {
                    throw result.Ex ?? new Exception(result.Error);
                }

                foreach (var index in indexes)
                {
                    this.Indexes.Add(imdt, index);
                }
            }
            catch (Exception ex)
            {
                // The alter failed, so the column is as it was: its indexes go back.
                if (!result.OK)
                {
                    foreach (var index in indexes)
                    {
                        this.Indexes.Add(imdt, index);
                    }
                }
                result.OK = false;
                result.Error = ex.Message;
                result.Ex = ex;
            }

            return result;
        }

        public virtual ProviderResult MetaDataDropField(IDbConnection conn, iMetaDataTable imdt, iMetaDataField field)
        {
            if (DisableSchemaUpdates)
            {
                throw new OrmNotAllowedToUpdateSchemaException();
            }

            var result = new ProviderResult(false);

            var indexes = new List<iMetaDataIndex>();

            foreach (var index in imdt.Indexes)
            {
                if (index.List.FirstOrDefault((f) => string.Equals(f.Name, field.Name, StringComparison.OrdinalIgnoreCase)) != null)
                {
                    indexes.Add(index);
                }
            }

            foreach (var index in indexes)
            {
                this.Indexes.Drop(imdt, index);
            }

            try
            {
                result = ExecuteQuery(conn, $"alter table [{imdt.Name}] DROP COLUMN [{field.Name}]");

                if (!result.OK)
                {
                    throw result.Ex ?? new Exception(result.Error);
                }
            }
            catch
            {
                foreach (var index in indexes)
                {
                    this.Indexes.Add(imdt, index);
                }
                throw;
            }

            return result;
        }

        public virtual ProviderResult MetaDataDropField(IDbConnection conn, iMetaDataTable imdt, MetaDataFieldCollection fields)
        {
            if (DisableSchemaUpdates)
            {
                throw new OrmNotAllowedToUpdateSchemaException();
            }
            var sb = new StringBuilder();
            foreach (var field in fields)
            {
                if(!imdt.Contains(field))
                {
                    throw new Exception(string.Format("Field {0} not a member of table {1}", field.StrongName, imdt.Name));
                }

                if(sb.Length > 0)
                {
                    sb.Append(", ");
                }

                sb.Append(string.Format("DROP COLUMN [{0}]", field.Name));
            }

            sb.Insert(0, string.Format("ALTER TABLE [{0}] ", imdt.Name));

            return ExecuteQuery(conn, sb.ToString());
        }

        protected virtual string GetSqlField(iMetaDataField field)
        {
            return GetSqlField(field, true);
        }

        protected virtual string GetSqlField(iMetaDataField field, bool UseIndexes)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("[{0}] ", field.Name)
              .Append(GetSqlFieldDefinition(field, UseIndexes));

            return sb.ToString();
        }
        public static bool FieldIsNtext(iMetaDataField field)
        {
            var fieldType = Type.GetTypeCode(field.FieldType);
            return ((fieldType == TypeCode.Char || fieldType == TypeCode.String) && (field.Length > MaxLengthNVarchar && field.Length <= MaxLengthNText));
        }
        public static bool FieldIsText(iMetaDataField field)
        {
            var fieldType = Type.GetTypeCode(field.FieldType);
            return ((fieldType == TypeCode.Char || fieldType == TypeCode.String) && (field.Length > MaxLengthNText && field.Length <= MaxLengthText));
        }
        public virtual UInt64 NormalizeLength(UInt64 length)
        {
            if (length <= MaxLengthNVarchar)
            {
                return length;
            }
            if (length <= MaxLengthVarchar)
            {
                return MaxLengthVarchar;
            }
            return MaxLengthText;
        }

        protected virtual string GetSqlFieldDefinition(iMetaDataField field, bool UseIndexes)
        {
            var sb = new StringBuilder();

            Type fieldType = MetadatafieldToFieldType(field);

            bool canIdentity = this.FieldIsNumber(fieldType);

            switch (Type.GetTypeCode(fieldType))
            {
                case TypeCode.Char:
                case TypeCode.String:
                    if (field.Length <= MaxLengthNVarchar)
                    {
                        sb.Append($"NVARCHAR({field.Length}) COLLATE Latin1_General_CI_AI ");
                    }
                    else
                    {
                        if (field.Length <= MaxLengthVarchar)
                        {
                            sb.Append($"VARCHAR({field.Length}) COLLATE Latin1_General_CI_AI ");
                        }
                        else
                        {
                            sb.Append("VARCHAR(MAX) COLLATE Latin1_General_CI_AI ");
                        }
                    }

                    break;
                case TypeCode.DateTime:
                    sb.Append("DATETIME");
                    break;
                case TypeCode.Boolean:
                    sb.Append("BIT");
                    break;
                case TypeCode.Byte:
                case TypeCode.SByte:
                    sb.Append("TINYINT");
                    break;
                case TypeCode.Decimal:
                    sb.Append("DECIMAL(38,10)");
                    break;
                case TypeCode.Double:
                case TypeCode.Single:
                    sb.Append("FLOAT");
                    break;
                case TypeCode.Int16:
                case TypeCode.UInt16:
                    sb.Append("SMALLINT");
                    break;
                case TypeCode.Int32:
                case TypeCode.UInt32:
                    sb.Append("INT");
                    break;
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    sb.Append("BIGINT");
                    break;
                case TypeCode.Object:
                    if (field.FieldType == typeof(Guid))
                    {
                        sb.Append("UNIQUEIDENTIFIER");
                    }
                    else
                    {
                        throw new InvalidFieldTypeException(field.Name, field.FieldType);
                    }
                    break;
                case TypeCode.Empty:
                default:
                    throw new InvalidFieldTypeException(field.Name, field.FieldType);
            }

            if (field.PrimaryKey && field.Automatically && canIdentity)
            {
                sb.Append(" IDENTITY(1,1) NOT NULL");
            }
            else
            {
                if (field.NotNull)
                {
                    sb.Append(" NOT NULL");
                }
                else
                {
                    sb.Append(" NULL");
                }
            }

            if (UseIndexes)
            {
                if (field.PrimaryKey)
                {
                    sb.Append(" PRIMARY KEY");
                }
            }

            return sb.ToString();
        }

        protected virtual Type MetadatafieldToFieldType(iMetaDataField field)
        {
            Type fieldType = field.FieldType.NormalizeFieldType();

            if (fieldType.IsEnum)
            {
                fieldType = typeof(int);
            }

            return fieldType;
        }

        public virtual bool FieldIsNumber(Type fieldType)
        {
            return NumberTypeCodes.Contains(Type.GetTypeCode(fieldType));
        }

        public virtual bool? AcceptTypeForField(iMetaDataField field, Type requestedType)
        {
            var fieldType = field.FieldType.NormalizeFieldType();
            var requestedCode = Type.GetTypeCode(requestedType.NormalizeFieldType());

            if (requestedCode == TypeCode.Boolean)
            {
                switch (Type.GetTypeCode(fieldType))
                {
                    case TypeCode.Boolean:
                    case TypeCode.Byte:
                    case TypeCode.Int16:
                    case TypeCode.UInt16:
                    case TypeCode.Int32:
                    case TypeCode.UInt32:
                    case TypeCode.Int64:
                    case TypeCode.UInt64:
                        return true; 
                    default: return false;
                }
            }

            return default(bool?);
        }

        public virtual Type NormalizeFieldType(Type requestedType)
        {
            return SqlServerCommandBase.NormalizeFieldType(requestedType);
        }
        #endregion Meta Data
    }
}
