namespace QuaraNo.Orm
{
    /// <summary>
    /// What a query is made of; a Query is made from it by Query.Create.
    /// </summary>
    public class QueryParameters
    {
        public QueryParameters()
        {
        }

        /// <summary>
        /// A copy of other; the collections that a query never leaves null are made when missing.
        /// </summary>
        public QueryParameters(QueryParameters other)
        {
            Table = other.Table;
            Fields = other.Fields ?? new MetaDataFieldCollection();
            Joins = other.Joins ?? new JoinCollection();
            Conditions = other.Conditions ?? new ConditionCollection();
            Having = other.Having ?? new ConditionCollection();
            GroupBy = other.GroupBy ?? new GroupBy();
            OrderBy = other.OrderBy;
            Limit = other.Limit;
            QueryOptions = other.QueryOptions;
            SqlDebug = other.SqlDebug;
        }

        public iMetaDataTable Table { get; set; }

        /// <summary>
        /// The selected fields; none selects every field of the table.
        /// </summary>
        public MetaDataFieldCollection Fields { get; set; } = new MetaDataFieldCollection();

        public JoinCollection Joins { get; set; } = new JoinCollection();

        public ConditionCollection Conditions { get; set; } = new ConditionCollection();

        public ConditionCollection Having { get; set; } = new ConditionCollection();

        public GroupBy GroupBy { get; set; } = new GroupBy();

        public OrderByCollection OrderBy { get; set; } = new OrderByCollection();

        public Limit Limit { get; set; }

        public QueryOptions QueryOptions { get; set; }

        /// <summary>
        /// Logs the SQL of this query.
        /// </summary>
        public bool SqlDebug { get; set; }
    }

    /// <summary>
    /// A select, update or delete on a table.
    /// </summary>
    public class Query : QueryParameters
    {
        public Query()
        {
        }

        private Query(QueryParameters parameters)
            : base(parameters)
        {
        }

        public static Query Create(QueryParameters parameters)
        {
            return new Query(parameters);
        }

        /// <summary>
        /// A copy of what the query is made of; changing it leaves the query as it is.
        /// </summary>
        public QueryParameters Parameters => new QueryParameters(this);

        public Query SetTable(iMetaDataTable table)
        {
            Table = table;
            return this;
        }

        public Query AddCondition(ICondition condition)
        {
            Conditions.Add(condition);
            return this;
        }
    }

    public class QueryOptions
    {
        /// <summary>
        /// Selected fields are named by their own names instead of _fld1, _fld2, ...
        /// </summary>
        public bool SQLDontUseUniqueAlias { get; set; }
    }

    /// <summary>
    /// Rows skipped, and the most rows given; 0 gives all.
    /// </summary>
    public class Limit(int startRow, int maxRows)
    {
        public int StartRow { get; set; } = startRow;

        public int MaxRows { get; set; } = maxRows;
    }

    /// <summary>
    /// How long a command may run, in seconds.
    /// </summary>
    public class QueryCommandTimeout(int seconds)
    {
        public int Seconds { get; } = seconds;
    }

    public enum JoinType
    {
        INNER,
        LEFT,
        RIGHT,
    }

    public enum eJoinCondition
    {
        EQUAL,
        NOTEQUAL,
        REGEX_MATCH,
        REGEX_NOT_MATCH,
    }

    public interface IQueryJoin
    {
        JoinType Type { get; }
    }

    /// <summary>
    /// A table joined on a condition.
    /// </summary>
    public interface IQueryConditionJoin : IQueryJoin
    {
        iMetaDataTable Table { get; }

        ICondition Condition { get; }
    }

    public class QueryConditionJoin(JoinType type, iMetaDataTable table, ICondition condition) : IQueryConditionJoin
    {
        public JoinType Type { get; } = type;

        public iMetaDataTable Table { get; } = table;

        public ICondition Condition { get; } = condition;
    }

    /// <summary>
    /// A table joined on two columns, one of them in a table already in the query.
    /// </summary>
    public class Join(JoinType type, iMetaDataField column1, iMetaDataField column2, eJoinCondition joinCondition = eJoinCondition.EQUAL) : IQueryJoin
    {
        public JoinType Type { get; } = type;

        public iMetaDataField Column1 { get; } = column1;

        public iMetaDataField Column2 { get; } = column2;

        public eJoinCondition JoinCondition { get; } = joinCondition;

        /// <summary>
        /// More conditions on the join, or null.
        /// </summary>
        public ConditionCollection ConditionCollection { get; set; }
    }

    /// <summary>
    /// A subquery joined where its JoinField equals SubQueryField of the query.
    /// </summary>
    public class QueryJoin(JoinType type, Query query, iMetaDataField joinField, iMetaDataField subQueryField) : IQueryJoin
    {
        public JoinType Type { get; } = type;

        public Query Query { get; } = query;

        public iMetaDataField JoinField { get; } = joinField;

        public iMetaDataField SubQueryField { get; } = subQueryField;

        /// <summary>
        /// The subquery's name; null gives alias1, alias2, ...
        /// </summary>
        public string TableAlias { get; set; }
    }

    public class JoinCollection : List<IQueryJoin>
    {
    }

    /// <summary>
    /// The GROUP BY of a query.
    /// </summary>
    public class GroupBy : List<GroupBy.StoreGroupBy>
    {
        /// <summary>
        /// Fields render as Table.Field rather than Field.
        /// </summary>
        public bool UseStrongFieldNames { get; set; } = true;

        public void Add(iMetaDataField field)
        {
            Add(new StoreGroupBy { field = field });
        }

        public bool Contains(iMetaDataField field)
        {
            return this.Any(g => g.field == field);
        }

        /// <summary>
        /// A field, or the COALESCE of its clauses where it has any.
        /// </summary>
        public class StoreGroupBy
        {
            public iMetaDataField field;
            public List<object> clauses = new List<object>();
        }
    }

    public enum OrderByDirection
    {
        ASC,
        DESC,
    }

    /// <summary>
    /// The ORDER BY of a query: StoreOrderBy items, or LiteralExpression items put in as they are.
    /// </summary>
    public class OrderByCollection : List<object>
    {
        public OrderByCollection()
        {
        }

        public OrderByCollection(iMetaDataField field, OrderByDirection direction = OrderByDirection.ASC)
        {
            Add(field, direction);
        }

        public bool UseStrongFieldNames { get; set; } = true;

        public void Add(iMetaDataField field, OrderByDirection direction)
        {
            Add(new StoreOrderBy { field = field, direction = direction });
        }

        public class StoreOrderBy
        {
            public iMetaDataField field;
            public List<object> clauses = new List<object>();
            public OrderByDirection direction;
        }
    }
}
