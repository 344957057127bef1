/*
 * Holds a stored procedure's name, optional description and parameters, as filled by
 * GetStoredProcedureSchema.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace QuaraNo.Orm.SqlServer;

public class StoredProcedureSchema
{
    [Required]
    public string Name { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// Stays null until GetStoredProcedureSchema adds the first parameter row.
    /// </summary>
    public List<StoredProcedureParameter> Parameters { get; set; }
}
