using QuaraNo.Orm.Entities;

namespace QuaraNo.Orm.SqlServer.Tests
{
    /// <summary>
    /// The tables the tests use: Person, with a parent link to itself, and Pet, owned by a Person.
    /// Each call makes new metadata, so that no test sees another's changes.
    /// </summary>
    public class TestTables
    {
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
        public Row NewPerson(string name, int? age, int? parentId = null)
        {
            var row = new Row(Person);
            row[Name] = name;
            row[Age] = age;
            row[ParentId] = parentId;
            return row;
        }

        public class Row(iMetaDataTable table) : Entity(table);
    }
}
