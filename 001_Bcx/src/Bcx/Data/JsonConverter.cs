using Newtonsoft.Json;


namespace Quanotra.Serialization
{
	public class JsonConverter<I, C> : JsonConverter
	{
		public override bool CanConvert(System.Type objectType)
		{
			return objectType == typeof(I);
		}

		public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
		{
			return serializer.Deserialize(reader, typeof(C));
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			serializer.Serialize(writer, value);
		}
	}
}
