using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using QuaraNo.Common;
using QuaraNo.Common.Convert;

namespace QuaraNo.Orm.SqlServer.Extensions;

public static class iDBProviderExtensions
{
    private static string NormalizeStoredProcedureName(this string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            // Both null and empty names end up here.
            throw new NullReferenceException();
        }

        // Normalize Sql Server parameter names.
        // Sql Server accepts parameters in stored procedures without the `@` prefix
        // and also with `@` prefix
        return name.StartsWith("@") ? name.Substring(1) : name;
    }
    
    public static DataSet ExecuteStoredProcedure(this SqlServerProvider provider, string storedProcedure, Dictionary<string, object> parameters)
    {
        var ds = new DataSet();

        // Disposing the connection when the using block ends closes it, so each call opens and
        // closes its own connection.
        using (var conn = provider.Connection)
        {
            conn.Open();

            using (SqlCommand command = new SqlCommand(storedProcedure, conn))
            {
                command.CommandType = CommandType.StoredProcedure;
                // Sixty seconds is used in place of the SqlCommand default of thirty.
                command.CommandTimeout = 60;

                //If parameters supplied create the parameters and add them to the command
                if (!parameters.IsEmpty())
                {
                    foreach (var param in parameters)
                    {
                        // Keys are given without the @ prefix; a key that already starts with @
                        // would produce a name with two of them. A null value is sent as DBNull.
                        command.Parameters.AddWithValue("@" + param.Key, param.Value ?? DBNull.Value);
                    }
                }

                if (provider.Settings.DebugSql)
                {
                    provider.DebugCommand(command);
                }

                using (SqlDataAdapter sda = new SqlDataAdapter())
                {
                    sda.SelectCommand = command;
                    // Fill adds one table to the DataSet for each result set the procedure
                    // returns, named Table, Table1 and so on.
                    sda.Fill(ds);
                }
            }
        }

        return ds;
    }

    /// <summary>
    /// Get Stored procedure parameters schema from the database.
    /// </summary>
    /// <param name="provider">A Sql Server provider with database connection</param>
    /// <param name="procedureName">The name of the stored procedure without any prefixes</param>
    public static StoredProcedureSchema GetStoredProcedureSchema(this SqlServerProvider provider, string procedureName)
    {
        StoredProcedureSchema procedureSchema = null;

        using var conn = (SqlConnection)provider.DbConnection;
        conn.Open();

        using var command = new SqlCommand("sp_procedure_params_rowset", conn);
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.AddWithValue("@procedure_name", procedureName);

        using var reader = command.ExecuteReader();

        // Check if result has rowset
        if (reader.HasRows)
        {
            procedureSchema = new StoredProcedureSchema();
            procedureSchema.Name = procedureName;

            int parameterNameOrdinal = reader.GetOrdinal("PARAMETER_NAME");
            int charMaxLengthOrdinal = reader.GetOrdinal("CHARACTER_MAXIMUM_LENGTH");
            int dataTypeOrdinal = reader.GetOrdinal("TYPE_NAME");
            int isNullableOrdinal = reader.GetOrdinal("IS_NULLABLE");
            int precisionOrdinal = reader.GetOrdinal("NUMERIC_PRECISION");
            int directionOrdinal = reader.GetOrdinal("PARAMETER_TYPE");
            int scaleOrdinal = reader.GetOrdinal("NUMERIC_SCALE");
            int positionOrdinal = reader.GetOrdinal("ORDINAL_POSITION");

            while (reader.Read())
            {
                var parameter = new StoredProcedureParameter();
                // Positions come from the rowset, so list order follows row order rather than
                // Position.
                parameter.Position = reader.GetValue(positionOrdinal).To<int>();
                // The rowset reports names with the @ prefix; stripping it lets these names be
                // passed back as dictionary keys to ExecuteStoredProcedure, which adds the prefix
                // again.
                parameter.Name = reader.GetString(parameterNameOrdinal).NormalizeStoredProcedureName();
                parameter.DataType = reader.GetString(dataTypeOrdinal);
                // A TYPE_NAME with no SqlDbType member of the same name, ignoring case (numeric,
                // for one), leaves dbType null.
                parameter.dbType = Enum.TryParse(parameter.DataType, true, out SqlDbType dbType) ? dbType : null;
                parameter.ValueType = SqlServerProvider.ConvertFieldType(parameter.DataType);
                parameter.Nullable = reader.GetBoolean(isNullableOrdinal);

                // PARAMETER_TYPE is read as a 16-bit value; codes 1 to 4 map to the four
                // directions, and any other code leaves Direction null.
                int direction = reader.GetInt16(directionOrdinal);
                switch (direction)
                {
                    case 1:
                        parameter.Direction = ParameterDirection.Input;
                        break;
                    case 2:
                        parameter.Direction = ParameterDirection.Output;
                        break;    
                    case 3:
                        parameter.Direction = ParameterDirection.InputOutput;
                        break;
                    case 4:
                        parameter.Direction = ParameterDirection.ReturnValue;
                        break;
                }

                parameter.Precision = reader.GetValue(precisionOrdinal).To<int?>();
                // The column is null for non-character types, which leaves Size null.
                parameter.Size = reader.GetValue(charMaxLengthOrdinal).To<int?>();
                parameter.Scale = reader.GetValue(scaleOrdinal).To<int?>();

                // The list is created lazily, so Parameters stays null only when the reader has no
                // rows, in which case the method returns null instead of a schema.
                if (procedureSchema.Parameters == null)
                {
                    procedureSchema.Parameters = new List<StoredProcedureParameter>();
                }

                procedureSchema.Parameters.Add(parameter);
            }
        }

        return procedureSchema;
    }
}
