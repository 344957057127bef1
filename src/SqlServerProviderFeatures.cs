namespace QuaraNo.Orm.SqlServer;

/// <summary>
/// Defines the features supported by the SQL Server provider.
/// </summary>
public class SqlServerProviderFeatures : IProviderFeatures
{
    /// <summary>
    /// Gets a value indicating whether the primary keys updating is allowed.
    /// </summary>
    public virtual bool PrimaryKeyUpdateAllowed => true;

    /// <summary>
    /// Gets a value indicating whether the primary keys of schema updating is allowed.
    /// </summary>
    public virtual bool PrimaryKeySchemaUpdateAllowed => false;
}
