namespace QuaraNo.Orm.Entities
{
    /// <summary>
    /// A row of a table that a provider reads and saves.
    /// </summary>
    public interface iEntity
    {
        iMetaDataTable MetaDataTable { get; }

        FieldValueCollection Values { get; }

        void ResetDirty();
    }

    /// <summary>
    /// A field of an entity, used where a field is wanted.
    /// </summary>
    public interface iEntityField
    {
        iMetaDataField Field { get; }
    }

    /// <summary>
    /// The base of entities: holds the values of its table's fields. Derived classes name their
    /// table and have a constructor with no parameters.
    /// </summary>
    public abstract class Entity(iMetaDataTable table) : iEntity
    {
        public iMetaDataTable MetaDataTable { get; } = table;

        public FieldValueCollection Values { get; } = new FieldValueCollection(table);

        public object this[iMetaDataField field]
        {
            get => Values[field].Value;
            set => Values[field].Value = value;
        }

        public void ResetDirty()
        {
            Values.ResetDirty();
        }
    }
}
