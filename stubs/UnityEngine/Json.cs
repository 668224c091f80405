// Stand-in for the Unity engine: JsonUtility, handed on to System.Text.Json (public fields of serializable classes).
using System.Text.Json;
using System.Text.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        // Unity writes no nulls: a field left out keeps its initial value when read back.
        private static readonly JsonSerializerOptions plain = new JsonSerializerOptions { IncludeFields = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

        public static string ToJson(object obj)
        {
            return obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), plain);
        }

        public static T FromJson<T>(string json) { return JsonSerializer.Deserialize<T>(json, plain); }
    }
}
