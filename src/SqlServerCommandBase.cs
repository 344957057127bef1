/*
 * Turns query-model objects into SQL Server text: join clauses, WHERE conditions, GROUP BY and
 * ORDER BY lists, COALESCE lists and small expression functions. Each method returns a text
 * fragment. Values that are not field references or raw expressions are added as parameters on the
 * SqlCommand passed in. Parameter names come from that command's current parameter count, so a
 * fragment has to be rendered into the command that will run it, and the order of calls decides
 * the numbering. ParseConditions is the central dispatcher: it sends each condition, by its exact
 * runtime type, to ParseConditionExpression, ParseMatchCondition, ParseConditionFieldEqual or
 * ParseCondition, and it recurses into nested collections. ParseJoin uses it for ON clauses and
 * builds subquery joins with a SqlSelectCommand that writes into the same command.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using QuaraNo.Common;
using QuaraNo.Orm.Entities;
using QuaraNo.Orm.Exceptions;

namespace QuaraNo.Orm.SqlServer
{
    /// <summary>
    /// Base SQL Server command class, used with all SELECT / UPDATE / REMOVE / INSERT / REPLACE
    /// </summary>
    public abstract partial class SqlServerCommandBase : ProviderCommandBase
    {
        /// <summary>
        /// Counter for generated subquery aliases on this instance. It is pre-incremented, so the
        /// first generated alias is alias1. Joins that supply their own TableAlias leave it
        /// unchanged.
        /// </summary>
        protected int aliasCounter;

        /// <summary>
        /// Handed to every SqlSelectCommand created for a subquery join, so subqueries render with
        /// the same provider.
        /// </summary>
        protected SqlServerProvider _provider { get; set; }
        /// <summary>
        /// Access to the Query object passed to the command
        /// </summary>
        public Query Query { get; set; }

        /* ****************************************************************************************
         * PUBLIC FUNCTIONS ***********************************************************************
         * ****************************************************************************************/

        /// <summary>
        /// Render a table connection for SQL server
        /// </summary>
        /// <param name="table"></param>
        /// <returns>[TABLE_NAME]</returns>
        public string Quote(iMetaDataTable table)
        {
            // The name is placed between square brackets as it stands; a table named Orders gives
            // [Orders].
            return string.Format("[{0}]", table.Name);
        }
        
        /// <summary>
        /// Render a field name connection for SQL server
        /// </summary>
        /// <param name="field"></param>
        /// <returns>[FIELD_NAME]</returns>
        public string Quote(iMetaDataField field)
        {
            return string.Format("[{0}]", field.Name);
        }
        
        /// <summary>
        /// Render a table.field connection for SQL server
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="field"></param>
        /// <returns>[TABLE_NAME].[FIELD_NAME]</returns>
        public string Quote(string tableName, iMetaDataField field)
        {
            // Passes the field's bare Name on, so field.Parent is not consulted. The table part is
            // whatever name the caller gives, such as a subquery alias.
            return Quote(tableName, field.Name);
        }

        public string Quote(string tableName, string fieldName)
        {
            // For example, ("alias1", "CustomerId") gives [alias1].[CustomerId].
            return string.Format("[{0}].[{1}]", tableName, fieldName);
        }
        /// <summary>
        /// Render a field name either as a strong name (table.name) or a normal name.
        /// </summary>
        /// <param name="field"></param>
        /// <param name="strongname"></param>
        /// <returns></returns>
        public string Quote(iMetaDataField field, bool strongname)
        {
            // Alias fields are tested first, so strongname has no effect on them and they are
            // always written as [Name].
            if (field is iMetaDataAliasField)
                return string.Format("[{0}]", field.Name);

            // A field without a Parent falls back to the bare name even when strongname is set.
            // Field Id of table Orders gives [Orders].[Id] with strongname and [Id] without it.
            if (strongname && field.Parent != null)
            {
                return string.Format("[{0}].[{1}]", field.Parent.Name, field.Name);
            }
            else
            {
                return string.Format("[{0}]", field.Name);
            }
        }

        /// <summary>
        /// Render a table name connection for SQL server
        /// </summary>
        /// <param name="fieldname"></param>
        /// <returns>[TABLE_NAME]</returns>
        public string Quote(string fieldname)
        {
            return string.Format("[{0}]", fieldname);
        }
        /// <summary>
        /// Convent a Built in Join condition to a SQL Server Join condition string
        /// </summary>
        /// <param name="jc"></param>
        /// <returns></returns>
        public static string JoinConditionToString(eJoinCondition jc)
        {
            // EQUAL and any unlisted value both give "=". The word operators carry surrounding
            // spaces so they do not fuse with the operands; the symbols sit directly between them.
            switch (jc)
            {
                case eJoinCondition.REGEX_MATCH:
                    return " REGEXP ";

                case eJoinCondition.REGEX_NOT_MATCH:
                    return " NOT REGEXP ";

                case eJoinCondition.NOTEQUAL:
                    return "!=";

                case eJoinCondition.EQUAL:
                default:
                    return "=";
            }
        }
        /// <summary>
        /// Build a query join
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="queryJoin"></param>
        protected virtual void RenderQueryJoin(SqlCommand command, StringBuilder sql, QueryJoin queryJoin)
        {
            // The subquery is rendered into the same command, so its parameters take the next
            // @parN names after the outer query's. Item1 is the subquery text. Item2 is searched
            // as key/value pairs: the Value is compared with the join field and the Key is used as
            // the column name.
            var subQuery = new SqlSelectCommand(_provider, queryJoin.Query).RenderQuery(command);
            // Without an explicit alias, a numbered one is made, e.g. alias1 for the first
            // generated alias and alias2 for the next.
            var tableAlias = queryJoin.TableAlias ?? "alias" + ++aliasCounter;
            // When no pair matches, FirstOrDefault yields the default pair with a null Key, which
            // the next check turns into an OrmException.
            var field = subQuery.Item2.FirstOrDefault(m => m.Value == queryJoin.JoinField);
            if (field.Key == null)
                throw new OrmException("Subquery join field not found");
            // Produces, for example, "(SELECT ...) alias1 ON [alias1].[CustomerId]=[Orders].[Id]
            // ", with the subquery column on the left and the outer field, qualified by its table
            // name, on the right.
            sql.Append($"({subQuery.Item1}) {tableAlias} ON {Quote(tableAlias, fieldName: field.Key)}={Quote(queryJoin.SubQueryField, true)} ");
        }
        /// <summary>
        /// Build a Join object
        /// </summary>
        /// <param name="Table"></param>
        /// <param name="JoinColl"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        protected string ParseJoin(SqlCommand command, iMetaDataTable Table, JoinCollection JoinColl)
        {
            // Holds the tables already in the query; each joined table is added to it, so a later
            // Join picks its table against all of them.
            var before = new List<iMetaDataTable> { Table };
            StringBuilder sql = new StringBuilder();
            // A null collection yields an empty string. Otherwise the entries are separated by one
            // space, and each starts with its join keyword followed by its table and ON part.
            if (JoinColl != null)
            {
                foreach (IQueryJoin query in JoinColl)
                {
                    if (sql.Length > 0) sql.Append(" ");

                    // An unlisted join type writes no keyword, so that entry contributes only its
                    // table and ON text.
                    switch (query.Type)
                    {
                        case JoinType.INNER:
                            sql.Append("INNER JOIN ");
                            break;

                        case JoinType.LEFT:
                            sql.Append("LEFT JOIN ");
                            break;

                        case JoinType.RIGHT:
                            sql.Append("RIGHT JOIN ");
                            break;

                        default:
                            break;
                    }

                    // A subquery join is rendered entirely by RenderQueryJoin and is not added to
                    // before. A later Join therefore never treats a subquery as the table already
                    // present.
                    if (query is QueryJoin qj)
                    {
                        RenderQueryJoin(command, sql, qj);
                        continue;
                    }

                    // A condition join names its table directly, so no side has to be chosen as in
                    // the Join branch below.
                    if (query is IQueryConditionJoin qci)
                    {
                        var table = qci.Table;

                        if (table is MetaDataAliasTable aliasTable)
                        {
                            // An alias table is written as the real table followed by its alias;
                            // table Customer aliased as c2 gives [Customer] c2.
                            sql.Append(Quote(aliasTable.AliasedTable)).Append(" ").Append(aliasTable.Name);
                        }
                        else
                        {
                            sql.Append(Quote(table));
                        }

                        // A single condition is wrapped in a new collection, so ParseConditions
                        // can render both forms the same way.
                        ConditionCollection localconds = qci.Condition as ConditionCollection ?? new ConditionCollection(qci.Condition);

                        string cond = ParseConditions(command, localconds);
                        sql.Append(" ON (").Append(cond).Append(")");
                        // Recording the table lets a later Join see it as already present in the
                        // query.
                        before.Add(table);
                        continue;
                    }

                    if (query is Join join)
                    {
                        // The table that is not yet in the query is the one joined. With FROM
                        // Orders and Join(Orders.CustomerId, Customers.Id), Column1's table Orders
                        // is in before, so Customers is joined. If neither parent is present,
                        // Column1's table is used.
                        var jointable = before.Contains(join.Column1.Parent) ? join.Column2.Parent : join.Column1.Parent;

                        if (jointable is MetaDataAliasTable aliasJoinTable)
                        {
                            sql.Append(Quote(aliasJoinTable.AliasedTable)).Append(" ").Append(aliasJoinTable.Name).Append(" ");
                        }
                        else
                        {
                            sql.Append(Quote(jointable)).Append(" ");
                        }
                        // Adding the joined table allows a later Join that points back at it to
                        // choose its other side.
                        before.Add(jointable);
                        
                        // The ON part is written as Column2, operator, Column1, both
                        // table-qualified, e.g. ON [Customers].[Id]=[Orders].[CustomerId].
                        sql.Append("ON ").Append(Quote(join.Column2, true)).Append(JoinConditionToString(join.JoinCondition))
                            .Append(Quote(join.Column1, true)).Append(" ");

                        if (join.ConditionCollection != null && join.ConditionCollection.Count > 0)
                        {
                            string addonconds = ParseConditions(command, join.ConditionCollection);
                            if (addonconds.Length > 0)
                            {
                                // Extra conditions are linked to the column match by the
                                // collection's own Where: "and" gives AND and anything else gives
                                // OR. They are bracketed so their inner AND/OR stay grouped.
                                sql.Append(join.ConditionCollection.Where == WhereCondition.and ? " AND " : " OR ");
                                sql.Append("(").Append(addonconds).Append(")");
                            }
                        }
                    }
                }
            }
            return sql.ToString();
        }

        /// <summary>
        /// Render the GROUP BY string
        /// </summary>
        /// <returns></returns>
        protected virtual string ParseGroupBy(SqlCommand command, Query query)
        {
            // Whenever the query has any join, the GROUP BY path is taken even if no explicit
            // groups exist.
            bool needgroup = !query.Joins.IsEmpty();
            GroupBy groupby = query.GroupBy;
            if (needgroup || (groupby != null && groupby.Count > 0))
            {
                var s = new StringBuilder();

                // objs collects the fields named by the explicit groups, or the fields found among
                // a group's COALESCE clauses. With joins, the plain MetaDataField entries of the
                // select list are appended after them.
                var objs = new List<iMetaDataField>();
                if (groupby.Count > 0)
                {
                    foreach (var group in groupby.ToList())
                    {
                        if (group.clauses.IsEmpty())
                            objs.Add(group.field);
                        else
                        {
                            objs.AddNotNull(group.clauses.OfType<iMetaDataField>());
                        }
                    }
                }
                if (needgroup)
                    objs.AddRange(query.Fields.ToList().Where(f=>f is MetaDataField).Except(objs));

                // The output text is built from the groupby entries alone. objs is read only in
                // the CAST test further down, so select fields added to it do not appear in this
                // text.
                foreach (var group in groupby.ToList())
                {
                    if (s.Length > 0) s.Append(", ");
                    if (!group.clauses.IsEmpty())
                    {
                        // A group with clauses renders as COALESCE(...) through ParseCoalesce,
                        // which may add parameters for literal clause values.
                        s.Append(ParseCoalesce(command, group.clauses));
                    }
                    else if (group.field is MetaDataFieldWithAggregation m)
                    {
                        // Same mapping as AppendAggregatorExpression: the StrongName, unquoted,
                        // goes inside the function. DISTINCT_COUNT gives COUNT(DISTINCT(name)),
                        // and an unlisted aggregation throws NotImplementedException.
                        switch (m.Aggregation)
                        {
                            case FieldAggregation.SUM:
                                s.AppendFormat("SUM({0})", m.StrongName);
                                break;
                            case FieldAggregation.DISTINCT:
                                s.AppendFormat("DISTINCT({0})", m.StrongName);
                                break;
                            case FieldAggregation.DISTINCT_COUNT:
                                s.AppendFormat("COUNT(DISTINCT({0}))", m.StrongName);
                                break;
                            case FieldAggregation.COUNT:
                                s.AppendFormat("count({0})", m.StrongName);
                                break;
                            case FieldAggregation.MAX:
                                s.AppendFormat("MAX({0})", m.StrongName);
                                break;
                            case FieldAggregation.MIN:
                                s.AppendFormat("MIN({0})", m.StrongName);
                                break;
                            default:
                                throw new NotImplementedException();
                        }
                    }
                    else if (group.field is MetaDataFieldWithConversion fieldWithConversion)
                    {
                        // IS_NULL and IS_NOT_NULL become 0/1 CASE expressions, and ONLY_DATE drops
                        // the time part with CONVERT(date, ...). This matches
                        // AppendMetaDataFieldWithConversion.
                        switch (fieldWithConversion.Conversion)
                        {
                            case FieldConversion.IS_NULL:
                                s.AppendFormat("CASE WHEN {0} IS NULL THEN 1 ELSE 0 END", fieldWithConversion.StrongName);
                                break;
                            case FieldConversion.IS_NOT_NULL:
                                s.AppendFormat("CASE WHEN {0} IS NOT NULL THEN 1 ELSE 0 END", fieldWithConversion.StrongName);
                                break;
                            case FieldConversion.ONLY_DATE:
                                s.AppendFormat("CONVERT(date, {0})", fieldWithConversion.StrongName);
                                break;
                            default:
                                throw new NotImplementedException();
                        }
                    }
                    else if (group.field is MetaDataExpression metaDataExpression)
                    {
                        // Expression fields are written as their raw text, with no quoting or
                        // parameters.
                        s.Append(metaDataExpression.ValueExpression);
                    }
                    else
                    {
                        // UseStrongFieldNames chooses StrongName or Name. Neither is
                        // bracket-quoted here, unlike the output of Quote.
                        string fieldname = (groupby.UseStrongFieldNames) ? group.field.StrongName : group.field.Name;
                        // Both CAST branches write the same text. Any string field longer than
                        // 8000 is cast to VARCHAR(MAX): length 10000 gives CAST(name AS
                        // VARCHAR(MAX)), while length 8000 is written plainly.
                        if (needgroup && !objs.Contains(group.field) && group.field.FieldType == typeof(string) && group.field.Length > 8000)
                        {
                            s.AppendFormat("CAST({0} AS VARCHAR(MAX))", fieldname);
                        }
                        else if (group.field.FieldType == typeof(string) && group.field.Length > 8000)
                        {
                            s.AppendFormat("CAST({0} AS VARCHAR(MAX))", fieldname);
                        }
                        else
                        {
                            s.Append(fieldname);
                        }
                    }
                }

                return s.ToString();
            }

            // With no joins and no groups the result is empty, which lets the caller leave out
            // GROUP BY.
            return string.Empty;
        }

        /// <summary>
        /// Convert a ConditionType to a SQL Server command string. eg VOLE = 'LIKE'
        /// </summary>
        /// <param name="condition"></param>
        public string ConditionTypeToString(ConditionType condition)
        {
            string c = "";

            // The word operators are padded with spaces while the symbols are not, e.g.
            // [T].[A]=@par0 against [T].[A] LIKE @par0. ISNULL/NULL and ISNOTNULL/NOTNULL are
            // synonyms. Any unlisted type throws UnknownConditionTypeException.
            switch (condition)
            {
                case ConditionType.VOLE:
                    c = " LIKE ";
                    break;

                case ConditionType.EQUAL:
                    c = "=";
                    break;

                case ConditionType.NOTEQUAL:
                    c = "<>";
                    break;

                case ConditionType.GREATERTHAN:
                    c = ">";
                    break;

                case ConditionType.GREATERTHANOREQUAL:
                    c = ">=";
                    break;

                case ConditionType.SMALLERTHAN:
                    c = "<";
                    break;

                case ConditionType.SMALLERTHANOREQUAL:
                    c = "<=";
                    break;

                case ConditionType.NOTIN:
                    c = " NOT IN ";
                    break;

                case ConditionType.IN:
                    c = " IN ";
                    break;

                case ConditionType.ISNULL:
                case ConditionType.NULL:
                    c = " IS NULL ";
                    break;

                case ConditionType.ISNOTNULL:
                case ConditionType.NOTNULL:
                    c = " IS NOT NULL ";
                    break;

                case ConditionType.REGEX_MATCH:
                    c = " REGEXP ";
                    break;

                case ConditionType.REGEX_NOTMATCH:
                    c = " NOT REGEXP ";
                    break;

                default:
                    throw new UnknownConditionTypeException();
            }

            return c;
        }

        /// <summary>
        /// Parse conditions in a ConditionCollection object
        /// </summary>
        /// <param name="command">SqlCommand to append variables to</param>
        /// <param name="conditions">ConditionCollection containing the conditions to convert</param>
        /// <returns></returns>
        protected string ParseConditions(SqlCommand command, ConditionCollection conditions)
        {
            // Pieces are joined using the Where of the piece being appended, so the first piece's
            // Where is never used. Conditions A(and), B(or), C(and) give "A OR B AND C". A piece
            // that renders empty is skipped together with its connector.
            StringBuilder sb = new StringBuilder();
            string condition;
            
            foreach (ICondition loc in conditions)
            {
                // Types are compared exactly, so a subclass of any listed type falls through to
                // ParseCondition in the last branch.
                var type = loc.GetType();
                if (type == typeof(ConditionCollection))
                {
                    // This is a nasty hack, we don't know if any of the nested conditions will
                    // actually return a string value.  If they don't, then we may have situations
                    // where you get SQL errors that state what is before or after this collection
                    // has an incorrect syntax, such as 'a AND AND b' or 'a OR AND b'.
                    //
                    // It's possible to always ignore conditions for collections with 0 items, but
                    // it's difficult to know if a ConditionCollection that has nested conditions 
                    // within it will need the 'AND' or 'OR', since we privately generate and concatenate 
                    // the conditions before knowing if its possible to render them, or what the
                    // state of the condition value will be.
                    if (((ConditionCollection)loc).Count > 0)
                    {
                        // The nested collection renders into the same command and is then wrapped
                        // in parentheses with a trailing space.
                        condition = ParseConditions(command, (ConditionCollection)loc);

                        if (condition.Length > 0)
                        {
                            if (sb.Length > 0)
                                sb.Append((loc.Where == WhereCondition.and ? " AND " : " OR "));

                            sb.Append("(").Append(condition).Append(") ");
                        }
                    }
                }
                else if (type == typeof(ConditionExpression))
                {
                    condition = ParseConditionExpression(command, (ConditionExpression)loc);
                    if (condition.Length > 0)
                    {
                        if (sb.Length > 0)
                            sb.Append((loc.Where == WhereCondition.and ? " AND " : " OR "));
                        sb.Append(condition);
                    }
                }
                else if (type == typeof(ConditionMatch))
                {
                    condition = ParseMatchCondition(command, (ConditionMatch)loc);
                    if (condition.Length > 0)
                    {
                        if (sb.Length > 0)
                            sb.Append((loc.Where == WhereCondition.and ? " AND " : " OR "));
                        sb.Append(condition);
                    }
                }
                else if (type == typeof(ConditionFieldEqual))
                {
                    condition = ParseConditionFieldEqual(command, loc as ConditionFieldEqual);
                    if (condition.Length > 0)
                    {
                        if (sb.Length > 0)
                            sb.Append((loc.Where == WhereCondition.and ? " AND " : " OR "));
                        sb.Append(condition);
                    }
                }
                else
                {
                    // Plain conditions are handled by ParseCondition, which applies no case
                    // forcing.
                    condition = ParseCondition(command, loc);
                    if (condition.Length > 0)
                    {
                        if (sb.Length > 0)
                            sb.Append((loc.Where == WhereCondition.and ? " AND " : " OR "));
                        sb.Append(condition);
                    }
                }
            }

            return sb.ToString();
        }

        protected virtual string AddParameter(SqlCommand command, object Value)
        {
            // The value's runtime type selects the conversion, so Value must not be null here.
            return AddParameter(command, Value.GetType(), Value);
        }

        protected virtual string AddParameter(SqlCommand command, iMetaDataField imdf, object Value)
        {
            // The field's declared type is used instead of the value's own type, which lets
            // AddParameter convert the value toward the column type.
            return AddParameter(command, imdf.FieldType, Value);
        }

        protected virtual string AddParameter(SqlCommand command, FieldValue Value)
        {
            // A FieldValue marked as null is sent as DBNull.Value instead of its stored Value.
            return AddParameter(command, Value.MetaData.FieldType, Value.isNull ? System.DBNull.Value : Value.Value);
        }

        protected virtual string AddParameter(SqlCommand command, Type type, object value)
        {
            // The name is taken from the current parameter count, and every branch below adds
            // exactly one parameter. Names therefore run @par0, @par1 and so on across all
            // rendering into this command.
            string name = $"@par{command.Parameters.Count}";

            // ParseCondition passes FieldValue objects through the field overload, which arrives
            // here as a plain object, so the raw value is taken out.
            if (value is FieldValue fieldValue) value = fieldValue.Value;

            if (type == typeof(Enum) && value != null)
            {
                // Applies only when the requested type is System.Enum itself; the value is
                // converted and sent as an int.
                command.Parameters.AddParameterWithFixedValue(name, (int)ConvertValue.ConvertTo(type, value));
            }
            else if (type == typeof(string) && value is Enum)
            {
                // An enum value aimed at a string column is sent as its name; a value Red of some
                // enum sends "Red".
                command.Parameters.AddParameterWithFixedValue(name, value.ToString());
            }
            else if (type == typeof(Guid))
            {
                // Guid columns get an explicitly typed UniqueIdentifier parameter, and the value
                // is assigned as given.
                command.Parameters.Add(name, System.Data.SqlDbType.UniqueIdentifier).Value = value;
            }
            else
            {
                if (value == null || value == System.DBNull.Value)
                {
                    command.Parameters.AddParameterWithFixedValue(name, value);
                }
                else
                {
                    var currentType = value.GetType();
                    var normalisedType = NormalizeFieldType(currentType);
                    // A value is converted only when its type normalises to the requested type but
                    // is not already that type. A uint value for an int field normalises to int,
                    // equals the type, differs from uint, and so is sent converted to int. A value
                    // normalising to some other type goes in unchanged.
                    if (normalisedType == type && normalisedType != currentType)
                    {
                        command.Parameters.AddParameterWithFixedValue(name, ConvertValue.ConvertTo(normalisedType, value));
                    }
                    else
                    {
                        command.Parameters.AddParameterWithFixedValue(name, value);
                    }
                }
            }
            
            return name;
        }

        /// <summary>
        /// Get the Normalised type based on a given TypeCode
        /// </summary>
        /// <param name="requestedType"></param>
        /// <returns></returns>
        /// <exception cref="InvalidFieldTypeException"></exception>
        public static Type NormalizeFieldType(Type requestedType)
        {
            // The NormalizeFieldType extension runs first. Every enum then maps to int, before the
            // TypeCode switch is reached.
            var type = requestedType.NormalizeFieldType();
            if (type.IsEnum) return typeof(int);

            // Each type code maps to a small set of storage types. Unsigned integers map to the
            // signed type of the same width (ulong to long), Char maps to string, and both Single
            // and Double map to float, so a double value is narrowed when converted.
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Char:
                case TypeCode.String:
                    return typeof(string);

                case TypeCode.DateTime:
                    return typeof(DateTime);

                case TypeCode.Boolean:
                    return typeof(bool);

                case TypeCode.SByte:
                case TypeCode.Byte:
                    return typeof(byte);

                case TypeCode.Decimal:
                    return typeof(decimal);

                case TypeCode.Single:
                case TypeCode.Double:
                    return typeof(float);

                case TypeCode.Int16:
                case TypeCode.UInt16:
                    return typeof(short);

                case TypeCode.Int32:
                case TypeCode.UInt32:
                    return typeof(int);

                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return typeof(long);

                case TypeCode.Object:
                    // Guid is the only Object-coded type accepted; any other class or struct
                    // throws InvalidFieldTypeException.
                    if (type == typeof(Guid))
                    {
                        return type;
                    }
                    else
                    {
                        // we don't really handle this properly
                        throw new InvalidFieldTypeException(requestedType);
                    }

                case TypeCode.Empty:
                // Empty, DBNull and any other code also throw, with the original requested type in
                // the exception.
                default:
                    // we don't handle any other types
                    throw new InvalidFieldTypeException(requestedType);
            }
        }

        /// <summary>
        /// Compile a Condition element into a SQL Server condition string
        /// </summary>
        /// <param name="command">SqlCommand to append variables to</param>
        /// <param name="qi">The condition to render</param>
        /// <returns>Condition String</returns>
        protected string ParseCondition(SqlCommand command, ICondition qi)
        {
            return ParseCondition(command, qi, false);
        }

        /// <summary>
        /// Compile a Condition element into a SQL Server condition string
        /// </summary>
        /// <param name="command">SqlCommand to append variables to</param>
        /// <param name="qi">The condition to render</param>
        /// <param name="ForceCaseInsensitive">Force a Case sensitivity</param>
        /// <returns>Condition String</returns>
        protected string ParseCondition(SqlCommand command, ICondition qi, bool ForceCaseInsensitive)
        {
            StringBuilder sb = new StringBuilder();
            iMetaDataField mdf = qi.MetaDataField;

            string format;

            // This decides whether a value follows the operator. When it is false, only the field
            // and operator are written.
            bool conditionNeedsValue = qi.ConditionNeedsAdditionalValue(qi.ConditionType);

            if (conditionNeedsValue && qi.Value is ConditionValueFieldReference reference)
            {
                // A value that refers to another field is compared without a parameter, both sides
                // table-qualified, e.g. [Orders].[Total]>[Orders].[Limit].
                sb.Append(Quote(mdf, true))
                    .Append(ConditionTypeToString(qi.ConditionType))
                    .Append(Quote(reference.Field, strongname: true));
            }
            else if (conditionNeedsValue && qi.Value is ConditionValueExpression valueExpression)
            {
                // A raw value expression is placed in parentheses after the operator,
                // unparameterised.
                sb.Append(Quote(mdf, true))
                    .Append(ConditionTypeToString(qi.ConditionType))
                    .Append("(")
                    .Append(valueExpression.ValueExpression)
                    .Append(")");
            }
            else
            {
                // Only ISNOTNULL and ISNULL take this branch. NULL and NOTNULL reach the branches
                // below, where a FieldFormat can still wrap the field.
                if (qi.ConditionType == ConditionType.ISNOTNULL || qi.ConditionType == ConditionType.ISNULL)
                {
                    // For IS NULL and IS NOT NULL, the field itself comes before the operator.
                    sb.Append(Quote(mdf, true))
                        .Append(ConditionTypeToString(qi.ConditionType));
                }
                else if (qi is Condition condition && (format = condition.FieldFormat) != null)
                {
                    // FieldFormat receives the unbracketed Parent.Name.Name text, so the field
                    // must have a Parent here. Format "LOWER({0})" on Customers.Name gives
                    // LOWER(Customers.Name).
                    sb.Append(string.Format(format,
                            $"{mdf.Parent.Name}.{mdf.Name}"))
                        .Append(ConditionTypeToString(qi.ConditionType));
                }
                else
                {
                    sb.Append(Quote(mdf, true)).Append(ConditionTypeToString(qi.ConditionType));
                }

                if (conditionNeedsValue)
                {
                    string paramName;
                    if (qi.ConditionType == ConditionType.IN || qi.ConditionType == ConditionType.NOTIN)
                    {
                        sb.Append("(");
                        int cnt = 0;

                        // An expression list is rendered through RenderSqlExpression inside the
                        // parentheses, with ValueFormat applied when set.
                        if (qi.Value is SqlExpression listExpression)
                        {
                            paramName = RenderSqlExpression(command, listExpression);
                            if (qi is Condition cond &&
                                (format = cond.ValueFormat) != null)
                                sb.Append(string.Format(format, paramName));
                            else
                                sb.Append(paramName);
                        }
                        else if (!(qi.Value is string) && qi.Value is System.Collections.IEnumerable list)
                        {
                            foreach (object loc in list)
                            {
                                if (cnt++ > 0)
                                {
                                    sb.Append(",");
                                }

                                // Each item is converted to the field's type and gets its own
                                // parameter. A list [3, 5] on int field Id, with no earlier
                                // parameters on the command, gives IN (@par0,@par1).
                                FieldValue fv = new FieldValue(mdf);
                                fv.SetValueAsType(loc);

                                paramName = AddParameter(command, mdf, fv);
                                sb.Append(paramName);
                            }
                        }
                        else
                        {
                            // A text value such as "1,2,3" is split on commas and each piece is
                            // converted to the field type.
                            string[] split = qi.Value.ToString().BreakIntoSegments(',');
                            foreach (string loc in split)
                            {
                                if (cnt++ > 0) sb.Append(",");
                                FieldValue fv = new FieldValue(mdf);
                                fv.SetValueAsType(loc);
                                paramName = AddParameter(command, mdf, fv);
                                sb.Append(paramName);
                            }
                        }
                        // An empty list is a subquery with no rows: IN matches no row, NOT IN every row.
                        if (cnt == 0 && !(qi.Value is SqlExpression))
                            sb.Append("SELECT NULL WHERE 1 = 0");
                        sb.Append(")");
                    }
                    else
                    {
                        // An expression value is no parameter: the branch below renders it.
                        if (qi.Value is SqlExpression)
                            paramName = null;
                        else if (qi.Value is bool flag)
                            paramName = AddParameter(command, mdf, flag ? 1 : 0);
                        else
                            paramName = AddParameter(command, mdf, qi.Value);

                        if (paramName != null && qi is Condition condition1 &&
                            (format = condition1.ValueFormat) != null)
                        {
                            // ValueFormat wraps the parameter name, e.g. "LOWER({0})" gives
                            // LOWER(@par3); an expression value's format is applied below.
                            sb.Append(string.Format(format, paramName));
                        }
                        else if (qi.Value is SqlExpression expression)
                        {
                            // Expression values are rendered in place, and any parameters they
                            // need are added to the same command.
                            paramName = RenderSqlExpression(command, expression);

                            if (qi is Condition cond &&
                                (format = cond.ValueFormat) != null)
                                sb.Append(string.Format(format, paramName));
                            else
                                sb.Append(paramName);
                        }
                        else
                        {
                            sb.Append(paramName);
                        }
                    }
                }
            }

            return sb.ToString();
        }

        protected string ParseConditionFieldEqual(SqlCommand command, ConditionFieldEqual cfe)
        {
            // Compares two fields, both table-qualified, with no parameter, e.g.
            // [Orders].[ShipDate]=[Orders].[OrderDate]. When the right side is a SqlExpression, it
            // is rendered instead and may add parameters.
            StringBuilder sb = new StringBuilder();
            sb.Append(Quote(cfe.MetaDataField, true)).Append(ConditionTypeToString(cfe.ConditionType));
            if (cfe.MetaDataFieldEqual is SqlExpression expression)
            {
                var expr = RenderSqlExpression(command, expression);
                sb.Append(expr);
            }
            else
            {
                sb.Append(Quote(cfe.MetaDataFieldEqual, true));
            }

            return sb.ToString();
        }

        protected string ParseConditionExpression(SqlCommand command, ConditionExpression ConExpr)
        {
            StringBuilder sb = new StringBuilder();
            // With no Field, the whole condition is the raw expression text as given.
            if (ConExpr.Value is ConditionValueExpression wholeExpression && ConExpr.Field == null)
            {
                sb.Append(wholeExpression.ValueExpression);
            }
            else
            {
                if (ConExpr.Value is ConditionValueExpression valueExpression && ConExpr.ConditionNeedsAdditionalValue(ConExpr.ConditionType))
                {
                    // Field is appended as it is, without brackets, and a raw value expression
                    // follows the operator in parentheses, e.g. LEN(Name)>(10).
                    sb.Append(ConExpr.Field).Append(ConditionTypeToString(ConExpr.ConditionType))
                        .Append("(" + valueExpression.ValueExpression + ")");
                }
                else
                {
                    sb.Append(ConExpr.Field).Append(ConditionTypeToString(ConExpr.ConditionType));

                    if (ConExpr.ConditionNeedsAdditionalValue(ConExpr.ConditionType))
                    {
                        // The parameter type comes from the value's runtime type; a null value is
                        // sent as a database null.
                        var paramName = AddParameter(command, ConExpr.Value?.GetType() ?? typeof(object), ConExpr.Value);
                        sb.Append(paramName);
                    }
                }
            }
            return sb.ToString();
        }

        protected string GetStrongAlias(iMetaDataField mdf)
        {
            // Removes every dot from the strong name, so "Orders.Total" becomes "OrdersTotal".
            return mdf.StrongName.Replace(".", "");
        }

        public virtual string RenderSqlExpression(SqlCommand command, SqlExpression expressions)
        {
            StringBuilder builder = new StringBuilder();
            // Items are concatenated in order with no separator, and their types are matched
            // exactly, so an unlisted item type adds nothing. IfNull(field Price, 0) followed by
            // AddValue(5) gives ISNULL([Price], @par0) + @par1.
            foreach (var vie in expressions.Items)
            {
                var t = vie.GetType();
                if (t == typeof(SqlExpression.SqlExpressionIfNull))
                {
                    builder.Append(IfNull(command, vie.Values));
                }
                else if (t == typeof(SqlExpression.SqlExpressionConcat))
                {
                    builder.Append(Concat(command, vie.Values));
                }
                else if (t == typeof(SqlExpression.SqlExpressionAddValue))
                {
                    builder.Append(AddValue(command, vie.Values));
                }
                else if (t == typeof(SqlExpression.SqlExpressionNow))
                {
                    builder.Append(Now(command));
                }
            }

            return builder.ToString();
        }

        public virtual string AddValue(SqlCommand command, params object[] values)
        {
            if (values.IsEmpty()) throw new Exception("ADDVALUE requires a parameter");
            // Only the first value is used, and the result starts with " + " so it joins onto the
            // text of the preceding item.
            return " + " + ExpressionValueAsParameter(command, values.First());
        }

        public virtual string Now(SqlCommand command)
        {
            // The server's current time is written as a function call, with no parameter.
            return "GetDate()";
        }

        public virtual string IfNull(SqlCommand command, params object[] values)
        {
            if (values.IsEmpty()) throw new Exception("IFNULL requires parameters");
            // All values are passed on as ISNULL arguments, each rendered through
            // ExpressionValueAsParameter.
            return "ISNULL(" + CommaSeperatedValues(command, values) + ")";
        }
        public virtual string Concat(SqlCommand command, params object[] values)
        {
            if (values.IsEmpty()) throw new Exception("CONCAT requires parameters");
            return "CONCAT(" + CommaSeperatedValues(command, values) + ")";
        }
        
        /// <summary>
        /// Build a CSV string of a list of provided object, properly escaping fields, values, and parameters.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        protected virtual string CommaSeperatedValues(SqlCommand command, params object[] values)
        {
            // Each value is rendered by ExpressionValueAsParameter and separated by ", ", so
            // values become parameters in order while fields are bracket-quoted.
            var s = new StringBuilder();
            foreach (var v in values)
            {
                if (s.Length > 0) s.Append(", ");

                s.Append(ExpressionValueAsParameter(command, v));
            }

            return s.ToString();
        }
        /// <summary>
        /// Convert any arbitrary value into a stored SQL parameter value
        /// </summary>
        /// <param name="command"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        protected virtual string ExpressionValueAsParameter(SqlCommand command, object value)
        {
            // Null and DBNull become the literal NULL instead of a parameter.
            if (value == null || value == System.DBNull.Value)
                return "NULL";
            var type = value.GetType().NormalizeFieldType();
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Object:
                    // An entity field is written as its bracketed bare field name, such as
                    // [Price], with no table part.
                    if (value is iEntityField entityField)
                        return Quote(entityField.Field);
                    if (type.HasInterface(typeof(iMetaDataField)))
                        return Quote((iMetaDataField)value);
                    // Other objects, such as a Guid, go in as they are, like every other value.
                    return AddParameter(command, value);

                default:
                    // Primitives, strings, dates and similar values are parameterised using their
                    // runtime type.
                    return AddParameter(command, value);
            }
        }

        public virtual void AppendAggregatorExpression(StringBuilder builder, MetaDataFieldWithAggregation aggregation)
        {
            // The StrongName goes unquoted inside the function; a COUNT field gives count(name).
            // Any unlisted aggregation throws NotImplementedException.
            switch (aggregation.Aggregation)
            {
                case FieldAggregation.SUM:
                    builder.AppendFormat("SUM({0})", aggregation.StrongName);
                    break;
                case FieldAggregation.DISTINCT:
                    builder.AppendFormat("DISTINCT({0})", aggregation.StrongName);
                    break;
                case FieldAggregation.DISTINCT_COUNT:
                    builder.AppendFormat("COUNT(DISTINCT({0}))", aggregation.StrongName);
                    break;
                case FieldAggregation.COUNT:
                    builder.AppendFormat("count({0})", aggregation.StrongName);
                    break;
                case FieldAggregation.MAX:
                    builder.AppendFormat("MAX({0})", aggregation.StrongName);
                    break;
                case FieldAggregation.MIN:
                    builder.AppendFormat("MIN({0})", aggregation.StrongName);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        public virtual void AppendMetaDataFieldWithConversion(StringBuilder builder, MetaDataFieldWithConversion conversion)
        {
            // IS_NULL gives 1 for null rows and 0 otherwise, IS_NOT_NULL the reverse, and
            // ONLY_DATE keeps only the date part. An unlisted conversion throws.
            switch (conversion.Conversion)
            {
                case FieldConversion.IS_NULL:
                    builder.AppendFormat("CASE WHEN {0} IS NULL THEN 1 ELSE 0 END", conversion.StrongName);
                    break;
                case FieldConversion.IS_NOT_NULL:
                    builder.AppendFormat("CASE WHEN {0} IS NOT NULL THEN 1 ELSE 0 END", conversion.StrongName);
                    break;
                case FieldConversion.ONLY_DATE:
                    builder.AppendFormat("CONVERT(date, {0})", conversion.StrongName);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        public virtual StringBuilder ParseCoalesce(SqlCommand command, IEnumerable<object> clauses)
        {
            // Clauses are rendered in order and wrapped at the end. For clauses [field
            // Orders.Discount, 0], with no earlier parameters, the result is
            // COALESCE([Orders].[Discount], @par0).
            StringBuilder builder = new StringBuilder();
            foreach (var clause in clauses)
            {
                // No separator is written before a DBNull clause, because that clause adds no
                // text.
                if (builder.Length > 0 && !(clause is DBNull)) builder.Append(", ");
                // Class and struct clauses have code Object and are inspected below. Primitives
                // and strings go to the default branch and become parameters.
                switch (Type.GetTypeCode(clause.GetType()))
                {
                    case TypeCode.Object:
                        if (clause is MetaDataFieldWithAggregation withAggregation)
                        {
                            AppendAggregatorExpression(builder, withAggregation);
                        }
                        else if (clause is MetaDataFieldWithConversion conversion)
                        {
                            AppendMetaDataFieldWithConversion(builder, conversion);
                        }
                        else if (clause is MetaDataExpression expression)
                        {
                            // A named expression is written by its name, otherwise by its raw
                            // expression text.
                            if (!string.IsNullOrEmpty(expression.Name))
                            {
                                builder.Append(expression.Name);
                            }
                            else
                            {
                                builder.Append(expression.ValueExpression);
                            }
                        }
                        else if (clause is LiteralExpression literal)
                        {
                            // The literal's value is written directly into the SQL, not as a
                            // parameter.
                            builder.Append(literal.Value);
                        }
                        else if (clause is iEntityField entityField)
                        {
                            builder.Append(Quote(entityField.Field, true));
                        }
                        else if (clause is iMetaDataField field)
                        {
                            builder.Append(Quote(field, true));
                        }
                        else
                        {
                            // Other objects, such as a Guid, are sent as their string form in a
                            // string parameter.
                            builder.Append(AddParameter(command, clause.ToString()));
                        }

                        break;
                    case TypeCode.Empty:
                    // Null-like clauses add nothing, and no ", " is appended for them.
                    case TypeCode.DBNull:
                        break;
                    default:
                        builder.Append(AddParameter(command, clause));
                        break;
                }
            }

            // The prefix is inserted after the loop. If no clause produces text, the result is
            // COALESCE().
            builder.Insert(0, "COALESCE(");
            builder.Append(")");
            return builder;
        }

        /// <summary>
        /// Convert an OrderByCollection into a valid SQL order by string
        /// </summary>
        /// <param name="command"></param>
        /// <param name="orderBy"></param>
        /// <returns></returns>
        public virtual string ParseOrderBy(SqlCommand command, OrderByCollection orderBy)
        {
            StringBuilder builder = new StringBuilder();
            // A null or empty collection yields an empty string, which lets the caller leave out
            // ORDER BY.
            if (orderBy != null && orderBy.Count > 0)
            {
                foreach (object item in orderBy)
                {
                    if (builder.Length > 0) builder.Append(", ");
                    if (item is OrderByCollection.StoreOrderBy obj)
                    {
                        if (!obj.clauses.IsEmpty())
                        {
                            // Clauses take precedence over the field and render as a COALESCE
                            // list, which is still followed by a direction.
                            builder.Append(ParseCoalesce(command, obj.clauses));
                        }
                        else
                        {
                            if (obj.field is MetaDataFieldWithAggregation withAggregation)
                            {
                                AppendAggregatorExpression(builder, withAggregation);
                            }
                            else if (obj.field is MetaDataFieldWithConversion conversion)
                            {
                                AppendMetaDataFieldWithConversion(builder, conversion);
                            }
                            else if (obj.field is MetaDataExpression expression)
                            {
                                if (!string.IsNullOrEmpty(expression.Name))
                                {
                                    builder.Append(expression.Name);
                                }
                                else
                                {
                                    builder.Append(expression.ValueExpression);
                                }
                            }
                            else if (obj.field is iMetaDataField field)
                            {
                                // UseStrongFieldNames decides between [Table].[Field] and [Field]
                                // for plain fields.
                                builder.Append(Quote(field, orderBy.UseStrongFieldNames));
                            }
                            else
                            {
                                // The fallback writes the name as it stands, without brackets.
                                builder.Append(obj.field.Name);
                            }
                        }
                        
                        // Any direction other than ASC gives DESC, so an entry reads like
                        // [Orders].[Total] DESC.
                        builder.Append(" ").Append(obj.direction == OrderByDirection.ASC ? "ASC" : "DESC");
                    }
                    else if (item is LiteralExpression)
                    {
                        // Literal entries are written through ToString, with no direction added.
                        builder.Append(item.ToString());
                    }
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns true here; it is virtual, so a subclass can return a different value.
        /// </summary>
        protected virtual bool auto_group => true;
    }
}
