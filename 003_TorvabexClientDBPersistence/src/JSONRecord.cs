/*
 * Envelope that stores a value with a Guid key, a UTC insert time and an optional lifetime, which
 * DBPersist uses to upsert records, find the newest one and purge expired ones.
 */
using LiteDB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Torvabex.Client.DB.Persistence
{
    public class JSONRecord<TYPE>
    {
        public JSONRecord()
        {
            ID = Guid.NewGuid();
            Inserted = DateTime.UtcNow;
        }
        public JSONRecord(TYPE type, TimeSpan? expiration = null): this()
        {
            Data = type;
            Expiration = expiration;
        }

        public Guid ID { get; set; }
        public DateTime Inserted { get; set; }
        public TimeSpan? Expiration { get; set; }
        public TYPE Data { get; set; }
    }
}
