using QuaraNo.Orm.Entities;

namespace QuaraNo.Orm
{
    /// <summary>
    /// A database provider.
    /// </summary>
    public interface iDBProvider
    {
        iDBProviderIndexes IndexProvider { get; }
    }

    /// <summary>
    /// A provider that reads indexes.
    /// </summary>
    public interface iDBProviderIndexes
    {
        iDBProviderIndexHandler Indexes { get; }

        MetaDataIndexCollection GetIndexes(IDbConnection conn, iMetaDataTable table);
    }

    /// <summary>
    /// Reads, adds and drops the indexes of a table.
    /// </summary>
    public interface iDBProviderIndexHandler
    {
        MetaDataIndexCollection GetIndexes(iMetaDataTable table);

        MetaDataIndexCollection GetIndexes(IDbConnection conn, iMetaDataTable table);

        ProviderResult Add(iMetaDataTable table, iMetaDataIndex index);

        ProviderResult Add(IDbConnection connection, iMetaDataTable table, iMetaDataIndex index);

        ProviderResult Drop(iMetaDataTable table, iMetaDataIndex index);

        ProviderResult Drop(IDbConnection connection, iMetaDataTable table, iMetaDataIndex index);
    }

    public interface IProviderFeatures
    {
        bool PrimaryKeyUpdateAllowed { get; }

        bool PrimaryKeySchemaUpdateAllowed { get; }
    }

    public class ProviderSettings
    {
        public string ConnectionString { get; set; }

        /// <summary>
        /// Logs each command's SQL and parameters.
        /// </summary>
        public bool DebugSql { get; set; }

        /// <summary>
        /// Reads a table's last change from the database's own statistics.
        /// </summary>
        public bool CheckTableLastModified { get; set; }
    }

    /// <summary>
    /// The outcome of a provider's job.
    /// </summary>
    public class ProviderResult(bool ok)
    {
        public bool OK { get; set; } = ok;

        public string Error { get; set; }

        public Exception Ex { get; set; }

        /// <summary>
        /// The SQL that ran, where it is kept.
        /// </summary>
        public string Sql { get; set; }

        public int AffectedRows { get; set; }

        /// <summary>
        /// A failure by the exception.
        /// </summary>
        public void Set(Exception ex)
        {
            OK = false;
            Ex = ex;
            Error = ex.Message;
        }

        /// <summary>
        /// Takes the outcome of another result.
        /// </summary>
        public void Set(ProviderResult other)
        {
            OK = other.OK;
            Error = other.Error;
            Ex = other.Ex;
            Sql = other.Sql;
            AffectedRows = other.AffectedRows;
        }
    }

    /// <summary>
    /// Gets each row of a fetch: its index and its values by field.
    /// </summary>
    public delegate void FetchDelegate(int index, Dictionary<iMetaDataField, object> row);

    /// <summary>
    /// A command that selects rows.
    /// </summary>
    public interface DataAccessSelect
    {
    }

    /// <summary>
    /// Maps fields onto the properties of T, by property name.
    /// </summary>
    public class EntityProjectorMapping<T> : Dictionary<iMetaDataField, string>
    {
        /// <summary>
        /// A new TTarget with each mapped property set from the field's value.
        /// </summary>
        public TTarget FromDictionary<TTarget>(Dictionary<iMetaDataField, object> values) where TTarget : T, new()
        {
            var target = new TTarget();
            foreach (var map in this)
            {
                if (values.TryGetValue(map.Key, out var value))
                {
                    var property = typeof(TTarget).GetProperty(map.Value);
                    property.SetValue(target, property.PropertyType.ConvertTo(value));
                }
            }

            return target;
        }
    }

    public static class MetaDataFieldExtensions
    {
        /// <summary>
        /// The table's own field behind an alias field; any other field as it is.
        /// </summary>
        public static iMetaDataField NormalizeEntityField(this iMetaDataField field)
        {
            return field is iMetaDataAliasField alias ? alias.AliasedField : field;
        }
    }

    /// <summary>
    /// The base of a provider's SQL commands.
    /// </summary>
    public abstract class ProviderCommandBase
    {
        /// <summary>
        /// The value came from the database.
        /// </summary>
        protected bool IsDataSourceValue(FieldValue value)
        {
            return value.IsDataSourceValue;
        }

        /// <summary>
        /// A copy of the condition whose fields of the aliased table are the alias table's fields.
        /// </summary>
        protected ICondition RewriteConditionsToAliasTable(ICondition condition, iMetaDataTable alias)
        {
            switch (condition)
            {
                case ConditionCollection collection:
                    var copy = new ConditionCollection(collection.Select(c => RewriteConditionsToAliasTable(c, alias)).ToArray());
                    copy.Where = collection.Where;
                    return copy;
                case Condition single:
                    var aliased = (alias as MetaDataAliasTable)?.AliasedTable;
                    return single.RewriteFields(f => f != null && f.Parent == aliased ? alias[f.Name] : f);
                default:
                    return condition;
            }
        }
    }
}
