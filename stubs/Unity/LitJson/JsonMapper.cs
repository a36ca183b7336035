// Stand-in for LitJson (JsonMapper, JsonData): a read-only view of System.Text.Json nodes.
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LitJson
{
    public static class JsonMapper
    {
        public static JsonData ToObject(string json)
        {
            return JsonData.Wrap(JsonNode.Parse(json));
        }
    }

    public class JsonData
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        readonly JsonNode node;

        JsonData(JsonNode node)
        {
            this.node = node;
        }

        internal static JsonData Wrap(JsonNode node)
        {
            return node == null ? null : new JsonData(node);
        }

        /// <summary>A member of an object; a missing key throws KeyNotFoundException, as LitJson does.</summary>
        public JsonData this[string key]
        {
            get
            {
                JsonObject obj = node as JsonObject ?? throw new System.InvalidOperationException("JsonData is not an object");
                if (!obj.TryGetPropertyValue(key, out JsonNode value))
                {
                    throw new KeyNotFoundException(key);
                }
                return Wrap(value);
            }
        }

        public JsonData this[int index]
        {
            get
            {
                JsonArray arr = node as JsonArray ?? throw new System.InvalidOperationException("JsonData is not an array");
                return Wrap(arr[index]);
            }
        }

        public int Count
        {
            get
            {
                if (node is JsonArray arr)
                {
                    return arr.Count;
                }
                if (node is JsonObject obj)
                {
                    return obj.Count;
                }
                throw new System.InvalidOperationException("JsonData is not a collection");
            }
        }

        public string ToJson()
        {
            return node.ToJsonString(options);
        }

        public override string ToString()
        {
            if (node is JsonValue value && value.GetValueKind() == JsonValueKind.String)
            {
                return value.GetValue<string>();
            }
            // For objects and arrays this gives their JSON text, unlike LitJson, whose ToString
            // gives the fixed strings "JsonData object" and "JsonData array".
            return ToJson();
        }
    }
}
