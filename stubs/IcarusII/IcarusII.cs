// Stand-in for the IcarusII mod: EntityTool.BuildData (an entity as JSON) and its JsonValue, handed on to System.Text.Json.Nodes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using JsonValue = IcarusII.Common.Json.JsonValue;

namespace IcarusII.Common.Json
{
    /// <summary>A JSON value.</summary>
    public class JsonValue
    {
        private readonly JsonNode node;

        internal JsonValue(JsonNode node) { this.node = node; }

        public static JsonValue Parse(string json) { return new JsonValue(JsonNode.Parse(json)); }

        /// <summary>Sets member key of this object to a copy of value.</summary>
        public void Set(string key, JsonValue value) { node.AsObject()[key] = value?.node?.DeepClone(); }

        public override string ToString() { return node == null ? "null" : node.ToJsonString(); }
    }
}

namespace IcarusII.Game.Tools
{
    public static class EntityTool
    {
        /// <summary>
        /// The entity entityId of the planet's factory as a JSON object (id, protoId), limited to the named fields
        /// when fields is given; null when there is no such entity or its proto isn't expectProtoId (0 takes any).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static JsonValue BuildData(PlanetData planet, int entityId, int expectProtoId, HashSet<string> fields)
        {
            PlanetFactory factory = planet?.factory;
            if (factory == null || entityId <= 0 || entityId >= factory.entityPool.Length) return null;
            EntityData e = factory.entityPool[entityId];
            if (e.id != entityId || (expectProtoId > 0 && e.protoId != expectProtoId)) return null;
            var obj = new JsonObject();
            if (fields == null || fields.Contains("id")) obj["id"] = e.id;
            if (fields == null || fields.Contains("protoId")) obj["protoId"] = e.protoId;
            return new JsonValue(obj);
        }
    }
}
