/*
 * Defines the exceptions the ORM throws, all derived from OrmException so that one handler can
 * catch them. Each builds its message from fixed text, or from the type, field or table its
 * constructor is given.
 */
namespace QuaraNo.Orm.Exceptions
{
    /// <summary>
    /// The base of the exceptions that the ORM throws.
    /// </summary>
    public class OrmException : Exception
    {
        public OrmException(string message)
            : base(message)
        {
        }
    }

    public class DeleteDoesNotSupportJoinExpression() : OrmException("A delete does not support joins");

    public class UnknownConditionTypeException() : OrmException("Unknown condition type");

    public class DuplicateEntryException() : OrmException("Duplicate entry");

    public class OrmNotAllowedToUpdateSchemaException() : OrmException("Schema updates are disabled");

    public class InvalidFieldTypeException : OrmException
    {
        /// <summary>
        /// Here type?.Name keeps a null type from throwing, and the message then shows an empty
        /// name.
        /// </summary>
        public InvalidFieldTypeException(Type type)
            : base($"Field type {type?.Name} is not supported")
        {
        }

        public InvalidFieldTypeException(string fieldName, Type type)
            : base($"Field {fieldName} has the unsupported type {type?.Name}")
        {
        }
    }

    public class TableDoesNotExistsException(string tableName) : OrmException($"Table {tableName} does not exist");

    /// <summary>
    /// The table's Name is read while the exception is built, so table must not be null.
    /// </summary>
    public class DroppingSystemTablesNotAllowedOrmException(iMetaDataTable table) : OrmException($"System table {table.Name} may not be dropped");

    public class OrmFieldNameNotAllowedException : OrmException
    {
        public OrmFieldNameNotAllowedException(string fieldName)
            : base($"Field name '{fieldName}' is not allowed")
        {
        }

        /// <summary>
        /// Passes the field's Name to the string constructor, so field must not be null.
        /// </summary>
        public OrmFieldNameNotAllowedException(iMetaDataField field)
            : this(field.Name)
        {
        }
    }
}
