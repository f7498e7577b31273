using Newtonsoft.Json;

namespace Torvabex.Client.Common.Extensions
{
    /// <summary>Reads a JSON array into a List of <typeparamref name="TInterface"/> made of <typeparamref name="TConcrete"/> items.</summary>
    public class ConcreteJsonListConverter<TConcrete, TInterface> : JsonConverter where TConcrete : TInterface
    {
        public override bool CanConvert(Type objectType) => typeof(IEnumerable<TInterface>).IsAssignableFrom(objectType);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return serializer.Deserialize<List<TConcrete>>(reader)?.Cast<TInterface>().ToList();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
}
