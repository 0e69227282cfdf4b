// Stand-in for the AMP host's SDK (ModuleShared): the record data store, on sqlite-net in one database file,
// and SQLiteNetExtensions' TextBlob attribute (that package is not served). Written from the plug-in's calls.
using System.Reflection;
using Newtonsoft.Json;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace SQLiteNetExtensions.Attributes
{
    /// <summary>Marks a property that is kept as JSON text in the named blob property; sqlite-net itself ignores it.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class TextBlobAttribute(string blobPropertyName) : IgnoreAttribute
    {
        public string BlobPropertyName { get; } = blobPropertyName;
    }
}

namespace ModuleShared
{
    public interface IDataStoreProvider
    {
        void RegisterRecordType<T>() where T : new();
        IEnumerable<T> Get<T>() where T : new();
        void Add<T>(T record) where T : notnull;
        void Update<T>(T record) where T : notnull;
        void Delete<T>(T record) where T : notnull;
    }

    public class SqliteDataStore(string databasePath) : IDataStoreProvider
    {
        private readonly SQLiteConnection db = new(databasePath);

        public void RegisterRecordType<T>() where T : new() => db.CreateTable<T>();

        public IEnumerable<T> Get<T>() where T : new() => db.Table<T>().ToList().Select(ReadBlobs).ToList();

        public void Add<T>(T record) where T : notnull => db.Insert(WriteBlobs(record));

        public void Update<T>(T record) where T : notnull => db.Update(WriteBlobs(record));

        public void Delete<T>(T record) where T : notnull => db.Delete(record);

        private static IEnumerable<(PropertyInfo Value, PropertyInfo Blob)> Blobs(Type type) =>
            from property in type.GetProperties()
            let blob = property.GetCustomAttribute<TextBlobAttribute>()
            where blob != null
            select (property, type.GetProperty(blob.BlobPropertyName)!);

        private static T ReadBlobs<T>(T record) where T : new()
        {
            foreach (var (value, blob) in Blobs(typeof(T)))
                value.SetValue(record, blob.GetValue(record) is string json ? JsonConvert.DeserializeObject(json, value.PropertyType) : null);
            return record;
        }

        private static T WriteBlobs<T>(T record) where T : notnull
        {
            foreach (var (value, blob) in Blobs(record.GetType()))
                blob.SetValue(record, JsonConvert.SerializeObject(value.GetValue(record)));
            return record;
        }
    }
}
