/*
 * Runs the command and converts its single scalar result to T through ConvertValue.
 */
namespace QuaraNo.Orm.SqlServer
{
    public static class SqlCommandExtension
    {
        public static T? ExecuteScalar<T>(this System.Data.SqlClient.SqlCommand command)
        {
            return ConvertValue.To<T>(command.ExecuteScalar());
        }
    }
}
