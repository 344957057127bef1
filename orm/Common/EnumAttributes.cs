namespace QuaraNo.Common
{
    /// <summary>
    /// Other texts that stand for an enum member when a string is converted to the enum, for
    /// example "BASE TABLE" for a member named Table.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class EnumAlternativeNamesAttribute : Attribute
    {
        public EnumAlternativeNamesAttribute(params string[] names)
        {
            Names = names;
        }

        public string[] Names { get; }
    }

    /// <summary>
    /// Marks the enum member that a string naming no member converts to.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class EnumDefaultValueAttribute : Attribute
    {
    }
}
