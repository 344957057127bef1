using System.Collections.ObjectModel;

namespace QuaraNo.Orm
{
    /// <summary>
    /// A column of a table, or a value that a query selects in place of a column.
    /// </summary>
    public interface iMetaDataField
    {
        string Name { get; }

        /// <summary>
        /// The table the field belongs to, or null.
        /// </summary>
        iMetaDataTable Parent { get; set; }

        /// <summary>
        /// Table.Field, or the name alone for a field with no table.
        /// </summary>
        string StrongName { get; }

        Type FieldType { get; }

        ulong Length { get; }

        bool PrimaryKey { get; }

        /// <summary>
        /// The database numbers the field itself (an identity column).
        /// </summary>
        bool Automatically { get; }

        bool NotNull { get; }

        /// <summary>
        /// The field differs from the column in the database and needs a schema update.
        /// </summary>
        bool IsDirty { get; set; }

        bool IsEnum { get; }

        /// <summary>
        /// Gives the value a new row gets when none is set, or null.
        /// </summary>
        Func<object> GetDefault { get; }

        /// <summary>
        /// The type a value read for this field converts to.
        /// </summary>
        Type GetRealType();
    }

    /// <summary>
    /// A field selected under another name.
    /// </summary>
    public interface iMetaDataAliasField : iMetaDataField
    {
        iMetaDataField AliasedField { get; }
    }

    /// <summary>
    /// A table: its fields, in order, and its indexes.
    /// </summary>
    public interface iMetaDataTable : IEnumerable<iMetaDataField>
    {
        string Name { get; }

        int Count { get; }

        /// <summary>
        /// The field of that name, ignoring case, or null.
        /// </summary>
        iMetaDataField this[string name] { get; }

        bool Contains(iMetaDataField field);

        bool Contains(string name);

        void Add(iMetaDataField field);

        void Clear();

        iMetaDataField PrimaryKey { get; }

        MetaDataIndexCollection Indexes { get; set; }

        /// <summary>
        /// A table of the program itself, which is never dropped.
        /// </summary>
        bool SystemTable { get; set; }

        iDBProvider Provider { get; set; }

        DateTime LastUpdateTime { get; }

        void SetLastUpdateTime();

        /// <summary>
        /// Reads the table's indexes from the database through the provider's index handler.
        /// </summary>
        ProviderResult RefreshIndexes(IDbConnection connection);
    }

    public class MetaDataField : iMetaDataField
    {
        public MetaDataField(string name, Type fieldType)
            : this(name, fieldType, false, false, false)
        {
        }

        public MetaDataField(string name, Type fieldType, bool automatically, bool notNull, bool primaryKey)
        {
            Name = name;
            FieldType = fieldType;
            Automatically = automatically;
            NotNull = notNull;
            PrimaryKey = primaryKey;
        }

        public string Name { get; set; }

        public iMetaDataTable Parent { get; set; }

        public string StrongName => Parent == null ? Name : $"{Parent.Name}.{Name}";

        public Type FieldType { get; set; }

        public ulong Length { get; set; }

        public bool PrimaryKey { get; set; }

        public bool Automatically { get; set; }

        public bool NotNull { get; set; }

        public bool IsDirty { get; set; }

        public bool IsEnum => FieldType != null && FieldType.NormalizeFieldType().IsEnum;

        public Func<object> GetDefault { get; set; }

        public virtual Type GetRealType()
        {
            return FieldType;
        }

        public override string ToString()
        {
            return StrongName;
        }
    }

    public class MetaDataAliasField(string name, iMetaDataField aliasedField)
        : MetaDataField(name, aliasedField.FieldType), iMetaDataAliasField
    {
        public iMetaDataField AliasedField { get; } = aliasedField;
    }

    /// <summary>
    /// A field of a table read through a conversion, such as its date part.
    /// </summary>
    public class MetaDataFieldWithConversion : MetaDataField
    {
        public MetaDataFieldWithConversion(iMetaDataField field, FieldConversion conversion)
            : base(field.Name, field.FieldType)
        {
            Parent = field.Parent;
            Conversion = conversion;
        }

        public FieldConversion Conversion { get; }
    }

    /// <summary>
    /// A field of a table read through an aggregation; a SUM may sum a condition instead.
    /// </summary>
    public class MetaDataFieldWithAggregation : MetaDataField
    {
        public MetaDataFieldWithAggregation(iMetaDataField field, FieldAggregation aggregation, ICondition condition = null)
            : base(field.Name, field.FieldType)
        {
            Parent = field.Parent;
            Aggregation = aggregation;
            Condition = condition;
        }

        public FieldAggregation Aggregation { get; }

        public ICondition Condition { get; }
    }

    /// <summary>
    /// The first of several fields that is not null, under one name.
    /// </summary>
    public class MetaDataCoalesceField(string name, params iMetaDataField[] fields) : MetaDataField(name, fields.FirstOrDefault()?.FieldType)
    {
        public List<iMetaDataField> Fields { get; } = fields.ToList();
    }

    /// <summary>
    /// A condition selected as a value under a name.
    /// </summary>
    public class MetaDataFieldConditionAlias(string name, ICondition condition) : MetaDataField(name, typeof(bool))
    {
        public ICondition Condition { get; } = condition;
    }

    public enum FieldConversion
    {
        IS_NULL,
        IsNull = IS_NULL,
        IS_NOT_NULL,
        IsNotNull = IS_NOT_NULL,
        ONLY_DATE,
        Date = ONLY_DATE,
    }

    public enum FieldAggregation
    {
        SUM,
        DISTINCT,
        DISTINCT_COUNT,
        COUNT_DISTINCT = DISTINCT_COUNT,
        COUNT,
        MAX,
        MIN,
    }

    public class MetaDataFieldCollection : List<iMetaDataField>
    {
        public MetaDataFieldCollection()
        {
        }

        /// <summary>
        /// Every field of the table.
        /// </summary>
        public MetaDataFieldCollection(iMetaDataTable table)
            : base(table)
        {
        }
    }

    public class MetaDataTable : Collection<iMetaDataField>, iMetaDataTable
    {
        public MetaDataTable(string name)
        {
            Name = name;
        }

        public string Name { get; set; }

        public iMetaDataField this[string name] => this.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Contains(string name)
        {
            return this[name] != null;
        }

        public iMetaDataField PrimaryKey => this.FirstOrDefault(f => f.PrimaryKey);

        public MetaDataIndexCollection Indexes { get; set; } = new MetaDataIndexCollection();

        public bool SystemTable { get; set; }

        public iDBProvider Provider { get; set; }

        public DateTime LastUpdateTime { get; private set; } = DateTime.MinValue;

        public void SetLastUpdateTime()
        {
            LastUpdateTime = DateTime.Now;
        }

        public ProviderResult RefreshIndexes(IDbConnection connection)
        {
            var result = new ProviderResult(false);
            try
            {
                Indexes = Provider.IndexProvider.GetIndexes(connection, this) ?? new MetaDataIndexCollection();
                result.OK = true;
            }
            catch (Exception ex)
            {
                result.Set(ex);
            }

            return result;
        }

        /// <summary>
        /// A field added to the table belongs to it.
        /// </summary>
        protected override void InsertItem(int index, iMetaDataField item)
        {
            item.Parent = this;
            base.InsertItem(index, item);
        }
    }

    /// <summary>
    /// A table under another name, as a query joins a table to itself. It holds copies of the
    /// table's fields that belong to the alias, so that they render as alias.field.
    /// </summary>
    public class MetaDataAliasTable : MetaDataTable
    {
        public MetaDataAliasTable(string alias, iMetaDataTable aliasedTable)
            : base(alias)
        {
            AliasedTable = aliasedTable;
            foreach (var f in aliasedTable)
            {
                Add(new MetaDataField(f.Name, f.FieldType, f.Automatically, f.NotNull, f.PrimaryKey) { Length = f.Length });
            }
        }

        public iMetaDataTable AliasedTable { get; }
    }

    public enum eMetaDataIndexType
    {
        REGULAR,
        PRIMARY_KEY,
        UNIQUE,
        FULLTEXT,
    }

    public interface iMetaDataIndex
    {
        string Name { get; }

        eMetaDataIndexType Type { get; }

        List<iMetaDataField> List { get; }

        int Count { get; }
    }

    public class MetaDataIndex : iMetaDataIndex
    {
        public string Name { get; set; }

        public eMetaDataIndexType Type { get; set; }

        /// <summary>
        /// The indexed fields, in order.
        /// </summary>
        public List<iMetaDataField> List { get; } = new List<iMetaDataField>();

        public int Count => List.Count;
    }

    public class MetaDataIndexCollection : List<iMetaDataIndex>
    {
        /// <summary>
        /// The index of that name, ignoring case, or null.
        /// </summary>
        public iMetaDataIndex this[string name] => this.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The tables a provider knows.
    /// </summary>
    public interface iMetaDataCollectionProvider
    {
    }

    public class MetaDataCollection : List<iMetaDataTable>, iMetaDataCollectionProvider
    {
    }
}
