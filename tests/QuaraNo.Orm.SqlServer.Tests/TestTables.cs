using QuaraNo.Orm.Entities;
using Xunit;

namespace QuaraNo.Orm.SqlServer.Tests
{
    /// <summary>
    /// The tables the tests use: Person, with a parent link to itself, and Pet, owned by a Person.
    /// Each instance is new metadata, for a test that changes it; the entities use Shared.
    /// </summary>
    public class TestTables
    {
        public static readonly TestTables Shared = new TestTables();

        public MetaDataTable Person { get; } = new MetaDataTable("Person");
        public MetaDataField PersonId { get; } = new MetaDataField("Id", typeof(int), true, true, true);
        public MetaDataField Name { get; } = new MetaDataField("Name", typeof(string), false, true, false) { Length = 50 };
        public MetaDataField Age { get; } = new MetaDataField("Age", typeof(int), false, false, false);
        public MetaDataField ParentId { get; } = new MetaDataField("ParentId", typeof(int?), false, false, false);

        public MetaDataTable Pet { get; } = new MetaDataTable("Pet");
        public MetaDataField PetId { get; } = new MetaDataField("Id", typeof(int), true, true, true);
        public MetaDataField Owner { get; } = new MetaDataField("PersonId", typeof(int), false, true, false);
        public MetaDataField PetName { get; } = new MetaDataField("Name", typeof(string), false, false, false) { Length = 50 };

        public TestTables()
        {
            Person.Add(PersonId);
            Person.Add(Name);
            Person.Add(Age);
            Person.Add(ParentId);
            Pet.Add(PetId);
            Pet.Add(Owner);
            Pet.Add(PetName);
        }

        /// <summary>
        /// A new Person row with its values set.
        /// </summary>
        public static Person NewPerson(string name, int? age, int? parentId = null)
        {
            var row = new Person();
            var t = Shared;
            row[t.Name] = name;
            row[t.Age] = age;
            row[t.ParentId] = parentId;
            return row;
        }


        /// <summary>
        /// Creates Person and Pet anew in the provider's database: Ann, her child Bob, his child
        /// Cid; Ann owns Rex and Tom, Bob owns Kit.
        /// </summary>
        public static Person[] Seed(SqlServerProvider provider, System.Data.IDbConnection conn)
        {
            var t = Shared;
            Assert.True(provider.CreateTableFromMetaData(conn, t.Person, true).OK);
            Assert.True(provider.CreateTableFromMetaData(conn, t.Pet, true).OK);
            var people = new List<Person>();
            foreach (var (name, age) in new[] { ("Ann", 70), ("Bob", 40), ("Cid", 10) })
            {
                var person = NewPerson(name, age, (int?)people.LastOrDefault()?[t.PersonId]);
                Assert.True(provider.Save(conn, null, person).OK);
                people.Add(person);
            }

            foreach (var (owner, name) in new[] { (0, "Rex"), (0, "Tom"), (1, "Kit") })
            {
                var pet = new Pet();
                pet[t.Owner] = people[owner][t.PersonId];
                pet[t.PetName] = name;
                Assert.True(provider.Save(conn, null, pet).OK);
            }

            return people.ToArray();
        }
    }

    public class Person() : Entity(TestTables.Shared.Person);

    public class Pet() : Entity(TestTables.Shared.Pet);
}
