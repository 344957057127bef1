namespace QuaraNo.Orm
{
    /// <summary>
    /// A selected value given as SQL text; text that starts with select is a subquery.
    /// </summary>
    public class MetaDataExpression(string name, string valueExpression) : MetaDataField(name, typeof(string))
    {
        public string ValueExpression { get; } = valueExpression;
    }

    /// <summary>
    /// SQL text put into an ORDER BY or a COALESCE as it is.
    /// </summary>
    public class LiteralExpression(string value)
    {
        public string Value { get; } = value;

        public override string ToString()
        {
            return Value;
        }
    }

    /// <summary>
    /// A field value written as SQL text instead of a parameter.
    /// </summary>
    public class FieldValueExpression(string expression)
    {
        public string Expression { get; } = expression;
    }

    /// <summary>
    /// A value built from SQL functions: each item's values are fields, entity fields or values
    /// sent as parameters.
    /// </summary>
    public class SqlExpression(string name, Type fieldType) : MetaDataField(name, fieldType)
    {
        public List<SqlExpressionItem> Items { get; } = new List<SqlExpressionItem>();

        public SqlExpression IfNull(params object[] values)
        {
            Items.Add(new SqlExpressionIfNull(values));
            return this;
        }

        public SqlExpression Concat(params object[] values)
        {
            Items.Add(new SqlExpressionConcat(values));
            return this;
        }

        /// <summary>
        /// Adds a value to the item before it.
        /// </summary>
        public SqlExpression AddValue(object value)
        {
            Items.Add(new SqlExpressionAddValue([value]));
            return this;
        }

        public SqlExpression Now()
        {
            Items.Add(new SqlExpressionNow([]));
            return this;
        }

        public abstract class SqlExpressionItem(object[] values)
        {
            public object[] Values { get; } = values;
        }

        public class SqlExpressionIfNull(object[] values) : SqlExpressionItem(values);

        public class SqlExpressionConcat(object[] values) : SqlExpressionItem(values);

        public class SqlExpressionAddValue(object[] values) : SqlExpressionItem(values);

        public class SqlExpressionNow(object[] values) : SqlExpressionItem(values);
    }
}
