using Torvabex.Client.DB;
using Torvabex.Client.DB.Persistence;
using Xunit;

namespace Security.Tests.Persistence
{
    public class DBPersistTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "persist-" + Guid.NewGuid().ToString("N"));

        public class Settings
        {
            public string Name { get; set; }
            public List<int> Values { get; set; }
        }

        public DBPersistTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void NewestCompressedRecordIsReadBackAfterReopening()
        {
            string file = Path.Combine(_dir, "test.db");
            using (var db = new DBPersist(file))
            {
                Assert.Null(db.FindMaxJSONRecordType<CompressedRecord>("settings"));
                Assert.Null(db.FindMaxJSONRecordType("settings"));

                db.StoreJSONRecord(new CompressedRecord(new Settings { Name = "old", Values = new List<int> { 1 } }, "settings"), "settings");
                Thread.Sleep(20);
                db.StoreJSONRecord(new CompressedRecord(new Settings { Name = "new", Values = new List<int> { 2, 3 } }, "settings"), "settings");
            }

            using (var db = new DBPersist(file))
            {
                var settings = db.FindMaxJSONRecordType<CompressedRecord>("settings")?.GetOriginalValue<Settings>();

                Assert.Equal("new", settings.Name);
                Assert.Equal(new List<int> { 2, 3 }, settings.Values);
            }
        }

        [Fact]
        public void PurgeExpiredRemovesOnlyExpiredRecords()
        {
            using var db = new DBPersist(Path.Combine(_dir, "purge.db"));
            db.StoreJSONRecord(new Settings { Name = "expired" }, "records", TimeSpan.FromMilliseconds(1));
            db.StoreJSONRecord(new Settings { Name = "live" }, "records", TimeSpan.FromHours(1));
            Thread.Sleep(20);

            Assert.Equal(1, db.PurgeExpiredJSONRecords<Settings>("records"));
            Assert.Equal(new[] { "live" }, db.FindJSONRecordTypes<Settings>("records").Select(s => s.Name));
        }

        [Fact]
        public void PurgeRecordsWithAFilterRemovesOnlyTheMatchingRecords()
        {
            using var db = new DBPersist(Path.Combine(_dir, "filter.db"));
            db.StoreObject(new Settings { Name = "drop" }, "objects");
            db.StoreObject(new Settings { Name = "keep" }, "objects");

            Assert.Equal(1, db.PurgeRecords<Settings>("objects", s => s.Name == "drop"));
            Assert.Equal(new[] { "keep" }, db.Find<Settings>("objects").Select(s => s.Name));
        }

        [Fact]
        public void DatabaseWithAnotherExtensionKeepsItsRecordsAfterReopening()
        {
            string file = Path.Combine(_dir, "agent.dat");
            using (var db = new DBPersist(file))
            {
                db.StoreJSONRecord(new Settings { Name = "kept" }, "records");
            }

            using (var db = new DBPersist(file))
            {
                Assert.Equal("kept", db.FindMaxJSONRecordType<Settings>("records")?.Name);
            }
        }
    }
}
