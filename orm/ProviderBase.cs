using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Orm
{
    /// <summary>
    /// The base of the database providers: settings, logging, and saving entities through the
    /// provider's own insert and update.
    /// </summary>
    public abstract class ProviderBase
    {
        protected readonly string _parameterPrefix;

        protected iMetaDataCollectionProvider _MetaDataCollection;

        protected ProviderBase(string parameterPrefix)
        {
            _parameterPrefix = parameterPrefix;
        }

        public ProviderSettings Settings { get; set; } = new ProviderSettings();

        public IProviderFeatures Features { get; set; }

        public ILogger Logger { get; set; }

        public abstract string ConnectionString { get; }

        /// <summary>
        /// While set, no table, field or index is created, changed or dropped.
        /// </summary>
        public bool DisableSchemaUpdates { get; set; }

        public void Log(string message)
        {
            Logger?.LogInformation(message);
        }

        /// <summary>
        /// Logs the command's SQL and its parameters.
        /// </summary>
        public void DebugCommand(IDbCommand command)
        {
            var text = new StringBuilder("sql=").Append(command.CommandText);
            foreach (IDbDataParameter parameter in command.Parameters)
            {
                text.Append($"\n{parameter.ParameterName}={parameter.Value}");
            }

            Log(text.ToString());
        }

        public void UpdateCommandTimeout(IDbConnection connection, IDbCommand command, QueryCommandTimeout commandTimeout)
        {
            if (commandTimeout != null)
            {
                command.CommandTimeout = commandTimeout.Seconds;
            }
        }

        /// <summary>
        /// Sets an entity's field to a value read from the database.
        /// </summary>
        protected void SetDataSourceValue(iEntity entity, iMetaDataField field, object value)
        {
            var fieldValue = entity.Values[field];
            fieldValue.SetValueAsType(value);
            SetDataSourceValue(fieldValue);
        }

        /// <summary>
        /// Marks a value as one that came from the database.
        /// </summary>
        protected void SetDataSourceValue(FieldValue value)
        {
            value.IsDataSourceValue = true;
        }

        /// <summary>
        /// Gives each null value whose field has a default its default.
        /// </summary>
        protected void SetDefaultValues(iMetaDataTable metaData, FieldValueCollection values)
        {
            foreach (var field in metaData.Where(f => f.GetDefault != null))
            {
                var value = values[field];
                if (value != null && value.isNull)
                {
                    value.SetValueAsType(field.GetDefault());
                }
            }
        }

        /// <summary>
        /// The type a selected field's value converts to: bool for a null test, DateTime for a
        /// date, int for a count, else the field's type.
        /// </summary>
        public Type GetConversionType(iMetaDataField field)
        {
            switch (field)
            {
                case MetaDataFieldWithConversion conversion:
                    return conversion.Conversion == FieldConversion.ONLY_DATE ? typeof(DateTime) : typeof(bool);
                case MetaDataFieldWithAggregation aggregation when aggregation.Aggregation == FieldAggregation.COUNT || aggregation.Aggregation == FieldAggregation.DISTINCT_COUNT:
                    return typeof(int);
                default:
                    return field.GetRealType();
            }
        }

        /// <summary>
        /// A field name is a letter or underscore, then letters, digits or underscores.
        /// </summary>
        public bool ValidateFieldNameAllowed(string name)
        {
            return name != null && Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$");
        }

        public bool ValidateFieldNameAllowed(iMetaDataField field)
        {
            return ValidateFieldNameAllowed(field.Name);
        }

        /// <summary>
        /// Saves an entity: one whose primary key value did not come from the database is
        /// inserted, its identity read back; else its dirty fields are updated.
        /// </summary>
        public virtual ProviderResult Save(IDbConnection connection, QueryCommandTimeout commandTimeout, iEntity entity)
        {
            var result = new ProviderResult(false);
            var key = entity.Values[entity.MetaDataTable.PrimaryKey];
            if (key != null && key.IsDataSourceValue)
            {
                SqlUpdate(connection, commandTimeout, entity.MetaDataTable, entity.Values, result);
            }
            else
            {
                SqlInsert(connection, commandTimeout, entity.MetaDataTable, entity.Values, result);
            }

            if (result.OK)
            {
                entity.ResetDirty();
            }

            return result;
        }

        protected abstract void SqlInsert(IDbConnection connection, QueryCommandTimeout commandTimeout, iMetaDataTable metaData, FieldValueCollection values, ProviderResult result);

        protected abstract void SqlUpdate(IDbConnection connection, QueryCommandTimeout commandTimeout, iMetaDataTable metaData, FieldValueCollection values, ProviderResult result);
    }
}
