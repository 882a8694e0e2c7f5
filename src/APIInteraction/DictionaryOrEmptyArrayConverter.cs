using System;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace TALTEVAN.APIInteraction
{
    /// <summary>
    /// Reads a JSON object into a dictionary. The catalogue writes an empty map as an empty array
    /// "[]", which is read as an empty dictionary.
    /// </summary>
    public class DictionaryOrEmptyArrayConverter<TKey, TValue> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(Dictionary<TKey, TValue>);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            if (reader.TokenType == JsonToken.StartArray)
            {
                reader.Skip();
                return new Dictionary<TKey, TValue>();
            }

            Dictionary<TKey, TValue> result = new Dictionary<TKey, TValue>();
            serializer.Populate(reader, result);
            return result;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
}
