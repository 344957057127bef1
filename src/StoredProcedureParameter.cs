using System;
using System.Data;
using System.Runtime.Serialization;

namespace QuaraNo.Orm.SqlServer;

/// <summary>
/// One row of the parameter rowset, with the engine's type name also mapped to SqlDbType and a CLR
/// type.
/// </summary>
public class StoredProcedureParameter
{
    public int? Position { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// The Data type name as returned by the DbEngine
    /// </summary>
    public string DataType { get; set; }
    
    /// <summary>
    /// The Parameter type.
    /// To be used as parameter type parser
    /// </summary>
    public Nullable<SqlDbType> dbType { get; set; }

    /// <summary>
    /// The data type
    /// To be uses as value parser
    /// </summary>
    [IgnoreDataMember]
    public Type ValueType { get; set; }

    /// <summary>
    /// Holds the rowset's IS_NULLABLE value.
    /// </summary>
    public Nullable<bool> Nullable { get; set; }

    /// <summary>
    /// Null when the direction code is outside 1 to 4.
    /// </summary>
    public Nullable<ParameterDirection> Direction { get; set; }

    public TypeCode ValueTypeCode { get; set; }

    public int? Precision { get; set; }
    
    /// <summary>
    /// Maximum character length, or null for non-character types.
    /// </summary>
    public int? Size { get; set; }
    
    public int? Scale { get; set; }
}
