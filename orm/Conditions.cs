namespace QuaraNo.Orm
{
    public enum ConditionType
    {
        VOLE,
        Like = VOLE,
        EQUAL,
        EqualTo = EQUAL,
        NOTEQUAL,
        NotEqualTo = NOTEQUAL,
        GREATERTHAN,
        HigherThan = GREATERTHAN,
        GREATERTHANOREQUAL,
        HigherThanOrEqual = GREATERTHANOREQUAL,
        SMALLERTHAN,
        LowerThan = SMALLERTHAN,
        SMALLERTHANOREQUAL,
        LowerThanOrEqual = SMALLERTHANOREQUAL,
        NOTIN,
        NotIn = NOTIN,
        IN,
        In = IN,
        ISNULL,
        IsNull = ISNULL,
        NULL,
        EqualToNull = NULL,
        ISNOTNULL,
        IsNotNull = ISNOTNULL,
        NOTNULL,
        NotEqualToNull = NOTNULL,
        REGEX_MATCH,
        MatchRegularExpression = REGEX_MATCH,
        REGEX_NOTMATCH,
        NotMatchRegularExpression = REGEX_NOTMATCH,
    }

    /// <summary>
    /// How a condition joins the conditions before it.
    /// </summary>
    public enum WhereCondition
    {
        and,
        or,
    }

    public interface ICondition
    {
        WhereCondition Where { get; set; }

        iMetaDataField MetaDataField { get; }

        ConditionType ConditionType { get; }

        object Value { get; }

        /// <summary>
        /// False for the null tests, which compare with no value.
        /// </summary>
        bool ConditionNeedsAdditionalValue(ConditionType type);
    }

    /// <summary>
    /// A field compared with a value: field type value.
    /// </summary>
    public class Condition : ICondition
    {
        public Condition(iMetaDataField field, ConditionType type, object value)
        {
            MetaDataField = field;
            ConditionType = type;
            Value = value;
        }

        public WhereCondition Where { get; set; }

        public iMetaDataField MetaDataField { get; private set; }

        public ConditionType ConditionType { get; }

        public object Value { get; }

        /// <summary>
        /// A format the field's Table.Field name is put into, such as "LOWER({0})", or null.
        /// </summary>
        public string FieldFormat { get; set; }

        /// <summary>
        /// A format the value's parameter name is put into, or null.
        /// </summary>
        public string ValueFormat { get; set; }

        public bool ConditionNeedsAdditionalValue(ConditionType type)
        {
            return NeedsValue(type);
        }

        internal static bool NeedsValue(ConditionType type)
        {
            return type != ConditionType.ISNULL && type != ConditionType.NULL
                && type != ConditionType.ISNOTNULL && type != ConditionType.NOTNULL;
        }

        /// <summary>
        /// A copy of this condition whose fields are passed through map.
        /// </summary>
        public virtual Condition RewriteFields(Func<iMetaDataField, iMetaDataField> map)
        {
            var copy = (Condition)MemberwiseClone();
            copy.MetaDataField = map(MetaDataField);
            return copy;
        }
    }

    /// <summary>
    /// Conditions joined by their Where, rendered in parentheses where nested.
    /// </summary>
    public class ConditionCollection : List<ICondition>, ICondition
    {
        public ConditionCollection(params ICondition[] conditions)
            : base(conditions)
        {
        }

        public WhereCondition Where { get; set; }

        iMetaDataField ICondition.MetaDataField => null;

        ConditionType ICondition.ConditionType => ConditionType.EQUAL;

        object ICondition.Value => null;

        public bool ConditionNeedsAdditionalValue(ConditionType type)
        {
            return Condition.NeedsValue(type);
        }
    }

    /// <summary>
    /// A condition on a text: Field type value, or a whole SQL expression when no field is given.
    /// </summary>
    public class ConditionExpression : Condition
    {
        public ConditionExpression(object field, ConditionType type, object value)
            : base(null, type, value)
        {
            Field = field;
        }

        public ConditionExpression(ConditionValueExpression expression)
            : this(null, ConditionType.EQUAL, expression)
        {
        }

        public object Field { get; }
    }

    /// <summary>
    /// A field compared with another field, or with an SqlExpression.
    /// </summary>
    public class ConditionFieldEqual : Condition
    {
        public ConditionFieldEqual(iMetaDataField field, ConditionType type, iMetaDataField equal)
            : base(field, type, null)
        {
            MetaDataFieldEqual = equal;
        }

        public iMetaDataField MetaDataFieldEqual { get; private set; }

        public override Condition RewriteFields(Func<iMetaDataField, iMetaDataField> map)
        {
            var copy = (ConditionFieldEqual)base.RewriteFields(map);
            copy.MetaDataFieldEqual = map(MetaDataFieldEqual);
            return copy;
        }
    }

    /// <summary>
    /// A text searched for in one or more fields; the row matches when any field holds it.
    /// </summary>
    public class ConditionMatch : Condition
    {
        public ConditionMatch(string text, params iMetaDataField[] fields)
            : base(fields.FirstOrDefault(), ConditionType.VOLE, text)
        {
            Fields = fields.ToList();
        }

        public List<iMetaDataField> Fields { get; private set; }

        public override Condition RewriteFields(Func<iMetaDataField, iMetaDataField> map)
        {
            var copy = (ConditionMatch)base.RewriteFields(map);
            copy.Fields = Fields.Select(map).ToList();
            return copy;
        }
    }

    /// <summary>
    /// A condition value that is SQL text, used as it is.
    /// </summary>
    public class ConditionValueExpression(string valueExpression)
    {
        public string ValueExpression { get; } = valueExpression;
    }

    /// <summary>
    /// A condition value that is another column.
    /// </summary>
    public class ConditionValueFieldReference(iMetaDataField field)
    {
        public iMetaDataField Field { get; } = field;
    }
}
