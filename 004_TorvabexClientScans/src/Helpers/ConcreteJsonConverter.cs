using Newtonsoft.Json;

using System;

namespace Torvabex.Client.Scans.Helpers
{
    //This Json converter creates the instance of the "concrete" type to deserialize the data inly reflected by the interface
    public class ConcreteJsonConverter<TYPE> : JsonConverter
    {
        /// <summary>
        /// Returns true for every type, so this converter should be used only through the
        /// attributes placed on properties.
        /// </summary>
        public override bool CanConvert( Type objectType )
        {
            return true;
        }

        public override object ReadJson( JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer )
        {
            // Always builds TYPE, whatever objectType is requested, which lets a property declared
            // as an interface be deserialized.
            return serializer.Deserialize<TYPE>( reader );
        }

        public override void WriteJson( JsonWriter writer, object value, JsonSerializer serializer )
        {
            serializer.Serialize( writer, value );
        }
    }
}
