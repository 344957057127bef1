// Creates a table from metadata, saves two entities and fetches them back with a condition.
// Usage: dotnet run --project example -- "<connection string>"
using QuaraNo.Orm;
using QuaraNo.Orm.Entities;
using QuaraNo.Orm.SqlServer;

// Exactly one argument, the connection string, is required; any other count exits with code 2,
// while a failed table creation exits with 1.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: example \"<connection string>\"");
    return 2;
}

var provider = new SqlServerProvider { Settings = new ProviderSettings { ConnectionString = args[0] } };
using var conn = provider.Connection;

// The result carries OK and Error, and the run stops here, before any save, when the table could
// not be created.
var created = provider.CreateTableFromMetaData(conn, City.Table, true);
if (!created.OK)
{
    Console.Error.WriteLine(created.Error);
    return 1;
}

// Each tuple becomes a new City whose Id is left unset, because Id is declared as the automatic
// primary key.
foreach (var (name, people) in new[] { ("Utrecht", 361_000), ("Zwolle", 130_000) })
{
    var city = new City();
    city[City.Name] = name;
    city[City.Population] = people;
    provider.Save(conn, null, city);
}

// Of the two rows saved above, Utrecht with 361,000 passes the test of more than 200,000 and
// Zwolle with 130,000 does not.
var query = new Query().SetTable(City.Table).AddCondition(new Condition(City.Population, ConditionType.HigherThan, 200_000));
foreach (var city in provider.FetchCollection<City>(conn, null, query))
{
    Console.WriteLine($"{city[City.Id]}: {city[City.Name]}, {city[City.Population]} people");
}

return 0;

class City : Entity
{
    /// <summary>
    /// The three booleans are automatically, notNull and primaryKey in that order, so Name is a
    /// required field of length 100 and Population takes all three as false.
    /// </summary>
    public static readonly MetaDataField Id = new("Id", typeof(int), true, true, true);
    public static readonly MetaDataField Name = new("Name", typeof(string), false, true, false) { Length = 100 };
    public static readonly MetaDataField Population = new("Population", typeof(int));
    /// <summary>
    /// Adding the fields through the collection initializer runs MetaDataTable.InsertItem, which
    /// sets each field's Parent to this table.
    /// </summary>
    public static readonly MetaDataTable Table = new("City") { Id, Name, Population };

    public City()
        : base(Table)
    {
    }
}
