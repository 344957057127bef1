namespace QuaraNo.Orm
{
    /// <summary>
    /// The value of one field of a row: whether it was changed since it was read or saved, and
    /// whether it came from the database.
    /// </summary>
    public class FieldValue(iMetaDataField metaData)
    {
        private object _value;

        public iMetaDataField MetaData { get; } = metaData;

        /// <summary>
        /// Setting a value marks it dirty, and no longer from the database.
        /// </summary>
        public object Value
        {
            get => _value;
            set
            {
                _value = value;
                IsDirty = true;
                IsDataSourceValue = false;
            }
        }

        public bool isNull => _value == null || _value == DBNull.Value;

        public bool IsDirty { get; set; }

        /// <summary>
        /// The value was read from, or written to, the database.
        /// </summary>
        public bool IsDataSourceValue { get; set; }

        /// <summary>
        /// Sets the value converted to the field's type.
        /// </summary>
        public void SetValueAsType(object value)
        {
            Value = MetaData.FieldType.ConvertTo(value);
        }

        public override string ToString()
        {
            return Convert.ToString(_value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The values of a row, one per field.
    /// </summary>
    public class FieldValueCollection : List<FieldValue>
    {
        public FieldValueCollection()
        {
        }

        /// <summary>
        /// A value, not dirty and null, for every field of the table.
        /// </summary>
        public FieldValueCollection(iMetaDataTable table)
            : base(table.Select(f => new FieldValue(f)))
        {
        }

        /// <summary>
        /// The value of the field, or null when the collection holds none.
        /// </summary>
        public FieldValue this[iMetaDataField field] => this.FirstOrDefault(v => v.MetaData == field);

        public bool IsDirty => this.Any(v => v.IsDirty);

        public void ResetDirty()
        {
            ForEach(v => v.IsDirty = false);
        }
    }
}
