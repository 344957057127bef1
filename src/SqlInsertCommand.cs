/*
 * Builds a parameterized INSERT for one table from a collection of field values. BuildCommand
 * walks the table's fields in order and decides which ones to include. It hands each included
 * field to AddField, which appends the column text and the value text to two parallel builders and
 * adds any parameter to the same command.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Data.Common;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Orm.SqlServer
{
	public class SqlInsertCommand : SqlServerCommandBase
	{
		private iMetaDataTable _table = null;

		public SqlInsertCommand(SqlServerProvider provider, iMetaDataTable MetaData, FieldValueCollection values)
			: base()
		{
			_provider = provider;
			_table = MetaData;
			Values = values;
		}

		public FieldValueCollection Values { get; set; }

		override public SqlCommand BuildCommand()
		{
			SqlCommand command = new SqlCommand();
			StringBuilder sql = new StringBuilder();
			var fields = new StringBuilder();
			var values = new StringBuilder();
			int counter = 0;

			sql.AppendFormat("INSERT INTO {0} ", Quote(_table));

			foreach (iMetaDataField imdf in _table.Cast<iMetaDataField>())
			{
				FieldValue fv = Values[imdf];

				var value = fv?.Value;
				
				// Ordinary columns are always written. Key or automatic columns are written only
				// when their value is dirty and not a data-source value; with no value entry they
				// are left out.
				if ((!imdf.PrimaryKey && !imdf.Automatically) || (fv != null && fv.IsDirty && !IsDataSourceValue(fv)))
				{
					// The counter rises only for included fields, so the first written column gets
					// no leading comma even when fields before it were skipped, and the two lists
					// stay aligned.
					if (counter++ > 0)
					{
						fields.Append(", ");
						values.Append(", ");
					}
					AddField(command, imdf, value, fields, values);
				}
			}

			sql.Append("(").Append(fields.ToString()).Append(") VALUES (").Append(values.ToString()).Append(")");

			command.CommandText = sql.ToString();

			return command;
		}

		/// <summary>
		/// Chooses the value rendering by type: raw expression text, a rendered SQL expression,
		/// another column reference, a literal null, or else a bound parameter. Only the parameter
		/// branch returns a name; every other branch returns null.
		/// </summary>
		virtual protected string AddField(SqlCommand command, iMetaDataField imdf, object value, StringBuilder fieldStr, StringBuilder valueStr)
		{
			if (value is FieldValueExpression expression)
			{
				fieldStr.Append(Quote(imdf, true));
				valueStr.Append(expression.Expression);
			}
			else if (value is SqlExpression sqlExpression)
			{
				string param = RenderSqlExpression(command, sqlExpression);
				fieldStr.Append(Quote(imdf));
				valueStr.Append(param);
			}
			else if (value is iMetaDataField field)
			{
				fieldStr.Append(Quote(imdf, true));
				valueStr.Append(Quote(field, true));
			}
			else if (value is ConditionValueFieldReference reference)
			{
				fieldStr.Append(Quote(imdf, true));
				valueStr.Append(Quote(reference.Field, true));
			}
			else if (value == null || value == DBNull.Value)
			{
				fieldStr.Append(Quote(imdf, true));
				valueStr.Append("null");
			}
			else
			{
				string param = AddParameter(command, imdf, value);

				fieldStr.Append(Quote(imdf, true));
				valueStr.Append(param);

				return param;
			}
			return null;
		}
	}

}
